using Mirror;
using System.Linq;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Avatar;
using WeedGame.Interaction;
using WeedGame.Player;

namespace WeedGame.Economy
{
    /// <summary>
    /// The player's stash: weed stacks (one per strain, in grams), and finished joints (a list of
    /// strain ids, in the order rolled). Owned by the player object, synced with Mirror.
    /// </summary>
    public class PlayerInventory : NetworkBehaviour
    {
        /// <summary>
        /// One entry per strain. ServerAddWeed merges new grams into the strain's existing stack
        /// and only appends a strain it hasn't seen, so the order is the order strains were first
        /// acquired. PeekRollStrain depends on that order. Stacks taken down to zero stay in the
        /// list at 0 g.
        /// </summary>
        public readonly SyncList<WeedStack> stacks = new SyncList<WeedStack>();
        /// <summary>
        /// Finished joints in the order rolled. Each entry is one strain ("og") or a blend ("og+skunk").
        /// Kept as plain strings.
        /// </summary>
        public readonly SyncList<string> joints = new SyncList<string>();
        /// <summary>Gear owned, as gear ids the player has bought. <see cref="GearDatabase"/> defaults are always owned and not listed.</summary>
        public readonly SyncList<string> gear = new SyncList<string>();
        /// <summary>Wardrobe owned - outfits, hats and glasses the player has bought. Free ones are not listed.</summary>
        public readonly SyncList<string> cosmetics = new SyncList<string>();
        /// <summary>Seeds the player is holding, each carrying its strain id.</summary>
        public readonly SyncList<string> seeds = new SyncList<string>();

        /// <summary>Fires whenever any synced field changes, so the HUD can refresh.</summary>
        public event System.Action InventoryChanged;

        /// <summary>
        /// Counts every joint entry, whatever its strain or blend.
        /// </summary>
        public int JointCount => joints.Count;

        // Hooks, so a change refreshes the HUD.
        [SyncVar(hook = nameof(OnEquipChanged))] private string equippedGrinder = "grinder_tin";
        /// <summary>
        /// These starting ids are written again in the reset branch of ServerAdminGear. Change both
        /// places together, or a reset and a new player will start with different kit.
        /// </summary>
        [SyncVar(hook = nameof(OnEquipChanged))] private string equippedPapers = "papers_classic";
        [SyncVar(hook = nameof(OnEquipChanged))] private string equippedMat = "mat_none";
        [SyncVar(hook = nameof(OnEquipChanged))] private string equippedPiece = "piece_none";
        [SyncVar(hook = nameof(OnEquipChanged))] private string equippedTray = "tray_none";
        [SyncVar(hook = nameof(OnEquipChanged))] private string equippedLighter = "lighter_bic";
        /// <summary>The <see cref="GearItem.id"/> of the grinder in use.</summary>
        public string EquippedGrinderId => equippedGrinder;
        /// <summary>The <see cref="GearItem.id"/> of the papers in use.</summary>
        public string EquippedPapersId => equippedPapers;
        /// <summary>The <see cref="GearItem.id"/> of the mat in use.</summary>
        public string EquippedMatId => equippedMat;
        /// <summary>The <see cref="GearItem.id"/> of the piece in use - <c>"piece_none"</c> for none.</summary>
        public string EquippedPieceId => equippedPiece;
        /// <summary>The <see cref="GearItem.id"/> of the rolling tray in use - <c>"tray_none"</c> for a flat rolling mat.</summary>
        public string EquippedTrayId => equippedTray;
        /// <summary>The <see cref="GearItem.id"/> of the lighter in the pocket.</summary>
        public string EquippedLighterId => equippedLighter;
        /// <summary>The rolling tray in use.</summary>
        public GearItem EquippedTray => GearDatabase.Get(equippedTray);
        /// <summary>The lighter in the pocket.</summary>
        public GearItem EquippedLighter => GearDatabase.Get(equippedLighter);

