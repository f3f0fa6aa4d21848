/*
 * Stand-in for the Unity engine: plain objects, components and vector math, with no renderer,
 * scene or physics engine behind them. Only what this plug-in, the other stand-ins and the
 * loader call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool m_destroyed;
        public string name { get; set; }

        // Like Unity, a destroyed object compares equal to null while its C# reference lives on.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.m_destroyed;
            bool bGone = b is null || b.m_destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Compares references only, so a destroyed object is not Equals(null); in Unity it is, as
        /// with ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here; Unity destroys the object after the current
            // frame's update.
            obj.m_destroyed = true;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        // Unity calls a new component's Awake at once; so does this, by name as Unity does.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            m_components.Add(component);
            // Unity then also calls OnEnable; this calls only Awake.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() where T : class
        {
            foreach (var component in m_components)
            {
                if (component is T found && component != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class Transform
    {
        public GameObject gameObject;
        public Transform parent;
        /// <summary>
        /// A plain field, so moving a parent leaves its children where they are; Unity's position
        /// is the world position through the parent chain.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public class Component : Object
    {
        private GameObject m_gameObject;

        // Unity refuses to reach the object of a destroyed component.
        public GameObject gameObject => this != null ? m_gameObject : throw new NullReferenceException($"The {GetType().Name} has been destroyed.");
        /// <summary>
        /// On a destroyed component this throws NullReferenceException; Unity throws
        /// MissingReferenceException.
        /// </summary>
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject owner)
        {
            m_gameObject = owner;
            // The name is copied once; in Unity a component's name is its GameObject's name, so
            // renaming either renames both.
            name = owner.name;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;
        public Vector3 centerOfMass;
    }

    public static class Time
    {
        // Advanced by whoever drives the frames: the loader or a test.
        public static float time { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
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
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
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

        // Rotates v by this unit quaternion: v + w*t + q x t, with t = 2 (q x v).
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    // The extents of a set of points, min and max corner.
    public struct Bounds
    {
        public Vector3 min, max;
        public Vector3 size => max - min;

        public void Encapsulate(Vector3 point)
        {
            min = Vector3.Min(min, point);
            max = Vector3.Max(max, point);
        }
    }
}
