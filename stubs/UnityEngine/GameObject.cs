/* Stand-in for the engine's GameObject: name, active state, layer, tag, the component list and
   component lookups, CreatePrimitive. Written from the public engine API (not the engine's code). */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>An object in the scene: a Transform plus components.</summary>
    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeFlag = true;
        /// <summary>Set by DontDestroyOnLoad: UnloadScene keeps this root.</summary>
        [NonSerialized] internal bool persistent;

        /// <summary>Physics and rendering layer, 0..31.</summary>
        public int layer { get; set; }
        /// <summary>The object's tag.</summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>A new active root object named "New Game Object".</summary>
        public GameObject() : this("New Game Object") { }

        /// <summary>A new active root object with the given components (a Transform type given here becomes its transform).</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            foreach (Type t in components)
            {
                if (typeof(Transform).IsAssignableFrom(t)) transformType = t;
            }
            Attach((Component)Activator.CreateInstance(transformType, true));
            EngineLoop.objects.Add(this);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        /// <summary>The object's Transform (a RectTransform for UI objects).</summary>
        public Transform transform => (Transform)components[0];
        /// <summary>This object itself (as components have it).</summary>
        public GameObject gameObject => this;
        /// <summary>Its own active flag.</summary>
        public bool activeSelf => activeFlag;
        /// <summary>Active itself and all its parents.</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; (object)t != null; t = t.parentRef)
                {
                    if (!t.gameObject.activeFlag) return false;
                }
                return true;
            }
        }

        /// <summary>Turns the object on or off; turning on wakes components that never got Awake.</summary>
        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            activeFlag = value;
            if (value) EngineLoop.AwakeTree(this);
        }

        /// <summary>Adds a new T (Awake runs at once when the object is active in the hierarchy).</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a new component of componentType.</summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // An object has one transform; asking for a RectTransform turns it into one.
                if (!componentType.IsInstanceOfType(transform)) transform.ReplaceWith((Transform)Activator.CreateInstance(componentType, true));
                return transform;
            }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if ((object)GetComponent(r.type) == null) AddComponent(r.type);
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (EngineLoop.building == 0 && activeInHierarchy) EngineLoop.Awake(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
        }

        /// <summary>The first component of type (class or interface), or null.</summary>
        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            }
            return null;
        }
        /// <summary>The first component of type T, or null.</summary>
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        /// <summary>The first component whose type (or a base type) has the short name type, or null.</summary>
        public Component GetComponent(string type)
        {
            foreach (Component c in components)
            {
                for (Type t = c.GetType(); t != null; t = t.BaseType)
                {
                    if (t.Name == type && !c.destroyed) return c;
                }
            }
            return null;
        }
        /// <summary>All components of type T.</summary>
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed) list.Add(t);
            }
            return list.ToArray();
        }

        /// <summary>The first component of type on this object or a descendant (active ones unless includeInactive), depth first.</summary>
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var all = new List<Component>();
            Collect(type, includeInactive, all, true);
            return all.Count > 0 ? all[0] : null;
        }
        /// <inheritdoc cref="GetComponentInChildren(Type, bool)"/>
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        /// <summary>Every component of type T on this object and its descendants (active ones unless includeInactive).</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var all = new List<Component>();
            Collect(typeof(T), includeInactive, all, false);
            var result = new T[all.Count];
            for (int i = 0; i < all.Count; i++) result[i] = (T)(object)all[i];
            return result;
        }
        /// <summary>The first component of type on this object or a parent (active ones unless includeInactive).</summary>
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; (object)t != null; t = t.parentRef)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if ((object)c != null) return c;
            }
            return null;
        }
        /// <inheritdoc cref="GetComponentInParent(Type, bool)"/>
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        private bool Collect(Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed)
                {
                    into.Add(c);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject.Collect(type, includeInactive, into, firstOnly)) return true;
            }
            return false;
        }

        /// <summary>A new object with a mesh, a renderer and a collider of the given shape (unit size).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            var mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    /// <summary>Shapes for GameObject.CreatePrimitive.</summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
