// Stand-in for the Unity engine: objects, game objects, components and coroutines, as far as the
// game's scripts use them. EngineHost runs their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null, as in Unity.
    /// </summary>
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj)
            {
                EngineHost.QueueDestroy(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject != null)
            {
                gameObject.transform.root.gameObject.keptOnLoad = true;
            }
        }

        public static T FindAnyObjectByType<T>() where T : Object => EngineHost.Find<T>();

        public static T FindFirstObjectByType<T>() where T : Object => EngineHost.Find<T>();

        public static T FindObjectOfType<T>() where T : Object => EngineHost.Find<T>();

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && IsNull(this);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Gives only the name here; Unity's ToString gives the name followed by the type in
        /// parentheses.
        /// </summary>
        public override string ToString() => name;
    }

    public enum PrimitiveType
    {
        Cube = 3
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            EngineHost.Register(this);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }

            active = value;
            EngineHost.ActivationChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// DisallowMultipleComponent is not checked here, so a second such component is simply
        /// added; Unity refuses it, logs an error and returns null.
        /// </summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!components.Any(required.requiredType.IsInstanceOfType))
                {
                    AddComponent(required.requiredType);
                }
            }

            Component component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            EngineHost.Added(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // The object gets only a plain Collider here; Unity also gives a primitive a mesh
            // filter, a mesh renderer and a collider of the shape's own type, such as BoxCollider
            // for a cube.
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<Collider>();
            return primitive;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }

        public Transform transform => gameObject.transform;

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            name = owner.name;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(transform, includeInactive, results);
        }

        private static void Collect<T>(Transform current, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !current.gameObject.activeInHierarchy)
            {
                return;
            }

            results.AddRange(current.gameObject.components.OfType<T>());
            foreach (Transform child in current.children)
            {
                Collect(child, includeInactive, results);
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 euler;

        /// <summary>
        /// Stored per object, so moving a parent does not move its children here, unlike Unity's
        /// world-space position.
        /// </summary>
        public Vector3 position { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// Same as localEulerAngles here, so a parent's rotation is ignored; in Unity this is the
        /// world rotation.
        /// </summary>
        public Vector3 eulerAngles
        {
            get => localEulerAngles;
            set => localEulerAngles = value;
        }

        /// <summary>Read back in 0..360, as Unity does.</summary>
        public Vector3 localEulerAngles
        {
            get => euler;
            set => euler = new Vector3(Mathf.Repeat(value.x, 360f), Mathf.Repeat(value.y, 360f), Mathf.Repeat(value.z, 360f));
        }

        /// <summary>The rotation's Z axis; setting it turns the object (yaw and pitch, no roll).</summary>
        public Vector3 forward
        {
            get
            {
                float pitch = euler.x * MathF.PI / 180f;
                float yaw = euler.y * MathF.PI / 180f;
                return new Vector3(MathF.Sin(yaw) * MathF.Cos(pitch), -MathF.Sin(pitch), MathF.Cos(yaw) * MathF.Cos(pitch));
            }
            set
            {
                Vector3 direction = value.normalized;
                localEulerAngles = new Vector3(
                    -MathF.Asin(Math.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg,
                    MathF.Atan2(direction.x, direction.z) * Mathf.Rad2Deg,
                    0f);
            }
        }

        private Transform parentTransform;

        public Transform parent => parentTransform;

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public void SetParent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            EngineHost.ActivationChanged(gameObject);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        /// <summary>A change calls OnEnable or OnDisable on a MonoBehaviour.</summary>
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
                EngineHost.Refresh(this);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool enableCalled;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.done = true;
            }
        }
    }

    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine; yielding it waits until it ends.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitingFor;
        internal float resumeTime;
        internal int yieldFrame;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}
