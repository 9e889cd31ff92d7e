// Stand-in for the scene's shops, dealer and rolling trays, laid out in code.
using Mirror;
using UnityEngine;
using WeedGame.Dealer;
using WeedGame.Effects;
using WeedGame.Interaction;
using WeedGame.Interaction.Tray;
using WeedGame.Player;
using WeedGame.World;

namespace WeedGame.Host
{
    public static partial class SceneLayout
    {
        /// <summary>Where the dealer can be met; DealerNpc's PlaceLabel knows these names. y = 1: his root is at his middle.</summary>
        static readonly (string name, Vector3 pos)[] MeetPoints =
        {
            ("DealerMeetPoint_A", new Vector3(-18f, 1f, 12f)), ("DealerMeetPoint_B", new Vector3(24f, 1f, -16f)),
            ("DealerMeetPoint_C", new Vector3(-14f, 1f, -24f)), ("DealerMeetPoint_D", new Vector3(26f, 1f, 26f)),
            ("DealerMeetPoint_E", new Vector3(-26f, 1f, 24f)), ("DealerMeetPoint_F", new Vector3(12f, 1f, -28f)),
        };

        /// <summary>The two shops with their counters and keepers, the dealer, the scene's rolling tray and
        /// the prefab of the tray a player sets down with [R].</summary>
        static partial void LayoutShops()
        {
            Shop<ThreadsCounter>("SurfAndThreads", new Vector3(14f, 0f, 14f), 5, "outfit_hawaiian");
            Shop<GearCounter>("SmokeShack", new Vector3(24f, 0f, 14f), 2, "outfit_default");

            var points = new GameObject[MeetPoints.Length];
            for (int i = 0; i < points.Length; i++) points[i] = Obj(MeetPoints[i].name, MeetPoints[i].pos);
            var dealer = Obj("Dealer", MeetPoints[0].pos);
            Add<NetworkIdentity>(dealer);
            Add<NetworkTransformReliable>(dealer);
            Box(dealer, new Vector3(0.6f, 1.8f, 0.6f), new Vector3(0f, -0.1f, 0f));
            Add<DealerNpc>(dealer, ("meetPoints", points));

            Tray(Obj("RollingTray", new Vector3(6f, 0f, 12f)));
            var own = EngineHost.NewPrefab("OwnRollingTray");
            Tray(own);
            Set(PlayerPrefab.GetComponent<PlayerSmoking>(), ("trayPrefab", own));
        }

        /// <summary>A shop: its ShopInfo, a counter (collider + the counter's IInteractable) and a keeper behind it.</summary>
        static void Shop<TCounter>(string name, Vector3 pos, int preset, string outfit) where TCounter : Component
        {
            var shop = Obj(name, pos);
            Add<ShopInfo>(shop, ("origin", pos), ("width", 8f), ("depth", 6f), ("height", 3.5f));
            var counter = Obj("Counter", Vector3.zero, 0f, shop.transform);
            Box(counter, new Vector3(2f, 1.1f, 0.6f), new Vector3(0f, 0.55f, 0f));
            Add<TCounter>(counter);
            Add<ShopNpc>(Obj("Keeper", new Vector3(0f, 0f, 1.1f), 180f, shop.transform), ("preset", preset), ("outfit", outfit));
        }

        /// <summary>A carryable rolling tray on the ground: the floor the rig sits on is about 1 x 0.64 m.</summary>
        static void Tray(GameObject go)
        {
            Add<NetworkIdentity>(go);
            Box(go, new Vector3(1f, 0.06f, 0.66f), new Vector3(0f, 0.03f, 0f));
            Add<Carryable>(go);
            Add<RollingTray>(go);
        }
    }
}
