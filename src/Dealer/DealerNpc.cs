/*
 * Runs a dealer NPC that the server hides until a meet is requested, then places at a random meet
 * point with one strain for a limited time. ServerRequestMeet is the entry point: it picks the
 * place and the strain, sets the expiry, and sends the requester a reply. Clients follow the
 * synced fields through hooks that show or hide the renderers and tint the beacon. A nearby
 * player's interaction opens a price menu built from Offers and PriceFor, and each purchase goes
 * back to the server through CmdBuy. That command checks state and reach again, charges the
 * player's wallet, and fills their inventory.
 */
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Player;
using WeedGame.UI;

namespace WeedGame.Dealer
{
    // The strain broker. A meet request puts him at a meet point with a strain off the
    // unlock ladder. You buy what's on the tray at whatever price that strain commands.
    [RequireComponent(typeof(NetworkTransformReliable))]
    public class DealerNpc : NetworkBehaviour, IInteractable
    {
        [SerializeField] private string dealerName = "Marley";
        [SerializeField] private GameObject[] meetPoints;
        [SerializeField] private Renderer[] visualRenderers;
        [SerializeField] private float availableDuration = 60f;

        /// <summary>
        /// Drives visibility on every client through OnAvailabilityChanged. Only the server writes
        /// it, in ServerRequestMeet, ServerDismiss and Update.
        /// </summary>
        [SyncVar(hook = nameof(OnAvailabilityChanged))]
        private bool isAvailable;

        /// <summary>
        /// Every price comes from this value through PriceFor, so a change here reprices the whole
        /// tray.
        /// </summary>
        [SyncVar(hook = nameof(OnStrainChanged))]
        private string strainId = "Default OG";

        /// <summary>
        /// Readable place name from PlaceLabel. It is used in the reply text and left unchanged
        /// when the same requester asks again.
        /// </summary>
        [SyncVar] private string meetPlace = string.Empty;
        // network time, not server time - the countdown has to work on clients
        [SyncVar] private double meetEndsAt;

        // what the tray holds, and the markup over the going rate for that strain
        public struct Offer
        {
            public string label;
            public float grams;
            public bool preRolled;
            public float priceFactor;
        }

        /// <summary>
        /// Factors are relative to the eighth, which is 1, so the larger sizes are cheaper per
        /// gram. With a strain pricePerPurchase of 30, an eighth costs 30, or about 8.6 a gram, and
        /// the 14 g deal costs 102, or about 7.3 a gram.
        /// </summary>
        public static readonly Offer[] Offers =
        {
            new Offer { label = "1 gram",               grams = 1f,    priceFactor = 0.34f },
            new Offer { label = "3.5 g  (an eighth)",   grams = 3.5f,  priceFactor = 1f    },
            new Offer { label = "7 g  (a quarter-ounce)", grams = 7f,  priceFactor = 1.85f },
            new Offer { label = "14 g  (bulk deal)",    grams = 14f,   priceFactor = 3.4f  },
            new Offer { label = "Pre-rolled joint",     grams = 0f, preRolled = true, priceFactor = 0.4f },
        };

        /// <summary>
        /// Scales the strain's base price by the offer's factor, rounds up, and never returns less
        /// than 2. With a base of 30, the 1 gram offer gives 30 × 0.34 = 10.2, which rounds up to
        /// 11. With a base of 5, it gives 1.7, which rounds up to 2. offerIndex must be a valid
        /// Offers index, and CmdBuy checks this before calling.
        /// </summary>
        public static int PriceFor(string strain, int offerIndex)
        {
            return Mathf.Max(2, Mathf.CeilToInt(StrainDatabase.Get(strain).pricePerPurchase * Offers[offerIndex].priceFactor));
        }

        /// <summary>
        /// Single static handle set in Awake, so the last dealer to awake is the one the static
        /// server methods drive.
        /// </summary>
        private static DealerNpc instance;
        public static DealerNpc Instance => instance;

