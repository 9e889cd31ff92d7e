/*
 * Drives the built game through a scripted session when it is launched with the -selftest flag.
 * Boot attaches the component before the first scene loads, and Start prepares the output folder,
 * hooks the Unity log and starts Run. Run hosts a game, waits for the local avatar, then works
 * through stores, weather, smoking, the rolling tray, jobs and the casino, taking screenshots as
 * it goes. Check and OnLog both feed one shared report and error count, which Finish writes to
 * disk before quitting, including when Run stops early.
 */
using System.Collections;
using System.IO;
using System.Text;
using Mirror;
using UnityEngine;
using WeedGame.Avatar;
using WeedGame.Casino;
using WeedGame.Economy;
using WeedGame.Effects;
using WeedGame.Interaction;
using WeedGame.Interaction.Tray;
using WeedGame.Networking;
using WeedGame.Player;
using WeedGame.UI;
using WeedGame.World;

namespace WeedGame.Dev
{
    /// <summary>
    /// Runs only when the game is launched with -selftest. Used to run the BUILT player the way a
    /// real human would - host a game, walk around, set things off - and fail loudly with the Unity
    /// log if anything throws. Screenshots go to persistentDataPath/selftest.
    /// </summary>
    public class BuildSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Holds every PASS/FAIL line plus captured log errors with their stacks; it is only
        /// written out once, by Finish.
        /// </summary>
        private readonly StringBuilder report = new StringBuilder();
        /// <summary>
        /// Counts both failed checks and logged errors, so a zero in done.txt means no check failed
        /// and nothing logged an error, exception or assert.
        /// </summary>
        private int errors;
        /// <summary>
        /// Assigned in Start; Shot, ShotThirdPerson and Finish all write under it, so none of them
        /// may run before Start.
        /// </summary>
        private string dir;

