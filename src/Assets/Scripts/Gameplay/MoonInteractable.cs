/*
 * Holds an interactable's settings and runtime state, and for ore nodes hides every child renderer
 * and collider, inactive ones included, once the remaining amount reaches zero.
 */
using UnityEngine;

namespace MissionMoon.Gameplay
{
    public sealed class MoonInteractable : MonoBehaviour
    {
        public MoonInteraction interaction;
        [Tooltip("Stable unique ID; do not duplicate an ore object without changing this ID.")]
        public string persistentId;
        public MoonItem resource;
        [Min(1)] public int initialAmount = 24;
        [HideInInspector] public int remaining;
        [HideInInspector] public MoonLootState loot;
        public string displayName;

        /// <summary>
        /// Clamped to at least 1, since [Min(1)] only limits Inspector edits.
        /// </summary>
        public void ResetNode() { remaining = Mathf.Max(1, initialAmount); }

        public void SetDepletedVisual()
        {
            // Objects that are not ore stay visible whatever remaining holds.
            bool visible = interaction != MoonInteraction.Ore || remaining > 0;
            foreach (var rendererComponent in GetComponentsInChildren<Renderer>(true))
                rendererComponent.enabled = visible;
            foreach (var collider in GetComponentsInChildren<Collider>(true))
                collider.enabled = visible;
        }
    }
}
