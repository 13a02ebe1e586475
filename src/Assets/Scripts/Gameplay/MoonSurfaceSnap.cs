/*
 * Places an object at Awake, ahead of default-order scripts, on the terrain height below it plus
 * offset.
 */
using UnityEngine;

namespace MissionMoon.Gameplay
{
    [DefaultExecutionOrder(-120)]
    public sealed class MoonSurfaceSnap : MonoBehaviour
    {
        public float offset = .02f;
        public Vector2 footprint;

        void Awake() { Snap(); }

        public void Snap()
        {
            Vector3 p = transform.position;
            float height;
            // Off all terrains the object stays where it is.
            if (!TryHeight(p, out height)) return;
            // A footprint shorter than about 0.1 is ignored; otherwise a 3x3 grid over its
            // half-extents is sampled and the highest point wins, e.g. footprint (2, 4) probes X
            // at -1, 0, 1 and Z at -2, 0, 2.
            if (footprint.sqrMagnitude > .01f)
                for (int x = -1; x <= 1; x++)
                    for (int z = -1; z <= 1; z++)
                    {
                        float sample;
                        if (TryHeight(p + new Vector3(x * footprint.x * .5f, 0f, z * footprint.y * .5f), out sample)) height = Mathf.Max(height, sample);
                    }
            transform.position = new Vector3(p.x, height + offset, p.z);
        }

        public static bool TryHeight(Vector3 p, out float height)
        {
            foreach (var terrain in Terrain.activeTerrains)
            {
                if (terrain.terrainData == null) continue;
                var origin = terrain.transform.position;
                var size = terrain.terrainData.size;
                if (p.x < origin.x || p.z < origin.z || p.x > origin.x + size.x || p.z > origin.z + size.z) continue;
                // SampleHeight is relative to the terrain, so its world Y is added; the first
                // terrain whose XZ bounds hold the point is used.
                height = terrain.SampleHeight(p) + origin.y;
                return true;
            }
            height = 0f;
            return false;
        }
    }
}
