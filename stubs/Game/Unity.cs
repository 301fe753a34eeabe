// Stand-in for the Unity engine (UnityEngine): objects, components, behaviours, the frame loop and
// coroutines, the math types and the few static services the plugin reads. Plain host behaviour,
// written from the plugin's calls; it is not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        /// Takes effect at once: a destroyed object compares equal to null, as in Unity.
        public static void Destroy(Object obj)
        {
            // Unity only marks the object and destroys it after the current frame's update loop;
            // here OnDestroyed, with each behaviour's OnDestroy, runs inside this call.
            if (obj is null || obj.m_destroyed) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() => m_destroyed = true;

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copy = original.Clone();
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && m_destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => !m_destroyed && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            m_components.Add(c);
            // Awake runs at once even when the GameObject is inactive, whereas Unity holds Awake
            // back until the object first becomes active in the hierarchy.
            if (c is MonoBehaviour mb) StandIn.Added(mb);
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeSelf) return;
            list.AddRange(go.m_components.OfType<T>());
            foreach (var child in go.transform.m_children) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Only the flag changes; Unity would also call OnEnable or OnDisable on the object's
        /// behaviours and run a pending Awake.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (var child in transform.m_children.ToList()) child.gameObject.OnDestroyed();
            foreach (var c in m_components.ToList()) c.OnDestroyed();
            transform.parent?.m_children.Remove(transform);
        }

        /// Unity's Instantiate: the object with its components and children, each component's
        /// values copied.
        internal GameObject Clone()
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { activeSelf = activeSelf };
            transform.CopyTo(copy.transform);
            foreach (var c in m_components)
            {
                if (c is Transform) continue;
                var cc = c.CloneFor(copy);
                copy.m_components.Add(cc);
                if (cc is MonoBehaviour mb) StandIn.Added(mb);
            }
            foreach (var child in transform.m_children) child.gameObject.Clone().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void OnDestroyed()
        {
            if (m_destroyed) return;
            base.OnDestroyed();
            gameObject.m_components.Remove(this);
            if (this is MonoBehaviour mb) StandIn.Removed(mb);
        }

        internal virtual Component CloneFor(GameObject go)
        {
            // MemberwiseClone copies every field, private and unserialized ones included, and
            // fields that point into the original hierarchy keep pointing at the original; Unity's
            // Instantiate copies only serialized fields and remaps references within the copied
            // hierarchy to the copies.
            var c = (Component)MemberwiseClone();
            c.gameObject = go;
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => StandIn.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_waitUntil;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => m_children.Count;
        /// <summary>
        /// Stored as is, so moving a parent does not move its children, unlike Unity, where a world
        /// position follows the parent chain.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform GetChild(int index) => m_children[index];

        /// <summary>
        /// worldPositionStays is ignored: Unity recomputes local values to keep the world pose (or
        /// the local one when false), but here position is a single stored value that never depends
        /// on the parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.m_children.Remove(this);
            parent = p;
            p?.m_children.Add(this);
        }

        internal virtual void CopyTo(Transform t) => t.position = position;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
        /// <summary>
        /// Unity computes rect from the anchors and the parent's size; here it is always sizeDelta,
        /// which matches Unity only when anchorMin equals anchorMax.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);

        internal override void CopyTo(Transform t)
        {
            base.CopyTo(t);
            var r = (RectTransform)t;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot;
            r.anchoredPosition = anchoredPosition; r.sizeDelta = sizeDelta;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Sprite : Object { }
    public class Material : Object { }

    public enum KeyCode { None, Escape, LeftAlt, RightAlt }
    public enum TextAnchor { UpperLeft, MiddleLeft }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Clamp(int v, int min, int max) => Math.Min(max, Math.Max(min, v));
        public static float Clamp(float v, float min, float max) => Math.Min(max, Math.Max(min, v));
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime => deltaTime;
    }

    public static class SystemInfo
    {
        /// Set by the host: Null on a dedicated server, as the game started with -nographics.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}

/// The host's end of the stand-in engine: where the game's output goes, and the frame loop that
/// runs each live behaviour's Update and steps the coroutines.
public static class StandIn
{
    private static readonly object s_lock = new object();
    private static readonly List<UnityEngine.MonoBehaviour> s_behaviours = new List<UnityEngine.MonoBehaviour>();
    private static readonly List<UnityEngine.Coroutine> s_coroutines = new List<UnityEngine.Coroutine>();
    private static readonly Dictionary<Type, System.Reflection.MethodInfo> s_update = new Dictionary<Type, System.Reflection.MethodInfo>();

    /// Game time moves by this much each frame.
    public const float FrameSeconds = 0.1f;

    /// Every line the game would show, prefixed with where it shows.
    public static Action<string> Output = line => System.Console.WriteLine(line);

    /// A text of several lines goes out a line at a time, each with the first line's prefix.
    public static void Print(string text)
    {
        int end = text.StartsWith("[") ? text.IndexOf("] ") : -1;
        string prefix = end > 0 ? text.Substring(0, end + 2) : "";
        var lines = text.Split('\n');
        lock (s_lock)
            for (int i = 0; i < lines.Length; i++) Output?.Invoke(i == 0 ? lines[i] : prefix + lines[i]);
    }

    internal static void Added(UnityEngine.MonoBehaviour mb)
    {
        s_behaviours.Add(mb);
        Call(mb, "Awake");
    }

    internal static void Removed(UnityEngine.MonoBehaviour mb)
    {
        s_behaviours.Remove(mb);
        Call(mb, "OnDestroy");
    }

    private static System.Reflection.MethodInfo Find(Type t, string method)
    {
        for (; t != null && t != typeof(UnityEngine.MonoBehaviour); t = t.BaseType)
        {
            var m = t.GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m != null) return m;
        }
        return null;
    }

    private static void Call(UnityEngine.MonoBehaviour mb, string method)
    {
        try { Find(mb.GetType(), method)?.Invoke(mb, null); }
        catch (System.Reflection.TargetInvocationException e) { Print($"[Error:Unity] {mb.GetType().Name}.{method}: {e.InnerException}"); }
    }

    internal static UnityEngine.Coroutine StartCoroutine(UnityEngine.MonoBehaviour owner, IEnumerator routine)
    {
        var co = new UnityEngine.Coroutine(owner, routine);
        s_coroutines.Add(co);
        Step(co);
        return co;
    }

    /// One frame: time moves, each live behaviour's Update runs, then each due coroutine steps.
    public static void RunFrame()
    {
        UnityEngine.Time.deltaTime = FrameSeconds;
        UnityEngine.Time.time += FrameSeconds;
        foreach (var mb in s_behaviours.ToList())
        {
            if (mb.m_destroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
            var type = mb.GetType();
            // Only Update is looked up each frame, so Start, OnEnable, LateUpdate and FixedUpdate
            // are never called, though Unity calls Start once before a behaviour's first Update.
            if (!s_update.TryGetValue(type, out var update)) s_update[type] = update = Find(type, "Update");
            if (update == null) continue;
            try { update.Invoke(mb, null); }
            catch (System.Reflection.TargetInvocationException e) { Print($"[Error:Unity] {type.Name}.Update: {e.InnerException}"); }
        }
        foreach (var co in s_coroutines.ToList())
            if (co.m_waitUntil <= UnityEngine.Time.time) Step(co);
        UnityEngine.Time.deltaTime = 0f;
    }

    private static void Step(UnityEngine.Coroutine co)
    {
        while (true)
        {
            // A coroutine ends only when its owner is destroyed or its routine finishes; Unity
            // also stops a behaviour's coroutines when its GameObject is deactivated.
            if (co.m_owner.m_destroyed || co.m_stack.Count == 0) { s_coroutines.Remove(co); return; }
            var top = co.m_stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Print($"[Error:Unity] Coroutine: {e}"); s_coroutines.Remove(co); return; }
            if (!more) { co.m_stack.Pop(); continue; }
            switch (top.Current)
            {
                case IEnumerator nested: co.m_stack.Push(nested); continue;
                case UnityEngine.WaitForSeconds w: co.m_waitUntil = UnityEngine.Time.time + w.m_seconds; return;
                default: co.m_waitUntil = 0f; return;
            }
        }
    }

    /// Ends what is left of a world: every live behaviour is destroyed with its object, but for
    /// the objects kept.
    public static void DestroyAll(params UnityEngine.GameObject[] keep)
    {
        foreach (var mb in s_behaviours.ToList())
            if (!keep.Contains(mb.gameObject)) UnityEngine.Object.Destroy(mb.gameObject);
    }
}
