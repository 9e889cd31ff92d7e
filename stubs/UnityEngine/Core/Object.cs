// Stand-in for Unity's Object: identity, names, fake null after destroy, Destroy/Instantiate/Find*, headless.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideInHierarchy = 1 }
    public enum FindObjectsSortMode { None = 0 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4 }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        string objName = "";
        internal bool dead;

        public HideFlags hideFlags { get; set; }
        internal virtual Object NameHolder => this;
        public string name { get => NameHolder.objName; set => NameHolder.objName = value; }
        public override string ToString() => (dead ? "null" : name) + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && dead;

        public static bool operator ==(Object a, Object b) => a is null ? b is null || b.dead : b is null ? a.dead : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.dead;

        internal Object ShallowClone()
        {
            var c = (Object)MemberwiseClone();
            c.id = ++nextId;
            c.objName = objName + "(Clone)";
            return c;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) EngineHost.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) { EngineHost.DestroyNow(obj); EngineHost.Compact(); } }
        /// <summary>
        /// Does nothing here, whereas Unity keeps the target, or the root GameObject it belongs to,
        /// alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineHost.Clone(original, null, false, null, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineHost.Clone(original, parent, false, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineHost.Clone(original, null, false, position, rotation);

        public static T[] FindObjectsByType<T>() where T : Object => Find<T>(false, false);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false, false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Find<T>(findObjectsInactive == FindObjectsInactive.Include, false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Find<T>(findObjectsInactive == FindObjectsInactive.Include, false);
        public static T FindAnyObjectByType<T>() where T : Object { var a = Find<T>(false, true); return a.Length > 0 ? a[0] : null; }

        /// <summary>Live scene objects in creation order (prefab assets and destroyed objects excluded).</summary>
        static T[] Find<T>(bool inactive, bool first) where T : Object
        {
            var found = new List<T>();
            foreach (var go in EngineHost.objects)
            {
                if (go.dead || go.asset || (!inactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                else foreach (var c in go.comps) if (c is T t) found.Add(t);
                if (first && found.Count > 0) break;
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
    }
}
