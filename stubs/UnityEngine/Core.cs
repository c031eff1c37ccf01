// Stand-in for the Unity engine's object model: objects, game objects, components, behaviours and the transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        // Every object made and not yet destroyed (destroyed ones are dropped in Compact).
        private static readonly List<Object> s_all = new List<Object>();

        private readonly int m_instanceId;
        internal bool m_destroyed;
        private string m_name = "";

        public Object()
        {
            m_instanceId = ++s_nextId;
            s_all.Add(this);
        }

        // A component's name is its game object's.
        public string name
        {
            get => this is Component c && c.m_gameObject != null ? c.m_gameObject.m_name : m_name;
            set
            {
                if (this is Component c && c.m_gameObject != null)
                {
                    c.m_gameObject.m_name = value ?? "";
                }
                else
                {
                    m_name = value ?? "";
                }
            }
        }

        public int GetInstanceID() => m_instanceId;

        // Every not-destroyed instance of T.
        internal static IEnumerable<T> Live<T>()
        {
            int count = s_all.Count;
            for (int i = 0; i < count && i < s_all.Count; i++)
            {
                Object o = s_all[i];
                if (!o.m_destroyed && o is T t)
                {
                    yield return t;
                }
            }
        }

        // Drops destroyed objects from the registry.
        internal static void Compact() => s_all.RemoveAll(o => o.m_destroyed);

        internal static List<Object> All => s_all;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object obj) => obj is Object o ? this == o : obj == null && IsNull(this);
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => m_name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        // Destroyed at the end of the frame in which t seconds have passed.
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }
            Engine.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // One scene only: nothing is unloaded.
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Cloner.Clone(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Cloner.Clone(original, parent, false, Vector3.zero, Quaternion.identity);
        }

        // A plain copy with a fresh identity, for objects that are not game objects or components.
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.ReRegister();
            return copy;
        }

        private void ReRegister()
        {
            Unsafe.SetId(this, ++s_nextId);
            m_destroyed = false;
            s_all.Add(this);
        }

        // Sets the readonly id of a memberwise copy.
        private static class Unsafe
        {
            private static readonly FieldInfo s_id = typeof(Object).GetField(nameof(m_instanceId), BindingFlags.Instance | BindingFlags.NonPublic);

            public static void SetId(Object o, int id) => s_id.SetValue(o, id);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        private readonly Transform m_transform;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = (Transform)Make(typeof(Transform));
        }

        public Transform transform => m_transform;

        public int layer { get; set; }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Unlike Unity, turning a game object on or off here calls no OnEnable or OnDisable.
        /// Turning it on only runs Awake for components not yet woken in the subtree that is now
        /// active.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
            {
                return;
            }
            m_activeSelf = value;
            if (value && activeInHierarchy)
            {
                Wake();
            }
        }

        // Sets the active flag without waking anything (for clones being built).
        internal void SetActiveQuiet(bool value) => m_activeSelf = value;

        // Awake for every component not yet woken in this active subtree.
        internal void Wake()
        {
            if (m_destroyed || !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in m_components.ToArray())
            {
                c.WakeUp();
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.m_gameObject.Wake();
            }
        }

        // Makes a component on this object without waking it.
        internal Component Make(Type type)
        {
            Component.s_owner = this;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            finally
            {
                Component.s_owner = null;
            }
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        /// <summary>
        /// Unity builds full triangle meshes and gives a sphere a SphereCollider. This stub sets
        /// only vertices (the eight cube corners, or rings of points for the sphere), so the mesh
        /// serves just for bounds, and either type gets a BoxCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(type == PrimitiveType.Cube ? CubeVertices() : SphereVertices());
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        private static List<Vector3> CubeVertices()
        {
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++)
            {
                v.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
            }
            return v;
        }

        private static List<Vector3> SphereVertices()
        {
            var v = new List<Vector3> { new Vector3(0f, 0.5f, 0f), new Vector3(0f, -0.5f, 0f) };
            for (int lat = 1; lat < 6; lat++)
            {
                float a = Mathf.PI * lat / 6f;
                for (int lon = 0; lon < 12; lon++)
                {
                    float b = 2f * Mathf.PI * lon / 12f;
                    v.Add(new Vector3(Mathf.Sin(a) * Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b)) * 0.5f);
                }
            }
            return v;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = Make(componentType);
            if (activeInHierarchy)
            {
                c.WakeUp();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            list.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.m_transform.m_children)
            {
                Collect(child.m_gameObject, includeInactive, list);
            }
        }

        /// <summary>
        /// By default Unity returns only components on active game objects. This stub checks no
        /// active state while walking up the parents.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                T found = t.m_gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        // Destroys this object, its children and all their components.
        internal override void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            // Unity calls OnDisable before OnDestroy on active scripts. This stub calls only
            // OnDestroy, and only for MonoBehaviours that were woken.
            foreach (Component c in m_components.ToArray())
            {
                c.Finish();
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.m_gameObject.DestroyNow();
            }
            m_transform.m_parent?.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            foreach (Component c in m_components)
            {
                c.m_destroyed = true;
            }
            m_components.Clear();
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        // The game object a component is being made for, so its constructor can already see it.
        [ThreadStatic]
        internal static GameObject s_owner;

        internal GameObject m_gameObject;
        internal bool m_awake;

        public Component()
        {
            m_gameObject = s_owner;
        }

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        // Awake, once, when the component first sits in an active hierarchy.
        internal void WakeUp()
        {
            if (m_awake || m_destroyed)
            {
                return;
            }
            m_awake = true;
            if (this is MonoBehaviour mb)
            {
                mb.Call("Awake");
            }
        }

        // OnDestroy (if woken), then gone.
        internal void Finish()
        {
            if (m_destroyed)
            {
                return;
            }
            if (m_awake && this is MonoBehaviour mb)
            {
                mb.Call("OnDestroy");
            }
            m_destroyed = true;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed || this is Transform)
            {
                return;
            }
            Finish();
            m_gameObject?.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In Unity, setting enabled on a script calls OnEnable or OnDisable. Here it is a plain
        /// flag that sends no messages.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        private static readonly Dictionary<(Type, string, int), MethodInfo> s_messages = new Dictionary<(Type, string, int), MethodInfo>();

        // The method of that name taking that many arguments, of any access, on the type or a base below MonoBehaviour.
        internal static MethodInfo FindMessage(Type type, string message, int argCount = 0)
        {
            lock (s_messages)
            {
                if (!s_messages.TryGetValue((type, message, argCount), out MethodInfo method))
                {
                    for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .FirstOrDefault(m => m.Name == message && !m.IsGenericMethodDefinition && m.GetParameters().Length == argCount);
                        if (method != null)
                        {
                            break;
                        }
                    }
                    s_messages[(type, message, argCount)] = method;
                }
                return method;
            }
        }

        // Calls a message by name; an exception is logged and does not stop the caller. Returns whether one was found.
        internal bool Call(string message, params object[] args)
        {
            MethodInfo method = FindMessage(GetType(), message, args.Length);
            if (method == null)
            {
                return false;
            }
            try
            {
                method.Invoke(this, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                System.Console.WriteLine(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
            }
            return true;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value;
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent)
            {
                return;
            }
            for (Transform t = parent; t != null; t = t.m_parent)
            {
                if (t == this)
                {
                    return;
                }
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                this.position = pos;
                this.rotation = rot;
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (m_gameObject.activeInHierarchy)
            {
                m_gameObject.Wake();
            }
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        private Vector3 InverseScale(Vector3 v) =>
            new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent == null ? position : m_parent.InverseTransformPoint(position);
            return InverseScale(Quaternion.Inverse(m_localRotation) * (p - m_localPosition));
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_localRotation * Vector3.Scale(m_localScale, vector);
            return m_parent == null ? v : m_parent.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_parent == null ? vector : m_parent.InverseTransformVector(vector);
            return InverseScale(Quaternion.Inverse(m_localRotation) * v);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        // A direct child by name, or a path of names "a/b".
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                t = t.m_children.FirstOrDefault(c => c.m_gameObject.name == part);
                if (t == null)
                {
                    return null;
                }
            }
            return t;
        }

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public struct LayerMask
    {
        // The layers the add-on and the stand-in game name.
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            { "Default", 0 },
            { "UI", 5 },
            { "character", 9 },
            { "piece", 10 },
            { "terrain", 11 },
            { "item", 12 },
            { "character_net", 14 },
            { "static_solid", 15 },
            { "Default_small", 20 },
            { "character_ghost", 22 },
            { "character_noenv", 26 },
            { "vehicle", 28 },
        };

        /// <summary>
        /// Unity reads layer names from the project's settings. This stub knows only the fixed
        /// table above, so any other name gives -1, and GetMask leaves it out of the mask.
        /// </summary>
        public static int NameToLayer(string layerName) => s_layers.TryGetValue(layerName, out int layer) ? layer : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Random
    {
        internal static System.Random s_random = new System.Random(0);

        /// <summary>
        /// Unity seeds its generator differently each run and can return maxInclusive itself. This
        /// stub's fixed seed 0 gives the same sequence every run, and NextDouble stays below 1, so
        /// the maximum is never returned.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Screen
    {
        /// <summary>
        /// Unity reports the real window size. This stub gives fixed values unless the host sets
        /// them.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum EventType
    {
        Repaint,
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Unity reports the graphics device in use. This stub always answers Vulkan.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    public enum PrimitiveType
    {
        Sphere,
        Cube,
    }

    public enum KeyCode
    {
        None,
        Space,
        A, D, E, G, H, S, U, W,
        LeftShift,
        Mouse0, Mouse1,
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
    }

    public enum GraphicsDeviceType
    {
        Null,
        Vulkan,
    }

    public enum RenderQueue
    {
        Transparent = 3000,
    }
}
