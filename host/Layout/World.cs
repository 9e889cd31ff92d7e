// Stand-in for the scene's island objects (sky, house, bus stops, beach, pier, neighbours, landmarks), laid out in code.
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Avatar;
using WeedGame.Interaction;
using WeedGame.World;

namespace WeedGame.Host
{
    public static partial class SceneLayout
    {
        /// <summary>The island: sun, clock, sky and weather; the house west of the spawn with its garden; the bus
        /// stops; beach props and the pier to the south (the sea lies towards -z); three neighbours on Palm Lane.</summary>
        static partial void LayoutWorld()
        {
            // A directional light lights by rotation only, so the 80 m height only places it in
            // the scene; the 50° pitch sets the sun's angle.
            var sun = Add<Light>(Obj("Sun", new Vector3(0f, 80f, 0f)));
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            Add<DayNightCycle>(Obj("DayNightCycle", Vector3.zero));
            Add<SkyController>(Obj("SkyController", Vector3.zero));
            Add<NightSky>(Obj("NightSky", Vector3.zero));
            Add<AmbientAudio>(Obj("Ambience", Vector3.zero));
            Net<SleepClock>(Obj("SleepClock", Vector3.zero));
            Add<WeatherSystem>(Obj("Weather", Vector3.zero));

            // The house: 10 x 8, front door (manual) facing the spawn, back door (automatic) to the garden.
            var house = Obj("House", new Vector3(-20f, 0f, 0f)).transform;
            Color wall = new Color(0.93f, 0.87f, 0.74f), wood = new Color(0.55f, 0.36f, 0.22f);
            // The back wall is two pieces: A spans z -4 to 2 and B 3.4 to 4. That leaves a 1.4 m
            // opening from z 2 to 3.4 for the back door at z 2 with its 1.4 m leaf.
            Solid("WallBackA", house, new Vector3(-5f, 1.5f, -1f), new Vector3(0.2f, 3f, 6f), wall);
            Solid("WallBackB", house, new Vector3(-5f, 1.5f, 3.7f), new Vector3(0.2f, 3f, 0.6f), wall);
            Solid("WallSouth", house, new Vector3(0f, 1.5f, -4f), new Vector3(10f, 3f, 0.2f), wall);
            Solid("WallNorth", house, new Vector3(0f, 1.5f, 4f), new Vector3(10f, 3f, 0.2f), wall);
            // These span z -4 to -0.75 and 0.75 to 4, a 1.5 m doorway for the front door at z -0.7
            // with its 1.4 m leaf.
            Solid("WallFrontA", house, new Vector3(5f, 1.5f, -2.375f), new Vector3(0.2f, 3f, 3.25f), wall);
            Solid("WallFrontB", house, new Vector3(5f, 1.5f, 2.375f), new Vector3(0.2f, 3f, 3.25f), wall);
            // The roof is 10.6 x 8.6 over 10 x 8 walls, so it overhangs 0.3 m each side. Centred
            // at 3.1 and 0.2 thick, its underside rests on the 3 m walls.
            Solid("Roof", house, new Vector3(0f, 3.1f, 0f), new Vector3(10.6f, 0.2f, 8.6f), new Color(0.6f, 0.25f, 0.2f));
            var front = Obj("FrontDoor", new Vector3(5f, 0f, -0.7f), -90f, house);
            Solid("Leaf", front.transform, new Vector3(0.7f, 1.1f, 0f), new Vector3(1.4f, 2.2f, 0.08f), wood);
            // The front door is opened by hand; the back door leaves autoOpen at SwingDoor's
            // default.
            Add<SwingDoor>(front, ("autoOpen", false), ("prompt", "front door"));
            var back = Obj("BackDoor", new Vector3(-5f, 0f, 2f), -90f, house);
            Solid("Leaf", back.transform, new Vector3(0.7f, 1.1f, 0f), new Vector3(1.4f, 2.2f, 0.08f), wood);
            Add<SwingDoor>(back, ("openAngle", 100f), ("prompt", "back door"));
            // This is a copy, so changes to it stay off the shared material AvatarMaterials.Get
            // hands to every other caller with this colour.
            var glass = new Material(AvatarMaterials.Get(new Color(0.55f, 0.7f, 0.8f), 0.8f));
            // Four panes, two per long wall. At z ±4.12 each pane sits just outside the wall face
            // at ±4.1 (4 plus half the 0.2 m thickness), so the wall does not swallow it.
            foreach (float x in new[] { -2.5f, 2f })
                foreach (float z in new[] { -4.12f, 4.12f })
                    DecorCatalog.Prim(PrimitiveType.Cube, house, new Vector3(x, 1.7f, z), new Vector3(1.2f, 0.9f, 0.04f), Color.white)
                        .GetComponent<Renderer>().sharedMaterial = glass;
            // All four panes share this one glass instance, so NightGlow's material reaches every
            // window.
            Add<NightGlow>(house.gameObject, ("materials", new[] { new NightGlow.GlowMaterial { material = glass, glowColor = new Color(1.6f, 1.1f, 0.5f), flicker = 0.2f } }));
            var indoor = Obj("Indoors", new Vector3(0f, 1.5f, 0f), 0f, house);
            // The indoor volume matches the shell: 10 x 3 x 8, centred 1.5 m up, from floor to
            // roof underside.
            Box(indoor, new Vector3(10f, 3f, 8f), default, true);
            Add<IndoorZone>(indoor);
            var bed = Obj("Bed", new Vector3(-3.6f, 0f, -2.6f), 0f, house);
            // Each box is raised by half its height (0.275 for 0.55) so it rests on the ground.
            // The chest, telescope, lamp, stop and neighbour boxes follow the same rule.
            Box(bed, new Vector3(2f, 0.55f, 1.4f), new Vector3(0f, 0.275f, 0f));
            DecorCatalog.Prim(PrimitiveType.Cube, bed.transform, new Vector3(0f, 0.2f, 0f), new Vector3(2f, 0.4f, 1.4f), wood);
            DecorCatalog.Prim(PrimitiveType.Cube, bed.transform, new Vector3(0.1f, 0.47f, 0f), new Vector3(1.8f, 0.15f, 1.3f), new Color(0.85f, 0.88f, 0.95f));
            Net<Bed>(bed);
            // Each slot takes a different decorChoice, 0 to 3.
            Net<DecorSlot>(Obj("DecorPlant", new Vector3(3.6f, 0f, 3.2f), 0f, house), ("decorChoice", 0));
            Net<DecorSlot>(Obj("DecorLamp", new Vector3(-4.2f, 0f, 3.2f), 0f, house), ("decorChoice", 1));
            Net<DecorSlot>(Obj("DecorPoster", new Vector3(0f, 1.6f, -3.85f), 180f, house), ("decorChoice", 2));
            Net<DecorSlot>(Obj("DecorRug", new Vector3(-0.5f, 0f, 0f), 0f, house), ("decorChoice", 3));
            // The garden behind the back door: four planters, saved by name.
            for (int i = 0; i < 4; i++)
                Net<GrowPot>(Obj("GrowPot" + (i + 1), new Vector3(-29f, 0f, -3f + i * 1.6f)));

            // The yaw turns each stop's 2.5 m arrival point: Town lands at (5, 0, 7.5), Beach at
            // (-4, 0, -38.5) towards the sea, Palm Lane at (-31.5, 0, 28).
            WorldStop("Town", new Vector3(5f, 0f, 5f), 0f);
            WorldStop("Beach", new Vector3(-4f, 0f, -36f), 180f);
            WorldStop("Palm Lane", new Vector3(-34f, 0f, 28f), 90f);

            // The beach: chest, campfire, lamps, telescope on the lookout, the pier with four fishing spots.
            var chest = Obj("TreasureChest", new Vector3(-8f, 0f, -32f), 20f);
            Box(chest, new Vector3(1f, 0.6f, 0.7f), new Vector3(0f, 0.3f, 0f));
            DecorCatalog.Prim(PrimitiveType.Cube, chest.transform, new Vector3(0f, 0.25f, 0f), new Vector3(1f, 0.5f, 0.7f), wood);
            // The hinge is the top back edge: y 0.5 is the body's top and z 0.35 is half its 0.7
            // depth.
            var lid = Anchor(chest.transform, "LidPivot", new Vector3(0f, 0.5f, 0.35f));
            // The lid is shifted -0.35 back over the chest, so turning the pivot swings it about
            // the hinge.
            DecorCatalog.Prim(PrimitiveType.Cube, lid, new Vector3(0f, 0.06f, -0.35f), new Vector3(1.02f, 0.12f, 0.72f), wood);
            Net<TreasureChest>(chest, ("lidPivot", lid));
            var fire = Obj("Campfire", new Vector3(2f, 0f, -30f));
            // Three logs laid flat by the 90° pitch and turned 60° apart, crossing at the centre.
            for (int i = 0; i < 3; i++)
                DecorCatalog.Prim(PrimitiveType.Cylinder, fire.transform, new Vector3(0f, 0.1f, 0f), new Vector3(0.12f, 0.45f, 0.12f), wood)
                    .transform.localRotation = Quaternion.Euler(90f, i * 60f, 0f);
            Add<Campfire>(fire);
            WorldLamp(new Vector3(2f, 0f, -6f));
            WorldLamp(new Vector3(-12f, 0f, -3f));
            WorldLamp(new Vector3(-3f, 0f, -24f));
            // This matches the Lookout landmark's position below.
            var scope = Obj("Telescope", new Vector3(10f, 0f, -14f), 180f);
            Box(scope, new Vector3(0.6f, 1.5f, 0.6f), new Vector3(0f, 0.75f, 0f));
            DecorCatalog.Prim(PrimitiveType.Cylinder, scope.transform, new Vector3(0f, 0.6f, 0f), new Vector3(0.08f, 0.6f, 0.08f), Color.gray);
            DecorCatalog.Prim(PrimitiveType.Cylinder, scope.transform, new Vector3(0f, 1.3f, 0.1f), new Vector3(0.16f, 0.4f, 0.16f), new Color(0.7f, 0.6f, 0.3f))
                .transform.localRotation = Quaternion.Euler(70f, 0f, 0f);
            Add<Telescope>(scope);
            // The deck is 5 x 12 centred at (-14, -50), covering x -16.5 to -11.5 and z -56 to
            // -44. The four spots below stand on it.
            DecorCatalog.Prim(PrimitiveType.Cube, Obj("Pier", new Vector3(-14f, 0f, -50f)).transform, new Vector3(0f, 0.05f, 0f), new Vector3(5f, 0.1f, 12f), wood);
            foreach (var p in new[] { new Vector3(-15.5f, 0f, -51f), new Vector3(-12.5f, 0f, -51f), new Vector3(-15.5f, 0f, -55f), new Vector3(-12.5f, 0f, -55f) })
                Net<FishingSpot>(Obj("FishingSpot", p, 180f));

            // Palm Lane: three neighbours at their front fences, houses behind them (they face -z, the street).
            WorldNeighbour("Mrs. Hattie", "Palm Lane", "Biscuit", 5, new Vector3(-38f, 0f, 40f));
            WorldNeighbour("Mr. Reyes", "Palm Lane", "Mango", 1, new Vector3(-50f, 0f, 40f));
            WorldNeighbour("Miss Delia", "Coral Row", "Pepper", 7, new Vector3(-44f, 0f, 54f));

            // Each landmark repeats the position of what it names; moving the house, telescope or
            // pier means moving its mark too.
            WorldMark("Home", new Vector3(-20f, 0f, 0f), new Color(1f, 0.85f, 0.4f));
            WorldMark("Lookout", new Vector3(10f, 0f, -14f), new Color(0.7f, 0.9f, 1f));
            WorldMark("Pier", new Vector3(-14f, 0f, -52f), new Color(0.5f, 0.9f, 0.9f));
            WorldMark("Palm Lane", new Vector3(-44f, 0f, 44f), new Color(0.6f, 1f, 0.6f));
        }

