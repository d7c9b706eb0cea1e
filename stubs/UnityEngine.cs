/*
 * Stand-in for the Unity engine (a host program, not rebuilt): a plain scene of GameObjects with
 * components and transforms, enough for the plugin's code to run. The host sets Time.time itself.
 */
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        /// <summary>
        /// Like Unity, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Components of every live, active GameObject in the scene.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.m_scene)
            {
                if (go.m_destroyed || !go.activeSelf) continue;
                foreach (Component c in go.m_components)
                    if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        /// <summary>
        /// Destroys at once a GameObject with its components, or one component, calling OnDestroy
        /// on each behaviour as Unity does.
        /// </summary>
        public static void Destroy(Object obj)
        {
            List<Component> gone = obj is GameObject go ? new List<Component>(go.m_components) : new List<Component> { (Component)obj };
            obj.m_destroyed = true;
            foreach (Component c in gone)
            {
                c.m_destroyed = true;
                c.gameObject.m_components.Remove(c);
                MonoBehaviour.Send(c, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> m_scene = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();

        public string name;
        public readonly Transform transform;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_scene.Add(this);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        /// <summary>
        /// Adds the component and, as Unity does, calls its Awake.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            MonoBehaviour.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }

        /// <summary>
        /// Finds a component by its type's name; null when the object has none of that name.
        /// </summary>
        public Component GetComponent(string type)
        {
            return gameObject.m_components.Find(c => c.GetType().Name == type);
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        /// <summary>
        /// World position, set directly; children do not follow their parent.
        /// </summary>
        public Vector3 position;

        public Transform parent
        {
            get { return m_parent; }
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                value?.m_children.Add(this);
            }
        }

        /// <summary>
        /// The direct child with that name, or null.
        /// </summary>
        public Transform Find(string name)
        {
            return m_children.Find(c => c.gameObject.name == name);
        }
    }

    public class MonoBehaviour : Component
    {
        internal static void Send(Component target, string message)
        {
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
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

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
    }

    public static class Time
    {
        /// <summary>
        /// Seconds since start; the host advances it.
        /// </summary>
        public static float time { get; set; }
    }

    public static class Mathf
    {
        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; }
        public Color color { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public bool interactable { get; set; }
    }
}
