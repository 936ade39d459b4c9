// Stand-in for the Unity engine (UnityEngine.dll), which can't be had here: only the members that the game's
// scripts, its start and its tests call. Engine.Frame and Engine.Quit do what the Unity player does; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class SerializeField : Attribute { }

    public class Object
    {
        internal bool m_destroyed;
        public virtual string name { get; set; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => Engine.Copy(original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Engine.Copy(original);
            ((copy as GameObject) ?? (copy as Component).gameObject).transform.position = position;
            return copy;
        }
        /// <summary>
        /// Destroys immediately and sends OnDestroy at once; Unity defers destruction to the end of
        /// the frame.
        /// </summary>
        public static void Destroy(GameObject obj) => Engine.Destroy(obj);
        /// <summary>
        /// Does nothing here; in Unity it keeps the object across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T[] FindObjectsOfType<T>() => Engine.s_objects.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            m_components.Add(transform = new Transform { gameObject = this });
            Engine.s_objects.Add(this);
        }
        public void SetActive(bool value)
        {
            activeSelf = value;
            Engine.Wake(this);
        }
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());
        internal Component Add(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            Engine.Wake(this);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 localScale = new Vector3(1, 1, 1);
        internal readonly List<Transform> m_children = new List<Transform>();
        Transform m_parent;
        public int childCount => m_children.Count;
        public Transform parent
        {
            get => m_parent;
            set { m_parent?.m_children.Remove(this); m_parent = value; value?.m_children.Add(this); }
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool m_awake, m_started;
        public void StartCoroutine(IEnumerator routine) => Engine.Run(this, routine);
    }

    // The player loop. An inactive root GameObject is a prefab: it and its children stay out of the loop.
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<(MonoBehaviour, IEnumerator)> s_routines = new List<(MonoBehaviour, IEnumerator)>();

        public static void Frame()
        {
            Time.time += Time.deltaTime;
            MonoBehaviour[] live = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (MonoBehaviour b in live.Where(b => !b.m_started))
            {
                b.m_started = true;
                Send(b, "Start");
            }
            // FixedUpdate runs exactly once per frame here; Unity runs it zero or more times per
            // frame to keep a fixed step.
            foreach (MonoBehaviour b in live) Send(b, "FixedUpdate");
            foreach (MonoBehaviour b in live) Send(b, "Update");
            // Only a yielded WWW is waited on. Any other value resumes the coroutine next frame,
            // as null does in Unity.
            foreach (var (owner, routine) in s_routines.ToList())
                if (owner.m_destroyed || !(routine.Current is WWW www) || www.isDone)
                {
                    s_routines.Remove((owner, routine));
                    if (!owner.m_destroyed) Run(owner, routine);
                }
        }

        public static void Quit()
        {
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>()) Send(b, "OnApplicationQuit");
            foreach (GameObject go in s_objects.Where(g => g.transform.parent == null).ToList()) Destroy(go);
            s_routines.Clear();
            Task.WaitAll(WWW.s_requests.ToArray(), 2000);
            WWW.s_requests.Clear();
        }

        internal static void Run(MonoBehaviour owner, IEnumerator routine)
        {
            try
            {
                if (routine.MoveNext()) s_routines.Add((owner, routine));
            }
            catch (Exception e) { Debug.Log(e); }
        }

        static void Send(MonoBehaviour b, string message)
        {
            if (b.m_destroyed || !b.gameObject.activeInHierarchy) return;
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                // A returned IEnumerator is dropped here, while Unity runs a Start that returns
                // one as a coroutine.
                try { method.Invoke(b, null); }
                catch (TargetInvocationException e) { Debug.Log(e.InnerException); }
                return;
            }
        }

        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (MonoBehaviour b in go.m_components.OfType<MonoBehaviour>().Where(b => !b.m_awake).ToList())
            {
                b.m_awake = true;
                Send(b, "Awake");
            }
            foreach (Transform child in go.transform.m_children.ToList()) Wake(child.gameObject);
        }

        internal static void Destroy(GameObject go)
        {
            foreach (Transform child in go.transform.m_children.ToList()) Destroy(child.gameObject);
            foreach (MonoBehaviour b in go.m_components.OfType<MonoBehaviour>()) Send(b, "OnDestroy");
            foreach (Component c in go.m_components) c.m_destroyed = true;
            go.m_destroyed = true;
            go.transform.parent = null;
            s_objects.Remove(go);
        }

        // Copies a prefab or scene object with its children; references inside the copied hierarchy point at the copies.
        internal static T Copy<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone((original as GameObject) ?? (original as Component).gameObject, null, map);
            foreach (var pair in map.Where(p => p.Key is Component))
                for (Type t = pair.Key.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                            f.SetValue(pair.Value, Map(f.GetValue(pair.Key), map));
            // The copied root is always active here; Unity keeps the original's active state, so
            // an inactive prefab gives an inactive copy.
            copy.SetActive(true);
            return (T)map[original];
        }

        static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(parent == null ? source.name + "(Clone)" : source.name);
            go.activeSelf = parent != null && source.activeSelf;
            go.transform.parent = parent;
            map[source] = go;
            foreach (Component c in source.m_components)
                map[c] = c is Transform ? go.transform : go.Add((Component)Activator.CreateInstance(c.GetType()));
            foreach (Transform child in source.transform.m_children) Clone(child.gameObject, go.transform, map);
            return go;
        }

        static object Map(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out Object copy)) return copy;
            if (!(value is IList list) || !value.GetType().IsGenericType) return value;
            var copies = (IList)Activator.CreateInstance(value.GetType());
            foreach (object item in list) copies.Add(Map(item, map));
            return copies;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// deltaTime is fixed at 0.02 here; in Unity it is the measured length of the last frame.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime => 0.02f;
    }

    public static class Application
    {
        public static int loadedLevel => 0;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Random
    {
        static readonly System.Random s_random = new System.Random();
        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);
        public static int Range(int min, int max) => s_random.Next(min, max);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public void Normalize() => this = magnitude > 1e-5f ? this * (1 / magnitude) : default;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    // Turns about z only, the one axis that a 2D game turns about.
    public struct Quaternion
    {
        float m_z;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { m_z = z };
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            double r = q.m_z * Math.PI / 180;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return new Vector3(v.x * c - v.y * s, v.x * s + v.y * c, v.z);
        }
    }

    public struct Color
    {
        public float r, g, b;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
        public static Color green => new Color(0, 1, 0);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
    }

    public class BoxCollider : Component
    {
        public Vector3 center, size;
        public Bounds bounds => new Bounds { center = transform.position + center, size = size };
    }

    public class Camera : Component
    {
        /// <summary>
        /// The aspect is fixed here; Unity takes it from the screen or viewport.
        /// </summary>
        public float orthographicSize = 5f, aspect = 16f / 9f;
        public Vector3 ViewportToWorldPoint(Vector3 p) => transform.position + new Vector3((p.x - 0.5f) * 2 * orthographicSize * aspect, (p.y - 0.5f) * 2 * orthographicSize, p.z);
    }

    public class Sprite : Object { }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
        public Color color;
        public bool enabled = true;
    }

    public class TextMesh : Component
    {
        public string text;
        public Color color;
    }

    public class Animator : Component
    {
        /// <summary>
        /// Does nothing here; Unity switches the animator to the named state.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) { }
    }

    public static class Gizmos
    {
        public static Color color;
        public static void DrawSphere(Vector3 center, float radius) { }
    }

    public class WWWForm
    {
        internal readonly Dictionary<string, string> m_fields = new Dictionary<string, string>();
        public void AddField(string fieldName, string value) => m_fields[fieldName] = value;
    }

    // A real HTTP POST; HttpClient takes the proxy from http_proxy.
    public class WWW
    {
        static readonly HttpClient s_client = new HttpClient();
        internal static readonly List<Task> s_requests = new List<Task>();
        readonly Task m_request;
        public string text { get; private set; } = "";
        public string error { get; private set; }
        public bool isDone => m_request.IsCompleted;

        public WWW(string url, WWWForm form)
        {
            s_requests.RemoveAll(r => r.IsCompleted);
            s_requests.Add(m_request = Post(url, form));
        }

        async Task Post(string url, WWWForm form)
        {
            try
            {
                HttpResponseMessage response = await s_client.PostAsync(url, new FormUrlEncodedContent(form.m_fields));
                text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
            }
            catch (Exception e) { error = e.Message; }
        }
    }
}
