// Stand-in for Unity, not the engine: the player loop the engine would run (messages, frames, coroutines, scenes),
// with Time, Application, Debug, Screen, Cursor, Resources and SceneManager. Host is what the Player and the tests drive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static string pendingScene;
        static int serial;

        public static string SceneName { get; private set; }
        public static bool QuitRequested { get; internal set; }
        public static RuntimePlatform Platform { get; set; } = RuntimePlatform.LinuxPlayer;

        public static void Reset(string dataPath)
        {
            foreach (var go in objects.ToArray()) DestroyNow(go);
            objects.Clear(); components.Clear(); coroutines.Clear(); pendingDestroy.Clear(); scenes.Clear();
            pendingScene = null; SceneName = null; QuitRequested = false; Platform = RuntimePlatform.LinuxPlayer;
            // The data path comes from Reset's argument here, whereas Unity derives
            // persistentDataPath from the company and product names.
            Application.persistentDataPath = dataPath;
            Time.Reset();
            InputState.Reset();
            RenderSettings.Reset();
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            // Random starts from seed 0 on every reset, whereas Unity seeds it differently at each
            // start.
            Random.InitState(0);
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        }

        public static void RegisterScene(string name, Action build) { scenes[name] = build; }
        internal static bool HasScene(string name) { return name != null && scenes.ContainsKey(name); }

        public static void Start(string scene)
        {
            var init = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == typeof(Host).Assembly || a.GetReferencedAssemblies().Any(r => r.Name == typeof(Host).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(x => x.a != null).ToList();
            // Every load type other than AfterSceneLoad runs here before the first scene, in the
            // order reflection finds the methods, whereas Unity calls SubsystemRegistration,
            // AfterAssembliesLoaded, BeforeSplashScreen and BeforeSceneLoad methods at separate
            // stages.
            foreach (var (m, a) in init) if (a.loadType != RuntimeInitializeLoadType.AfterSceneLoad) m.Invoke(null, null);
            Load(scene);
            foreach (var (m, a) in init) if (a.loadType == RuntimeInitializeLoadType.AfterSceneLoad) m.Invoke(null, null);
        }

        internal static void RequestScene(string name) { pendingScene = name; }

        static void Load(string name)
        {
            foreach (var go in objects.ToArray()) if (go.transform.parentTransform == null && !go.keep) DestroyNow(go);
            FlushDestroy();
            SceneName = name;
            if (HasScene(name)) scenes[name]();
            else Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
        }

        // One frame of the player loop, on simulated time.
        public static void Frame()
        {
            InputState.Latch();
            Time.BeginFrame();
            for (int pass = 0; pass < 8; pass++)
            {
                var pending = Live(c => !c.started);
                if (pending.Count == 0) break;
                foreach (var c in pending)
                {
                    if (c.started || !Running(c)) continue;
                    c.started = true;
                    if (Invoke(c, "Start") is IEnumerator routine && c is MonoBehaviour mb) StartCoroutine(mb, routine);
                }
            }
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                Time.BeginFixed();
                Dispatch("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                Time.EndFixed();
            }
            Dispatch("Update");
            foreach (var c in coroutines.ToArray()) Resume(c);
            coroutines.RemoveAll(c => c.done);
            Dispatch("LateUpdate");
            GUI.BeginFrame();
            Dispatch("OnGUI");
            FlushDestroy();
            if (pendingScene != null)
            {
                string name = pendingScene;
                pendingScene = null;
                Load(name);
            }
        }

        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.FrameLength));
            for (int i = 0; i < frames && !QuitRequested; i++) Frame();
        }

        // Application.Quit's end: OnApplicationQuit to every live component.
        public static void Quit()
        {
            foreach (var c in components.ToArray()) if (!c.destroyed && c.go.activeInHierarchy) Invoke(c, "OnApplicationQuit");
            QuitRequested = true;
        }

        static bool Running(Component c)
        {
            return !c.destroyed && c.awoken && c.go.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
        }

        // Running components that pass the filter, in execution order.
        static List<Component> Live(Func<Component, bool> which)
        {
            return components.Where(c => Running(c) && which(c)).OrderBy(c => c.order).ThenBy(c => c.serial).ToList();
        }

        static void Dispatch(string message)
        {
            foreach (var c in Live(c => Method(c.GetType(), message) != null)) if (c.started && Running(c)) Invoke(c, message);
        }

        internal static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            return methods[(type, name)] = m;
        }

        internal static object Invoke(Component c, string message, params object[] args)
        {
            var m = Method(c.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(c, m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); return null; }
        }

        internal static void Added(Component c)
        {
            c.serial = serial++;
            c.order = c.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            components.Add(c);
        }

        // Awake and OnEnable, in execution order, for components that became active in hierarchy.
        internal static void Wake(List<Component> list)
        {
            foreach (var c in list.OrderBy(c => c.order).ThenBy(c => c.serial).ToList())
            {
                if (c.destroyed || !c.go.activeInHierarchy) continue;
                if (!c.awoken) { c.awoken = true; Invoke(c, "Awake"); }
                if (c is Behaviour b && b.enabled && !c.destroyed && c.go.activeInHierarchy) Invoke(c, "OnEnable");
            }
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            var list = new List<Component>();
            CollectActive(go, list);
            if (nowActive) { Wake(list); return; }
            foreach (var c in list)
            {
                if (c is Behaviour b && b.enabled && c.awoken) Invoke(c, "OnDisable");
                if (c is MonoBehaviour mb) StopCoroutines(mb);
            }
        }

        static void CollectActive(GameObject go, List<Component> list)
        {
            list.AddRange(go.components);
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.active) CollectActive(child.gameObject, list);
        }

        internal static void Destroy(Object o, bool immediate)
        {
            if (!o) return;
            if (immediate) DestroyNow(o);
            else if (!pendingDestroy.Contains(o)) pendingDestroy.Add(o);
        }

        static void FlushDestroy()
        {
            while (pendingDestroy.Count > 0)
            {
                var o = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                DestroyNow(o);
            }
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                bool active = go.activeInHierarchy;
                foreach (var c in go.components.ToArray()) Remove(c, active);
                go.destroyed = true;
                go.transform.parentTransform?.children.Remove(go.transform);
                objects.Remove(go);
            }
            else if (o is Component c && !(c is Transform))
            {
                Remove(c, c.go.activeInHierarchy);
                c.go.components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void Remove(Component c, bool active)
        {
            if (active && c.awoken && c is Behaviour b && b.enabled) Invoke(c, "OnDisable");
            if (c.awoken) Invoke(c, "OnDestroy");
            if (c is MonoBehaviour mb) StopCoroutines(mb);
            c.destroyed = true;
            components.Remove(c);
        }

        internal static T Find<T>(bool includeInactive) where T : Object
        {
            foreach (var c in components)
                if (c is T match && !c.destroyed && (includeInactive || c.go.activeInHierarchy)) return match;
            return null;
        }

        public static IEnumerable<T> FindAll<T>() where T : Component
        {
            return components.OfType<T>().Where(c => !c.destroyed && c.go.activeInHierarchy).ToList();
        }

        public static GameObject FindActive(string name) { return objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy); }

        // Coroutines: run to the first yield at once, then resume after Update.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Step(c);
            if (!c.done) coroutines.Add(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines) if (c.owner == (object)owner) c.done = true;
        }

        static void Resume(Coroutine c)
        {
            if (c.done) return;
            if (c.owner.destroyed || !c.owner.go.activeInHierarchy) { c.done = true; return; }
            if (c.waitFor != null && !c.waitFor.done) return;
            if (Time.time < c.resumeAt) return;
            c.waitFor = null;
            c.resumeAt = float.NegativeInfinity;
            Step(c);
        }

        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.stack.Count == 0) { c.done = true; return; }
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogError(e); c.done = true; return; }
                if (c.done) return;
                if (!moved) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds wait: c.resumeAt = Time.time + wait.seconds; return;
                    case Coroutine other: c.waitFor = other; return;
                    // Any other yielded value, null included, resumes after the next frame's
                    // Update, whereas Unity resumes some yield instructions elsewhere, such as
                    // WaitForEndOfFrame after rendering and WaitForFixedUpdate after the physics
                    // step.
                    default: return;
                }
            }
        }

        // Instantiate: copies the hierarchy, its components and their serialized fields; references inside point at the copies.
        internal static T Instantiate<T>(T original, Transform parent, Action<Transform> place) where T : Object
        {
            var source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            root.active = false;
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(pair.Key is Transform && !(pair.Key is RectTransform)))
                    CopyFields(from, pair.Value, map, from.GetType());
            place(root.transform);
            root.SetActive(source.active);
            return original is GameObject ? (T)(object)root : (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform) { tag = source.tag, layer = source.layer };
            copy.active = source.active;
            map[source] = copy;
            var from = source.transform;
            var to = copy.transform;
            map[from] = to;
            to.localPos = from.localPos; to.localRot = from.localRot; to.localScl = from.localScl;
            foreach (var c in source.components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(clone);
                Added(clone);
                if (c is Behaviour b) ((Behaviour)clone).enabled = b.enabled;
                map[c] = clone;
            }
            foreach (var child in from.children)
            {
                var childCopy = CloneTree(child.gameObject, map).transform;
                childCopy.parentTransform = to;
                to.children.Add(childCopy);
            }
            return copy;
        }

        static readonly Type[] engineBases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, Type type)
        {
            for (Type t = type; t != null && Array.IndexOf(engineBases, t) < 0; t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Host).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            var type = value.GetType();
            if (type.IsValueType || !type.IsSerializable || typeof(Delegate).IsAssignableFrom(type)) return value;
            var result = Activator.CreateInstance(type, true);
            CopyFields(value, result, map, type);
            return result;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame advances time by exactly this, 1/60 s, whatever the wall clock does, whereas
        /// Unity measures each frame's real duration.
        /// </summary>
        internal const float FrameLength = 1f / 60f;
        static bool fixedStep;
        static float frameTime, frameDelta;

        public static float timeScale = 1f;
        public static float fixedDeltaTime = .02f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float time => fixedStep ? fixedTime : frameTime;
        public static float deltaTime => fixedStep ? fixedDeltaTime : frameDelta;

        internal static void Reset()
        {
            timeScale = 1f; fixedDeltaTime = .02f; fixedStep = false;
            frameTime = frameDelta = unscaledTime = unscaledDeltaTime = fixedTime = 0f;
            frameCount = 0;
        }

        internal static void BeginFrame()
        {
            frameCount++;
            unscaledDeltaTime = FrameLength;
            unscaledTime += FrameLength;
            frameDelta = FrameLength * timeScale;
            frameTime += frameDelta;
        }

        internal static void BeginFixed() { fixedTime += fixedDeltaTime; fixedStep = true; }
        internal static void EndFixed() { fixedStep = false; }
    }

    public enum RuntimePlatform { LinuxPlayer, WindowsPlayer, OSXPlayer, IPhonePlayer, Android, WebGLPlayer }

    public static class Application
    {
        public static string persistentDataPath { get; internal set; } = "";
        public static bool isPlaying => true;
        /// <summary>
        /// Always true here; in Unity it is false while the player window lacks focus.
        /// </summary>
        public static bool isFocused => true;
        public static RuntimePlatform platform => Host.Platform;
        /// <summary>
        /// Only raises the flag; OnApplicationQuit comes later from Host.Quit, which the Player
        /// calls after its loop, whereas Unity sends it as the application quits.
        /// </summary>
        public static void Quit() { Host.QuitRequested = true; }
        public static bool CanStreamedLevelBeLoaded(string name) { return Host.HasScene(name); }
    }

    public static class Debug
    {
        /// <summary>
        /// All three write to standard error and ignore the context object, whereas Unity writes to
        /// its log with a stack trace.
        /// </summary>
        public static void Log(object message, Object context = null) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message, Object context = null) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message, Object context = null) { Console.Error.WriteLine("Error: " + message); }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here; Unity reports the current window or screen resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        // Loads <path>.wav from the Resources folder beside the program; the clip's length comes from the WAV header.
        public static T Load<T>(string path) where T : Object
        {
            // Only an AudioClip from a .wav file in a Resources folder next to the program loads;
            // any other type or a missing file gives null, whereas Unity loads assets of any type
            // packed into the build from Resources folders.
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".wav");
            if (typeof(T) != typeof(AudioClip) || !File.Exists(file)) return null;
            byte[] wav = File.ReadAllBytes(file);
            int channels = BitConverter.ToInt16(wav, 22), rate = BitConverter.ToInt32(wav, 24), bits = BitConverter.ToInt16(wav, 34);
            int at = 12, data = 0;
            while (at + 8 <= wav.Length)
            {
                int size = BitConverter.ToInt32(wav, at + 4);
                if (wav[at] == 'd' && wav[at + 1] == 'a' && wav[at + 2] == 't' && wav[at + 3] == 'a') { data = size; break; }
                at += 8 + size;
            }
            return (T)(Object)new AudioClip(Path.GetFileName(path), (float)data / (rate * channels * bits / 8));
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public sealed class AsyncOperation
    {
        internal string scene;
        /// <summary>
        /// Turns true once the host has switched scenes at the end of a frame; there is no progress
        /// or allowSceneActivation as in Unity, which loads over several frames.
        /// </summary>
        public bool isDone => Host.SceneName == scene;
    }

    public static class SceneManager
    {
        public static void LoadScene(string sceneName) { Host.RequestScene(sceneName); }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            Host.RequestScene(sceneName);
            return new AsyncOperation { scene = sceneName };
        }
    }
}
