/*
 * Runs neighbour jobs for one player. The server offers a job on a random timer or on request, and
 * holds it in synced fields: neighbour id, kind, seed, state and deadline. Each server Update
 * expires an unanswered offer, drops an active job once the player strays too far or the neighbour
 * despawns, and makes a new offer when idle. On the client, BeginLocal sends CmdAccept and builds
 * a GigRun from the synced kind and seed. CmdFinish checks distance and elapsed time, pays out,
 * then calls Clear. LateUpdate keeps the local GigRun in step with the synced state.
 */
using Mirror;
using UnityEngine;
using WeedGame.Interaction;
using WeedGame.World;

namespace WeedGame.Economy
{
    /// <summary>
    /// Neighbour "gigs": little jobs the neighbourhood gives you.
    /// A neighbour offers a job, you go round and do it, and they pay you back:
    /// either a bit of cash in hand or some weed, now and then their own rare home-grown strain.
    /// </summary>
    public class PlayerGigs : NetworkBehaviour
    {
        /// <summary>
        /// Values held in the state field; None means no job is offered or running.
        /// </summary>
        public const byte None = 0, Offered = 1, Active = 2;

        /// <summary>
        /// Zero means no neighbour, so Npc and ServerNpc both return null.
        /// </summary>
        [SyncVar] uint npcNetId;
        [SyncVar] byte kind;
        /// <summary>
        /// Synced so the client's GigRun gets the same seed the server rolled; ServerOffer only
        /// rolls values from 1 upward.
        /// </summary>
        [SyncVar] int seed;
        [SyncVar] byte state;
        /// <summary>
        /// Read against NetworkTime so both server and client see the same clock, unlike the
        /// Time.time timers below.
        /// </summary>
        [SyncVar] double expiresAt;                 // NetworkTime deadline for the offer

        public static PlayerGigs Local { get; private set; }

        const float FirstOfferMin = 240f;           // s - the opening gig comes early-ish
        const float FirstOfferMax = 420f;
        const float NextOfferMin = 480f;            // s between jobs
        const float NextOfferMax = 840f;
        const float OfferLifetime = 360f;           // unanswered offers fade
        const float MinGigSeconds = 12f;
        const float AbandonDistance = 90f;

        /// <summary>
        /// These timers and startedAt are not synced, so they only hold values on the server; run
        /// is only built on the local client.
        /// </summary>
        float nextOfferAt;
        float askReadyAt;                            // cooldown of the doorstep "any jobs?"
        const float AskCooldown = 120f;
        double startedAt;
        GigRun run;

        public uint NpcNetId => npcNetId;
        public GigKind Kind => (GigKind)kind;
        public int Seed => seed;
        public byte State => state;
        public double ExpiresAt => expiresAt;
        public NeighbourNpc Npc
        {
            get
            {
                // Looks in the client's spawned table, so this stays null until the neighbour has
                // spawned locally.
                if (npcNetId == 0 || !NetworkClient.spawned.TryGetValue(npcNetId, out var id)) return null;
                return id != null ? id.GetComponent<NeighbourNpc>() : null;
            }
        }

        /// <summary>
        /// True for both an open offer and an active job with this neighbour.
        /// </summary>
        public bool HasGigWith(NeighbourNpc npc) =>
            state != None && npc != null && npc.netId == npcNetId;

        public GigRun Run => run;

        // ---------------------------------------------------------------- lifecycle

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The first offer comes 240 to 420 seconds after the server starts this player.
            nextOfferAt = Time.time + Random.Range(FirstOfferMin, FirstOfferMax);
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Local = this;
        }

        void OnDestroy()
        {
            if (Local == this) Local = null;
            // Also removes the local GigRun when the player object goes away.
            if (run != null) Destroy(run.gameObject);
        }

        // ---------------------------------------------------------------- server loop

