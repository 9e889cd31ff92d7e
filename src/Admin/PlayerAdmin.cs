using Mirror;
using UnityEngine;
using WeedGame.Casino;
using WeedGame.Dealer;
using WeedGame.Economy;
using WeedGame.Effects;
using WeedGame.Player;
using WeedGame.World;

namespace WeedGame.Admin
{
    // THE server-side admin surface.
    // Every Cmd* runs ON THE SERVER, and every one of them re-checks
    // Allowed() before it lets anything move. The client UI calling these is
    // a courtesy; the server calling these is the law.
    //
    // IT LIVES ON THE PLAYER: each verb carries a target netId, 0 means "me",
    // Everyone means every player carrying this component. The mutation runs on
    // the target's own components. Time of day, weather, casino mode and the
    // dealer are world-wide and take no target.
    public class PlayerAdmin : NetworkBehaviour
    {
        // Target sentinel for "every player that carries this component". Never matches a real netId.
        public const uint Everyone = uint.MaxValue;

        /// <summary>The admin component on THIS machine's own player.</summary>
        public static PlayerAdmin Local { get; private set; }

        /// <summary>Who the NEXT command aims at. 0 is yourself.</summary>
        public uint Target { get; set; }

        // "I am the host": server, local player and the owner machine at once.
        public bool IsHostPlayer =>
            isServer && isLocalPlayer && AdminAccess.IsOwnerMachine;

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            // Only the owning client's copy becomes Local. Other players' copies on this machine
            // never set it.
            Local = this;
        }

        // Drop the static reference when this player goes away.
        private void OnDestroy()
        {
            // The check keeps a newer local player's reference from being cleared by an older
            // object's late destroy.
            if (Local == this)
            {
                Local = null;
            }
        }

        // ============================================================
        //  THE GATE. Every verb below runs it first. No admin access → nothing happens, and the sender is told so, because a
        //  silently dead button is indistinguishable from a bug.
        // ============================================================
        [Server]
        private bool Allowed()
        {
            // Only the host's own loopback connection on the owner machine passes.
            bool ownerHost = connectionToClient != null &&
                connectionToClient == NetworkServer.localConnection && AdminAccess.IsOwnerMachine;
            if (ownerHost)
            {
                return true;
            }

            // The refusal goes back to the sender's own client, so they see why nothing happened.
            TargetMessage("Admin tools are not available.");
            return false;
        }

        // Resolve Target for one verb: run the mutation on that player's own components. Everyone fans out. A target that is not a live player with an admin component matches nobody and the verb quietly does nothing.
        [Server]
        private System.Collections.Generic.List<GameObject> Who(uint target)
        {
            var list = new System.Collections.Generic.List<GameObject>();

            // A Command runs on the sender's own player object, so 0 resolves to the caller.
            if (target == 0)
            {
                list.Add(gameObject);
            }
            else if (target == Everyone)
            {
                // Everyone includes the caller too. Verbs that must not touch the caller skip
                // gameObject themselves.
                foreach (var id in NetworkServer.spawned.Values)
                {
                    // Only objects carrying PlayerAdmin are listed. Callers therefore rely on
                    // GetComponent<PlayerAdmin>() being non-null for every entry.
                    if (id != null && id.GetComponent<PlayerAdmin>() != null)
                    {
                        list.Add(id.gameObject);
                    }
                }
            }
            else if (NetworkServer.spawned.TryGetValue(target, out var found) &&
                found != null && found.GetComponent<PlayerAdmin>() != null)
            {
                list.Add(found.gameObject);
            }

            // The list is empty for an unknown or despawned netId. Every verb then loops zero
            // times and reports nothing.
            return list;
        }

        // Runs on the owner of this player. It does not get the server's access gate; it is display-only.
        [TargetRpc]
        private void TargetMessage(string message)
        {
            Player.HudNotice.Show(message);
        }

        // ============================================================
        //  MONEY + EARNED.
        // ============================================================
        public void AddMoney(int amount) => CmdAddMoney(Target, amount);
        public void SetMoney(int amount) => CmdSetMoney(Target, amount);
        public void SetEarned(int amount) => CmdSetEarned(Target, amount);

