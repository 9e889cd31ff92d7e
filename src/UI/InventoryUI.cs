using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Effects;
using WeedGame.Interaction;
using WeedGame.Player;

namespace WeedGame.UI
{
    /// <summary>
    /// Inventory panel you open with [I]: your weed stash by strain, the joints you can light next
    /// (click a row to make that one the next up), what's in your hand, and your gear - with the shops
    /// one click away. `OpenInventory(gearTab)` opens it from elsewhere; with gearTab it goes to the
    /// store's locker screen instead. Local player UI; Esc or [I] closes it.
    /// </summary>
    public class InventoryUI : MonoBehaviour
    {
        /// <summary>
        /// Selects which builder Rebuild runs; the stored value stays across closes.
        /// </summary>
        private enum Tab { Stash, Gear }

        /// <summary>
        /// The last instance to run Awake; the static API goes through it.
        /// </summary>
        private static InventoryUI instance;

        private GameObject root;
        private RectTransform body;
        private Tab tab;
        private bool open;
        /// <summary>
        /// Set by MarkDirty and by the put-out handler, and cleared in Update just before it
        /// rebuilds. Several changes in one frame cost only one rebuild.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// The inventory whose InventoryChanged event is currently subscribed. It is non-null only
        /// between Open and Close.
        /// </summary>
        private PlayerInventory tracked;

        /// <summary>True while the panel is up.</summary>
        public static bool IsOpen => instance != null && instance.open;

        /// <summary>
        /// Runs once after the first scene loads. DontDestroyOnLoad keeps the object across later
        /// scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Skips creation when an InventoryUI already exists, for example one placed in the
            // scene, so no second instance is made.
            if (FindAnyObjectByType<InventoryUI>() != null) { return; }
            DontDestroyOnLoad(new GameObject("InventoryUI").AddComponent<InventoryUI>().gameObject);
        }

        private void Awake()
        {
            instance = this;
        }

        /// <summary>Opens the panel on the stash tab, or the store's locker screen for gear; does nothing if already open.</summary>
        public static void OpenInventory(bool gearTab = false)
        {
            // Refuses when there is no instance, the panel is already up, or there is no local
            // player; Open needs that player's PlayerInventory.
            if (instance == null || instance.open || PlayerInteractor.Local == null) { return; }
            // Another panel holds UI focus, so this one does not open on top of it.
            if (UiFocus.IsOpen) { return; }
            if (gearTab)
            {
                // The gear tab lives on the store's locker screen.
                StoreUI.Show(StoreUI.Kind.Locker, false);
                // Returns without setting open; the store screen owns focus from here.
                return;
            }
            instance.tab = Tab.Stash;
            instance.Open();
        }

        private void Update()
        {
            // Without a local player the inventory cannot be tracked, so an open panel is closed.
            if (PlayerInteractor.Local == null)
            {
                if (open) { Close(); }
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.iKey.wasPressedThisFrame)
            {
                if (open) { Close(); }
                else if (!UiFocus.IsOpen) { Open(); }
            }

            // The deferred rebuild runs only while the panel is visible; a closed panel is also
            // untracked.
            if (open && dirty)
            {
                dirty = false;
                Rebuild();
            }
        }

        private void OnDestroy()
        {
            // Drops the event subscription so the inventory keeps no handler pointing at a
            // destroyed component.
            Untrack();
        }

        private void Open()
        {
            // The UI hierarchy is built lazily on the first open and then only shown and hidden.
            if (root == null) { BuildShell(); }
            open = true;
            root.SetActive(true);
            // GetComponent can return null. Track then subscribes nothing and Rebuild leaves the
            // body empty.
            Track(PlayerInteractor.Local.GetComponent<PlayerInventory>());
            Rebuild();
            // Registers Close as this panel's close callback with UiFocus; Close pops the same
            // key.
            UiFocus.Push(this, Close);
            GameAudio.Play("pickup", 0.4f, 1f);
        }

        private void Close()
        {
            // Makes Close idempotent, since it can come from I, UiFocus, a tab button, or a lost
            // local player.
            if (!open) { return; }
            open = false;
            if (root != null) { root.SetActive(false); }
            Untrack();
            UiFocus.Pop(this);
        }

        private void Track(PlayerInventory inv)
        {
            // Removes any earlier subscription first, so reopening never adds MarkDirty twice.
            Untrack();
            tracked = inv;
            if (tracked != null) { tracked.InventoryChanged += MarkDirty; }
        }

