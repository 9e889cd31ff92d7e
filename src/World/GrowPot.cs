/*
 * Runs a networked planter whose strain, growth and water are SyncVars set by the server. A
 * client's [E] goes through OnInteractEnter to CmdUse, where the server checks reach and then
 * either plants the first seed from the sender's inventory, harvests a ripe plant into that
 * inventory, or refills the water; every branch ends with a save. Update grows the plant on the
 * server only while water is above zero, saving every 15 seconds and on the frame it ripens. On
 * every peer, Update also redraws PlantVisual when the synced state has changed enough.
 * OnStartServer loads the state from GrowSave by object name, and OnStopServer writes it back.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Player;

namespace WeedGame.World
{
    /// <summary>A backyard planter: [E] plants the player's first seed, waters it, and harvests
    /// it once grown. Growth runs on the server while the soil is wet; the state is saved by
    /// the pot's name.</summary>
    public class GrowPot : NetworkBehaviour, IInteractable
    {
        /// <summary>
        /// Every enabled pot, kept once each by the Contains check in OnEnable.
        /// </summary>
        public static readonly List<GrowPot> All = new List<GrowPot>();

        /// <summary>
        /// With the defaults, growth runs from 0 to 1 over 420 seconds of wet soil, and one
        /// watering lasts 150 seconds, so a plant needs three waterings (420 / 150 = 2.8).
        /// </summary>
        [SerializeField] private float growSeconds = 420f;
        [SerializeField] private float waterSeconds = 150f;
        [SerializeField] private float harvestGrams = 7f;

        /// <summary>"" for an empty pot.</summary>
        [SyncVar] private string strain = "";
        [SyncVar] private float growth;
        [SyncVar] private float water;

        private PlantVisual plant;
        private string shownStrain;
        /// <summary>
        /// Starting at -1 makes the first Update's growth difference at least 1, so the plant is
        /// drawn at once.
        /// </summary>
        private float shownGrowth = -1f;
        private bool shownThirsty;
        private float nextSave;

        private bool Empty => string.IsNullOrEmpty(strain);
        private bool Ripe => !Empty && growth >= 1f;

        public string InteractPrompt
        {
            get
            {
                if (Ripe) return "[E] Harvest the " + strain;
                if (!Empty)
                    return water > 0f ? $"[E] Water the {strain} ({growth * 100f:0}% grown)" : $"[E] Water the {strain} (thirsty!)";
                // The prompt reads the local player's inventory, and seeds[0] is the same seed
                // that CmdUse plants.
                var inv = PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponent<PlayerInventory>() : null;
                return inv != null && inv.seeds.Count > 0 ? $"[E] Plant a {inv.seeds[0]} seed" : "Empty planter (seeds at the smoke shop)";
            }
        }

        private void Awake()
        {
            if (GetComponent<Collider>() == null)
            {
                var col = gameObject.AddComponent<BoxCollider>();
                col.size = new Vector3(0.8f, 1f, 0.8f);
                col.center = new Vector3(0f, 0.5f, 0f);
            }
            PartBuilder.Prim(PrimitiveType.Cylinder, transform, "Pot", AvatarMaterials.Get(new Color(0.62f, 0.33f, 0.2f), 0.2f),
                new Vector3(0f, 0.2f, 0f), new Vector3(0.6f, 0.2f, 0.6f));
            plant = PlantVisual.Create(PartBuilder.Pivot(transform, "Soil", new Vector3(0f, 0.4f, 0f)));
        }

        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() => All.Remove(this);

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The save is keyed by object name, so pot names must be unique.
            var e = GrowSave.Get(gameObject.name);
            if (e == null) return;
            // A saved null strain loads as an empty pot.
            strain = e.strain ?? "";
            growth = e.growth;
            water = e.water;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            Save();
        }

        public bool CanInteract(PlayerInteractor interactor) => true;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            var inv = interactor.GetComponent<PlayerInventory>();
            // This client-side check only shows the notice; the server repeats the seed check
            // itself.
            if (Empty && (inv == null || inv.seeds.Count == 0))
            {
                HudNotice.Show("You have no seeds. The smoke shop sells them.");
                return;
            }
            CmdUse();
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        [Command(requiresAuthority = false)]
        private void CmdUse(NetworkConnectionToClient sender = null)
        {
            if (!ServerReach.Near(sender, transform.position, 8f)) return;
            var inv = sender.identity.GetComponent<PlayerInventory>();
            if (inv == null) return;
            if (Empty)
            {
                if (inv.seeds.Count == 0) return;
                string seed = inv.seeds[0];
                // If the inventory refuses to consume the seed, nothing is planted and nothing is
                // saved.
                if (!inv.ServerConsumeSeed(seed)) return;
                strain = seed;
                growth = 0f;
                // Water starts at zero, so a new plant does not grow until it is first watered.
                water = 0f;
                TargetMessage(sender, $"Planted a {seed} seed. Give it some water.", "drop");
            }
            else if (Ripe)
            {
                inv.ServerAddWeed(strain, harvestGrams);
                sender.identity.GetComponent<PlayerStats>()?.ServerAdd(StatKey.Harvests, 1);
                TargetMessage(sender, $"Harvested {harvestGrams:0}g of {strain}!", "success");
                strain = "";
                growth = 0f;
                water = 0f;
            }
            else
            {
                // Any press on a planted pot that is not ripe refills the water to full, whatever
                // the current level.
                water = 1f;
                TargetMessage(sender, $"Watered the {strain}.", "pour");
            }
            Save();
        }

        [TargetRpc]
        private void TargetMessage(NetworkConnectionToClient target, string message, string sound)
        {
            GameAudio.Play(sound, 0.6f);
            HudNotice.Show(message);
        }

        private void Save() => GrowSave.Set(gameObject.name, strain, growth, water);

        private void Update()
        {
            // Only the server advances growth and water; clients get the new values through the
            // SyncVars.
            if (NetworkServer.active && isServer && !Empty && growth < 1f)
            {
                // Growth stalls while the soil is dry.
                if (water > 0f)
                {
                    // For a 0.02 s frame, growth rises by 0.02 / 420 ≈ 0.000048 and water falls by
                    // 0.02 / 150 ≈ 0.00013.
                    growth = Mathf.Min(1f, growth + Time.deltaTime / growSeconds);
                    water = Mathf.Max(0f, water - Time.deltaTime / waterSeconds);
                }
                // The growth >= 1 test saves on the frame the plant ripens; after that the outer
                // growth < 1 test skips this block, so the next save comes from a use or from
                // OnStopServer.
                if (Time.time >= nextSave || growth >= 1f)
                {
                    nextSave = Time.time + 15f;
                    Save();
                }
            }

            // A ripe plant is never shown as thirsty, even with dry soil.
            bool thirsty = !Empty && water <= 0f && growth < 1f;
            // Growth must move by 1% before a redraw, which at the defaults is about 4.2 seconds
            // of wet growth, so PlantVisual.Set is not called every frame.
            if (strain != shownStrain || thirsty != shownThirsty || Mathf.Abs(growth - shownGrowth) >= 0.01f)
            {
                shownStrain = strain;
                shownGrowth = growth;
                shownThirsty = thirsty;
                plant.Set(strain, growth, thirsty);
            }
        }
    }
}
