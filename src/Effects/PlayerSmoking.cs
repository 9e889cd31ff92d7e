using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Audio;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Player;

namespace WeedGame.Effects
{
    /// <summary>
    /// Holding and sharing a single joint.  [H] lights one up or pulls on it while you hold it;
    /// [G] passes it to whoever you're looking at instead.  The joint burns down on its own and
    /// everyone watching can see it.  Only the holder pulls, so the high goes to the right person.
    /// </summary>
    public class PlayerSmoking : NetworkBehaviour
    {
        public const float MaxDraw = 4f;
        public const float LightTime = 1.15f;
        const float RoachAt = 0.07f;
        const float BurnPerSecond = 0.0028f;
        const float PassRange = 4.6f;

        public static PlayerSmoking Local { get; private set; }

        /// <summary>The strain held between the fingers - a variant id (parent base + craft flavour),
        /// or "" for nothing in hand.</summary>
        [SyncVar(hook = nameof(OnHeldChanged))] string heldStrain = string.Empty;
        /// <summary>The paper colour the held joint was rolled in - shown on the model.</summary>
        [SyncVar(hook = nameof(OnPaperChanged))] Color heldPaper = new Color(0.96f, 0.94f, 0.86f);
        [SyncVar(hook = nameof(OnLeftChanged))] float heldLeft;
        [SyncVar(hook = nameof(OnDrawingChanged))] bool drawing;
        [SyncVar(hook = nameof(OnCanoeChanged))] bool canoe;

        public string HeldStrain => heldStrain;
        public float HeldLeft => heldLeft;
        public Color HeldPaper => heldPaper;
        public bool Canoeing => canoe && Holding;

        public bool Holding => !string.IsNullOrEmpty(heldStrain);

        /// <summary>How fast the held joint burns for the way it was rolled; a canoe burns faster.</summary>
        float CraftBurn
        {
            get
            {
                JointCraft.Parse(heldStrain, out RollStyle style, out RollGrade grade);
                // Canoe burn is 1.35× the roll's own factor. It applies to both the idle burn and
                // each hit.
                return JointCraft.BurnFactor(style, grade) * (canoe ? 1.35f : 1f);
            }
        }

        /// <summary>
        /// The owner reads its own flag, so input responds at once without waiting for the SyncVar
        /// round trip.
        /// </summary>
        public bool Drawing => isLocalPlayer ? localDrawing : drawing;

        /// <summary>How long the local hit has been held so far (for charging the attack swing).</summary>
        public float DrawSeconds => localDrawing ? Time.time - localDrawStart : 0f;

        /// <summary>Hits taken off the current joint - personal (never synced), for the HUD.</summary>
        public int PullsTaken { get; private set; }

        public Color BongColor => inventory != null ? inventory.EquippedPiece.color : new Color(0.45f, 0.85f, 0.9f);

        PlayerInventory inventory;
        PlayerAvatar avatar;
        PlayerHighEffect high;
        Camera cam;

        bool localDrawing;
        float localDrawStart;
        /// <summary>Set while the flame is still going - the hit begins the moment the flame is done.</summary>
        bool drawAfterLight;
        float lightingUntil = -1f;
        float nextBongAt;

        double lastDrawEnd = -100;       // (server) keeps a short gap between hits
        double lastLight = -100;         // (server) cooldown stops mash-creating joints
        float nextCrackle;               // (local) when the next crackle of a held hit is due

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Local = this;
            cam = GetComponentInChildren<Camera>(true);
        }

