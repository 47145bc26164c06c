/*
 * Stand-in for the Unity engine (UnityEngine), not the engine itself: objects, components and
 * transforms held in memory, cloning with Instantiate, Unity-style null for destroyed objects,
 * the math types, and Engine, a small frame loop that calls Awake, Start, FixedUpdate, Update
 * and coroutines as the engine would. Only what ShrinkingCart and the other stand-ins call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of all engine objects; a destroyed object compares equal to null.</summary>
    public class Object
    {
        private string objectName = string.Empty;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Clones a ScriptableObject, or a GameObject or component with its whole hierarchy.</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is ScriptableObject)
            {
                // MemberwiseClone makes a shallow copy, so lists and other reference fields stay
                // shared with the original. Unity's Instantiate instead copies a
                // ScriptableObject's serialized data into the clone.
                var copy = (T)original.MemberwiseClone();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            clone.transform.SetParent(parent, worldPositionStays);
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
                CopyFields(pair.Key, pair.Value, map);
            clone.AwakeAll();
            return (T)map[original];
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T clone = Instantiate(original, parent, false);
            Transform transform = (clone as GameObject)?.transform ?? ((Component)(Object)clone).transform;
            transform.position = position;
            transform.rotation = rotation;
            return clone;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { activeSelf = source.activeSelf };
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Skip(1))
                map[component] = clone.Attach(component.GetType());
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(clone.transform, false);
            return clone;
        }

        /// <summary>Copies public and [SerializeField] fields, pointing references inside the clone at the copies.</summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (FieldInfo field in type.GetFields(flags))
                {
                    // This copies every public field, even one marked NonSerialized or of a type
                    // Unity cannot serialize. Lists and other class instances stay shared with the
                    // original, and only arrays get their own copy. Unity copies serialized fields
                    // only, and gives the clone its own copies of serializable lists and classes.
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                        field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o)
                return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            return value;
        }

        /// <summary>Destroys a GameObject with its children, or removes a component.</summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList())
                    Destroy(child.gameObject);
                gameObject.transform.SetParent(null, true);
                foreach (Component component in gameObject.components)
                    component.destroyed = true;
                GameObject.All.Remove(gameObject);
            }
            else if (target is Component component && !(target is Transform))
            {
                component.gameObject.components.Remove(component);
            }
            target.destroyed = true;
        }

        /// <summary>Keeps the object's root across level loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject root = (target as GameObject ?? ((Component)target).gameObject).transform.root.gameObject;
            root.SetKept(true);
        }

        /// <summary>All live components of the type on active objects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
        }
    }

    public enum FindObjectsSortMode { None }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>An asset object that is not part of a scene.</summary>
    public class ScriptableObject : Object
    {
    }

    /// <summary>An object in the scene that holds a Transform and other components.</summary>
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf;
        internal bool kept;   // lives in the scene of DontDestroyOnLoad

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            Attach(typeof(Transform));
            All.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake runs here. Unity also calls OnEnable or OnDisable on the object's scripts.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            AwakeAll();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            if (activeInHierarchy)
                component.AwakeOnce();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal void SetKept(bool value)
        {
            kept = value;
            foreach (Transform child in transform.children)
                child.gameObject.SetKept(value);
        }

        /// <summary>Calls Awake on each component that is now active and has not had it yet.</summary>
        internal void AwakeAll()
        {
            if (!activeInHierarchy)
                return;
            foreach (Component component in components.ToList())
                component.AwakeOnce();
            foreach (Transform child in transform.children.ToList())
                child.gameObject.AwakeAll();
        }
    }

    /// <summary>Base of everything attached to a GameObject.</summary>
    public class Component : Object
    {
        private bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy)
                return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (Transform child in node.children)
                Collect(child, includeInactive, found);
        }

        internal void AwakeOnce()
        {
            if (awoken || destroyed)
                return;
            awoken = true;
            (this as MonoBehaviour)?.Call("Awake");
        }
    }

    /// <summary>Position, rotation and scale of a GameObject, relative to its parent.</summary>
    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Setting the parent keeps the world position and rotation.</summary>
        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        /// <summary>Angles in degrees, applied in Unity's order: z, then x, then y.</summary>
        public Vector3 eulerAngles
        {
            // Only a getter exists here, while Unity's eulerAngles can also be set.
            get
            {
                Quaternion r = rotation;
                Vector3 forward = r * new Vector3(0f, 0f, 1f), right = r * new Vector3(1f, 0f, 0f), up = r * Vector3.up;
                float x = (float)Math.Asin(Math.Max(-1f, Math.Min(1f, -forward.y)));
                float y = (float)Math.Atan2(forward.x, forward.z);
                float z = (float)Math.Atan2(right.y, up.y);
                return new Vector3(Degrees(x), Degrees(y), Degrees(z));
            }
        }

        private static float Degrees(float radians)
        {
            float degrees = radians * 180f / (float)Math.PI;
            return degrees < 0f ? degrees + 360f : degrees;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null)
            {
                newParent.children.Add(this);
                gameObject.SetKept(newParent.gameObject.kept);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    /// <summary>A script; Engine calls its Awake, Start, FixedUpdate and Update methods by name.</summary>
    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;

        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!Methods.TryGetValue(key, out MethodInfo info))
            {
                for (Type type = GetType(); info == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = info;
            }
            try
            {
                // An exception from the called method is rethrown, so it ends the whole
                // Engine.Frame call. Unity logs such an exception and goes on calling the other
                // scripts.
                info?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>Runs the routine up to its first yield; Engine resumes it in later frames.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.Step();
            return coroutine;
        }
    }

    /// <summary>A running routine of a MonoBehaviour.</summary>
    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void Step()
        {
            Running.Remove(this);
            if (!routine.MoveNext())
                return;
            // Any yielded value other than WaitForSeconds, including a nested IEnumerator or
            // Coroutine, just resumes on the next frame here. Unity waits for a nested routine to
            // finish first.
            resumeAt = routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            Running.Add(this);
        }
    }

    /// <summary>Yielded by a coroutine to wait the given time.</summary>
    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>The frame loop of this stand-in: one call is one frame of 0.02 s.</summary>
    public static class Engine
    {
        public static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            var behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                behaviour.Call("Start");
            }
            // FixedUpdate runs exactly once per frame here. Unity runs it as many times as whole
            // fixed steps fit into the elapsed time, which can be zero or several.
            foreach (string method in new[] { "FixedUpdate", "Update" })
            {
                foreach (MonoBehaviour behaviour in behaviours.Where(b => b != null))
                    behaviour.Call(method);
            }
            foreach (Coroutine coroutine in Coroutine.Running.ToList())
            {
                // A coroutine is dropped here only when its owner is destroyed. Unity also stops
                // it when the owner's GameObject is deactivated.
                if (coroutine.owner == null)
                    Coroutine.Running.Remove(coroutine);
                else if (coroutine.resumeAt <= Time.time + 0.0001f)
                    coroutine.Step();
            }
        }

        /// <summary>Loads a new scene: every object outside DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene()
        {
            foreach (GameObject gameObject in GameObject.All.Where(g => !g.kept && g.transform.parent == null).ToList())
                Object.Destroy(gameObject);
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
                Frame();
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame lasts exactly 0.02 s here, so 15 frames advance Time.time by 0.3 s. Unity's
        /// deltaTime is the measured length of the previous frame.
        /// </summary>
        public static float deltaTime => 0.02f;
        public static float fixedDeltaTime => 0.02f;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Max(params float[] values) => values.Max();
        public static float Abs(float value) => Math.Abs(value);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotation by z, then x, then y degrees, as Unity applies them.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(new Vector3(0f, 1f, 0f), y) * Axis(new Vector3(1f, 0f, 0f), x) * Axis(new Vector3(0f, 0f, 1f), z);
        }

        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public override string ToString() => $"RGBA({r:F2}, {g:F2}, {b:F2}, {a:F2})";
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    /// <summary>A physics body; this stand-in moves nothing by itself.</summary>
    public sealed class Rigidbody : Component
    {
        public bool automaticCenterOfMass = true;
        public Vector3 centerOfMass;
        public bool isKinematic;
        public bool sleeping = true;

        public void WakeUp() => sleeping = false;
    }

    /// <summary>A box-shaped collider of the given size, scaled with its object.</summary>
    public sealed class Collider : Component
    {
        public Vector3 size = Vector3.one;
        public bool isTrigger;

        /// <summary>
        /// The box ignores the object's rotation here. Unity's Collider.bounds is the world-space
        /// axis-aligned box that encloses the rotated collider.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.Scale(size, transform.lossyScale));
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }
    }

    /// <summary>Draws a mesh with shared materials; materials gives this renderer's own copies.</summary>
    public sealed class MeshRenderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        private bool ownMaterials;

        public Material[] materials
        {
            get
            {
                if (!ownMaterials)
                {
                    // The array returned is the renderer's own sharedMaterials array, so writing
                    // into it replaces shared entries too. Unity returns a fresh copy of the array
                    // on each call, though the materials in it are the renderer's instances.
                    sharedMaterials = sharedMaterials.Select(m => new Material(m)).ToArray();
                    ownMaterials = true;
                }
                return sharedMaterials;
            }
        }
    }

    /// <summary>A material with the color properties its shader has.</summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> colors;

        public Material(params string[] colorProperties) => colors = colorProperties.ToDictionary(p => p, p => Color.white);
        public Material(Material source) => colors = new Dictionary<string, Color>(source.colors);

        public bool HasProperty(string property) => colors.ContainsKey(property);
        public Color GetColor(string property) => colors[property];

        public void SetColor(string property, Color color)
        {
            if (HasProperty(property))
                colors[property] = color;
        }
    }
}
