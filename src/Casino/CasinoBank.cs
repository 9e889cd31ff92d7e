using Mirror;
using UnityEngine;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Effects;
using WeedGame.Interaction;

namespace WeedGame.Casino
{
    /// <summary>
    /// The server-side gatekeeper for casino money. The Server is the
    /// bank: every bet is debited here first and every payout is
    /// credited here.
    /// </summary>
    public static class CasinoBank
    {
        /// <summary>VIP tables open to anyone who's genuinely earned it:
        /// $2,500 of lifetime earnings.</summary>
        public const int VipEarnedNeeded = 2500;

        /// <summary>
        /// A null player or one without a PlayerEconomy never qualifies. The threshold is
        /// inclusive, so exactly $2,500 earned is enough.
        /// </summary>
        public static bool IsVipEligible(GameObject player)
        {
            PlayerEconomy e = player != null
                ? player.GetComponent<PlayerEconomy>() : null;
            return e != null && e.LifetimeEarned >= VipEarnedNeeded;
        }

        /// <summary>
        /// Debits a bet for a table. Fails (with a Target message) when
        /// the tables are closed, the caller is out of range of the
        /// table, isn't VIP-eligible for a VIP table, or is short.
        /// VIP bets also feed VipBets.
        /// </summary>
        [Server]
        public static bool TryBet(NetworkConnectionToClient sender,
                                  Vector3 tablePos, int amount, bool vip,
                                  out GameObject player)
        {
            // The player comes from the sending connection's own identity, never from a client
            // argument, so a bet is always charged to whoever sent it.
            player = sender != null && sender.identity != null
                ? sender.identity.gameObject : null;
            // Non-positive amounts are refused before any checks and with no message. The player
            // may not exist to receive one.
            if (player == null || amount <= 0) return false;

            // Checks run cheapest-first, and the debit comes last, so a bet refused for any reason
            // costs nothing.
            if (!CasinoSchedule.IsOpen)
            {
                Tell(player, "The tables are closed - the boat is leaving.");
                return false;
            }
            // Being out of reach fails silently. Only the other refusals send the player a
            // message.
            if (!WeedGame.Interaction.ServerReach.Near(sender, tablePos, 8f))
                return false;
            if (vip && !IsVipEligible(player))
            {
                Tell(player, $"VIP tables are for islanders who've earned " +
                             $"${VipEarnedNeeded:N0}.");
                return false;
            }

            PlayerEconomy econ = player.GetComponent<PlayerEconomy>();
            // A missing PlayerEconomy is reported the same way as being short of cash.
            if (econ == null || !econ.ServerTrySpend(amount))
            {
                Tell(player, "Not enough cash for that bet.");
                return false;
            }

            // Stats are recorded only after the debit succeeded. A player without PlayerStats
            // still places the bet.
            PlayerStats stats = player.GetComponent<PlayerStats>();
            if (stats != null)
            {
                stats.ServerAdd(StatKey.CasinoWagered, amount);
                if (vip) stats.ServerAdd(StatKey.VipBets, 1);
            }
            return true;
        }

        /// <summary>
        /// Credits a payout and records the profit over the stake as
        /// the biggest win.
        /// </summary>
        [Server]
        public static void Pay(GameObject player, int amount, int stake)
        {
            // A losing round pays 0 and returns here, so it records no stat either.
            if (player == null || amount <= 0) return;
            player.GetComponent<PlayerEconomy>()?.ServerAddMoney(amount);

            // Stake 100 and payout 250 gives profit 150. A payout of 100 gives 0, which is not
            // recorded.
            int profit = amount - stake;
            if (profit > 0) // a pull that broke even is not a "win"
                player.GetComponent<PlayerStats>()?.ServerSet(
                    StatKey.CasinoBiggestWin, profit);
        }

        /// <summary>Plain stat credits - rounds, blackjacks, jackpots.</summary>
        [Server]
        public static void Stat(GameObject player, StatKey key, int amount = 1)
        {
            if (player != null)
                player.GetComponent<PlayerStats>()?.ServerAdd(key, amount);
        }

        /// <summary>A private line to the player who used the table
        /// (Target RPC - no chat clutter for the on-lookers).</summary>
        [Server]
        public static void Tell(GameObject player, string message)
        {
            CasinoDirector dir = CasinoDirector.Instance;
            var id = player != null
                ? player.GetComponent<NetworkIdentity>() : null;
            // The message is dropped quietly when there is no director, no identity or no client
            // connection.
            if (dir != null && id != null && id.connectionToClient != null)
                dir.ServerTell(id.connectionToClient, message);
        }

        /// <summary>Finds a spawned player object by net id, on the server
        /// or the client.</summary>
        public static GameObject PlayerByNetId(uint netId)
        {
            // 0 means "no player", which is what LocalNetId returns without a local player.
            if (netId == 0) return null;
            // The server table is checked first. On a host, where both are active, the server's
            // object wins.
            if (NetworkServer.active
                && NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity sid))
                return sid != null ? sid.gameObject : null;
            if (NetworkClient.active
                && NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity cid))
                return cid != null ? cid.gameObject : null;
            return null;
        }

        public static string NameOf(GameObject player)
        {
            PlayerAvatar av = player != null
                ? player.GetComponent<PlayerAvatar>() : null;
            string name = av != null ? av.PlayerName : null;
            return string.IsNullOrEmpty(name) ? "Player" : name;
        }

        // Local HUD conveniences ---------------------------------------

        public static int LocalMoney()
        {
            PlayerInteractor me = PlayerInteractor.Local;
            var econ = me != null ? me.GetComponent<PlayerEconomy>() : null;
            // The local HUD helpers return 0 while there is no local player yet.
            return econ != null ? econ.Money : 0;
        }

        public static uint LocalNetId()
        {
            PlayerInteractor me = PlayerInteractor.Local;
            return me != null ? me.netId : 0;
        }

        public static float LocalStoned()
        {
            PlayerInteractor me = PlayerInteractor.Local;
            var stoned = me != null ? me.GetComponent<PlayerStoned>() : null;
            // Clamped to 0..1 for HUD use, whatever range Level has.
            return stoned != null ? Mathf.Clamp01(stoned.Level) : 0f;
        }
    }
}