        /// <summary>
        /// Server-side expiry on the Time.time clock, checked in Update. It is kept separate from
        /// meetEndsAt, which uses the network clock.
        /// </summary>
        private float availableUntil;
        /// <summary>
        /// Remembers who asked for the current meet so ServerRequestMeet can tell a repeat request
        /// apart from a different player's request.
        /// </summary>
        private NetworkConnectionToClient meetRequester;
        private GameObject beacon;
        private readonly System.Collections.Generic.List<Renderer> modelRenderers = new();
        private bool usingModel;
        private AvatarRig rig;
        private float nextWaveAt;
        private float nextSmokeAt;

        public bool IsAvailable => isAvailable;
        public string DealerName => dealerName;
        public string StrainOnOffer => strainId;
        public string MeetPlace => meetPlace;

        public float SecondsLeft
        {
            get
            {
                if (!isAvailable)
                {
                    return 0f;
                }

                // Uses the synced network-time deadline, so clients see the same countdown as the
                // server. The result is clamped to zero after expiry.
                return Mathf.Max(0f, (float)(meetEndsAt - NetworkTime.time));
            }
        }

        public string InteractPrompt => "[E] Talk to " + dealerName + "  -  " + strainId + " (" + StrainDatabase.Get(strainId).kind + ")";

        /// <summary>
        /// Turns known meet point object names into readable places for messages. Any other name is
        /// returned as it is.
        /// </summary>
        private static string PlaceLabel(string pointName)
        {
            switch (pointName)
            {
                case "DealerMeetPoint_A": return "the park playground";
                case "DealerMeetPoint_B": return "the beach behind the tiki bar";
                case "DealerMeetPoint_C": return "the harbour front";
                case "DealerMeetPoint_D": return "behind the Burger Barn";
                case "DealerMeetPoint_E": return "the construction site";
                case "DealerMeetPoint_F": return "the lighthouse path";
                default: return pointName;
            }
        }

        private void Awake()
        {
            instance = this;

            // Prefers a model from Resources. If none is found, it builds an AvatarRig instead,
            // and only the rig path drives the animation in LateUpdate.
            GameObject npcPrefab = Resources.Load<GameObject>("Dealer/DealerVisual");
            if (npcPrefab != null)
            {
                GameObject model = Instantiate(npcPrefab, transform);
                model.name = "DealerModel";
                model.transform.localPosition = new Vector3(0f, -1f, 0f);
                model.transform.localRotation = Quaternion.identity;
                // Strips the colliders from the instantiated model so it adds none of its own.
                foreach (Collider c in model.GetComponentsInChildren<Collider>())
                {
                    Destroy(c);
                }
                // Gathers the model's renderers so ApplyVisibility can hide and show them with the
                // availability state.
                modelRenderers.AddRange(model.GetComponentsInChildren<Renderer>());
                usingModel = true;
            }
            else
            {
                rig = AvatarRig.Build(transform, AvatarPresets.Dealer);
                rig.transform.localPosition = new Vector3(0f, -1f, 0f);
                // Plays the smoking sounds for each stage the rig reports.
                rig.SmokeStage += OnDealerSmokeStage;
                modelRenderers.AddRange(rig.GetComponentsInChildren<Renderer>());
                usingModel = true;
            }

            // beacon so you can see him from across the block
            beacon = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The beacon is visual only, so its collider is removed.
            Destroy(beacon.GetComponent<Collider>());
            beacon.name = "MeetBeacon";
            beacon.transform.SetParent(transform, false);
            beacon.transform.localPosition = new Vector3(0f, 4f, 0f);
            beacon.transform.localScale = new Vector3(0.15f, 4f, 0.15f);
            // Starts on a shared emissive material. ApplyStrainColor later reads .material, which
            // gives this beacon its own copy before tinting it.
            beacon.GetComponent<Renderer>().sharedMaterial = AvatarMaterials.Emissive(Color.white, 1.4f);
        }