        // What the player is wearing.
        [SyncVar(hook = nameof(OnEquipChanged))] private string wornOutfit = "outfit_default";
        /// <summary>
        /// The reset branch of ServerAdminGear repeats these starting ids. Keep the two places the
        /// same.
        /// </summary>
        [SyncVar(hook = nameof(OnEquipChanged))] private string wornHair = "hair_default";
        [SyncVar(hook = nameof(OnEquipChanged))] private string wornHat = "hat_default";
        [SyncVar(hook = nameof(OnEquipChanged))] private string wornGlasses = "glasses_default";
        [SyncVar(hook = nameof(OnEquipChanged))] private string wornNeck = "neck_default";

        public string WornOutfit => wornOutfit;
        public string WornHair => wornHair;
        public string WornHat => wornHat;
        public string WornGlasses => wornGlasses;
        public string WornNeck => wornNeck;

        /// <summary>Everything worn, as one string - display only, so a change repaints every client.</summary>
        public string LookSignature => wornOutfit + "|" + wornHair + "|" + wornHat + "|" + wornGlasses + "|" + wornNeck;

        /// <summary>The id worn in <paramref name="slot"/>.</summary>
        public string WornIn(CosmeticSlot slot)
        {
            switch (slot)
            {
                case CosmeticSlot.Hair: return wornHair;
                case CosmeticSlot.Hat: return wornHat;
                case CosmeticSlot.Glasses: return wornGlasses;
                case CosmeticSlot.Neck: return wornNeck;
                // Outfit and any slot not listed land here. Wear uses the same mapping, so what is
                // worn and what is read back stay in step.
                default: return wornOutfit;
            }
        }

        /// <summary>The smoking kit, as the player carries it.</summary>
        public GearItem EquippedPiece => GearDatabase.Get(equippedPiece);
        /// <summary>
        /// Any piece other than "piece_none" counts, not only bongs.
        /// </summary>
        public bool HasBong => equippedPiece != "piece_none";
        public GearItem EquippedGrinder => GearDatabase.Get(equippedGrinder);
        public GearItem EquippedPapers => GearDatabase.Get(equippedPapers);
        public GearItem EquippedMat => GearDatabase.Get(equippedMat);

        /// <summary>
        /// Grams of weed in each joint: the papers' <see cref="GearItem.value"/>, less the share the
        /// rolling tray's <see cref="GearItem.value"/> saves.
        /// </summary>
        public float GramsPerJoint => EquippedPapers.value * (1f - EquippedTray.value);

        /// <summary>Adds a tally to the server's own good-times ledger (a no-op on a bare scene host).</summary>
        [Server]
        private void Stat(StatKey key, int amount = 1)
        {
            PlayerStats stats = GetComponent<PlayerStats>();
            if (stats != null) stats.ServerAdd(key, amount);
        }

        /// <summary>
        /// Subscribing and unsubscribing in matched pairs keeps a disabled component from raising
        /// InventoryChanged.
        /// </summary>
        private void OnEnable()
        {
            stacks.OnChange += HandleStacksChange;
            joints.OnChange += HandleJointsChange;
            gear.OnChange += HandleGearChange;
            cosmetics.OnChange += HandleCosmeticsChange;
            // Seeds reuse the cosmetics handler. Every handler only raises InventoryChanged, so
            // which one is attached makes no difference.
            seeds.OnChange += HandleCosmeticsChange;
        }

        private void OnDisable()
        {
            stacks.OnChange -= HandleStacksChange;
            joints.OnChange -= HandleJointsChange;
            gear.OnChange -= HandleGearChange;
            cosmetics.OnChange -= HandleCosmeticsChange;
            seeds.OnChange -= HandleCosmeticsChange;
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            // The server resolves the save key through SaveKeys.Claim for this connection rather
            // than keying the save on this string directly.
            CmdIdentify(SystemInfo.deviceUniqueIdentifier);
        }

