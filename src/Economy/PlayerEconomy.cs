/*
 * Keeps each player's wallet on the server, with the balance and lifetime earnings synced to
 * clients. When the local player starts, it sends its device id to the server, which claims a save
 * key and loads the stored wallet into the synced fields. Each server-side change then writes the
 * wallet back through Save. A positive earning raises lifetime earnings, updates the player's
 * stats and sends a private notice for each strain tier the gain crosses.
 */
using Mirror;
using UnityEngine;
using WeedGame.Cash;
using WeedGame.Player;

namespace WeedGame.Economy
{
    /// <summary>
    /// Per-connection wallet, server-authoritative.
    /// </summary>
    public class PlayerEconomy : NetworkBehaviour
    {
        /// <summary>
        /// Clients learn of a new balance through this hook, which passes it on to MoneyChanged
        /// listeners.
        /// </summary>
        [SyncVar(hook = nameof(OnMoneyChanged))] private int money;
        [SyncVar] private int lifetimeEarned;

        public event System.Action<int> MoneyChanged;

        public int Money { get { return money; } }
        public int LifetimeEarned { get { return lifetimeEarned; } }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            CmdIdentify(SystemInfo.deviceUniqueIdentifier);
        }

        // --- server side ----------------------------------------------------

        [Server]
        public void ServerAddMoney(int amount, bool countsAsEarned = true)
        {
            // Taken before the increment so AnnounceUnlocks can tell which thresholds this one
            // gain crossed.
            int previousEarned = lifetimeEarned;
            // The balance floors at zero: with 30 held, an amount of -50 leaves 0. Negative
            // amounts never touch lifetime earnings.
            money = Mathf.Max(0, money + amount);
            if (countsAsEarned && amount > 0)
            {
                lifetimeEarned += amount;
                // Unlock tiers off a revenue milestone – earned, never bought.
                AnnounceUnlocks(previousEarned, lifetimeEarned);
                // Lifetime earnings feed the player's stats; purchases never lower them.
                GetComponent<PlayerStats>()?.ServerSet(StatKey.MoneyEarned, lifetimeEarned);
            }
            Save();
        }

        /// <summary>Admin path — never announces an unlock, never touches records.</summary>
        [Server]
        public void ServerAdminSet(int? newMoney, int? newEarned)
        {
            // A null argument leaves that field as it is, and negative values clamp to zero.
            if (newMoney.HasValue) money = Mathf.Max(0, newMoney.Value);
            if (newEarned.HasValue) lifetimeEarned = Mathf.Max(0, newEarned.Value);
            Save();
        }

        [Server]
        public bool ServerTrySpend(int amount)
        {
            // Zero or negative amounts and short balances fail without changing anything; holding
            // 40, spending 50 returns false.
            if (amount <= 0 || money < amount) return false;
            money -= amount;
            Save();
            return true;
        }

        [Server]
        private void Save()
        {
            WalletSaveSystem.Save(deviceId, money, lifetimeEarned);
        }

        // --- identity (device id, never the player name) ---------------------

        [Command]
        private void CmdIdentify(string clientDeviceId, NetworkConnectionToClient sender = null)
        {
            deviceId = SaveKeys.Claim(sender ?? connectionToClient, clientDeviceId);
            WalletSaveSystem.Load(deviceId, out int loadedMoney, out int loadedEarned);
            money = loadedMoney;
            lifetimeEarned = loadedEarned;
        }

        /// <summary>The phone's text to the dealer: he picks a meet point and brings the strain if it is unlocked.</summary>
        [Command]
        public void CmdTextDealer(string strain, NetworkConnectionToClient sender = null) => Dealer.DealerNpc.ServerRequestMeet(sender, strain);

        [Server]
        private void AnnounceUnlocks(int before, int after)
        {
            for (int i = 0; i < StrainDatabase.All.Length; i++)
            {
                StrainEffect s = StrainDatabase.All[i];
                // Announces a tier only on the gain that crosses it: going from 900 to 1100
                // announces a 1000 threshold once. Strains with a threshold of 0 are never
                // announced.
                if (s.unlockAtEarned > 0 && before < s.unlockAtEarned && after >= s.unlockAtEarned)
                    TargetUnlocked(connectionToClient, "Your dealer now stocks " + s.strainId + "!");
            }
        }

        [TargetRpc]
        private void TargetUnlocked(NetworkConnectionToClient target, string message)
        {
            HudNotice.Show(message);
        }

        private string deviceId;
        private void OnMoneyChanged(int oldValue, int newValue)
        {
            MoneyChanged?.Invoke(newValue);
        }
    }
}
