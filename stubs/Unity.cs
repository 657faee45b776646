// Stand-in for the Unity engine (UnityEngine), not the real thing: a small scene of GameObjects and
// components with Unity's lifecycle (Awake, Update, OnDestroy found by name), destroyed objects that
// equal null, the maths types the mod uses, and a frame driver that feeds keys and advances time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool m_destroyed;
        private string m_name;

        public virtual string name { get => m_name; set => m_name = value; }

        private static bool IsNull(Object o) => (object)o == null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here, unlike Unity, where Destroy waits until the end of the
        /// frame and only DestroyImmediate acts at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform))
            {
                c.gameObject.m_components.Remove(c);
                c.Kill();
            }
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.s_live.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>().ToArray();

        /// <summary>
        /// The clone keeps the original's name here, unlike Unity, which appends "(Clone)".
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = original.CloneTree(null);
            clone.transform.position = position;
            if (clone.activeSelf) clone.Wake();
            return clone;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            s_live.Add(this);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy) Wake();
        }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T));
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        // Awake for every component not yet awake, here and in the active children.
        internal void Wake()
        {
            foreach (var c in m_components.ToList()) c.Wake();
            foreach (var child in transform.m_children.ToList()) if (child.gameObject.activeSelf) child.gameObject.Wake();
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.m_children.ToList()) child.gameObject.DestroyTree();
            foreach (var c in m_components.ToList()) c.Kill();
            transform.SetParent(null);
            s_live.Remove(this);
            m_destroyed = true;
        }

        // Unity copies a component's fields; the copies belong to the clone and are not awake yet.
        internal GameObject CloneTree(Transform parent)
        {
            var clone = new GameObject(name) { activeSelf = activeSelf };
            clone.transform.position = transform.position;
            clone.transform.SetParent(parent);
            foreach (var c in m_components)
            {
                var copy = c.Copy();
                copy.m_gameObject = clone;
                clone.m_components.Add(copy);
            }
            foreach (var child in transform.m_children) child.gameObject.CloneTree(clone.transform);
            return clone;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        private bool m_awake;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() where T : class => m_gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        internal Component Copy()
        {
            // MemberwiseClone is shallow and copies every field. Lists and references, including
            // those to the original's own children, stay shared. Unity instead copies only
            // serialized fields, duplicates serialized collections and points references inside
            // the copied hierarchy at the clone's objects.
            var copy = (Component)MemberwiseClone();
            copy.m_awake = false;
            return copy;
        }

        internal void Wake()
        {
            if (m_awake || m_destroyed) return;
            m_awake = true;
            // Only Awake, Update and OnDestroy are ever sent here, unlike Unity, which also sends
            // OnEnable, OnDisable and Start before the first Update.
            Call("Awake");
        }

        internal void Kill()
        {
            if (m_awake) Call("OnDestroy");
            m_destroyed = true;
        }

        internal void Tick()
        {
            if (m_awake && !m_destroyed) Call("Update");
        }

        // Unity finds these messages by name, private ones and those of base classes too.
        private void Call(string message)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        /// <summary>
        /// A plain stored value: moving a parent does not move its children here, unlike Unity,
        /// where a child's world position follows its parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform parent { get; private set; }
        public int childCount => m_children.Count;

        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform newParent)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }
    }

    // Runs the game loop for the host: one call is one frame.
    public static class Frame
    {
        public const float Seconds = 0.1f;

        public static void Run(params KeyCode[] keys)
        {
            Input.s_keys = new HashSet<KeyCode>(keys);
            Time.time += Seconds;
            foreach (var go in GameObject.s_live.ToList())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.m_components.ToList()) c.Tick();
            }
            Input.s_keys.Clear();
        }

        // Destroys every GameObject, as unloading a scene does.
        public static void Unload()
        {
            foreach (var go in GameObject.s_live.Where(g => g.transform.parent == null).ToList()) Object.Destroy(go);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> s_keys = new HashSet<KeyCode>();

        // A frame's keys are pressed in that frame and held through it.
        public static bool GetKey(KeyCode key) => s_keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_keys.Contains(key);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3((float)s_random.NextDouble() * 2 - 1, (float)s_random.NextDouble() * 2 - 1, (float)s_random.NextDouble() * 2 - 1);
                    if (Vector3.Distance(v, Vector3.zero) <= 1f) return v;
                }
            }
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);

        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1, 1, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color black => new Color(0, 0, 0);
    }

    public class Font : Object { }

    public class Sprite : Object { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    // Unity's key numbers.
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public void Invoke()
        {
            foreach (var call in m_listeners.ToList()) call();
        }
    }
}