        [Command]
        private void CmdIdentify(string clientDeviceId)
        {
            // Set before anything here can call Persist, because Persist saves under this key.
            deviceId = SaveKeys.Claim(connectionToClient, clientDeviceId);
            InventorySaveSystem.InventoryData data = InventorySaveSystem.Load(deviceId);
            // Each list is cleared before it is refilled, so a second identify replaces the
            // inventory rather than appending a copy.
            stacks.Clear();
            foreach (WeedStack stack in data.stacks) stacks.Add(stack);
            joints.Clear();
            // Saved joints whose ids don't pass JointId.Valid are dropped on load.
            foreach (string joint in data.joints) if (JointId.Valid(joint)) joints.Add(joint);
            gear.Clear();
            // Default gear is always owned and is skipped, as are unknown ids and duplicates. This
            // keeps the list to bought items, each listed once.
            foreach (string id in data.gear) if (GearDatabase.Exists(id) && !GearDatabase.IsDefault(id) && !gear.Contains(id)) gear.Add(id);
            seeds.Clear();
            // Seeds for strains that no longer exist are dropped. Duplicates are kept, because
            // each entry is one seed.
            foreach (string seed in data.seeds) if (StrainDatabase.Exists(seed)) seeds.Add(seed);
            cosmetics.Clear();
            // Same rule as gear: only known, paid-for items, each listed once.
            foreach (string wore in data.cosmetics) if (CosmeticDatabase.Exists(wore) && !CosmeticDatabase.IsFree(wore) && !cosmetics.Contains(wore)) cosmetics.Add(wore);
            equippedGrinder = data.equippedGrinder;
            equippedPapers = data.equippedPapers;
            equippedMat = data.equippedMat;
            equippedPiece = data.equippedPiece;
            equippedTray = data.equippedTray;
            equippedLighter = data.equippedLighter;
            wornOutfit = data.wornOutfit;
            wornHair = data.wornHair;
            wornHat = data.wornHat;
            wornGlasses = data.wornGlasses;
            wornNeck = data.wornNeck;
        }

        [Server]
        public void ServerAddWeed(string strainId, float grams)
        {
            // Editing a stack is how synced lists work: edit a copy, write it back.
            for (int i = 0; i < stacks.Count; i++)
                if (stacks[i].strainId == strainId) { WeedStack s = stacks[i]; s.grams += grams; stacks[i] = s; Persist(); return; }
            stacks.Add(new WeedStack { strainId = strainId, grams = grams });
            Persist();
        }

        /// <summary>Grams held of a strain (0 if none).</summary>
        public float GramsOf(string strainId)
        {
            for (int i = 0; i < stacks.Count; i++) if (stacks[i].strainId == strainId) return stacks[i].grams;
            return 0f;
        }

        /// <summary>
        /// Whether the kit can roll. A single strain needs <paramref name="gramsPerJoint"/> of it; a
        /// blend ("og+skunk") needs half a joint of each.
        /// </summary>
        public bool CanRoll(string strainA, string strainB, float gramsPerJoint)
        {
            // An empty strainB, or a strainB equal to strainA, is a single-strain roll.
            // ServerRollJoint decides blend the same way, so the check and the take match. The
            // 0.001 g slack absorbs float rounding.
            if (string.IsNullOrEmpty(strainB) || strainB == strainA)
                return GramsOf(strainA) >= gramsPerJoint - 0.001f;
            // Example: at 0.5 g per joint, a blend needs 0.25 g of each strain, so stacks of
            // 0.2495 g still pass.
            return GramsOf(strainA) >= gramsPerJoint * 0.5f - 0.001f && GramsOf(strainB) >= gramsPerJoint * 0.5f - 0.001f;
        }

        /// <summary>Server: rolls one joint of a strain (or a blend, "og+skunk") from current weed. Returns false if short.</summary>
        [Server]
        public bool ServerRollJoint(string strainA, string strainB, float gramsPerJoint)
            => ServerRollJoint(strainA, strainB, gramsPerJoint, null, RollGrade.Decent, -1);

