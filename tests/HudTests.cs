using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Player;
using WeedGame.UI;
using WeedGame.World;
using Xunit;
using Object = UnityEngine.Object;

namespace WeedGame.Tests
{
    /// <summary>The HUD, the [I] and [J] screens, day and night,
    /// ambient sound and the radio, through host's scene and the keyboard.</summary>
    public class HudTests
    {
        /// <summary>
        /// Returns the first transform with that name among all loaded ones, in no set order, so
        /// any name used here has to be unique in the scene.
        /// </summary>
        static Transform Named(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == name);

        [Fact]
        public void The_hud_pops_the_money_shows_the_prompt_with_its_key_and_a_notice()
        {
            using var run = GameRun.Start().Host();
            var eco = run.Get<PlayerEconomy>();
            eco.ServerAddMoney(50);
            run.Frames(2);
            // Money changes pop as signed amounts beside the new balance: +50, then −20 leaves
            // $30.
            Assert.True(run.Shows("+$50"));
            Assert.True(eco.ServerTrySpend(20));
            run.Frames(2);
            Assert.True(run.Shows("-$20") && run.Shows("$30"));
            var money = Named("Money").GetComponent<CanvasGroup>();
            run.Seconds(0.5f);
            // The money panel is fully shown half a second after a change and has faded to 0 by
            // 4.5 s.
            Assert.Equal(1f, money.alpha);
            run.Seconds(4f);
            Assert.Equal(0f, money.alpha);   // it fades out after a few seconds

            var scope = Object.FindAnyObjectByType<Interaction.Telescope>().transform;
            // 1.6 m in front of the telescope in its own frame, looking at a point 1 m above it,
            // puts it in reach.
            run.StandAt(scope.TransformPoint(new Vector3(0f, 0f, 1.6f)) + Vector3.up * 0.05f, scope.position + Vector3.up * 1f);
            run.Frames(2);
            Assert.True(run.Shows("Look through the telescope"));
            var key = Named("Key");
            Assert.True(key.gameObject.activeInHierarchy);
            // The key letter is drawn in its own Key object rather than inside the prompt text.
            Assert.Equal("E", key.GetComponentInChildren<UnityEngine.UI.Text>().text);   // "[E]" drawn as a key cap
            run.StandAt(new Vector3(0f, 0.05f, 20f), new Vector3(0f, 1.6f, 40f));
            run.Frames(2);
            Assert.False(run.Shows("Look through the telescope"));

            HudNotice.Show("A parcel came for you");
            run.Frames(2);
            Assert.True(run.Shows("A parcel came for you"));
            // Notices are gone within 6 s.
            run.Seconds(6f);
            Assert.False(run.Shows("A parcel came for you"));
        }

        [Fact]
        public void Key_hints_stamp_the_version_on_the_menu_and_goals_lead_the_way()
        {
            // Without Host the run stays on the menu, which carries the version tag; hosting
            // removes it.
            using var run = GameRun.Start();
            run.Frames(2);
            Assert.True(run.Shows(GameInfo.VersionTag));
            run.Host();
            run.Frames(2);
            Assert.False(run.Shows(GameInfo.VersionTag));

            // Each goal hint moves on as its condition is met: money, then weed, then a puff,
            // after which the Getting started panel goes.
            Assert.True(run.Until(() => run.Shows("Earn some cash"), 1f));
            run.Get<PlayerEconomy>().ServerAddMoney(20);
            Assert.True(run.Until(() => run.Shows("Get some weed"), 1f));
            run.Get<PlayerInventory>().ServerAddWeed("Blue Dream", 2f);
            Assert.True(run.Until(() => run.Shows("Roll a joint"), 1f));
            run.Get<PlayerStats>().ServerAdd(StatKey.Puffs);
            Assert.True(run.Until(() => !run.Shows("Getting started"), 1f));   // gone once you're playing
        }

