/*
 * Plays the game from boot through GameRun. It covers the menu and HUD at boot, what hosting
 * spawns, a join that fails, the self-test as a separate process, the pause menu and leaving, and
 * movement. Each test runs in its own fresh save folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Effects;
using WeedGame.Networking;
using WeedGame.Player;
using WeedGame.UI;
using Xunit;

namespace WeedGame.Tests
{
    /// <summary>From the start on, through host's scene layout.</summary>
    public class StartTests
    {
        [Fact]
        public void Boot_shows_the_main_menu_and_the_hud()
        {
            using var run = GameRun.Start();
            Assert.True(MainMenuController.Instance.isActiveAndEnabled);
            Assert.True(run.Shows(GameInfo.DisplayName));
            Assert.NotNull(run.FindButton("Host"));
            Assert.NotNull(run.FindButton("Join"));
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<IslandHud>());
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<ChatUI>());
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<KeyHints>());
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<GoalHud>());
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<PauseMenu>());
            // No local player exists before hosting.
            Assert.Null(PlayerInteractor.Local);
        }

        [Fact]
        public void Host_spawns_the_local_player_and_the_scene()
        {
            using var run = GameRun.Start().Host();
            Assert.False(MainMenuController.Instance.isActiveAndEnabled);
            Assert.Same(run.Player, PlayerAvatar.Local.gameObject);
            foreach (var t in new[] { typeof(PlayerController), typeof(PlayerInventory), typeof(PlayerEconomy), typeof(PlayerStats), typeof(PlayerGigs),
                         typeof(PlayerStoned), typeof(PlayerHighEffect), typeof(PlayerSmoking), typeof(PlayerCarry), typeof(PlayerGrants), typeof(VoiceChat) })
                Assert.NotNull(run.Player.GetComponent(t));
            // The main camera is the player's own.
            Assert.Same(run.Player.GetComponentInChildren<Camera>(), Camera.main);
            var ids = UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsSortMode.None);
            Assert.True(ids.Length > 1);
            // Every identity in the scene has been given a netId.
            Assert.All(ids, id => Assert.NotEqual(0u, id.netId));
            run.Seconds(1f);
            // After one second the player rests on the ground.
            Assert.InRange(run.Player.transform.position.y, -0.05f, 0.1f);   // standing on the ground
        }

        [Fact]
        public void Join_where_nothing_listens_returns_to_the_menu_with_a_message()
        {
            using var run = GameRun.Start();
            // Picks the input field whose placeholder starts with "Address".
            var address = UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None).First(f => ((Text)f.placeholder).text.StartsWith("Address"));
            address.text = "127.0.0.1";
            run.Click(run.FindButton("Join"));
            // The menu hides at once while the connection is tried.
            Assert.False(MainMenuController.Instance.isActiveAndEnabled);
            // Allows up to 5 s for the failed connection to bring the menu back.
            Assert.True(run.Until(() => MainMenuController.Instance.isActiveAndEnabled, 5f));
            Assert.True(run.Shows("Could not connect to 127.0.0.1"));
            Assert.False(NetworkClient.active);
            run.Host();
            // Hosting afterwards clears the old message.
            Assert.False(run.Shows("Could not connect"));
        }

        [Fact]
        public void Selftest_runs_to_its_end_and_quits()
        {
            using var run = new GameRun();   // only for its save folder
            // Runs Host.dll with -selftest under dotnet, with the run's folder as the persistent
            // data path so its files land there.
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" -selftest") { RedirectStandardOutput = true };
            psi.Environment["UNITY_PERSISTENT_DATA_PATH"] = run.SaveDir;
            using var p = Process.Start(psi);
            // Reading starts before waiting, so the process is not held up on a full output pipe.
            var log = p.StandardOutput.ReadToEndAsync();
            bool quit = p.WaitForExit(120_000);
            // After two minutes it kills the process and its children, and the assert fails.
            if (!quit) p.Kill(true);
            Assert.True(quit);
            Assert.Contains("Main menu is up", log.Result);
            string dir = Path.Combine(run.SaveDir, "selftest");
            string report = File.ReadAllText(Path.Combine(dir, "selftest.txt"));
            Assert.Contains("[PASS] main menu is up", report);
            Assert.Contains("[PASS] hosted and spawned the local player", report);
            // done.txt must hold an integer.
            Assert.True(int.TryParse(File.ReadAllText(Path.Combine(dir, "done.txt")).Trim(), out _));
        }

        [Fact]
        public void Esc_opens_the_pause_menu_and_leave_keeps_the_wallet()
        {
            using var run = GameRun.Start().Host();
            run.Get<PlayerEconomy>().ServerAddMoney(150);
            run.Press(Key.Escape);
            Assert.True(run.Shows("Paused"));
            // The pause menu shows the wallet and the host's address and port, and not another
            // address.
            Assert.True(run.Shows("$150"));
            Assert.True(run.Shows("127.0.0.1:7777"));
            Assert.False(run.Shows("8.8.8.8"));

            var volume = UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None).First(t => t.isActiveAndEnabled && t.text == "Volume");
            // Sets the first slider under the Volume label's parent, which is stored at once in
            // PlayerPrefs.
            volume.transform.parent.GetComponentsInChildren<Slider>()[0].value = 0.3f;
            Assert.Equal(0.3f, PlayerPrefs.GetFloat("weedgame.volume"), 3);

            run.Click(run.FindButton("Leave game"));
            run.Frames(2);
            Assert.True(MainMenuController.Instance.isActiveAndEnabled);
            Assert.Null(PlayerInteractor.Local);
            run.Host();
            // The $150 is still there after leaving and hosting again.
            Assert.Equal(150, run.Get<PlayerEconomy>().Money);
        }

        [Fact]
        public void Keys_move_the_player_and_locks_hold_it_still()
        {
            using var run = GameRun.Start().Host();
            run.Seconds(0.5f);
            var body = run.Player.transform;
            var cam = run.Player.GetComponentInChildren<Camera>().transform;
            Vector3 start = body.position;
            run.Hold(Key.W, 1f);
            // Holding W for one second moves more than 2 units along the body's forward.
            Assert.True(Vector3.Dot(body.position - start, body.forward) > 2f);

            float pitch = cam.localEulerAngles.x;
            // Moving the mouse 100 down changes the camera's pitch.
            Mouse.current.MoveBy(new Vector2(0f, -100f));
            run.Frames(2);
            Assert.NotEqual(pitch, cam.localEulerAngles.x);

            run.Press(Key.Space);
            run.Frames(5);
            Assert.True(body.position.y > start.y + 0.3f);
            // Waits for the jump to land before the lock test.
            run.Seconds(1.5f);

            var controller = run.Get<PlayerController>();
            controller.SetMovementLocked(true);
            start = body.position;
            run.Hold(Key.W, 1f);
            // While locked, holding W moves the player less than 0.05.
            Assert.True(Vector3.Distance(start, body.position) < 0.05f);
        }
    }
}
