// Stand-in for Unity's player loop: boot, per-frame messages, deferred destroy, prefabs and Instantiate, headless.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Component> scripted = new List<Component>(), pendingStart = new List<Component>(), deferred = new List<Component>();
        static readonly List<(Object obj, double at)> doomed = new List<(Object, double)>();
        static int deferDepth;
        internal static long tick;

        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }
        public static event Action FrameStart;
        public static event Action AfterLateUpdate;

        // Boot and loop ---------------------------------------------------------------
        public static void Boot(Assembly game, Action layoutScene)
        {
            deferDepth = 0;
            deferred.Clear();
            foreach (var g in objects.ToArray()) if (!g.dead && g.transform.parentT is null) DestroyNow(g);
            objects.Clear(); scripted.Clear(); pendingStart.Clear(); doomed.Clear(); CoroutineRunner.routines.Clear();
            QuitRequested = false; ExitCode = 0;
            // Seed 0 gives the same random sequence on every boot, whereas Unity seeds its
            // generator differently at each launch.
            Time.Reset(); Random.InitState(0); PlayerPrefs.Reset(); Screen.Reset(); RenderStandIn.Reset(); Shader.AddShipped(game);
            // The value comes from the game assembly's version, first three parts, or is empty; in
            // Unity, Application.version comes from the player settings.
            Application.version = game.GetName().Version?.ToString(3) ?? "";
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;

            var inits = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            Type[] types;
            try { types = game.GetTypes(); } catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
            foreach (var t in types)
            {
                if (t.ContainsGenericParameters) continue;
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && m.GetParameters().Length == 0) inits.Add((a.loadType, m));
            }
            void Run(RuntimeInitializeLoadType when)
            {
                foreach (var (lt, m) in inits)
                    if (lt == when)
                        try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); } catch (Exception e) { Debug.LogException(e); }
            }
            Run(RuntimeInitializeLoadType.SubsystemRegistration);
            Run(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Run(RuntimeInitializeLoadType.BeforeSplashScreen);
            Run(RuntimeInitializeLoadType.BeforeSceneLoad);
            deferDepth++;
            try { layoutScene?.Invoke(); } finally { deferDepth--; }
            Flush();
            Run(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        public static void Frame()
        {
            Time.Advance();
            FrameStart?.Invoke();
            var starting = pendingStart.ToArray();
            pendingStart.Clear();
            foreach (var c in starting)
                if (!c.dead && c.live && !c.started) { c.started = true; Call(c, c.M.Start); }
            while (Time.NextFixed())
            {
                Time.inFixed = true;
                try { Each(m => m.FixedUpdate); } finally { Time.inFixed = false; }
                tick++; CoroutineRunner.Run(CoroutineRunner.Phase.Fixed);
            }
            Each(m => m.Update);
            tick++; CoroutineRunner.Run(CoroutineRunner.Phase.Frame);
            Each(m => m.LateUpdate);
            AfterLateUpdate?.Invoke();
            tick++; CoroutineRunner.Run(CoroutineRunner.Phase.EndOfFrame);
            // Due destroys happen here, after end-of-frame coroutines, with up to eight passes for
            // destroys queued while destroying; Unity destroys objects after the current Update
            // loop, before rendering.
            for (int pass = 0; pass < 8 && doomed.Count > 0; pass++)
            {
                var due = doomed.FindAll(d => d.at <= Time.timeAsDouble + 1e-6);
                if (due.Count == 0) break;
                doomed.RemoveAll(d => d.at <= Time.timeAsDouble + 1e-6);
                foreach (var d in due) DestroyNow(d.obj);
            }
            Compact();
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static bool RunUntil(Func<bool> done, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++) { if (done()) return true; Frame(); }
            return done();
        }
        /// <summary>realTime: one frame per step of wall-clock time, as the player runs; else flat out.</summary>
        public static int RunUntilQuit(int maxFrames = int.MaxValue, bool realTime = false)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            int n = 0;
            while (!QuitRequested && n < maxFrames)
            {
                Frame(); n++;
                double ahead = n * Time.Step - clock.Elapsed.TotalSeconds;
                if (realTime && ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            return n;
        }

        /// <summary>A prefab asset: gets no messages, is not found by Find*, Instantiate makes live copies.</summary>
        public static GameObject NewPrefab(string name) => new GameObject(name) { asset = true };

        static void Each(Func<Msgs, MethodInfo> pick)
        {
            foreach (var c in scripted.ToArray())
                if (c.live && c.started && !c.dead && pick(c.M) is { } m) Call(c, m);
        }

        // Messages --------------------------------------------------------------------
        internal sealed class Msgs
        {
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;
            public bool Any;
        }
        static readonly Dictionary<Type, Msgs> msgCache = new Dictionary<Type, Msgs>();

        internal static Msgs MsgsOf(Type t)
        {
            if (msgCache.TryGetValue(t, out var m)) return m;
            MethodInfo F(string n)
            {
                for (var k = t; k != null && k != typeof(Component); k = k.BaseType)
                {
                    var mi = k.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (mi != null) return mi;
                }
                return null;
            }
            m = new Msgs { Awake = F("Awake"), OnEnable = F("OnEnable"), Start = F("Start"), FixedUpdate = F("FixedUpdate"), Update = F("Update"), LateUpdate = F("LateUpdate"), OnDisable = F("OnDisable"), OnDestroy = F("OnDestroy") };
            m.Any = m.Awake != null || m.OnEnable != null || m.Start != null || m.FixedUpdate != null || m.Update != null || m.LateUpdate != null || m.OnDisable != null || m.OnDestroy != null;
            return msgCache[t] = m;
        }

        static void Call(Component c, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                // Any message that returns an IEnumerator is run as a coroutine here; in Unity, of
                // these messages only Start may be a coroutine.
                if (m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null) is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (Exception e) { Debug.LogException(e, c); }
        }

        // Lifecycle -------------------------------------------------------------------
        internal static void Register(Component c)
        {
            if (!c.M.Any) return;
            scripted.Add(c);
            Sync(c);
        }

        /// <summary>Brings a component's Awake/OnEnable/OnDisable state in line with its object's activity.</summary>
        internal static void Sync(Component c)
        {
            if (c.dead || c.go is null || !c.M.Any) return;
            if (deferDepth > 0) { if (!c.deferred) { c.deferred = true; deferred.Add(c); } return; }
            var go = c.go;
            if (go.asset || !go.activeInHierarchy)
            {
                if (c is MonoBehaviour mb && !go.activeInHierarchy) CoroutineRunner.Stop(mb);
                if (c.live) { c.live = false; Call(c, c.M.OnDisable); }
                return;
            }
            if (!c.awoken)
            {
                c.awoken = true;
                Call(c, c.M.Awake);
                if (c.dead || go.asset || !go.activeInHierarchy) return;
            }
            bool want = !(c is Behaviour b) || b.en;
            if (want && !c.live)
            {
                c.live = true;
                if (!c.started) pendingStart.Add(c);
                Call(c, c.M.OnEnable);
            }
            else if (!want && c.live) { c.live = false; Call(c, c.M.OnDisable); }
        }

        static void Flush()
        {
            while (deferDepth == 0 && deferred.Count > 0)
            {
                var list = deferred.ToArray();
                deferred.Clear();
                foreach (var c in list) { c.deferred = false; Sync(c); }
            }
        }

        internal static List<GameObject> Subtree(GameObject g, List<GameObject> into = null)
        {
            into ??= new List<GameObject>();
            into.Add(g);
            foreach (var ch in g.transform.children) Subtree(ch.go, into);
            return into;
        }

        internal static void SyncTree(GameObject g)
        {
            foreach (var o in Subtree(g)) foreach (var c in o.comps.ToArray()) Sync(c);
        }

        internal static void Reparented(GameObject g, bool asset)
        {
            foreach (var o in Subtree(g)) o.asset = asset;
            SyncTree(g);
        }

        // Destroy ---------------------------------------------------------------------
        internal static void QueueDestroy(Object o, float t) => doomed.Add((o, Time.timeAsDouble + Math.Max(0f, t)));

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.dead) return;
            if (o is GameObject g)
            {
                var all = Subtree(g);
                foreach (var x in all) foreach (var c in x.comps.ToArray()) if (c.live && !c.dead) { c.live = false; Call(c, c.M.OnDisable); }
                foreach (var x in all) foreach (var c in x.comps.ToArray()) if (c.awoken && !c.dead) { c.awoken = false; Call(c, c.M.OnDestroy); }
                g.transform.parentT?.children.Remove(g.transform);
                foreach (var x in all)
                {
                    x.dead = true;
                    foreach (var c in x.comps) { c.dead = true; if (c is MonoBehaviour mb) CoroutineRunner.Stop(mb); }
                }
            }
            else if (o is Transform) Debug.LogError("Can't destroy Transform component of '" + o.name + "'.");
            else if (o is Component c)
            {
                if (c.live) { c.live = false; Call(c, c.M.OnDisable); }
                if (c.awoken) { c.awoken = false; Call(c, c.M.OnDestroy); }
                c.dead = true;
                c.go.comps.Remove(c);
                if (c is MonoBehaviour mb) CoroutineRunner.Stop(mb);
            }
            else o.dead = true;
        }

        internal static void Compact()
        {
            objects.RemoveAll(g => g.dead);
            scripted.RemoveAll(c => c.dead);
        }

        // Instantiate -----------------------------------------------------------------
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.go;
            if (src is null) return original.ShallowClone();
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            GameObject root;
            deferDepth++;
            try
            {
                root = CloneTree(src, null, map, pairs);
                foreach (var (s, d) in pairs) CopyFields(s, d, map);
                root.name = src.name + "(Clone)";
                var t = root.transform;
                t.SetParent(parent, false);
                if (pos.HasValue) { t.position = pos.Value; t.rotation = rot; }
                else if (parent is null ? !(src.transform.parentT is null) : worldStays) { t.position = src.transform.position; t.rotation = src.transform.rotation; }
            }
            finally { deferDepth--; }
            Flush();
            return original is Component oc ? map[oc] : root;
        }

        static GameObject CloneTree(GameObject s, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var d = new GameObject(s.name) { tag = s.tag, layer = s.layer, hideFlags = s.hideFlags, activeSelfField = s.activeSelfField };
            if (s.transform is RectTransform) d.SwapToRect();
            d.transform.CopyLocal(s.transform);
            map[s] = d;
            map[s.transform] = d.transform;
            if (!(parent is null)) d.transform.SetParent(parent, false);
            foreach (var c in s.comps)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)n).en = b.en;
                n.hideFlags = c.hideFlags;
                d.Attach(n);
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (var ch in s.transform.children) CloneTree(ch.go, d.transform, map, pairs);
            return d;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] FieldsOf(Type t)
        {
            if (fieldCache.TryGetValue(t, out var fs)) return fs;
            var l = new List<FieldInfo>();
            for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(Behaviour) && k != typeof(Component) && k != typeof(object); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && Copyable(f.FieldType)) l.Add(f);
            return fieldCache[t] = l.ToArray();
        }

        /// <summary>Field types that Instantiate copies (Unity's serializable kinds); any other field keeps the clone's own constructed value.</summary>
        static bool Copyable(Type t)
        {
            // Any struct counts as copyable here; Unity serializes only its own built-in structs
            // and those marked Serializable.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsValueType) return true;
            // Through this recursion, arrays and lists of arrays or lists are copied here, but
            // Unity does not serialize nested collections.
            if (t.IsArray) return t.GetArrayRank() == 1 && Copyable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0]);
            return t.IsClass && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false)
                && !(t.Namespace ?? "").StartsWith("System");
        }

        static void CopyFields(object s, object d, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in FieldsOf(s.GetType())) f.SetValue(d, Copy(f.GetValue(s), map, depth));
        }

        static object Copy(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                // A null value stays null in the clone; Unity's serializer turns null fields of
                // Serializable classes, arrays and lists into new empty ones, though null object
                // references stay null.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var c) ? c : o;
                case string _: return v;
            }
            var t = v.GetType();
            if (t.IsValueType) return v;
            if (v is Array a)
            {
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (v is IList l && t.IsGenericType)
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (var e in l) n.Add(Copy(e, map, depth + 1));
                return n;
            }
            if (depth > 10) return null;
            var r = JsonUtility.New(t);
            CopyFields(v, r, map, depth + 1);
            return r;
        }
    }
}
