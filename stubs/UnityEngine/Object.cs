// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour) and for the engine's frame loop, which the host drives through HostLoop.
// Only what the plug-in, the game and the mods' stand-ins call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    /// <summary>
    /// A destroyed object compares equal to null and is false as a bool. Live objects stay in a
    /// registry that the Find methods answer from.
    /// </summary>
    public class Object
    {
        internal static readonly List<Object> Live = new();
        private static int nextId;
        private readonly int id = ++nextId;
        private bool destroyed;

        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public Object() => Live.Add(this);

        public int GetInstanceID() => id;

        public static void Destroy(Object obj)
        {
            if (obj) obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);

        /// <summary>Scene objects: components on game objects, active ones unless told otherwise.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object =>
            Live.OfType<T>().Where(o => o is Component c && (inactive == FindObjectsInactive.Include || c.gameObject.activeInHierarchy)).ToArray();

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            return !aLive || !bLive ? aLive == bLive : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public GameObject() : this("New Game Object") { }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Runs Awake at once; a particle system brings its renderer, as in Unity.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is ParticleSystem && !GetComponent<ParticleSystemRenderer>())
                AddComponent<ParticleSystemRenderer>();
            if (component is MonoBehaviour behaviour)
                behaviour.Send("Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();

        internal override void DestroyNow()
        {
            foreach (var child in transform.children.ToArray())
                Destroy(child.gameObject);
            foreach (var component in components.ToArray())
                Destroy(component);
            transform.SetParent(null, false);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public void GetComponentsInParent<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            for (var t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    result.AddRange(t.gameObject.components.Where(c => c).OfType<T>());
        }

        internal override void DestroyNow()
        {
            if (this is MonoBehaviour behaviour) behaviour.Send("OnDestroy");
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    /// <summary>Positions add up along the parents; rotation is kept but does not move children.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.position + localPosition;
            set => localPosition = parent is null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t is not null; t = t.parent)
                if (t == other) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Calls a message method by name, private ones too, as Unity does.</summary>
        internal void Send(string message)
        {
            for (var type = GetType(); type is not null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method is null) continue;
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException error)
                {
                    Debug.LogError($"{error.InnerException}");
                }
                return;
            }
        }
    }

    /// <summary>
    /// Stand-in only: the engine's player loop, driven by the host. Frame advances the simulated
    /// clock by one frame of the given real length, runs the fixed steps that game time calls for,
    /// then Start (once) and Update on every active, enabled behaviour.
    /// </summary>
    public static class HostLoop
    {
        internal static string[] CommandLine = Environment.GetCommandLineArgs();

        /// <summary>Starts a fresh engine: no objects, the clock at zero, the given command line.</summary>
        public static void Reset(params string[] commandLine)
        {
            foreach (var obj in Object.Live.ToArray())
                if (obj is GameObject) Object.Destroy(obj);
            Object.Live.Clear();
            CommandLine = commandLine;
            Time.Reset();
            Shader.Reset();
            SceneManagement.SceneManager.Reset();
        }

        public static void Frame(float realSeconds)
        {
            Time.Advance(realSeconds);
            while (Time.fixedTimeAsDouble + Time.fixedDeltaTime <= Time.timeAsDouble)
            {
                Time.fixedTimeAsDouble += Time.fixedDeltaTime;
                Send("FixedUpdate", started: true);
            }
            Send("Start", started: false);
            Send("Update", started: true);
        }

        /// <summary>Quitting destroys every game object, which calls OnDestroy.</summary>
        public static void Quit()
        {
            foreach (var obj in Object.Live.OfType<GameObject>().ToArray())
                Object.Destroy(obj);
        }

        private static void Send(string message, bool started)
        {
            foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (!behaviour || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy || behaviour.started != started)
                    continue;
                if (!started) behaviour.started = true;
                behaviour.Send(message);
            }
        }
    }
}
