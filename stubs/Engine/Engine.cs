// Stand-in for the Unity player loop: the scene registry, the frame loop (Awake, OnEnable, Start,
// Update, coroutines, OnDisable, OnDestroy sent by name), real-time Time, Destroy at the end of the
// frame, and quitting (OnApplicationQuit, then everything is destroyed). The host program calls
// Engine.Tick() once a frame and Application.Quit() at the end.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> Scene = new List<GameObject>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly HashSet<Component> Awoken = new HashSet<Component>();
        private static readonly HashSet<Component> Started = new HashSet<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Runs at the start of every frame, before Update (the network stand-in dispatches here).</summary>
        public static event Action BeforeUpdate;

        internal static void Register(GameObject go) => Scene.Add(go);

        internal static IEnumerable<GameObject> SceneObjects() => Scene.ToArray();

        /// <summary>Runs one frame: time, Start, Update, coroutines, then end-of-frame destruction.</summary>
        public static void Tick()
        {
            Time.Advance();
            BeforeUpdate?.Invoke();

            Behaviour[] behaviours = Scene.ToArray().SelectMany(go => go.components).OfType<MonoBehaviour>().ToArray();
            foreach (Behaviour b in behaviours)
            {
                if (IsLive(b) && b.isActiveAndEnabled && Awoken.Contains(b) && Started.Add(b))
                {
                    Send(b, "Start");
                }
            }

            foreach (Behaviour b in behaviours)
            {
                if (IsLive(b) && b.isActiveAndEnabled && Started.Contains(b))
                {
                    // Only Start and Update are sent each frame. Unity also sends FixedUpdate and
                    // LateUpdate, which this loop never calls.
                    Send(b, "Update");
                }
            }

            foreach (Coroutine c in Coroutines.ToArray())
            {
                if (!c.finished && c.resumeFrame <= Time.frameCount && Time.time >= c.resumeTime)
                {
                    Step(c);
                }
            }

            Coroutines.RemoveAll(c => c.finished);
            FlushDestroyed();
        }

        private static bool IsLive(Object o) => !o.destroyed;

        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[(type, message)] = method;
            }

            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>Awake (once) and OnEnable for a component whose object is active.</summary>
        internal static void Activate(Component c)
        {
            if (c.destroyed)
            {
                return;
            }

            if (Awoken.Add(c))
            {
                Send(c, "Awake");
            }

            if (c is Behaviour b && b.enabled && !c.destroyed)
            {
                Send(c, "OnEnable");
            }
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (b.gameObject == null || !b.gameObject.activeInHierarchy || !Awoken.Contains(b))
            {
                return;
            }

            Send(b, b.enabled ? "OnEnable" : "OnDisable");
        }

        /// <summary>Sends Awake/OnEnable or OnDisable to every object under root whose active state changed.</summary>
        internal static void RefreshActivation(GameObject root)
        {
            if (root == null || root.isAsset)
            {
                return;
            }

            bool now = root.activeInHierarchy;
            if (now != root.activeState)
            {
                root.activeState = now;
                foreach (Component c in root.components.ToArray())
                {
                    if (now)
                    {
                        Activate(c);
                    }
                    else if (c is Behaviour b && b.enabled && Awoken.Contains(c))
                    {
                        Send(c, "OnDisable");
                    }
                }
            }

            foreach (Transform child in root.transform.Children.ToArray())
            {
                RefreshActivation(child.gameObject);
            }
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.destroyPending)
            {
                return;
            }

            obj.destroyPending = true;
            PendingDestroy.Add(obj);
        }

        /// <summary>Quitting: OnApplicationQuit to every script that woke, then every object is destroyed.</summary>
        internal static void Quit()
        {
            foreach (Component c in Scene.ToArray().SelectMany(go => go.components).ToArray())
            {
                if (c is MonoBehaviour && Awoken.Contains(c))
                {
                    Send(c, "OnApplicationQuit");
                }
            }

            foreach (GameObject go in Scene.ToArray())
            {
                if (go.transform.parent == null)
                {
                    ScheduleDestroy(go);
                }
            }

            FlushDestroyed();
        }

        private static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object obj in batch)
                {
                    if (obj is GameObject go)
                    {
                        DestroyGameObject(go);
                    }
                    else if (obj is Component c && !(c is Transform))
                    {
                        DestroyComponent(c);
                    }
                    else
                    {
                        obj.destroyed = true;
                    }
                }
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed)
            {
                return;
            }

            foreach (Transform child in go.transform.Children.ToArray())
            {
                DestroyGameObject(child.gameObject);
            }

            foreach (Component c in go.components.ToArray())
            {
                if (!(c is Transform))
                {
                    DestroyComponent(c);
                }
            }

            go.transform.parent?.DetachChild(go.transform);
            go.transform.destroyed = true;
            go.destroyed = true;
            Scene.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed)
            {
                return;
            }

            if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy && Awoken.Contains(c))
            {
                Send(c, "OnDisable");
            }

            if (Awoken.Contains(c))
            {
                Send(c, "OnDestroy");
            }

            c.destroyed = true;
            c.gameObject.components.Remove(c);
            Awoken.Remove(c);
            Started.Remove(c);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour host, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }

            if (!host.gameObject.activeInHierarchy)
            {
                // This stub throws on an inactive host. Unity logs this error and starts nothing
                // instead of throwing.
                throw new InvalidOperationException($"Coroutine couldn't be started because the game object '{host.name}' is inactive!");
            }

            Coroutine c = new Coroutine { host = host, routine = routine };
            Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c != null)
            {
                c.finished = true;
            }
        }

        private static void Step(Coroutine c)
        {
            // A coroutine ends with its host: destroyed or deactivated objects stop running them.
            if (c.host == null || !c.host.gameObject.activeInHierarchy)
            {
                c.finished = true;
                return;
            }

            try
            {
                if (!c.routine.MoveNext())
                {
                    c.finished = true;
                    return;
                }
            }
            catch (Exception e)
            {
                c.finished = true;
                Debug.LogException(e);
                return;
            }

            c.resumeFrame = Time.frameCount + 1;
            // Every yielded value other than WaitForSeconds waits exactly one frame. So yielding a
            // nested IEnumerator or Coroutine does not wait for it to finish, as it does in Unity,
            // and WaitForEndOfFrame or WaitForFixedUpdate simply resume next frame.
            c.resumeTime = c.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
        }
    }

    public static class Application
    {
        public static void Quit() => Engine.Quit();
    }

    public static class Time
    {
        private static double _now;
        private static double _previous;

        public static float time => (float)_now;
        public static double unscaledTimeAsDouble => _now;
        public static float realtimeSinceStartup => (float)Engine.Clock.Elapsed.TotalSeconds;
        /// <summary>
        /// The clock has no time scale and no cap, so after a long stall deltaTime takes the full
        /// gap. Unity clamps deltaTime to Time.maximumDeltaTime and scales time by timeScale.
        /// </summary>
        public static float deltaTime => (float)(_now - _previous);
        public static long frameCount { get; private set; }

        internal static void Advance()
        {
            _previous = _now;
            _now = Engine.Clock.Elapsed.TotalSeconds;
            frameCount++;
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Error] " + e);
    }
}
