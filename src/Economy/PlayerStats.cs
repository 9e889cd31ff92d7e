/*
 * Keeps each player's stat counters and unlocked trophy ids on the server and mirrors them to
 * clients through two synced lists. The server fills the counters with zeros on start. The owning
 * client then reports its device id, and CmdIdentify turns that into a save key through
 * SaveKeys.Claim, loads the JSON file into the lists and sets loaded. From then on each accepted
 * ServerSet checks the trophies for that stat, pays and announces new ones, and rewrites the file.
 * Update adds walking distance on the server and pushes it into the stats every five seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mirror;
using UnityEngine;
using WeedGame.Player;

namespace WeedGame.Economy
{
    /// <summary>
    /// Per-player trophy cabinet. Every action in the game fires a Server* call from its
    /// existing effect block -- the cost is one guard at the top of each, and everything
    /// else (saving, unlock detection, the reward, the sound and the banner) happens here.
    ///
    /// Lives on the player prefab, server-authoritative. The save is keyed through
    /// SaveKeys.Claim from the device id the client reports.
    /// </summary>
    public class PlayerStats : NetworkBehaviour
    {
        [Serializable]
        class SaveData
        {
            public int[] counts;
            public float meters;
            public List<string> unlocked = new List<string>();
            public List<string> strains = new List<string>();
        }

        public readonly SyncList<int> counts = new SyncList<int>();
        public readonly SyncList<string> unlocked = new SyncList<string>();
        float lastPhotoTime = -100f;
        string deviceId;
        bool loaded;
        Vector3 lastPos;
        bool hasLastPos;
        float meters;
        readonly List<string> strainsTried = new List<string>();
        float saveTimer;
        public event Action Changed;

        public int Get(StatKey key)
        {
            int i = (int)key;
            // Returns 0 for any index past the list, such as StatKey.Count, or for any key before
            // the list is filled.
            return i < counts.Count ? counts[i] : 0;
        }
        public bool Has(string achievementId) => unlocked.Contains(achievementId);

        void OnEnable()
        {
            counts.OnChange += (op, i, v) => Changed?.Invoke();
            unlocked.OnChange += (op, i, v) => Changed?.Invoke();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Adds one zero per key. ServerSet and the load both write only to indices that
            // already exist, so without this nothing is stored.
            for (int i = 0; i < (int)StatKey.Count; i++) counts.Add(0);
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            CmdIdentify(SystemInfo.deviceUniqueIdentifier);
        }

        static string PathFor(string id) => Path.Combine(Application.persistentDataPath, "PlayerStats", id + ".json");

        [Command]
        void CmdIdentify(string clientDeviceId)
        {
            deviceId = SaveKeys.Claim(connectionToClient, clientDeviceId);
            SaveData data = new SaveData();
            try
            {
                // An empty key, which Claim returns for an empty id or one held by another
                // connection, skips the read. Save refuses such a key too, so that player's
                // progress stays in memory only.
                string path = string.IsNullOrEmpty(deviceId) ? null : PathFor(deviceId);
                if (path != null && File.Exists(path))
                    data = JsonUtility.FromJson<SaveData>(File.ReadAllText(path)) ?? data;
            }
            catch (Exception e) { Debug.LogWarning("PlayerStats: failed to load: " + e.Message); }

            for (int i = 0; i < (int)StatKey.Count; i++)
            {
                // A shorter saved array is padded with zeros, and saved entries past StatKey.Count
                // are dropped.
                int value = data.counts != null && i < data.counts.Length ? data.counts[i] : 0;
                if (i < counts.Count) counts[i] = value;
            }
            unlocked.Clear();
            foreach (var a in data.unlocked ?? new List<string>()) unlocked.Add(a);
            strainsTried.Clear();
            strainsTried.AddRange(data.strains ?? new List<string>());
            meters = data.meters;
            // Until this flag is set, Save does nothing and Update returns early, so any stat set
            // before the load is overwritten by the saved values instead of being written over the
            // file.
            loaded = true;
        }

        [Server]
        void Save()
        {
            if (!loaded || string.IsNullOrEmpty(deviceId)) return;
            var data = new SaveData
            {
                counts = new int[counts.Count],
                unlocked = new List<string>(unlocked),
                strains = new List<string>(strainsTried),
                meters = meters
            };
            for (int i = 0; i < counts.Count; i++) data.counts[i] = counts[i];
            try
            {
                string path = PathFor(deviceId);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonUtility.ToJson(data));
            }
            catch (Exception e) { Debug.LogWarning("PlayerStats: failed to save: " + e.Message); }
        }

        // ----- the hooks the gameplay code calls -----

        [Server]
        public void ServerAdd(StatKey key, int amount = 1) => ServerSet(key, Get(key) + amount);

        [Server]
        public void ServerSet(StatKey key, int value)
        {
            int i = (int)key;
            // Values only ever rise. An equal or lower value, a key past the list, or ServerAdd
            // with an amount of zero or less changes nothing and skips the check and the save. A
            // Get plus amount that overflows int wraps negative in the default unchecked context
            // and is ignored too.
            if (i >= counts.Count || value <= counts[i]) return;
            counts[i] = value;
            CheckAchievements(key);
            Save();
        }

        /// <summary>Strains tried, kept as a set so "Connoisseur" counts DISTINCT strains.</summary>
        [Server]
        public void ServerStrainTried(string strainId)
        {
            // A mix counts as trying BOTH of its strains.
            if (JointId.IsMix(strainId))
            {
                // Each half goes back through the full path, so a mix of two new strains raises
                // the count by two.
                JointId.Strains(strainId, out string a, out string b);
                ServerStrainTried(a);
                ServerStrainTried(b);
                return;
            }
            strainId = JointId.Blend(strainId);
            // Empty, unknown or already-tried ids stop here, which keeps the count to distinct
            // known strains.
            if (string.IsNullOrEmpty(strainId) || !StrainDatabase.Exists(strainId) || strainsTried.Contains(strainId)) return;
            strainsTried.Add(strainId);
            ServerSet(StatKey.StrainsTried, strainsTried.Count);
        }

        /// <summary>Rate-limited so snapping photos over and over can't farm trophies.</summary>
        public void RequestPhotoCredit() => CmdPhoto();

        [Command]
        void CmdPhoto()
        {
            // The window runs from the last accepted credit: calls at 20, 25 and 33 s credit at 20
            // and 33. The -100 start lets the first call through.
            if (Time.time - lastPhotoTime < 12f) return;
            lastPhotoTime = Time.time;
            ServerAdd(StatKey.PhotosTaken);
        }

        [Server]
        void CheckAchievements(StatKey key)
        {
            int value = Get(key);
            foreach (var a in AchievementDatabase.All)
            {
                // A value equal to the goal counts as reached, and the Contains check keeps each
                // id from paying twice.
                if (a.stat != key || value < a.goal || unlocked.Contains(a.id)) continue;
                unlocked.Add(a.id);
                var economy = GetComponent<PlayerEconomy>();
                // The money is paid only when a PlayerEconomy sits on the same object.
                if (economy != null && a.reward > 0) economy.ServerAddMoney(a.reward, false);
                TargetUnlocked(a.name, a.reward);
            }
        }

        [TargetRpc]
        void TargetUnlocked(string achievementName, int reward)
        {
            WeedGame.Audio.GameAudio.Play("achievement", 0.8f, 1f);
            HudNotice.Show($"Trophy unlocked: {achievementName}!  +${reward}");
        }

        /// <summary>
        /// Walk distance, polled so it doesn't need a hook in every movement script. Jumps of
        /// 4 m or more between frames are ignored so a teleport doesn't read as a marathon.
        /// </summary>
        void Update()
        {
            if (!isServer || !loaded) return;
            Vector3 pos = transform.position;
            if (hasLastPos)
            {
                float d = new Vector2(pos.x - lastPos.x, pos.z - lastPos.z).magnitude;
                // Only the x-z plane counts. A step of 4 m or more is dropped whole rather than
                // clamped.
                if (d < 4f) meters += d;
            }
            lastPos = pos; hasLastPos = true;
            saveTimer += Time.deltaTime;
            if (saveTimer >= 5f)
            {
                saveTimer = 0f;
                // The float keeps the fraction: at 999.7 m this stores 999, and the remainder
                // counts toward the next push.
                int whole = Mathf.FloorToInt(meters);
                if (whole > Get(StatKey.MetersWalked)) ServerSet(StatKey.MetersWalked, whole);
            }
        }
    }
}