        /// <summary>
        /// Server: rolls a joint by hand - in a <see cref="RollStyle"/>, at a confirmed
        /// <see cref="RollGrade"/> with a score out of a hundred. A hand roll also counts towards
        /// perfect rolls, party cones, tight pinners and the best roll score.
        /// </summary>
        [Server]
        public bool ServerRollJoint(string strainA, string strainB, float gramsPerJoint, RollStyle? style, RollGrade grade, int score)
        {
            // Both strains must exist before any weed is taken, so a bad id costs nothing.
            if (!StrainDatabase.Exists(strainA)) return false;
            if (!string.IsNullOrEmpty(strainB) && !StrainDatabase.Exists(strainB)) return false;
            if (!CanRoll(strainA, strainB, gramsPerJoint)) return false;
            bool blend = !string.IsNullOrEmpty(strainB) && strainB != strainA;
            // A blend takes half a joint from each stack. TakeWeed never persists on its own, so
            // the single Persist below covers both takes and the new joint.
            TakeWeed(strainA, blend ? gramsPerJoint * 0.5f : gramsPerJoint);
            if (blend) TakeWeed(strainB, gramsPerJoint * 0.5f);
            joints.Add(style.HasValue
                ? JointId.Make(strainA, blend ? strainB : null, style.Value, grade)
                : JointId.Make(strainA, blend ? strainB : null));
            Persist();
            Stat(StatKey.JointsRolled);
            // Only hand rolls pass a style. The quick overload's score of -1 therefore never
            // reaches the best-roll check.
            if (style.HasValue)
            {
                PlayerStats stats = GetComponent<PlayerStats>();
                if (stats != null)
                {
                    if (grade == RollGrade.Perfect)
                        stats.ServerAdd(StatKey.PerfectRolls);
                    if (style.Value == RollStyle.Party)
                        stats.ServerAdd(StatKey.PartyCones);
                    if (style.Value == RollStyle.Pinner && grade >= RollGrade.Tight)
                        stats.ServerAdd(StatKey.TightPinners);
                    // The raw score is compared, but the stored value is clamped to 0..100.
                    if (score > stats.Get(StatKey.BestRoll))
                        stats.ServerSet(StatKey.BestRoll, Mathf.Clamp(score, 0, 100));
                }
            }
            return true;
        }

        /// <summary>Takes grams off a strain's stack, never below zero.</summary>
        [Server]
        private void TakeWeed(string strainId, float grams)
        {
            // An unknown strain is a silent no-op. Callers check CanRoll first.
            for (int i = 0; i < stacks.Count; i++)
                if (stacks[i].strainId == strainId) { WeedStack s = stacks[i]; s.grams = Mathf.Max(0f, s.grams - grams); stacks[i] = s; return; }
        }

        /// <summary>
        /// Server: rolls a joint from the first strain the kit has a whole joint of - the prompt path.
        /// Returns false when no single strain has enough.
        /// </summary>
        [Server]
        public bool ServerRollAnyJoint(float gramsPerJoint)
        {
            // Only whole single-strain joints are rolled here. Two half-joint stacks that satisfy
            // CanRoll(float) still make this return false.
            string strain = PeekRollStrain(gramsPerJoint);
            return strain != null && ServerRollJoint(strain, null, gramsPerJoint);
        }

        /// <summary>Server: adds a finished joint, if its id is valid.</summary>
        [Server]
        public void ServerAddJoint(string jointId)
        {
            if (!JointId.Valid(jointId)) return;
            joints.Add(jointId);
            Persist();
        }

        /// <summary>
        /// Server: lights a joint - takes one out of the stash. Passing <paramref name="jointId"/>
        /// lights that joint (see <see cref="PeekJoint"/>) rather than whatever happens to be last;
        /// without it, the most recently rolled one is lit. That is what lets the backpack light any
        /// one joint in it, not just the newest.
        /// </summary>
        [Server]
        public bool ServerConsumeJoint(string jointId = null)
        {
            // The empty check has to come first, because PeekJoint returns null for an empty
            // stash.
            if (joints.Count == 0) return false;
            // When the list is non-empty, PeekJoint always returns one of its entries, so the
            // lookup always has a match.
            joints.RemoveAt(JointListExtensions.FindLastIndex(joints, PeekJoint(jointId)));
            Persist();
            return true;
        }