        private void Untrack()
        {
            if (tracked != null) { tracked.InventoryChanged -= MarkDirty; }
            tracked = null;
        }

        private void MarkDirty()
        {
            dirty = true;
        }

        private void BuildShell()
        {
            // Full-screen root with a scrim, holding a centred 860x960 card.
            RectTransform rootRect = UiFactory.NewRect("InventoryUI", UiFactory.Overlay.transform);
            root = rootRect.gameObject;
            UiFactory.Stretch(rootRect, 0f);
            root.AddComponent<Image>().color = UiTheme.Scrim;

            Image card = UiFactory.MakePanel(rootRect, "Card", UiFactory.PanelColor);
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(860, 960));

            UiFactory.Place(UiFactory.MakeLabel(card.transform, "Inventory  -  [I] close", 36, TextAnchor.MiddleCenter,
                UiFactory.AccentColor).rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0, -10f), new Vector2(800, 48));

            // Three 250-wide buttons centred 270 apart, which leaves 20-unit gaps. The second and
            // third close this panel before opening the store screen, so focus passes between
            // panels instead of stacking.
            UiFactory.Place(UiFactory.MakeButton(card.transform, "Weed & joints", () => SwitchTab(Tab.Stash), new Vector2(250, 50))
                .transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-270f, -68f), new Vector2(250, 50));
            UiFactory.Place(UiFactory.MakeButton(card.transform, "Smoking gear", () => { Close(); StoreUI.Show(StoreUI.Kind.Locker, false); }, new Vector2(250, 50))
                .transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -68f), new Vector2(250, 50));
            UiFactory.Place(UiFactory.MakeButton(card.transform, "Wardrobe", () => { Close(); StoreUI.Show(StoreUI.Kind.Wardrobe, false); }, new Vector2(250, 50))
                .transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(270f, -68f), new Vector2(250, 50));

            // The scroll area fills the card, inset 24 at the sides, 20 at the bottom and 130 at
            // the top to clear the title and buttons. Rows are added into body.
            ScrollRect scroll = UiFactory.MakeScroll(card.transform, out body, 6f, 4);
            RectTransform scrollRect = scroll.transform as RectTransform;
            scrollRect.anchorMin = Vector2.zero;
            scrollRect.anchorMax = Vector2.one;
            scrollRect.offsetMin = new Vector2(24f, 20f);
            scrollRect.offsetMax = new Vector2(-24f, -130f);
            // Makes the scroll background transparent so the card colour shows through.
            scroll.GetComponent<Image>().color = new Color(0, 0, 0, 0);

            // Hidden until Open activates it.
            root.SetActive(false);
        }

        private void SwitchTab(Tab next)
        {
            tab = next;
            GameAudio.Play("click", 0.5f, 1f);
            Rebuild();
        }

        private void Rebuild()
        {
            // Empties body from the last child down. Rows from Unity's Destroy are only removed at
            // the end of the frame.
            for (int i = body.childCount - 1; i >= 0; i--)
            {
                Destroy(body.GetChild(i).gameObject);
            }
            PlayerInventory inv = tracked;
            // With nothing tracked the body stays empty.
            if (inv == null) { return; }
            if (tab == Tab.Stash) { BuildStash(inv); }
            else { BuildGear(inv); }
        }

        private Text Heading(string text)
        {
            Text t = UiFactory.MakeLabel(body, text, 24, TextAnchor.MiddleLeft, UiTheme.SunsetInk);
            // Fixes the height at 34 so the scroll layout stacks the headings.
            UiFactory.Fixed(t, 34f);
            return t;
        }

        /// <summary>
        /// A non-clickable row with a left label, which reads rich text and is inset 16, and a
        /// right label inset 16 from the right edge. Both stretch over the full row.
        /// </summary>
        private Image Row(Color color, float height, string left, string right, Color rightColor)
        {
            Image row = UiFactory.MakePanel(body, "Row", color);
            UiFactory.Fixed(row, height);
            Text leftText = UiFactory.MakeLabel(row.transform, left, 24, TextAnchor.MiddleLeft, UiTheme.Ink);
            leftText.supportRichText = true;
            UiFactory.Stretch(leftText.rectTransform, 0f);
            leftText.rectTransform.offsetMin = new Vector2(16, 0);
            Text rightText = UiFactory.MakeLabel(row.transform, right, 26, TextAnchor.MiddleRight, rightColor);
            UiFactory.Stretch(rightText.rectTransform, 0f);
            rightText.rectTransform.offsetMax = new Vector2(-16, 0);
            return row;
        }

        /// <summary>
        /// Puts a 60x60 texture at the row's left edge, 6 units in. IconSlot of 78 therefore leaves
        /// 12 units between the icon and the text.
        /// </summary>
        private static void Icon(Transform parent, Texture texture)
        {
            UiFactory.Place(UiFactory.MakeRaw(parent, texture).rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(6f, 0f), new Vector2(60f, 60f));
        }

        private const float IconSlot = 78f;

        private void BuildStash(PlayerInventory inv)
        {
            Heading("Weed  -  " + inv.GetTotalGrams().ToString("0.#") + " g total");
            int pouches = 0;
            for (int i = 0; i < inv.stacks.Count; i++)
            {
                WeedStack stack = inv.stacks[i];
                // Near-empty stacks at or below 0.001 g get no row and are not counted in pouches.
                if (stack.grams <= 0.001f) { continue; }
                StrainEffect def = StrainDatabase.Get(stack.strainId);
                Image row = Row(UiTheme.RowTint(def.tintColor, 0.121f), 66f,
                    def.strainId + "  <size=16><color=#7a6660>" + def.kind + "</color></size>",
                    stack.grams.ToString("0.#") + " g", UiTheme.Ink);
                // The first Text found is the left label, which Row creates first. Moving it right
                // makes room for the icon.
                row.GetComponentInChildren<Text>().rectTransform.offsetMin = new Vector2(IconSlot, 0f);
                Icon(row.transform, ItemIcons.Bud(stack.strainId));
                pouches++;
            }
            if (pouches == 0)
            {
                UiFactory.Fixed(UiFactory.MakeLabel(body, "No weed. Text the dealer on your phone [Tab].", 22,
                    TextAnchor.MiddleLeft, UiTheme.InkSoft), 40f);
            }

            PlayerSmoking smoking = inv.GetComponent<PlayerSmoking>();
            if (smoking != null && smoking.Holding)
            {
                Heading("In your hand");
                // A button with empty text, whose label is restyled below. Clicking only requests
                // put-out, then sets dirty so the next Update redraws this section.
                Button held = UiFactory.MakeButton(body, "", () =>
                {
                    smoking.RequestPutOut();
                    GameAudio.Play("click", 0.5f, 1f);
                    dirty = true;
                }, new Vector2(0, 66));
                UiFactory.Fixed(held, 66f);
                held.GetComponent<Image>().color = UiTheme.RowTint(UiTheme.Sunset, 0.3f);
                Text heldText = held.GetComponentInChildren<Text>();
                heldText.supportRichText = true;
                heldText.alignment = TextAnchor.MiddleLeft;
                heldText.fontSize = 24;
                heldText.text = "Lit " + JointId.Label(smoking.HeldStrain, false) +
                    " joint  <size=16><color=#7a6660>" + (smoking.HeldLeft * 100f).ToString("0") + "% left</color></size>";
                heldText.rectTransform.offsetMin = new Vector2(IconSlot, 0f);
                Icon(held.transform, ItemIcons.Joint(JointId.WithLeft(smoking.HeldStrain, smoking.HeldLeft), smoking.HeldPaper));
                Text putOut = UiFactory.MakeLabel(held.transform, "Put it out", 22, TextAnchor.MiddleRight, UiTheme.SunsetInk);
                UiFactory.Stretch(putOut.rectTransform, 0f);
                putOut.rectTransform.offsetMax = new Vector2(-16, 0);
            }

            Heading("Joints  -  " + inv.JointCount + "  (click one to light it next with [H])");
            string nextUp = inv.PeekLastJointStrain();
            Color pack = inv.EquippedPapers.color;
            int joints = 0;
            HashSet<string> shown = new HashSet<string>();
            // Walks the joints from the end so the newest strain comes first. The HashSet gives
            // each key one row, and CountJoints supplies the total.
            for (int i = inv.joints.Count - 1; i >= 0; i--)
            {
                string key = inv.joints[i];
                if (!shown.Add(key)) { continue; }
                StrainEffect def = StrainDatabase.Get(key);
                int count = inv.CountJoints(key);
                bool isNext = key == nextUp;
                string strain = key;
                // The click stores the captured strain as the preferred next joint, then rebuilds
                // at once instead of waiting for dirty.
                Button row = UiFactory.MakeButton(body, "", () =>
                {
                    inv.PreferredJointStrain = strain;
                    GameAudio.Play("click", 0.5f, 1f);
                    Rebuild();
                }, new Vector2(0, 66));
                UiFactory.Fixed(row, 66f);
                // The next-up row gets tint strength 0.45 x 0.55 = 0.2475; the others get 0.2 x
                // 0.55 = 0.11.
                row.GetComponent<Image>().color = UiTheme.RowTint(def.tintColor, (isNext ? 0.45f : 0.2f) * 0.55f);
                Text rowText = row.GetComponentInChildren<Text>();
                rowText.supportRichText = true;
                rowText.alignment = TextAnchor.MiddleLeft;
                rowText.fontSize = 24;
                rowText.text = JointId.Label(key, true) +
                    "  <size=16><color=#7a6660>" + def.kind + "  -  " + def.highDuration.ToString("0") + "s high</color></size>";
                rowText.rectTransform.offsetMin = new Vector2(IconSlot, 0f);
                Icon(row.transform, ItemIcons.Joint(key, pack));
                // For example, "next up   x3" in sunset ink for the preferred strain, and plain
                // "x3" for the others.
                Text tag = UiFactory.MakeLabel(row.transform, (isNext ? "next up   " : string.Empty) + "x" + count, 24,
                    TextAnchor.MiddleRight, isNext ? UiTheme.SunsetInk : UiTheme.Ink);
                UiFactory.Stretch(tag.rectTransform, 0f);
                tag.rectTransform.offsetMax = new Vector2(-16, 0);
                joints++;
            }
            if (joints == 0)
            {
                UiFactory.Fixed(UiFactory.MakeLabel(body, "No joints. Roll one at a rolling tray ([R] sets your own tray down).", 22,
                    TextAnchor.MiddleLeft, UiTheme.InkSoft), 40f);
            }
        }

        private void BuildGear(PlayerInventory inv)
        {
            // Fixed slot order matched by index to slotNames. Each slot scans the whole
            // GearDatabase and keeps only the items with that slot.
            GearSlot[] slots = { GearSlot.Grinder, GearSlot.Papers, GearSlot.Mat, GearSlot.Piece };
            string[] slotNames = { "Grinders  (bigger = fewer twists)", "Rolling papers  (thriftier = less weed per joint)",
                "Rolling mats  (faster rolling)", "Bongs  ([B] rips a big hit)" };
            for (int s = 0; s < slots.Length; s++)
            {
                Heading(slotNames[s]);
                foreach (GearItem item in GearDatabase.All)
                {
                    if (item.slot != slots[s]) { continue; }
                    bool owned = inv.OwnsGear(item.id);
                    bool equipped = inv.IsEquipped(item.id);
                    string gearId = item.id;
                    // Calls RequestEquipGear and plays a click; unlike the put-out button, this
                    // handler neither sets dirty nor rebuilds.
                    Button row = UiFactory.MakeButton(body, "", () =>
                    {
                        inv.RequestEquipGear(gearId);
                        GameAudio.Play("click", 0.5f, 1f);
                    }, new Vector2(0, 52));
                    UiFactory.Fixed(row, 52f);
                    // Only owned, unequipped items can be clicked. Equipped rows use the item
                    // colour at strength 0.2475, other owned rows use Sand, and unowned rows use
                    // RowOff.
                    row.interactable = owned && !equipped;
                    row.GetComponent<Image>().color = equipped ? UiTheme.RowTint(item.color, 0.45f * 0.55f)
                        : owned ? UiTheme.Sand : UiTheme.RowOff;
                    Text rowText = row.GetComponentInChildren<Text>();
                    rowText.supportRichText = true;
                    rowText.alignment = TextAnchor.MiddleLeft;
                    rowText.fontSize = 22;
                    rowText.text = item.name + "  <size=15><color=#7a6660>" + item.blurb + "</color></size>";
                    rowText.rectTransform.offsetMin = new Vector2(16, 0);
                    // The right-hand tag follows the same three states as the row colour.
                    string tag = equipped ? "EQUIPPED" : owned ? "Equip" : "Buy in a shop";
                    Text rowTag = UiFactory.MakeLabel(row.transform, tag, 20, TextAnchor.MiddleRight,
                        equipped ? UiTheme.SunsetInk : owned ? UiTheme.Ink : UiTheme.InkSoft);
                    UiFactory.Stretch(rowTag.rectTransform, 0f);
                    rowTag.rectTransform.offsetMax = new Vector2(-16, 0);
                }
            }
        }
    }
}
