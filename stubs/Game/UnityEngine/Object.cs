// Stand-in for the Unity engine: UnityEngine.Object (the destroyed-object rule, Instantiate, Destroy,
// FindObjectsByType), ScriptableObject, HideFlags and FindObjectsSortMode.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        // Every object not yet really destroyed, in creation order.
        internal static readonly List<Object> Live = new List<Object>();
        static int nextId;
        static readonly Dictionary<Type, FieldInfo[]> refFields = new Dictionary<Type, FieldInfo[]>();

        internal int objectId;
        internal bool objectDestroyed;
        string objectName = string.Empty;

        public Object()
        {
            Register();
        }

        internal void Register()
        {
            objectId = ++nextId;
            objectDestroyed = false;
            Live.Add(this);
            if (this is MonoBehaviour b) EngineLoop.Behaviours.Add(b);
            if (this is BoxCollider box) Physics.Boxes.Add(box);
        }

        // A component's name is its GameObject's name, as in Unity.
        public string name
        {
            get { return this is Component c && c.attachedTo is object ? c.attachedTo.name : objectName; }
            set { if (this is Component c && c.attachedTo is object) c.attachedTo.name = value; else objectName = value; }
        }

        public HideFlags hideFlags { get; set; }

        static bool Alive(Object o) => o is object && !o.objectDestroyed;

        // A destroyed object compares equal to null, as Unity's objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => Alive(o);

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Does nothing here. In Unity it moves the object into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // Takes effect at the end of the frame (EngineLoop.RunFrame).
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) EngineLoop.Doomed.Add(obj);
        }

        /// <summary>
        /// The sortMode argument is ignored, and results always come in creation order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var o in Live)
            {
                if (o.objectDestroyed || !(o is T t)) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                if (o is Component c && (c.attachedTo is null || !c.attachedTo.activeInHierarchy)) continue;
                found.Add(t);
            }
            return found.ToArray();
        }

        public static GameObject Instantiate(GameObject original)
        {
            return CloneTree(original, new Dictionary<Object, Object>());
        }

        // Copies the hierarchy, remaps references into it, then wakes the copies.
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var root = CopyGameObject(src, null, map);
            root.name = src.name + "(Clone)";
            root.transform.localPosition = src.transform.position;
            root.transform.localRotation = src.transform.rotation;
            foreach (var copy in map.Values)
                if (copy is Component c && !(c is Transform)) Remap(c, map);
            // Awake reaches every copied behaviour, including those under inactive objects, and no
            // OnEnable follows. Unity wakes only active copies and sends OnEnable too.
            foreach (var copy in new List<Object>(map.Values))
                if (copy is MonoBehaviour) EngineLoop.Call(copy, "Awake");
            return root;
        }

        static GameObject CopyGameObject(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            go.SetActive(src.activeSelf);
            go.layer = src.layer;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.transform] = go.transform;
            var t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = src.transform.localPosition;
            t.localRotation = src.transform.localRotation;
            t.localScale = src.transform.localScale;
            foreach (var comp in src.components)
            {
                if (comp is Transform) continue;
                // MemberwiseClone copies every field, unserialized ones included, and runs no
                // constructor or field initializer. Reference fields other than Object lists and
                // arrays stay shared with the original. Unity's Instantiate copies through
                // serialization instead, so unserialized fields start fresh and serialized ones
                // are deep copies.
                var c = (Component)comp.MemberwiseClone();
                c.Register();
                c.attachedTo = go;
                if (c is MonoBehaviour b) b.started = false;
                go.components.Add(c);
                map[comp] = c;
            }
            foreach (var child in src.transform.children) CopyGameObject(child.gameObject, t, map);
            return go;
        }

        // Object fields pointing into the copied hierarchy are pointed at the copies; lists and arrays
        // of objects become new ones.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in RefFields(c.GetType()))
            {
                object v = f.GetValue(c);
                if (v is Object o)
                {
                    if (map.TryGetValue(o, out var m)) f.SetValue(c, m);
                }
                else if (v is Array a)
                {
                    var n = (Array)a.Clone();
                    for (int i = 0; i < n.Length; i++)
                        if (n.GetValue(i) is Object e && map.TryGetValue(e, out var m)) n.SetValue(m, i);
                    f.SetValue(c, n);
                }
                else if (v is IList l)
                {
                    var n = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) n.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                    f.SetValue(c, n);
                }
            }
        }

        static FieldInfo[] RefFields(Type type)
        {
            if (refFields.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var ft = f.FieldType;
                    if (ft.IsArray) ft = ft.GetElementType();
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) ft = ft.GetGenericArguments()[0];
                    if (typeof(Object).IsAssignableFrom(ft)) list.Add(f);
                }
            return refFields[type] = list.ToArray();
        }

        // Really destroys: children and components with a GameObject, OnDestroy on behaviours.
        internal void DestroyNow()
        {
            if (objectDestroyed) return;
            if (this is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) child.gameObject.DestroyNow();
                foreach (var c in go.components.ToArray())
                    if (!(c is Transform)) c.DestroyNow();
                go.transform.SetParent(null, false);
                go.transform.objectDestroyed = true;
                objectDestroyed = true;
                return;
            }
            // A Transform still on its GameObject is silently kept here. Unity refuses this and
            // logs an error.
            if (this is Transform t && t.attachedTo is object) return;
            if (this is MonoBehaviour) EngineLoop.Call(this, "OnDestroy");
            objectDestroyed = true;
            if (this is Component comp && comp.attachedTo is object) comp.attachedTo.components.Remove(comp);
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            // Only Awake is sent. Unity's CreateInstance also calls OnEnable.
            EngineLoop.Call(o, "Awake");
            return o;
        }
    }
}