        private void OnDestroy()
        {
            // Clears the handle only if it still points here, so a newer dealer is not unset.
            if (instance == this)
            {
                instance = null;
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The dealer starts hidden on the server until a meet is requested.
            isAvailable = false;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Applies the synced state once on spawn, since the hooks react only to changes.
            ApplyVisibility(isAvailable);
            ApplyStrainColor(strainId);
        }

        private void OnDealerSmokeStage(int stage)
        {
            // Stage 0 plays the lighter, stage 1 the inhale, and any other stage the exhale.
            string sound = stage == 0 ? "lighter" : (stage == 1 ? "inhale" : "exhale");
            GameAudio.PlayAt(sound, transform.position + Vector3.up * 0.5f, 0.6f);
        }

        private void LateUpdate()
        {
            // Only the rig path is animated here, and only while the dealer is out. This runs on
            // every peer, using the synced isAvailable.
            if (rig == null || !isAvailable)
            {
                return;
            }

            PlayerAvatar nearest = null;
            // Only players within 15 m count, and the closest one wins.
            float bestSq = 15f * 15f;
            for (int i = 0; i < PlayerAvatar.All.Count; i++)
            {
                PlayerAvatar player = PlayerAvatar.All[i];
                if (player == null)
                {
                    continue;
                }

                float sq = (player.transform.position - transform.position).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    nearest = player;
                }
            }

            if (nearest != null)
            {
                Vector3 to = nearest.transform.position - transform.position;
                to.y = 0f;
                // Skips turning when the player is almost directly above, where the flat direction
                // is near zero and has no usable heading.
                if (to.sqrMagnitude > 0.01f)
                {
                    Quaternion target = Quaternion.LookRotation(to);
                    // Frame-rate independent easing toward the player. At 60 fps each frame covers
                    // about 8% of the remaining angle.
                    rig.transform.rotation = Quaternion.Slerp(rig.transform.rotation, target, 1f - Mathf.Exp(-5f * Time.deltaTime));
                }

                // Waves at a player within 8 m, at most once every 40 s.
                if (bestSq < 8f * 8f && Time.time >= nextWaveAt)
                {
                    nextWaveAt = Time.time + 40f;
                    rig.PlayEmote(1);
                }
            }

            if (Time.time >= nextSmokeAt)
            {
                // Schedules the next smoking attempt 25–50 s ahead even if this one is skipped
                // because the rig is already smoking or playing an emote.
                nextSmokeAt = Time.time + Random.Range(25f, 50f);
                if (!rig.IsSmoking && rig.EmoteId == 0)
                {
                    rig.StartSmoke();
                }
            }
        }

        [ServerCallback]
        private void Update()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // Expiry runs on the server only. Clearing the SyncVar hides the dealer on every
            // client through the hook.
            if (isAvailable && Time.time >= availableUntil)
            {
                isAvailable = false;
            }
        }

