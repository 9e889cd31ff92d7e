/*
 * Runs a two-stage job. First a truck moves along a polyline route and halts at each stop for a
 * time window while the worker wheels marked bins to its rear and tips them in. Then, at a sorting
 * table, waste items ride a belt and are dragged into four coloured bins. Play advances whichever
 * phase is current (Route, ToTable, Sort, Finished), redraws through UpdateVisuals and refreshes
 * the HUD, and scores once at the end. Write and Read copy phase, truck distance, bin states and
 * item states, so a non-playing instance can redraw the same scene through Watch.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using WeedGame.Economy;

namespace WeedGame.Interaction.Jobs
{
    /// <summary>
    /// Bin round: the player walks behind the lorry, wheels each marked wheelie
    /// out to the back of the truck, and tips it in before the lorry pulls away.
    /// Then back at the depot the player sorts the recycling: paper, plastic,
    /// glass or trash off a belt, dragged into the right open bin.
    /// </summary>
    public class SanitationGame : JobGame, IDevFinish
    {
        /// <summary>
        /// Truck speed along the route, in metres per second of route distance (used with
        /// MoveTowards). TruckRear is how far behind its route point the truck's rear sits; each
        /// halt is pushed forward by it so the rear, not the cab, ends up at the stop.
        /// </summary>
        const float TruckSpeed = 3.2f;
        const float TruckRear = 3.4f;
        /// <summary>
        /// Both reaches are compared as squares against squared distances: GrabReach in NearestBin,
        /// TipReach in Prompt and in the tip check.
        /// </summary>
        const float GrabReach = 1.8f;
        const float TipReach = 2.8f;

        /// <summary>
        /// Belt-plane z of the four sort bins; a released item drops in when it lies within 0.13 of
        /// this and of a bin's x.
        /// </summary>
        const float BinZ = -0.22f;

        /// <summary>
        /// BeltY is the belt's thickness, the height of the plane the cursor is raycast onto, and
        /// the height added when the worker is teleported to the stand. Items run along x from
        /// -BeltHalf to +BeltHalf at z = BeltZ.
        /// </summary>
        const float BeltY = 0.05f;
        const float BeltHalf = 0.62f;
        const float BeltZ = 0.08f;

        /// <summary>
        /// Indexed by the Waste byte value, and sort bin k is built at BinX(k) with WasteColors[k],
        /// so an item is sorted correctly exactly when the bin index equals (byte)kind.
        /// </summary>
        static readonly string[] WasteNames = { "Paper", "Plastic", "Glass", "Trash" };
        static readonly Color[] WasteColors =
        {
            new Color(0.25f, 0.45f, 0.85f), new Color(0.95f, 0.8f, 0.2f),
            new Color(0.25f, 0.65f, 0.35f), new Color(0.35f, 0.35f, 0.38f),
        };

        /// <summary>
        /// Order must stay matched to WasteNames, WasteColors and the bin layout, because the byte
        /// value doubles as the bin index.
        /// </summary>
        public enum Waste : byte { Paper, Plastic, Glass, Trash }
        /// <summary>
        /// A bin goes Waiting to Carried to Tipping to Emptied. DropCarried can send it from
        /// Carried back to Waiting, and it becomes Missed when the truck leaves its stop with it
        /// still Waiting or Carried.
        /// </summary>
        enum BinState : byte { Waiting, Carried, Tipping, Emptied, Missed }

        /// <summary>
        /// One wheelie bin. stop is the index of the stop it belongs to, home its world spawn
        /// point, and anim the tipping progress from 0 to 1.
        /// </summary>
        class Bin
        {
            public int stop;
            public Vector3 home;
            public BinState state;
            public float anim;
            public Transform t, lid, ring, beacon;
        }

        /// <summary>
        /// One belt item. spawnAt is seconds after sorting starts; pos is a point in the belt plane
        /// of the sort anchor, with pos.y holding the local z coordinate.
        /// </summary>
        class Item
        {
            public Waste kind;
            public float spawnAt;
            public float x;
            public bool grabbed, done;
            public Vector2 pos;
            public Transform t;
        }

        enum Phase : byte { Route, ToTable, Sort, Finished }

        /// <summary>
        /// routeLen[i] is the distance along the route from route[0] to route[i]; stopDist holds
        /// the route distance of each halt, in stop order.
        /// </summary>
        readonly List<Vector3> route = new List<Vector3>();
        readonly List<float> routeLen = new List<float>();
        readonly List<float> stopDist = new List<float>();
        readonly List<Bin> bins = new List<Bin>();

        /// <summary>
        /// stopIndex is -1 until the first halt and then keeps the last stop reached; carried
        /// indexes into bins, or -1 when empty-handed; nextStop is the stop the truck is heading
        /// to; paceSum adds one pace score per stop.
        /// </summary>
        Phase phase;
        float truckDist;
        int stopIndex = -1;
        int carried = -1;
        float stopLeft;
        float window;
        int nextStop;
        bool stopped;
        float paceSum;
        int emptied;
        int missed;

        readonly List<Item> items = new List<Item>();
        Transform sortA;
        Transform sortStand;
        int sortCorrect;
        int sortWrong;
        int sortTotal;
        Item held;
        /// <summary>
        /// cursor is the local pointer in belt-plane coordinates; netCursor is the value received
        /// through Read and is what watchers draw with.
        /// </summary>
        Vector2 cursor;
        Vector2 netCursor;

        Transform truck;
        Transform beltRoot;
        Transform truckMark;
        AudioSource engine;
        float beltSpeed;
        float sortStartedAt;

        /// <summary>
        /// Metres: the stop timer only runs while the worker is this close to the truck's rear, and
        /// the HUD tells a farther worker that the truck is waiting.
        /// </summary>
        const float WaitForYou = 16f;

        protected override void Build()
        {
            // Difficulty scales with Rank. At Rank 0 the window is 22 s, with 10 items at 0.12
            // m/s; at Rank 2 it is 16 s, with 14 items at 0.17 m/s. The belt is 1.24 m long, so at
            // Rank 0 an unsorted item falls off about 10.3 s after it appears.
            window = 22f - Rank * 3f;
            sortTotal = 10 + Rank * 2;
            beltSpeed = 0.12f + Rank * 0.025f;

            // Waypoints are the Route anchor's children in order. With fewer than two, a straight
            // 10 m route from this object along its forward axis is used instead, so later code
            // can rely on at least one segment.
            foreach (Transform w in Site.Anchor("Route")) route.Add(w.position);
            if (route.Count < 2) { route.Clear(); route.Add(transform.position); route.Add(transform.position + transform.forward * 10f); }
            // Cumulative lengths: waypoints (0,0,0), (10,0,0), (10,0,5) give routeLen 0, 10, 15.
            float len = 0f;
            routeLen.Add(0f);
            for (int i = 1; i < route.Count; i++)
            {
                len += Vector3.Distance(route[i - 1], route[i]);
                routeLen.Add(len);
            }

            // Stops and bins: each stop's children are its bins.
            Transform stops = Site.Anchor("Stops");
            int s = 0;
            float far = 0f;
            foreach (Transform w in stops)
            {
                // Halt is the stop's projected route distance plus TruckRear, clamped between 1 m
                // past the previous halt and 1 m before the route end. A stop projected at 12 m
                // halts the truck at 15.4 m, which brings its rear back to 12 m.
                float halt = Mathf.Clamp(Project(w.position) + TruckRear, far + 1f, len - 1f);
                far = halt;
                stopDist.Add(halt);
                int n = 0;
                // At Rank 0 stops alternate between one and two bins (1, 2, 1, 2...); at higher
                // ranks each stop takes its first two children. Any further children are ignored.
                int take = Rank == 0 ? 1 + (s % 2) : 2;
                foreach (Transform bn in w)
                {
                    if (n++ >= take) break;
                    bins.Add(new Bin { stop = s, home = bn.position });
                }
                s++;
            }

            sortA = Site.Anchor("Sort");
            sortStand = Site.Anchor("SortStand");

            BuildTruck();
            BuildBins();
            BuildBelt();
            // The engine loop is only created for the interactive instance; UpdateVisuals and
            // Cleanup check it for null.
            if (Interactive) engine = JobKit.Loop(truck, "truck_loop", 0.5f, true, 45f);
            tutorialText = "Follow the truck. When it stops, [E] to grab a marked bin, wheel it to the back of the truck and [E] to tip it in - before the truck drives off. Back at the depot, sort the recycling: drag each thing into its bin before the belt drops it.";
        }

        /// <summary>
        /// Returns the route distance of the point on the polyline closest to p. For each segment
        /// the projection factor is clamped to 0..1, and the Max guard avoids dividing by zero on
        /// duplicate waypoints. Example: with p = (4,0,3) on the route above, segment one gives f =
        /// 0.4 and a squared gap of 9; segment two gives a larger gap, so the result is 4.
        /// </summary>
        float Project(Vector3 p)
        {
            float best = float.MaxValue;
            float offset = 0f;
            for (int i = 1; i < route.Count; i++)
            {
                Vector3 a = route[i - 1];
                Vector3 d = route[i] - a;
                float f = Mathf.Clamp01(Vector3.Dot(p - a, d) / Mathf.Max(0.0001f, d.sqrMagnitude));
                float m = (a + d * f - p).sqrMagnitude;
                if (m < best)
                {
                    best = m;
                    offset = routeLen[i - 1] + d.magnitude * f;
                }
            }
            return offset;
        }

        /// <summary>
        /// Gives the position at route distance d, clamped to the route, together with a flat
        /// forward direction. The direction is taken between points 2.5 m ahead and 2.5 m behind,
        /// so the truck turns smoothly around corners. It falls back to world forward when those
        /// points coincide horizontally.
        /// </summary>
        void Sample(float d, out Vector3 pos, out Vector3 fwd)
        {
            d = Mathf.Clamp(d, 0f, routeLen[routeLen.Count - 1]);
            for (int i = 1; i < route.Count; i++)
            {
                // The last-segment clause catches a d that float rounding leaves slightly above
                // the final cumulative length.
                if (d <= routeLen[i] || i == route.Count - 1)
                {
                    float seg = routeLen[i] - routeLen[i - 1];
                    float t = seg > 0f ? (d - routeLen[i - 1]) / seg : 0f;
                    pos = Vector3.Lerp(route[i - 1], route[i], t);
                    Vector3 dir = SamplePos(d + 2.5f) - SamplePos(d - 2.5f);
                    dir.y = 0f;
                    fwd = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
                    return;
                }
            }
            // Reached only when route has fewer than two points.
            pos = route[route.Count - 1];
            fwd = Vector3.forward;
        }

        /// <summary>
        /// Same lookup as Sample without the direction, so Sample can call it for its look-ahead
        /// points without recursing.
        /// </summary>
        Vector3 SamplePos(float d)
        {
            d = Mathf.Clamp(d, 0f, routeLen[routeLen.Count - 1]);
            for (int i = 1; i < route.Count; i++)
                if (d <= routeLen[i] || i == route.Count - 1)
                {
                    float seg = routeLen[i] - routeLen[i - 1];
                    return Vector3.Lerp(route[i - 1], route[i], seg > 0f ? (d - routeLen[i - 1]) / seg : 0f);
                }
            return route[route.Count - 1];
        }

        /// <summary>
        /// World target for tipping: TruckRear behind the truck's current route point, raised 0.9
        /// m. It follows truckDist, not the eased truck transform.
        /// </summary>
        Vector3 TruckRearWorld
        {
            get
            {
                Sample(truckDist, out Vector3 pos, out Vector3 fwd);
                return pos - fwd * TruckRear + Vector3.up * 0.9f;
            }
        }

        /// <summary>
        /// The truck model faces local +z with its hopper at about z -3.5. It is placed at route
        /// distance 0; converting LookRotation by the inverse parent rotation turns the world
        /// heading into a local rotation.
        /// </summary>
        void BuildTruck()
        {
            truck = JobKit.Node(transform, "BinTruck", Vector3.zero);
            Material green = JobKit.Mat(new Color(0.2f, 0.45f, 0.28f), 0.45f);
            Material white = JobKit.Mat(new Color(0.92f, 0.92f, 0.9f), 0.4f);
            Material dark = JobKit.Mat(new Color(0.07f, 0.07f, 0.08f), 0.3f);
            Material glass = JobKit.Mat(new Color(0.2f, 0.28f, 0.35f), 0.9f);
            JobKit.Box(truck, "Cab", white, new Vector3(0f, 1.45f, 2.6f), new Vector3(2.3f, 2.0f, 1.8f));
            JobKit.Box(truck, "Windscreen", glass, new Vector3(0f, 1.9f, 3.51f), new Vector3(2.0f, 0.8f, 0.03f));
            JobKit.Box(truck, "Body", green, new Vector3(0f, 1.75f, -0.9f), new Vector3(2.4f, 2.6f, 5.0f));
            JobKit.Box(truck, "Hopper", dark, new Vector3(0f, 1.25f, -3.45f), new Vector3(2.2f, 1.2f, 0.3f));
            JobKit.Box(truck, "Lip", JobKit.Metal(new Color(0.6f, 0.6f, 0.62f), 0.7f), new Vector3(0f, 0.72f, -3.55f), new Vector3(2.2f, 0.12f, 0.35f));
            JobKit.Box(truck, "Chassis", dark, new Vector3(0f, 0.55f, 0.3f), new Vector3(2.1f, 0.3f, 7.0f));
            foreach (int side in new[] { -1, 1 })
                foreach (float zz in new[] { 2.4f, -1.2f, -2.4f })
                    JobKit.Cyl(truck, "Wheel", dark, new Vector3(side * 1.08f, 0.5f, zz), 0.5f, 0.35f, new Vector3(0f, 0f, 90f));
            JobKit.Box(truck, "Beacon", JobKit.Glow(new Color(1f, 0.6f, 0.1f), 1.2f), new Vector3(0.6f, 2.5f, 2.2f), new Vector3(0.2f, 0.12f, 0.2f));
            if (Interactive)
            {
                // Green tip marker over the hopper; UpdateVisuals shows it only while a bin is
                // being carried.
                truckMark = JobKit.Cyl(truck, "TipHere", JobKit.Glow(new Color(0.4f, 1f, 0.5f), 1.4f), new Vector3(0f, 5f, -3.6f), 0.06f, 6f);
                JobKit.NoShadows(truckMark);
                truckMark.gameObject.SetActive(false);
            }
            Sample(0f, out Vector3 p0, out Vector3 f0);
            truck.localPosition = transform.InverseTransformPoint(p0);
            truck.localRotation = Quaternion.Inverse(transform.rotation) * Quaternion.LookRotation(f0);
        }

        /// <summary>
        /// Each bin's lid hangs from a hinge at the back top edge, so a negative x rotation of the
        /// hinge opens it. The ring and beacon are parented to this object, not the bin, so they
        /// stay at the bin's home spot while it is wheeled away.
        /// </summary>
        void BuildBins()
        {
            Material body = JobKit.Mat(new Color(0.18f, 0.42f, 0.25f), 0.4f);
            Material lid = JobKit.Mat(new Color(0.12f, 0.3f, 0.18f), 0.4f);
            Material dark = JobKit.Mat(new Color(0.07f, 0.07f, 0.08f), 0.3f);
            Material hi = JobKit.Glow(new Color(1f, 0.8f, 0.2f), 0.9f);
            foreach (Bin bn in bins)
            {
                bn.t = JobKit.Node(transform, "WheelieBin", transform.InverseTransformPoint(bn.home));
                JobKit.Box(bn.t, "Body", body, new Vector3(0f, 0.5f, 0f), new Vector3(0.58f, 0.95f, 0.68f));
                bn.lid = JobKit.Node(bn.t, "LidHinge", new Vector3(0f, 0.99f, 0.34f));
                JobKit.Box(bn.lid, "Lid", lid, new Vector3(0f, 0.02f, -0.36f), new Vector3(0.62f, 0.04f, 0.74f));
                foreach (int side in new[] { -1, 1 })
                    JobKit.Cyl(bn.t, "Wheel", dark, new Vector3(side * 0.26f, 0.1f, 0.3f), 0.1f, 0.05f, new Vector3(0f, 0f, 90f));
                if (Interactive)
                {
                    bn.ring = JobKit.MeshAt(transform, "BinMark", JobKit.Annulus(0.55f, 0.06f), hi, transform.InverseTransformPoint(bn.home + Vector3.up * 0.04f));
                    JobKit.NoShadows(bn.ring);
                    bn.beacon = JobKit.Cyl(transform, "BinBeacon", JobKit.Glow(new Color(1f, 0.8f, 0.2f), 1.4f), transform.InverseTransformPoint(bn.home + Vector3.up * 4f), 0.05f, 6f);
                    JobKit.NoShadows(bn.beacon);
                }
            }
        }

        /// <summary>
        /// Builds the belt under the Sort anchor with four open bins at x -0.45, -0.15, 0.15 and
        /// 0.45. It then creates every item up front, hidden, spaced 2.3 - 0.25·Rank seconds apart
        /// (2.3 s at Rank 0). The whole belt stays hidden until sorting starts.
        /// </summary>
        void BuildBelt()
        {
            beltRoot = JobKit.Node(sortA, "Belt", Vector3.zero);
            JobKit.Box(beltRoot, "BeltSurface", JobKit.Mat(new Color(0.12f, 0.12f, 0.13f), 0.3f), new Vector3(0f, 0.025f, BeltZ), new Vector3(BeltHalf * 2f, BeltY, 0.22f));
            for (int k = 0; k < 4; k++)
            {
                Vector3 pos = new Vector3(BinX(k), 0f, BinZ);
                Material m = JobKit.Mat(WasteColors[k], 0.4f);
                JobKit.Box(beltRoot, "SortBin", m, pos + new Vector3(0f, -0.08f, 0f), new Vector3(0.22f, 0.02f, 0.2f));
                foreach (int side in new[] { -1, 1 })
                    JobKit.Box(beltRoot, "SortBinWall", m, pos + new Vector3(side * 0.11f, -0.02f, 0f), new Vector3(0.012f, 0.12f, 0.2f));
                foreach (int side in new[] { -1, 1 })
                    JobKit.Box(beltRoot, "SortBinWall", m, pos + new Vector3(0f, -0.02f, side * 0.1f), new Vector3(0.22f, 0.12f, 0.012f));
                JobKit.Text(beltRoot, WasteNames[k], pos + new Vector3(0f, 0.045f, -0.105f), new Vector3(30f, 0f, 0f), 0.028f, Color.white);
            }
            for (int i = 0; i < sortTotal; i++)
            {
                Item it = new Item
                {
                    kind = (Waste)Next(4),
                    spawnAt = i * (2.3f - Rank * 0.25f),
                };
                it.t = ItemVisual(it.kind, beltRoot);
                it.t.gameObject.SetActive(false);
                items.Add(it);
            }
            beltRoot.gameObject.SetActive(false);
        }

        static float BinX(int k) => -0.45f + k * 0.3f;

        /// <summary>
        /// The variant chosen by Next(2) only changes the look; scoring uses kind alone.
        /// </summary>
        Transform ItemVisual(Waste kind, Transform parent)
        {
            Transform t = JobKit.Node(parent, kind.ToString(), Vector3.zero);
            switch (kind)
            {
                case Waste.Paper:
                    if (Next(2) == 0)
                        JobKit.Box(t, "Newspaper", JobKit.Mat(new Color(0.9f, 0.9f, 0.86f), 0.1f), new Vector3(0f, 0.008f, 0f), new Vector3(0.12f, 0.016f, 0.09f), new Vector3(0f, Range(-30f, 30f), 0f));
                    else
                        JobKit.Box(t, "Carton", JobKit.Mat(new Color(0.7f, 0.55f, 0.35f), 0.2f), new Vector3(0f, 0.03f, 0f), new Vector3(0.09f, 0.06f, 0.07f));
                    break;
                case Waste.Plastic:
                    Color pc = Next(2) == 0 ? new Color(0.6f, 0.85f, 1f) : new Color(0.95f, 0.95f, 0.95f);
                    JobKit.Cyl(t, "Bottle", JobKit.Mat(pc, 0.7f), new Vector3(0f, 0.025f, 0f), 0.025f, 0.13f, new Vector3(0f, 0f, 90f));
                    JobKit.Cyl(t, "Cap", JobKit.Mat(new Color(0.9f, 0.2f, 0.2f), 0.4f), new Vector3(0.075f, 0.025f, 0f), 0.012f, 0.02f, new Vector3(0f, 0f, 90f));
                    break;
                case Waste.Glass:
                    JobKit.Cyl(t, "Jar", JobKit.Mat(new Color(0.3f, 0.6f, 0.3f), 0.95f), new Vector3(0f, 0.03f, 0f), 0.03f, 0.1f, new Vector3(0f, 0f, 90f));
                    break;
                default:
                    if (Next(2) == 0)
                        JobKit.Ball(t, "Peel", JobKit.Mat(new Color(0.95f, 0.85f, 0.25f), 0.3f), new Vector3(0f, 0.015f, 0f), new Vector3(0.12f, 0.025f, 0.05f));
                    else
                        JobKit.Box(t, "Crisps", JobKit.Mat(new Color(0.85f, 0.2f, 0.5f), 0.6f), new Vector3(0f, 0.012f, 0f), new Vector3(0.08f, 0.024f, 0.1f), new Vector3(0f, 25f, 0f));
                    break;
            }
            return t;
        }

        /// <summary>
        /// True only while sorting.
        /// </summary>
        public override bool FixedView => phase == Phase.Sort;

        /// <summary>
        /// In the route phase a carrying worker gets a prompt only within TipReach of the rear; it
        /// asks them to wait while the truck is moving. An empty-handed worker sees the grab prompt
        /// when a marked bin is within GrabReach. The ToTable test uses 9, which is 3 m squared.
        /// </summary>
        public override string Prompt
        {
            get
            {
                if (Worker == null) return null;
                Vector3 me = Worker.transform.position;
                if (phase == Phase.Route)
                {
                    if (carried >= 0)
                        return (TruckRearWorld - me).sqrMagnitude < TipReach * TipReach ? (stopped ? "[E] Tip the bin into the truck" : "Wait for the truck to stop...") : null;
                    return NearestBin(me) >= 0 ? "[E] Grab the bin" : null;
                }
                if (phase == Phase.ToTable && (sortStand.position - me).sqrMagnitude < 9f) return "[E] Sort the recycling";
                return null;
            }
        }

        /// <summary>
        /// Nearest marked bin with no reach limit, for the HUD. It also skips bins past the larger
        /// of nextStop and stopIndex, so only bins of the current or approaching stop are pointed
        /// at. Returns -1 with distance 0 when there is none.
        /// </summary>
        int NextMarkedBin(out float distance)
        {
            distance = 0f;
            int best = -1;
            Vector3 me = Worker != null ? Worker.transform.position : Vector3.zero;
            float bestD = float.MaxValue;
            for (int i = 0; i < bins.Count; i++)
            {
                if (!Marked(bins[i])) continue;
                if (bins[i].stop > Mathf.Max(nextStop, stopIndex)) continue;
                float d = Vector3.Distance(me, bins[i].t.position);
                if (d < bestD) { bestD = d; best = i; }
            }
            distance = best >= 0 ? bestD : 0f;
            return best;
        }

        /// <summary>
        /// A bin is marked while still Waiting and at most one stop beyond nextStop, so the worker
        /// may fetch the following stop's bins early. With nextStop 2, waiting bins of stops 0 to 3
        /// are marked.
        /// </summary>
        bool Marked(Bin b) => b.state == BinState.Waiting && b.stop <= nextStop + 1;

        /// <summary>
        /// Closest marked bin strictly inside GrabReach, or -1.
        /// </summary>
        int NearestBin(Vector3 me)
        {
            int best = -1;
            float bestD = GrabReach * GrabReach;
            for (int i = 0; i < bins.Count; i++)
            {
                if (!Marked(bins[i])) continue;
                float d = (bins[i].t.position - me).sqrMagnitude;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Visuals and HUD refresh every frame whatever the phase. Scoring runs once, guarded by
        /// Done.
        /// </summary>
        protected override void Play(float dt, JobInput input)
        {
            switch (phase)
            {
                case Phase.Route: PlayRoute(dt); break;
                case Phase.ToTable:
                    // Pressing E within 3 m of the stand starts sorting. The worker is teleported
                    // onto the stand facing the Sort anchor, since Atan2(x, z) gives that heading
                    // as a yaw in degrees. sortStartedAt becomes the zero point for every item's
                    // spawnAt.
                    if (Worker != null && Site.EPressed && (sortStand.position - Worker.transform.position).sqrMagnitude < 9f)
                    {
                        phase = Phase.Sort;
                        Vector3 face = sortA.position - sortStand.position;
                        Worker.Teleport(sortStand.position + Vector3.up * BeltY, Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg);
                        beltRoot.gameObject.SetActive(true);
                        sortStartedAt = Elapsed;
                        WeedGame.Audio.GameAudio.Play("pop", 0.4f, 1f);
                    }
                    break;
                case Phase.Sort: PlaySort(dt, input); break;
            }
            UpdateVisuals(dt, phase == Phase.Sort ? cursor : netCursor);
            Hud();

            if (phase == Phase.Finished && !Done)
            {
                // Parts are the fraction of bins emptied, the mean pace per stop and the fraction
                // sorted correctly (6 of 8 bins gives 0.75). Empty lists score 1 rather than
                // dividing by zero. Bonus tips: 3 for no missed bins and 2 for no sorting
                // mistakes, where a fallen item counts as a mistake.
                Parts[0] = bins.Count > 0 ? (float)emptied / bins.Count : 1f;
                Parts[1] = stopDist.Count > 0 ? paceSum / stopDist.Count : 1f;
                Parts[2] = sortTotal > 0 ? Mathf.Clamp01((float)sortCorrect / sortTotal) : 1f;
                Score = Weighted(0.4f, 0.25f, 0.35f);
                if (missed == 0) Tips += 3;
                if (sortWrong == 0) Tips += 2;
                Done = true;
            }
        }

        /// <summary>
        /// Either counts down a halt or drives to the next halt, then handles E, then advances
        /// tipping animations. Tipping is advanced last so a bin tipped this frame starts animating
        /// at once.
        /// </summary>
        void PlayRoute(float dt)
        {
            Vector3 me = Worker != null ? Worker.transform.position : Vector3.zero;

            if (stopped)
            {
                // With no worker the timer always runs; otherwise a worker farther than WaitForYou
                // from the rear holds the truck in place.
                if (Worker == null || (Worker.transform.position - TruckRearWorld).sqrMagnitude < WaitForYou * WaitForYou) stopLeft -= dt;
                // A stop counts as done only when none of its bins is Waiting, Carried or still
                // mid-tip, so the truck waits for each dump animation to finish.
                bool allTipped = true;
                foreach (Bin b in bins)
                    if (b.stop == stopIndex && (b.state == BinState.Waiting || b.state == BinState.Carried || b.state == BinState.Tipping)) allTipped = false;
                if (allTipped || stopLeft <= 0f)
                {
                    // Pace is the share of the window left, divided by 0.35 and clamped, so
                    // finishing with 35% or more left scores 1. With window 22 and 3.85 s left it
                    // scores 0.5; a timeout scores 0.
                    paceSum += allTipped ? Mathf.Clamp01(stopLeft / window / 0.35f) : 0f;
                    // Bins of this stop still Waiting or Carried become Missed, and a carried one
                    // is dropped first so carried and work speed reset. A bin already Tipping is
                    // left to finish and still counts as emptied.
                    foreach (Bin b in bins)
                        if (b.stop == stopIndex && (b.state == BinState.Waiting || b.state == BinState.Carried))
                        {
                            if (b.state == BinState.Carried) DropCarried();
                            b.state = BinState.Missed;
                            missed++;
                        }
                    if (!allTipped) Say("The truck left without those bins!", true);
                    stopped = false;
                    // stopIndex keeps the stop just left, for the HUD and for the bin filters.
                    nextStop = stopIndex + 1;
                    WeedGame.Audio.GameAudio.PlayAt("brake", truck.position, 0.5f, 1.2f);
                }
            }
            else
            {
                // Heads to the next halt, or to the route end after the last one. MoveTowards
                // never overshoots, so the truck lands exactly on each halt.
                float target = nextStop < stopDist.Count ? stopDist[nextStop] : routeLen[routeLen.Count - 1];
                truckDist = Mathf.MoveTowards(truckDist, target, TruckSpeed * dt);
                if (truckDist >= target - 0.001f)
                {
                    if (nextStop < stopDist.Count)
                    {
                        stopped = true;
                        stopIndex = nextStop;
                        stopLeft = window;
                        WeedGame.Audio.GameAudio.PlayAt("brake", truck.position, 0.6f, 1f);
                    }
                    else if (carried < 0)
                    {
                        phase = Phase.ToTable;
                        Say("Route done! Head to the sorting table in the depot yard.", false);
                    }
                }
            }

            if (Site.EPressed && Worker != null)
            {
                if (carried >= 0)
                {
                    // Tipping needs the truck halted and the worker within TipReach of its rear.
                    // The carried bin's stop is not compared with stopIndex.
                    if (stopped && (TruckRearWorld - me).sqrMagnitude < TipReach * TipReach)
                    {
                        Bin b = bins[carried];
                        b.state = BinState.Tipping;
                        b.anim = 0f;
                        carried = -1;
                        Worker.SetWorkSpeed(1f);
                        WeedGame.Audio.GameAudio.PlayAt("dump", truck.position, 0.7f, 1f);
                    }
                }
                else
                {
                    int n = NearestBin(me);
                    if (n >= 0)
                    {
                        carried = n;
                        bins[n].state = BinState.Carried;
                        // Work speed is set to 0.8 while carrying; tipping, DropCarried and
                        // Cleanup set it back to 1.
                        Worker.SetWorkSpeed(0.8f);
                        WeedGame.Audio.GameAudio.Play("pickup", 0.4f, 0.7f);
                    }
                }
            }

            foreach (Bin b in bins)
                if (b.state == BinState.Tipping)
                {
                    // A tip takes 1.3 s. emptied is counted once, when the state leaves Tipping.
                    b.anim += dt / 1.3f;
                    if (b.anim >= 1f) { b.state = BinState.Emptied; emptied++; Say("Tipped!", false); }
                }
        }

        /// <summary>
        /// Used when the truck leaves; the caller marks the bin Missed right after.
        /// </summary>
        void DropCarried()
        {
            if (carried < 0) return;
            bins[carried].state = BinState.Waiting;
            carried = -1;
            if (Worker != null) Worker.SetWorkSpeed(1f);
        }

        /// <summary>
        /// Items move left to right from their spawn time: x = -BeltHalf + (t - spawnAt)·beltSpeed.
        /// At Rank 0 an item with spawnAt 4.6 sits at x = -0.62 + 5·0.12 = -0.02 when t is 9.6.
        /// Once x passes BeltHalf it counts as a wrong sort.
        /// </summary>
        void PlaySort(float dt, JobInput input)
        {
            bool over = SortPlane(input, out cursor);
            float t = Elapsed - sortStartedAt;
            bool any = false;
            foreach (Item it in items)
            {
                if (it.done) continue;
                // any is true while some item is not done, including items not yet spawned, so the
                // phase ends only after every item is resolved.
                any = true;
                if (t < it.spawnAt || it.grabbed) continue;
                it.x = -BeltHalf + (t - it.spawnAt) * beltSpeed;
                it.pos = new Vector2(it.x, BeltZ);
                if (it.x > BeltHalf)
                {
                    it.done = true;
                    sortWrong++;
                    Say("Missed one - that " + WasteNames[(byte)it.kind].ToLowerInvariant() + " fell off the end.", true);
                    WeedGame.Audio.GameAudio.Play("drop", 0.4f, 1f);
                }
            }

            // A press grabs the nearest spawned, loose item within 0.07 of the cursor, and only
            // when the cursor hits the belt plane and nothing is held.
            if (over && input.pressed && held == null)
            {
                float best = 0.07f;
                foreach (Item it in items)
                {
                    if (it.done || it.grabbed || t < it.spawnAt) continue;
                    float d = Vector2.Distance(it.pos, cursor);
                    if (d < best) { best = d; held = it; }
                }
                if (held != null) { held.grabbed = true; WeedGame.Audio.GameAudio.Play("pickup", 0.3f, 1.3f); }
            }
            if (held != null)
            {
                if (over) held.pos = cursor;
                // On release the item drops into whichever bin has it within 0.13 on both axes.
                // Bin centres are 0.3 apart, so at most one matches.
                if (!input.held)
                {
                    int bin = -1;
                    for (int k = 0; k < 4; k++)
                        if (Mathf.Abs(held.pos.x - BinX(k)) < 0.13f && Mathf.Abs(held.pos.y - BinZ) < 0.13f) bin = k;
                    if (bin >= 0)
                    {
                        held.done = true;
                        if (bin == (byte)held.kind) { sortCorrect++; WeedGame.Audio.GameAudio.Play("clink", 0.35f, 1.1f); }
                        else
                        {
                            sortWrong++;
                            Say("That's " + WasteNames[(byte)held.kind].ToLowerInvariant() + ", not " + WasteNames[bin].ToLowerInvariant() + "!", true);
                            WeedGame.Audio.GameAudio.Play("error", 0.35f, 1f);
                        }
                    }
                    else
                    {
                        held.grabbed = false;
                        // A miss puts it back on the belt by solving the position formula for
                        // spawnAt, so it continues from its clamped x. At Rank 0, release at x =
                        // 0.1 gives spawnAt = t - 6. Its z returns to BeltZ on the next advance,
                        // and a release beyond the end is clamped to 0.62, from where it falls off
                        // on the next advance.
                        held.spawnAt = t - (Mathf.Clamp(held.pos.x, -BeltHalf, BeltHalf) + BeltHalf) / beltSpeed;
                    }
                    held = null;
                }
            }

            if (!any) phase = Phase.Finished;
        }

        /// <summary>
        /// Raycasts the pointer onto a plane through the Sort anchor at BeltY, with the anchor's up
        /// as its normal. It converts the hit into anchor-local (x, z) and adds Drift(). Returns
        /// false with no camera or when the ray misses the plane.
        /// </summary>
        bool SortPlane(JobInput input, out Vector2 point)
        {
            point = Vector2.zero;
            if (input.cam == null) return false;
            Ray ray = input.cam.ScreenPointToRay(input.screen);
            Plane plane = new Plane(sortA.up, sortA.TransformPoint(new Vector3(0f, BeltY, 0f)));
            if (!plane.Raycast(ray, out float d)) return false;
            Vector3 p = sortA.InverseTransformPoint(ray.GetPoint(d));
            point = new Vector2(p.x, p.z) + Drift();
            return true;
        }

        /// <summary>
        /// Camera sits 0.72 m up and 0.62 m behind the Sort anchor, aimed at the belt slightly
        /// toward the bins, with a 50° field of view.
        /// </summary>
        public override void ViewPose(out Vector3 position, out Quaternion rotation, out float fov)
        {
            Vector3 belt = sortA.TransformPoint(new Vector3(0f, 0f, -0.05f));
            position = sortA.TransformPoint(new Vector3(0f, 0.72f, -0.62f));
            rotation = Quaternion.LookRotation(belt - position, sortA.up);
            fov = 50f;
        }

        /// <summary>
        /// Shared by local play and Watch. Every transform is eased toward a target computed from
        /// state, so positions received over the network are smoothed instead of snapping.
        /// </summary>
        void UpdateVisuals(float dt, Vector2 tool)
        {
            Sample(truckDist, out Vector3 p, out Vector3 f);
            truck.localPosition = Vector3.Lerp(truck.localPosition, transform.InverseTransformPoint(p), JobKit.Ease(12f, dt));
            truck.localRotation = Quaternion.Slerp(truck.localRotation, Quaternion.Inverse(transform.rotation) * Quaternion.LookRotation(f), JobKit.Ease(6f, dt));
            if (engine != null) engine.pitch = stopped ? 0.8f : 1.05f;
            if (truckMark != null) truckMark.gameObject.SetActive(carried >= 0);
            // Dump point is 3.7 m behind the truck's route point, just past the 3.4 m used for the
            // tip reach test.
            Vector3 rear = p - f * 3.7f;

            foreach (Bin b in bins)
            {
                Vector3 at = b.home;
                Quaternion rot = Quaternion.identity;
                float lid = 0f;
                switch (b.state)
                {
                    case BinState.Carried:
                        // On the playing side a carried bin rides 0.95 m in front of the worker,
                        // turned to face them and tilted back 12°. On a watcher it stays where
                        // Read last put it.
                        if (Worker != null && Interactive)
                        {
                            Transform wt = Worker.transform;
                            at = wt.position + wt.forward * 0.95f;
                            rot = Quaternion.Euler(-12f, wt.eulerAngles.y + 180f, 0f);
                        }
                        else
                            at = b.t.position;
                        break;
                    case BinState.Tipping:
                        // Sine arc over the 1.3 s tip: the bin rises up to 1.2 m, pitches up to
                        // 120° and opens its lid to 110° at mid-tip, then comes back down.
                        float arc = Mathf.Sin(Mathf.Clamp01(b.anim) * Mathf.PI);
                        at = Vector3.Lerp(rear, rear + Vector3.up * 1.2f, arc);
                        rot = Quaternion.LookRotation(-f) * Quaternion.Euler(-120f * arc, 0f, 0f);
                        lid = 110f * arc;
                        break;
                    case BinState.Emptied:
                        lid = 60f;
                        break;
                }
                // A carried bin eases at rate 30 so it keeps up with the worker; others ease at
                // 10.
                b.t.position = Vector3.Lerp(b.t.position, at, JobKit.Ease(b.state == BinState.Carried ? 30f : 10f, dt));
                if (b.state == BinState.Carried || b.state == BinState.Tipping)
                    b.t.rotation = Quaternion.Slerp(b.t.rotation, rot, JobKit.Ease(12f, dt));
                else
                    b.t.rotation = Quaternion.Slerp(b.t.rotation, Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, Vector3.up)), JobKit.Ease(6f, dt));
                b.lid.localRotation = Quaternion.Euler(-lid, 0f, 0f);
                // The ring marks every marked bin; the beacon uses the same stop filter as
                // NextMarkedBin, so it only shows for the current or approaching stop.
                if (b.ring != null) b.ring.gameObject.SetActive(Marked(b));
                if (b.beacon != null) b.beacon.gameObject.SetActive(Marked(b) && b.stop <= Mathf.Max(nextStop, stopIndex));
            }

            // Items are shown only while sorting, once spawned and until done. A grabbed item is
            // lifted 0.06 and pos.y maps to local z.
            if (phase == Phase.Sort || !Interactive)
            {
                float t = Elapsed - sortStartedAt;
                foreach (Item it in items)
                {
                    bool show = phase == Phase.Sort && !it.done && t >= it.spawnAt;
                    if (it.t.gameObject.activeSelf != show) it.t.gameObject.SetActive(show);
                    if (show) it.t.localPosition = new Vector3(it.pos.x, BeltY + (it.grabbed ? 0.06f : 0f), it.pos.y);
                }
            }
        }

        /// <summary>
        /// meter and timer are reset to -1 each frame and only the route phase sets timer while
        /// halted. The stop number shown is clamped to 1..stop count, so before the first halt it
        /// reads 1.
        /// </summary>
        void Hud()
        {
            meter = -1f;
            timer = -1f;
            cardTitle = "Route sheet";
            int total = bins.Count;
            card = $"Bins: {emptied}/{total} tipped{(missed > 0 ? $", <color=#c62828>{missed} missed</color>" : "")}\nStop {Mathf.Min(Mathf.Max(stopIndex + 1, 1), stopDist.Count)}/{stopDist.Count}\n\nThen sort the recycling:\n<color=#1e56c8>Paper</color>  <color=#b38f00>Plastic</color>  <color=#2e7d32>Glass</color>  Trash";

            switch (phase)
            {
                case Phase.Route:
                    counter = $"Stop {Mathf.Min(Mathf.Max(stopIndex + 1, 1), stopDist.Count)}/{stopDist.Count}";
                    // Progress bands: route 0 to 0.7, walking 0.72, sorting 0.72 to 1. With 4 of 8
                    // bins emptied or missed, the bar shows 0.35.
                    progress = total > 0 ? (float)(emptied + missed) / total * 0.7f : 0.7f;
                    if (stopped)
                    {
                        timer = Mathf.Max(0f, stopLeft);
                        timerWarn = 5f;
                    }

                    // Without a worker the gap is measured from the rear to itself, so it is 0.
                    float playerGap = Vector3.Distance(Worker != null ? Worker.transform.position : TruckRearWorld, TruckRearWorld);
                    int want = NextMarkedBin(out float binDist);
                    // Hints go by priority: carrying, then a truck waiting on a far worker, then
                    // the next marked bin, then following the truck.
                    if (carried >= 0) instruction = $"Wheel it to the <b>back of the truck</b> (green light, {playerGap:0} m) and press <b>[E]</b>";
                    else if (stopped && playerGap > WaitForYou) instruction = $"The truck is waiting for you at stop {stopIndex + 1} - <b>{playerGap:0} m</b> away";
                    else if (want >= 0) instruction = $"Walk to the <b>bin under the yellow light</b> ({binDist:0} m) and press <b>[E]</b>";
                    else instruction = "Follow the truck to its next stop";
                    break;
                case Phase.ToTable:
                    counter = "Sorting";
                    progress = 0.72f;
                    instruction = "Walk to the <b>sorting table</b> in the depot yard and press <b>[E]</b>";
                    break;
                case Phase.Sort:
                    counter = $"Sorted {sortCorrect + sortWrong}/{sortTotal}";
                    progress = 0.72f + (sortCorrect + sortWrong) / (float)Mathf.Max(1, sortTotal) * 0.28f;
                    instruction = "Drag each thing into its bin: <b>paper, plastic, glass, trash</b>";
                    break;
                default:
                    counter = "Done";
                    progress = 1f;
                    instruction = "Route done!";
                    break;
            }
        }

        /// <summary>
        /// Field order and sizes here must match Read exactly. Counts and nextStop go as single
        /// bytes, anim is packed to one byte, and a position is written only for a Carried bin.
        /// stopIndex, stopLeft and the scores are not sent.
        /// </summary>
        public override void Write(NetworkWriter w)
        {
            w.WriteByte((byte)phase);
            w.WriteFloat(truckDist);
            w.WriteBool(stopped);
            w.WriteByte((byte)Mathf.Max(0, nextStop));
            w.WriteByte((byte)bins.Count);
            foreach (Bin b in bins)
            {
                w.WriteByte((byte)b.state);
                w.WriteByte(JobKit.Pack01(b.anim));
                if (b.state == BinState.Carried) w.WriteVector3(b.t.position);
            }
            w.WriteVector2(cursor);
            // Sort time goes out as elapsed seconds, so the reader rebuilds sortStartedAt against
            // its own Elapsed.
            w.WriteFloat(Elapsed - sortStartedAt);
            w.WriteByte((byte)items.Count);
            foreach (Item it in items)
            {
                // Flags: bit 1 means done, bit 2 means grabbed.
                w.WriteByte((byte)((it.done ? 1 : 0) | (it.grabbed ? 2 : 0)));
                w.WriteVector2(it.pos);
            }
        }

        /// <summary>
        /// Every record in the stream is read, even past the local list lengths, so the reader
        /// stays aligned; surplus entries are discarded. The carried position is read only for a
        /// Carried state, mirroring Write.
        /// </summary>
        public override void Read(NetworkReader r)
        {
            phase = (Phase)r.ReadByte();
            truckDist = r.ReadFloat();
            stopped = r.ReadBool();
            nextStop = r.ReadByte();
            int n = r.ReadByte();
            for (int i = 0; i < n; i++)
            {
                BinState b = (BinState)r.ReadByte();
                float a = JobKit.Unpack01(r.ReadByte());
                Vector3 pos = b == BinState.Carried ? r.ReadVector3() : Vector3.zero;
                if (i < bins.Count)
                {
                    bins[i].state = b;
                    bins[i].anim = a;
                    if (b == BinState.Carried) bins[i].t.position = pos;
                }
            }
            netCursor = r.ReadVector2();
            float sr = r.ReadFloat();
            sortStartedAt = Elapsed - sr;
            int m = r.ReadByte();
            for (int i = 0; i < m; i++)
            {
                byte flag = r.ReadByte();
                Vector2 pos = r.ReadVector2();
                if (i < items.Count)
                {
                    items[i].done = (flag & 1) != 0;
                    items[i].grabbed = (flag & 2) != 0;
                    items[i].pos = pos;
                }
            }
            // The receiver never runs the ToTable step, so it shows the belt itself once the phase
            // reads Sort.
            if (beltRoot != null && phase == Phase.Sort && !beltRoot.gameObject.activeSelf) beltRoot.gameObject.SetActive(true);
        }

        /// <summary>
        /// Watchers draw items at their received positions with the received cursor.
        /// </summary>
        public override void Watch(float dt) => UpdateVisuals(dt, netCursor);

        /// <summary>
        /// Restores work speed in case the job ends with a bin in hand, stops the engine loop and
        /// removes the belt.
        /// </summary>
        public override void Cleanup()
        {
            if (Worker != null && Interactive) Worker.SetWorkSpeed(1f);
            if (engine != null) engine.Stop();
            if (beltRoot != null) Destroy(beltRoot.gameObject);
        }

        /// <summary>
        /// Sets every part and the score to the given value and marks the job done, bypassing play.
        /// </summary>
        public void DevFinish(float score01)
        {
            for (int i = 0; i < Parts.Length; i++) Parts[i] = score01;
            Score = score01;
            Done = true;
        }

        // =======================================================================
        // DEV HOOKS
        // =======================================================================
        public string DevPhase => phase.ToString();
        public bool DevTruckStopped => stopped;
        public int DevStop => stopIndex;
        public int DevStops => stopDist.Count;
        public int DevBins => bins.Count;
        public int DevEmptied => emptied;
        public int DevMissed => missed;
        public bool DevCarrying => carried >= 0;
        public Vector3 DevTruckRear => TruckRearWorld;
        public Vector3 DevSortStand => sortStand.position;

        /// <summary>
        /// First Waiting bin of the current stop in list order, not the closest. Before the first
        /// halt stopIndex is -1, so nothing matches and it returns false.
        /// </summary>
        public bool DevNextBin(out Vector3 at)
        {
            foreach (Bin b in bins)
                if (b.stop == stopIndex && b.state == BinState.Waiting)
                {
                    at = b.t.position;
                    return true;
                }
            at = default;
            return false;
        }

        public int DevSortCorrect => sortCorrect;
        public int DevSortWrong => sortWrong;

        /// <summary>
        /// First visible loose item, with the centre of the bin that matches its kind, both in
        /// belt-plane coordinates.
        /// </summary>
        public bool DevBeltItem(out Vector2 pos, out Vector2 binAt)
        {
            float t = Elapsed - sortStartedAt;
            foreach (Item it in items)
                if (!it.done && !it.grabbed && t >= it.spawnAt)
                {
                    pos = it.pos;
                    binAt = new Vector2(BinX((byte)it.kind), BinZ);
                    return true;
                }
            binAt = pos = default;
            return false;
        }

        /// <summary>
        /// Turns a belt-plane point at belt height into screen pixels, dropping depth.
        /// </summary>
        public Vector2 DevToScreen(Camera cam, Vector2 table)
        {
            Vector3 w = cam.WorldToScreenPoint(sortA.TransformPoint(new Vector3(table.x, BeltY, table.y)));
            return new Vector2(w.x, w.y);
        }
    }
}