        [Fact]
        public void I_opens_the_inventory_with_weed_and_joints_and_its_gear_and_wardrobe_buttons()
        {
            using var run = GameRun.Start().Host();
            var inv = run.Get<PlayerInventory>();
            inv.ServerAddWeed("Blue Dream", 3.5f);
            inv.ServerAddJoint("Blue Dream+Purple");
            inv.ServerAddSeed("Purple");
            run.Press(Key.I);
            Assert.True(InventoryUI.IsOpen);
            Assert.True(run.Shows("Inventory  -  [I] close"));
            // Weed is summed in grams, and the mixed joint id is shown with spaces around the
            // plus.
            Assert.True(run.Shows("Weed  -  3.5 g total"));
            Assert.True(run.Shows("Joints  -  1"));
            Assert.True(run.Shows("Blue Dream + Purple"));
            run.Press(Key.I);
            Assert.False(InventoryUI.IsOpen);
            Assert.False(run.Shows("Inventory  -  [I] close"));

            run.Press(Key.I);
            // The gear button replaces the inventory with the gear list, which Esc closes.
            run.Click(run.FindButton("Smoking gear"));
            Assert.False(InventoryUI.IsOpen);
            Assert.True(run.Shows("Your smoking gear"));
            Assert.True(run.Shows(inv.EquippedGrinder.name));
            run.Press(Key.Escape);
            Assert.False(run.Shows("Your smoking gear"));

            run.Press(Key.I);
            run.Click(run.FindButton("Wardrobe"));
            Assert.True(run.Shows("Your wardrobe"));
        }

        [Fact]
        public void J_opens_the_journal_with_the_stats_and_a_new_trophy()
        {
            using var run = GameRun.Start().Host();
            // The header counts earned trophies against the total in AchievementDatabase.
            int all = AchievementDatabase.All.Length;
            run.Press(Key.J);
            Assert.True(JournalUI.IsOpen);
            Assert.True(run.Shows($"Journal   -   0/{all} trophies"));
            Assert.True(run.Shows("Fish caught:  <b>0</b>"));
            Assert.True(run.Shows("0 / 1"));

            run.Get<PlayerStats>().ServerAdd(StatKey.FishCaught);
            run.Frames(2);
            Assert.True(run.Shows($"Journal   -   1/{all} trophies"));
            Assert.True(run.Shows("Fish caught:  <b>1</b>"));
            // The first fish marks First Catch as earned and pays $20 into the empty wallet.
            Assert.True(run.Shows("*</color> First Catch") && run.Shows("+$20"));
            Assert.Equal(20, run.Get<PlayerEconomy>().Money);   // the trophy paid its reward
            run.Press(Key.J);
            Assert.False(JournalUI.IsOpen);
            Assert.False(run.Shows("Journal"));
        }

        [Fact]
        public void Night_darkens_the_sky_brings_the_stars_and_lights_the_lamps_and_the_fire()
        {
            using var run = GameRun.Start().Host();
            // The weather is pinned so the light and sky values below depend only on the time of
            // day.
            SleepClock.Instance.ServerSetWeather(0);
            var sun = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).First(l => l.type == LightType.Directional);
            var lamp = Named("StreetLamp").GetComponentInChildren<Light>(true);
            var fire = Named("FireLight").GetComponent<Light>();
            var stars = Named("Stars").GetComponent<ParticleSystemRenderer>().sharedMaterial;
            var moon = Object.FindAnyObjectByType<NightSky>().transform.Find("Moon");
            var sky = RenderSettings.skybox;
            Assert.Equal("WeedGame/StylizedSky", sky.shader.name);

            SleepClock.Instance.ServerSetTimeOfDay(0.25f);   // noon
            run.Seconds(0.5f);
            // At noon the sun stands 60–65° high, the sky's night blend is near 0, and stars,
            // moon, lamp and fire are off; the zenith blue is kept to compare with night.
            Assert.InRange(DayNightCycle.SunElevation, 60f, 65f);
            Assert.True(sun.intensity > 0.5f);
            Assert.True(sky.GetFloat("_Night") < 0.01f);
            float dayZenith = sky.GetColor("_Zenith").b;
            Assert.True(stars.GetColor("_BaseColor").a < 0.01f);
            Assert.False(moon.gameObject.activeSelf);
            Assert.False(lamp.enabled);
            Assert.False(fire.enabled);

