/*
 * Starts a hosted game, moves the local player to fixed world positions and drives island objects
 * through the interaction prompt and key presses, then checks stats, money, HUD notices, saved
 * data and object state. The reflection helpers read and write private fields so tests can see or
 * shorten internal state such as growth time. Use wraps the stand, wait one frame, check prompt,
 * press [E] sequence that most interactions go through. Tests that change process-wide statics,
 * such as save caches or forced weather, reset them afterwards so later tests in the same process
 * start clean.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Player;
using WeedGame.UI;
using WeedGame.World;
using Xunit;
using Object = UnityEngine.Object;

namespace WeedGame.Tests
{
    /// <summary>The island's objects in host's scene, through [E] and the keyboard.</summary>
    public class WorldTests
    {
        /// <summary>
        /// Looks up an instance field, public or not, on the runtime type and casts its value. If
        /// no field has that name, GetField returns null and the call throws NullReferenceException
        /// instead of failing an assertion.
        /// </summary>
        static T Field<T>(object o, string name)
            => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        /// <summary>
        /// Writes the field directly, so any property or method logic around it is skipped; tests
        /// use this to shorten timers.
        /// </summary>
        static void SetField(object o, string name, object v)
            => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(o, v);
        /// <summary>
        /// Search order is unsorted, so if several components share the name, which one is picked
        /// is not specified; First throws InvalidOperationException if none matches.
        /// </summary>
        static T Named<T>(string name) where T : Component => Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(c => c.name == name);

        /// <summary>Stands at `stand` looking at `look`, checks the prompt shown, then presses [E].</summary>
        static void Use(GameRun run, Vector3 stand, Vector3 look, string prompt)
        {
            run.StandAt(stand, look);
            run.Frames(1);
            Assert.Contains(prompt, PlayerInteractor.Local.CurrentPrompt ?? "(no prompt)");
            run.Press(Key.E);
        }

        /// <summary>
        /// Substring match against every notice shown so far, so earlier messages in the run also
        /// count.
        /// </summary>
        static bool Told(string text) => HudNotice.History.Any(m => m.Contains(text));

        [Fact]
        public void Sleeping_at_night_skips_to_morning_and_is_refused_in_daylight()
        {
            using var run = GameRun.Start().Host();
            var stats = run.Get<PlayerStats>();
            Vector3 stand = new Vector3(-21.3f, 0f, -2.6f), bed = new Vector3(-23.6f, 0.5f, -2.6f);
            // The test needs to start in daylight for the refusal case.
            Assert.True(DayNightCycle.SunElevation > 6f);
            double before = DayNightCycle.TotalDays;
            Use(run, stand, bed, "too bright");
            Assert.True(Told("not tired"));
            // A refused sleep may move time by less than 0.001 day, which is about 86 seconds.
            Assert.InRange(DayNightCycle.TotalDays - before, 0.0, 0.001);

            SleepClock.Instance.ServerSetTimeOfDay(0.75f);   // midnight
            run.Frames(2);
            Use(run, stand, bed, "Sleep until morning");
            // Waits up to 3 s for the notice. On this clock 0.75 is midnight and 0 is 06:00, so
            // each 0.25 is six hours, and CurrentT near 0 means the sleep ended at morning.
            Assert.True(run.Until(() => Told("Good morning"), 3f));
            Assert.Equal(1, stats.Get(StatKey.NightsSlept));
            Assert.InRange(DayNightCycle.CurrentT, 0f, 0.01f);   // 06:00
        }

        [Fact]
        public void A_bus_ride_costs_two_dollars_and_moves_you()
        {
            using var run = GameRun.Start().Host();
            var eco = run.Get<PlayerEconomy>();
            // The final check expects 8: the 10 added here minus the $2 fare, so the player has to
            // start with no money.
            eco.ServerAddMoney(10, false);
            var town = BusStop.All.First(s => s.StopName == "Town").transform;
            // Stands 2 units along the stop's local z axis and looks at a point 1.2 above it.
            Use(run, town.TransformPoint(new Vector3(0f, 0f, 2f)), town.position + Vector3.up * 1.2f, "Bus stop - Town");
            Assert.True(ListMenuUI.IsOpen);
            // Picks the first active button whose child text begins with "Beach", which is the
            // destination entry in the open list menu.
            run.Click(Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .First(b => b.isActiveAndEnabled && b.GetComponentsInChildren<Text>().Any(t => t.text.StartsWith("Beach"))));
            Vector3 arrival = BusStop.All.First(s => s.StopName == "Beach").transform.Find("Arrival").position;
            // Arrival counts when the player is within 0.3 of the Beach stop's "Arrival" child,
            // checked for up to 3 s.
            Assert.True(run.Until(() => Vector3.Distance(run.Player.transform.position, arrival) < 0.3f, 3f));
            Assert.Equal(8, eco.Money);
            Assert.False(UiFocus.IsOpen);   // the shuttle menu closed on the pick
        }

        [Fact]
        public void A_manual_door_opens_and_closes_and_the_back_door_opens_as_you_come_near()
        {
            using var run = GameRun.Start().Host();
            var door = Named<SwingDoor>("FrontDoor").transform;
            float shut = door.eulerAngles.y;
            Use(run, new Vector3(-13f, 0f, 0f), new Vector3(-15f, 1.1f, 0f), "[E] Open front door");
            run.Seconds(1f);
            // DeltaAngle gives the signed shortest difference, so wrap-around does not matter. For
            // example, shut at 90 and open at 350 gives -100. Precision 1 rounds both values to
            // one decimal place before comparing.
            Assert.Equal(-100f, Mathf.DeltaAngle(shut, door.eulerAngles.y), 1);
            // Aims at a point 0.7 along the door's own x axis, so the ray hits the swung leaf
            // wherever it now stands.
            Use(run, new Vector3(-14f, 0f, 0.8f), door.TransformPoint(new Vector3(0.7f, 1.1f, 0f)), "[E] Close front door");
            run.Seconds(1f);
            Assert.Equal(0f, Mathf.DeltaAngle(shut, door.eulerAngles.y), 1);

            var back = Named<SwingDoor>("BackDoor").transform;   // automatic: opens as you come near
            shut = back.eulerAngles.y;
            run.StandAt(new Vector3(-23.5f, 0f, 2.7f), new Vector3(-25f, 1.1f, 2.7f));
            // The back door shows no prompt at all; it opens to +100 just from the player standing
            // near it.
            Assert.Null(PlayerInteractor.Local.CurrentPrompt);
            run.Seconds(1f);
            Assert.Equal(100f, Mathf.DeltaAngle(shut, back.eulerAngles.y), 1);
            // Moving away to the garden spot must close it again within a second.
            run.StandAt(new Vector3(-27.2f, 0f, -3f), new Vector3(-29f, 0.5f, -3f));   // out to the garden
            run.Seconds(1f);
            Assert.Equal(0f, Mathf.DeltaAngle(shut, back.eulerAngles.y), 1);
        }

        [Fact]
        public void The_telescope_zooms_and_E_ends_it()
        {
            using var run = GameRun.Start().Host();
            var pc = run.Get<PlayerController>();
            Vector3 stand = new Vector3(10f, 0f, -12f), scope = new Vector3(10f, 1.2f, -14f);
            Use(run, stand, scope, "Look through the telescope");
            // The zoom target is set at once on interaction, while the field of view reaches it
            // over time, so FOV is checked only after a second.
            Assert.Equal(0.16f, Field<float>(pc, "zoomTarget"));
            Assert.True(pc.IsMovementLocked);
            run.Seconds(1f);
            Assert.True(pc.PlayerCamera.fieldOfView < 20f);
            // The same stand and look point is used again; the prompt changes while zoomed, and
            // ending restores target 1 and movement.
            Use(run, stand, scope, "Step away");
            Assert.Equal(1f, Field<float>(pc, "zoomTarget"));
            Assert.False(pc.IsMovementLocked);
        }

        [Fact]
        public void A_decor_slot_cycles_and_is_saved()
        {
            // Reset before and after, so saved decor does not carry over into other tests.
            HouseDecorSave.Reset();   // the cache is per process; this run has a fresh save folder
            using var run = GameRun.Start().Host();
            var eco = run.Get<PlayerEconomy>();
            eco.ServerAddMoney(100, false);
            var slot = Named<DecorSlot>("DecorPlant");
            Vector3 stand = slot.transform.position + new Vector3(0f, 0f, -2.1f), look = slot.transform.position + Vector3.up * 0.3f;
            Use(run, stand, look, "Place Plant ($30)");
            // decorId 0 means the plant is placed, and -1 means the slot is empty. The $30
            // placement takes 100 down to 70, and the $15 refund brings it to 85.
            Assert.True(run.Until(() => Field<int>(slot, "decorId") == 0, 1f));
            Assert.Equal(70, eco.Money);
            Assert.Equal(0, HouseDecorSave.Get("DecorPlant"));
            Use(run, stand, look, "Remove Plant (refund $15)");
            Assert.True(run.Until(() => Field<int>(slot, "decorId") == -1, 1f));
            Assert.Equal(85, eco.Money);
            Assert.Equal(-1, HouseDecorSave.Get("DecorPlant"));
            // Places it again without checks, so that after the restart the slot must read 0 from
            // the save.
            Use(run, stand, look, "Place Plant");
            run.Frames(2);
            run.Restart();
            Assert.Equal(0, Field<int>(Named<DecorSlot>("DecorPlant"), "decorId"));
            HouseDecorSave.Reset();
        }

        [Fact]
        public void A_seed_planted_watered_and_grown_is_harvested_and_saved_across_a_restart()
        {
            GrowSave.Reset();   // the cache is per process; this run has a fresh save folder
            using var run = GameRun.Start().Host();
            run.Get<PlayerInventory>().ServerAddSeed("Blue Dream");
            run.Frames(2);
            Vector3 stand = new Vector3(-27.2f, 0f, -3f), look = new Vector3(-29f, 0.5f, -3f);
            // The same garden spot is used as the back-door test's outside position.
            Use(run, stand, look, "Plant a Blue Dream seed");
            var pot = Named<GrowPot>("GrowPot1");
            Assert.True(run.Until(() => Field<string>(pot, "strain") == "Blue Dream", 1f));
            // An empty seed list shows that planting used up the one seed.
            Assert.Empty(run.Get<PlayerInventory>().seeds);
            Use(run, stand, look, "Water the Blue Dream");
            Assert.True(run.Until(() => Field<float>(pot, "water") > 0.9f, 1f));

            run.Restart();
            // The pot is fetched again because the restarted scene holds new objects.
            pot = Named<GrowPot>("GrowPot1");
            Assert.Equal("Blue Dream", Field<string>(pot, "strain"));
            Assert.True(Field<float>(pot, "water") > 0.9f);
            // Shortening growSeconds to 2 lets growth reach 1 inside the 4 s wait; it is set after
            // the restart because the reloaded pot has its own value.
            SetField(pot, "growSeconds", 2f);
            Assert.True(run.Until(() => Field<float>(pot, "growth") >= 1f, 4f));
            Use(run, stand, look, "Harvest the Blue Dream");
            var inv = run.Get<PlayerInventory>();
            Assert.True(run.Until(() => inv.GramsOf("Blue Dream") >= 7f, 1f));
            Assert.Equal(1, run.Get<PlayerStats>().Get(StatKey.Harvests));
            // After harvest the strain is cleared back to an empty string, which marks the pot as
            // free.
            Assert.Equal("", Field<string>(pot, "strain"));
            GrowSave.Reset();
        }

        [Fact]
        public void Fishing_pays_for_a_catch_and_counts_it()
        {
            using var run = GameRun.Start().Host();
            var eco = run.Get<PlayerEconomy>();
            var stats = run.Get<PlayerStats>();
            // Picks the spot nearest that point; squared distance gives the same order without
            // square roots.
            var spot = Object.FindObjectsByType<FishingSpot>(FindObjectsSortMode.None).OrderBy(s => (s.transform.position - new Vector3(-15.5f, 0f, -51f)).sqrMagnitude).First();
            Vector3 stand = spot.transform.position + new Vector3(0f, 0f, 2f), look = spot.transform.position + Vector3.up * 0.8f;
            // A catch is not certain on any one cast, so this casts up to 20 times and stops at
            // the first fish. Each cast waits up to 6 s for the spot to stop being busy.
            for (int cast = 0; cast < 20 && stats.Get(StatKey.FishCaught) == 0; cast++)
            {
                Use(run, stand, look, "Cast a line");
                Assert.True(run.Until(() => !Field<bool>(spot, "busy"), 6f));
                run.Frames(2);
            }
            Assert.Equal(1, stats.Get(StatKey.FishCaught));
            string caught = HudNotice.History.Last(m => m.StartsWith("You caught"));
            // The sale price is inferred from the final balance, which is the price plus the $20
            // trophy, assuming the player starts with no money.
            Assert.EndsWith("Sold for $" + (eco.Money - 20) + ".", caught);   // + $20 for the First Catch trophy
        }

        [Fact]
        public void Forced_rain_makes_the_rain_fall_cloudy_stops_it_and_clear_clears_the_sky()
        {
            using var run = GameRun.Start().Host();
            // The finally block clears the forced weather even if an assertion throws, so the
            // static does not leak into later tests.
            WeatherSystem.Forced = (0.95f, 1f);
            try
            {
                run.Seconds(6f);
                var rain = WeatherSystem.Instance.GetComponentInChildren<ParticleSystem>();
                Assert.True(rain.particleCount > 100, "rain particles: " + rain.particleCount);
                Assert.True(WeatherState.Rain > 0.95f);
                Assert.True(WeatherState.Overcast > 0.9f);
            }
            finally { WeatherSystem.Forced = null; }
            SleepClock.Instance.ServerSetWeather(1);   // cloudy: grey sky, no rain
            run.Seconds(5f);
            Assert.Equal(0f, WeatherState.Rain);
            // Precision 2 compares the values rounded to two decimal places.
            Assert.Equal(0.75f, WeatherState.Overcast, 2);
            SleepClock.Instance.ServerSetWeather(0);   // clear
            run.Seconds(3f);
            Assert.Equal(0f, WeatherState.Overcast);
        }

        [Fact]
        public void A_neighbours_gig_is_accepted_done_and_paid()
        {
            using var run = GameRun.Start().Host();
            var gigs = run.Get<PlayerGigs>();
            var npc = Object.FindObjectsByType<NeighbourNpc>(FindObjectsSortMode.None).First(n => n.DisplayName == "Mrs. Hattie");
            // Offers the gig directly, so no wait for a random offer is needed.
            gigs.ServerOffer(npc, GigKind.Groceries);
            run.Frames(2);
            Vector3 front = npc.transform.TransformPoint(new Vector3(0f, 0f, 2.2f)), face = npc.transform.position + Vector3.up * 1.2f;
            Use(run, front, face, "Help Mrs. Hattie");
            Assert.True(run.Until(() => gigs.State == PlayerGigs.Active && gigs.Run != null, 1f));
            float accepted = Time.time;
            var errand = gigs.Run;
            // The errand has 3 or 4 bags.
            Assert.InRange(errand.DevTotal, 3, 4);
            // ToList iterates over a snapshot of the bags as they were at the start.
            foreach (var bag in errand.DevThings.ToList())
            {
                // Stands 1.5 units from the bag, on the side toward the neighbour, and looks just
                // above it.
                Use(run, bag.position + (front - bag.position).normalized * 1.5f, bag.position + Vector3.up * 0.3f, "Pick up the shopping");
                Assert.True(errand.DevCarrying);
                Use(run, front, face, "Hand over the shopping");
            }
            Assert.True(errand.ReadyToHandIn);
            // The wait's result is not asserted; it only lets more than 13 s pass since
            // acceptance, with 15 s as the limit.
            run.Until(() => Time.time - accepted > 13f, 15f);   // a gig takes at least 12 s
            int money = run.Get<PlayerEconomy>().Money;
            // Hands in only if the gig is still active; either way the state must be None within 2
            // s.
            if (gigs.State == PlayerGigs.Active) Use(run, front, face, "it's done");
            Assert.True(run.Until(() => gigs.State == PlayerGigs.None, 2f));
            Assert.Equal(1, run.Get<PlayerStats>().Get(StatKey.NeighbourGigs));
            // The reward may come as money or as grams, so either one is accepted.
            Assert.True(run.Get<PlayerEconomy>().Money > money || run.Get<PlayerInventory>().GetTotalGrams() > 0f);
            Assert.True(Told("Mrs. Hattie: You're an angel."));
        }

        [Fact]
        public void The_map_lists_the_landmarks_and_bus_stops()
        {
            using var run = GameRun.Start().Host();
            // M toggles the map; opening it takes UI focus, and pressing it again releases focus.
            run.Press(Key.M);
            Assert.True(UiFocus.IsOpen);
            foreach (var label in new[] { "Home", "Lookout", "Pier", "Palm Lane", "Shuttle: Town", "Shuttle: Beach", "Shuttle: Palm Lane" })
                Assert.True(Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Any(t => t.isActiveAndEnabled && t.text == label), "map label " + label);
            run.Press(Key.M);
            Assert.False(UiFocus.IsOpen);
        }
    }
}
