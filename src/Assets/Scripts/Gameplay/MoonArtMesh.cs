/*
 * Builds a Mesh from JSON text held in a TextAsset and assigns it to the sibling MeshFilter. A
 * static cache keeps one Mesh per asset, shared by every component that uses that asset. OnEnable
 * builds at once. Update rebuilds when the assigned asset differs from the one last handled, or
 * when the filter has lost its mesh, and OnValidate clears that record to force a rebuild. At
 * subsystem registration the cached meshes are destroyed and the cache emptied.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MissionMoon.Gameplay
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class MoonArtMesh : MonoBehaviour
    {
        [Serializable]
        private class Data
        {
            public Vector3[] vertices;
            public Vector3[] normals;
            public Vector2[] uv;
            public int[] triangles;
        }

        public TextAsset geometry;

        /// <summary>
        /// Keyed by asset, so editing a mesh taken from here changes it for every component that
        /// shares that asset.
        /// </summary>
        private static readonly Dictionary<TextAsset, Mesh> cache = new Dictionary<TextAsset, Mesh>();
        private TextAsset loaded;

        private void OnEnable()
        {
            Rebuild();
        }

        private void OnValidate()
        {
            loaded = null;
        }

        private void Update()
        {
            if (geometry != loaded ||
                (geometry != null && GetComponent<MeshFilter>().sharedMesh == null))
            {
                Rebuild();
            }
        }

        public void Rebuild()
        {
            loaded = geometry;
            if (geometry == null)
            {
                return;
            }

            // A destroyed Mesh can remain in the dictionary, but Unity's equality makes it compare
            // equal to null, so it is parsed and built again.
            if (!cache.TryGetValue(geometry, out Mesh shared) || shared == null)
            {
                Data data = JsonUtility.FromJson<Data>(geometry.text);
                // Only vertices and triangles are required here; normals and uv pass through even
                // when the JSON has none.
                if (data == null || data.vertices == null || data.triangles == null)
                {
                    return;
                }

                shared = new Mesh
                {
                    name = geometry.name,
                    hideFlags = HideFlags.HideAndDontSave
                };
                // The default 16-bit index format cannot address more vertices than this, so
                // larger meshes switch to 32-bit indices before any data is assigned.
                if (data.vertices.Length > 65535)
                {
                    shared.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                // Vertices go in before triangles because Unity checks triangle indices against
                // the current vertex count.
                shared.vertices = data.vertices;
                shared.triangles = data.triangles;
                shared.normals = data.normals;
                shared.uv = data.uv;
                shared.RecalculateBounds();
                cache[geometry] = shared;
            }

            GetComponent<MeshFilter>().sharedMesh = shared;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            foreach (Mesh mesh in cache.Values)
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
            cache.Clear();
        }
    }
}