            SleepClock.Instance.ServerSetTimeOfDay(0.75f);   // midnight
            run.Seconds(0.5f);
            // At midnight the sun is 60–65° below the horizon, and the zenith blue drops below
            // half its noon value.
            Assert.InRange(DayNightCycle.SunElevation, -65f, -60f);
            Assert.Equal(0f, sun.intensity, 3);
            Assert.True(sky.GetFloat("_Night") > 0.99f);
            Assert.True(sky.GetColor("_Zenith").b < dayZenith * 0.5f);
            Assert.True(RenderSettings.ambientSkyColor.b < 0.2f);
            Assert.True(stars.GetColor("_BaseColor").a > 0.99f);
            Assert.True(moon.gameObject.activeSelf);
            Assert.True(lamp.enabled);
            // The lamp reaches 2.2 intensity and the fire burns above 1.
            Assert.Equal(2.2f, lamp.intensity, 2);
            Assert.True(fire.enabled && fire.intensity > 1f);
        }

        [Fact]
        public void Ambience_plays_crickets_at_night_tucked_away_indoors_and_the_surf_loop()
        {
            using var run = GameRun.Start().Host();
            SleepClock.Instance.ServerSetWeather(0);
            AudioSource Loop(string name) => Named("Ambience").Find(name).GetComponent<AudioSource>();
            var (wind, crickets, surf) = (Loop("Wind"), Loop("Crickets"), Loop("Surf"));
            // All three loops play and repeat, each longer than 44100 samples; the crickets are
            // stereo and the surf is 75% positional.
            Assert.All(new[] { wind, crickets, surf }, s => Assert.True(s.isPlaying && s.loop && s.clip.samples > 44100));
            Assert.Equal(2, crickets.clip.channels);
            Assert.Equal(0.75f, surf.spatialBlend);

            SleepClock.Instance.ServerSetTimeOfDay(0.25f);
            // Six seconds lets the volumes settle at the new time.
            run.Seconds(6f);
            Assert.True(crickets.volume < 0.01f);
            float dayWind = wind.volume;
            Assert.True(dayWind > 0.02f);

            SleepClock.Instance.ServerSetTimeOfDay(0.75f);
            run.Seconds(6f);
            // The night cricket volume outside is the baseline for the indoor check.
            float outside = crickets.volume;
            Assert.InRange(outside, 0.12f, 0.14f);   // GameSettings.Ambience 0.5 by default
            Assert.True(wind.volume < dayWind);

            run.StandAt(new Vector3(-22f, 0.05f, 1f), new Vector3(-24f, 1.6f, 1f));   // in the house
            run.Seconds(6f);
            // Indoors the crickets drop to a quarter to two fifths of the outdoor level, e.g. 0.13
            // becomes 0.033 to 0.052.
            Assert.InRange(crickets.volume, outside * 0.25f, outside * 0.4f);   // like closing a window

            // The shore: with no terrain ShoreField finds no sea, and the surf stays silent.
            Vector3 ear = Object.FindAnyObjectByType<AudioListener>().transform.position;
            if (!ShoreField.TryNearest(ear, out _, out _)) Assert.Equal(0f, surf.volume, 4);
        }

        [Fact]
        public void The_radio_renders_a_whole_track()
        {
            Assert.Equal(3, RadioMusic.TrackCount);
            Assert.Equal("Sunday Slow (lo-fi)", RadioMusic.TrackName(0));
            float[] rendered = null;
            AudioClip from = null;
            using var done = new ManualResetEventSlim();
            // The callback hands over the rendered samples together with the same clip StartTrack
            // returned, then signals the event.
            var clip = RadioMusic.StartTrack(0, (s, c) => { rendered = s; from = c; done.Set(); });
            Assert.Equal(22050, clip.frequency);
            // 32 beats at 72 bpm is 32 × 60 / 72 ≈ 26.67 s, about 588,000 samples at 22050 Hz.
            Assert.InRange(clip.length, 26.6f, 26.7f);   // 8 bars of 4 beats at 72 bpm
            // Blocks for up to 60 s until the callback signals that the render is done.
            Assert.True(done.Wait(60_000));
            Assert.Same(clip, from);
            Assert.Equal(clip.samples, rendered.Length);
            // Every sample stays within ±1, and an RMS above 0.01 shows the track is not silent.
            Assert.All(rendered, v => Assert.InRange(v, -1f, 1f));
            double rms = System.Math.Sqrt(rendered.Average(v => (double)v * v));
            Assert.True(rms > 0.01, "silent track, rms " + rms);
        }
    }
}
