/*
 * Exercises the shared player systems on a hosted run: the chest interaction and its refill timer,
 * a list menu's hold on input focus, the server's reach check, the wallet, inventory and stats
 * saves across a restart, and strain lookup by id. Tests steer the player with StandAt and key
 * presses and read results from the economy, inventory, stats and HUD notices.
 */
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Player;
using WeedGame.UI;
using Xunit;

namespace WeedGame.Tests
{
    /// <summary>The shared core (interaction, focus, reach, catalogues, saves) through host's layout.</summary>
    public class CoreTests
    {
        /// <summary>
        /// A point d metres in front of the component along its forward axis, lifted 5 cm.
        /// </summary>
        static Vector3 InFront(Component c, float d) => c.transform.position + c.transform.forward * d + Vector3.up * 0.05f;

        [Fact]
        public void E_at_the_chest_pays_once_refills_later_and_out_of_reach_there_is_no_prompt()
        {
            using var run = GameRun.Start().Host();
            var chest = Object.FindAnyObjectByType<TreasureChest>();
            var eco = run.Get<PlayerEconomy>();
            // Reflection shortens the private refill timer to 20 s so the test need not wait for
            // the scene's value.
            typeof(TreasureChest).GetField("refillSeconds", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(chest, 20f);   // 240 in the scene
            // At 6 m the chest is out of reach and shows no prompt; at 1.8 m it shows one.
            run.StandAt(InFront(chest, 6f), chest.transform.position + Vector3.up * 0.3f);
            Assert.Null(PlayerInteractor.Local.CurrentPrompt);

            run.StandAt(InFront(chest, 1.8f), chest.transform.position + Vector3.up * 0.3f);
            Assert.Equal("[E] Open the old chest", PlayerInteractor.Local.CurrentPrompt);
            Assert.True(run.Until(() => run.Shows("Open the old chest"), 1f));   // the HUD's prompt
            run.Press(Key.E);
            // One opening pays between $40 and $90.
            Assert.InRange(eco.Money, 40, 90);
            int paid = eco.Money;
            run.Frames(1);
            // The prompt switches a frame after opening, and a second E pays nothing.
            Assert.StartsWith("The chest is empty", PlayerInteractor.Local.CurrentPrompt);
            run.Press(Key.E);
            Assert.Equal(paid, eco.Money);
            // At 19 s the chest is still empty; 2 s more makes 21 s, past the 20 s refill.
            run.Seconds(19f);
            Assert.StartsWith("The chest is empty", PlayerInteractor.Local.CurrentPrompt);
            run.Seconds(2f);   // refills refillSeconds after it was opened
            Assert.Equal("[E] Open the old chest", PlayerInteractor.Local.CurrentPrompt);
            run.Press(Key.E);
            Assert.InRange(eco.Money - paid, 40, 90);
        }

        [Fact]
        public void A_list_menu_closes_on_Esc_and_blocks_interaction_while_open()
        {
            using var run = GameRun.Start().Host();
            var chest = Object.FindAnyObjectByType<TreasureChest>();
            run.StandAt(InFront(chest, 1.8f), chest.transform.position + Vector3.up * 0.3f);
            int picked = -1;
            // One enabled row; the callback records the picked row, so Esc can be shown to pick
            // none.
            ListMenuUI.Show("Pick", null, new[] { new ListMenuUI.Row { label = "One", enabled = true } }, i => picked = i);
            run.Frames(1);
            Assert.True(UiFocus.IsOpen && run.Shows("Close  (Esc)"));
            // While the menu holds focus the interactor shows no prompt and E opens nothing, so
            // the wallet stays at 0.
            Assert.Null(PlayerInteractor.Local.CurrentPrompt);
            run.Press(Key.E);
            Assert.Equal(0, run.Get<PlayerEconomy>().Money);

            run.Press(Key.Escape);
            Assert.False(ListMenuUI.IsOpen);
            Assert.False(UiFocus.IsOpen);
            Assert.False(run.Shows("Paused"));   // Esc went to the list, not to the pause menu
            Assert.Equal(-1, picked);
        }

        [Fact]
        public void ServerReach_is_near_far_and_false_for_no_sender()
        {
            using var run = GameRun.Start().Host();
            var me = NetworkServer.localConnection;
            Vector3 at = run.Player.transform.position;
            // (3, 0, 4) is 5 m away and in reach; 9 m is out of the default reach but inside an
            // explicit 10 m range; a null connection gives false.
            Assert.True(ServerReach.Near(me, at + new Vector3(3f, 0f, 4f)));
            Assert.False(ServerReach.Near(me, at + new Vector3(0f, 0f, 9f)));
            Assert.True(ServerReach.Near(me, at + new Vector3(0f, 0f, 9f), 10f));
            Assert.False(ServerReach.Near(null, at));
        }

        [Fact]
        public void The_wallet_is_saved_and_short_money_buys_nothing()
        {
            using var run = GameRun.Start().Host();
            var eco = run.Get<PlayerEconomy>();
            var inv = run.Get<PlayerInventory>();
            eco.ServerAddMoney(30);
            // $45 in all against $30, so the purchase fails with no money taken and no gear owned.
            inv.RequestBuyGear("tray_marble", false);   // $40 (+ $5 delivery)
            Assert.Equal(30, eco.Money);
            Assert.False(inv.OwnsGear("tray_marble"));
            Assert.Contains("Not enough cash", HudNotice.History.Last());

            // $30 + $20 earned and $15 spent leaves 35, while LifetimeEarned stays at 50 because
            // spending does not lower it.
            eco.ServerAddMoney(20);
            Assert.True(eco.ServerTrySpend(15));
            run.Restart();
            Assert.Equal(35, run.Get<PlayerEconomy>().Money);
            Assert.Equal(50, run.Get<PlayerEconomy>().LifetimeEarned);
        }

        [Fact]
        public void The_inventory_starts_with_the_kit_runs_its_hooks_and_is_saved()
        {
            using var run = GameRun.Start().Host();
            var inv = run.Get<PlayerInventory>();
            // A fresh save starts with this kit equipped and worn.
            Assert.Equal("grinder_tin", inv.EquippedGrinderId);
            Assert.Equal("papers_classic", inv.EquippedPapersId);
            Assert.Equal("lighter_bic", inv.EquippedLighterId);
            Assert.Equal("outfit_default", inv.WornOutfit);

            int changes = 0;
            inv.InventoryChanged += () => changes++;
            // The rig is captured before buying so the hat purchase can be shown to rebuild it.
            var rig = PlayerAvatar.Local.Rig;
            run.Get<PlayerEconomy>().ServerAddMoney(1000);
            // The true flag equips the purchase at once and fires InventoryChanged.
            inv.RequestBuyGear("tray_marble", true);
            Assert.Equal("tray_marble", inv.EquippedTrayId);
            Assert.True(changes > 0);
            inv.RequestBuyCosmetic("hat_crown", true);
            Assert.Equal("hat_crown", inv.WornHat);
            Assert.NotSame(rig, PlayerAvatar.Local.Rig);   // the avatar was rebuilt in the new look
            Assert.Equal(HeadwearStyle.Crown, PlayerAvatar.Local.CurrentLook().hat);
            // Weed, a joint, a seed and one fish all go into the saves checked after the restart.
            inv.ServerAddWeed("Blue Dream", 3.5f);
            inv.ServerAddJoint("Blue Dream+Purple");
            inv.ServerAddSeed("Purple");
            run.Get<PlayerStats>().ServerAdd(StatKey.FishCaught);

            run.Restart();
            inv = run.Get<PlayerInventory>();
            Assert.Equal(3.5f, inv.GramsOf("Blue Dream"), 3);
            Assert.Equal(1, inv.CountJoints("Blue Dream+Purple"));
            Assert.Equal(1, inv.CountSeeds("Purple"));
            Assert.Equal("tray_marble", inv.EquippedTrayId);
            Assert.Equal("hat_crown", inv.WornHat);
            Assert.Equal(1, run.Get<PlayerStats>().Get(StatKey.FishCaught));   // the stats file too
            // The first fish also unlocks the fish1 trophy, which is saved with the stats.
            Assert.True(run.Get<PlayerStats>().Has("fish1"));
        }

        [Fact]
        public void Strains_are_found_by_mixed_and_tagged_joint_ids()
        {
            // Six strains; a joint id mixing two strains resolves to a Mix entry unlocked at $260
            // earned.
            Assert.Equal(6, StrainDatabase.All.Length);
            var mix = StrainDatabase.Get("Blue Dream+Purple");
            Assert.Equal("Mix", mix.kind);
            Assert.Equal(260, mix.unlockAtEarned);
            // An id built by JointId with a roll style, grade and leftover fraction still resolves
            // to its base strain, and an unknown id falls back to Blue Dream.
            string tagged = JointId.WithLeft(JointId.Make("Purple", null, RollStyle.Classic, RollGrade.Tight), 0.5f);
            Assert.Equal("Purple", StrainDatabase.Get(tagged).strainId);
            Assert.Equal("Blue Dream", StrainDatabase.Get("Default OG").strainId);   // unknown ids fall back
            Assert.True(StrainDatabase.Get("Hattie's Heirloom").rare);
        }
    }
}
