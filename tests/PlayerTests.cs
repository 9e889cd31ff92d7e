/*
 * Presses the player's keys on a hosted run and checks what follows in game state and on the HUD:
 * lighting, pulling and passing a joint, bong hits, stoned levels and their effect on walking,
 * carrying the tray, the chat, emotes, the refused admin tools and voice chat without a
 * microphone. Every fact starts its own run, and components are taken from the local player
 * through run.Get.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WeedGame.Admin;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Effects;
using WeedGame.Host;
using WeedGame.Player;
using WeedGame.UI;
using Xunit;

namespace WeedGame.Tests
{
    /// <summary>The player's keys after Host, through host's scene layout.</summary>
    public class PlayerTests
    {
        [Fact]
        public void H_lights_the_newest_joint_pulls_raise_the_high_and_it_burns_down_B_needs_a_bong_and_weed()
        {
            using var run = GameRun.Start().Host();
            var inventory = run.Get<PlayerInventory>();
            var smoking = run.Get<PlayerSmoking>();
            var stoned = run.Get<PlayerStoned>();

            // With no bong the key only shows a notice.
            run.Press(Key.B);
            Assert.True(run.Shows("You do not have a bong yet"));

            inventory.ServerAddJoint("Blue Dream");
            // Added last, a part-smoked joint with 0.3 left; [H] lights this newest one.
            inventory.ServerAddJoint(JointId.WithLeft("Hattie's Heirloom", 0.3f));
            run.Hold(Key.H, PlayerSmoking.LightTime + 1.5f);   // the flame, then a pull while [H] is still held
            Assert.True(smoking.Holding);
            Assert.Equal("Hattie's Heirloom", smoking.HeldStrain);
            // Two joints were added and one is now in hand, leaving one in the inventory.
            Assert.Equal(1, inventory.JointCount);
            Assert.True(run.Shows("Lit the"));
            Assert.Equal(1, smoking.PullsTaken);
            Assert.True(stoned.Level > 0.1f);

            var high = PlayerHighEffect.Local;
            // The felt high must come within 0.01 of the stoned level inside 5 s.
            Assert.True(run.Until(() => Mathf.Abs(high.Felt - stoned.Level) < 0.01f, 5f));
            Assert.True(run.Shows(PlayerStoned.StageName(high.Felt)));
            Assert.True(run.Shows("tolerance low"));

            Assert.True(smoking.HeldLeft < 0.3f);                 // the pull drew it down; idle, it burns on
            // Left idle, the joint burns out within 60 s.
            Assert.True(run.Until(() => !smoking.Holding, 60f));
            Assert.True(run.Shows("Your joint burned down to a roach."));

            run.Get<PlayerEconomy>().ServerAddMoney(500);
            inventory.RequestBuyGear("bong_galaxy", true);
            inventory.ServerAddWeed("Blue Dream", 1f);
            float before = stoned.Level;
            run.Press(Key.B);
            Assert.Equal(1, run.Get<PlayerStats>().Get(StatKey.BongHits));
            // Of the gram just added, 0.65 g is left, so the hit took 0.35 g.
            Assert.Equal(0.65f, inventory.GetTotalGrams(), 3);
            Assert.True(stoned.Level > before);
        }

        [Fact]
        public void Getting_baked_and_greening_out_count_once_and_a_fast_strain_speeds_the_walk()
        {
            using var run = GameRun.Start().Host();
            var stoned = run.Get<PlayerStoned>();
            // Twelve strong puffs drive the level past greening out.
            for (int i = 0; i < 12; i++) stoned.ServerPuff("Hattie's Heirloom", 1f, 2.6f);
            Assert.True(stoned.GreenedOut);
            Assert.Equal(1, run.Get<PlayerStats>().Get(StatKey.GreenedOut));
            Assert.Equal(1, run.Get<PlayerStats>().Get(StatKey.TimesBaked));   // passing 0.9 on the way

            // Starts a felt high for the strain directly and waits for full effect before the
            // first walk.
            PlayerHighEffect.Local.BeginPuff("Hattie's Heirloom", false, 0f);
            Assert.True(run.Until(() => PlayerHighEffect.Local.Felt >= 1f, 10f));
            Vector3 start = run.Player.transform.position;
            run.Hold(Key.W, 1f);
            float high = Vector3.Distance(start, run.Player.transform.position);
            PlayerHighEffect.Local.Sober();
            // Two frames let the sober state apply before the second walk.
            run.Frames(2);
            start = run.Player.transform.position;
            run.Hold(Key.W, 1f);
            // The high walk must cover over 4% more ground in the same second.
            Assert.True(high > Vector3.Distance(start, run.Player.transform.position) * 1.04f);
        }

        [Fact]
        public void G_picks_up_the_rolling_tray_and_puts_it_down()
        {
            using var run = GameRun.Start().Host();
            var tray = GameObject.Find("RollingTray").GetComponent<Carryable>();
            // Stands 2 m short of the tray spot at (6, 0.03, 12), facing it.
            run.StandAt(new Vector3(6f, 0.05f, 10f), new Vector3(6f, 0.03f, 12f));

            run.Press(Key.G);
            Assert.True(tray.IsCarried);
            Assert.True(run.Get<PlayerCarry>().IsHolding);
            run.StandAt(new Vector3(0f, 0.05f, 0f), new Vector3(0f, 1f, 5f));
            // At the origin facing +z, the tray should sit 0.7 m ahead at 1 m height, within 20
            // cm.
            Assert.True(Vector3.Distance(tray.transform.position, new Vector3(0f, 1f, 0.7f)) < 0.2f);   // rides in front

            run.Press(Key.G);
            Assert.False(tray.IsCarried);
            Assert.False(run.Get<PlayerCarry>().IsHolding);
            // Put down, it lands on the ground 1 m ahead.
            Assert.True(Vector3.Distance(tray.transform.position, new Vector3(0f, 0f, 1f)) < 0.2f);     // set down in front
        }

        [Fact]
        public void T_posts_a_line_in_the_chat_and_an_empty_line_posts_nothing()
        {
            using var run = GameRun.Start().Host();
            // Inactive fields are included, since the chat field is hidden until [T]; it is told
            // apart by its placeholder text.
            var field = Object.FindObjectsByType<InputField>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(f => ((Text)f.placeholder).text.StartsWith("Say something"));
            // Posted lines close the bold and colour tags after the name, so this prefix matches a
            // chat line and not the name alone.
            string said = PlayerAvatar.Local.PlayerName + "</b></color>: ";

            run.Press(Key.T);
            Assert.True(field.isActiveAndEnabled);
            // Enter on an empty field closes it and posts nothing.
            run.Press(Key.Enter);
            Assert.False(field.isActiveAndEnabled);
            Assert.False(run.Shows(said));

            run.Press(Key.T);
            Vector3 at = run.Player.transform.position;
            run.Hold(Key.W, 0.5f);   // typing a "w" into the open chat does not walk
            Assert.True(Vector3.Distance(at, run.Player.transform.position) < 0.05f);
            // The text is set directly rather than typed.
            field.text = "hello island";
            run.Press(Key.Enter);
            Assert.True(run.Shows(said + "hello island"));
            // Posting also releases the UI focus.
            Assert.False(UiFocus.IsOpen);
        }

        [Fact]
        public void Z_X_C_play_their_emotes_and_N_lists_them()
        {
            using var run = GameRun.Start().Host();
            run.Press(Key.Z);
            Assert.Equal(1, PlayerAvatar.Local.Rig.EmoteId);
            run.Press(Key.X);
            Assert.Equal(2, PlayerAvatar.Local.Rig.EmoteId);
            run.Press(Key.C);
            Assert.Equal(3, PlayerAvatar.Local.Rig.EmoteId);
            // Each of the three emotes counts once in the stats.
            Assert.Equal(3, run.Get<PlayerStats>().Get(StatKey.Emotes));

            run.Press(Key.N);
            Assert.True(run.Shows("Show the island how you feel"));
            Assert.True(run.Shows("hotkey [Z]"));
            Assert.True(run.Shows("Facepalm"));
            // Picking Shrug from the list plays emote 5 and closes the menu.
            run.Click(run.FindButton("Shrug"));
            Assert.False(ListMenuUI.IsOpen);
            Assert.Equal(5, PlayerAvatar.Local.Rig.EmoteId);
        }

        [Fact]
        public void Fly_the_admin_panel_and_admin_commands_are_refused_on_this_machine()
        {
            using var run = GameRun.Start().Host();
            // This machine is not the owner machine, so every admin path below must refuse.
            Assert.False(AdminAccess.IsOwnerMachine);
            var controller = run.Get<PlayerController>();
            var grants = run.Get<PlayerGrants>();
            int money = run.Get<PlayerEconomy>().Money;

            run.Press(Key.F);
            Assert.False(controller.IsFlying);

            // Calls the admin requests directly, without the keys; both are refused, leaving fly
            // off and the money unchanged.
            PlayerAdmin.Local.SetFly(true);
            PlayerAdmin.Local.AddMoney(500);
            run.Frames(2);
            Assert.False(grants.CanFly);
            Assert.Equal(money, run.Get<PlayerEconomy>().Money);
            Assert.True(run.Shows("Admin tools are not available."));
            run.Press(Key.F);
            Assert.False(controller.IsFlying);

            // F1 does not open the admin panel either.
            run.Press(Key.F1);
            Assert.False(AdminUI.IsOpen);
            Assert.False(run.Shows("Developer toolbox"));
        }

        [Fact]
        public void V_without_a_microphone_says_so()
        {
            using var run = GameRun.Start().Host();
            // Needs a machine with no microphone devices.
            Assert.Empty(Microphone.devices);
            run.Hold(Key.V, 0.2f);
            Assert.True(run.Shows("No microphone found for voice chat."));
        }

        [Fact]
        public void G_passes_a_lit_joint_to_the_player_in_front()
        {
            using var run = GameRun.Start().Host();
            run.Get<PlayerInventory>().ServerAddJoint("Blue Dream");
            run.Press(Key.H);
            var mine = run.Get<PlayerSmoking>();
            Assert.True(mine.Holding);
            run.Seconds(PlayerSmoking.LightTime);

            // Adds a second client connection on the server and spawns a player for it.
            var conn = NetworkServer.AddStandInClient();
            var other = Object.Instantiate(SceneLayout.PlayerPrefab);
            Assert.True(NetworkServer.AddPlayerForConnection(conn, other));
            Vector3 front = run.Player.transform.position + run.Player.transform.forward * 2f;
            // Placed 2 m ahead and turned 180° to face this player.
            other.GetComponent<PlayerController>().Teleport(front, 180f);
            run.LookAt(front + Vector3.up * 1.2f);
            // The added player does not take over as the local player.
            Assert.Same(run.Player, PlayerAvatar.Local.gameObject);

            run.Press(Key.G);
            var theirs = other.GetComponent<PlayerSmoking>();
            // [G] hands over the lit joint rather than picking something up, so the carry below
            // stays empty.
            Assert.False(mine.Holding);
            Assert.True(theirs.Holding);
            Assert.Equal("Blue Dream", theirs.HeldStrain);
            Assert.True(run.Shows("You passed the joint to " + other.GetComponent<PlayerAvatar>().PlayerName + "."));
            Assert.False(run.Get<PlayerCarry>().IsHolding);
        }
    }
}
