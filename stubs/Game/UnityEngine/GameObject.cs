// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour and DefaultExecutionOrder.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform ownTransform;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            ownTransform = new Transform();
            ownTransform.attachedTo = this;
            components.Add(ownTransform);
        }

        public Transform transform => ownTransform;

        public GameObject gameObject => this;

        public int layer { get; set; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (ownTransform.parentTransform is null || ownTransform.parentTransform.attachedTo.activeInHierarchy);

        /// <summary>
        /// Only the flag changes. Unity also sends OnEnable or OnDisable to the behaviours below,
        /// and on first activation it runs the Awake calls it had held back.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
        }

        // Awake runs at once.
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Awake runs even on an inactive GameObject, and OnEnable is never sent. Unity holds Awake
        /// back until the object is active and also calls OnEnable.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.attachedTo = this;
            components.Add(c);
            if (c is MonoBehaviour) EngineLoop.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        /// <summary>
        /// The walk up includes inactive GameObjects. Unity's GetComponentInParent&lt;T&gt;() skips
        /// them unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = ownTransform; t is object; t = t.parentTransform)
                foreach (var c in t.attachedTo.components)
                    if (c is T found) return found;
            return default(T);
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components)
                if (c is T t) list.Add(t);
            foreach (var child in ownTransform.children) child.attachedTo.Collect(list, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject attachedTo;

        public GameObject gameObject => attachedTo;

        public Transform transform => attachedTo?.transform;

        public T GetComponent<T>() => attachedTo.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => attachedTo.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => attachedTo.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag: setting it sends no OnEnable or OnDisable, unlike Unity's
        /// Behaviour.enabled.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