        /// <summary>
        /// The joint lighting would take: the one with this exact <paramref name="jointId"/> if the
        /// stash holds it, else the latest one with the same <see cref="JointId.Blend"/>, else the most
        /// recently rolled joint (also the choice when nothing was specified). Null for an empty stash.
        /// </summary>
        public string PeekJoint(string jointId)
        {
            if (joints.Count == 0) return null;
            if (!string.IsNullOrEmpty(jointId))
            {
                // Searching from the end picks the most recently rolled copy.
                for (int i = joints.Count - 1; i >= 0; i--)
                    if (joints[i] == jointId) return joints[i];
                // If there is no exact match, a joint of the same blend in another style or grade
                // is accepted.
                string plain = JointId.Blend(jointId);
                for (int i = joints.Count - 1; i >= 0; i--)
                    if (JointId.Blend(joints[i]) == plain) return joints[i];
            }
            return joints[joints.Count - 1];
        }

        /// <summary>Whether the kit can roll a joint at all - one strain with a whole joint left, or two with half a joint left each.</summary>
        public bool CanRoll(float gramsPerJoint)
        {
            int halves = 0;
            for (int i = 0; i < stacks.Count; i++)
            {
                // Returns at the first stack holding a whole joint. Otherwise it counts stacks
                // holding at least half a joint. Example: at 0.5 g per joint, stacks of 0.3 g and
                // 0.25 g make two halves, which is enough for a blend.
                if (stacks[i].grams >= gramsPerJoint - 0.001f) return true;
                if (stacks[i].grams >= gramsPerJoint * 0.5f - 0.001f) halves++;
            }
            return halves >= 2;
        }

        /// <summary>Which single strain a joint would come from - the leftmost with a whole joint's weed - or null if none.</summary>
        public string PeekRollStrain(float gramsPerJoint)
        {
            // Scans in stack order, so the earliest-acquired strain with enough weed wins.
            for (int i = 0; i < stacks.Count; i++)
                if (stacks[i].grams >= gramsPerJoint - 0.001f) return stacks[i].strainId;
            return null;
        }

        /// <summary>
        /// The joint the player has most recently asked for, for <see cref="PeekLastJointStrain"/> to
        /// hand back first.
        /// <para>Client-side and local, never synced - it only shapes what the client shows and asks
        /// the server for.</para>
        /// </summary>
        public string PreferredJointStrain { get; set; }

        /// <summary>
        /// The joint a prompt should light - it can hand this straight to <see cref="ServerConsumeJoint"/>.
        /// The <see cref="PreferredJointStrain"/> wins while one of it is rolled; otherwise the most
        /// recently rolled joint, or null for none.
        /// </summary>
        public string PeekLastJointStrain()
        {
            // The preferred id is counted by exact match, so it only wins while a joint with
            // exactly that id is held.
            if (!string.IsNullOrEmpty(PreferredJointStrain) && CountJoints(PreferredJointStrain) > 0)
                return PreferredJointStrain;
            return joints.Count > 0 ? joints[joints.Count - 1] : null;
        }

        /// <summary>Grams of weed held, over all strains.</summary>
        public float GetTotalGrams()
        {
            float total = 0f;
            for (int i = 0; i < stacks.Count; i++) total += stacks[i].grams;
            return total;
        }

        /// <summary>How many joints with exactly this id are rolled.</summary>
        public int CountJoints(string strainId)
        {
            int n = 0;
            for (int i = 0; i < joints.Count; i++) if (joints[i] == strainId) n++;
            return n;
        }
        /// <summary>Server: takes grams of a strain out of the stash. Returns false if there wasn't that much.</summary>
        [Server]
        public bool ServerConsumeWeed(string strainId, float grams)
        {
            for (int i = 0; i < stacks.Count; i++)
            {
                // The whole amount must come from this strain's one stack; nothing is ever taken
                // partially. The 0.001 g slack allows for rounding, and the Max below stops that
                // slack from leaving a negative stack.
                if (stacks[i].strainId != strainId || stacks[i].grams < grams - 0.001f) continue;
                WeedStack s = stacks[i]; s.grams = Mathf.Max(0f, s.grams - grams); stacks[i] = s;
                Persist(); return true;
            }
            return false;
        }

