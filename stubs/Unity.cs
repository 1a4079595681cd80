// Stand-in for the Unity engine: objects, components, transforms (translation only), the maths
// that src/ uses, colliders and renderers (nothing renders), audio (a .ogg is decoded with
// NVorbis, nothing is heard), scenes, and a frame loop (Host) that the example and tests drive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events { public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1); }

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        internal virtual bool IsAlive => !destroyed;

        public static implicit operator bool(Object o) => !(o is null) && o.IsAlive;
        public static bool operator ==(Object a, Object b) { bool aNull = !a, bNull = !b; return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => _id;

        /// <summary>Objects in the loaded scenes: alive, and not flagged DontSave (as Unity leaves those out).</summary>
        internal static IEnumerable<GameObject> SceneObjects =>
            GameObject.all.ToList().Where(go => go && (go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        /// <summary>
        /// includeInactive is ignored because this stub has no inactive objects, so every alive
        /// component in a loaded scene is returned.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            SceneObjects.SelectMany(go => go.components).OfType<T>().Where(c => c).ToArray();

        /// <summary>
        /// This only flags the object, which stays in GameObject.all; Unity moves it into a
        /// separate DontDestroyOnLoad scene and works only on root objects.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((target as Component)?.gameObject ?? (GameObject)target).keptOnLoad = true;

        /// <summary>
        /// Destruction happens at once, with OnDestroy called and children removed first; Unity
        /// defers destruction until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            var go = obj as GameObject;
            var doomed = go == null ? new List<Component> { (Component)obj } : go.components.ToList();
            if (go != null) foreach (Transform child in go.transform) Destroy(child.gameObject);
            foreach (var c in doomed) { if (c is MonoBehaviour) Host.Call(c, "OnDestroy"); c.destroyed = true; c.gameObject.components.Remove(c); }
            if (go == null) return;
            go.destroyed = true;
            go.transform.parent?.children.Remove(go.transform);
            GameObject.all.Remove(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }

        /// <summary>Adds the component and runs its Awake at once, as Unity does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour) Host.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; !(t is null); t = t.parent)
                if (t.gameObject.TryGetComponent<T>(out var c)) return c;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        /// <summary>
        /// This compares whole names only; Unity also reads a name containing '/' as a path through
        /// the hierarchy and finds only active objects.
        /// </summary>
        public static GameObject Find(string name) => SceneObjects.FirstOrDefault(go => go.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool IsAlive => !destroyed && !gameObject.destroyed;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        /// <summary>Setting the parent keeps the world position, as Unity does.</summary>
        public Transform parent
        {
            get => _parent;
            set { var world = position; _parent?.children.Remove(this); _parent = value; value?.children.Add(this); position = world; }
        }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent is null ? value : value - _parent.position;
        }

        public Matrix4x4 worldToLocalMatrix => Matrix4x4.Translate(-position);
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine to its first yield at once; Host.Frame resumes it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Host.Start(this, routine);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator _routine;
        internal readonly MonoBehaviour owner;
        private object _wait;
        private float _resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; _routine = routine; }

        internal bool Ready => _wait switch
        {
            Coroutine child => child.done || !child.owner,
            AsyncOperation op => op.isDone,
            _ => Time.time >= _resumeAt,
        };

        internal void Step()
        {
            try { done = !_routine.MoveNext(); }
            catch (Exception ex) { done = true; Console.Error.WriteLine($"Exception in coroutine of {owner.name}: {ex}"); }
            if (done) return;
            _wait = _routine.Current;
            _resumeAt = _wait is WaitForSeconds w ? Time.time + w.seconds : Time.time;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    /// <summary>The engine's own part: the frame loop that calls Update and resumes coroutines.</summary>
    public static class Host
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        public static void Frame(float deltaTime)
        {
            var resumable = running.ToList();
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var mb in GameObject.all.ToList().SelectMany(go => go.components.ToList()).OfType<MonoBehaviour>())
                if (mb) Call(mb, "Update");
            foreach (var co in resumable)
                if (!co.done && co.owner && co.Ready) co.Step();
            running.RemoveAll(co => co.done || !co.owner);
        }

        public static void Run(float seconds, float deltaTime = 0.05f)
        {
            for (int i = 0, n = (int)Math.Ceiling(seconds / deltaTime - 1e-3); i < n; i++) Frame(deltaTime);
        }

        /// <summary>Destroys every object, kept ones too, and drops all coroutines: a fresh start.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.all.ToList()) Object.Destroy(go);
            running.Clear();
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            running.Add(co);
            co.Step();
            return co;
        }

        /// <summary>Calls a message method such as Awake or Update by name; an exception is logged, as Unity's console does.</summary>
        internal static void Call(object target, string method)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException ex) { Console.Error.WriteLine($"Exception in {t.Name}.{method}: {ex.InnerException}"); }
                return;
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;

        public void Encapsulate(Bounds other)
        {
            var min = Vector3.Min(center - extents, other.center - other.extents);
            var max = Vector3.Max(center + extents, other.center + other.extents);
            center = (min + max) * 0.5f;
            size = max - min;
        }
    }

    /// <summary>Translation only: nothing in src/ rotates or scales.</summary>
    public struct Matrix4x4
    {
        private Vector3 _offset;
        public static Matrix4x4 Translate(Vector3 offset) => new Matrix4x4 { _offset = offset };
        public Vector3 MultiplyPoint(Vector3 point) => point + _offset;
    }

    public class Collider : Component { public bool isTrigger { get; set; } }
    public class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class Mesh : Object { public bool isReadable { get; set; } }
    public class Renderer : Component { public Bounds bounds { get; set; } }

    public enum AudioType { OGGVORBIS }

    public class AudioClip : Object
    {
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public float length => (float)samples / frequency;

        /// <summary>Decodes a whole Ogg Vorbis file; throws when it can't be read or decoded.</summary>
        internal static AudioClip FromOgg(string path)
        {
            using var reader = new NVorbis.VorbisReader(path);
            var buffer = new float[4096];
            long total = 0;
            for (int n; (n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0;) total += n;
            return new AudioClip { name = Path.GetFileNameWithoutExtension(path), channels = reader.Channels, frequency = reader.SampleRate, samples = (int)(total / reader.Channels) };
        }
    }

    public class AudioSource : Component
    {
        private float _startedAt = float.NegativeInfinity;
        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }
        /// <summary>
        /// Play only stamps the start time: nothing is heard, and volume and spatialBlend have no
        /// effect.
        /// </summary>
        public void Play() => _startedAt = Time.time;
        /// <summary>
        /// loop is ignored here, so a looping source stops counting as playing once one clip length
        /// has passed, whereas Unity keeps it playing.
        /// </summary>
        public bool isPlaying => clip != null && Time.time - _startedAt < clip.length;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        internal AudioClip audioClip;
        public UnityWebRequest(string url) => this.url = url;
        public string url { get; }
        public bool isNetworkError { get; private set; }
        /// <summary>
        /// The value is fixed at false because only local files are read, so no HTTP status ever
        /// arises.
        /// </summary>
        public bool isHttpError => false;
        public string error { get; private set; }

        /// <summary>Only file:// URLs can be reached here; the file is read and decoded at once.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) throw new NotSupportedException("Cannot connect to destination host");
                audioClip = AudioClip.FromOgg(uri.LocalPath);
            }
            catch (Exception ex) { isNetworkError = true; error = ex.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        /// <summary>
        /// Dispose is empty here; Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored, and the file is always decoded as Ogg Vorbis.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.audioClip;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name) => this.name = name;
        public string name { get; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene("");
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => _active;

        /// <summary>Destroys the objects that DontDestroyOnLoad does not keep, then raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var go in GameObject.all.ToList())
                if (go && go.transform.parent is null && !go.keptOnLoad) Object.Destroy(go);
            _active = new Scene(sceneName);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
