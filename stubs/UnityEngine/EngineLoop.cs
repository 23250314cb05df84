/* The frame loop a host drives in place of the engine's player loop (stand-in only, no engine
   counterpart): Awake, Update, coroutines, physics, LateUpdate, camera image effects and
   end-of-frame destroys with OnDestroy; scene unloading. Messages are found by reflection, as the
   engine finds them, private ones on base classes included. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Runs frames: the host calls Step once per frame.</summary>
    public static partial class EngineLoop
    {
        /// <summary>Every GameObject ever made and not yet swept out after destruction, in creation order.</summary>
        internal static readonly List<GameObject> objects = new List<GameObject>();
        /// <summary>Awakened behaviours, in the order they woke.</summary>
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object target, double due)> pendingDestroys = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Above zero while Instantiate builds a copy, so no Awake runs before the copy is complete.</summary>
        internal static int building;

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.timeAsDouble += deltaTime;
            Time.frameCount++;

            // Behaviours that wake during this frame get Update from the next one.
            MonoBehaviour[] frame = behaviours.ToArray();
            foreach (MonoBehaviour b in frame)
            {
                if (Runs(b)) Send(b, "Update");
            }
            RunCoroutines();
            Physics.Simulate(deltaTime);
            foreach (MonoBehaviour b in frame)
            {
                if (Runs(b)) Send(b, "LateUpdate");
            }
            foreach (Camera camera in Object.FindObjectsOfType<Camera>())
            {
                if (!camera.enabled) continue;
                camera.frame ??= new RenderTexture(Screen.width, Screen.height, 24);
                foreach (MonoBehaviour b in camera.GetComponents<MonoBehaviour>())
                {
                    if (Runs(b)) Send(b, "OnRenderImage", camera.frame, camera.targetTexture);
                }
            }
            EndOfFrame();
        }

        /// <summary>Destroys at once every root object not kept by DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (Object.Alive(go) && (object)go.transform.parentRef == null && !go.persistent) DestroyNow(go);
            }
            Sweep();
        }

        private static bool Runs(Behaviour b) => !b.destroyed && b.enabled && b.owner.activeInHierarchy;

        private static void RunCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (!co.done && co.yieldFrame < Time.frameCount) Advance(co);
            }
            coroutines.RemoveAll(co => co.done);
        }

        /// <summary>Runs a coroutine up to its next yield; a yielded IEnumerator runs nested.</summary>
        internal static void Advance(Coroutine co)
        {
            // Coroutines end with their behaviour and when its object is switched off.
            if (co.owner.destroyed || !co.owner.owner.activeInHierarchy) co.done = true;
            while (!co.done)
            {
                if (co.stack.Count == 0)
                {
                    co.done = true;
                    break;
                }
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e);
                    co.done = true;
                    break;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.yieldFrame = Time.frameCount;
                break;
            }
        }

        /// <summary>Queues obj for destruction at the end of the frame when t seconds have passed.</summary>
        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (Object.Alive(obj)) pendingDestroys.Add((obj, Time.timeAsDouble + t));
        }

        private static void EndOfFrame()
        {
            // OnDestroy may queue more; what is due by now goes this frame.
            for (bool any = true; any;)
            {
                any = false;
                foreach ((Object target, double due) in pendingDestroys.ToArray())
                {
                    if (due > Time.timeAsDouble + 1e-6) continue;
                    pendingDestroys.Remove((target, due));
                    DestroyNow(target);
                    any = true;
                }
            }
            Sweep();
        }

        private static void Sweep()
        {
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            pendingDestroys.RemoveAll(p => p.target.destroyed);
        }

        /// <summary>Destroys obj now: a GameObject with its children, or one component, or an asset.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    var tree = new List<GameObject>();
                    Gather(go, tree);
                    foreach (GameObject g in tree)
                    {
                        foreach (Component c in g.components.ToArray())
                        {
                            if (c.awakened && !c.destroyed) Send(c, "OnDestroy");
                        }
                    }
                    go.transform.parentRef?.children.Remove(go.transform);
                    go.transform.parentRef = null;
                    foreach (GameObject g in tree)
                    {
                        g.destroyed = true;
                        foreach (Component c in g.components) c.destroyed = true;
                    }
                    break;
                case Transform:
                    System.Console.Out.WriteLine("[Error] Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component component:
                    if (component.awakened) Send(component, "OnDestroy");
                    component.owner.components.Remove(component);
                    component.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void Gather(GameObject go, List<GameObject> into)
        {
            if (go.destroyed) return;
            into.Add(go);
            foreach (Transform child in go.transform.children) Gather(child.gameObject, into);
        }

        /// <summary>Runs Awake on one component now.</summary>
        internal static void Awake(Component c)
        {
            if (c.awakened || c.destroyed) return;
            c.awakened = true;
            if (c is MonoBehaviour b) behaviours.Add(b);
            Send(c, "Awake");
        }

        /// <summary>Wakes every component not yet awake in go's tree, parents first, when go is active in the hierarchy.</summary>
        internal static void AwakeTree(GameObject go)
        {
            if (building > 0 || go.destroyed || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
            {
                // Awake may switch the object off again; then the rest wait.
                if (!go.activeInHierarchy) return;
                Awake(c);
            }
            foreach (Transform child in go.transform.children.ToArray()) AwakeTree(child.gameObject);
        }

        /// <summary>Calls the message method name on c, if its class or a base class declares one; exceptions are logged.</summary>
        internal static void Send(Component c, string name, params object[] args)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name == name && m.GetParameters().Length == args.Length) method = m;
                    }
                }
                messages[(type, name)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(c, BindingFlags.DoNotWrapExceptions, null, args.Length == 0 ? null : args, null);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        /// <summary>The engine logs an exception from a message and carries on.</summary>
        private static void LogException(Exception e) => System.Console.Out.WriteLine($"[Error] {e}");
    }
}
