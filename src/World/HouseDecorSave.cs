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

        static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "HouseDecor.json"); }
        }

        /// <summary>A missing or unreadable file reads as no entries.</summary>
        static Data Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = JsonUtility.FromJson<Data>(File.ReadAllText(FilePath));
                    if (d != null && d.entries != null) return d;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HouseDecorSave: failed to load: " + ex.Message);
            }
            return new Data();
        }

        /// <summary>The decor id saved for a slot, or -1 when none is.</summary>
        public static int Get(string slot)
        {
            Entry e = Load().entries.Find(x => x.slot == slot);
            return e != null ? e.id : -1;
        }

        /// <summary>Every Set rewrites the whole file.</summary>
        public static void Set(string slot, int id)
        {
            Data d = Load();
            d.entries.RemoveAll(x => x.slot == slot);
            d.entries.Add(new Entry { slot = slot, id = id });
            try
            {
                File.WriteAllText(FilePath, JsonUtility.ToJson(d));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HouseDecorSave: failed to save: " + ex.Message);
            }
        }
    }
}
