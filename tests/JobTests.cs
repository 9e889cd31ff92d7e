/*
 * Drives each of the seven job shifts end to end on a hosted game. ClockIn sets the clock, walks
 * the player to the site and presses [E]; Drag, Down and Up turn points in the job's local
 * coordinates into virtual mouse moves through the player camera; FinishGreat skips to the end of
 * the shift and checks the result card, pay and shift count. Each shift fact performs one real
 * input step of its minigame, reads the game's Dev members to confirm it took, then finishes. The
 * last three facts cover clocking out early, a closed site and promotion on the fifth shift.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Economy;
using WeedGame.Interaction.Jobs;
using WeedGame.Player;
using WeedGame.World;
using Xunit;
using Object = UnityEngine.Object;

namespace WeedGame.Tests
{
    /// <summary>The seven shifts at host's job sites, through [E], the mouse and the keys.</summary>
    public class JobTests
    {
        /// <summary>
        /// Takes the first JobSite of that kind in the scene; First throws if there is none.
        /// </summary>
        static JobSite Site(JobKind k) => Object.FindObjectsByType<JobSite>(FindObjectsSortMode.None).First(s => s.Kind == k);
        static Vector3 V(Vector2 xz, float y) => new Vector3(xz.x, y, xz.y);
        /// <summary>
        /// Only the newest HudNotice entry is checked, so an older notice with the same text does
        /// not count.
        /// </summary>
        static bool Told(string text) => HudNotice.History.LastOrDefault()?.Contains(text) == true;

        /// <summary>Sets an hour (by default one the kind hires at), walks up to the site and presses [E]; the game
        /// once the job's view has blended in (null when none started).</summary>
        static T ClockIn<T>(GameRun run, JobKind k, int hour = -1) where T : JobGame
        {
            // Defaults are 12 for Grill, 7 for Sanitation and 10 for every other kind.
            if (hour < 0) hour = k == JobKind.Grill ? 12 : k == JobKind.Sanitation ? 7 : 10;
            // Inverts Hour: the day fraction starts at 6 AM, so hour 12 gives 0.25 and hour 2
            // gives -4/24, which Repeat wraps to about 0.833.
            SleepClock.Instance.ServerSetTimeOfDay(Mathf.Repeat((hour - 6) / 24f, 1f));
            var site = Site(k);
            var b = site.GetComponent<Collider>().bounds;
            // Stands 1.3 m in front of the collider's near face, level with its centre and looking
            // at it, so the interactor's prompt picks this site.
            run.StandAt(new Vector3(b.center.x, 0.05f, b.min.z - 1.3f), b.center);
            Assert.Contains(JobCatalog.Get(k).title, PlayerInteractor.Local.CurrentPrompt ?? "(no prompt)");
            run.Press(Key.E);
            // Waits up to 2 s for a game and, for fixed-view jobs, for the camera blend to finish,
            // since the mouse helpers map points through the player camera.
            run.Until(() => site.Game != null && (!site.Game.FixedView || run.Get<PlayerController>().ViewOverrideBlend >= 1f), 2f);
            run.Frames(1);
            if (site.Game != null) Assert.True(run.Shows(site.Game.BuildPanel(null).instruction));   // the job panel
            // The cast gives null when no game started or the game is not a T.
            return site.Game as T;
        }

        /// <summary>The mouse pressed at the first point (the game's local coordinates), moved through the rest a
        /// frame each, then released.</summary>
        static void Drag(GameRun run, JobGame g, params Vector3[] path)
        {
            Down(run, g, path[0]);
            Up(run, g, path.Skip(1).ToArray());
        }

        static void Down(GameRun run, JobGame g, Vector3 p)
        {
            // The cursor moves a frame before the press, so the press lands on the mapped point.
            Mouse.current.SetPosition(g.ToScreen(run.Get<PlayerController>().PlayerCamera, p));
            run.Frames(1);
            Mouse.current.Press(0);
            run.Frames(1);
        }

        static void Up(GameRun run, JobGame g, params Vector3[] path)
        {
            // Each point gets its own frame, so the game sees a continuous drag; the release
            // follows a frame after the last point.
            foreach (var p in path) { Mouse.current.SetPosition(g.ToScreen(run.Get<PlayerController>().PlayerCamera, p)); run.Frames(1); }
            Mouse.current.Release(0);
            run.Frames(1);
        }

        /// <summary>Works on to the shift's minimum, finishes it with a Great score and checks the result card, the
        /// pay and the shift count.</summary>
        static void FinishGreat(GameRun run, JobKind k, JobGame g)
        {
            var eco = run.Get<PlayerEconomy>();
            int before = eco.Money;
            // Runs one second past the kind's minimum, then DevFinish(0.8) lands in the Great band
            // (0.68 up to 0.86).
            run.Seconds(JobCatalog.Get(k).minSeconds + 1f);
            Site(k).DevFinish(0.8f);
            // Expected pay assumes rank 0 on a fresh run, no night bonus and negative tips counted
            // as none.
            int pay = JobCatalog.PayTotal(k, 0, JobGrade.Great, Mathf.Max(0, g.Tips), false);
            Assert.True(run.Until(() => run.Shows("Paid $"), 2f));
            Assert.True(run.Shows("Great") && run.Shows($"Total  ${pay}"));   // the result card
            Assert.Equal(before + pay, eco.Money);
            Assert.Equal(1, run.Get<PlayerStats>().Get(JobCatalog.Get(k).shifts));
            // The test ends only once the player is released from the site.
            Assert.True(run.Until(() => !JobSite.LocalWorking, 2f));
        }

        [Fact]
        public void Grill_a_click_on_the_tray_puts_a_patty_on_and_the_shift_pays()
        {
            using var run = GameRun.Start().Host();
            var g = ClockIn<GrillGame>(run, JobKind.Grill);
            Drag(run, g, V(GrillGame.DevTray, 0.02f));
            Assert.Equal(1, g.DevPattyCount);
            FinishGreat(run, JobKind.Grill, g);
        }

        [Fact]
        public void Dishes_a_click_on_the_tub_takes_a_dish_and_the_shift_pays()
        {
            using var run = GameRun.Start().Host();
            var g = ClockIn<DishesGame>(run, JobKind.Dishes);
            Drag(run, g, V(DishesGame.DevTub, 0.03f));
            Assert.True(g.DevHasDish);
            FinishGreat(run, JobKind.Dishes, g);
        }

        [Fact]
        public void Garage_circling_anticlockwise_loosens_a_nut_and_the_shift_pays()
        {
            using var run = GameRun.Start().Host();
            var g = ClockIn<GarageGame>(run, JobKind.Garage);
            Vector2 nut = GarageGame.DevNut(0);
            // Thirty points on a 2 cm circle round the nut, 0.5 rad apart with the angle rising,
            // so about 2.3 anticlockwise turns in the game's x-y plane.
            var path = Enumerable.Range(0, 30).Select(i => new Vector3(nut.x + 0.02f * Mathf.Cos(i * 0.5f), nut.y + 0.02f * Mathf.Sin(i * 0.5f), GarageGame.DevNutZ));
            // The nut centre comes first, so the press lands on the nut before the circling
            // starts.
            Drag(run, g, path.Prepend(new Vector3(nut.x, nut.y, GarageGame.DevNutZ)).ToArray());
            Assert.True(g.DevNutOff(0));
            // Only the nut that was circled comes off.
            Assert.False(g.DevNutOff(1));
            FinishGreat(run, JobKind.Garage, g);
        }

        [Fact]
        public void Packing_the_items_dragged_into_the_box_are_packed_tape_held_past_the_seam_end_stays_straight_and_the_shift_pays()
        {
            using var run = GameRun.Start().Host();
            var g = ClockIn<PackingGame>(run, JobKind.Packing);
            for (int i = 0; i < g.DevPieceCount; i++)
            {
                // DevSolution gives each piece's target cell and rotation; the piece is grabbed,
                // turned until it matches, then dropped on that cell's centre.
                g.DevSolution(i, out var origin, out int rot);
                Down(run, g, V(g.DevGrabPoint(i), 0.06f));
                while (g.DevRot(i) != rot) { Mouse.current.Press(1); run.Frames(1); Mouse.current.Release(1); run.Frames(1); }   // right click turns it
                var spot = V(g.DevCellCentre(origin), 0.06f);
                // The drop point is sent twice, holding the cursor still for a frame before
                // release.
                Up(run, g, spot, spot);
                Assert.True(g.DevPlaced(i));
            }
            Assert.True(run.Until(() => g.DevStage == "Tape", 2f));
            // Pulled 5 mm beside the seam and held a moment past its right end: still straight tape.
            Vector2 a = g.DevSeamStart, b = g.DevSeamEnd + new Vector2(0.1f, 0f), off = new Vector2(0f, 0.005f);
            // Sixty points: i/39 reaches 1 at i = 39, so the last 21 frames hold still 10 cm past
            // the seam's end.
            Drag(run, g, Enumerable.Range(0, 60).Select(i => V(Vector2.Lerp(a, b, Mathf.Min(i / 39f, 1f)) + off, 0.13f)).ToArray());
            Assert.Equal("Label", g.DevStage);
            Assert.True(run.Shows("Nice straight tape."));
            FinishGreat(run, JobKind.Packing, g);
        }

        [Fact]
        public void Construction_sweeping_the_bed_spreads_the_mortar_and_the_shift_pays()
        {
            using var run = GameRun.Start().Host();
            var g = ClockIn<BrickGame>(run, JobKind.Construction);
            Vector2 a = g.DevBedStart, b = g.DevBedEnd;
            // Two hundred evenly spaced points sweep the whole bed on the brick face plane in a
            // single drag.
            Drag(run, g, Enumerable.Range(0, 200).Select(i => { var p = Vector2.Lerp(a, b, i / 199f); return new Vector3(p.x, p.y, BrickGame.DevFaceZ); }).ToArray());
            Assert.Equal("Place", g.DevStage);
            FinishGreat(run, JobKind.Construction, g);
        }

        [Fact]
        public void Yard_walking_the_mower_cuts_grass_and_the_shift_pays()
        {
            using var run = GameRun.Start().Host();
            var g = ClockIn<YardGame>(run, JobKind.YardWork);
            // Stands on cell (8, 0) facing the last row of the same column, so walking forward
            // mows along it.
            run.StandAt(g.DevCellWorld(8, 0) + Vector3.up * 0.05f, g.DevCellWorld(8, g.DevRows - 1));
            run.Hold(Key.W, 1f);
            // One second of walking cuts between 1% and 50% of the lawn, and the phase stays Mow.
            Assert.InRange(g.DevMowed, 0.01f, 0.5f);
            Assert.Equal("Mow", g.DevPhase);
            FinishGreat(run, JobKind.YardWork, g);
        }

        [Fact]
        public void Sanitation_at_a_stop_the_prompt_shows_E_grabs_a_bin_and_the_shift_pays()
        {
            using var run = GameRun.Start().Host();
            var g = ClockIn<SanitationGame>(run, JobKind.Sanitation);
            // The truck first drives to a stop, allowed up to 15 s.
            Assert.True(run.Until(() => g.DevTruckStopped, 15f));
            Assert.True(g.DevNextBin(out var bin));
            // Stands 1 m beside the bin, facing it.
            run.StandAt(bin + new Vector3(1f, 0.05f, 0f), bin);
            Assert.True(run.Until(() => run.Shows("[E] Grab the bin"), 1f));   // JobSite.LocalPrompt on the HUD
            run.Press(Key.E);
            Assert.True(g.DevCarrying);
            FinishGreat(run, JobKind.Sanitation, g);
        }

        [Fact]
        public void Clocking_out_early_pays_nothing()
        {
            using var run = GameRun.Start().Host();
            var eco = run.Get<PlayerEconomy>();
            int before = eco.Money;
            Assert.NotNull(ClockIn<GrillGame>(run, JobKind.Grill));
            // 26 s of work, then [Q] held for a second clocks out.
            run.Seconds(26f);
            run.Hold(Key.Q, 1f);
            Assert.False(JobSite.LocalWorking);
            Assert.True(Told("no pay"));
            // A WorkerNetId of 0 shows the site has no worker left.
            Assert.Equal(0u, Site(JobKind.Grill).WorkerNetId);
            // One more second rules out a late payment.
            run.Seconds(1f);
            Assert.Equal(before, eco.Money);
            Assert.Equal(0, run.Get<PlayerStats>().Get(StatKey.ShiftsGrill));
        }

        [Fact]
        public void A_closed_site_refuses_to_clock_in()
        {
            using var run = GameRun.Start().Host();
            // At 20:00 Dishes is closed, so ClockIn returns null and skips its panel check.
            Assert.Null(ClockIn<JobGame>(run, JobKind.Dishes, 20));
            Assert.Contains("closed", PlayerInteractor.Local.CurrentPrompt);
            Assert.True(Told("isn't hiring right now"));
            Assert.False(JobSite.LocalWorking);
        }

        [Fact]
        public void The_fifth_shift_promotes_to_Regular()
        {
            using var run = GameRun.Start().Host();
            var stats = run.Get<PlayerStats>();
            // Four earlier shifts: finishing this one brings the count to 5, where RankFor steps
            // to 1.
            stats.ServerSet(StatKey.ShiftsGrill, 4);
            Assert.Equal(0, ClockIn<GrillGame>(run, JobKind.Grill).Rank);
            run.Seconds(26f);
            // A Decent score of 0.5 is enough; the promotion follows the count.
            Site(JobKind.Grill).DevFinish(0.5f);
            Assert.True(run.Until(() => run.Shows("Promoted!"), 2f));
            Assert.Equal(5, stats.Get(StatKey.ShiftsGrill));
            Assert.True(run.Until(() => !JobSite.LocalWorking, 2f));
            // Clocking in again shows the new rank and its title on the panel.
            Assert.Equal(1, ClockIn<GrillGame>(run, JobKind.Grill).Rank);
            Assert.True(run.Shows("Regular"));
        }
    }
}