        /// <summary>A shuttle shelter; you arrive 2.5 m in front of it.</summary>
        static void WorldStop(string name, Vector3 pos, float yaw)
        {
            var go = Obj("BusStop " + name, pos, yaw);
            Box(go, new Vector3(2.4f, 2.4f, 0.6f), new Vector3(0f, 1.2f, 0f));
            DecorCatalog.Prim(PrimitiveType.Cube, go.transform, new Vector3(0f, 1.2f, 0f), new Vector3(2.4f, 2.4f, 0.6f), new Color(0.3f, 0.55f, 0.8f));
            // The arrival anchor is a child of the stop, so it follows the stop's yaw.
            Net<BusStop>(go, ("stopName", name), ("arrival", Anchor(go.transform, "Arrival", new Vector3(0f, 0f, 2.5f))));
        }

        static void WorldLamp(Vector3 pos)
        {
            var go = Obj("StreetLamp", pos);
            Box(go, new Vector3(0.2f, 3.3f, 0.2f), new Vector3(0f, 1.65f, 0f));
            DecorCatalog.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0f, 1.6f, 0f), new Vector3(0.12f, 1.6f, 0.12f), new Color(0.2f, 0.2f, 0.22f));
            var bulb = DecorCatalog.Prim(PrimitiveType.Sphere, go.transform, new Vector3(0f, 3.3f, 0f), Vector3.one * 0.35f, Color.white).GetComponent<Renderer>();
            // The light is a child of the lamp at bulb height and reaches 12 m.
            var light = Add<Light>(Obj("LampLight", new Vector3(0f, 3.2f, 0f), 0f, go.transform));
            light.range = 12f;
            light.color = new Color(1f, 0.82f, 0.5f);
            Add<NightLamp>(go, ("lampLight", light), ("bulb", bulb));
        }

        /// <summary>A neighbour and what her gigs look for: the shopping by the mailbox ("Bags"), the cat's hiding
        /// spots ("Cat") and the loose pickets of her front fence ("Fence").</summary>
        static void WorldNeighbour(string who, string street, string cat, int preset, Vector3 pos)
        {
            // Yaw 180 turns local +z towards world -z, the street. The house at local z -6 stands
            // behind her (Mrs. Hattie's at z 46), and the bags and fence lie in front.
            var go = Obj("Neighbour " + who, pos, 180f);
            Box(go, new Vector3(0.8f, 1.8f, 0.8f), new Vector3(0f, 0.9f, 0f));
            Add<ShopNpc>(Obj("Body", Vector3.zero, 0f, go.transform), ("preset", preset));
            Solid("House", go.transform, new Vector3(0f, 1.5f, -6f), new Vector3(7f, 3f, 5f), new Color(0.95f, 0.8f, 0.7f));
            var bags = Anchor(go.transform, "Bags", new Vector3(2.5f, 0f, 3f));
            DecorCatalog.Prim(PrimitiveType.Cube, bags, new Vector3(0.8f, 0.6f, 0f), new Vector3(0.3f, 1.2f, 0.3f), new Color(0.3f, 0.3f, 0.6f));
            var spots = Anchor(go.transform, "Cat", Vector3.zero);
            foreach (var p in new[] { new Vector3(-4.5f, 0f, -4f), new Vector3(4.5f, 0f, -5f), new Vector3(-4f, 0f, -1f), new Vector3(4f, 0f, -1.5f) })
                Anchor(spots, "Spot", p);
            // A gate gap in the middle where she stands; the loose pickets (the Fence's only children) either side.
            var fence = Anchor(go.transform, "Fence", new Vector3(0f, 0f, 1.2f));
            // The two 5 m rails at x ±4 cover 1.5 to 6.5 either side, leaving a 3 m gate gap. They
            // hang off go, not fence.
            foreach (float x in new[] { -4f, 4f })
                DecorCatalog.Prim(PrimitiveType.Cube, go.transform, new Vector3(x, 0.6f, 1.2f), new Vector3(5f, 0.08f, 0.05f), Color.white);
            // The pickets at ±2.2 and ±3.4 fall on the rails.
            foreach (float x in new[] { -3.4f, -2.2f, 2.2f, 3.4f })
                Anchor(fence, "Picket", new Vector3(x, 0f, 0f));
            Net<NeighbourNpc>(go, ("displayName", who), ("street", street), ("catName", cat));
        }

        static void WorldMark(string label, Vector3 pos, Color color)
            => Add<MapLandmark>(Obj("Landmark " + label, pos), ("Label", label), ("Color", color));
    }
}
