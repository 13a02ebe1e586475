// Stand-in for Unity, not the engine: no renderer. Meshes, materials, textures, lights, cameras, particles, IMGUI and audio
// keep what they are given; meshes compute their own normals, bounds and combinations, and GUI records what a frame shows.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        Color[] colorArray = new Color[0];
        int[] triangleArray = new int[0];

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertexArray.Length;
        public Vector3[] vertices { get { return (Vector3[])vertexArray.Clone(); } set { vertexArray = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public Vector3[] normals { get { return (Vector3[])normalArray.Clone(); } set { normalArray = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvArray.Clone(); } set { uvArray = (Vector2[])(value ?? new Vector2[0]).Clone(); } }
        public Color[] colors { get { return (Color[])colorArray.Clone(); } set { colorArray = (Color[])(value ?? new Color[0]).Clone(); } }
        public int[] triangles { get { return (int[])triangleArray.Clone(); } set { triangleArray = (int[])(value ?? new int[0]).Clone(); } }

        public void SetVertices(List<Vector3> values) { vertexArray = values.ToArray(); }
        public void SetColors(List<Color> values) { colorArray = values.ToArray(); }
        /// <summary>
        /// Both overloads ignore submesh and replace the whole triangle list, unlike Unity, which
        /// sets only that submesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> values, int submesh) { triangleArray = values.ToArray(); }
        public void SetTriangles(int[] values, int submesh) { triangles = values; }

        // Each vertex gets the sum of its faces' normals, weighted by their areas.
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexArray.Length];
            for (int i = 0; i + 2 < triangleArray.Length; i += 3)
            {
                int a = triangleArray[i], b = triangleArray[i + 1], c = triangleArray[i + 2];
                Vector3 n = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                sums[a] += n; sums[b] += n; sums[c] += n;
            }
            normalArray = sums.Select(n => n.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = vertexArray[0], hi = vertexArray[0];
            foreach (var v in vertexArray) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * .5f, hi - lo);
        }

        /// <summary>
        /// mergeSubMeshes is ignored, and vertex colors are not combined, so the mesh keeps
        /// whatever colors it had. Unity honours mergeSubMeshes and merges colors along with the
        /// other attributes.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            foreach (var part in combine)
            {
                if (part.mesh == null) continue;
                var m = useMatrices ? part.transform : Matrix4x4.identity;
                int start = v.Count;
                var pv = part.mesh.vertexArray;
                v.AddRange(pv.Select(p => m.MultiplyPoint3x4(p)));
                var pn = part.mesh.normalArray;
                n.AddRange(pn.Length == pv.Length ? pn.Select(p => m.MultiplyNormal(p)) : pv.Select(_ => Vector3.zero));
                var pu = part.mesh.uvArray;
                uv.AddRange(pu.Length == pv.Length ? pu : pv.Select(_ => Vector2.zero));
                t.AddRange(part.mesh.triangleArray.Select(i => i + start));
            }
            vertexArray = v.ToArray(); normalArray = n.ToArray(); uvArray = uv.ToArray(); triangleArray = t.ToArray();
            RecalculateBounds();
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        [NonSerialized] internal MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties?.Copy(); }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) { values[name] = value; }
        internal MaterialPropertyBlock Copy() { var copy = new MaterialPropertyBlock(); foreach (var p in values) copy.values[p.Key] = p.Value; return copy; }
    }

    public sealed class Shader : Object
    {
        internal readonly string[] properties;
        static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>
        {
            ["Standard"] = new Shader("Standard", "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor"),
            ["Universal Render Pipeline/Lit"] = new Shader("Universal Render Pipeline/Lit", "_BaseColor", "_BaseMap", "_Metallic", "_Smoothness", "_EmissionColor"),
            ["Sprites/Default"] = new Shader("Sprites/Default", "_Color", "_MainTex"),
            ["Unlit/Transparent"] = new Shader("Unlit/Transparent", "_MainTex")
        };

        Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }

        // Only the engine's built-in shaders: the project's own MissionMoon/* shaders are not part of this stand-in.
        public static Shader Find(string name) { return builtIn.TryGetValue(name, out var s) ? s : null; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public bool HasProperty(string property) { return shader.properties.Contains(property); }
        public void SetColor(string property, Color value) { values[property] = value; }
        public Color GetColor(string property) { return values.TryGetValue(property, out var v) ? (Color)v : Color.white; }
        public void SetFloat(string property, float value) { values[property] = value; }
        public void SetVector(string property, Vector4 value) { values[property] = value; }
        public void SetTexture(string property, Texture value) { values[property] = value; }
        public Texture GetTexture(string property) { return values.TryGetValue(property, out var v) ? (Texture)v : null; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// format, mipChain and linear are ignored and no mip levels exist here; Unity creates the
        /// texture in the requested format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return white;
            }
        }

        /// <summary>
        /// Any array length is accepted and replaces the pixels; Unity rejects an array shorter
        /// than width × height.
        /// </summary>
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = .3f, farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(.19f, .3f, .47f, 0f);
        float? fixedAspect;

        public float aspect { get { return fixedAspect ?? (float)Screen.width / Screen.height; } set { fixedAspect = value; } }

        public static Camera main => Host.FindAll<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));

        // A ray from the near plane through the viewport point, from the camera's real pose.
        public Ray ViewportPointToRay(Vector3 viewport)
        {
            float half = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((viewport.x * 2f - 1f) * half * aspect, (viewport.y * 2f - 1f) * half, 1f);
            Vector3 direction = transform.rotation * local.normalized;
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }
    }

    public static class RenderSettings
    {
        public static Material skybox;
        public static AmbientMode ambientMode;
        public static Color ambientLight;
        public static bool fog;
        public static FogMode fogMode;
        public static Color fogColor;
        public static float fogStartDistance, fogEndDistance;

        internal static void Reset()
        {
            skybox = null; ambientMode = AmbientMode.Skybox; ambientLight = new Color(.212f, .227f, .259f);
            fog = false; fogMode = FogMode.ExponentialSquared; fogColor = new Color(.5f, .5f, .5f); fogStartDistance = 0f; fogEndDistance = 300f;
        }
    }

    public sealed class AnimationCurve
    {
        readonly float t0, v0, t1, v1;
        AnimationCurve(float t0, float v0, float t1, float v1) { this.t0 = t0; this.v0 = v0; this.t1 = t1; this.v1 = v1; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) { return new AnimationCurve(timeStart, valueStart, timeEnd, valueEnd); }
        public float Evaluate(float t) { return Mathf.Lerp(v0, v1, Mathf.InverseLerp(t0, t1, t)); }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public Mesh mesh;
    }

    // Particles live until their lifetime ends; modules are views that write through to the system.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
            /// <summary>
            /// Picks between the two constants even when a curve is set, whereas Unity evaluates
            /// the curve scaled by the multiplier.
            /// </summary>
            internal float Pick() { return Random.Range(constantMin, constantMax); }
        }

        public struct MainModule
        {
            internal ParticleSystem s;
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public float duration { get { return s.duration; } set { s.duration = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.space; } set { s.space = value; } }
            public MinMaxCurve startLifetime { get { return s.startLifetime; } set { s.startLifetime = value; } }
            public MinMaxCurve startSize { get { return s.startSize; } set { s.startSize = value; } }
            public MinMaxCurve gravityModifier { get { return s.gravityModifier; } set { s.gravityModifier = value; } }
            public int maxParticles { get { return s.maxParticles; } set { s.maxParticles = value; } }
        }

        public struct EmissionModule { internal ParticleSystem s; public bool enabled { get { return s.emitting; } set { s.emitting = value; } } }
        public struct ShapeModule { internal ParticleSystem s; public bool enabled { get { return s.shaped; } set { s.shaped = value; } } }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get { return s.sized; } set { s.sized = value; } }
            public MinMaxCurve size { get { return s.sizeCurve; } set { s.sizeCurve = value; } }
        }

        public struct EmitParams
        {
            public Vector3 position, velocity, rotation3D;
        }

        sealed class Particle { public Vector3 position, velocity; public float age, lifetime; }

        bool playOnAwake = true, loop = true, emitting = true, shaped = true, sized, playing;
        float duration = 5f;
        ParticleSystemSimulationSpace space;
        MinMaxCurve startLifetime = 5f, startSize = 1f, gravityModifier = 0f, sizeCurve = 1f;
        int maxParticles = 1000;
        [NonSerialized] List<Particle> particles = new List<Particle>();

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
        public int particleCount => particles.Count;
        public bool isPlaying => playing;

        /// <summary>
        /// Play only sets the flag: nothing but Emit adds particles here, whereas Unity's Play
        /// spawns them at the emission rate.
        /// </summary>
        public void Play() { playing = true; }
        /// <summary>
        /// withChildren is ignored here; in Unity, true also stops child particle systems.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }
        public void Clear() { particles.Clear(); }

        public void Emit(EmitParams emit, int count)
        {
            for (int i = 0; i < count && particles.Count < maxParticles; i++)
                particles.Add(new Particle { position = emit.position, velocity = emit.velocity, lifetime = startLifetime.Pick() });
        }

        void Update()
        {
            float dt = Time.deltaTime;
            foreach (var p in particles)
            {
                p.age += dt;
                // Gravity uses constantMax alone, whereas Unity picks a value between the two
                // constants for each particle.
                p.velocity += Physics.gravity * gravityModifier.constantMax * dt;
                p.position += p.velocity * dt;
            }
            particles.RemoveAll(p => p.age >= p.lifetime);
        }
    }

    public static class Gizmos
    {
        public static Color color;
        public static Matrix4x4 matrix;
        /// <summary>
        /// Draws nothing here; Unity draws the wire cube in the editor's Scene view.
        /// </summary>
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class GUIStyleState { public Color textColor = Color.black; }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public bool wordWrap;
        public FontStyle fontStyle;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; wordWrap = other.wordWrap; fontStyle = other.fontStyle; fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin { public GUIStyle label = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } }; }

    // What a frame's OnGUI drew: labels and textures with the GUI.color they had.
    public sealed class GuiItem
    {
        public string text;
        public Texture texture;
        public Rect rect;
        public Color color;
        public int depth;
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static int depth;
        public static GUISkin skin { get; } = new GUISkin();
        public static List<GuiItem> Drawn { get; } = new List<GuiItem>();

        internal static void BeginFrame() { Drawn.Clear(); color = Color.white; depth = 0; }
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add(new GuiItem { text = text, rect = position, color = color, depth = depth }); }
        public static void DrawTexture(Rect position, Texture image) { Drawn.Add(new GuiItem { texture = image, rect = position, color = color, depth = depth }); }
    }

    public sealed class AudioClip : Object
    {
        internal AudioClip(string name, float length) { this.name = name; this.length = length; }
        public float length { get; }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend, dopplerLevel = 1f;
        public bool playOnAwake = true, loop;
        public int priority = 128;
        float startedAt = float.NaN;

        public bool isPlaying => clip != null && !float.IsNaN(startedAt) && (loop || Time.unscaledTime - startedAt < clip.length);
        public void Play() { startedAt = Time.unscaledTime; }
        public void Stop() { startedAt = float.NaN; }
    }

    // Built-in primitives: a coarse mesh and the matching collider.
    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        static Mesh MeshFor(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var cached) && cached) return cached;
            var v = new List<Vector3>(); var t = new List<int>();
            if (type == PrimitiveType.Cube || type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                Vector3 scale = type == PrimitiveType.Cube ? Vector3.one : type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : new Vector3(1f, 1f, 0f);
                foreach (var n in new[] { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
                {
                    Vector3 a = Vector3.Cross(n, Mathf.Abs(n.y) > .5f ? Vector3.forward : Vector3.up), b = Vector3.Cross(n, a);
                    int s = v.Count;
                    foreach (var corner in new[] { -a - b, -a + b, a + b, a - b }) v.Add(Vector3.Scale(n + corner, scale) * .5f);
                    t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                }
            }
            else
            {
                const int sides = 12, rings = 8;
                bool round = type != PrimitiveType.Cylinder;
                for (int r = 0; r <= rings; r++)
                    for (int s = 0; s <= sides; s++)
                    {
                        float theta = r * Mathf.PI / rings, phi = s * Mathf.PI * 2f / sides;
                        float radius = round ? Mathf.Sin(theta) * .5f : (r == 0 || r == rings ? 0f : .5f);
                        float y = round ? Mathf.Cos(theta) * (type == PrimitiveType.Capsule ? 1f : .5f) : (r < rings / 2 ? 1f : -1f);
                        v.Add(new Vector3(Mathf.Cos(phi) * radius, y, Mathf.Sin(phi) * radius));
                        if (r < rings && s < sides)
                        {
                            int i = r * (sides + 1) + s, n = i + sides + 1;
                            t.AddRange(new[] { i, i + 1, n, i + 1, n + 1, n });
                        }
                    }
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return meshes[type] = mesh;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }

    public class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        // No scriptable render pipeline: the built-in one, as in a project without URP.
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}
