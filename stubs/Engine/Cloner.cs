// Stand-in for Unity's Object.Instantiate: clones a GameObject hierarchy with new components of the
// same types (constructors and field initialisers run), copies public and [SerializeField] fields,
// remaps references that point into the cloned hierarchy, then sends Awake/OnEnable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject sourceRoot = original is Component comp ? comp.gameObject : original as GameObject;
            if (sourceRoot == null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                // A cloned object that is not a GameObject keeps its name unchanged in this stub,
                // while Unity's Instantiate appends "(Clone)" to every copy.
                copy.name = original.name;
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject cloneRoot = CloneTree(sourceRoot, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component source)
                {
                    CopyFields(source, pair.Value, map);
                }
            }

            cloneRoot.name = sourceRoot.name + "(Clone)";
            if (parent != null)
            {
                cloneRoot.transform.SetParent(parent, false);
            }

            if (placed)
            {
                cloneRoot.transform.position = position;
                cloneRoot.transform.rotation = rotation;
            }

            Engine.RefreshActivation(cloneRoot);
            return original is Component ? map[original] : cloneRoot;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source.name);
            clone.activeState = false;
            clone.SetActiveSilently(source.activeSelf);
            clone.layer = source.layer;
            clone.tag = source.tag;
            map[source] = clone;
            map[source.transform] = clone.transform;

            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed)
                {
                    continue;
                }

                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Attach(copy);
                map[c] = copy;
            }

            for (int i = 0; i < source.transform.childCount; i++)
            {
                GameObject childClone = CloneTree(source.transform.GetChild(i).gameObject, map);
                childClone.transform.AttachParentSilently(clone.transform);
            }

            return clone;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            if (source is Behaviour sb && target is Behaviour tb)
            {
                tb.SetEnabledSilently(sb.enabled);
            }

            for (Type t = source.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) &&
                                      !f.IsInitOnly && !f.IsNotSerialized;
                    if (serialized)
                    {
                        f.SetValue(target, Remap(f.GetValue(source), map));
                    }
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array:
                {
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        copy.SetValue(Remap(array.GetValue(i), map), i);
                    }

                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    IList copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        copy.Add(Remap(item, map));
                    }

                    return copy;
                }
                default:
                    // Any other reference, such as an instance of a serializable class, is shared
                    // with the original here. Unity's Instantiate gives the clone its own copy of
                    // serialized nested class values.
                    return value;
            }
        }
    }
}
