/*
 * Checks the meshes and rigs the game builds in code, each reached through the code that uses it
 * on a hosted run: the rolling tray's rig with hands and the finished joint, a shop keeper's
 * avatar and its wave, the joint icon rendered to a texture for the inventory, and grow pots
 * showing saved growth. Child finds parts by name, inactive ones included, and the facts assert
 * which parts exist, which are shown and where they sit.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Interaction.Tray;
using WeedGame.Player;
using WeedGame.UI;
using WeedGame.World;
using Xunit;
using Object = UnityEngine.Object;

namespace WeedGame.Tests
{
    /// <summary>The code-built models, each through its caller in src, in host's scene.</summary>
    public class ModelTests
    {
        /// <summary>
        /// Searches the transform itself and every descendant, inactive ones included, and returns
        /// null when no name matches.
        /// </summary>
        static Transform Child(Transform t, string name) => t.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == name);

        [Fact]
        public void A_roll_at_the_tray_builds_its_rig_with_hands_and_the_joint()
        {
            using var run = GameRun.Start().Host();
            var inv = run.Get<PlayerInventory>();
            // Five grams of the strain give the session weed to grind.
            inv.ServerAddWeed("Blue Dream", 5f);
            var tray = Object.FindObjectsByType<RollingTray>(FindObjectsSortMode.None).First(t => t.name == "RollingTray");
            run.StandAt(tray.transform.position + new Vector3(0f, 0.05f, -1.2f), tray.transform.position);
            // Starts the session directly, without the interact key, in the classic style.
            tray.BeginSession(PlayerInteractor.Local, inv, "Blue Dream", null, RollStyle.Classic);
            run.Seconds(1.5f);   // the grind step: the right hand comes onto the grinder lid

            var v = tray.Visuals;
            // The rig is built on the tray, within 10 cm of it.
            Assert.True(Vector3.Distance(v.transform.position, tray.transform.position) < 0.1f);
            var hands = v.GetComponentsInChildren<HandModel>(true);
            // Names are sorted, so child order does not matter.
            Assert.Equal(new[] { "HandL", "HandR" }, hands.Select(h => h.name).OrderBy(n => n));
            foreach (var hand in hands)
            {
                Assert.False(Child(hand.transform, "Sleeve").gameObject.activeSelf);   // built with the arm, hidden on the little rig
                Assert.False(Child(hand.transform, "Forearm").gameObject.activeSelf);
                Assert.NotNull(Child(hand.transform, "Wrist").GetComponent<MeshFilter>().sharedMesh);
            }
            var handR = hands.First(h => h.name == "HandR");
            Assert.True(handR.gameObject.activeInHierarchy);
            Assert.True(Vector3.Distance(handR.Fingertip(1), Child(v.transform, "Grinder").position) < 0.3f);
            foreach (var part in new[] { "Grinder", "Lid", "Paper", "Rope", "Crutch", "EndNear", "Twist", "Guides" })
                Assert.NotNull(Child(v.transform, part));
            Assert.True(Child(v.transform, "Paper").GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            v.ViewPose(out Vector3 eye, out _, out float fov);
            Assert.True(eye.y > v.transform.position.y && fov > 0f);
            tray.CancelSession();
            run.Frames(1);
            // Unity's overloaded == reports a destroyed object as null, so this shows
            // CancelSession destroyed the rig.
            Assert.True(v == null);

            // The finished joint: as RollingTray.Complete does, on a watcher's rig.
            var watch = RollingVisuals.Create(tray.transform.position + Vector3.up * 0.06f, 0f,
                new RollStart { strainA = "Blue Dream", strainB = "", grinder = inv.EquippedGrinderId, tray = "tray_none", paper = Color.white, skin = Color.white, sleeve = Color.blue }, false);
            watch.Finish("Blue Dream");
            var joint = watch.GetComponentInChildren<JointModel>();
            Assert.NotNull(joint);
            Assert.Equal(joint.transform.position, watch.FinishPoint);
            foreach (var part in new[] { "Paper", "Twist", "CrutchEnd" }) Assert.NotNull(joint.transform.Find(part));
            // The guide part of the live rig is absent from the finished one.
            Assert.Null(Child(watch.transform, "Guides"));
            run.Seconds(2f);
            Assert.True(watch == null);   // the construction removes itself after the outro
        }

        [Fact]
        public void A_shop_keeper_builds_an_avatar_turns_and_waves()
        {
            using var run = GameRun.Start().Host();
            // Picks the keeper whose parent is named SurfAndThreads; EmoteId starts at 0.
            var keeper = Object.FindObjectsByType<ShopNpc>(FindObjectsSortMode.None).First(n => n.transform.parent.name == "SurfAndThreads");
            var rig = keeper.GetComponentInChildren<AvatarRig>();
            Assert.NotNull(rig);
            Assert.Equal(2, rig.GetComponentsInChildren<HandModel>().Length);
            foreach (var part in new[] { "Torso", "Head", "Skull", "ShoulderR", "Shoe" }) Assert.NotNull(Child(rig.transform, part));
            Assert.Equal(0, rig.EmoteId);

            Vector3 k = keeper.transform.position;
            // Stands 2.5 m along x and 2.1 m back along z from the keeper, looking at a point 1.5
            // m above it.
            run.StandAt(k + new Vector3(2.5f, 0.05f, -2.1f), k + Vector3.up * 1.5f);
            Assert.True(run.Until(() => rig.EmoteId == 1, 5f));   // a wave
            run.Seconds(0.5f);
            Assert.InRange(Child(rig.transform, "ShoulderR").localEulerAngles.z, 60f, 180f);   // the arm is up
            // The yaw from keeper to player is atan2(2.5, -2.1), about 130°, so the keeper must
            // face within 25° of that.
            Assert.InRange(Mathf.DeltaAngle(keeper.transform.eulerAngles.y, 130f), -25f, 25f);   // turned to the player
            // The wave ends and EmoteId returns to 0 within 3 s.
            Assert.True(run.Until(() => rig.EmoteId == 0, 3f));
        }

        [Fact]
        public void The_inventory_shows_a_joint_icon_rendered_from_the_model()
        {
            using var run = GameRun.Start().Host();
            var inv = run.Get<PlayerInventory>();
            inv.ServerAddJoint("Blue Dream");
            run.Press(Key.I);
            Assert.True(InventoryUI.IsOpen);
            // Finds the icon among all RawImages by its texture name, which starts with the item
            // key and strain.
            var icon = Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None)
                .Select(r => r.texture).FirstOrDefault(t => t != null && t.name.StartsWith("Icon_joint:Blue Dream"));
            var rt = Assert.IsType<RenderTexture>(icon);
            Assert.Equal(192, rt.width);
            Assert.Equal(192, rt.height);
            Assert.True(rt.IsCreated());
            // Asking ItemIcons again for the same strain and paper colour returns the same texture
            // object.
            Assert.Same(rt, ItemIcons.Joint("Blue Dream", inv.EquippedPapers.color));   // cached

            // The icon camera was framed on the joint's real mesh bounds, and the model is gone again.
            var cam = (Camera)typeof(ItemIcons).GetField("cam", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            float d = Vector3.Distance(cam.transform.position, cam.transform.parent.position);
            Assert.InRange(d, 0.05f, 1f);
            // After rendering, no joint model is left under the icon rig and its root is
            // deactivated.
            Assert.Empty(cam.transform.parent.GetComponentsInChildren<JointModel>(true));
            Assert.False(cam.transform.parent.gameObject.activeSelf);
        }

        [Fact]
        public void A_grow_pot_shows_its_plant_at_the_saved_growth()
        {
            GrowSave.Reset();   // the cache is per process; this run has a fresh save folder
            using var run = GameRun.Start();
            // Saved before Host, so the pots read these values when the scene loads.
            GrowSave.Set("GrowPot1", "Purple", 0.5f, 0f);
            GrowSave.Set("GrowPot2", "Purple", 0.9f, 0f);
            run.Host();
            Transform Plant(string pot) => Object.FindObjectsByType<GrowPot>(FindObjectsSortMode.None).First(p => p.name == pot).GetComponentInChildren<PlantVisual>().transform;
            int Leaves(Transform p) => p.GetComponentsInChildren<Transform>().Count(t => t.name == "Leaf");

            var half = Plant("GrowPot1");
            Assert.True(half.Find("Mound").gameObject.activeSelf);
            Assert.False(half.Find("Sprout").gameObject.activeSelf);
            var stem = half.Find("Stem");
            Assert.True(stem.gameObject.activeSelf);
            Assert.Equal(0.25f, stem.localScale.y, 3);   // 0.5 m tall
            Assert.Equal(8, Leaves(half));                // four whorls
            Assert.False(half.Find("Cola").gameObject.activeSelf);

            var ripe = Plant("GrowPot2");
            Assert.True(ripe.Find("Stem").localScale.y > stem.localScale.y);
            // At 0.9 the plant has twice as many leaves and shows the cola.
            Assert.Equal(16, Leaves(ripe));
            Assert.True(ripe.Find("Cola").gameObject.activeSelf);
            Assert.NotEqual(half.GetComponentsInChildren<Renderer>().First(r => r.name == "Leaf").sharedMaterial.color,
                new Color(0.16f, 0.5f, 0.15f));   // tinted by the strain
            // Reset again so these values do not carry into later tests in the same process.
            GrowSave.Reset();
        }
    }
}