        [Command] private void CmdAddMoney(uint target, int amount)
        {
            if (!Allowed())
            {
                return;
            }

            foreach (var player in Who(target))
            {
                player.GetComponent<PlayerEconomy>()?.ServerAddMoney(amount, false);
            }
        }

        [Command] private void CmdSetMoney(uint target, int amount)
        {
            if (!Allowed())
            {
                return;
            }

            foreach (var player in Who(target))
            {
                player.GetComponent<PlayerEconomy>()?.ServerAdminSet(amount, null);
            }
        }

        [Command] private void CmdSetEarned(uint target, int amount)
        {
            if (!Allowed())
            {
                return;
            }

            foreach (var player in Who(target))
            {
                player.GetComponent<PlayerEconomy>()?.ServerAdminSet(null, amount);
            }
        }

        // ============================================================
        //  INVENTORY. Unknown strains are refused; grams and joint counts are clamped.
        // ============================================================
        public void GiveWeed(string strain, float grams) => CmdGiveWeed(Target, strain, grams);
        public void GiveJoints(string strain, int count) => CmdGiveJoints(Target, strain, count);
        public void ClearItems() => CmdClearItems(Target);
        public void SetGear(bool unlockAll) => CmdGear(Target, unlockAll);

        [Command] private void CmdGiveWeed(uint target, string strain, float grams)
        {
            // An unknown strain returns without any message to the sender.
            if (!Allowed() || !StrainDatabase.Exists(strain))
            {
                return;
            }

            foreach (var player in Who(target))
            {
                // Grams are clamped to 0..500, so a negative amount gives nothing rather than
                // taking weed away.
                player.GetComponent<PlayerInventory>()?.ServerAddWeed(strain, Mathf.Clamp(grams, 0f, 500f));
            }
        }

        [Command] private void CmdGiveJoints(uint target, string strain, int count)
        {
            if (!Allowed() || !StrainDatabase.Exists(strain))
            {
                return;
            }

            foreach (var player in Who(target))
            {
                var inventory = player.GetComponent<PlayerInventory>();
                if (inventory == null)
                {
                    continue;
                }

                // A negative count means no joints, and more than 100 stops at 100.
                for (int i = 0; i < Mathf.Clamp(count, 0, 100); i++)
                {
                    inventory.ServerAddJoint(strain);
                }
            }
        }

        [Command] private void CmdClearItems(uint target)
        {
            if (!Allowed())
            {
                return;
            }

            foreach (var player in Who(target))
            {
                player.GetComponent<PlayerInventory>()?.ServerAdminClearItems();
            }
        }

        [Command] private void CmdGear(uint target, bool unlockAll)
        {
            if (!Allowed())
            {
                return;
            }

            foreach (var player in Who(target))
            {
                player.GetComponent<PlayerInventory>()?.ServerAdminGear(unlockAll);
            }
        }

        // ============================================================
        //  EFFECTS. Stone the player out or bring them down, munchies, and the gigs, all routed through Target.
        // ============================================================
        public void SetStoned(float level, string strain) => CmdSetStoned(Target, level, strain);
        public void GiveMunchies() => CmdMunchies(Target, true);
        public void FeedPlayer() => CmdMunchies(Target, false);

        [Command] private void CmdSetStoned(uint target, float level, string strain)
        {
            if (!Allowed())
            {
                return;
            }

            foreach (var player in Who(target))
            {
                player.GetComponent<PlayerStoned>()?.ServerAdminSet(level, strain);
            }
        }

        [Command] private void CmdMunchies(uint target, bool give)
        {
            if (!Allowed())
            {
                return;
            }

            foreach (var player in Who(target))
            {
                // No null check is needed, because Who returns only objects with this component.
                // The RPC goes to that player's client, not to the caller's.
                player.GetComponent<PlayerAdmin>().TargetMunchies(give);
            }
        }

        public void NeighbourGig(int kind) => CmdGig(Target, kind);
        public void JobRank(int rank) => CmdJobRank(Target, rank);

