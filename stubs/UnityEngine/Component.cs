/* Stand-in for the engine's Component, Behaviour, MonoBehaviour, Coroutine and the serialization
   attributes. Written from the public engine API (not the engine's code). */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Something attached to a GameObject.</summary>
    public partial class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        /// <summary>Awake has run (OnDestroy runs only then).</summary>
        [NonSerialized] internal bool awakened;

        /// <summary>The object this is attached to.</summary>
        public GameObject gameObject => owner;
        /// <summary>The object's Transform.</summary>
        public Transform transform => owner.transform;
        /// <summary>The object's tag.</summary>
        public string tag { get => owner.tag; set => owner.tag = value; }

        /// <inheritdoc cref="GameObject.GetComponent(Type)"/>
        public Component GetComponent(Type type) => owner.GetComponent(type);
        /// <inheritdoc cref="GameObject.GetComponent{T}"/>
        public T GetComponent<T>() => owner.GetComponent<T>();
        /// <inheritdoc cref="GameObject.GetComponent(string)"/>
        public Component GetComponent(string type) => owner.GetComponent(type);
        /// <inheritdoc cref="GameObject.GetComponents{T}"/>
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        /// <inheritdoc cref="GameObject.GetComponentInChildren(Type, bool)"/>
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => owner.GetComponentInChildren(t, includeInactive);
        /// <inheritdoc cref="GameObject.GetComponentInChildren{T}"/>
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        /// <inheritdoc cref="GameObject.GetComponentsInChildren{T}"/>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        /// <inheritdoc cref="GameObject.GetComponentInParent(Type, bool)"/>
        public Component GetComponentInParent(Type t, bool includeInactive = false) => owner.GetComponentInParent(t, includeInactive);
        /// <inheritdoc cref="GameObject.GetComponentInParent{T}"/>
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    /// <summary>A component that can be switched on and off.</summary>
    public partial class Behaviour : Component
    {
        [SerializeField] private bool enabledFlag = true;

        /// <summary>Enabled behaviours get Update and the other per-frame messages.</summary>
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
    }

    /// <summary>Base of script components: gets engine messages and runs coroutines.</summary>
    public partial class MonoBehaviour : Behaviour
    {
        /// <summary>Starts a coroutine: it runs now up to its first yield, then once a frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!owner.activeInHierarchy)
            {
                System.Console.Out.WriteLine($"[Error] Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            EngineLoop.coroutines.Add(co);
            EngineLoop.Advance(co);
            return co;
        }
    }

    /// <summary>Base of things a coroutine can yield.</summary>
    public partial class YieldInstruction { }

    /// <summary>A running coroutine.</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        /// <summary>The frame of the last yield; the coroutine resumes in a later frame.</summary>
        internal int yieldFrame;
    }

    /// <summary>Serializes a non-public field (Instantiate copies it).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}

namespace UnityEngine
{
    /// <summary>Components AddComponent adds first, when missing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type type;
        /// <summary>Requires a component of requiredComponent.</summary>
        public RequireComponent(Type requiredComponent) => type = requiredComponent;
    }
}
