// Stand-in for Unity's PlayerPrefs (a JSON file under persistentDataPath) and JsonUtility (System.Text.Json underneath).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        internal sealed class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }
        static readonly JsonSerializerOptions opts = new JsonSerializerOptions
        {
            IncludeFields = true, WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        static Store store;
        static string loadedFrom;

        /// <summary>Loaded on first use and again whenever persistentDataPath points elsewhere.</summary>
        static Store S
        {
            get
            {
                var p = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (store != null && p == loadedFrom) return store;
                loadedFrom = p;
                store = null;
                try { if (File.Exists(p)) store = JsonSerializer.Deserialize<Store>(File.ReadAllText(p), opts); }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: unreadable " + p + ": " + e.Message); }
                store ??= new Store();
                store.ints ??= new Dictionary<string, int>();
                store.floats ??= new Dictionary<string, float>();
                store.strings ??= new Dictionary<string, string>();
                return store;
            }
        }
        internal static void Reset() { store = null; loadedFrom = null; }

        public static int GetInt(string key, int defaultValue = 0) => S.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => S.floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => S.strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) { if (!(S.ints.TryGetValue(key, out var o) && o == value)) { Remove(key); store.ints[key] = value; Save(); } }
        public static void SetFloat(string key, float value) { if (!(S.floats.TryGetValue(key, out var o) && o == value)) { Remove(key); store.floats[key] = value; Save(); } }
        public static void SetString(string key, string value) { if (!(S.strings.TryGetValue(key, out var o) && o == value)) { Remove(key); store.strings[key] = value ?? ""; Save(); } }
        static void Remove(string key) { var s = S; s.ints.Remove(key); s.floats.Remove(key); s.strings.Remove(key); }

        /// <summary>Written through on every change as well, so a run that never calls Save keeps its settings.</summary>
        public static void Save()
        {
            var s = S;
            try { File.WriteAllText(loadedFrom, JsonSerializer.Serialize(s, opts)); }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not save " + loadedFrom + ": " + e.Message); }
        }
    }

    /// <summary>Unity's rules: public and [SerializeField] instance fields; arrays, List&lt;T&gt;, [Serializable] classes and
    /// structs nest as objects; enums as ints; null strings as "", null nested classes as defaults; Object references are skipped.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions opts = new JsonSerializerOptions
        {
            NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        static readonly JsonSerializerOptions pretty = new JsonSerializerOptions(opts) { WriteIndented = true };
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : WriteFields(obj, 0).ToJsonString(prettyPrint ? pretty : opts);
        public static T FromJson<T>(string json) => FromJson(json, typeof(T)) is T t ? t : default;
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Any type, components included, gets a fresh instance that is then filled here,
            // whereas Unity's FromJson refuses MonoBehaviour and ScriptableObject types and points
            // callers to FromJsonOverwrite.
            var o = New(type);
            Fill(JsonNode.Parse(json).AsObject(), o, 0);
            return o;
        }

        static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out var fs)) return fs;
            var chain = new List<Type>();
            for (var k = t; k != null && k != typeof(object) && k != typeof(Object) && k != typeof(Component) && k != typeof(Behaviour) && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject); k = k.BaseType) chain.Insert(0, k);
            var l = new List<FieldInfo>();
            foreach (var k in chain)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Supported(f.FieldType)) l.Add(f);
            return fieldCache[t] = l.ToArray();
        }

        static bool Supported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            if (ListElement(t) is { } e) return Supported(e);
            if (t.IsValueType) return !(t.Namespace ?? "").StartsWith("System");
            return t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System");
        }

        static Type ListElement(Type t) =>
            t.IsArray ? (t.GetArrayRank() == 1 ? t.GetElementType() : null)
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        internal static object New(Type t) => t.IsValueType ? Activator.CreateInstance(t)
            : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        static JsonObject WriteFields(object o, int depth)
        {
            var j = new JsonObject();
            foreach (var f in Fields(o.GetType())) j[f.Name] = Write(f.GetValue(o), f.FieldType, depth + 1);
            return j;
        }

        static JsonNode Write(object v, Type t, int depth)
        {
            if (t == typeof(string)) return JsonValue.Create((string)v ?? "");
            if (t.IsEnum) return JsonValue.Create(Convert.ToInt64(v));
            if (t.IsPrimitive) return JsonSerializer.SerializeToNode(v, t, opts);
            if (ListElement(t) is { } et)
            {
                var a = new JsonArray();
                if (v != null) foreach (var e in (IEnumerable)v) a.Add(Write(e, et, depth + 1));
                return a;
            }
            if (depth > 10) return new JsonObject();
            return WriteFields(v ?? New(t), depth);
        }

        static void Fill(JsonObject j, object target, int depth)
        {
            foreach (var f in Fields(target.GetType()))
                if (j.TryGetPropertyValue(f.Name, out var n)) f.SetValue(target, Read(n, f.FieldType, f.GetValue(target), depth + 1));
        }

        static object Read(JsonNode n, Type t, object current, int depth)
        {
            if (n == null) return t.IsValueType ? current : null;
            if (t == typeof(string)) return n is JsonValue v && v.TryGetValue(out string s) ? s : n.ToJsonString();
            if (t.IsEnum) return Enum.ToObject(t, n.Deserialize<long>(opts));
            if (t.IsPrimitive) return n.Deserialize(t, opts);
            if (ListElement(t) is { } et)
            {
                var items = new List<object>();
                if (n is JsonArray a) foreach (var e in a) items.Add(Read(e, et, et.IsValueType ? Activator.CreateInstance(et) : null, depth + 1));
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var e in items) list.Add(e);
                return list;
            }
            var o = current ?? New(t);
            if (n is JsonObject jo && depth <= 10) Fill(jo, o, depth);
            return o;
        }
    }
}
