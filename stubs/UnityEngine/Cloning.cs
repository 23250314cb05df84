/* How Instantiate copies objects (stand-in for the engine's serialize-and-restore copy, written from
   its documented rules): a GameObject tree is rebuilt component by component; serialized fields are
   copied (public or [SerializeField], not static, readonly or [NonSerialized]; all state of the
   engine's own components); [Serializable] classes, arrays and lists are copied deeply; references
   into the copied tree point at the copies. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloning
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Copies original; at gives a world placement, else parent and worldStays decide.</summary>
        internal static Object Instantiate(Object original, Transform parent, bool worldStays, (Vector3 position, Quaternion rotation)? at)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)source == null)
            {
                Object copy = original is Material m ? new Material(m) : (Object)Activator.CreateInstance(original.GetType(), true);
                if (!(original is Material)) CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone;
            EngineLoop.building++;
            try
            {
                clone = Build(source, map);
                foreach (KeyValuePair<object, object> pair in map)
                {
                    if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
                    // Fields were written directly, so cached world matrices are stale.
                    if (pair.Value is Transform moved) moved.Changed();
                }
            }
            finally
            {
                EngineLoop.building--;
            }

            Transform t = clone.transform;
            Vector3 position = at?.position ?? source.transform.position;
            Quaternion rotation = at?.rotation ?? source.transform.rotation;
            if ((object)parent != null && at == null && !worldStays)
            {
                // Placed by its local values under the new parent.
                t.SetParent(parent, false);
            }
            else
            {
                t.SetParent(parent, false);
                t.position = position;
                t.rotation = rotation;
            }
            clone.name = source.name + "(Clone)";
            EngineLoop.AwakeTree(clone);
            return original is Component ? (Object)map[original] : clone;
        }

        private static GameObject Build(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, source.transform.GetType())
            {
                layer = source.layer,
                tag = source.tag,
                activeFlag = source.activeFlag,
            };
            map[source] = go;
            map[source.transform] = go.transform;
            for (int i = 1; i < source.components.Count; i++)
            {
                map[source.components[i]] = go.AddComponent(source.components[i].GetType());
            }
            foreach (Transform child in source.transform.children)
            {
                Build(child.gameObject, map).transform.SetParent(go.transform, false);
            }
            return go;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map, int depth = 0)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                bool engine = f.DeclaringType.Namespace?.StartsWith("UnityEngine") == true;
                if (Copy(f.GetValue(from), f.FieldType, engine, map, depth, out object value)) f.SetValue(to, value);
            }
        }

        /// <summary>Serialized fields of type and its bases below Component (or Object).</summary>
        private static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool engine = t.Namespace?.StartsWith("UnityEngine") == true;
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || (!engine && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))))) continue;
                    list.Add(f);
                }
            }
            return fieldCache[type] = list.ToArray();
        }

        /// <summary>The copy of a field value; false when the field is not serialized and keeps its initial value.</summary>
        private static bool Copy(object v, Type type, bool engine, Dictionary<object, object> map, int depth, out object value)
        {
            value = v;
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (v != null && map.TryGetValue(v, out object mapped)) value = mapped;
                return true;
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (depth > 10) return false;
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                Type e = type.GetElementType();
                var source = (Array)v ?? Array.CreateInstance(e, 0);
                Array copy = Array.CreateInstance(e, source.Length);
                for (int i = 0; i < source.Length; i++)
                {
                    if (!Copy(source.GetValue(i), e, engine, map, depth + 1, out object item)) return false;
                    copy.SetValue(item, i);
                }
                value = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type e = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                if (v != null)
                {
                    foreach (object item in (IList)v)
                    {
                        if (!Copy(item, e, engine, map, depth + 1, out object c)) return false;
                        list.Add(c);
                    }
                }
                value = list;
                return true;
            }
            if (type.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(type) && type.IsDefined(typeof(SerializableAttribute), false)
                && !type.IsAbstract && !type.IsInterface)
            {
                if (type.IsValueType && engine) return true;
                // A serialized class is stored inline, so the copy has its own instance (never null).
                Type actual = v?.GetType() ?? type;
                object copy = actual.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                    ? Activator.CreateInstance(actual, true) : RuntimeHelpers.GetUninitializedObject(actual);
                if (v != null) CopyFields(v, copy, map, depth + 1);
                value = copy;
                return true;
            }
            // The engine's own components keep their other state as it is; other fields are not serialized.
            return engine;
        }
    }
}
