using System;
using System.IO;
using UnityEngine;

namespace WeedGame.Cash
{
    /// <summary>Per-device wallet persistence: money and lifetime earnings, a small JSON file keyed
    /// by the save key. An empty key saves and loads nothing.</summary>
    public static class WalletSaveSystem
    {
        [Serializable]
        class WalletData
        {
            public int money;
            public int lifetimeEarned;
        }

        static string DirectoryPath => Path.Combine(Application.persistentDataPath, "PlayerWallets");
        static string PathFor(string key) => Path.Combine(DirectoryPath, key + ".json");

        /// <summary>A key with no file yet (a new player) loads as zero.</summary>
        public static void Load(string key, out int money, out int lifetimeEarned)
        {
            money = 0;
            lifetimeEarned = 0;
            if (string.IsNullOrEmpty(key)) return;
            try
            {
                string p = PathFor(key);
                if (!File.Exists(p)) return;
                var d = JsonUtility.FromJson<WalletData>(File.ReadAllText(p));
                if (d == null) return;
                money = d.money;
                lifetimeEarned = d.lifetimeEarned;
            }
            catch (Exception e) { Debug.LogWarning($"WalletSaveSystem: failed to load for '{key}': {e.Message}"); }
        }

        public static void Save(string key, int money, int lifetimeEarned)
        {
            if (string.IsNullOrEmpty(key)) return;
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                File.WriteAllText(PathFor(key), JsonUtility.ToJson(new WalletData { money = money, lifetimeEarned = lifetimeEarned }));
            }
            catch (Exception e) { Debug.LogWarning($"WalletSaveSystem: failed to save for '{key}': {e.Message}"); }
        }
    }
}
