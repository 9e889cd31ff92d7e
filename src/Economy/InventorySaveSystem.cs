/*
 * Loads and saves one player's inventory per device id as a JSON file in the app's persistent data
 * folder. Load parses the file if it exists and then repairs the result. Null lists become empty,
 * and any equipped gear or worn cosmetic id that the gear or cosmetic database rejects falls back
 * to a fixed default id. Save writes the whole InventoryData back with JsonUtility. Both methods
 * catch exceptions and log a warning instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using WeedGame.Avatar;

namespace WeedGame.Economy
{
    /// <summary>Per-device inventory persistence. Stacks, joints, gear, cosmetic closet are not synced
    /// network objects, so they are saved as a small JSON file keyed by the device id.</summary>
    public static class InventorySaveSystem
    {
        /// <summary>
        /// Serializable with public fields lets JsonUtility read and write every member, and the
        /// list initializers give a new instance empty collections.
        /// </summary>
        [Serializable]
        public class InventoryData
        {
            public List<WeedStack> stacks = new List<WeedStack>();
            public List<string> joints = new List<string>();
            public string equippedGrinder;
            public string equippedPapers;
            public string equippedMat;
            public string equippedPiece;
            public string equippedTray;
            public string equippedLighter;
            public List<string> gear = new List<string>();
            public List<string> cosmetics = new List<string>();
            public List<string> seeds = new List<string>();
            public string wornOutfit;
            public string wornHair;
            public string wornHat;
            public string wornGlasses;
            public string wornNeck;
        }

        /// <summary>
        /// Files sit in a PlayerInventories subfolder, one file per device id, named after that id.
        /// </summary>
        static string DirectoryPath => Path.Combine(Application.persistentDataPath, "PlayerInventories");
        static string PathFor(string deviceId) => Path.Combine(DirectoryPath, deviceId + ".json");

        public static InventoryData Load(string deviceId)
        {
            var d = new InventoryData();
            // A null or empty id returns the fresh instance at once, skipping both the file read
            // and the repair steps below; Save ignores such ids too.
            if (string.IsNullOrEmpty(deviceId)) return d;
            try
            {
                string p = PathFor(deviceId);
                if (File.Exists(p))
                {
                    // If reading or parsing throws, d stays the fresh instance, so the repair
                    // steps below still run on it.
                    var loaded = JsonUtility.FromJson<InventoryData>(File.ReadAllText(p));
                    if (loaded != null) d = loaded;
                }
            }
            catch (Exception e) { Debug.LogWarning($"InventorySaveSystem: failed to load for '{deviceId}': {e.Message}"); }

            d.stacks = d.stacks ?? new List<WeedStack>();
            d.joints = d.joints ?? new List<string>();
            d.gear = d.gear ?? new List<string>();
            // Each equipped slot is checked against GearDatabase, so an id it does not accept is
            // replaced, e.g. an unknown grinder becomes grinder_tin.
            if (!GearDatabase.Exists(d.equippedGrinder)) d.equippedGrinder = "grinder_tin";
            if (!GearDatabase.Exists(d.equippedPapers)) d.equippedPapers = "papers_classic";
            if (!GearDatabase.Exists(d.equippedMat)) d.equippedMat = "mat_none";
            if (!GearDatabase.Exists(d.equippedPiece)) d.equippedPiece = "piece_none";
            if (!GearDatabase.Exists(d.equippedTray)) d.equippedTray = "tray_none";
            if (!GearDatabase.Exists(d.equippedLighter)) d.equippedLighter = "lighter_bic";
            d.cosmetics = d.cosmetics ?? new List<string>();
            d.seeds = d.seeds ?? new List<string>();
            // Worn slots get the same treatment against CosmeticDatabase, each falling back to its
            // own default id.
            if (!CosmeticDatabase.Exists(d.wornOutfit)) d.wornOutfit = "outfit_default";
            if (!CosmeticDatabase.Exists(d.wornHair)) d.wornHair = "hair_default";
            if (!CosmeticDatabase.Exists(d.wornHat)) d.wornHat = "hat_default";
            if (!CosmeticDatabase.Exists(d.wornGlasses)) d.wornGlasses = "glasses_default";
            if (!CosmeticDatabase.Exists(d.wornNeck)) d.wornNeck = "neck_default";
            return d;
        }

        public static void Save(string deviceId, InventoryData data)
        {
            if (string.IsNullOrEmpty(deviceId)) return;
            try
            {
                // The folder must exist before the first write; creating it again does nothing
                // when it is already there.
                Directory.CreateDirectory(DirectoryPath);
                File.WriteAllText(PathFor(deviceId), JsonUtility.ToJson(data));
            }
            catch (Exception e) { Debug.LogWarning($"InventorySaveSystem: failed to save for '{deviceId}': {e.Message}"); }
        }
    }
}