        public static void ServerRequestMeet(NetworkConnectionToClient requester, string requestedStrain = null, bool force = false)
        {
            if (instance == null)
            {
                Debug.LogWarning("[Dealer] meet requested but no DealerNpc instance exists");
                return;
            }

            if (instance.meetPoints == null || instance.meetPoints.Length == 0)
            {
                Debug.LogWarning("[Dealer] meet requested but meetPoints is empty");
                return;
            }

            // force always starts a fresh meet. Otherwise, a meet that is still running counts as
            // already out.
            bool alreadyOut = !force && instance.isAvailable && Time.time < instance.availableUntil;
            if (alreadyOut && requester != instance.meetRequester)
            {
                // When a different player asks during a meet, the current place and strain are
                // kept. The time is extended to at least 75% of the full duration from now. With a
                // 60 s duration and 10 s left, the meet now ends 45 s from now.
                instance.availableUntil = Mathf.Max(instance.availableUntil, Time.time + instance.availableDuration * 0.75f);
                // Converts the remaining server time into a network-time deadline so client
                // countdowns match.
                instance.meetEndsAt = NetworkTime.time + (instance.availableUntil - Time.time);
                if (requester != null)
                {
                    instance.TargetAnnounce(requester, $"{instance.dealerName}: already out at {instance.meetPlace} with {instance.strainId}. Come find me.");
                }

                return;
            }

            // If the same requester asks again during a meet, the dealer stays where he is. The
            // timer resets and the strain is picked again.
            Transform meetPoint = instance.transform;
            if (!alreadyOut)
            {
                GameObject picked = instance.meetPoints[Random.Range(0, instance.meetPoints.Length)];
                meetPoint = picked.transform;
                instance.transform.SetPositionAndRotation(meetPoint.position, meetPoint.rotation);
                instance.meetPlace = PlaceLabel(meetPoint.name);
            }
            instance.meetRequester = requester;
            instance.availableUntil = Time.time + instance.availableDuration;

            // unlock level follows what the requester pulled in already
            int level = 0;
            if (requester?.identity != null)
            {
                PlayerEconomy eco = requester.identity.GetComponent<PlayerEconomy>();
                if (eco != null)
                {
                    level = eco.LifetimeEarned;
                }
            }

            bool askingForSomething = !string.IsNullOrEmpty(requestedStrain);
            // The requested strain is given only if it exists and is unlocked at the requester's
            // lifetime earnings, or if force is set. Otherwise a random strain for that level is
            // chosen.
            bool canDeliver = askingForSomething && StrainDatabase.Exists(requestedStrain) && (force || StrainDatabase.IsUnlocked(requestedStrain, level));
            instance.strainId = canDeliver ? requestedStrain : StrainDatabase.RandomStrainId(level);
            instance.meetEndsAt = NetworkTime.time + instance.availableDuration;
            instance.isAvailable = true;

            Debug.Log($"[Dealer] meet at {meetPoint.name}, strain {instance.strainId}, requester earned ${level}");

            if (requester != null)
            {
                // The "cannot get you that one" reply is sent only when a specific strain was
                // asked for and refused.
                string reply = askingForSomething && !canDeliver
                    ? $"{instance.dealerName}: cannot get you that one yet. I have {instance.strainId} - meet me at {instance.meetPlace}."
                    : $"{instance.dealerName}: got {instance.strainId}. Meet me at {instance.meetPlace}.";
                instance.TargetAnnounce(requester, reply);
            }
        }

        /// <summary>
        /// Hides the dealer at once. The timers are left as they are, and the next request starts a
        /// fresh meet because isAvailable is false.
        /// </summary>
        public static void ServerDismiss()
        {
            if (instance != null && instance.isAvailable)
            {
                instance.isAvailable = false;
            }
        }

        /// <summary>
        /// Runs only on the target client, so only the requester sees the reply.
        /// </summary>
        [TargetRpc]
        private void TargetAnnounce(NetworkConnectionToClient target, string message)
        {
            HudNotice.Show(message);
        }

        public bool CanInteract(PlayerInteractor interactor)
        {
            // Blocks interaction while any list menu is already open, so menus cannot stack.
            return isAvailable && !ListMenuUI.IsOpen;
        }

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            ListMenuUI.Row[] rows = new ListMenuUI.Row[Offers.Length];
            StrainEffect fx = StrainDatabase.Get(strainId);
            for (int i = 0; i < Offers.Length; i++)
            {
                Offer o = Offers[i];
                // The per-gram hint divides the rounded price by the weight. For example, 30 for
                // 3.5 g shows 8.6. The joint takes the other branch, and the 0.1 floor keeps any
                // zero weight from dividing by zero.
                string unit = o.preRolled ? "Rolled and ready. Skip the tray." : $"${PriceFor(strainId, i) / Mathf.Max(0.1f, o.grams):0.0} a gram";
                rows[i] = new ListMenuUI.Row
                {
                    label = o.label,
                    hint = unit,
                    right = "$" + PriceFor(strainId, i),
                    enabled = true,
                    icon = o.preRolled ? ItemIcons.Joint(strainId, new Color(0.96f, 0.94f, 0.86f)) : ItemIcons.Bud(strainId),
                };
            }

