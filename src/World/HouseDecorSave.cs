using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeedGame.World
{
    /// <summary>Which decor piece each house slot holds, by slot name, in one JSON file.</summary>
    public static class HouseDecorSave
    {
        [Serializable]
        class Entry
        {
            public string slot;
            public int id;
        }

        [Serializable]
        class Data { public List<Entry> entries = new List<Entry>(); }

        static Dictionary<string, int> map;

        static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "HouseDecor.json"); }
        }

        /// <summary>Reads the file once and caches it, as GrowSave does; a missing or unreadable
        /// file reads as no entries.</summary>
        static void EnsureLoaded()
        {
            if (map != null) return;
            map = new Dictionary<string, int>();
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = JsonUtility.FromJson<Data>(File.ReadAllText(FilePath));
                    if (d != null && d.entries != null)
                        foreach (var e in d.entries)
                            map[e.slot] = e.id;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HouseDecorSave: failed to load: " + ex.Message);
            }
        }

        /// <summary>The decor id saved for a slot, or -1 when none is.</summary>
        public static int Get(string slot)
        {
            EnsureLoaded();
            return map.TryGetValue(slot, out int id) ? id : -1;
        }

        /// <summary>Every Set rewrites the whole file.</summary>
        public static void Set(string slot, int id)
        {
            EnsureLoaded();
            map[slot] = id;
            try
            {
                var d = new Data();
                foreach (var kv in map) d.entries.Add(new Entry { slot = kv.Key, id = kv.Value });
                File.WriteAllText(FilePath, JsonUtility.ToJson(d));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HouseDecorSave: failed to save: " + ex.Message);
            }
        }

        /// <summary>Drops the cache, so the next Get or Set reloads from disk.</summary>
        public static void Reset() => map = null;
    }
}
