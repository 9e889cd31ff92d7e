// Stand-in for the scene's casino boat and its games, laid out in code.
using UnityEngine;
using WeedGame.Casino;
using WeedGame.World;

namespace WeedGame.Host
{
    public static partial class SceneLayout
    {
        /// <summary>The Lucky Tide: moored broadside off the pier's end (its bow east, the shore side to the north),
        /// sailing in from the west and out to the east. Aboard (deck-local, the bow at +z): six slots and the main
        /// jackpot board to port, three VIP slots and the VIP board to starboard, two blackjack tables (the second VIP)
        /// and the roulette amidships, two poker tables (the second VIP) aft, the paddle wheel astern.</summary>
        static partial void LayoutCasino()
        {
            Net<CasinoDirector>(Obj("CasinoDirector", Vector3.zero));

            Vector3 moored = new Vector3(-14f, 0f, -75f);
            var boat = Obj("CasinoBoat", moored, 90f).transform;
            Color hull = new Color(0.92f, 0.92f, 0.88f), deck = new Color(0.5f, 0.33f, 0.2f);
            Solid("Hull", boat, new Vector3(0f, -0.75f, -1f), new Vector3(15.6f, 1.5f, 50f), hull);
            DecorCatalog.Prim(PrimitiveType.Cube, boat, new Vector3(0f, 0.01f, -1f), new Vector3(15f, 0.02f, 49f), deck);
            DecorCatalog.Prim(PrimitiveType.Cube, boat, new Vector3(0f, 4.2f, -1f), new Vector3(15.6f, 0.2f, 50f), new Color(0.7f, 0.15f, 0.15f));   // the awning
            var wheel = Anchor(boat, "Wheel", new Vector3(0f, 1f, -28.2f));
            DecorCatalog.Prim(PrimitiveType.Cylinder, wheel, Vector3.zero, new Vector3(4.4f, 1.5f, 4.4f), new Color(0.6f, 0.1f, 0.1f))
                .transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            for (int i = 0; i < 2; i++)
                DecorCatalog.Prim(PrimitiveType.Cube, wheel, Vector3.zero, new Vector3(3.1f, 4.5f, 0.2f), Color.white)
                    .transform.localRotation = Quaternion.Euler(i * 90f, 0f, 0f);
            // Shown only while docked: the map mark aboard and the gangway down to the pier's end.
            var mark = Obj("Landmark Lucky Tide", Vector3.zero, 0f, boat);
            Add<MapLandmark>(mark, ("Label", "Lucky Tide Casino"), ("Color", new Color(1f, 0.8f, 0.3f)));
            DecorCatalog.Prim(PrimitiveType.Cube, mark.transform, new Vector3(-13.4f, 0.05f, 0f), new Vector3(11.2f, 0.1f, 2f), deck);
            Add<CasinoBoat>(boat.gameObject, ("mooredPos", moored), ("mooredYaw", 90f), ("arriveFrom", new Vector3(-400f, 0f, -300f)),
                ("departTo", new Vector3(350f, 0f, -300f)), ("landing", new Vector3(-14f, 0f, -42f)), ("landingYaw", 0f),
                ("wheel", wheel), ("landmark", mark));

            Add<JackpotSign>(Obj("JackpotSign", new Vector3(-7.6f, 2.6f, 12f), 90f, boat));
            Add<JackpotSign>(Obj("JackpotSign VIP", new Vector3(7.6f, 2.6f, 11f), -90f, boat), ("vip", true));
            for (int i = 0; i < 6; i++)
                CasinoTable<SlotMachine>("Slot " + (i + 1), boat, new Vector3(-6.6f, 0f, 6f + i * 2.5f), 90f, new Vector3(0.8f, 1.75f, 0.62f), Vector3.zero);
            for (int i = 0; i < 3; i++)
                CasinoTable<SlotMachine>("Slot VIP " + (i + 1), boat, new Vector3(6.6f, 0f, 8f + i * 3f), -90f, new Vector3(0.8f, 1.75f, 0.62f), Vector3.zero, true);
            CasinoTable<BlackjackTable>("Blackjack", boat, new Vector3(-3.6f, 0f, -2f), 0f, new Vector3(2.7f, 0.85f, 1.45f), new Vector3(0f, 0f, 0.6f));
            CasinoTable<BlackjackTable>("Blackjack VIP", boat, new Vector3(3.6f, 0f, -2f), 0f, new Vector3(2.7f, 0.85f, 1.45f), new Vector3(0f, 0f, 0.6f), true);
            CasinoTable<RouletteTable>("Roulette", boat, new Vector3(0f, 0f, -8f), 0f, new Vector3(2.56f, 0.85f, 1.06f), Vector3.zero);
            CasinoTable<PokerTable>("Poker", boat, new Vector3(-3.6f, 0f, -16f), 0f, new Vector3(3.2f, 0.83f, 1.8f), Vector3.zero);
            CasinoTable<PokerTable>("Poker VIP", boat, new Vector3(3.6f, 0f, -16f), 0f, new Vector3(3.2f, 0.83f, 1.8f), Vector3.zero, true);
        }

        /// <summary>A networked casino game on the deck, with the solid box that [E] looks at (its base on the deck).</summary>
        static T CasinoTable<T>(string name, Transform boat, Vector3 pos, float yaw, Vector3 size, Vector3 center, bool vip = false) where T : CasinoGame
        {
            var go = Obj(name, pos, yaw, boat);
            Box(go, size, center + Vector3.up * (size.y * 0.5f));
            return Net<T>(go, ("vip", vip));
        }
    }
}