            PlayerEconomy wallet = interactor.GetComponent<PlayerEconomy>();
            string subtitle = strainId + "  -  " + fx.kind + ".  " + fx.description;
            // Prices here are for display only. CmdBuy recomputes the price on the server. The
            // last argument reads Money each time it is called, and it shows 0 when the interactor
            // has no wallet.
            ListMenuUI.Show(dealerName + " - stash", subtitle, rows, index => CmdBuy(index), () => wallet != null ? wallet.Money : 0);
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime)
        {
        }

        public void OnInteractExit(PlayerInteractor interactor)
        {
        }

        /// <summary>
        /// Any client may call this. Mirror fills in sender, and all checks happen here on the
        /// server.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdBuy(int offerIndex, NetworkConnectionToClient sender = null)
        {
            // Rejects the purchase if the dealer has left, the sender is more than 8 m away, or
            // the index is out of range.
            if (!isAvailable || !ServerReach.Near(sender, transform.position, 8f) || offerIndex < 0 || offerIndex >= Offers.Length)
            {
                return;
            }

            PlayerEconomy wallet = sender.identity.GetComponent<PlayerEconomy>();
            PlayerInventory inventory = sender.identity.GetComponent<PlayerInventory>();
            if (wallet == null || inventory == null)
            {
                return;
            }

            Offer o = Offers[offerIndex];
            int price = PriceFor(strainId, offerIndex);
            // The money is charged before any goods are added. If the charge fails, the inventory
            // is left untouched and the player is told the price.
            if (!wallet.ServerTrySpend(price))
            {
                TargetBuyResult(sender, $"Not enough cash - that is ${price}.");
                return;
            }

            // A pre-rolled offer adds one joint of the strain instead of grams.
            if (o.preRolled)
            {
                inventory.ServerAddJoint(strainId);
                TargetBuyResult(sender, $"Got a pre-rolled {strainId} joint.");
                return;
            }

            inventory.ServerAddWeed(strainId, o.grams);
            TargetBuyResult(sender, $"Bought {o.grams:0.#}g of {strainId}.");
        }

        [TargetRpc]
        private void TargetBuyResult(NetworkConnectionToClient target, string message)
        {
            HudNotice.Show(message);
        }

        private void OnAvailabilityChanged(bool oldValue, bool newValue)
        {
            ApplyVisibility(newValue);
            if (newValue)
            {
                // Resetting the wave timer lets the first player who comes close get a wave
                // straight away. The first smoke comes 8–20 s after the dealer appears.
                nextWaveAt = 0f;
                nextSmokeAt = Time.time + Random.Range(8f, 20f);
            }
        }

        private void OnStrainChanged(string oldValue, string newValue)
        {
            ApplyStrainColor(newValue);
        }

        private void ApplyVisibility(bool visible)
        {
            if (visualRenderers != null)
            {
                for (int i = 0; i < visualRenderers.Length; i++)
                {
                    if (visualRenderers[i] != null)
                    {
                        // The placeholder renderers stay off whenever a model or rig was built.
                        visualRenderers[i].enabled = visible && !usingModel;
                    }
                }
            }

            for (int i = 0; i < modelRenderers.Count; i++)
            {
                if (modelRenderers[i] != null)
                {
                    modelRenderers[i].enabled = visible;
                }
            }

            // The beacon is hidden along with the dealer, so it marks only an active meet.
            if (beacon != null)
            {
                beacon.SetActive(visible);
            }
        }

        private void ApplyStrainColor(string id)
        {
            Color tint = StrainDatabase.Get(id).tintColor;
            if (beacon != null)
            {
                Material m = beacon.GetComponent<Renderer>().material;
                m.color = tint;
                // Sets the emission only on shaders that have the property, at the same 1.4
                // strength used when the beacon was created.
                if (m.HasProperty("_EmissionColor"))
                {
                    m.SetColor("_EmissionColor", tint * 1.4f);
                }
            }

            // Only the placeholder renderers are tinted. A model or rig keeps its own colours.
            if (visualRenderers == null || usingModel)
            {
                return;
            }

            for (int i = 0; i < visualRenderers.Length; i++)
            {
                if (visualRenderers[i] != null)
                {
                    visualRenderers[i].material.color = tint;
                }
            }
        }
    }
}
