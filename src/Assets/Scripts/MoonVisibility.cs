/*
 * Applies linear fog and a matching solid background to one camera and can pull its far clip plane
 * in to the fog end. Before that it snapshots every global fog setting and camera setting it
 * changes. Calling Apply again first restores the earlier snapshot, and OnDisable restores it as
 * well, so turning the component off returns the scene to its previous look.
 */
using UnityEngine;

namespace MissionMoon.Gameplay
{
    /// <summary>
    /// A local navigation aid: terrain and props beyond 20 m vanish into an
    /// opaque cloud. This is deliberately not a hazard and does not damage,
    /// freeze or otherwise harm the player.
    /// </summary>
    public sealed class MoonVisibility : MonoBehaviour
    {
        [Min(0f)] public float startDistance = 6f;
        [Min(0.2f)] public float endDistance = 20f;
        public Color fogColor = new Color(0.12f, 0.135f, 0.16f, 1f);
        public bool limitCameraRange = true;

        Camera target;
        bool applied;
        bool previousFog;
        FogMode previousMode;
        Color previousColor;
        Color previousBackground;
        float previousStart;
        float previousEnd;
        float previousFar;
        CameraClearFlags previousClear;

        public void Apply(Camera playerCamera)
        {
            if (playerCamera == null || !isActiveAndEnabled)
                return;
            // Restoring first ensures the new snapshot records the scene's own settings rather
            // than this component's fog.
            if (applied)
                Restore();
            ClampSettings();
            target = playerCamera;
            previousFog = RenderSettings.fog;
            previousMode = RenderSettings.fogMode;
            previousColor = RenderSettings.fogColor;
            previousStart = RenderSettings.fogStartDistance;
            previousEnd = RenderSettings.fogEndDistance;
            previousFar = target.farClipPlane;
            previousBackground = target.backgroundColor;
            previousClear = target.clearFlags;

            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = fogColor;
            RenderSettings.fogStartDistance = startDistance;
            RenderSettings.fogEndDistance = endDistance;
            target.clearFlags = CameraClearFlags.SolidColor;
            target.backgroundColor = fogColor;
            if (limitCameraRange)
                target.farClipPlane = Mathf.Max(target.nearClipPlane + 0.1f, endDistance);
            applied = true;
        }

        void ClampSettings()
        {
            endDistance = Mathf.Max(0.2f, endDistance);
            // Start stays at least 0.1 below end: with an end of 20 and a start of 25, start
            // becomes 19.9.
            startDistance = Mathf.Clamp(startDistance, 0f, endDistance - 0.1f);
            // Alpha is forced to 1, so the fog and the cleared background share a fully opaque
            // colour.
            fogColor.a = 1f;
        }

        void OnValidate()
        {
            ClampSettings();
        }

        void Restore()
        {
            if (!applied)
                return;
            // If the camera has been destroyed its settings are skipped, but the global fog is
            // still restored.
            if (target != null)
            {
                target.farClipPlane = previousFar;
                target.backgroundColor = previousBackground;
                target.clearFlags = previousClear;
            }
            RenderSettings.fog = previousFog;
            RenderSettings.fogMode = previousMode;
            RenderSettings.fogColor = previousColor;
            RenderSettings.fogStartDistance = previousStart;
            RenderSettings.fogEndDistance = previousEnd;
            target = null;
            applied = false;
        }

        void OnDisable()
        {
            Restore();
        }
    }
}