        /// <summary>How many seeds of a strain the player is holding.</summary>
        public int CountSeeds(string strainId)
        {
            int n = 0;
            for (int i = 0; i < seeds.Count; i++) if (seeds[i] == strainId) n++;
            return n;
        }

        /// <summary>Server: hands over a seed.</summary>
        [Server]
        public void ServerAddSeed(string strainId)
        {
            seeds.Add(strainId);
            Persist();
        }

        /// <summary>Server: uses up one seed of a strain. Returns false if there is none.</summary>
        [Server]
        public bool ServerConsumeSeed(string strainId)
        {
            // Seeds are plain strain ids, so removing the first match is as good as removing any.
            int index = seeds.IndexOf(strainId);
            if (index < 0) return false;
            seeds.RemoveAt(index);
            Persist();
            return true;
        }

        /// <summary>Asks the server to sell the player a seed.</summary>
        public void RequestBuySeed(string strainId, bool delivery) => CmdBuySeed(strainId, delivery);

        /// <summary>Server: whether a counter of type <typeparamref name="T"/> is within eight metres of the player.</summary>
        [Server]
        private bool AtCounter<T>() where T : MonoBehaviour
        {
            // Compares squared distance against 8 × 8 = 64, which avoids a square root. A counter
            // exactly 8 m away does not count.
            foreach (T counter in FindObjectsByType<T>())
                if ((counter.transform.position - transform.position).sqrMagnitude < 8f * 8f) return true;
            return false;
        }

        [Command]
        private void CmdBuySeed(string strainId, bool delivery)
        {
            // Rare strains are never sold here, whatever the client asks for.
            if (!StrainDatabase.Exists(strainId) || StrainDatabase.Get(strainId).rare) return;
            PlayerEconomy econ = GetComponent<PlayerEconomy>();
            if (econ == null) return;
            StrainEffect strain = StrainDatabase.Get(strainId);
            // Gated on lifetime earnings, not on current cash.
            if (econ.LifetimeEarned < strain.unlockAtEarned)
            {
                TargetGearMessage($"{strainId} seeds unlock when you have earned ${strain.unlockAtEarned}.", false);
                return;
            }
            // Away from the counter, the order is delivered for a fee.
            if (!AtCounter<GearCounter>()) delivery = true;
            // Delivery adds a flat $5. Example: a $20 seed costs $25 delivered.
            int price = StrainDatabase.SeedPrice(strainId) + (delivery ? 5 : 0);
            if (!econ.ServerTrySpend(price)) { TargetGearMessage($"Not enough cash - {strainId} seeds cost ${price}.", false); return; }
            seeds.Add(strainId);
            Persist();
            Stat(StatKey.ItemsBought);
            TargetGearMessage($"Bought a {strainId} seed. Plant it in the backyard planters!", true);
        }

        // The wardrobe: what the player owns, and what they are wearing.

        public bool OwnsCosmetic(string id) => CosmeticDatabase.IsFree(id) || cosmetics.Contains(id);
        public bool IsWorn(string id) => id == wornOutfit || id == wornHair || id == wornHat || id == wornGlasses || id == wornNeck;

        /// <summary>Asks the server to buy a wardrobe item. The clothes go straight on the player.</summary>
        public void RequestBuyCosmetic(string id, bool delivery) => CmdBuyCosmetic(id, delivery);
        public void RequestWearCosmetic(string id) => CmdWearCosmetic(id);

