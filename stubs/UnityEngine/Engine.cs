// Stand-in for the Unity engine (UnityEngine): objects, components, coroutines, time and the frame
// loop. The host calls EngineLoop.Frame once per frame, which plays the engine's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original is Component c ? c.gameObject : original as GameObject;
            var map = new Dictionary<Object, Object>();
            var clone = GameObject.CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Key is Component from)
                {
                    Cloning.CopyFields(from, (Component)pair.Value, map);
                }
            }
            clone.transform.SetParent(parent, worldPositionStays);
            clone.Wake();
            return (T)map[original];
        }

        /// <summary>
        /// Destruction happens at once in this stub, and OnDestroy is never sent. Unity delays the
        /// actual destruction until after the current Update loop and calls OnDestroy on the
        /// destroyed scripts.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o)
            {
                return;
            }
            if (o is GameObject go)
            {
                go.DestroyTree();
            }
            else if (o is Component c)
            {
                c.gameObject.RemoveComponent(c);
            }
            o.destroyed = true;
        }

        public static void DestroyObject(Object o) => Destroy(o);

        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset = Resources.building;
        private bool active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            // Every object gets a RectTransform in this stub, even outside UI, whereas a new
            // GameObject in Unity has a plain Transform.
            transform = new RectTransform { gameObject = this, name = name };
            if (!isAsset)
            {
                live.Add(this);
            }
        }

        public RectTransform transform { get; }

        public GameObject gameObject => this;

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (!isAsset && activeInHierarchy)
            {
                Messages.Wake(c);
            }
            return c;
        }

        /// <summary>
        /// The transform is not kept in components, so asking for Transform or RectTransform gives
        /// null in this stub, while Unity returns the object's transform.
        /// </summary>
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            var wasActive = activeInHierarchy;
            active = value;
            if (isAsset)
            {
                return;
            }
            if (wasActive && !activeInHierarchy)
            {
                Sleep();
            }
            else if (!wasActive && activeInHierarchy)
            {
                Wake();
            }
        }

        internal IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform.children.ToList().SelectMany(t => t.gameObject.Tree()));

        internal void Wake()
        {
            if (isAsset || !activeInHierarchy)
            {
                return;
            }
            foreach (var go in Tree().Where(g => g.activeInHierarchy).ToList())
            {
                foreach (var c in go.components.ToList())
                {
                    Messages.Wake(c);
                }
            }
        }

        private void Sleep()
        {
            foreach (var go in Tree().ToList())
            {
                foreach (var c in go.components.ToList())
                {
                    Messages.Sleep(c);
                }
            }
        }

        internal void DestroyTree()
        {
            if (activeInHierarchy)
            {
                Sleep();
            }
            foreach (var go in Tree().ToList())
            {
                go.destroyed = true;
                go.transform.destroyed = true;
                foreach (var c in go.components)
                {
                    c.destroyed = true;
                }
                live.Remove(go);
            }
            transform.SetParent(null, true);
        }

        internal void RemoveComponent(Component c)
        {
            if (activeInHierarchy)
            {
                Messages.Sleep(c);
            }
            components.Remove(c);
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { active = source.active };
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.position = source.transform.position;
            clone.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType());
                copy.gameObject = clone;
                copy.name = source.name;
                clone.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(clone.transform, true);
            }
            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public RectTransform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        /// <summary>
        /// Enabling or disabling an active behaviour sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                isEnabled = value;
                if (gameObject != null && !gameObject.isAsset && gameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        Messages.Wake(this);
                    }
                    else
                    {
                        Messages.Sleep(this);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool onEnableCalled;

        /// <summary>
        /// Starts even when the object is inactive, unlike Unity, which refuses with an error to
        /// start a coroutine on an inactive GameObject.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Coroutine.running.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in Coroutine.running.Where(c => c.owner == this))
            {
                c.Stop();
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and position is a single value with no parent space,
        /// unlike Unity, which keeps either the world or the local position across a change of
        /// parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
    }

    /// <summary>
    /// Engine messages by name, as the engine sends them to scripts.
    /// </summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        public static void Send(object target, string message)
        {
            var type = target.GetType();
            if (!cache.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                cache[(type, message)] = method;
            }
            method?.Invoke(target, null);
        }

        public static void Wake(Component c)
        {
            if (c is MonoBehaviour mb && !mb.destroyed)
            {
                if (!mb.awoken)
                {
                    mb.awoken = true;
                    Send(mb, "Awake");
                }
                if (mb.enabled && !mb.onEnableCalled && mb.gameObject.activeInHierarchy)
                {
                    mb.onEnableCalled = true;
                    Send(mb, "OnEnable");
                }
            }
        }

        public static void Sleep(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                // Disabling a behaviour also stops its coroutines in this stub, since the enabled
                // setter goes through Sleep. Unity stops them when the GameObject is deactivated
                // or the behaviour destroyed, but not when only the behaviour is disabled.
                mb.StopAllCoroutines();
                if (mb.onEnableCalled)
                {
                    mb.onEnableCalled = false;
                    Send(mb, "OnDisable");
                }
            }
        }
    }

    /// <summary>
    /// Copies a component's serialized fields to its clone, pointing references into the original
    /// hierarchy at the clone's counterparts, as the engine does on Instantiate.
    /// </summary>
    internal static class Cloning
    {
        public static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b)
            {
                ((Behaviour)to).enabled = b.enabled;
            }
            for (var t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var serialized = (f.IsPublic && !f.IsInitOnly) || f.IsDefined(typeof(SerializeField));
                    if (serialized && IsSerializable(f.FieldType))
                    {
                        f.SetValue(to, Copy(f.GetValue(from), map));
                    }
                }
            }
        }

        /// <summary>
        /// Any value type passes, including structs without the Serializable attribute, and so do
        /// Serializable collections such as Dictionary. Unity serializes neither, so in Unity those
        /// fields reset in a clone instead of being copied.
        /// </summary>
        private static bool IsSerializable(Type type) =>
            type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) ||
            (type.IsArray && IsSerializable(type.GetElementType())) || type.IsDefined(typeof(SerializableAttribute), false);

        private static object Copy(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        copy.SetValue(Copy(array.GetValue(i), map), i);
                    }
                    return copy;
                case string _:
                    return value;
            }
            if (value.GetType().IsValueType)
            {
                return value;
            }
            var instance = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, instance, map);
            return instance;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object wait;
        private double resumeAt;
        private long lastFrame = -1;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        private bool Ready => wait switch
        {
            WaitForSeconds _ => Time.now >= resumeAt - 1e-6,
            Coroutine c => c.done,
            CustomYieldInstruction c => !c.keepWaiting,
            _ => true
        };

        internal void Stop()
        {
            done = true;
            stack.Clear();
        }

        internal void Advance()
        {
            lastFrame = EngineLoop.frame;
            try
            {
                while (!done && stack.Count > 0)
                {
                    var more = stack.Peek().MoveNext();
                    if (done)
                    {
                        // Stopped from inside its own step, as when it destroys its behaviour.
                        return;
                    }
                    if (!more)
                    {
                        stack.Pop();
                        continue;
                    }
                    wait = stack.Peek().Current;
                    if (wait is IEnumerator nested)
                    {
                        stack.Push(nested);
                        continue;
                    }
                    if (wait is WaitForSeconds w)
                    {
                        resumeAt = Time.now + w.seconds;
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                // As in the engine, an exception ends only the coroutine that threw it.
                Debug.Log("Coroutine failed: " + e);
            }
            Stop();
        }

        internal void Step()
        {
            if (!done && lastFrame != EngineLoop.frame && Ready)
            {
                Advance();
            }
        }
    }

    public static class Time
    {
        internal static double now;

        public static float time => (float)now;

        public static float deltaTime { get; internal set; }

        /// <summary>
        /// This stub has no time scale, so the two values are always equal. In Unity, deltaTime is
        /// scaled by Time.timeScale and unscaledDeltaTime is not.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
    }

    public enum KeyCode
    {
        Escape
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>
        /// The host's key press: reads as down during the next frame.
        /// </summary>
        public static void PressKey(KeyCode key) => pressed.Add(key);
    }

    /// <summary>
    /// The host's entry: one call per frame advances time, updates behaviours, resumes coroutines.
    /// </summary>
    public static class EngineLoop
    {
        internal static long frame;

        public static void Frame(float step)
        {
            frame++;
            Time.deltaTime = step;
            Time.now += step;
            Input.down.Clear();
            Input.down.UnionWith(Input.pressed);
            Input.pressed.Clear();
            foreach (var go in GameObject.live.ToList())
            {
                foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
                {
                    if (mb && mb.awoken && mb.enabled && go.activeInHierarchy)
                    {
                        // Only Update is sent here: Start, LateUpdate, FixedUpdate and OnDestroy
                        // never are, unlike Unity, which calls Start once before a behaviour's
                        // first Update.
                        Messages.Send(mb, "Update");
                    }
                }
            }
            foreach (var c in Coroutine.running.ToList())
            {
                c.Step();
            }
            Coroutine.running.RemoveAll(c => c.done);
        }

        /// <summary>
        /// Unloads the scene: every object is destroyed and time starts again.
        /// </summary>
        public static void Reset()
        {
            foreach (var go in GameObject.live.Where(g => g.transform.parent == null).ToList())
            {
                Object.Destroy(go);
            }
            Coroutine.running.Clear();
            Time.now = 0;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1, 1, 1);

        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);

        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) =>
            new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        /// <summary>
        /// From the PANGOLIN_DATA setting, else a folder under the temp folder.
        /// </summary>
        public static string persistentDataPath =>
            Environment.GetEnvironmentVariable("PANGOLIN_DATA") ?? Path.Combine(Path.GetTempPath(), "pangolin-data");

        public static bool isEditor => false;

        /// <summary>
        /// Taken from the running assembly's version, whereas Unity reports the version set in the
        /// player settings.
        /// </summary>
        public static string version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// The device would open the URL; the stand-in prints it.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
    }

    public static class SystemInfo
    {
        public static string deviceModel => Environment.OSVersion.Platform + " " + Environment.MachineName;
    }

    public static class PlayerPrefs
    {
        private static string loadedFrom;
        private static Dictionary<string, string> values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");

        /// <summary>
        /// Reloaded from the file whenever persistentDataPath changes, dropping unsaved values. The
        /// file is written only by Save, whereas Unity also writes preferences when the application
        /// quits.
        /// </summary>
        private static Dictionary<string, string> Values
        {
            get
            {
                if (loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out var value) ? value : defaultValue;

        public static void SetString(string key, string value) => Values[key] = value;

        public static void DeleteKey(string key) => Values.Remove(key);

        public static void DeleteAll() => Values.Clear();

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    /// <summary>
    /// Marks a static method that builds a prefab; Resources.Load finds it by its path.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ResourcePrefabAttribute : Attribute
    {
        public readonly string Path;

        public ResourcePrefabAttribute(string path)
        {
            Path = path;
        }
    }

    public static class Resources
    {
        internal static bool building;
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (!loaded.TryGetValue(path, out var asset))
            {
                // The game's scripts build into this same assembly, as the engine builds them.
                var builder = typeof(Resources).Assembly.GetTypes()
                    .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    .FirstOrDefault(m => m.GetCustomAttributes<ResourcePrefabAttribute>().Any(p => p.Path == path));
                if (builder != null)
                {
                    building = true;
                    try
                    {
                        asset = (GameObject)builder.Invoke(null, null);
                    }
                    finally
                    {
                        building = false;
                    }
                }
                else if (!typeof(Component).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(GameObject))
                {
                    // Art that no prefab provides: a blank placeholder named by its path.
                    asset = (Object)Activator.CreateInstance(typeof(T));
                    asset.name = path;
                }
                loaded[path] = asset;
            }
            return asset as T ?? (asset as GameObject)?.GetComponent<T>();
        }
    }

    public class Sprite : Object
    {
    }

    public class AudioClip : Object
    {
    }

    public static class AudioSource
    {
        /// <summary>
        /// The device would play the clip; the stand-in prints its name.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => Console.WriteLine("Sound: " + clip?.name);
    }

    public class CanvasGroup : Behaviour
    {
        [field: SerializeField]
        public bool interactable { get; set; } = true;
    }

    public class SerializeField : Attribute
    {
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    public static class WWW
    {
        public static string EscapeURL(string s) => System.Net.WebUtility.UrlEncode(s);
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        [field: SerializeField]
        public string text { get; set; }
    }

    public class Image : Behaviour
    {
        [field: SerializeField]
        public Sprite sprite { get; set; }

        /// <summary>
        /// The value is stored as given, unlike Unity, whose Image clamps fillAmount to the range 0
        /// to 1.
        /// </summary>
        [field: SerializeField]
        public float fillAmount { get; set; } = 1f;
    }
}

namespace UnityEditor
{
    /// <summary>
    /// Stand-in for the editor's inspector: sets a serialized field of a scene object or prefab,
    /// private ones included, as a designer does.
    /// </summary>
    public static class Inspector
    {
        public static void Set(object target, string field, object value)
        {
            var type = target.GetType();
            System.Reflection.FieldInfo info = null;
            for (; info == null && type != null; type = type.BaseType)
            {
                info = type.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
            }
            info.SetValue(target, value);
        }
    }
}
