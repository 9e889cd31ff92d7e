/*
 * Shows one modal screen that lists shop stock or owned items, previews the highlighted one, and
 * sends buy, equip or wear requests to the local player's inventory. Show creates a single
 * instance on first use and calls Open. Open resets the tab and selection, pushes UI focus once,
 * hooks the inventory's change event and calls Build, which lays out the widgets and then calls
 * Refresh. Refresh refills the entries through CollectEntries, redraws the rows and calls
 * UpdateDetail for the right column. Inventory changes only set a dirty flag, which Update turns
 * into at most one Refresh per frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Interaction;

namespace WeedGame.UI
{
    /// <summary>Shop + wardrobe + locker screen.
    /// One screen serves four moments:
    ///   SmokeShop  walk up to the Smoke Shack register
    ///   Threads    walk up to Surf & Threads (cosmetics)
    ///   Locker     the backyard locker - owned gear, pick what you smoke with
    ///   Wardrobe   the hall closet - owned clothes only</summary>
    public class StoreUI : MonoBehaviour
    {
        /// <summary>
        /// GearMode covers SmokeShop and Locker, and OwnedOnly covers Locker and Wardrobe. So
        /// Threads lists cosmetics for sale and Wardrobe lists owned cosmetics.
        /// </summary>
        public enum Kind
        {
            SmokeShop,
            Threads,
            Locker,
            Wardrobe
        }

        /// <summary>
        /// Created by the first Show and kept afterwards. Closing destroys only the widget root,
        /// not this component or its GameObject.
        /// </summary>
        private static StoreUI instance;
        /// <summary>
        /// False before the first Show and after any close.
        /// </summary>
        public static bool IsOpen => instance != null && instance.open;

        /// <summary>Open (or re-open if retargeted) the right page for this spot.
        /// <paramref name="delivery"/> is true when the player orders from their phone -
        /// same page, dearer prices.</summary>
        public static void Show(Kind kind, bool delivery = false)
        {
            // Without a local player there is no inventory or money to show, so nothing opens.
            if (PlayerInteractor.Local == null) return;
            if (instance == null) instance = new GameObject("StoreUI").AddComponent<StoreUI>();
            // Calling Show while the screen is already open retargets it: Open resets the state
            // and rebuilds the page for the new kind.
            instance.Open(kind, delivery);
        }

        public static void Close()
        {
            // Does nothing if Show was never called. CloseInternal itself ignores a close when the
            // screen is already shut.
            if (instance != null) instance.CloseInternal();
        }

        private StoreUI.Kind kind;
        private bool delivery;   // ordered from the phone: +5 per item
        private bool open;
        /// <summary>
        /// Tab index. Gear kinds use 0-5 for GearCats, and SmokeShop adds 6 for Seeds. Cosmetic
        /// kinds use 0-4 for CosCats.
        /// </summary>
        private int category;
        /// <summary>
        /// Id of the highlighted entry. Seed entries use "seed:" followed by the strain id. Null
        /// means CollectEntries selects the first entry.
        /// </summary>
        private string selectedId;

        private GameObject root;
        private Text moneyText;
        private Text detailText;
        private Button actionButton;
        private Text actionLabel;
        private RectTransform listContent;
        private ScrollRect scroll;
        /// <summary>
        /// The inventory whose InventoryChanged is hooked, kept so the handler is removed from that
        /// same object later.
        /// </summary>
        private PlayerInventory subscribed;
        /// <summary>
        /// Set by the inventory event and cleared in Update, so several changes in one frame cause
        /// a single Refresh.
        /// </summary>
        private bool dirty;

        private bool GearMode => kind == StoreUI.Kind.SmokeShop || kind == StoreUI.Kind.Locker;
        private bool OwnedOnly => kind == StoreUI.Kind.Locker || kind == StoreUI.Kind.Wardrobe;

        /// <summary>
        /// A new array is built on every access. Its order fixes both the tab order and which slot
        /// each category index means.
        /// </summary>
        private GearSlot[] GearCats => new[]
        {
            GearSlot.Grinder, GearSlot.Papers, GearSlot.Mat, GearSlot.Tray, GearSlot.Lighter, GearSlot.Piece
        };
        private CosmeticSlot[] CosCats => new[]
        {
            CosmeticSlot.Outfit, CosmeticSlot.Hair, CosmeticSlot.Hat, CosmeticSlot.Glasses, CosmeticSlot.Neck
        };

        /// <summary>The shop's last tab is Seeds - planting stock, not weed gear.</summary>
        private bool SeedsTab => kind == StoreUI.Kind.SmokeShop && category == GearCats.Length;
        /// <summary>
        /// Tab counts: SmokeShop has 6 gear tabs plus Seeds, so 7. Locker has 6. Threads and
        /// Wardrobe have 5.
        /// </summary>
        private int CategoryCount =>
            GearMode ? GearCats.Length + (kind == StoreUI.Kind.SmokeShop ? 1 : 0) : CosCats.Length;

        /// <summary>
        /// An index past the gear slots is labelled "Seeds". CategoryCount allows that index only
        /// for SmokeShop.
        /// </summary>
        private string CategoryLabel(int i) =>
            GearMode
                ? (i < GearCats.Length ? GearDatabase.SlotLabel(GearCats[i]) : "Seeds")
                : CosmeticDatabase.SlotLabel(CosCats[i]);

        /// <summary>
        /// The delivery flag changes only the two shop titles. The default arm covers Wardrobe.
        /// </summary>
        private string Title => kind switch
        {
            StoreUI.Kind.SmokeShop => delivery ? "Smoke Shop  -  delivery" : "Smoke Shack",
            StoreUI.Kind.Threads => delivery ? "Threads  -  delivery" : "Surf & Threads",
            StoreUI.Kind.Locker => "Your smoking gear",
            _ => "Your wardrobe"
        };

        private string Subtitle => kind switch
        {
            StoreUI.Kind.SmokeShop => delivery
                ? "Ordered on your phone: +$" + 5 + " delivery per item"
                : "Grinders, papers, mats, trays, lighters, bongs and seeds",
            StoreUI.Kind.Threads => delivery
                ? "Ordered on your phone: +$" + 5 + " delivery per item"
                : "Try anything on before you buy it",
            StoreUI.Kind.Locker => "Pick what you smoke with",
            _ => "Pick what you wear"
        };

        // --- open / close -----------------------------------------------------

        private void Open(StoreUI.Kind newKind, bool phoneOrder)
        {
            // Every open, including a retarget, starts on the first tab with no selection.
            kind = newKind;
            delivery = phoneOrder;
            category = 0;
            selectedId = null;
            // Focus is pushed only on the first open, so retargeting an open screen does not add a
            // second focus entry. The pushed callback lets the focus system close this screen.
            if (!open)
            {
                open = true;
                Player.UiFocus.Push(this, CloseInternal);
            }

            var inv = Inventory();
            // The subscription is swapped only when the inventory object differs. The old hook is
            // removed first, so the previous inventory no longer marks this screen dirty.
            if (subscribed != inv)
            {
                if (subscribed != null) subscribed.InventoryChanged -= OnInventoryChanged;
                subscribed = inv;
                if (subscribed != null) subscribed.InventoryChanged += OnInventoryChanged;
            }

            Build();
        }

        private void CloseInternal()
        {
            // The guard keeps a repeated close from unhooking, destroying or popping focus a
            // second time.
            if (!open) return;
            open = false;
            if (subscribed != null) subscribed.InventoryChanged -= OnInventoryChanged;
            subscribed = null;
            if (root != null) Destroy(root);
            root = null;
            // UpdateDetail may have put a model or an avatar on the preview stage, so it is hidden
            // here.
            PreviewStage.Instance.Hide();
            Player.UiFocus.Pop(this);
        }

        private static PlayerInventory Inventory()
        {
            // Null when there is no local player or it has no PlayerInventory. Callers treat null
            // as nothing to list or act on.
            return PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponent<PlayerInventory>() : null;
        }

        private void OnInventoryChanged()
        {
            // The redraw is deferred to Update rather than done inside the event.
            dirty = true;
        }

        private void Update()
        {
            if (!open) return;

            // If the local player goes away while the screen is open, the screen closes itself.
            if (PlayerInteractor.Local == null)
            {
                CloseInternal();
                return;
            }

            if (moneyText != null)
            {
                // The balance is read every frame, so the label follows money changes without any
                // event. With no economy component it shows $0.
                var econ = PlayerInteractor.Local.GetComponent<PlayerEconomy>();
                moneyText.text = "$" + (econ != null ? econ.Money : 0);
            }

            if (dirty)
            {
                // The flag is cleared before Refresh runs.
                dirty = false;
                Refresh();
            }
        }

        // --- data -------------------------------------------------------------

        // One flat list for whichever category/kind is showing.
        private class Entry
        {
            public string id;
            public string name;
            public string blurb;
            public int price;
            public bool owned;       // already bought
            public bool active;      // worn / equipped right now
            /// <summary>
            /// When true, cos is set and gear is not. For a non-seed gear entry, gear is set
            /// instead.
            /// </summary>
            public bool cosmetic;
            public GearItem gear;
            public CosmeticItem cos;
            // --- seeds tab only ---
            public bool isSeed;      // this entry is a strain seed, not kit
            public bool locked;      // strain not earned for yet
            /// <summary>
            /// Strain used both for the buy request and for the plant preview.
            /// </summary>
            public string strainId;
            public int have;         // how many in the backpack right now
            public string blurb2;    // earnings hint for a locked seed
        }

        /// <summary>
        /// Reused list that CollectEntries clears and refills on every Refresh.
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>();

        private void CollectEntries()
        {
            entries.Clear();
            var inv = Inventory();
            // With no inventory the list stays empty, so Refresh shows the empty message and
            // UpdateDetail clears the right column.
            if (inv == null) return;

            if (SeedsTab)
            {
                // Local is non-null here because Inventory() returned an inventory.
                var econ = PlayerInteractor.Local.GetComponent<PlayerEconomy>();
                // Rare strains are never sold here; the rest unlock with lifetime earnings.
                foreach (var s in StrainDatabase.All)
                {
                    if (s.rare) continue;
                    // With no economy component nothing is locked. Example: unlockAtEarned 500
                    // with LifetimeEarned 300 gives locked, and blurb2 reads "Unlocks when you
                    // have earned $500."
                    bool locked = econ != null && econ.LifetimeEarned < s.unlockAtEarned;
                    entries.Add(new Entry
                    {
                        id = "seed:" + s.strainId,
                        name = s.strainId + " seed",
                        blurb = s.kind + "  -  grows in the backyard planters",
                        price = StrainDatabase.SeedPrice(s.strainId),
                        isSeed = true,
                        strainId = s.strainId,
                        locked = locked,
                        have = inv.CountSeeds(s.strainId),
                        blurb2 = locked ? "Unlocks when you have earned $" + s.unlockAtEarned + "." : s.description
                    });
                }
            }
            else if (GearMode)
            {
                // The Seeds tab was handled above, so category is below GearCats.Length here.
                var slot = GearCats[category];
                // Shop: gear that is for sale. Locker: owned gear.
                var list = OwnedOnly ? new List<GearItem>() : GearDatabase.ForSale(slot);
                if (OwnedOnly)
                {
                    foreach (var g in GearDatabase.All)
                        if (g.slot == slot && inv.OwnsGear(g.id)) list.Add(g);
                }

                foreach (var g in list)
                {
                    entries.Add(new Entry
                    {
                        id = g.id,
                        name = g.name,
                        blurb = g.blurb,
                        price = g.price,
                        owned = inv.OwnsGear(g.id),
                        active = inv.IsEquipped(g.id),
                        gear = g
                    });
                }
            }
            else
            {
                var cat = CosCats[category];
                foreach (var c in CosmeticDatabase.All)
                {
                    if (c.slot != cat) continue;
                    bool owned = inv.OwnsCosmetic(c.id);
                    if (OwnedOnly && !owned) continue;
                    // The shop hides cosmetics with a price of zero or less. The Wardrobe still
                    // lists them when they are owned.
                    if (!OwnedOnly && c.price <= 0) continue; // free default = already owned
                    entries.Add(new Entry
                    {
                        id = c.id,
                        name = c.name,
                        blurb = c.blurb,
                        price = c.price,
                        owned = owned,
                        active = inv.IsWorn(c.id),
                        cosmetic = true,
                        cos = c
                    });
                }
            }

            // The current selection is kept if it is still listed, otherwise the first entry is
            // chosen. On an empty list selectedId is left as it was, and Selected returns null.
            if (entries.Count > 0 && (selectedId == null || entries.FindIndex(e => e.id == selectedId) < 0))
                selectedId = entries[0].id;
        }

        private Entry Selected()
        {
            // Null when no entry has the selected id, including when the list is empty.
            return entries.Find(e => e.id == selectedId);
        }

        // --- build ------------------------------------------------------------

        private void Build()
        {
            // Each open rebuilds every widget from scratch.
            if (root != null) Destroy(root);

            // The root is stretched over the whole overlay with a scrim image, so the scrim covers
            // the screen behind the card.
            var canvas = UiFactory.NewRect("Store", UiFactory.Overlay.transform);
            root = canvas.gameObject;
            UiFactory.Stretch(canvas, 0f);
            var bg = root.AddComponent<Image>();
            bg.color = UiTheme.Scrim;

            var card = UiFactory.MakePanel(canvas, "Card", UiFactory.PanelColor);
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1500f, 860f));

            // --- heading --------------------------------------------------------
            UiFactory.Place(UiFactory.MakeLabel(card.transform, Title, 44, TextAnchor.MiddleLeft, UiFactory.AccentColor).rectTransform,
                            new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(34f, -18f), new Vector2(900f, 56f));
            UiFactory.Place(UiFactory.MakeLabel(card.transform, Subtitle, 22, TextAnchor.MiddleLeft, UiTheme.InkSoft).rectTransform,
                            new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(36f, -70f), new Vector2(900f, 30f));
            moneyText = UiFactory.MakeLabel(card.transform, "", 36, TextAnchor.MiddleRight, UiTheme.Teal);
            UiFactory.Place(moneyText.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-190f, -22f), new Vector2(300f, 48f));

            // The close button calls CloseInternal directly, which also pops UI focus.
            var close = UiFactory.MakeButton(card.transform, "Close (Esc)", CloseInternal, new Vector2(150f, 48f));
            UiFactory.Place((RectTransform)close.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -22f), new Vector2(150f, 48f));
            close.GetComponentInChildren<Text>().fontSize = 22;

            // --- category tabs --------------------------------------------------
            var tabs = UiFactory.NewRect("Tabs", card.transform);
            UiFactory.Place(tabs, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(24f, 24f), new Vector2(230f, 720f));
            UiFactory.VerticalStack(tabs, 10f, 0);
            for (int i = 0; i < CategoryCount; i++)
            {
                // A tab click switches the category, clears the selection and calls Refresh(true),
                // which scrolls to the top. The tabs themselves are not rebuilt; Refresh recolours
                // them.
                int index = i;
                var tab = UiFactory.MakeButton(tabs, CategoryLabel(i),
                    () => { Audio.GameAudio.Play("click", 0.5f, 1f); category = index; selectedId = null; Refresh(true); },
                    new Vector2(0f, 60f));
                UiFactory.Fixed(tab, 60f);
                // Initial highlight only; Refresh repaints it on later tab changes.
                tab.GetComponent<Image>().color = i == category ? UiTheme.Teal : UiTheme.Sand;
                tab.GetComponentInChildren<Text>().fontSize = 25;
            }

            // --- the picker -----------------------------------------------------
            scroll = UiFactory.MakeScroll(card.transform, out listContent, 8f, 8);
            UiFactory.Place((RectTransform)scroll.transform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(274f, 24f), new Vector2(690f, 720f));

            // --- right column: preview + detail + buy ---------------------------
            var preview = UiFactory.MakePanel(card.transform, "PreviewFrame", UiTheme.SandDeep);
            UiFactory.Place(preview.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 264f), new Vector2(480f, 480f));
            // PreviewStage's render texture fills the frame, inset by 4.
            UiFactory.Stretch(UiFactory.MakeRaw(preview.transform, PreviewStage.Instance.Texture).rectTransform, 4f);

            detailText = UiFactory.MakeLabel(card.transform, "", 24, TextAnchor.UpperLeft, UiTheme.Ink);
            detailText.supportRichText = true;
            UiFactory.Place(detailText.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 100f), new Vector2(480f, 150f));

            actionButton = UiFactory.MakeButton(card.transform, "", OnAction, new Vector2(480f, 64f));
            UiFactory.Place((RectTransform)actionButton.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 24f), new Vector2(480f, 64f));
            actionLabel = actionButton.GetComponentInChildren<Text>();
            actionLabel.fontSize = 30;

            // First fill, with the list scrolled to the top.
            Refresh(true);
        }

        private void Refresh(bool toTop = false)
        {
            // Before Build has made any widgets there is nothing to refresh.
            if (root == null) return;
            CollectEntries();

            // In a ScrollRect, 1 is the top. The position is saved before the rows are destroyed,
            // so clicking a row keeps the list where it was.
            float keep = toTop || scroll == null ? 1f : scroll.verticalNormalizedPosition;
            for (int i = listContent.childCount - 1; i >= 0; i--)
                Destroy(listContent.GetChild(i).gameObject);

            // Found by the names "Card" and "Tabs" given in Build. Only the first CategoryCount
            // children are recoloured.
            var bar = root.transform.Find("Card/Tabs");
            if (bar != null)
            {
                for (int b = 0; b < bar.childCount && b < CategoryCount; b++)
                    bar.GetChild(b).GetComponent<Image>().color = b == category ? UiTheme.Teal : UiTheme.Sand;
            }

            // With no entries, OwnedOnly pages point the player to the shop, and shops show "Sold
            // out!".
            if (entries.Count == 0)
            {
                UiFactory.Fixed(UiFactory.MakeLabel(listContent,
                    OwnedOnly ? "You don't own anything here yet - visit the shop!" : "Sold out!",
                    26, TextAnchor.MiddleCenter, UiTheme.InkSoft), 120f);
            }

            foreach (var e in entries)
            {
                var entry = e;
                bool on = entry.id == selectedId;
                // Clicking a row selects it and calls Refresh without toTop, so the scroll
                // position is kept.
                var row = UiFactory.MakeButton(listContent, "",
                    () => { Audio.GameAudio.Play("click", 0.4f, 1f); selectedId = entry.id; Refresh(); },
                    new Vector2(0f, 84f));
                UiFactory.Fixed(row, 84f);
                row.GetComponent<Image>().color = on ? UiTheme.RowTint(UiTheme.Teal, 0.35f) : UiTheme.Sand;
                var rowLabel = row.GetComponentInChildren<Text>();
                rowLabel.supportRichText = true;
                rowLabel.alignment = TextAnchor.MiddleLeft;
                rowLabel.fontSize = 27;
                rowLabel.text = entry.name + "\n"
                    + "<size=19><color=#7a6660>" + entry.blurb + "</color></size>";
                var rowRect = rowLabel.rectTransform;
                rowRect.offsetMin = new Vector2(20f, 0f);
                rowRect.offsetMax = new Vector2(-170f, 0f);
                // Seeds show "Locked", or the price plus fee with the count held. Other entries
                // show "Wearing" or "Equipped" if active, "Owned" if bought, otherwise the price
                // plus fee. Example: a 20 seed on delivery with 3 held shows "$25  (x3)".
                string priceText = entry.isSeed ? (entry.locked ? "Locked" : "$" + (entry.price + Fee(entry)) + (entry.have > 0 ? "  (x" + entry.have + ")" : "")) :
                    entry.active ? (entry.cosmetic ? "Wearing" : "Equipped") :
                    entry.owned ? "Owned" : "$" + (entry.price + Fee(entry));
                // The colour follows the same order: a locked seed, then active, then owned, then
                // for sale.
                var price = UiFactory.MakeLabel(row.transform, priceText, 26, TextAnchor.MiddleRight,
                    entry.isSeed && entry.locked ? UiTheme.Coral
                    : entry.active ? UiTheme.Teal
                    : entry.owned ? UiTheme.TealDeep : UiTheme.SunsetInk);
                UiFactory.Stretch(price.rectTransform, 0f);
                price.rectTransform.offsetMax = new Vector2(-18f, 0f);
            }

            // Layout is rebuilt now so the content height matches the new rows before the saved
            // scroll position is applied.
            LayoutRebuilder.ForceRebuildLayoutImmediate(listContent);
            if (scroll != null)
            {
                scroll.verticalNormalizedPosition = Mathf.Clamp01(keep);
            }
            UpdateDetail();
        }

        // Phone orders cost 5 extra per item.
        private int Fee(Entry e)
        {
            // A flat surcharge whatever the entry. Example: a 40 item shows $45 on a phone order
            // and $40 in person.
            return delivery ? 5 : 0;
        }

        private void UpdateDetail()
        {
            var sel = Selected();
            // With no selection, the button is hidden and the preview is cleared.
            if (sel == null)
            {
                detailText.text = "";
                actionButton.gameObject.SetActive(false);
                PreviewStage.Instance.Hide();
                return;
            }

            actionButton.gameObject.SetActive(true);
            // Seeds take their own path and return early. The button stays visible but cannot be
            // pressed while the strain is locked.
            if (sel.isSeed)
            {
                actionLabel.text = sel.locked ? "Locked" : "Buy seed  -  $" + (sel.price + Fee(sel));
                actionButton.interactable = !sel.locked;
                detailText.text = "<b>" + sel.name + "</b>\n" + sel.blurb2
                                  + (sel.have > 0 ? "\nYou have " + sel.have + "." : "");

                // A new plant model is built on each update and passed to ShowModel. This method
                // keeps no reference to it.
                var model = new GameObject("SeedPreview");
                var visual = World.PlantVisual.Create(model.transform);
                visual.Set(sel.strainId, 0.95f, thirsty: false);
                model.transform.localScale = Vector3.one * 1.6f;
                PreviewStage.Instance.ShowModel(model);
                return;
            }
            // Active items cannot be pressed. Owned items can be worn or equipped, and the rest
            // are bought at price plus fee.
            if (sel.active)
            {
                actionLabel.text = sel.cosmetic ? "Wearing" : "Equipped";
                actionButton.interactable = false;
            }
            else if (sel.owned)
            {
                actionLabel.text = sel.cosmetic ? "Wear it" : "Equip";
                actionButton.interactable = true;
            }
            else
            {
                actionLabel.text = "Buy  -  $" + (sel.price + Fee(sel));
                actionButton.interactable = true;
            }

            // Cosmetic is checked first, so gear is never read for cosmetics. Stat lines appear
            // for grinders, papers, mats and pieces, but not for trays or lighters.
            string stats = sel.cosmetic || sel.gear.slot == GearSlot.Tray || sel.gear.slot == GearSlot.Lighter
                ? "" : "\n" + Stat(sel.gear);
            detailText.text = "<b>" + sel.name + "</b>\n" + sel.blurb + stats;

            // The preview is the player wearing the pick, or the gear itself.
            var me = PlayerAvatar.Local;
            if (sel.cosmetic)
            {
                var look = TryOn(sel.cos, me);
                // The flag is false only for outfits.
                bool showHead = sel.cos.slot != CosmeticSlot.Outfit;
                PreviewStage.Instance.ShowAvatar(look, showHead);
            }
            else
            {
                PreviewStage.Instance.ShowModel(GearModels.BuildPreview(sel.gear));
            }
        }

        private static string Stat(GearItem g)
        {
            switch (g.slot)
            {
                // Examples: a grinder value of 0.25 reads "25%". A lighter value of 1.3 reads "30%
                // slower". The default arm covers pieces, where a value of 0 gives an empty line.
                case GearSlot.Grinder: return "Grind per twist: " + Mathf.RoundToInt(g.value * 100f) + "%";
                case GearSlot.Papers: return "Weed per joint: " + g.value.ToString("0.##") + " g";
                case GearSlot.Mat: return "Roll speed: x" + g.value.ToString("0.##");
                case GearSlot.Tray: return g.value > 0f ? "Saves " + Mathf.RoundToInt(g.value * 100f) + "% of your weed" : "No bonus";
                case GearSlot.Lighter: return g.value > 1f ? "Joints burn " + Mathf.RoundToInt((g.value - 1f) * 100f) + "% slower" : "Standard burn";
                default: return g.value > 0f ? "Hit strength: x" + g.value.ToString("0.#") : "";
            }
        }

        // What the player would look like wearing the selection.
        private static AvatarLook TryOn(CosmeticItem item, PlayerAvatar me)
        {
            // Starts from what is worn now, or the default ids when there is no inventory. Only
            // the selected slot is replaced, and outfits fall through to the default arm.
            var inv = Inventory();
            var outfit = inv != null ? inv.WornOutfit : "outfit_default";
            var hair = inv != null ? inv.WornHair : "hair_default";
            var hat = inv != null ? inv.WornHat : "hat_default";
            var glasses = inv != null ? inv.WornGlasses : "glasses_default";
            var neck = inv != null ? inv.WornNeck : "neck_default";
            switch (item.slot)
            {
                case CosmeticSlot.Hair: hair = item.id; break;
                case CosmeticSlot.Hat: hat = item.id; break;
                case CosmeticSlot.Glasses: glasses = item.id; break;
                case CosmeticSlot.Neck: neck = item.id; break;
                default: outfit = item.id; break;
            }
            // The base preset comes from the local avatar, or from the game settings when there is
            // none.
            return CosmeticDatabase.Apply(AvatarPresets.Get(me != null ? me.PresetIndex : Player.GameSettings.Preset),
                outfit, hair, hat, glasses, neck);
        }

        /// <summary>
        /// Only sends a request. The screen redraws when the inventory raises InventoryChanged, not
        /// here.
        /// </summary>
        private void OnAction()
        {
            var sel = Selected();
            var inv = Inventory();
            if (sel == null || inv == null) return;

            Audio.GameAudio.Play("click", 0.6f, 1f);
            if (sel.isSeed)
            {
                // Locked seeds send no request, even though the button is already disabled for
                // them.
                if (!sel.locked) inv.RequestBuySeed(sel.strainId, delivery);
                return;
            }
            if (sel.cosmetic)
            {
                // Owned cosmetics are worn, and unowned ones are bought with the delivery flag.
                // The gear branch below follows the same pattern.
                if (sel.owned) inv.RequestWearCosmetic(sel.id);
                else inv.RequestBuyCosmetic(sel.id, delivery);
            }
            else
            {
                if (sel.owned) inv.RequestEquipGear(sel.id);
                else inv.RequestBuyGear(sel.id, delivery);
            }
        }
    }
}