        [Command]
        private void CmdBuyCosmetic(string id, bool delivery)
        {
            // Free items and items already owned are ignored without a message.
            if (!CosmeticDatabase.Exists(id) || CosmeticDatabase.IsFree(id) || cosmetics.Contains(id)) return;
            CosmeticItem item = CosmeticDatabase.Get(id);
            // The threads shop has its own counter. Away from it the $5 delivery fee applies, as
            // it does for seeds and gear.
            if (!AtCounter<ThreadsCounter>()) delivery = true;
            int price = item.price + (delivery ? 5 : 0);
            PlayerEconomy econ = GetComponent<PlayerEconomy>();
            if (econ == null || !econ.ServerTrySpend(price)) { TargetGearMessage($"Not enough cash - {item.name} costs ${price}.", false); return; }
            cosmetics.Add(id);
            // A bought item is worn at once, and the single Persist below saves both the purchase
            // and the new look.
            Wear(item);
            Persist();
            Stat(StatKey.ItemsBought);
            TargetGearMessage($"Bought the {item.name}{(delivery ? " (delivered)" : "")} and put it on.", true);
        }

        [Command]
        private void CmdWearCosmetic(string id)
        {
            // OwnsCosmetic counts free items as owned, so free clothes can be worn without being
            // bought.
            if (!CosmeticDatabase.Exists(id) || !OwnsCosmetic(id)) return;
            Wear(CosmeticDatabase.Get(id));
            Persist();
        }

        [Server]
        private void Wear(CosmeticItem item)
        {
            // Same slot mapping as WornIn. Outfit and any unlisted slot go to the outfit.
            switch (item.slot)
            {
                case CosmeticSlot.Hair: wornHair = item.id; break;
                case CosmeticSlot.Hat: wornHat = item.id; break;
                case CosmeticSlot.Glasses: wornGlasses = item.id; break;
                case CosmeticSlot.Neck: wornNeck = item.id; break;
                default: wornOutfit = item.id; break;
            }
        }

        /// <summary>
        /// Default gear counts as owned without being in the list.
        /// </summary>
        public bool OwnsGear(string id) => GearDatabase.IsDefault(id) || gear.Contains(id);
        public bool IsEquipped(string id) => id == equippedGrinder || id == equippedPapers || id == equippedMat || id == equippedPiece || id == equippedTray || id == equippedLighter;

        /// <summary>Asks the server to buy a gear item. The confirmation lands on the player's HUD.</summary>
        public void RequestBuyGear(string id, bool delivery) => CmdBuyGear(id, delivery);

        /// <summary>Asks the server to switch to an owned gear item.</summary>
        public void RequestEquipGear(string id) => CmdEquipGear(id);

        [Command]
        private void CmdBuyGear(string id, bool delivery)
        {
            // Default gear and gear already owned are ignored without a message.
            if (!GearDatabase.Exists(id) || GearDatabase.IsDefault(id) || gear.Contains(id)) return;
            GearItem item = GearDatabase.Get(id);
            if (!AtCounter<GearCounter>()) delivery = true;
            int price = item.price + (delivery ? 5 : 0);
            PlayerEconomy econ = GetComponent<PlayerEconomy>();
            if (econ == null || !econ.ServerTrySpend(price)) { TargetGearMessage($"Not enough cash - {item.name} costs ${price}.", false); return; }
            gear.Add(id);
            // A purchase is equipped at once. The Persist below covers both.
            Equip(item);
            Persist();
            Stat(StatKey.ItemsBought);
            TargetGearMessage($"Bought the {item.name}{(delivery ? " (delivered)" : "")} and equipped it.", true);
        }

        [Command]
        private void CmdEquipGear(string id)
        {
            if (!GearDatabase.Exists(id) || !OwnsGear(id)) return;
            Equip(GearDatabase.Get(id));
            Persist();
        }

        [Server]
        private void Equip(GearItem item)
        {
            // Any slot not listed here, the mat among them, is written to the mat.
            switch (item.slot)
            {
                case GearSlot.Grinder: equippedGrinder = item.id; break;
                case GearSlot.Papers: equippedPapers = item.id; break;
                case GearSlot.Piece: equippedPiece = item.id; break;
                case GearSlot.Tray: equippedTray = item.id; break;
                case GearSlot.Lighter: equippedLighter = item.id; break;
                default: equippedMat = item.id; break;
            }
        }

