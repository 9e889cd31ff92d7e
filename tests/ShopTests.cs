/*
 * Plays the hosted game through its own UI. GameRun boots and hosts, then each test moves the
 * local player up to a counter or tray, presses keys and clicks buttons found by their text. It
 * then checks money, inventory, menus and notices on the local player's components. Row matches a
 * button text by its start, while FindButton needs the whole label. The rolling test steers the
 * real mouse frame by frame in the tray's flat coordinates, reading the session's live state to
 * pick each stroke.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WeedGame.Dealer;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Interaction.Tray;
using WeedGame.Player;
using WeedGame.UI;
using Xunit;

namespace WeedGame.Tests
{
    /// <summary>The shops, the phone, the dealer, the rolling tray and your own tray, through host's layout.</summary>
    public class ShopTests
    {
        /// <summary>A shown button whose text starts with the label (list rows add a hint line under it).</summary>
        static Button Row(string label) => Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.isActiveAndEnabled && b.GetComponentsInChildren<Text>().Any(t => t.text != null && t.text.StartsWith(label)));

        /// <summary>
        /// Puts the player 1.5 behind the counter on z and a little above it, facing a point 0.8
        /// over it, so the interaction prompt targets that counter. If several objects of type T
        /// exist, FindAnyObjectByType picks one of them.
        /// </summary>
        static void AtCounter<T>(GameRun run) where T : Component
        {
            var counter = Object.FindAnyObjectByType<T>().transform.position;
            run.StandAt(counter + new Vector3(0f, 0.05f, -1.5f), counter + Vector3.up * 0.8f);
        }

        [Fact]
        public void Threads_counter_sells_a_cosmetic_that_is_worn_and_refuses_one_you_cannot_afford()
        {
            using var run = GameRun.Start().Host();
            var eco = run.Get<PlayerEconomy>();
            var inv = run.Get<PlayerInventory>();
            eco.ServerAddMoney(100);
            AtCounter<ThreadsCounter>(run);
            // The prompt proves the counter is targeted before E is pressed.
            Assert.Equal("[E] Browse Surf & Threads", PlayerInteractor.Local.CurrentPrompt);
            run.Press(Key.E);
            Assert.True(StoreUI.IsOpen && run.Shows("Surf & Threads"));

            run.Click(run.FindButton("Buy  -  $60"));   // the first outfit, the Hawaiian shirt, is picked on open
            // 100 − 60 leaves 40, and buying the outfit also puts it on.
            Assert.Equal(40, eco.Money);
            Assert.Equal("outfit_hawaiian", inv.WornOutfit);

            // Picking the row selects that outfit, so the next Buy button shows its price.
            run.Click(Row("Black Suit"));
            run.Click(run.FindButton("Buy  -  $150"));
            // $150 against $40 is refused: the money stays and the suit is not owned.
            Assert.Equal(40, eco.Money);
            Assert.False(inv.OwnsCosmetic("outfit_suit"));
        }

        [Fact]
        public void Smoke_shop_at_the_gear_counter_sells_gear_and_seeds()
        {
            using var run = GameRun.Start().Host();
            var eco = run.Get<PlayerEconomy>();
            var inv = run.Get<PlayerInventory>();
            eco.ServerAddMoney(100);
            AtCounter<GearCounter>(run);
            run.Press(Key.E);
            Assert.True(StoreUI.IsOpen && run.Shows("Smoke Shack"));

            run.Click(run.FindButton("Buy  -  $35"));   // Grinders: the big steel grinder
            Assert.Equal("grinder_steel", inv.EquippedGrinderId);
            // Switches the store to its seed list.
            run.Click(run.FindButton("Seeds"));
            run.Click(run.FindButton("Buy seed  -  $20"));
            Assert.Equal(1, inv.CountSeeds("Blue Dream"));
            // 100 − 35 − 20 = 45.
            Assert.Equal(45, eco.Money);
        }

        [Fact]
        public void Phone_delivery_from_the_threads_shop_costs_five_more_and_the_phone_asks_for_a_gig_and_gives_it_up()
        {
            using var run = GameRun.Start().Host();
            var eco = run.Get<PlayerEconomy>();
            eco.ServerAddMoney(100);
            // Tab opens the phone list.
            run.Press(Key.Tab);
            Assert.True(ListMenuUI.IsOpen && run.Shows("Phone"));
            run.Click(Row("Smoke shop delivery"));
            Assert.True(StoreUI.IsOpen && run.Shows("Smoke Shop  -  delivery"));
            // Escape closes the store so that Tab opens the phone again.
            run.Press(Key.Escape);
            run.Press(Key.Tab);
            run.Click(Row("Threads delivery"));
            Assert.True(StoreUI.IsOpen && run.Shows("Threads  -  delivery"));
            // $65 is the shirt's $60 at the counter plus $5 for delivery, leaving 35.
            run.Click(run.FindButton("Buy  -  $65"));
            Assert.Equal(35, eco.Money);
            Assert.Equal("outfit_hawaiian", run.Get<PlayerInventory>().WornOutfit);

            var gigs = run.Get<PlayerGigs>();
            run.Press(Key.Escape);
            run.Press(Key.Tab);
            run.Click(Row("Any work today?"));
            // Until polls for up to one simulated second, since the offer need not arrive in the
            // same frame.
            Assert.True(run.Until(() => gigs.State == PlayerGigs.Offered, 1f));
            Assert.Contains(HudNotice.History, m => m.Contains("look for the \"!\" on their porch"));
            run.Press(Key.Tab);
            run.Click(Row("Give up the gig"));
            Assert.True(run.Until(() => gigs.State == PlayerGigs.None, 1f));
        }

        [Fact]
        public void Texting_the_dealer_puts_him_at_a_meet_point_and_he_sells_weed_but_not_on_credit()
        {
            using var run = GameRun.Start().Host();
            var eco = run.Get<PlayerEconomy>();
            var inv = run.Get<PlayerInventory>();
            var dealer = DealerNpc.Instance;
            // $10 covers one gram at $7 but not 3.5 g at $20.
            eco.ServerAddMoney(10);
            Assert.False(dealer.IsAvailable);

            run.Press(Key.P);
            Assert.True(ListMenuUI.IsOpen);
            Assert.Null(Row("Blueberry"));   // unlocks at $150 earned
            run.Click(Row("Blue Dream"));
            // Choosing a strain closes the menu and brings the dealer out with that strain.
            Assert.False(ListMenuUI.IsOpen);
            Assert.True(dealer.IsAvailable);
            Assert.Equal("Blue Dream", dealer.StrainOnOffer);
            // The dealer must stand exactly on one of the scene's meet points.
            Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None),
                t => t.name.StartsWith("DealerMeetPoint_") && t.position == dealer.transform.position);

            // Stands 1.5 back and 0.95 below the dealer's position, looking at him.
            run.StandAt(dealer.transform.position + new Vector3(0f, -0.95f, -1.5f), dealer.transform.position);
            Assert.StartsWith("[E] Talk to Marley", PlayerInteractor.Local.CurrentPrompt);
            run.Press(Key.E);
            run.Click(Row("1 gram"));   // $7
            Assert.Equal(3, eco.Money);
            Assert.Equal(1f, inv.GramsOf("Blue Dream"), 3);

            run.Click(Row("3.5 g"));   // $20: refused
            Assert.Equal(3, eco.Money);
            Assert.Equal(1f, inv.GramsOf("Blue Dream"), 3);
        }

        /// <summary>
        /// Uses the scene's tray named exactly "RollingTray", not a player's own one. It picks the
        /// strain and the Pinner style, confirms, and checks that this tray became the local active
        /// one.
        /// </summary>
        static RollingTray StartRoll(GameRun run)
        {
            var tray = Object.FindObjectsByType<RollingTray>(FindObjectsSortMode.None).First(t => t.name == "RollingTray");
            run.StandAt(tray.transform.position + new Vector3(0f, 0.05f, -1.2f), tray.transform.position);
            run.Press(Key.E);
            Assert.True(StrainPickerUI.IsOpen);
            run.Click(Row("Blue Dream"));
            run.Click(run.FindButton("2  Pinner"));
            run.Click(run.FindButton("Roll it   [Enter]"));
            Assert.Same(tray, RollingTray.LocalActive);
            return tray;
        }

        /// <summary>Puts the mouse over a point of the tray (its own flat space, on the current step's plane) for the next frame.</summary>
        static void Aim(GameRun run, RollingTray tray, Vector2 p)
        {
            var cam = run.Get<PlayerController>().PlayerCamera;
            // Maps a flat tray point (x, z), at the current step's plane height, through the
            // visuals' transform into world space, then onto the screen.
            Vector3 world = tray.Visuals.transform.TransformPoint(new Vector3(p.x, tray.Session.PlaneHeight, p.y));
            Mouse.current.SetPosition(cam.WorldToScreenPoint(world));
        }

        /// <summary>
        /// Aims at the first point and waits lead seconds. It then holds the button and re-aims
        /// each frame at at(i) until the step changes or max frames pass. The release and one more
        /// frame let the tray see the button go up. A step that does not advance fails the next
        /// call's first assert.
        /// </summary>
        static void Step(GameRun run, RollingTray tray, RollStep step, System.Func<int, Vector2> at, float lead = 0f, int max = 1500)
        {
            Assert.Equal(step, tray.DevStep);
            Aim(run, tray, at(0));
            run.Seconds(lead);
            Mouse.current.Press(0);
            for (int i = 0; i < max && tray.DevStep == step; i++) { Aim(run, tray, at(i)); run.Frames(1); }
            Mouse.current.Release(0);
            run.Frames(1);
        }

        [Fact]
        public void Rolling_tray_played_with_the_mouse_gives_a_graded_joint()
        {
            using var run = GameRun.Start().Host();
            var inv = run.Get<PlayerInventory>();
            inv.ServerAddWeed("Blue Dream", 3f);
            var tray = StartRoll(run);
            var L = tray.Session.layout;
            // Waits for the view override to finish blending, since Aim projects through the
            // player camera.
            Assert.True(run.Until(() => run.Get<PlayerController>().ViewOverrideBlend >= 1f, 2f));

            // Grind: circles round the lid at 1.2 turns a second, after the lid's cue.
            Step(run, tray, RollStep.Grind, i => L.grinder + 0.0406f * new Vector2(Mathf.Cos(i * 0.15f), Mathf.Sin(i * 0.15f)), 1f);
            // Crutch: drag right along the card, then pick the crutch up and drop it on its mark.
            Step(run, tray, RollStep.Crutch, i => L.cardRest + new Vector2(-0.035f + 0.002f * i, 0f), 0f, 40);
            // The card drag ended at −0.035 + 0.002·39 = +0.043, so the crutch point at +0.025
            // lies on the dragged path.
            Vector2 crutch = L.cardRest + new Vector2(0.025f, 0f), spot = L.CrutchSpot;
            // Lerps to the mark over 30 frames, then holds there for up to 60.
            Step(run, tray, RollStep.Crutch, i => Vector2.Lerp(crutch, spot, Mathf.Min(1f, i / 30f)), 0f, 60);
            // Sprinkle: pour along the crease from end to end in the pour time.
            float x0 = L.RopeX0, x1 = L.RopeX1, frames = L.pourSeconds * 50f;
            // frames is the pour time at 50 frames a second, so x reaches RopeX1 just as the pour
            // time ends. Lerp clamps it there afterwards.
            Step(run, tray, RollStep.Sprinkle, i => new Vector2(Mathf.Lerp(x0, x1, i / frames), L.Crease), 0.6f);
            // Roll: strokes back and forth until packed, then slowly forward over the top and on up.
            RollState st = default;
            // Starts 0.03 before the crease, moving forward.
            float z = L.Crease - 0.03f, dir = 1f;
            Step(run, tray, RollStep.Roll, i =>
            {
                // Reads the session's live state each frame so the stroke follows it.
                tray.Session.Snapshot(ref st);
                // While still in phase 0 and not packed, it rocks back and forth 0.0015 a frame.
                // It turns back once rolled reaches 0.3 and forward again at 0.12. After that it
                // only moves forward, slowly in phase 0 and faster in later phases.
                if (st.phase == 0 && st.pack < 1f)
                {
                    if (st.rolled >= 0.3f) dir = -1f; else if (st.rolled <= 0.12f) dir = 1f;
                    z += dir * 0.0015f;
                }
                else z += st.phase == 0 ? 0.0008f : 0.0015f;
                // x stays on the paper's centre line; only z moves.
                return new Vector2(L.paperCenter.x, z);
            });
            // Lick: run along the gum strip on the screen, end to end.
            Assert.Equal(RollStep.Lick, tray.DevStep);
            // Waits 0.6 s before pressing.
            run.Seconds(0.6f);
            var cam = run.Get<PlayerController>().PlayerCamera;
            Mouse.current.Press(0);
            for (int i = 0; i <= 60 && tray.DevStep == RollStep.Lick; i++)
            {
                // The gum line's ends are read again each frame, since the visuals can move.
                tray.Visuals.GumLine(out Vector3 a, out Vector3 b);
                // t runs from −0.01 in steps of 0.017 to 1.01 at i = 60, so the stroke starts and
                // ends slightly past each end.
                Mouse.current.SetPosition(Vector2.Lerp(cam.WorldToScreenPoint(a), cam.WorldToScreenPoint(b), -0.01f + i * 0.017f));
                run.Frames(1);
            }
            Mouse.current.Release(0);
            run.Frames(1);
            // Twist: circle the tip one way.
            Step(run, tray, RollStep.Twist, i => L.TipSpot + 0.016f * new Vector2(Mathf.Cos(i * 0.17f), Mathf.Sin(i * 0.17f)), 0.6f);

            Assert.True(run.Until(() => inv.JointCount == 1, 1f));
            Assert.Equal(RollStyle.Pinner, JointCraft.StyleOf(inv.joints[0]));
            Assert.Equal(1, run.Get<PlayerStats>().Get(StatKey.JointsRolled));
            // 3 g went in and 2.7 g are left, so the pinner used 0.3 g.
            Assert.Equal(2.7f, inv.GramsOf("Blue Dream"), 3);
            // The session must close by itself within 3 s after the joint is made.
            Assert.True(run.Until(() => !RollingTray.LocalSessionActive, 3f));
        }

        [Fact]
        public void Esc_cancels_a_roll_and_keeps_the_weed()
        {
            using var run = GameRun.Start().Host();
            var inv = run.Get<PlayerInventory>();
            inv.ServerAddWeed("Blue Dream", 3f);
            StartRoll(run);
            // Half a second into the roll before Escape.
            run.Seconds(0.5f);
            run.Press(Key.Escape);
            Assert.False(RollingTray.LocalSessionActive);
            Assert.False(UiFocus.IsOpen);   // not the pause menu either
            Assert.Equal(0, inv.JointCount);
            // No joint was made and all 3 g remain.
            Assert.Equal(3f, inv.GramsOf("Blue Dream"), 3);
        }

        [Fact]
        public void R_sets_your_own_tray_down_G_carries_it_and_R_again_puts_it_away()
        {
            using var run = GameRun.Start().Host();
            int Trays() => Object.FindObjectsByType<RollingTray>(FindObjectsSortMode.None).Length;
            int before = Trays();
            run.Press(Key.R);
            // Single needs exactly one tray not named "RollingTray": the one just set down.
            var own = Object.FindObjectsByType<RollingTray>(FindObjectsSortMode.None).Single(t => t.name != "RollingTray");
            Assert.Equal(before + 1, Trays());
            // A non-zero netId shows the tray was spawned on the network.
            Assert.NotEqual(0u, own.netId);
            // It lands between 0.5 and 2 units from the player.
            Assert.InRange(Vector3.Distance(own.transform.position, run.Player.transform.position), 0.5f, 2f);
            run.LookAt(own.transform.position);
            Assert.StartsWith("[E] Roll a joint", PlayerInteractor.Local.CurrentPrompt);
            run.Press(Key.G);
            Assert.True(own.GetComponent<Carryable>().IsCarried);
            // The second G sets it down again before R puts it away.
            run.Press(Key.G);

            run.Press(Key.R);
            Assert.Equal(before, Trays());
        }
    }
}
