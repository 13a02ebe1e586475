/*
 * Generates a mesh for the selected shape and assigns it to the MeshFilter in both edit and play
 * mode. Hull, bell and ring revolve a (radius, y) profile around Y, the fin is a thin hand-built
 * slab, and crystal and rock share a hexagonal generator. The component owns its mesh and destroys
 * it before each rebuild and in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MissionMoon.Gameplay
{
    [ExecuteAlways, RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class MoonMeshShape : MonoBehaviour
    {
        public enum Shape { RocketHull, EngineBell, Ring, Fin, Crystal, Rock }
        public Shape shape;
        public float radius = 0.159f, height = 0.04f;
        [Range(6, 64)] public int sides = 32;
        Mesh owned;
        bool rebuildQueued;

        void OnEnable() { Rebuild(); }
        /// <summary>
        /// Only flags the change; the next Update performs the rebuild.
        /// </summary>
        void OnValidate() { rebuildQueued = true; }
        void Update() { if (rebuildQueued) Rebuild(); }

        void Rebuild()
        {
            rebuildQueued = false;
            Release();
            switch (shape)
            {
                // Profiles are read bottom to top; radius and height feed only the Ring case.
                case Shape.RocketHull: owned = Lathe(new[] { V(.105f, .17f), V(.15f, .25f), V(.158f, .34f), V(.158f, .92f), V(.145f, 1.02f), V(.12f, 1.1f), V(.073f, 1.2f), V(.026f, 1.27f), V(0, 1.3f) }); break;
                case Shape.EngineBell: owned = Lathe(new[] { V(.062f, .22f), V(.05f, .15f), V(.064f, .1f), V(.105f, .035f), V(.088f, .035f), V(.045f, .145f) }); break;
                case Shape.Ring: owned = Lathe(new[] { V(radius, -height * .5f), V(radius, height * .5f) }); break;
                case Shape.Fin: owned = Fin(); break;
                default: owned = Crystal(shape == Shape.Rock); break;
            }
            owned.name = "Moon " + shape;
            // The generated mesh is hidden and never saved with the scene, so OnEnable recreates
            // it.
            owned.hideFlags = HideFlags.HideAndDontSave;
            GetComponent<MeshFilter>().sharedMesh = owned;
        }

        static Vector2 V(float r, float y) { return new Vector2(r, y); }
        Mesh Lathe(Vector2[] profile)
        {
            // Repeats the Range limits, which bind only Inspector edits. The seam column is
            // duplicated so U spans 0 to 1: 32 sides give 33 vertices per profile ring.
            int segments = Mathf.Clamp(sides, 6, 64), stride = segments + 1;
            var vertices = new Vector3[profile.Length * stride];
            var uv = new Vector2[vertices.Length];
            var triangles = new List<int>();
            // When the second profile point lies below the first, as in the engine bell, triangle
            // order is reversed so faces stay on the same side. The profile needs at least two
            // points.
            bool upwardWinding = profile[1].y < profile[0].y;
            for (int p = 0; p < profile.Length; p++) for (int s = 0; s <= segments; s++)
            {
                float a = s * Mathf.PI * 2f / segments;
                int i = p * stride + s;
                vertices[i] = new Vector3(Mathf.Cos(a) * profile[p].x, profile[p].y, Mathf.Sin(a) * profile[p].x);
                uv[i] = new Vector2((float)s / segments, (float)p / (profile.Length - 1));
                // The last profile ring and the seam column start no quad.
                if (p == profile.Length - 1 || s == segments) continue;
                int n = i + stride;
                if (!upwardWinding) triangles.AddRange(new[] { i, n, i + 1, i + 1, n, n + 1 });
                else triangles.AddRange(new[] { i, i + 1, n, i + 1, n + 1, n });
            }
            var mesh = new Mesh { vertices = vertices, uv = uv };
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static Mesh Fin()
        {
            var positions = new[] { new Vector3(-.015f,.15f,.13f), new Vector3(-.015f,.48f,.14f), new Vector3(-.015f,.13f,.30f), new Vector3(.015f,.15f,.13f), new Vector3(.015f,.48f,.14f), new Vector3(.015f,.13f,.30f) };
            var source = new[] { 0,2,1, 3,4,5, 0,1,4, 0,4,3, 1,2,5, 1,5,4, 2,0,3, 2,3,5 };
            // Each triangle gets its own three vertices, 24 in all, so RecalculateNormals gives
            // flat faces.
            var v = new Vector3[source.Length]; var t = new int[source.Length];
            for (int i = 0; i < source.Length; i++) { v[i] = positions[source[i]]; t[i] = i; }
            var mesh = new Mesh { vertices = v, triangles = t };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        static Mesh Crystal(bool rock)
        {
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            for (int side = 0; side < 6; side++)
            {
                float a = side * Mathf.PI * 2f / 6f, b = (side + 1) * Mathf.PI * 2f / 6f;
                Vector3 p0 = new Vector3(Mathf.Cos(a) * .55f, 0, Mathf.Sin(a) * .55f), p1 = new Vector3(Mathf.Cos(b) * .55f, 0, Mathf.Sin(b) * .55f);
                // Crystals narrow to 0.65 of the base radius with a tall centered apex; rocks stay
                // at 0.9 with a low apex shifted along X.
                Vector3 q0 = p0 * (rock ? .9f : .65f) + Vector3.up * .7f, q1 = p1 * (rock ? .9f : .65f) + Vector3.up * .7f;
                int i = vertices.Count;
                vertices.AddRange(new[] { p0, q0, p1, q1, new Vector3(rock ? .12f : 0, rock ? .9f : 1.45f, 0) });
                // Per side: two triangles for the wall quad and one joining its top edge to the
                // apex, five vertices each.
                triangles.AddRange(new[] { i, i+1, i+2, i+2, i+1, i+3, i+1, i+4, i+3 });
            }
            var mesh = new Mesh(); mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// DestroyImmediate is needed outside play mode, where Destroy is not allowed.
        /// </summary>
        void Release() { if (owned == null) return; if (Application.isPlaying) Destroy(owned); else DestroyImmediate(owned); owned = null; }
        void OnDestroy() { Release(); }
    }
}