        // A negative kind lets the gig system pick one.
        [Command] private void CmdGig(uint target, int kind)
        {
            if (!Allowed())
            {
                return;
            }

            foreach (var player in Who(target))
            {
                var gigs = player.GetComponent<PlayerGigs>();
                if (gigs == null)
                {
                    continue;
                }

                // Negative kinds become null, which is what lets the gig system pick.
                GigKind? gigKind = kind >= 0 ? (GigKind)kind : (GigKind?)null;
                gigs.ServerOffer(null, gigKind);
            }
        }

        // Sets every job to the shift count of the chosen rank.
        [Command] private void CmdJobRank(uint target, int rank)
        {
            if (!Allowed())
            {
                return;
            }

            // Out-of-range ranks are pinned to the table. For example, -3 uses entry 0, and 99
            // with four entries uses entry 3. The count is looked up once and applied to every job
            // of every target.
            int count = JobCatalog.RankAt[Mathf.Clamp(rank, 0, JobCatalog.RankAt.Length - 1)];
            foreach (var player in Who(target))
            {
                var stats = player.GetComponent<PlayerStats>();
                if (stats == null)
                {
                    continue;
                }

                foreach (JobInfo job in JobCatalog.All)
                {
                    stats.ServerSet(job.shifts, count);
                }
            }
        }

        // The FELT half of munchies/feed: the high effect is local to the player it runs on, so the server tells that player.
        [TargetRpc] private void TargetMunchies(bool give)
        {
            if (give)
            {
                PlayerHighEffect.Local?.AdminMunchies();
            }
            else
            {
                PlayerHighEffect.Local?.OnAte();
            }
        }

        // ============================================================
        //  GRANTS. One grant command, not five.
        //  what: 0 fly  1 speed  2 jump  3 freeze, value is 0/1 for the two flags and the SCALE for the movement ones. Anything else resets all of it.
        // ============================================================
        public void SetFly(bool value) => CmdGrant(Target, 0, value ? 1f : 0f);
        public void SetSpeed(float scale) => CmdGrant(Target, 1, scale);
        public void SetJump(float scale) => CmdGrant(Target, 2, scale);
        public void SetFrozen(bool value) => CmdGrant(Target, 3, value ? 1f : 0f);
        /// <summary>
        /// 4 matches no case, so it falls to the default reset. Any other unlisted number also
        /// resets.
        /// </summary>
        public void ResetPowers() => CmdGrant(Target, 4, 0f);
        public void BringToMe() => CmdMove(Target, true);
        public void GoToThem() => CmdMove(Target, false);
        public void Kick() => CmdKick(Target);

        [Command] private void CmdGrant(uint target, int what, float value)
        {
            if (!Allowed())
            {
                return;
            }

            foreach (var player in Who(target))
            {
                var grants = player.GetComponent<PlayerGrants>();
                if (grants == null)
                {
                    continue;
                }

                switch (what)
                {
                    case 0:
                        // The flags travel as floats. 1 and 0 from SetFly/SetFrozen fall clearly
                        // either side of the 0.5 threshold.
                        grants.ServerSetFly(value > 0.5f);
                        break;
                    case 1:
                        grants.ServerSetSpeed(value);
                        break;
                    case 2:
                        grants.ServerSetJump(value);
                        break;
                    case 3:
                        grants.ServerSetFrozen(value > 0.5f);
                        break;
                    default:
                        grants.ServerReset();
                        break;
                }
            }
        }

