/*
 * Stores per-pot plant state (strain, growth and water) in a dictionary keyed by pot id, loaded
 * lazily from GrowPots.json under the persistent data path on the first Get or Set. Each Set
 * replaces that pot's entry and rewrites the whole file. Load and save errors are only logged as
 * warnings. Reset drops the cache so the next call reads from disk again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Mirror;

namespace WeedGame.World
{
    public static class GrowSave
    {
        [Serializable]
        public class Entry
        {
            public string pot;
            public string strain;
            public float growth;
            public float water;
        }

        [Serializable]
        class Data { public List<Entry> entries = new List<Entry>(); }

        static Dictionary<string, Entry> map;

        static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "GrowPots.json"); }
        }

        static void EnsureLoaded()
        {
            if (map != null) return;
            map = new Dictionary<string, Entry>();
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = JsonUtility.FromJson<Data>(File.ReadAllText(FilePath));
                    if (d != null && d.entries != null)
                        foreach (var e in d.entries)
                            map[e.pot] = e;
                }
            }
            catch (Exception ex)
            {
                // After a failed load the map keeps whatever was read and is not retried until
                // Reset.
                Debug.LogWarning("GrowSave: failed to load: " + ex.Message);
            }
        }

        public static Entry Get(string pot)
        {
            EnsureLoaded();
            // Null for a pot with no saved state.
            return map.TryGetValue(pot, out Entry e) ? e : null;
        }

        public static void Set(string pot, string strain, float growth, float water)
        {
            EnsureLoaded();
            // A null strain is stored as an empty string.
            map[pot] = new Entry { pot = pot, strain = strain ?? "", growth = growth, water = water };
            try
            {
                var d = new Data { entries = new List<Entry>(map.Values) };
                File.WriteAllText(FilePath, JsonUtility.ToJson(d));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("GrowSave: failed to save: " + ex.Message);
            }
        }

        public static void Reset()
        {
            map = null;
        }
    }
}