        [ServerCallback]
        void Update()
        {
            if (!NetworkServer.active) return;

            if (state == Offered && NetworkTime.time > expiresAt)
            {
                // The neighbour is looked up before Clear, because Clear zeroes npcNetId and
                // ServerNpc would then find nothing.
                var npc = ServerNpc();
                Clear();
                if (npc != null) TargetText(connectionToClient, npc.DisplayName,
                    "Never mind, dear - my grandson came round. Another time!", false);
            }

            if (state == Active)
            {
                var n = ServerNpc();
                // Compares squared distance with 90 * 90 = 8100, which avoids a square root.
                if (n == null || (n.transform.position - transform.position).sqrMagnitude
                    > AbandonDistance * AbandonDistance)
                {
                    if (n != null) TargetText(connectionToClient, n.DisplayName,
                        "Oh... you had to go? That's alright, dear.", false);
                    Clear();
                }
            }

            // After a Clear this frame, nextOfferAt already lies in the future, so no new offer
            // follows at once.
            if (state == None && Time.time >= nextOfferAt)
                ServerOffer();
        }

        NeighbourNpc ServerNpc() =>
            (npcNetId != 0 && NetworkServer.spawned.TryGetValue(npcNetId, out var id) && id != null)
                ? id.GetComponent<NeighbourNpc>() : null;
        [Server]
        void Clear()
        {
            npcNetId = 0; state = None;
            // After any end, the next automatic offer comes 480 to 840 seconds later, and asking
            // is blocked for 120 seconds.
            nextOfferAt = Time.time + Random.Range(NextOfferMin, NextOfferMax);
            askReadyAt = Time.time + AskCooldown;
        }

        [Server]
        public void ServerOffer(NeighbourNpc npc = null, GigKind? forced = null)
        {
            // With no neighbour given, one is picked at random from the scene; with none present,
            // the next try is pushed 120 seconds ahead.
            if (npc == null)
            {
                var all = Object.FindObjectsByType<NeighbourNpc>();
                if (all.Length == 0) { nextOfferAt = Time.time + AskCooldown; return; }
                npc = all[Random.Range(0, all.Length)];
            }
            // A forced kind overrides the neighbour's own random pick.
            var k = forced ?? npc.RandomGig();
            npcNetId = npc.netId;
            kind = (byte)k;
            seed = Random.Range(1, int.MaxValue);
            state = Offered;
            expiresAt = NetworkTime.time + OfferLifetime;
            Debug.Log($"[Gig] {name} offered {k} by {npc.DisplayName}");
            // The true flag makes the client add the porch hint.
            TargetText(connectionToClient, npc.DisplayName, npc.OfferText(k), true);
        }

        // ---------------------------------------------------------------- commands

        [Command]
        public void CmdAccept(uint npc)
        {
            // Only takes effect while an offer is open, the id matches it and the player is within
            // 5 units of the neighbour.
            if (state != Offered || npc != npcNetId) return;
            var n = ServerNpc();
            if (n == null || !ServerReach.Near(connectionToClient, n.transform.position, 5f)) return;
            state = Active;
            startedAt = Time.timeAsDouble;
            Debug.Log($"[Gig] {name} started {(GigKind)kind} for {n.DisplayName}");
        }

        [Command]
        public void CmdFinish()
        {
            if (state != Active) return;
            var n = ServerNpc();
            if (n == null || !ServerReach.Near(connectionToClient, n.transform.position, 5f)) return;
            // A finish under 12 seconds after acceptance gets a doubtful reply, and the job stays
            // Active.
            if (Time.timeAsDouble - startedAt < MinGigSeconds)
            {
                TargetText(connectionToClient, n.DisplayName, "Goodness, that was quick... are you sure, dear?", false);
                return;
            }

            // reward: mostly a bit of cash in hand, otherwise some weed -
            // now and then the neighbour's own rare home-grown strain.
            string reward;
            // 55% chance of cash; the int Range gives 5 to 11, so the payout is $25 to $55 in
            // steps of 5.
            if (Random.value < 0.55f)
            {
                int cash = Random.Range(5, 12) * 5;
                var econ = GetComponent<PlayerEconomy>();
                if (econ != null) econ.ServerAddMoney(cash);
                reward = $"+${cash}";
            }
            else
            {
                // The other 45% pays weed; 35% of that is the neighbour's rare strain, about 16%
                // of all finishes.
                var rare = Random.value < 0.35f;
                // The common strain is chosen from lifetime earnings, or from 0 when there is no
                // PlayerEconomy.
                var strain = rare ? n.RareStrain : StrainDatabase.RandomStrainId(GetComponent<PlayerEconomy>() != null ? GetComponent<PlayerEconomy>().LifetimeEarned : 0);
                // Rare always pays 2 g; otherwise the int Range gives 2, 3 or 4 g.
                float grams = rare ? 2f : Random.Range(2, 5);
                var inv = GetComponent<PlayerInventory>();
                if (inv != null) inv.ServerAddWeed(strain, grams);
                reward = rare ? $"{grams:0}g of {strain} - rare, home-grown!" : $"{grams:0}g of {strain}";
            }
            var st = GetComponent<PlayerStats>();
            // The job is counted even when the reward components are missing.
            if (st != null) st.ServerAdd(StatKey.NeighbourGigs);

            Debug.Log($"[Gig] {name} finished {(GigKind)kind} for {n.DisplayName}: {reward}");
            TargetThanks(connectionToClient, n.DisplayName, n.ThanksText((GigKind)kind), reward);
            // Clear comes last, because the log and thanks above still read kind and the
            // neighbour.
            Clear();
        }