        // Bring lines the targets up in front of you, three abreast, facing you. Go puts you just behind the first target.
        [Command] private void CmdMove(uint target, bool bring)
        {
            // Target 0 is refused because moving yourself to yourself does nothing. Everyone is
            // allowed here: Bring pulls every other player in, and Go visits the first other
            // player it finds.
            if (!Allowed() || target == 0)
            {
                return;
            }

            if (bring)
            {
                int index = 0;
                foreach (var player in Who(target))
                {
                    if (player == gameObject)
                    {
                        continue;
                    }

                    // index counts only the players actually moved, so index % 3 - 1 gives -1, 0,
                    // 1 in turn. With 1.1 spacing that puts the first three 1.1 left, centred and
                    // 1.1 right, all 1.8 ahead and 0.1 up to clear the floor.
                    Vector3 spot = transform.position + transform.forward * 1.8f
                        + transform.right * (index % 3 - 1) * 1.1f + Vector3.up * 0.1f;
                    index++;
                    // Adding 180 to your yaw turns them to face back at you. The RPC is sent
                    // through the target's own component so it reaches that player's client.
                    player.GetComponent<PlayerAdmin>().TargetTeleport(spot, transform.eulerAngles.y + 180f);
                }
            }
            else
            {
                foreach (var player in Who(target))
                {
                    if (player == gameObject)
                    {
                        continue;
                    }

                    // The RPC is called on this component, so it lands on your own client. You end
                    // up 1.8 behind the target, facing the way they face.
                    TargetTeleport(player.transform.position - player.transform.forward * 1.8f + Vector3.up * 0.1f,
                        player.transform.eulerAngles.y);
                    // Stop after the first player who isn't you. For Everyone, that means
                    // whichever one the spawned table yields first.
                    return;
                }
            }
        }

        // Movement is client authority, so the server sends the destination and the player's own PlayerController writes it. Yaw rides along so the camera faces the right way on arrival.
        [TargetRpc] private void TargetTeleport(Vector3 position, float yaw)
        {
            GetComponent<PlayerController>()?.Teleport(position, yaw);
        }

        // Disconnects the target. Never yourself, never Everyone.
        [Command] private void CmdKick(uint target)
        {
            // Kicking is refused for 0 and Everyone at the gate. Naming your own netId explicitly
            // is caught by the self-skip below.
            if (!Allowed() || target == 0 || target == Everyone)
            {
                return;
            }

            foreach (var player in Who(target))
            {
                if (player == gameObject)
                {
                    continue;
                }

                var identity = player.GetComponent<NetworkIdentity>();
                // The null check covers objects that have no client connection behind them.
                if (identity != null && identity.connectionToClient != null)
                {
                    identity.connectionToClient.Disconnect();
                }
            }
        }

        // ============================================================
        //  GLOBAL. There is exactly one sky, so time of day takes no target.
        // ============================================================
        public void SetTime(float t) => CmdSetTime(t);

        // GLOBAL: the weather is the same for everyone.
        public void SetWeather(int kind) => CmdSetWeather(kind);

        [Command] private void CmdSetWeather(int kind)
        {
            if (!Allowed())
            {
                return;
            }

            // If there is no clock, the weather change is dropped without a message.
            SleepClock.Instance?.ServerSetWeather(kind);
        }

        // GLOBAL: one dealer and one casino for the whole session.
        public void SummonDealer(string strain, bool dismiss) => CmdDealer(strain, dismiss);

        public void CasinoMode(int mode) => CmdCasinoMode(mode);

        [Command] private void CmdCasinoMode(int mode)
        {
            if (!Allowed())
            {
                return;
            }

            CasinoDirector director = CasinoDirector.Instance;
            // Scenes without a casino boat have no director, so the host is told instead of
            // nothing happening.
            if (director == null)
            {
                TargetMessage("No casino boat in this scene.");
                return;
            }

            director.ServerSetMode(mode);
        }

        [Command] private void CmdSetTime(float t)
        {
            if (!Allowed())
            {
                return;
            }

            // Repeat wraps any value into [0, 1), so 1.25 becomes 0.25 and -0.25 becomes 0.75.
            SleepClock.Instance?.ServerSetTimeOfDay(Mathf.Repeat(t, 1f));
        }

        [Command] private void CmdDealer(string strain, bool dismiss)
        {
            if (!Allowed())
            {
                return;
            }

            if (dismiss)
            {
                DealerNpc.ServerDismiss();
                return;
            }

            // An empty strain is sent as null. The meet is requested on the host's own connection.
            DealerNpc.ServerRequestMeet(connectionToClient, string.IsNullOrEmpty(strain) ? null : strain, true);
        }
    }
}
