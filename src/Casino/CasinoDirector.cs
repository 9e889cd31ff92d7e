using Mirror;
using System;
using System.IO;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Interaction;
using WeedGame.Player;
using WeedGame.World;

namespace WeedGame.Casino
{
    /// <summary>
    /// The state that must be shared by everyone: the casino's current
    /// mode and the jackpots, which are stored on the Server - persisted
    /// to disk - and only paid out there.
    ///
    /// The boat's sailing itself is not in here: it's computed by
    /// CasinoSchedule on every machine.
    /// </summary>
    public class CasinoDirector : NetworkBehaviour
    {
        /// <summary>
        /// The seeds are floors. A loaded or paid-out pot never ends below them.
        /// </summary>
        public const int MainJackpotSeed = 500;
        public const int VipJackpotSeed = 5000;

        public static CasinoDirector Instance { get; private set; }

        /// <summary>
        /// SyncVars are written on the server and replicated to clients. -1 is the resting mode the
        /// Update loop returns to.
        /// </summary>
        [SyncVar] private int mode = CasinoSchedule.ModeSchedule;
        [SyncVar] private double modeSince;
        [SyncVar] private int jackpotMain = MainJackpotSeed;
        [SyncVar] private int jackpotVip = VipJackpotSeed;
        /// <summary>
        /// A value of -1 means no save is pending. Otherwise it holds the unscaled time of the
        /// pending write.
        /// </summary>
        private float saveAt = -1f;

        public int Mode => mode;
        public double ModeSince => modeSince;

        public int Jackpot(bool vip) => vip ? jackpotVip : jackpotMain;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// A per-machine file. Only the server reads or writes it.
        /// </summary>
        private static string SavePath
            => Path.Combine(Application.persistentDataPath, "Casino.json");

        public override void OnStartServer()
        {
            base.OnStartServer();
            // With no file the seeds are kept. An unreadable or malformed file is logged and the
            // seeds are kept, so starting the server never fails here.
            try
            {
                if (File.Exists(SavePath))
                {
                    var data = JsonUtility.FromJson<SaveData>(
                        File.ReadAllText(SavePath));
                    if (data != null)
                    {
                        // A stored value below its seed loads as the seed. A field missing from
                        // the JSON keeps SaveData's seed default.
                        jackpotMain = Mathf.Max(MainJackpotSeed, data.jackpotMain);
                        jackpotVip = Mathf.Max(VipJackpotSeed, data.jackpotVip);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Casino: failed to load jackpots: " + e.Message);
            }
        }

        /// <summary>
        /// Field names are the JSON keys in Casino.json. Renaming them drops existing saved pots.
        /// </summary>
        [Serializable]
        private class SaveData
        {
            public int jackpotMain = MainJackpotSeed;
            public int jackpotVip = VipJackpotSeed;
        }

        // Server ----------------------------------------------------------

        [Server]
        private void Save()
        {
            try
            {
                File.WriteAllText(SavePath, JsonUtility.ToJson(new SaveData
                {
                    jackpotMain = jackpotMain,
                    jackpotVip = jackpotVip
                }));
            }
            catch (Exception e)
            {
                // A failed write only logs. The pots stay correct in memory until the next save.
                Debug.LogWarning("Casino: failed to save jackpots: " + e.Message);
            }
        }

        /// <summary>
        /// Sets the casino mode. Mode 3 is refused while the boat is
        /// away; mode 2 becomes mode 1 while the boat is docked.
        /// </summary>
        [Server]
        public void ServerSetMode(int newMode)
        {
            // Checked against the schedule at call time. A refused mode 3 leaves mode and
            // modeSince unchanged.
            if (newMode == CasinoSchedule.ModeSendAway
                && CasinoSchedule.State == BoatState.Away) return;
            if (newMode == CasinoSchedule.ModeSailIn
                && CasinoSchedule.State == BoatState.Docked)
                newMode = CasinoSchedule.ModeDocked;

            mode = newMode;
            // NetworkTime is shared, so clients can compute elapsed time from the synced
            // modeSince.
            modeSince = NetworkTime.time;
            Debug.Log("[Casino] mode -> " + newMode);
        }

        private void Update()
        {
            // Only the server advances the mode; clients follow through the SyncVars.
            if (!isServer) return;

            // With a 600 s day, modes 1 and 2 switch to 3 after 480 s. Mode 3 then lasts at least
            // 170 s and returns to -1 only once the boat is arriving.
            double elapsed = NetworkTime.time - modeSince;

            // Modes 1 and 2 hand over to mode 3 two minutes before the
            // day's length has passed.
            if ((mode == CasinoSchedule.ModeDocked || mode == CasinoSchedule.ModeSailIn)
                && elapsed > (DayNightCycleLength() - CasinoSchedule.WarnSeconds))
            {
                // Restarting modeSince gives mode 3 its own clock for the 170 s minimum.
                mode = CasinoSchedule.ModeSendAway;
                modeSince = NetworkTime.time;
            }
            // Mode 3 ends once the schedule has the boat arriving again.
            else if (mode == CasinoSchedule.ModeSendAway && elapsed > 170f
                && CasinoSchedule.ScheduleState(out _) == BoatState.Arriving)
                mode = CasinoSchedule.ModeSchedule;

            // Debounced jackpot save (at most one write per 5 s burst).
            if (saveAt > 0f && Time.unscaledTime >= saveAt)
            {
                saveAt = -1f;
                Save();
            }
        }

        private static float DayNightCycleLength() => DayNightCycle.DayLength;

        // Jackpots ----------------------------------------------------------

        [Server]
        public void ServerFeedJackpot(bool vip, int amount)
        {
            if (amount <= 0) return;
            if (vip) jackpotVip += amount;
            else jackpotMain += amount;
            // Only the first feed schedules the write. Later feeds within the 5 s ride along with
            // it.
            if (saveAt < 0f) saveAt = Time.unscaledTime + 5f;
        }

        /// <summary>Pays out a share of a jackpot (at least $1), never
        /// leaving the pot below its seed.</summary>
        [Server]
        public int ServerTakeJackpot(bool vip, float share)
        {
            int pot = vip ? jackpotVip : jackpotMain;
            // Share is clamped to 0..1, and even share 0 pays $1. With a pot of 500 and share 0.1,
            // the win is 50 while the main pot stays at its 500 seed.
            int won = Mathf.Max(1, Mathf.RoundToInt(pot * Mathf.Clamp01(share)));
            int left = Mathf.Max(vip ? VipJackpotSeed : MainJackpotSeed, pot - won);
            if (vip) jackpotVip = left; else jackpotMain = left;
            // Payouts are written at once instead of debounced. A pending debounced save still
            // runs later.
            Save();
            return won;
        }

        /// <summary>Private result to one player (their own casino
        /// streaks are nobody else's business).</summary>
        [Server]
        public void ServerTell(NetworkConnectionToClient conn, string message)
        {
            // Goes only to that one connection.
            TargetTell(conn, message);
        }

        [TargetRpc]
        private void TargetTell(NetworkConnectionToClient target, string message)
        {
            HudNotice.Show(message);
        }

        [Server]
        public void ServerAnnounce(string message)
        {
            // Goes to every connected client.
            RpcAnnounce(message);
        }

        [ClientRpc]
        private void RpcAnnounce(string message)
        {
            HudNotice.Show(message);
        }
    }
}