        /// <summary>
        /// RuntimeInitializeOnLoadMethod runs before the scene loads, so there is no Awake/Start here
        /// to do this job - nothing has happened yet. The self-test attaches itself instead.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Only an exact "-selftest" argument matches; a variant such as "-selftest=1" does not
            // start the test.
            foreach (var arg in System.Environment.GetCommandLineArgs())
            {
                if (arg == "-selftest")
                {
                    new GameObject("BuildSelfTest").AddComponent<BuildSelfTest>();
                    // Returning on the first match means a repeated flag still creates just one
                    // test object.
                    return;
                }
            }
        }

        private void Start()
        {
            dir = Path.Combine(Application.persistentDataPath, "selftest");
            // CreateDirectory does nothing if the folder already exists, so reruns reuse it and
            // overwrite files of the same name.
            Directory.CreateDirectory(dir);
            // Subscribed before Run starts so errors raised while hosting and spawning are also
            // counted.
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        private void OnLog(string condition, string stack, LogType type)
        {
            // Warnings and ordinary logs are ignored; only these three types count as errors.
            if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
            {
                errors++;
                report.AppendLine($"[{type}] {condition}");
                if (!string.IsNullOrEmpty(stack)) report.AppendLine(stack);
            }
        }

        private void Check(bool ok, string what)
        {
            // Every outcome is recorded, and a failure raises the same error count that logged
            // errors do.
            report.AppendLine((ok ? "[PASS] " : "[FAIL] ") + what);
            if (!ok) errors++;
        }

        private IEnumerator Shot(string name)
        {
            // Waiting for end of frame makes the capture contain the fully rendered frame; the
            // texture is destroyed after encoding to free it.
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
            Destroy(tex);
        }

        private IEnumerator ShotThirdPerson(string name, PlayerAvatar me)
        {
            // The temporary camera sits 1.7 units in front of the avatar, 0.3 to its right and
            // 1.55 up, then looks back at a point 1.2 up, so the picture faces the player.
            var camGo = new GameObject("SelfTestCam");
            var cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = 50f;
            cam.nearClipPlane = 0.1f;
            var body = me.transform;
            cam.transform.position = body.position + body.forward * 1.7f + body.right * 0.3f + Vector3.up * 1.55f;
            cam.transform.LookAt(body.position + Vector3.up * 1.2f);
            // The rig leaves local view only for this capture and is set back to local view at the
            // end; the two null yields give it frames to apply the change before rendering.
            me.Rig.SetLocalView(false);
            yield return null;
            yield return null;
            // Rendering into an off-screen 960x720 target keeps the player's own view untouched;
            // ReadPixels copies from whichever RenderTexture is active, so active is set here and
            // cleared afterwards.
            var rt = new RenderTexture(960, 720, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            cam.Render();
            RenderTexture.active = rt;
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
            Destroy(tex);
            cam.targetTexture = null;
            rt.Release();
            Destroy(camGo);
            me.Rig.SetLocalView(true);
        }

        private IEnumerator Run()
        {
            yield return new WaitForSeconds(2f);
            // Two seconds gives the menu time to appear before it is checked and captured.
            Check(MainMenuController.Instance != null, "main menu is up");
            yield return Shot("00_menu");

            // Host the game exactly like clicking Host in the menu does.
            NetworkManager.singleton.StartHost();
            // Hiding the menu mirrors what the Host button does.
            if (MainMenuController.Instance != null) MainMenuController.Instance.gameObject.SetActive(false);

            // Polls frame by frame for up to 12 seconds of frame time; without a local avatar
            // nothing below can run, so Finish writes the report and quits.
            float waited = 0f;
            while (PlayerAvatar.Local == null && waited < 12f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            Check(PlayerAvatar.Local != null, "hosted and spawned the local player");
            if (PlayerAvatar.Local == null) { Finish(); yield break; }

            yield return new WaitForSeconds(3f);

            var me = PlayerAvatar.Local;
            var inv = me.GetComponent<PlayerInventory>();
            var eco = me.GetComponent<PlayerEconomy>();
            var controller = me.GetComponent<PlayerController>();

            // The label shows the active sky shader's name, or "none" when there is no skybox.
            Check(RenderSettings.skybox != null && RenderSettings.skybox.shader != null && RenderSettings.skybox.shader.name == "WeedGame/StylizedSky", "stylized sky is active: " + (RenderSettings.skybox != null ? RenderSettings.skybox.shader.name : "none"));
            Check(Shader.Find("WeedGame/SignText") != null, "sign text shader is in the build");

            // Planters must number exactly four, while fishing spots only need at least four.
            bool planters = GrowPot.All.Count == 4;
            Check(planters, "four planters: " + GrowPot.All.Count);
            bool fishing = FindObjectsByType<FishingSpot>().Length >= 4;
            Check(fishing, "fishing spots: " + FindObjectsByType<FishingSpot>().Length);

            Check(me.Rig != null, "avatar rig built");
            yield return Shot("01_world");

            // Give the player money and some cosmetics, to exercise the whole loop.
            eco.ServerAddMoney(2000, countsAsEarned: true);
            yield return new WaitForSeconds(0.5f);
            inv.RequestBuyCosmetic("outfit_hawaiian", false);
            inv.RequestBuyCosmetic("hat_crown", false);
            inv.RequestBuyCosmetic("glasses_heart", false);
            yield return new WaitForSeconds(1f);
            Check(inv.WornHat == "hat_crown", "cosmetics bought and worn");

            StoreUI.Show(StoreUI.Kind.Threads, false);
            yield return new WaitForSeconds(1.2f);
            Check(StoreUI.IsOpen, "store opens");
            yield return Shot("02_store");
            StoreUI.Close();
            yield return new WaitForSeconds(0.3f);
            StoreUI.Show(StoreUI.Kind.SmokeShop, false);
            yield return new WaitForSeconds(1f);
            yield return Shot("03_store_gear");
            StoreUI.Close();

            // Rain - the weather system in a real build.
            WeatherSystem.Forced = (0.95f, 1f);
            SleepClock.Instance?.ServerSetWeather(2);
            yield return new WaitForSeconds(6f);
            var rain = WeatherSystem.Instance != null ? WeatherSystem.Instance.GetComponentInChildren<ParticleSystem>() : null;
            Check(rain != null && rain.particleCount > 100, "rain falls: " + (rain != null ? rain.particleCount : 0));
            yield return Shot("04_rain");
            WeatherSystem.Forced = null;
            SleepClock.Instance?.ServerSetWeather(0);

            // Smoking: fill the gear, then hit it.
            inv.RequestBuyGear("tray_marble", false);
            inv.RequestBuyGear("lighter_zippo", false);
            inv.ServerAddJoint("Blue Dream");
            yield return new WaitForSeconds(0.6f);
            var smoking = me.GetComponent<WeedGame.Effects.PlayerSmoking>();
            // The method is looked up by name, public or not; if it is missing the call is skipped
            // and the Holding check below reports the failure.
            var tryPuff = smoking.GetType().GetMethod("TryPuff", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            if (tryPuff != null) tryPuff.Invoke(smoking, null);
            yield return new WaitForSeconds(1.5f);
            Check(smoking.Holding, "smoking works in the build");
            yield return Shot("05_smoking");

            // Buy a bong and some weed, then load the bong and shoot it from behind.
            inv.RequestBuyGear("bong_galaxy", false);
            inv.ServerAddWeed("Blue Dream", 3.5f);
            // The bong is fired through the same reflection route as TryPuff, then captured from
            // outside with ShotThirdPerson.
            yield return new WaitForSeconds(6.2f);
            var tryBong = smoking.GetType().GetMethod("TryBong", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            if (tryBong != null) tryBong.Invoke(smoking, null);
            yield return new WaitForSeconds(1.3f);
            yield return ShotThirdPerson("06_third_person_bong", me);

            // The rolling tray, driven as the on-screen buttons drive it - after the bong, so
            // there is always weed to choose from now.
            RollingTray tray = null;
            // When several trays share the exact name "RollingTray", the last one found is used.
            foreach (var t in FindObjectsByType<RollingTray>()) if (t.name == "RollingTray") tray = t;
            Check(tray != null, "rolling tray exists");
            if (tray != null)
            {
                var trayBounds = tray.GetComponentInChildren<Collider>().bounds;
                // The player is placed 1.5 units on the negative z side of the tray's collider
                // centre, at height 0.1, facing yaw 0.
                controller.Teleport(new Vector3(trayBounds.center.x, 0.1f, trayBounds.center.z - 1.5f), 0f);
                yield return new WaitForSeconds(0.5f);
                inv.ServerAddWeed("Blue Dream", 3.5f);
                yield return new WaitForSeconds(0.3f);
                // Entering the tray may open the strain picker; its non-public Confirm is invoked
                // so the session proceeds as if the button were pressed.
                tray.OnInteractEnter(PlayerInteractor.Local);
                var picker = FindAnyObjectByType<StrainPickerUI>();
                if (StrainPickerUI.IsOpen && picker != null)
                    picker.GetType().GetMethod("Confirm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(picker, null);
                yield return new WaitForSeconds(0.4f);
                // A started session must sit at Grind; DevGoTo then jumps to Sprinkle for the
                // screenshot, and DevCancel ends the session afterwards.
                Check(tray.DevStep == RollStep.Grind, "rolling session starts");
                tray.DevGoTo(RollStep.Sprinkle, 0.6f);
                yield return new WaitForSeconds(1.2f);
                yield return Shot("07_rolling");
                tray.DevCancel();
            }
            // Every JobKind value must appear on at least one site, and each site must have a
            // non-zero netId, meaning Mirror has spawned it; the label prints the distinct kinds
            // found, not the enum size.
            var jobKinds = new System.Collections.Generic.HashSet<JobKind>();
            bool jobsSpawned = true;
            JobSite grill = null;
            foreach (var site in FindObjectsByType<JobSite>())
            {
                jobKinds.Add(site.Kind);
                jobsSpawned &= site.netId != 0;
                // The grill is picked by its exact object name.
                if (site.name == "Job_Burger_A") grill = site;
            }
            Check(jobKinds.Count == System.Enum.GetValues(typeof(JobKind)).Length && jobsSpawned, $"all {jobKinds.Count} job kinds present and spawned");
            bool npcs = FindObjectsByType<NeighbourNpc>().Length >= 3;
            Check(npcs, "neighbours: " + FindObjectsByType<NeighbourNpc>().Length);

            Check(grill != null, "grill station exists");
            if (grill != null)
            {
                // Hold the whole shift in the morning - this test is not about sleep.
                var clock = FindAnyObjectByType<DayNightCycle>();
                if (clock != null)
                {
                    // Setting a very long day and rewinding startTime holds the clock near a fixed
                    // point: with t = 0.05, startTime becomes 0.24166666, and adding t back gives
                    // 0.29166666.
                    clock.GetType().GetField("dayLengthSeconds", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.SetValue(clock, 100000f);
                    float t = (float)((NetworkTime.time + SleepClock.Offset) / 100000d);
                    clock.GetType().GetField("startTime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.SetValue(clock, Mathf.Repeat(0.29166666f - t, 1f));
                }
                var stand = grill.Anchor("Stand");
                // Falls back to the grill's own position and yaw 0 when there is no Stand anchor.
                controller.Teleport(stand != null ? stand.position : grill.transform.position, stand != null ? stand.eulerAngles.y : 0f);
                yield return new WaitForSeconds(0.6f);
                grill.DevClockIn();
                float wait = 0f;
                // Waits up to four seconds for the local shift to register before checking it.
                while (JobSite.LocalActive != grill && wait < 4f) { wait += Time.deltaTime; yield return null; }
                Check(JobSite.LocalActive == grill && grill.Game != null, "a grill shift starts");
                yield return new WaitForSeconds(2.5f);
                yield return Shot("08_job_grill");
                grill.QuitShift();
                yield return new WaitForSeconds(0.8f);
                Check(!JobSite.LocalWorking, "clocked out of the shift");
            }

            // The casino boat: every game type type-checks in the build, and one spins.
            var casinoDirector = CasinoDirector.Instance;
            Check(casinoDirector != null && CasinoBoat.Instance != null, "casino boat + director present");
            int slots = FindObjectsByType<SlotMachine>().Length;
            int jack = FindObjectsByType<BlackjackTable>().Length;
            int roulette = FindObjectsByType<RouletteTable>().Length;
            int holdem = FindObjectsByType<PokerTable>().Length;
            // These counts must match exactly; one extra or missing table of any kind fails the
            // check.
            Check(slots == 9 && jack == 2 && roulette == 1 && holdem == 2,
                $"casino games spawned: {slots} slots, {jack} blackjack, {roulette} roulette, {holdem} poker");

            if (casinoDirector != null)
            {
                // Docked mode is set first and given one frame before a machine is chosen; the
                // first non-VIP slot machine found is used.
                casinoDirector.ServerSetMode(CasinoSchedule.ModeDocked);
                yield return null;
                SlotMachine slot = null;
                foreach (var s in FindObjectsByType<SlotMachine>()) if (!s.Vip && slot == null) slot = s;
                if (slot != null)
                {
                    var ctl = me.GetComponent<PlayerController>();
                    // The player stands 1.3 units in front of the machine and 0.1 up, turned to
                    // face it.
                    ctl.Teleport(slot.transform.position + slot.transform.forward * 1.3f + Vector3.up * 0.1f,
                        Quaternion.LookRotation(-slot.transform.forward).eulerAngles.y);
                    yield return new WaitForSeconds(0.4f);
                    slot.DevJoin();
                    yield return new WaitForSeconds(0.5f);
                    slot.RequestSpin(0);
                    yield return new WaitForSeconds(3f);
                    // Three seconds after the request at least one spin must have been counted.
                    Check(slot.SpinCount >= 1, "a slot machine spins in the build");
                    yield return Shot("09_casino_slots");
                    slot.Leave();
                    yield return new WaitForSeconds(0.4f);
                }
                // The casino is put back on its schedule once the slot test is done.
                casinoDirector.ServerSetMode(CasinoSchedule.ModeSchedule);
            }

            // The name billboard, the fishing line, and photo mode all lean on renderer paths
            // the editor test drives too, but the build is what would otherwise fail.
            Check(Shader.Find("GUI/Text Shader") != null, "text mesh shader is in the build (name tags)");
            Check(Shader.Find("Sprites/Default") != null, "sprite shader is in the build (fishing line)");

            // Photo mode's capture is the same coroutine shape as the screenshot helper above.
            yield return new WaitForSeconds(0.5f);
            Texture2D photo = null;
            yield return new WaitForEndOfFrame();
            // This repeats the end-of-frame capture inline; a width above 100 is taken as a real
            // screen image.
            photo = ScreenCapture.CaptureScreenshotAsTexture();
            Check(photo != null && photo.width > 100, "screen capture works (photo mode)");
            if (photo != null) Destroy(photo);

            Check(controller != null, "controller present");
            // Reaching this point writes the report and quits even if earlier checks failed; the
            // error count carries the result.
            Finish();
        }

        private void Finish()
        {
            report.AppendLine($"[SelfTest] finished, errors={errors}");
            // selftest.txt holds the full report, while done.txt holds only the error count;
            // Application.Quit then ends the player.
            File.WriteAllText(Path.Combine(dir, "selftest.txt"), report.ToString());
            File.WriteAllText(Path.Combine(dir, "done.txt"), errors.ToString());
            Application.Quit();
        }
    }
}
