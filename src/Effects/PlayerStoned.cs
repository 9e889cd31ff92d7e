using Mirror;
using UnityEngine;
using WeedGame.Economy;

namespace WeedGame.Effects
{
    /// <summary>
    /// The server's score of how high a player is. Each hit raises Level by the strain's strength and the
    /// hit's power, less with tolerance; it falls back over the strain's high duration. Synced to everyone.
    /// </summary>
    public class PlayerStoned : NetworkBehaviour
    {
        /// <summary>Past this level the player has greened out (the admin's "Green out" is 1.12).</summary>
        public const float GreenOutAt = 1.1f;

        [SyncVar] float level;
        [SyncVar] float tolerance;
        float highDuration = StrainDatabase.Get(string.Empty).highDuration;   // (server) of the last strain smoked, whose high is wearing off

        public float Level => level;
        /// <summary>0..1; builds with every hit and wears off over about an hour.</summary>
        public float Tolerance => tolerance;
        public bool GreenedOut => level >= GreenOutAt;

        public static string StageName(float felt)
        {
            if (felt >= GreenOutAt) return "Greened out";
            if (felt >= 0.9f) return "Baked";
            if (felt >= 0.55f) return "Stoned";
            if (felt >= 0.25f) return "Buzzed";
            return "A little lifted";
        }

        public static string ToleranceName(float value) =>
            value >= 0.6f ? "high" : value >= 0.25f ? "medium" : "low";

        /// <summary>One hit: jointId's strain, the hit's power and a factor for how the hit was taken
        /// (a joint pull 0.4, a bong bowl 2.6).</summary>
        [Server]
        public void ServerPuff(string jointId, float power, float k)
        {
            // Strength follows the strain's fovBoost: 8 (Blue Dream) gives 0.67, 20 (the heirloom) 1.67.
            StrainEffect smoked = StrainDatabase.Get(jointId);
            float strength = smoked.fovBoost / 12f;
            float gain = 0.35f * k * power * strength / (1f + tolerance);
            bool wasGreen = GreenedOut, wasBaked = level >= 0.9f;
            level = Mathf.Min(level + gain, 1.4f);
            if (level >= 0.9f && !wasBaked) GetComponent<PlayerStats>()?.ServerAdd(StatKey.TimesBaked);
            if (GreenedOut && !wasGreen) GetComponent<PlayerStats>()?.ServerAdd(StatKey.GreenedOut);
            tolerance = Mathf.Min(1f, tolerance + gain * 0.04f);
            highDuration = smoked.highDuration;
        }

        /// <summary>Admin: set the level outright; an empty strain keeps the last one.</summary>
        [Server]
        public void ServerAdminSet(float value, string strainId)
        {
            level = Mathf.Max(0f, value);
            if (!string.IsNullOrEmpty(strainId)) highDuration = StrainDatabase.Get(strainId).highDuration;
        }

        void Update()
        {
            if (!isServer) return;
            if (tolerance > 0f) tolerance = Mathf.Max(0f, tolerance - Time.deltaTime / 3600f);
            if (level <= 0f) return;
            // A full high (level 1) wears off over the strain's duration.
            level = Mathf.Max(0f, level - Time.deltaTime / highDuration);
        }
    }
}