        /// <summary>
        /// Doorstep "any work today?" - asks for a new gig. Turned down while one is
        /// already running or while the last ask is still cooling down.
        /// </summary>
        public void RequestGig() => CmdAsk();

        [Command]
        void CmdAsk()
        {
            // Refuses while a job is Offered or Active.
            if (state != None)
            {
                var n = ServerNpc();
                TargetText(connectionToClient, "Phone",
                    n != null ? $"You're already helping {n.DisplayName}." : "You're already helping someone.", false);
                return;
            }
            if (Time.time < askReadyAt)
            {
                // Minutes are rounded up; for example, 61 seconds left shows as 2 min.
                int m = Mathf.CeilToInt((askReadyAt - Time.time) / 60f);
                TargetText(connectionToClient, "Phone", $"Nobody needs a hand right now - ask again in {m} min.", false);
                return;
            }
            ServerOffer();
        }

        [Command]
        public void CmdGiveUp()
        {
            // Works from either Offered or Active, and starts the same cooldowns as any other end.
            if (state == None) return;
            Clear();
        }

        // ---------------------------------------------------------------- client receivers

        [TargetRpc]
        void TargetText(NetworkConnectionToClient target, string who, string text, bool offer)
        {
            // Shared by every server message; the offer flag adds a second notice telling the
            // player where to go.
            Audio.GameAudio.Play("phone", 0.6f);
            Player.HudNotice.Show($"{who}: {text}");
            if (offer)
                Player.HudNotice.Show($"Go and see {who} - look for the \"!\" on their porch.");
        }

        [TargetRpc]
        void TargetThanks(NetworkConnectionToClient target, string who, string text, string reward)
        {
            Audio.GameAudio.Play("cash", 0.7f);
            Player.HudNotice.Show($"{who}: {text}  ({reward})");
            // Removes the run outright on a paid finish, whether or not it is still Finishing.
            if (run != null) Destroy(run.gameObject);
            run = null;
        }

        // ---------------------------------------------------------------- client run

        /// <summary>Called when the player accepts the offered gig.</summary>
        public void BeginLocal(NeighbourNpc npc)
        {
            // Only the local player may accept, and only the matching open offer.
            if (!isLocalPlayer || state != Offered || npc == null || npc.netId != npcNetId) return;
            CmdAccept(npc.netId);
            if (run != null) Destroy(run.gameObject);
            // The run is built straight away, before the server's Active state has synced back.
            run = GigRun.Create(npc, (GigKind)kind, seed, this);
        }

        void LateUpdate()
        {
            if (!isLocalPlayer) return;
            // run has been ended server-side (walked away / finished)
            if (state == None && run != null && !run.Finishing) { Destroy(run.gameObject); run = null; }
            // gig is active but there is no local run yet - attach once the NPC has synced in
            if (state == Active && run == null)
            {
                var n = Npc;
                // Retried every frame until the neighbour exists in the client's spawned table.
                if (n != null) run = GigRun.Create(n, (GigKind)kind, seed, this);
            }
        }
    }

    /// <summary>
    /// Helper for synced string lists, kept beside the gig code.
    /// </summary>
    static class JointListExtensions
    {
        public static int FindLastIndex(this SyncList<string> list, string value)
        {
            // Walks backwards so the last match is found first, and returns -1 when the value is
            // absent.
            for (int i = list.Count - 1; i >= 0; i--) if (list[i] == value) return i;
            return -1;
        }
    }
}
