// Stand-in for the Unity engine: the player loop (script messages, frames, destruction) the host drives.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Runs what the Unity player runs: the [RuntimeInitializeOnLoadMethod] methods, then frames.
    /// The host and tests call it; everything happens on the calling thread.
    /// </summary>
    public static class PlayerLoop
    {
        static readonly RuntimeInitializeLoadType[] s_LoadTypeOrder =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad
        };

        /// <summary>Runs every [RuntimeInitializeOnLoadMethod] in the assemblies, in load-type order.</summary>
        public static void RunRuntimeInitializeMethods(params Assembly[] assemblies)
        {
            foreach (RuntimeInitializeLoadType loadType in s_LoadTypeOrder)
            {
                RunRuntimeInitializeMethods(loadType, assemblies);
            }
        }

        /// <summary>
        /// Runs only the methods of one load type, so a host can build its first scene between
        /// BeforeSceneLoad and AfterSceneLoad as the player does.
        /// </summary>
        public static void RunRuntimeInitializeMethods(RuntimeInitializeLoadType loadType, params Assembly[] assemblies)
        {
            foreach (Assembly assembly in assemblies)
            {
                foreach (MethodInfo method in RuntimeInitializeMethods(assembly))
                {
                    RuntimeInitializeOnLoadMethodAttribute attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute.loadType != loadType) continue;
                    try
                    {
                        method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        static IEnumerable<MethodInfo> RuntimeInitializeMethods(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            foreach (Type type in types)
            {
                if (type.ContainsGenericParameters) continue;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.GetParameters().Length != 0) continue;
                    if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) yield return method;
                }
            }
        }

        /// <summary>
        /// One frame: Start, FixedUpdate (as many fixed steps as the time calls for) with
        /// Physics.SyncTriggers, engine ticks, Update, coroutines, LateUpdate, end-of-frame
        /// coroutines, end-of-frame destruction, then Time advances.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Lifecycle.RunFrame(deltaTime);
        }

        /// <summary>Runs frames until done() is true (checked before each frame); false if maxFrames ran out.</summary>
        public static bool RunUntil(Func<bool> done, int maxFrames = 600, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Frame(deltaTime);
            }
            return done();
        }

        /// <summary>
        /// Destroys every object now and clears scenes, time, coroutines, pending destruction,
        /// PlayerPrefs and Resources caches and the quit flag, so each test starts clean.
        /// </summary>
        public static void Reset()
        {
            Lifecycle.Reset();
        }

        /// <summary>
        /// Creates a prefab: a GameObject outside every scene that gets no script messages and that
        /// Find does not see. Components added to it stay asleep; Instantiate makes live copies.
        /// </summary>
        public static GameObject CreatePrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.m_IsPrefab = true;
            prefab.m_SceneHandle = 0;
            return prefab;
        }

        /// <summary>
        /// Sets a script's execution order as the project's Script Execution Order settings do, where
        /// the project orders a script that carries no DefaultExecutionOrder.
        /// </summary>
        public static void SetExecutionOrder(Type type, int order)
        {
            Lifecycle.Info(type).Order = order;
        }

        /// <summary>Queues an action for the loop's thread; it runs at the start of the next frame.</summary>
        internal static void RunOnMainThread(Action action)
        {
            Lifecycle.s_MainThreadQueue.Enqueue(action);
        }
    }

    /// <summary>Script message bookkeeping behind the PlayerLoop and the object model.</summary>
    internal static class Lifecycle
    {
        internal sealed class ScriptInfo
        {
            internal MethodInfo Awake;
            internal MethodInfo OnEnable;
            internal MethodInfo Start;
            internal MethodInfo Update;
            internal MethodInfo LateUpdate;
            internal MethodInfo FixedUpdate;
            internal MethodInfo OnDisable;
            internal MethodInfo OnDestroy;
            internal MethodInfo OnApplicationQuit;
            internal int Order;
        }

        static readonly Dictionary<Type, ScriptInfo> s_Infos = new Dictionary<Type, ScriptInfo>();
        static readonly Dictionary<Type, bool> s_Ticks = new Dictionary<Type, bool>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static bool s_BehavioursDirty;
        static readonly List<Component> s_Ticking = new List<Component>();
        static long s_Sequence;

        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<KeyValuePair<Object, double>> s_DelayedDestroy = new List<KeyValuePair<Object, double>>();
        internal static readonly ConcurrentQueue<Action> s_MainThreadQueue = new ConcurrentQueue<Action>();

        static double s_FixedAccumulatorTime;

        // ---- Per-type message lookup ----

        internal static ScriptInfo Info(Type type)
        {
            if (s_Infos.TryGetValue(type, out ScriptInfo info)) return info;
            info = new ScriptInfo
            {
                Awake = FindMessage(type, "Awake", 0),
                OnEnable = FindMessage(type, "OnEnable", 0),
                Start = FindMessage(type, "Start", 0),
                Update = FindMessage(type, "Update", 0),
                LateUpdate = FindMessage(type, "LateUpdate", 0),
                FixedUpdate = FindMessage(type, "FixedUpdate", 0),
                OnDisable = FindMessage(type, "OnDisable", 0),
                OnDestroy = FindMessage(type, "OnDestroy", 0),
                OnApplicationQuit = FindMessage(type, "OnApplicationQuit", 0)
            };
            DefaultExecutionOrder order = type.GetCustomAttribute<DefaultExecutionOrder>(true);
            info.Order = order != null ? order.order : 0;
            s_Infos[type] = info;
            return info;
        }

        // The most derived method of that name, of any access, declared below the engine's base classes.
        static MethodInfo FindMessage(Type type, string name, int parameterCount)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length == parameterCount && !m.ContainsGenericParameters) return m;
                }
            }
            return null;
        }

        static object Call(Object target, MethodInfo method, params object[] args)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args.Length == 0 ? null : args, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
                return null;
            }
        }

        /// <summary>Calls a one-argument (or argumentless) message, e.g. OnTriggerEnter, on every script of the object.</summary>
        internal static void SendMessage(GameObject go, string methodName, object argument)
        {
            if (go == null) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                Type type = mb.GetType();
                if (!s_Messages.TryGetValue((type, methodName), out MethodInfo method))
                {
                    method = FindMessage(type, methodName, 1) ?? FindMessage(type, methodName, 0);
                    s_Messages[(type, methodName)] = method;
                }
                if (method == null) continue;
                if (method.GetParameters().Length == 1) Call(mb, method, argument);
                else Call(mb, method);
            }
        }

        // ---- Registration ----

        internal static void Register(Component component)
        {
            component.m_Sequence = ++s_Sequence;
            if (component is MonoBehaviour mb)
            {
                s_Behaviours.Add(mb);
                s_BehavioursDirty = true;
            }
            if (HasEngineTick(component.GetType())) s_Ticking.Add(component);
        }

        static bool HasEngineTick(Type type)
        {
            if (s_Ticks.TryGetValue(type, out bool ticks)) return ticks;
            MethodInfo m = type.GetMethod("EngineUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            ticks = m != null && m.DeclaringType != typeof(Component);
            s_Ticks[type] = ticks;
            return ticks;
        }

        static int CompareOrder(MonoBehaviour a, MonoBehaviour b)
        {
            int oa = Info(a.GetType()).Order;
            int ob = Info(b.GetType()).Order;
            if (oa != ob) return oa.CompareTo(ob);
            return a.m_Sequence.CompareTo(b.m_Sequence);
        }

        static MonoBehaviour[] Behaviours()
        {
            if (s_BehavioursDirty)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                s_Behaviours.Sort(CompareOrder);
                s_BehavioursDirty = false;
            }
            return s_Behaviours.ToArray();
        }

        static bool ShouldBeLive(MonoBehaviour mb)
        {
            return !mb.m_Destroyed && mb.m_Enabled && mb.gameObject.activeInHierarchy;
        }

        // ---- Awake / OnEnable / OnDisable ----

        /// <summary>Brings one component's messages up to date with its object's state.</summary>
        internal static void RefreshComponent(Component component)
        {
            if (!(component is MonoBehaviour mb) || mb.m_Destroyed) return;
            GameObject go = mb.gameObject;
            if (go.activeInHierarchy && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Call(mb, Info(mb.GetType()).Awake);
            }
            if (ShouldBeLive(mb))
            {
                if (!mb.m_OnEnableCalled)
                {
                    mb.m_OnEnableCalled = true;
                    Call(mb, Info(mb.GetType()).OnEnable);
                }
            }
            else if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Call(mb, Info(mb.GetType()).OnDisable);
            }
        }

        /// <summary>Brings the messages of a whole subtree up to date after its active state or parent changed.</summary>
        internal static void RefreshHierarchy(GameObject root)
        {
            List<MonoBehaviour> all = new List<MonoBehaviour>();
            CollectBehaviours(root, all);

            // Disable first, in order.
            foreach (MonoBehaviour mb in all)
            {
                if (mb.m_Destroyed || !mb.m_OnEnableCalled || ShouldBeLive(mb)) continue;
                mb.m_OnEnableCalled = false;
                if (!mb.gameObject.activeInHierarchy) Coroutines.StopAll(mb);
                Call(mb, Info(mb.GetType()).OnDisable);
            }

            // Then Awake and OnEnable, by execution order, re-checking each as scripts may change things.
            List<MonoBehaviour> waking = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in all)
            {
                if (mb.m_Destroyed || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.m_Awoken || (!mb.m_OnEnableCalled && mb.m_Enabled)) waking.Add(mb);
            }
            if (waking.Count == 0) return;
            List<MonoBehaviour> ordered = waking
                .Select((mb, index) => new KeyValuePair<int, MonoBehaviour>(index, mb))
                .OrderBy(p => Info(p.Value.GetType()).Order)
                .ThenBy(p => p.Key)
                .Select(p => p.Value)
                .ToList();
            foreach (MonoBehaviour mb in ordered) RefreshComponent(mb);
        }

        static void CollectBehaviours(GameObject go, List<MonoBehaviour> result)
        {
            foreach (Component c in go.m_Components)
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed) result.Add(mb);
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                CollectBehaviours(child.gameObject, result);
            }
        }

        // ---- Destruction ----

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (delay > 0f) s_DelayedDestroy.Add(new KeyValuePair<Object, double>(obj, Time.s_Time + delay));
            else if (!s_PendingDestroy.Contains(obj)) s_PendingDestroy.Add(obj);
        }

        static void ProcessDestroys()
        {
            for (int i = s_DelayedDestroy.Count - 1; i >= 0; i--)
            {
                if (s_DelayedDestroy[i].Value <= Time.s_Time + 1e-9)
                {
                    s_PendingDestroy.Add(s_DelayedDestroy[i].Key);
                    s_DelayedDestroy.RemoveAt(i);
                }
            }
            // OnDestroy may destroy more objects; those go in the same frame.
            for (int round = 0; round < 100 && s_PendingDestroy.Count > 0; round++)
            {
                Object[] batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform t && t.gameObject != null && ReferenceEquals(t.gameObject.transform, t))
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component component)
            {
                DestroyComponent(component);
            }
            else if (obj is ScriptableObject so)
            {
                so.RunDestroyMessages();
                so.m_Destroyed = true;
            }
            else
            {
                obj.m_Destroyed = true;
            }
        }

        static void DestroyGameObject(GameObject root)
        {
            List<GameObject> tree = new List<GameObject>();
            CollectTree(root, tree);

            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            CollectBehaviours(root, behaviours);
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.m_Destroyed || !mb.m_OnEnableCalled) continue;
                mb.m_OnEnableCalled = false;
                Call(mb, Info(mb.GetType()).OnDisable);
            }
            foreach (MonoBehaviour mb in behaviours)
            {
                Coroutines.StopAll(mb);
                if (mb.m_Destroyed || !mb.m_Awoken) continue;
                Call(mb, Info(mb.GetType()).OnDestroy);
            }
            if (root.m_Destroyed) return;

            Transform parent = root.transform.m_Parent;
            if (parent != null) parent.m_Children.Remove(root.transform);
            root.transform.m_Parent = null;
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_Components)
                {
                    c.m_Destroyed = true;
                    if (c is MonoBehaviour) s_BehavioursDirty = true;
                    s_Ticking.Remove(c);
                }
                go.m_Destroyed = true;
                GameObject.s_All.Remove(go);
            }
        }

        static void CollectTree(GameObject go, List<GameObject> result)
        {
            result.Add(go);
            foreach (Transform child in go.transform.m_Children) CollectTree(child.gameObject, result);
        }

        static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour mb)
            {
                if (mb.m_OnEnableCalled)
                {
                    mb.m_OnEnableCalled = false;
                    Call(mb, Info(mb.GetType()).OnDisable);
                }
                Coroutines.StopAll(mb);
                if (mb.m_Awoken && !mb.m_Destroyed) Call(mb, Info(mb.GetType()).OnDestroy);
                s_BehavioursDirty = true;
            }
            if (component.m_Destroyed) return;
            component.m_Destroyed = true;
            s_Ticking.Remove(component);
            if (component.gameObject != null) component.gameObject.RemoveComponent(component);
        }

        // ---- Find ----

        internal static List<T> FindAll<T>(bool includeInactive, bool firstOnly) where T : Object
        {
            List<T> result = new List<T>();
            foreach (GameObject go in GameObject.s_All)
            {
                if (go.m_Destroyed || go.transform.root.gameObject.m_IsPrefab || go.m_UnderConstruction) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T self)
                {
                    result.Add(self);
                    if (firstOnly) return result;
                    continue;
                }
                foreach (Component c in go.m_Components)
                {
                    if (!c.m_Destroyed && c is T t)
                    {
                        result.Add(t);
                        if (firstOnly) return result;
                    }
                }
            }
            return result;
        }

        // ---- The frame ----

        internal static void RunFrame(float deltaTime)
        {
            if (deltaTime < 0f) deltaTime = 0f;
            Time.s_UnscaledDeltaTime = deltaTime;
            Time.s_DeltaTime = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;

            while (s_MainThreadQueue.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            SceneManagement.SceneManager.CompletePendingOperations();

            RunStarts();

            // Fixed steps for the scaled time this frame covers.
            s_FixedAccumulatorTime += Time.s_DeltaTime;
            float fixedStep = Time.fixedDeltaTime;
            int steps = 0;
            while (fixedStep > 0f && s_FixedAccumulatorTime >= fixedStep - 1e-6 && steps < 50)
            {
                s_FixedAccumulatorTime -= fixedStep;
                steps++;
                Time.s_InFixedStep = true;
                try
                {
                    foreach (MonoBehaviour mb in Behaviours())
                    {
                        if (!mb.m_Started || !ShouldBeLive(mb)) continue;
                        MethodInfo fixedUpdate = Info(mb.GetType()).FixedUpdate;
                        if (fixedUpdate != null) Call(mb, fixedUpdate);
                    }
                    Coroutines.Step(Coroutines.Phase.FixedUpdate);
                    Physics.SyncTriggers();
                }
                finally
                {
                    Time.s_InFixedStep = false;
                    Time.s_FixedTime += fixedStep;
                }
            }

            foreach (Component c in s_Ticking.ToArray())
            {
                if (c.m_Destroyed || !c.gameObject.activeInHierarchy) continue;
                if (c is Behaviour b && !b.m_Enabled) continue;
                try
                {
                    c.EngineUpdate(Time.s_DeltaTime);
                }
                catch (Exception e)
                {
                    Debug.LogException(e, c);
                }
            }

            foreach (MonoBehaviour mb in Behaviours())
            {
                if (!mb.m_Started || !ShouldBeLive(mb)) continue;
                MethodInfo update = Info(mb.GetType()).Update;
                if (update != null) Call(mb, update);
            }

            Coroutines.Step(Coroutines.Phase.Update);

            foreach (MonoBehaviour mb in Behaviours())
            {
                if (!mb.m_Started || !ShouldBeLive(mb)) continue;
                MethodInfo lateUpdate = Info(mb.GetType()).LateUpdate;
                if (lateUpdate != null) Call(mb, lateUpdate);
            }

            Camera.RenderCameras();

            Coroutines.Step(Coroutines.Phase.EndOfFrame);

            // Destroy takes effect only here, after LateUpdate, camera rendering and end-of-frame
            // coroutines, whereas Unity carries it out after Update and before rendering.
            ProcessDestroys();

            Time.s_Time += Time.s_DeltaTime;
            Time.s_UnscaledTime += deltaTime;
            Time.s_FrameCount++;
        }

        // Start runs once, before the first Update, for each live script; scripts made by a Start
        // get theirs in the same pass.
        static void RunStarts()
        {
            for (int round = 0; round < 10; round++)
            {
                bool any = false;
                foreach (MonoBehaviour mb in Behaviours())
                {
                    if (mb.m_Started || !ShouldBeLive(mb)) continue;
                    mb.m_Started = true;
                    any = true;
                    object result = Call(mb, Info(mb.GetType()).Start);
                    if (result is IEnumerator routine && ShouldBeLive(mb)) mb.StartCoroutine(routine);
                }
                if (!any) return;
            }
        }

        /// <summary>OnApplicationQuit on every live script, as the player does when quitting.</summary>
        internal static void SendApplicationQuit()
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (!ShouldBeLive(mb)) continue;
                MethodInfo quit = Info(mb.GetType()).OnApplicationQuit;
                if (quit != null) Call(mb, quit);
            }
        }

        internal static void Reset()
        {
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (!go.m_Destroyed && go.transform.m_Parent == null) DestroyNow(go);
            }
            foreach (GameObject go in GameObject.s_All.ToArray()) DestroyNow(go);
            GameObject.s_All.Clear();
            s_Behaviours.Clear();
            s_BehavioursDirty = false;
            s_Ticking.Clear();
            s_PendingDestroy.Clear();
            s_DelayedDestroy.Clear();
            while (s_MainThreadQueue.TryDequeue(out _))
            {
            }
            s_FixedAccumulatorTime = 0;
            Coroutines.Clear();
            Time.Reset();
            SceneManagement.SceneManager.Reset();
            PlayerPrefs.ClearCache();
            Resources.ClearCache();
            Application.ResetQuit();
            InputSystem.InputSystem.Reset();
        }
    }
}