        /// <summary>Every client builds the held joint when the player appears,
        /// not only the holder's own screen.</summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            avatar?.RefreshHeldJoint();
        }

        void OnDestroy()
        {
            // Clears the static only if it still points here.
            if (Local == this) Local = null;
        }

        void OnHeldChanged(string oldValue, string newValue)
        {
            // A cleared hand (burned down, passed, put out) stops the local hit on the owner's
            // screen.
            if (isLocalPlayer && string.IsNullOrEmpty(newValue)) localDrawing = false;
            // A fresh joint resets the count of pulls taken off it.
            if (!string.IsNullOrEmpty(newValue) && newValue != oldValue) PullsTaken = 0;
            avatar?.RefreshHeldJoint();
        }

        void OnPaperChanged(Color oldValue, Color newValue) => avatar?.RefreshHeldJoint();
        void OnLeftChanged(float oldValue, float newValue) => avatar?.RefreshHeldJoint();
        void OnCanoeChanged(bool oldValue, bool newValue) => avatar?.RefreshHeldJoint();

        void OnDrawingChanged(bool oldValue, bool newValue)
        {
            // The local player already drove the rig in BeginDraw/EndDraw with the real power.
            // Remote views only get a fixed 1f exhale.
            if (isLocalPlayer || avatar == null || avatar.Rig == null) return;
            if (newValue) avatar.Rig.BeginDraw(); else avatar.Rig.EndDraw(1f);
        }

        // How much of the joint a hit of the given length burns.
        static float BurnFor(float seconds)
        {
            // Burn per hit, capped at 4 s. For example, 1 s takes 0.093 and 4 s takes 0.267 of a
            // full joint, before CraftBurn.
            return 0.035f + 0.058f * Mathf.Clamp(seconds, 0f, 4f);
        }

        /// <summary>Power from how long the hit was held, so the server only has to know its
        /// duration for everyone to know how strong a hit was.</summary>
        public static float PowerFor(float seconds) =>
            0.15f + 1.65f * (1f - Mathf.Exp(-Mathf.Max(0f, seconds) / 1.6f));

        void Awake()
        {
            inventory = GetComponent<PlayerInventory>();
            avatar = GetComponent<PlayerAvatar>();
            high = GetComponent<PlayerHighEffect>();
        }

        void Update()
        {
            if (isServer) ServerTick();
            if (isLocalPlayer) HandleInput();
        }

        float burnAccum;

        [Server]
        void ServerTick()
        {
            if (!Holding) return;

            // Forget a stuck hold.
            if (drawing && NetworkTime.time - serverDrawStart > 4.8) ServerEndDraw();

            // Better lighters waste less; the way it was rolled changes the burn too.
            float waste = inventory != null ? Mathf.Max(0.5f, inventory.EquippedLighter.value) : 1f;
            // At factor 1 a full joint idles down to the roach in about (1 − 0.07) / 0.0028 ≈ 332
            // s.
            burnAccum += (BurnPerSecond / waste) * CraftBurn * Time.deltaTime;
            // At the base rate this syncs about every 3.6 s rather than every frame.
            if (burnAccum < 0.01f) return;               // don't sync every frame for nothing

            SetLeft(heldLeft - burnAccum);
            burnAccum = 0f;
        }

        /// <summary>Called as the joint burns and when a puff draws it down; at roach size
        /// the joint is gone.</summary>
        [Server]
        void SetLeft(float value)
        {
            if (value <= RoachAt)
            {
                // Clearing the strain empties the hand; Holding reads only heldStrain.
                heldStrain = string.Empty;
                heldLeft = 0f;
                drawing = false;
                canoe = false;                           // stale on the next joint otherwise
                TargetMessage("Your joint burned down to a roach.");
                return;
            }
            heldLeft = value;
        }

        [TargetRpc] void TargetMessage(string message) => HudNotice.Show(message);

        void HandleInput()
        {
            var kb = Keyboard.current;
            // Without a keyboard, or with UI open, a running hit is ended so it isn't left held.
            if (kb == null || UiFocus.IsOpen)
            {
                if (localDrawing) EndDraw();
                return;
            }

            bool hDown = kb.hKey.isPressed;

            if (kb.hKey.wasPressedThisFrame)
            {
                // Both branches wait for the flame, so a second H tap during lighting neither
                // relights nor starts a hit early.
                if (!Holding && Time.time >= lightingUntil) TryLightUp();
                else if (Holding && !localDrawing && Time.time >= lightingUntil) BeginDraw();
            }

            // The flame stays on screen for a moment; the hit goes to whoever's still holding H.
            if (drawAfterLight && Time.time >= lightingUntil)
            {
                drawAfterLight = false;
                // The hit begins only if H is still held when the flame ends. A released key means
                // no hit.
                if (hDown && Holding && !localDrawing) BeginDraw();
            }

            if (localDrawing)
            {
                // The hit ends on release, when the joint is gone, or at MaxDraw.
                if (!hDown || !Holding || Time.time - localDrawStart >= MaxDraw) EndDraw();
                else if (Time.time >= nextCrackle)
                {
                    nextCrackle = Time.time + 0.55f;
                    GameAudio.Play("crackle", 0.55f, Random.Range(0.9f, 1.15f));
                }
            }

            if (kb.bKey.wasPressedThisFrame) TryBong();
            if (kb.rKey.wasPressedThisFrame) CmdOwnTray();
        }

        /// <summary>Your own rolling tray: the prefab [R] sets down, and (server) the one that is out.</summary>
        [SerializeField] GameObject trayPrefab;
        GameObject ownTray;

        /// <summary>[R]: one tray per player, set down in front of you; [R] again puts it away.</summary>
        [Command]
        void CmdOwnTray()
        {
            if (ownTray != null) { NetworkServer.Destroy(ownTray); ownTray = null; return; }
            if (trayPrefab == null) return;
            ownTray = Instantiate(trayPrefab, transform.position + transform.forward * 1.2f, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            NetworkServer.Spawn(ownTray, connectionToClient);
        }

        /// <summary>
        /// Kind 1 is the kind CmdBong broadcasts and TargetBong starts.
        /// </summary>
        bool BusyWithBong => avatar != null && avatar.Rig != null
                             && avatar.Rig.IsSmoking && avatar.Rig.SmokeKind == 1;

        /// <summary>[H] with nothing in hand - lights the newest joint in the pack.
        /// The hit begins once the flame is done.</summary>
        void TryLightUp()
        {
            if (BusyWithBong) return;    // the bong is using the same mouth

            if (inventory == null || inventory.JointCount == 0)
            {
                HudNotice.Show("No joints - roll one at a rolling tray first ([R] sets your own tray down).");
                return;
            }
            string strain = inventory.PeekLastJointStrain() ?? string.Empty;
            // The lighting window starts locally before the server answers. If the server refuses,
            // the flame still plays and no joint appears.
            lightingUntil = Time.time + LightTime;
            drawAfterLight = true;
            avatar?.BeginLightingLocal(inventory.PeekJoint(strain), inventory.EquippedPapers.color);
            CmdLightUp(strain);
        }

        /// <summary>[H] with something already held - take another hit off it, or light up if you
        /// tapped before the prop had appeared.  Holding [H] is the right way to draw.</summary>
        void TryPuff()
        {
            if (!Holding) { TryLightUp(); return; }
            if (!localDrawing) BeginDraw();
        }

        void BeginDraw()
        {
            if (BusyWithBong) return;
            localDrawing = true;
            localDrawStart = Time.time;
            nextCrackle = Time.time + 0.35f;     // a short pause before the first crackle
            avatar?.Rig?.BeginDraw();
            CmdBeginDraw();
        }

        void EndDraw()
        {
            if (!localDrawing) return;
            float held = Time.time - localDrawStart;
            localDrawing = false;
            avatar?.Rig?.EndDraw(PowerFor(held));
            CmdEndDraw();
        }

        // ----------------------------------------------------------------- the bong
        void TryBong()
        {
            // The cooldown is also stamped locally before the server answers.
            if (BusyWithBong || localDrawing || Time.time < nextBongAt) return;
            if (inventory == null || !inventory.HasBong)
            {
                HudNotice.Show("You do not have a bong yet - the Smoke Shack sells them.");
                return;
            }
            if (inventory.PeekRollStrain(BongGrams) == null)
            {
                HudNotice.Show("Not enough weed to pack a bowl (need 0.35 g).");
                return;
            }
            nextBongAt = Time.time + BongCooldown;
            CmdBong();
        }

        /// <summary>Put the held joint out.</summary>
        public void RequestPutOut()
        {
            if (!Holding) return;
            localDrawing = false;
            CmdPutOut();
        }

        // ----------------------------------------------------------------- passing it on
        /// <summary>True if the joint passed to whoever you were looking at.</summary>
        public bool TryPassOnG()
        {
            PlayerSmoking target = PassTarget();
            if (target == null) return false;

            // Finish any hit first.
            if (localDrawing) EndDraw();
            CmdPass(target.netIdentity);
            return true;
        }

        public PlayerSmoking PassTarget()
        {
            if (!Holding || cam == null) return null;
            if (Physics.Raycast(cam.transform.position, cam.transform.forward,
                out RaycastHit hit, PassRange, ~0, QueryTriggerInteraction.Ignore))
            {
                PlayerSmoking other = hit.collider.GetComponentInParent<PlayerSmoking>();
                if (other != null && other != this) return other;
            }
            return null;
        }

        /// <summary>Another player close by who is not already holding a joint of their own.</summary>
        public PlayerAvatar NearbyFriend()
        {
            foreach (PlayerAvatar a in PlayerAvatar.All)
            {
                if (a == null || a == avatar) continue;
                PlayerSmoking s = a.GetComponent<PlayerSmoking>();
                if (s != null && s.Holding) continue;                       // they've got one
                // Within 4.6 × √1.6 ≈ 5.8 m. This returns the first match in PlayerAvatar.All, not
                // the nearest.
                if ((a.transform.position - transform.position).sqrMagnitude
                    >= PassRange * PassRange * 1.6f) continue;
                return a;
            }
            return null;
        }

        // =====================================================================
        //  Server logic
        // =====================================================================
        [Command(requiresAuthority = true)]
        void CmdLightUp(string preferred)
        {
            if (Holding || inventory == null || inventory.JointCount == 0) return;
            if (NetworkTime.time - lastLight < 0.8) return;        // one every 0.8 s
            // Stamped before the inventory checks, so a failed attempt still starts the 0.8 s
            // cooldown.
            lastLight = NetworkTime.time;

            // Prefer the strain the client asked for.
            string strain = inventory.PeekJoint(preferred);
            if (strain == null) return;
            if (!inventory.ServerConsumeJoint(strain)) return;

            heldPaper = inventory.EquippedPapers.color;
            heldLeft = JointId.Left(strain);        // how much of that joint is left
            // Set last for the same reason as in CmdPass. The length comes from the full id
            // through JointId.Left, while heldStrain keeps JointId.Base of it.
            heldStrain = JointId.Base(strain);
            burnAccum = 0f;
            drawing = false;
            // Some joints come out as canoes, more often the worse they were rolled.
            canoe = Random.value < JointCraft.CanoeChance(JointCraft.GradeOf(strain));
            avatar?.ServerBroadcastLightUp(strain, heldPaper);

            if (canoe)
            {
                GetComponent<PlayerStats>()?.ServerAdd(StatKey.CanoesSmoked, 1);
                TargetMessage("Lit the " + JointId.Label(strain) + " joint... and it's canoeing! "
                              + "It burns down one side. Smoke it quick.");
            }
            else
            {
                TargetMessage("Lit the " + JointId.Label(strain) + " joint.  "
                              + "Hold [H] to pull,  [G] to pass.");
            }
        }

        double serverDrawStart;

        [Command(requiresAuthority = true)]
        void CmdBeginDraw()
        {
            if (!Holding || drawing) return;
            // Enforces at least 0.5 s between the end of one hit and the start of the next.
            if (NetworkTime.time - lastDrawEnd < 0.5) return;      // a short gap between hits
            drawing = true;
            // Server time is used to judge the hit's length in ServerEndDraw.
            serverDrawStart = NetworkTime.time;
        }

        [Command(requiresAuthority = true)]
        void CmdEndDraw() => ServerEndDraw();

        [Server]
        void ServerEndDraw()
        {
            if (!drawing) return;
            drawing = false;
            lastDrawEnd = NetworkTime.time;

            // The client's claimed length is never used. The server times the hit itself and
            // clamps it to 0.15–4 s, so a hit can't be stretched past MaxDraw or shrunk to zero.
            float held = Mathf.Clamp((float)(NetworkTime.time - serverDrawStart), 0.15f, MaxDraw);
            string strain = heldStrain;                     // captured before SetLeft() can clear it
            JointCraft.Parse(strain, out RollStyle style, out RollGrade grade);
            float power = PowerFor(held) * JointCraft.HitFactor(style, grade);

            // Strong strains and long hits are more likely to make you cough.
            float burst = Mathf.Clamp01(
                StrainDatabase.Get(strain).fovBoost / 130f * power
                + Mathf.Max(0f, held - 2.4f) * 0.45f);
            bool cough = Random.value < burst;
            // Compares against the same RoachAt threshold SetLeft uses, so "finished" matches
            // whether SetLeft clears the joint.
            float left = heldLeft - BurnFor(held) * CraftBurn;
            bool finished = left <= RoachAt;
            SetLeft(left);

            var stats = GetComponent<PlayerStats>();
            if (stats != null)
            {
                stats.ServerAdd(StatKey.Puffs, 1);
                stats.ServerStrainTried(strain);
            }
            GetComponent<PlayerStoned>()?.ServerPuff(strain, power, 0.4f);  // the server's own score
            avatar?.ServerBroadcastExhale(power);                          // the smoke others see

            TargetPulled(strain, power, cough, finished);
        }

        [TargetRpc]
        void TargetPulled(string strain, float power, bool cough, bool finished)
        {
            // Counted only on the owner's client, from server-confirmed hits.
            PullsTaken++;
            high?.BeginPuff(strain, cough, 0.4f);
            avatar?.Rig?.SetExhalePower(power);
            if (finished) HudNotice.Show("That was the last of it.");
        }

        [Command(requiresAuthority = true)]
        void CmdPutOut()
        {
            ServerPutOut(true);
        }

        [Server]
        public void ServerPutOut(bool tell)
        {
            if (!Holding) return;
            string strain = heldStrain;
            float left = heldLeft;
            heldStrain = string.Empty;
            heldLeft = 0f;
            drawing = false;
            canoe = false;                           // the canoe goes with it

            // Keep it - but only what's left, in the paper it came in.
            if (left > 0.12f && inventory != null)
            {
                // The remaining length is written back into the id, so relighting through
                // JointId.Left continues from here.
                inventory.ServerAddJoint(JointId.WithLeft(strain, left));
                if (tell) TargetMessage("You put the " + JointId.Label(strain)
                                        + " joint out and saved the rest for later.");
            }
            else if (tell) TargetMessage("You stubbed out the roach.");
        }

        /// <summary>A bowl off her own bong.  Server checks she has the bong and the weed.</summary>
        [Command(requiresAuthority = true)]
        void CmdBong()
        {
            if (inventory == null || !inventory.HasBong) return;
            string strain = inventory.PeekRollStrain(BongGrams);
            // Weed is taken before any joint is put out. When the bowl can't be packed, the held
            // joint is left alone.
            if (strain == null || !inventory.ServerConsumeWeed(strain, BongGrams))
            {
                TargetMessage("Not enough weed to pack a bowl.");
                return;
            }

            // Any joint in hand is put out first.
            ServerPutOut(true);

            Color glow = inventory.EquippedPiece.color;

            var stats = GetComponent<PlayerStats>();
            if (stats != null)
            {
                stats.ServerAdd(StatKey.BongHits, 1);
                stats.ServerStrainTried(strain);
            }
            GetComponent<PlayerStoned>()?.ServerPuff(strain, inventory.EquippedPiece.value, 2.6f);
            avatar?.ServerBroadcastSmoke(1, glow);
            TargetBong(strain, inventory.EquippedPiece.value);
        }

        [TargetRpc]
        void TargetBong(string strain, float power)
        {
            avatar?.BeginSmokeLocal(1, BongColor);
            high?.BeginPuff(strain, power, 0.4f);
        }

        const float BongCooldown = 6f;
        const float BongGrams = 0.35f;      // one bowl

        // ----------------------------------------------------------------- hand-to-hand
        [Command(requiresAuthority = true)]
        void CmdPass(NetworkIdentity target)
        {
            if (!Holding || target == null || target == netIdentity) return;
            // Allows 4.6 × √1.3 ≈ 5.2 m against the 4.6 m ray, leaving room for movement between
            // aiming and arrival.
            if ((target.transform.position - transform.position).sqrMagnitude
                > PassRange * PassRange * 1.3f) return;

            PlayerSmoking them = target.GetComponent<PlayerSmoking>();
            if (them == null) return;
            if (them.Holding) { TargetMessage("They already have a joint going."); return; }

            // Hand it over exactly as it is - paper colour and how much of the joint is left.
            string strain = heldStrain;
            float left = heldLeft;
            Color paper = heldPaper;
            bool passingCanoe = canoe;
            heldStrain = string.Empty;
            heldLeft = 0f;
            drawing = false;
            canoe = false;

            them.heldPaper = paper;
            them.heldLeft = left;
            them.canoe = passingCanoe;
            // The strain goes in after paper, length and canoe, so its hook rebuilds the prop with
            // the new values already set.
            them.heldStrain = strain;
            them.burnAccum = 0f;
            them.drawing = false;
            avatar?.ServerBroadcastPass(target);

            GetComponent<PlayerStats>()?.ServerAdd(StatKey.GiftsGiven, 1);

            string ourName = avatar != null ? avatar.PlayerName : "Someone";
            string theirName = them.avatar != null ? them.avatar.PlayerName : "them";
            TargetPassed("You passed the joint to " + theirName + ".");
            // Skips the message when the receiver has no client connection.
            if (them.connectionToClient != null)
                them.TargetReceived(ourName + " passed you the " + JointId.Label(strain)
                                    + " joint.  Hold [H] to pull,  [G] to pass it on.");
        }

        [TargetRpc]
        void TargetPassed(string message)
        {
            GameAudio.Play("pickup", 0.6f, 1f);
            HudNotice.Show(message);
        }

        [TargetRpc]
        void TargetReceived(string message)
        {
            GameAudio.Play("chime", 0.7f, 1f);
            HudNotice.Show(message);
        }

        /// <summary>Admin: put a fresh joint straight in hand.</summary>
        [Server]
        public void ServerAdminLight(string strain)
        {
            heldPaper = inventory != null ? inventory.EquippedPapers.color : heldPaper;
            // 1f is a full joint. Admin joints are never canoes.
            heldLeft = 1f;
            heldStrain = JointId.Base(strain);
            burnAccum = 0f;
            drawing = false;
            canoe = false;
        }
    }
}
