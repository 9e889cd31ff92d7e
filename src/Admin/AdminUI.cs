/*
 * Builds and runs a host-only admin panel for the game, opened and closed with F1 and made of tabs
 * whose buttons mostly call methods on the local PlayerAdmin. Bootstrap creates one persistent
 * instance after the first scene loads. While the panel is open, Update refreshes the footer stats
 * and the target bar every frame. Open builds the shell once, then fills the "Applies to" bar and
 * the tab body. Switching tab or target tears the body down and rebuilds it. Admin.Target picks
 * who the commands reach: 0 means the local player, uint.MaxValue means everyone, and any other
 * value is an avatar netId.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Player;
using WeedGame.UI;
using WeedGame.World;

namespace WeedGame.Admin
{
    public class AdminUI : MonoBehaviour
    {
        /// <summary>
        /// These UI references are created by BuildShell and stay null until the panel is first
        /// opened.
        /// </summary>
        private GameObject root;
        private RectTransform body;
        private Text footer;
        private InputField amountInput;
        private RectTransform targetBar;

        private enum Tab { Money, Items, World, Player, Powers, Dealer }
        /// <summary>
        /// The selected tab lives on the instance, so reopening the panel shows the last tab used.
        /// </summary>
        private Tab tab = Tab.Money;
        /// <summary>
        /// Instance flag that Open and Close keep in step with the static IsOpen, which other code
        /// can read without finding this component.
        /// </summary>
        private bool open;

        public static bool IsOpen { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Skips creation when an AdminUI already exists, so there is never a second F1
            // handler.
            if (Object.FindAnyObjectByType<AdminUI>() != null) return;
            DontDestroyOnLoad(new GameObject("AdminUI").AddComponent<AdminUI>().gameObject);
        }

        /// <summary>Only the host sees it.</summary>
        public static bool Available => PlayerAdmin.Local != null && PlayerAdmin.Local.IsHostPlayer;

        public static void OpenAdmin()
        {
            var ui = Object.FindAnyObjectByType<AdminUI>();
            // Returns quietly when there is no instance, the panel is already open, or another
            // panel holds UiFocus.
            if (ui == null || ui.open || UiFocus.IsOpen) return;
            if (!Available)
            {
                return;
            }
            ui.Open();
        }

        private void Update()
        {
            // Without a local interactor the panel is forced shut and F1 is ignored.
            if (PlayerInteractor.Local == null)
            {
                if (open) Close();
                return;
            }

            var kb = Keyboard.current;
            if (kb != null && kb.f1Key.wasPressedThisFrame)
            {
                // Opening goes through OpenAdmin, so the host and focus checks run on every F1
                // press.
                if (open) Close(); else OpenAdmin();
            }

            if (open && footer != null) footer.text = FooterText();
            // Called every frame, but it stays cheap because it returns early unless the join,
            // leave or target signature has changed.
            if (open) RefreshTargets(false);
        }

        /// <summary>
        /// The last signature RefreshTargets built the bar from. Open passes force, so this
        /// starting value never blocks the first build.
        /// </summary>
        private string targetSignature = string.Empty;

        /// <summary>
        /// Combines the current target and every avatar's netId and name, for example
        /// "0|12Alice,15Bob,". A join, a leave, a rename or a new target all give a different
        /// string.
        /// </summary>
        private static string TargetSignature()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Admin != null ? Admin.Target : 0).Append('|');
            foreach (var p in Avatar.PlayerAvatar.All)
            {
                if (p == null) continue;
                sb.Append(p.netId).Append(p.PlayerName).Append(',');
            }
            return sb.ToString();
        }

        /// <summary>By-name target picker. It tracks joins and leaves and
        /// rebuilds only when that signature actually changes.</summary>
        private void RefreshTargets(bool force)
        {
            if (targetBar == null || Admin == null) return;
            // The special values 0 and uint.MaxValue are never looked up in the avatar list. Only
            // a concrete netId can go stale.
            if (Admin.Target != 0 && Admin.Target != uint.MaxValue && !PlayerExists(Admin.Target))
                Admin.Target = 0;                             // target left: fall back to self

            string sig = TargetSignature();
            // The stale-target reset above runs before this early return, so a departed target is
            // dropped even when the bar is not redrawn.
            if (!force && sig == targetSignature) return;
            targetSignature = sig;

            // Destroys the children from last to first, so removing one never shifts the index of
            // a child still waiting to be destroyed.
            for (int i = targetBar.childCount - 1; i >= 0; i--) Destroy(targetBar.GetChild(i).gameObject);

            var lbl = UiFactory.MakeLabel(targetBar, "Applies to:", 22, TextAnchor.MiddleLeft, UiTheme.SunsetInk);
            UiFactory.Place(lbl.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0), new Vector2(120, 40));

            // Buttons start at x = 128, just right of the 120-wide label plus an 8 px gap. Each
            // AddTargetButton call moves x along.
            float x = 128f;
            AddTargetButton("Me", 0, ref x);
            AddTargetButton("Everyone", uint.MaxValue, ref x);
            foreach (var p in Avatar.PlayerAvatar.All)
            {
                // The local player is left out because the "Me" button already stands for them as
                // target 0.
                if (p == null || p.isLocalPlayer) continue;
                string name = string.IsNullOrEmpty(p.PlayerName) ? "Player " + p.netId : p.PlayerName;
                AddTargetButton(name, p.netId, ref x);
            }
        }

        private static bool PlayerExists(uint netId)
        {
            foreach (var p in Avatar.PlayerAvatar.All)
                if (p != null && p.netId == netId) return true;
            return false;
        }

        private void AddTargetButton(string name, uint id, ref float x)
        {
            bool on = Admin.Target == id;
            // The width grows with the text length and is clamped. "Everyone" gives 8*15+34 = 154.
            // "Me" gives 64, raised to 90. A 20-character name gives 334, cut to 200.
            float w = Mathf.Clamp(name.Length * 15f + 34f, 90f, 200f);
            var b = UiFactory.MakeButton(targetBar, name, () =>
            {
                Admin.Target = id;
                GameAudio.Play("click", 0.5f, 1f);
                // The forced refresh recolours the highlighted button. Rebuild is needed because
                // headings show TargetName and the Powers tab changes its layout with the target.
                RefreshTargets(true);
                Rebuild();
            }, new Vector2(w, 40f));
            b.GetComponentInChildren<Text>().fontSize = 21;
            UiFactory.Place((RectTransform)b.transform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(x, 0), new Vector2(w, 40f));
            var bimg = b.GetComponent<Image>();
            // The selected target is drawn in Sunset, and all others in Sand.
            if (bimg != null) bimg.color = on ? UiTheme.Sunset : UiTheme.Sand;
            x += w + 8f;
        }

        private void Open()
        {
            // The shell is built once, and later opens only show it again.
            if (root == null) BuildShell();
            open = true;
            IsOpen = true;
            root.SetActive(true);
            RefreshTargets(true);
            Rebuild();
            // Registers this panel with Close as its callback. Close pops it again, so these two
            // calls must stay paired.
            UiFocus.Push(this, Close);
            GameAudio.Play("phone", 0.4f, 1f);
        }

        private void Close()
        {
            // The guard makes a repeated Close do nothing, so UiFocus.Pop runs once for each Push.
            if (!open) return;
            open = false;
            IsOpen = false;
            if (root != null) root.SetActive(false);
            UiFocus.Pop(this);
        }

        private void BuildShell()
        {
            var o = UiFactory.NewRect("AdminUI", UiFactory.Overlay.transform);
            root = o.gameObject;
            UiFactory.Stretch(o);
            // A full-screen scrim sits behind the card.
            root.AddComponent<Image>().color = UiTheme.Scrim;

            var card = UiFactory.MakePanel(o, "Card", UiFactory.PanelColor);
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1120f, 900f));

            var title = UiFactory.MakeLabel(card.transform, "Developer toolbox  -  [F1] close   (owner only)", 34, TextAnchor.MiddleCenter, UiTheme.TealDeep);
            UiFactory.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -10), new Vector2(1000, 46));

            var tabs = new[] { "Money", "Items", "World", "Player", "Powers", "Dealer" };
            for (int i = 0; i < tabs.Length; i++)
            {
                int index = i;
                var b = UiFactory.MakeButton(card.transform, tabs[i], () => { tab = (Tab)index; GameAudio.Play("click", 0.5f, 1f); Rebuild(); }, new Vector2(170, 46));
                // Spreads six buttons evenly around the card centre: i = 0 gives -450, i = 5 gives
                // +450, with 180 px between buttons.
                UiFactory.Place((RectTransform)b.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2((i - 2.5f) * 180f, -66f), new Vector2(170, 46));
            }

            // "Applies to" strip.
            targetBar = UiFactory.NewRect("TargetBar", card.transform);
            targetBar.anchorMin = new Vector2(0f, 1f);
            targetBar.anchorMax = new Vector2(1f, 1f);
            targetBar.pivot = new Vector2(0.5f, 1f);
            targetBar.anchoredPosition = new Vector2(0f, -118f);
            // With stretched horizontal anchors, -48 leaves 24 px on each side. The strip sits 118
            // px below the card top, under the tab row.
            targetBar.sizeDelta = new Vector2(-48f, 46f);

            body = UiFactory.NewRect("Body", card.transform);
            body.anchorMin = Vector2.zero; body.anchorMax = Vector2.one;
            // The body keeps 56 px at the bottom for the footer and 172 px at the top for the
            // title, tabs and target bar.
            body.offsetMin = new Vector2(24f, 56f);
            body.offsetMax = new Vector2(-24f, -172f);

            footer = UiFactory.MakeLabel(card.transform, string.Empty, 20, TextAnchor.MiddleLeft, UiTheme.InkSoft);
            UiFactory.Place(footer.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 10), new Vector2(1070, 36));

            // Stays hidden until Open activates it.
            root.SetActive(false);
        }

        private string FooterText()
        {
            var interactor = PlayerInteractor.Local;
            var eco = interactor != null ? interactor.GetComponent<PlayerEconomy>() : null;
            var inv = interactor != null ? interactor.GetComponent<PlayerInventory>() : null;
            var p = interactor != null ? interactor.transform.position : Vector3.zero;
            // Maps CurrentT, taken to run from 0 to 1, onto clock hours with T = 0 at 06:00. For
            // example, 0.25 gives 12:00, 0.75 gives 24 % 24 = 00:00, and 0.48 gives 17.52, shown
            // as 17:31.
            float hours = (DayNightCycle.CurrentT * 24f + 6f) % 24f;
            // Minutes come from the fractional hour. The fps figure uses unscaled delta time, and
            // the 0.0001 floor prevents a division by zero.
            return string.Format("${0}   earned ${1}   weed {2:0.#} g   joints {3}   |   pos {4:0} {5:0} {6:0}   |   time {7:00}:{8:00}   |   {9:0} fps",
                eco != null ? eco.Money : 0, eco != null ? eco.LifetimeEarned : 0,
                inv != null ? inv.GetTotalGrams() : 0f, inv != null ? inv.JointCount : 0,
                p.x, p.y, p.z, (int)hours, (int)((hours % 1f) * 60f), 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime));
        }

        private void Rebuild()
        {
            // Every tab starts from an empty body. The vertical layout is added only on the first
            // rebuild.
            for (int i = body.childCount - 1; i >= 0; i--) Destroy(body.GetChild(i).gameObject);
            if (body.GetComponent<VerticalLayoutGroup>() == null) UiFactory.VerticalStack(body, 8f);

            switch (tab)
            {
                case Tab.Money: BuildMoney(); break;
                case Tab.Items: BuildItems(); break;
                case Tab.World: BuildWorld(); break;
                case Tab.Player: BuildPlayer(); break;
                case Tab.Powers: BuildPowers(); break;
                case Tab.Dealer: BuildDealer(); break;
            }
        }

        private void Heading(string text)
        {
            var t = UiFactory.MakeLabel(body, text, 24, TextAnchor.MiddleLeft, UiTheme.SunsetInk);
            UiFactory.Fixed(t, 34f);
        }

        /// <summary>
        /// 1072 is the body width: the 1120 card minus 24 px on each side. Four columns give cells
        /// (1072 - 24) / 4 = 262 wide. The rows argument only sets the reserved height, rows *
        /// (cellHeight + 8), and does not limit how many buttons are added.
        /// </summary>
        private RectTransform Grid(int columns, float cellHeight, int rows)
        {
            var go = UiFactory.NewRect("Grid", body);
            var grid = go.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2((1072f - (columns - 1) * 8f) / columns, cellHeight);
            grid.spacing = new Vector2(8f, 8f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
            UiFactory.Fixed(go, rows * (cellHeight + 8f));
            return go;
        }

        private void Btn(RectTransform grid, string label, UnityEngine.Events.UnityAction action)
        {
            // The grid's cell size controls the final button size, so the 100x44 passed here is
            // only an initial size.
            var b = UiFactory.MakeButton(grid, label, () => { GameAudio.Play("click", 0.5f, 1f); action(); }, new Vector2(100, 44));
            b.GetComponentInChildren<Text>().fontSize = 22;
        }

        /// <summary>
        /// Null when no local PlayerAdmin exists. RefreshTargets and TargetName check for that
        /// case.
        /// </summary>
        private static PlayerAdmin Admin => PlayerAdmin.Local;

        // ---------- tabs ----------

        private void BuildMoney()
        {
            Heading("Wallet  -  " + TargetName());
            // Eight buttons exactly fill this 4x2 grid.
            var grid = Grid(4, 46f, 2);
            Btn(grid, "+ $100", () => Admin.AddMoney(100));
            Btn(grid, "+ $1,000", () => Admin.AddMoney(1000));
            Btn(grid, "+ $10,000", () => Admin.AddMoney(10000));
            Btn(grid, "Set $0", () => Admin.SetMoney(0));
            Btn(grid, "- $100", () => Admin.AddMoney(-100));
            Btn(grid, "- $1,000", () => Admin.AddMoney(-1000));
            Btn(grid, "Set $500", () => Admin.SetMoney(500));
            Btn(grid, "Set $99,999", () => Admin.SetMoney(99999));

            Heading("Lifetime earnings (unlocks strains: 150 / 260 / 330 / 400 / 650)");
            var grid2 = Grid(4, 46f, 2);
            Btn(grid2, "Earned 0", () => Admin.SetEarned(0));
            Btn(grid2, "Earned 150", () => Admin.SetEarned(150));
            Btn(grid2, "Earned 400", () => Admin.SetEarned(400));
            Btn(grid2, "Earned 650", () => Admin.SetEarned(650));
            Btn(grid2, "Earned 1,000", () => Admin.SetEarned(1000));
            Btn(grid2, "Earned 5,000", () => Admin.SetEarned(5000));

            Heading("Custom amount");
            var row = UiFactory.NewRect("CustomRow", body);
            UiFactory.Fixed(row, 52f);
            // amountInput is replaced each time the Money tab is built. The lambdas below read its
            // text when clicked, not when built.
            amountInput = UiFactory.MakeInput(row, "amount, e.g. 250", new Vector2(260, 46));
            UiFactory.Place((RectTransform)amountInput.transform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0), new Vector2(260, 46));
            amountInput.contentType = InputField.ContentType.IntegerNumber;
            // Text that does not parse, such as an empty field, makes the button do nothing.
            AddRowButton(row, "Add", 280f, () => { if (int.TryParse(amountInput.text, out int v)) Admin.AddMoney(v); });
            AddRowButton(row, "Set money", 460f, () => { if (int.TryParse(amountInput.text, out int v)) Admin.SetMoney(v); });
            AddRowButton(row, "Set earned", 640f, () => { if (int.TryParse(amountInput.text, out int v)) Admin.SetEarned(v); });
        }

        private void AddRowButton(RectTransform row, string label, float x, UnityEngine.Events.UnityAction action)
        {
            var b = UiFactory.MakeButton(row, label, () => { GameAudio.Play("click", 0.5f, 1f); action(); }, new Vector2(170, 46));
            b.GetComponentInChildren<Text>().fontSize = 22;
            UiFactory.Place((RectTransform)b.transform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(x, 0), new Vector2(170, 46));
        }

        private void BuildItems()
        {
            Heading("Weed and joints (per strain)  -  " + TargetName());
            // One row per strain. The id is copied into a local for each iteration, so each row's
            // closures keep their own strain.
            foreach (var s in StrainDatabase.All)
            {
                string id = s.strainId;
                var row = UiFactory.NewRect("StrainRow", body);
                UiFactory.Fixed(row, 46f);
                var lbl = UiFactory.MakeLabel(row, id, 22, TextAnchor.MiddleLeft, Color.Lerp(UiTheme.Ink, s.tintColor, 0.45f));
                UiFactory.Place(lbl.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(4, 0), new Vector2(230, 40));
                AddSmall(row, "+1 g", 250f, () => Admin.GiveWeed(id, 1f));
                AddSmall(row, "+3.5 g", 370f, () => Admin.GiveWeed(id, 3.5f));
                AddSmall(row, "+14 g", 490f, () => Admin.GiveWeed(id, 14f));
                AddSmall(row, "+1 joint", 640f, () => Admin.GiveJoints(id, 1));
                AddSmall(row, "+5 joints", 790f, () => Admin.GiveJoints(id, 5));
            }
            Heading("Everything");
            var g2 = Grid(3, 46f, 2);
            Btn(g2, "Clear weed + joints", () => Admin.ClearItems());
            Btn(g2, "Unlock ALL gear", () => Admin.SetGear(true));
            Btn(g2, "Reset gear", () => Admin.SetGear(false));
            // Each strain is sent as a separate GiveWeed call to the current target. The joint
            // button below works the same way.
            Btn(g2, "10 g of every strain", () => { foreach (var s in StrainDatabase.All) Admin.GiveWeed(s.strainId, 10f); });
            Btn(g2, "3 joints of every strain", () => { foreach (var s in StrainDatabase.All) Admin.GiveJoints(s.strainId, 3); });
        }

        private void AddSmall(RectTransform row, string label, float x, UnityEngine.Events.UnityAction action)
        {
            var b = UiFactory.MakeButton(row, label, () => { GameAudio.Play("click", 0.5f, 1f); action(); }, new Vector2(110, 40));
            b.GetComponentInChildren<Text>().fontSize = 20;
            UiFactory.Place((RectTransform)b.transform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(x, 0), new Vector2(110, 40));
        }

        private void BuildWorld()
        {
            Heading("Time of day");
            var g = Grid(4, 46f, 1);
            // These values use the same T scale the footer converts: 0 shows 06:00, 0.25 shows
            // 12:00, 0.48 shows about 17:31, and 0.75 shows 00:00.
            Btn(g, "Sunrise", () => Admin.SetTime(0.00f));
            Btn(g, "Noon", () => Admin.SetTime(0.25f));
            Btn(g, "Sunset", () => Admin.SetTime(0.48f));
            Btn(g, "Midnight", () => Admin.SetTime(0.75f));

            Heading("Weather");
            var g2 = Grid(4, 46f, 1);
            // -1 is passed for Auto, and 0 to 2 pick a specific weather.
            Btn(g2, "Auto", () => Admin.SetWeather(-1));
            Btn(g2, "Clear", () => Admin.SetWeather(0));
            Btn(g2, "Cloudy", () => Admin.SetWeather(1));
            Btn(g2, "Rain", () => Admin.SetWeather(2));

            Heading("Casino boat (The Lucky Tide)");
            var g3 = Grid(4, 46f, 1);
            // CasinoMode codes as used here: 2 sails in, 1 docks at once, 3 sends the boat away,
            // and -1 returns to the schedule.
            Btn(g3, "Sail in now", () => Admin.CasinoMode(2));
            Btn(g3, "Dock instantly", () => Admin.CasinoMode(1));
            Btn(g3, "Send away", () => Admin.CasinoMode(3));
            Btn(g3, "Schedule", () => Admin.CasinoMode(-1));

            Heading("Teleport");
            var spots = new System.Collections.Generic.List<MapLandmark>();
            // Only landmarks flagged Teleport are listed, sorted by ordinal label comparison so
            // the button order stays the same between rebuilds.
            foreach (var m in MapLandmark.All)
                if (m != null && m.Teleport) spots.Add(m);
            spots.Sort((a, b) => string.CompareOrdinal(a.Label, b.Label));

            // (count + 4) / 4 rounds up (count + 1) / 4, keeping a cell for the extra house
            // button. For example, 7 spots give 2 rows and 8 spots give 3.
            var g4 = Grid(4, 44f, (spots.Count + 4) / 4);
            foreach (var spot in spots)
            {
                // The position is captured when the tab is built. A landmark that moves later is
                // not followed.
                var p = spot.transform.position;
                Btn(g4, spot.Label, () => TeleportTo(p.x, p.z, 0f));
            }

            // Moves the local controller directly and not through Admin, so the chosen target
            // makes no difference. The panel closes even when no BeachHouse object is found.
            Btn(g4, "Inside the house", () =>
            {
                var controller = LocalController();
                if (controller != null)
                {
                    Close();
                    var house = GameObject.Find("BeachHouse");
                    if (house != null)
                        controller.Teleport(house.transform.TransformPoint(new Vector3(1f, 0.5f, -1.5f)), house.transform.eulerAngles.y);
                }
            });
        }

        private static PlayerController LocalController()
        {
            return PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponent<PlayerController>() : null;
        }

        /// <summary>Drop on the ground at a map point (raycast, so you do not land in terrain).</summary>
        private void TeleportTo(float x, float z, float yaw)
        {
            var controller = LocalController();
            if (controller == null) return;
            float y = 2f;
            // Casts from y = 400 straight down for 800 units on all layers, ignoring triggers, and
            // lands 0.3 above the hit. When nothing is hit, it falls back to y = 2.
            if (Physics.Raycast(new Vector3(x, 400f, z), Vector3.down, out var hit, 800f, ~0, QueryTriggerInteraction.Ignore))
                y = hit.point.y + 0.3f;
            // The panel closes before the controller is moved.
            Close();
            controller.Teleport(new Vector3(x, y, z), yaw);
        }

        private void BuildPlayer()
        {
            Heading("Effects  -  " + TargetName());
            var g = Grid(4, 46f, 1);
            // "Sober up" calls SetStoned with level 0 and an empty strain id.
            Btn(g, "Sober up", () => Admin.SetStoned(0f, string.Empty));
            Btn(g, "Give munchies", () => Admin.GiveMunchies());
            Btn(g, "Feed", () => Admin.FeedPlayer());

            Heading("Jobs + neighbour gigs  -  " + TargetName());
            var g2 = Grid(4, 46f, 2);
            Btn(g2, "Neighbour gig", () => Admin.NeighbourGig(-1));
            Btn(g2, "Gig: groceries", () => Admin.NeighbourGig(0));
            Btn(g2, "Gig: find the cat", () => Admin.NeighbourGig(1));
            Btn(g2, "Gig: fix the fence", () => Admin.NeighbourGig(2));
            Btn(g2, "Job rank: Regular", () => Admin.JobRank(1));
            Btn(g2, "Job rank: Pro", () => Admin.JobRank(2));

            Heading("Stoned level (keeps your last strain)");
            var g3 = Grid(4, 46f, 1);
            Btn(g3, "Buzzed", () => Admin.SetStoned(0.25f, string.Empty));
            Btn(g3, "Stoned", () => Admin.SetStoned(0.55f, string.Empty));
            Btn(g3, "Baked", () => Admin.SetStoned(0.90f, string.Empty));
            // Levels are passed straight to SetStoned. "Green out" uses 1.12, above the 0.90 used
            // for "Baked".
            Btn(g3, "Green out", () => Admin.SetStoned(1.12f, string.Empty));

            Heading("Get high right now on a strain (no joint used)");
            var g4 = Grid(3, 46f, 2);
            foreach (var s in StrainDatabase.All)
            {
                string id = s.strainId;
                // Closes the panel, then sets level 0.6 with this button's strain id.
                Btn(g4, id, () => { Close(); Admin.SetStoned(0.6f, id); });
            }
        }

        private static string TargetName()
        {
            // With no PlayerAdmin the target counts as 0, so names read "me".
            uint t = Admin != null ? Admin.Target : 0;
            if (t == 0) return "me";
            if (t == uint.MaxValue) return "everyone";
            foreach (var p in Avatar.PlayerAvatar.All)
                if (p != null && p.netId == t) return string.IsNullOrEmpty(p.PlayerName) ? "player " + t : p.PlayerName;
            return "player " + t;
        }

        private void BuildPowers()
        {
            var controller = LocalController();
            // Only target 0 counts as self. "Everyone" gets the Move / remove section, but not
            // Kick.
            bool self = Admin.Target == 0;
            Heading("Powers for  " + TargetName());

            var g = Grid(4, 46f, 1);
            Btn(g, "Give FLY", () => Admin.SetFly(true));
            Btn(g, "Take fly away", () => Admin.SetFly(false));
            Btn(g, "Freeze", () => Admin.SetFrozen(true));
            Btn(g, "Unfreeze", () => Admin.SetFrozen(false));

            Heading("Walking / cycling speed");
            var g2 = Grid(5, 46f, 1);
            Btn(g2, "Normal", () => Admin.SetSpeed(1f));
            Btn(g2, "x2", () => Admin.SetSpeed(2f));
            Btn(g2, "x4", () => Admin.SetSpeed(4f));
            Btn(g2, "x8", () => Admin.SetSpeed(8f));
            Btn(g2, "Slow x0.5", () => Admin.SetSpeed(0.5f));

            Heading("Jump height");
            var g3 = Grid(5, 46f, 1);
            Btn(g3, "Normal", () => Admin.SetJump(1f));
            Btn(g3, "x2", () => Admin.SetJump(2f));
            Btn(g3, "x4", () => Admin.SetJump(4f));
            Btn(g3, "x8", () => Admin.SetJump(8f));

            Heading("Reset");
            var g4 = Grid(4, 46f, 1);
            Btn(g4, "Reset all powers", () => Admin.ResetPowers());

            if (!self)
            {
                Heading("Move / remove");
                var g5 = Grid(4, 46f, 1);
                Btn(g5, "Bring to me", () => Admin.BringToMe());
                Btn(g5, "Go to them", () => { Admin.GoToThem(); Close(); });
                // Kick is offered only when a single other player is the target.
                if (Admin.Target != uint.MaxValue)
                    Btn(g5, "Kick", () => Admin.Kick());
            }
            else
            {
                Heading("Me: free-fly right now");
                var g5 = Grid(4, 46f, 1);
                // The label shows the flying state when the tab was built. The click calls Rebuild
                // so the label matches the new state.
                Btn(g5, controller != null && controller.IsFlying ? "Fly: ON (turn off)" : "Fly / noclip", () =>
                {
                    if (controller != null) controller.SetFlying(!controller.IsFlying);
                    Rebuild();
                });
                // This local speed boost goes straight to the controller and is separate from the
                // Admin.SetSpeed buttons above.
                Btn(g5, "Speed boost x2 (local)", () => { if (controller != null) controller.SetSpeedBoost(2f); });
                Btn(g5, "Boost off", () => { if (controller != null) controller.SetSpeedBoost(1f); });
            }
        }

        private void BuildDealer()
        {
            Heading("Summon the dealer (ignores unlock requirements)");
            var g = Grid(3, 46f, 2);
            foreach (var s in StrainDatabase.All)
            {
                string id = s.strainId;
                // The second argument is false here. The "Send the dealer away" button below
                // passes true, and an empty strain id is used for "Any strain".
                Btn(g, id, () => Admin.SummonDealer(id, false));
            }

            Heading("Other");
            var g2 = Grid(3, 46f, 1);
            Btn(g2, "Any strain", () => Admin.SummonDealer(string.Empty, false));
            Btn(g2, "Send the dealer away", () => Admin.SummonDealer(string.Empty, true));
        }
    }
}