        /// <summary>A line of feedback, with a sound, to this player only.</summary>
        [TargetRpc]
        private void TargetGearMessage(string message, bool good)
        {
            // As a TargetRpc, this runs only on the owning player's client.
            GameAudio.Play(good ? "cash" : "error", 0.6f, 1f);
            HudNotice.Show(message);
        }

        // Admin: the cleanup for a save that has filled with test-junk.

        /// <summary>Server: empties the stash (never the bank). Admin only.</summary>
        [Server]
        public void ServerAdminClearItems()
        {
            // Seeds, gear and wardrobe are kept. Only weed and joints go.
            stacks.Clear();
            joints.Clear();
            Persist();
        }

        /// <summary>
        /// Server: the gear and threads cleanup. With <paramref name="unlockAll"/> the player owns every
        /// paid gear and wardrobe item; without it, owned items are cleared and the free starter kit and
        /// clothes are put back on. Admin only.
        /// </summary>
        [Server]
        public void ServerAdminGear(bool unlockAll)
        {
            // Unlocking leaves what is worn untouched.
            cosmetics.Clear();
            if (unlockAll)
                foreach (CosmeticItem item in CosmeticDatabase.All)
                { if (!CosmeticDatabase.IsFree(item.id)) cosmetics.Add(item.id); }
            else
            {
                // Without this, the worn ids could point at items the player no longer owns after
                // the clear above.
                wornOutfit = "outfit_default";
                wornHair = "hair_default";
                wornHat = "hat_default";
                wornGlasses = "glasses_default";
                wornNeck = "neck_default";
            }

            // Unlocking leaves the equipped kit untouched.
            gear.Clear();
            if (unlockAll)
                foreach (GearItem item in GearDatabase.All)
                { if (!GearDatabase.IsDefault(item.id)) gear.Add(item.id); }
            else
            {
                // Put back so that nothing equipped refers to gear cleared above. These must match
                // the field initialisers.
                equippedGrinder = "grinder_tin";
                equippedPapers = "papers_classic";
                equippedMat = "mat_none";
                equippedPiece = "piece_none";
                equippedTray = "tray_none";
                equippedLighter = "lighter_bic";
            }
            // One save after both lists and every slot are settled.
            Persist();
        }

        [Server]
        private void Persist()
        {
            // The whole inventory is copied into fresh lists and saved on every change, so the
            // save holds a snapshot rather than the live synced lists.
            InventorySaveSystem.InventoryData data = new InventorySaveSystem.InventoryData
            {
                stacks = new System.Collections.Generic.List<WeedStack>(stacks),
                joints = new System.Collections.Generic.List<string>(joints),
                gear = new System.Collections.Generic.List<string>(gear),
                equippedGrinder = equippedGrinder,
                equippedPapers = equippedPapers,
                equippedMat = equippedMat,
                equippedPiece = equippedPiece,
                equippedTray = equippedTray,
                equippedLighter = equippedLighter,
                cosmetics = new System.Collections.Generic.List<string>(cosmetics),
                seeds = new System.Collections.Generic.List<string>(seeds),
                wornOutfit = wornOutfit,
                wornHair = wornHair,
                wornHat = wornHat,
                wornGlasses = wornGlasses,
                wornNeck = wornNeck
            };
            InventorySaveSystem.Save(deviceId, data);
        }

        // Server-owned, written by CmdIdentify only.
        private string deviceId;

        // Sync-var hooks - just forwards to InventoryChanged (the HUD's repaint signal).
        private void OnEquipChanged(string oldValue, string newValue) => InventoryChanged?.Invoke();
        private void HandleStacksChange(SyncList<WeedStack>.Operation op, int index, WeedStack item) => InventoryChanged?.Invoke();
        private void HandleJointsChange(SyncList<string>.Operation op, int index, string item) => InventoryChanged?.Invoke();
        private void HandleGearChange(SyncList<string>.Operation op, int index, string item) => InventoryChanged?.Invoke();
        private void HandleCosmeticsChange(SyncList<string>.Operation op, int index, string item) => InventoryChanged?.Invoke();
    }
}
