// Stand-in for Unity, not the engine (and not PhysX): rigid bodies, colliders, ray casts and terrain contacts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    /// <summary>
    /// Only the combined freeze values are defined, while Unity also has the per-axis members that
    /// these values are built from.
    /// </summary>
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public struct LayerMask
    {
        public int value;
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
        public static implicit operator int(LayerMask m) { return m.value; }
    }

    public sealed class PhysicsMaterial : Object
    {
        public float staticFriction = .6f, dynamicFriction = .6f, bounciness;
        public PhysicsMaterialCombine frictionCombine, bounceCombine;
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public sealed class Rigidbody : Component
    {
        public float mass = 1f, linearDamping, angularDamping = .05f;
        public bool useGravity = true, isKinematic;
        public Vector3 linearVelocity, angularVelocity;
        /// <summary>
        /// The constraints are stored but Step never reads them, so frozen axes still move in this
        /// stub, unlike Unity, which holds them fixed.
        /// </summary>
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public int solverIterations = 6, solverVelocityIterations = 1;
        [NonSerialized] Vector3 acceleration, velocityChange;
        [NonSerialized] HashSet<Terrain> touching = new HashSet<Terrain>();

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public void MoveRotation(Quaternion q) { transform.rotation = q; }

        /// <summary>
        /// Takes only the first collider's center, or the transform position when there is no
        /// collider, whereas Unity derives the center of mass from all attached colliders.
        /// </summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                var c = GetComponent<Collider>();
                return c != null ? c.WorldCenter : transform.position;
            }
        }

        public Vector3 GetPointVelocity(Vector3 point) { return linearVelocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass); }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: acceleration += force / mass; break;
                case ForceMode.Acceleration: acceleration += force; break;
                case ForceMode.Impulse: velocityChange += force / mass; break;
                default: velocityChange += force; break;
            }
        }

        /// <summary>
        /// The position is ignored, so no torque results in this stub, unlike Unity, where an
        /// off-center force also spins the body.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) { AddForce(force, mode); }

        /// <summary>
        /// Only linear motion and terrain contacts are simulated here: angular velocity, rotation
        /// and contacts between colliders are never integrated or resolved, unlike Unity.
        /// </summary>
        internal void Step(float dt)
        {
            if (!isKinematic)
            {
                linearVelocity += velocityChange + (acceleration + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
                linearVelocity *= 1f / (1f + linearDamping * dt);
                transform.position += linearVelocity * dt;
            }
            acceleration = velocityChange = Vector3.zero;
            if (!isKinematic) TouchTerrain();
        }

        // A collider below the terrain is pushed out, loses its velocity into the ground and reports the contact.
        void TouchTerrain()
        {
            var now = new HashSet<Terrain>();
            foreach (var collider in GetComponents())
                foreach (var terrain in Terrain.activeTerrains)
                {
                    Vector3 low = collider.Lowest();
                    if (!terrain.Covers(low)) continue;
                    float ground = terrain.SampleHeight(low) + terrain.transform.position.y, depth = ground - low.y;
                    if (depth < -.01f) continue;
                    Vector3 normal = terrain.Normal(low);
                    if (depth > 0f) transform.position += Vector3.up * depth;
                    float into = Vector3.Dot(linearVelocity, normal);
                    if (into < 0f) linearVelocity -= normal * into;
                    var collision = new Collision(terrain.gameObject, new ContactPoint { point = new Vector3(low.x, ground, low.z), normal = normal, separation = -depth });
                    string message = touching.Contains(terrain) ? "OnCollisionStay" : "OnCollisionEnter";
                    now.Add(terrain);
                    foreach (var c in gameObject.components.ToArray())
                        if (c is MonoBehaviour b && b.isActiveAndEnabled) Host.Invoke(c, message, collision);
                }
            // Terrains that are no longer touched are dropped silently, because this stub never
            // sends OnCollisionExit, which Unity sends when a contact ends.
            touching = now;
        }

        List<Collider> GetComponents()
        {
            return gameObject.components.OfType<Collider>().Where(c => c.enabled && !c.isTrigger && !c.destroyed).ToList();
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicsMaterial sharedMaterial;
        public Vector3 center;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal abstract float Distance(Vector3 p);
        internal abstract Vector3 Lowest();

        protected static float MaxAbs(float a, float b) { return Mathf.Max(Mathf.Abs(a), Mathf.Abs(b)); }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        Vector3 Half { get { var s = transform.lossyScale; return new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * .5f; } }

        internal override float Distance(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(transform.rotation) * (p - WorldCenter), h = Half;
            Vector3 d = new Vector3(Mathf.Abs(q.x) - h.x, Mathf.Abs(q.y) - h.y, Mathf.Abs(q.z) - h.z);
            return Vector3.Max(d, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(d.x, Mathf.Max(d.y, d.z)), 0f);
        }

        internal override Vector3 Lowest()
        {
            Vector3 best = WorldCenter, h = Half;
            float lowest = float.MaxValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = WorldCenter + transform.rotation * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                if (corner.y < lowest) { lowest = corner.y; best = corner; }
            }
            return best;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = .5f;
        float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(MaxAbs(s.x, s.y), Mathf.Abs(s.z)); } }
        internal override float Distance(Vector3 p) { return (p - WorldCenter).magnitude - WorldRadius; }
        internal override Vector3 Lowest() { return WorldCenter - Vector3.up * WorldRadius; }
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius = .5f, height = 2f;
        public int direction = 1;

        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale, axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            float along = Mathf.Abs(direction == 0 ? s.x : direction == 1 ? s.y : s.z);
            r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y));
            Vector3 half = transform.rotation * axis * Mathf.Max(0f, height * along * .5f - r);
            a = WorldCenter - half;
            b = WorldCenter + half;
        }

        internal override float Distance(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-10f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude - r;
        }

        internal override Vector3 Lowest()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return (a.y < b.y ? a : b) - Vector3.up * r;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point, normal;
        public float separation;
    }

    public sealed class Collision
    {
        readonly ContactPoint[] contacts;
        internal Collision(GameObject other, params ContactPoint[] contacts) { gameObject = other; this.contacts = contacts; }
        public GameObject gameObject { get; }
        public Transform transform => gameObject.transform;
        public Rigidbody rigidbody => gameObject.GetComponent<Rigidbody>();
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) { return contacts[index]; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Does nothing, since every query here reads transforms directly, while Unity pushes
        /// pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        internal static void Step(float dt)
        {
            foreach (var body in Host.FindAll<Rigidbody>()) body.Step(dt);
        }

        // Sphere tracing against each collider's exact distance field; a collider the ray starts inside is skipped.
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = ~0,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            float best = maxDistance;
            foreach (var collider in Host.FindAll<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if (collider.Distance(ray.origin) <= 0f) continue;
                float t = 0f;
                // Stops after at most 512 steps per collider, so a ray grazing a surface can stop
                // short and report a miss where Unity's exact test would hit.
                for (int i = 0; i < 512 && t <= best; i++)
                {
                    Vector3 p = ray.GetPoint(t);
                    float d = collider.Distance(p);
                    if (d < 1e-4f)
                    {
                        best = t;
                        hit = new RaycastHit { point = p, distance = t, collider = collider, normal = Gradient(collider, p) };
                        break;
                    }
                    t += d;
                }
            }
            return hit.collider != null;
        }

        static Vector3 Gradient(Collider c, Vector3 p)
        {
            const float e = 1e-3f;
            return new Vector3(
                c.Distance(p + Vector3.right * e) - c.Distance(p - Vector3.right * e),
                c.Distance(p + Vector3.up * e) - c.Distance(p - Vector3.up * e),
                c.Distance(p + Vector3.forward * e) - c.Distance(p - Vector3.forward * e)).normalized;
        }
    }

    public sealed class TerrainData : Object
    {
        float[,] heights = new float[33, 33];
        public Vector3 size = new Vector3(1000f, 600f, 1000f);

        public int heightmapResolution
        {
            get { return heights.GetLength(0); }
            set { heights = new float[value, value]; }
        }

        // heights[z, x], each 0..1 of size.y.
        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            for (int z = 0; z < values.GetLength(0); z++)
                for (int x = 0; x < values.GetLength(1); x++)
                    heights[yBase + z, xBase + x] = values[z, x];
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var result = new float[height, width];
            for (int z = 0; z < height; z++)
                for (int x = 0; x < width; x++)
                    result[z, x] = heights[yBase + z, xBase + x];
            return result;
        }

        internal float Height(float u, float v)
        {
            int last = heightmapResolution - 1;
            float x = Mathf.Clamp01(u) * last, z = Mathf.Clamp01(v) * last;
            int x0 = Math.Min((int)x, last - 1), z0 = Math.Min((int)z, last - 1);
            float fx = x - x0, fz = z - z0;
            float h = Mathf.Lerp(Mathf.Lerp(heights[z0, x0], heights[z0, x0 + 1], fx), Mathf.Lerp(heights[z0 + 1, x0], heights[z0 + 1, x0 + 1], fx), fz);
            return h * size.y;
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData;

        public static Terrain[] activeTerrains => Host.FindAll<Terrain>().Where(t => t.enabled).ToArray();

        public float SampleHeight(Vector3 worldPosition)
        {
            Vector3 o = transform.position;
            return terrainData.Height((worldPosition.x - o.x) / terrainData.size.x, (worldPosition.z - o.z) / terrainData.size.z);
        }

        internal bool Covers(Vector3 p)
        {
            if (terrainData == null) return false;
            Vector3 o = transform.position, s = terrainData.size;
            return p.x >= o.x && p.z >= o.z && p.x <= o.x + s.x && p.z <= o.z + s.z;
        }

        internal Vector3 Normal(Vector3 p)
        {
            const float e = .25f;
            float dx = SampleHeight(p + Vector3.right * e) - SampleHeight(p - Vector3.right * e);
            float dz = SampleHeight(p + Vector3.forward * e) - SampleHeight(p - Vector3.forward * e);
            return new Vector3(-dx / (2f * e), 1f, -dz / (2f * e)).normalized;
        }
    }
}
