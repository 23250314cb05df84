/* Stand-in for the engine's Object base class and ScriptableObject: identity, names, the engine's
   null semantics (a destroyed object equals null and tests false), Instantiate, Destroy,
   DontDestroyOnLoad and finding live objects. Written from the public engine API (not the engine's
   code). */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of everything the engine owns.</summary>
    public partial class Object
    {
        [NonSerialized] private static int lastId;
        [NonSerialized] private readonly int instanceId = ++lastId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = "";

        /// <summary>The object's name (a component's is its GameObject's).</summary>
        public string name
        {
            get => this is Component c && (object)c.gameObject != null ? c.gameObject.name : objectName;
            set
            {
                if (this is Component c && (object)c.gameObject != null) c.gameObject.name = value;
                else objectName = value;
            }
        }

        /// <summary>A number unique to this object in this process.</summary>
        public int GetInstanceID() => instanceId;

        /// <summary>True while the object exists and is not destroyed.</summary>
        internal static bool Alive(Object o) => (object)o != null && !o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null, yNull = (object)y == null;
            if (xNull || yNull) return (xNull || x.destroyed) && (yNull || y.destroyed);
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        /// <summary>Whether the object exists (not null, not destroyed).</summary>
        public static implicit operator bool(Object exists) => Alive(exists);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>A copy of original (for a GameObject or component: of its whole object tree).</summary>
        public static Object Instantiate(Object original) => Cloning.Instantiate(original, null, false, null);
        /// <summary>A copy of original under parent, keeping its local placement.</summary>
        public static Object Instantiate(Object original, Transform parent) => Cloning.Instantiate(original, parent, false, null);
        /// <summary>A copy under parent; instantiateInWorldSpace keeps the original's world placement.</summary>
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            Cloning.Instantiate(original, parent, instantiateInWorldSpace, null);
        /// <summary>A copy placed at position and rotation in the world.</summary>
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Cloning.Instantiate(original, null, false, (position, rotation));
        /// <summary>A copy under parent, placed at position and rotation in the world.</summary>
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Cloning.Instantiate(original, parent, false, (position, rotation));
        /// <inheritdoc cref="Instantiate(Object)"/>
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        /// <inheritdoc cref="Instantiate(Object, Transform)"/>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        /// <inheritdoc cref="Instantiate(Object, Transform, bool)"/>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);
        /// <inheritdoc cref="Instantiate(Object, Vector3, Quaternion)"/>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);
        /// <inheritdoc cref="Instantiate(Object, Vector3, Quaternion, Transform)"/>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        /// <summary>Destroys obj at the end of this frame, or t seconds later.</summary>
        public static void Destroy(Object obj, float t = 0f) => EngineLoop.ScheduleDestroy(obj, t);
        /// <summary>Destroys obj at once.</summary>
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        /// <summary>Keeps the target's root object alive when the scene is unloaded.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (Alive(go)) go.transform.root.gameObject.persistent = true;
        }

        /// <summary>Every live object of type T on active GameObjects (GameObjects themselves for T = GameObject).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        /// <inheritdoc cref="FindObjectsOfType{T}"/>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>Every live object of type T, on inactive GameObjects too when asked; in creation order.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.objects)
            {
                if (!Alive(go) || (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T t) found.Add(t);
                foreach (Component c in go.components)
                {
                    if (c is T tc && Alive(c)) found.Add(tc);
                }
            }
            return found.ToArray();
        }
    }

    /// <summary>Whether FindObjectsByType includes objects on inactive GameObjects.</summary>
    public enum FindObjectsInactive { Exclude, Include }
    /// <summary>Sorting for FindObjectsByType (results come in creation order either way).</summary>
    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>A data object that lives outside any GameObject.</summary>
    public partial class ScriptableObject : Object
    {
        /// <summary>A new instance of T.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>A new instance of type.</summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
