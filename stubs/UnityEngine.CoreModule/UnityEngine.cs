/*
 * Stand-in for the Unity engine's core module, which can't be had here. It keeps one scene of
 * GameObjects with components and a transform hierarchy, and Engine calls MonoBehaviour's Awake
 * when a component is added and its Update once a frame, the way the engine does. Positions only
 * translate: there is no rotation or scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }

        public override string ToString()
        {
            return string.Join(", ", new[] { x, y, z }.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>An axis-aligned box in world space.</summary>
    public struct Bounds
    {
        public Vector3 min, max;

        public Bounds(Vector3 center, Vector3 size) { min = center - size * 0.5f; max = center + size * 0.5f; }
    }

    /// <summary>
    /// This stub has no == overload, unlike UnityEngine.Object, so a destroyed object does not
    /// compare equal to null here.
    /// </summary>
    public class Object
    {
        string ownName;
        public virtual string name { get { return ownName; } set { ownName = value; } }

        /// <summary>Every GameObject of the scene and every component on one, inactive ones too.</summary>
        internal static IEnumerable<Object> All()
        {
            foreach (GameObject g in GameObject.Loaded.ToList())
            {
                yield return g;
                foreach (Component c in g.components.ToList()) yield return c;
            }
        }

        static bool Active(Object o)
        {
            GameObject g = o as GameObject ?? ((Component)o).gameObject;
            return g.activeInHierarchy;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return All().OfType<T>().Where(o => includeInactive || Active(o)).ToArray();
        }

        public static Object FindObjectOfType(Type type)
        {
            return All().FirstOrDefault(o => type.IsInstanceOfType(o) && Active(o));
        }

        /// <summary>A GameObject leaves the scene with its children.</summary>
        public static void Destroy(Object obj)
        {
            // Only GameObjects can be destroyed in this stub: passing a component makes this cast
            // throw, while Unity removes the component. Unity also waits until the end of the
            // frame, but here the object leaves the scene at once.
            GameObject g = (GameObject)obj;
            for (int i = g.transform.childCount - 1; i >= 0; i--) Destroy(g.transform.GetChild(i).gameObject);
            g.transform.parent = null;
            GameObject.Loaded.Remove(g);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Loaded = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent(typeof(Transform));
            Loaded.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public Scene scene { get { return new Scene(Loaded.Contains(this)); } }

        /// <summary>
        /// Unity calls Awake and OnEnable when an object becomes active, but this stub only sets
        /// the flag, so a behaviour added while its object is inactive never gets Awake.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour && activeInHierarchy) Engine.Send(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            if (!includeInactive && !activeInHierarchy) return found.ToArray();
            found.AddRange(components.OfType<T>());
            for (int i = 0; i < transform.childCount; i++) found.AddRange(transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        readonly List<Transform> children = new List<Transform>();
        Vector3 localPosition;

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }

        /// <summary>Setting it keeps the world position, as SetParent does.</summary>
        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                Vector3 p = position;
                if (parentTransform != null) parentTransform.children.Remove(this);
                parentTransform = value;
                if (value != null) value.children.Add(this);
                position = p;
            }
        }

        public int childCount { get { return children.Count; } }

        public Transform GetChild(int index) { return children[index]; }
    }

    public class MonoBehaviour : Component { }

    public class Light : Component { }

    public class Renderer : Component
    {
        public Vector3 size = new Vector3(1, 1, 1);
        public Bounds bounds { get { return new Bounds(transform.position, size); } }
    }

    public static class Resources
    {
        /// <summary>
        /// Unity also returns assets and objects outside any scene, but this stub returns only what
        /// the scene holds.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.All().OfType<T>().ToArray(); }
    }

    /// <summary>The engine's part: Awake when a behaviour is added, Update on each frame.</summary>
    public static class Engine
    {
        internal static void Send(Component c, string message)
        {
            MethodInfo m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(c, null);
        }

        /// <summary>One frame: Update on every behaviour of an active GameObject.</summary>
        public static void Frame()
        {
            // Unity also calls Start before a behaviour's first Update and skips disabled
            // behaviours, but this stub does neither.
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>(false)) Send(b, "Update");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;

        public Scene(bool valid) { this.valid = valid; }

        public bool IsValid() { return valid; }
    }
}
