/*
 * Runs a timed burger-grill minigame. Build lays out the griddle, tray, trash, board, ingredient
 * bins, bell and spatula. Each Play tick then issues tickets on a timer, cooks patties, turns
 * pointer presses, drags and releases into actions, redraws and fills the HUD. Patties cook only
 * on their downward side, so a flip swaps the two sides' cook levels. The player drags a patty
 * onto the board, taps bins to stack layers, and rings the bell to score the oldest open ticket on
 * stack order, doneness and time. Write and Read mirror each other's byte order to copy the
 * cursor, patties and board to watchers, whose Watch only animates.
 */
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;
using WeedGame.Audio;

namespace WeedGame.Interaction.Jobs
{
    /// <summary>
    /// Burger flipper. Orders take several layers in a given order; patties
    /// cook one side at a time under a gauge, against a medium/well-done window.
    /// Up to two tickets are open at once.
    /// </summary>
    public class GrillGame : JobGame, Economy.IDevFinish
    {
        /// <summary>
        /// Item values double as indexes into ItemNames and as the bytes sent over the network for
        /// board layers, so their order must stay fixed.
        /// </summary>
        enum Item : byte { None, BunBottom, Patty, Cheese, Lettuce, Tomato, Onion, BunTop }
        static readonly string[] ItemNames = { "", "Bun", "Patty", "Cheese", "Lettuce", "Tomato", "Onion", "Bun" };
        /// <summary>
        /// BinItems, BinNames and BinX share one index: bin i holds BinItems[i], is named
        /// BinNames[i] and sits at x BinX(i). Top buns have no bin of their own; Press turns a bun
        /// tap into a top bun once the board has a layer.
        /// </summary>
        static readonly Item[] BinItems = { Item.BunBottom, Item.Cheese, Item.Lettuce, Item.Tomato, Item.Onion };
        static readonly string[] BinNames = { "Buns", "Cheese", "Lettuce", "Tomato", "Onion" };

        /// <summary>
        /// Mutable state of one patty; it is a class so the loops in Cook, UpdateVisuals and Read
        /// can change it in place through the list.
        /// </summary>
        class Patty
        {
            /// <summary>
            /// Cook level of the side facing the griddle, the only side that cooks; it reaches 1.0
            /// after about 1/cookRate seconds and counts as burnt past 1.0.
            /// </summary>
            public float down;
            /// <summary>
            /// Cook level of the side facing up; it stays frozen until a flip swaps it with down.
            /// </summary>
            public float up;
            public Vector2 pos;
            /// <summary>
            /// Root transform of the patty visual; null marks a patty whose visual is gone, and the
            /// loops skip those.
            /// </summary>
            public Transform t;
            public Renderer topR, botR;
            public Transform gauge, gaugeMark;
            /// <summary>
            /// Set once the burnt warning has fired, so Cook says it only once per side.
            /// </summary>
            public bool smoked;
            /// <summary>
            /// False while the patty is lifted by a drag, which stops cooking and hides its gauge.
            /// </summary>
            public bool onGrill = true;
            /// <summary>
            /// Flip animation progress from 0 to 1; 1 means resting, and Cook waits for 1 before
            /// cooking again.
            /// </summary>
            public float flipT = 1f;
        }

        struct Layer
        {
            public Item item;
            /// <summary>
            /// For patty layers, the two sides' cook levels copied when the patty was dropped on
            /// the board; left at 0 for other items.
            /// </summary>
            public float a, b;
        }

        /// <summary>
        /// Ticket is a struct, so Serve copies it out of the list, sets served and writes it back;
        /// assigning tickets[ti].served directly would not compile.
        /// </summary>
        struct Ticket
        {
            public bool well;
            /// <summary>
            /// Wanted layers bottom to top, starting with BunBottom and Patty and ending with
            /// BunTop.
            /// </summary>
            public List<Item> stack;
            /// <summary>
            /// Elapsed at issue time; the speed score and the HUD countdown measure from here.
            /// </summary>
            public float issuedAt;
            public bool served;
        }

        readonly List<Patty> patties = new List<Patty>();
        /// <summary>
        /// Served tickets stay in the list, so an index keeps naming the same ticket and the HUD
        /// numbers stay stable; ActiveTicket picks the first unserved one.
        /// </summary>
        readonly List<Ticket> tickets = new List<Ticket>();
        int ticketCount;
        int maxOpen;
        /// <summary>
        /// The game ends when served reaches ticketCount.
        /// </summary>
        int issued;
        int served;
        float nextTicketAt;
        float cookRate;

        /// <summary>
        /// Running sums of the per-ticket cook, order and speed scores, divided by served at the
        /// end.
        /// </summary>
        float scoreDone, scoreOrder, scoreSpeed;

        Transform spatula;
        Transform boardRoot;
        /// <summary>
        /// Layers on the board, bottom first; boardVisuals holds their built objects and is rebuilt
        /// from board whenever board changes.
        /// </summary>
        readonly List<Layer> board = new List<Layer>();
        readonly List<Transform> boardVisuals = new List<Transform>();
        /// <summary>
        /// Layout positions are (x, z) on the job's local plane; GriddleY is also the plane height
        /// used for pointer hits.
        /// </summary>
        static readonly Vector2 GriddleC = new Vector2(-0.16f, 0.04f);
        static readonly Vector2 GriddleSize = new Vector2(0.56f, 0.36f);
        const float GriddleY = 0.02f;
        const float PattyR = 0.045f;
        static readonly Vector2 TrayC = new Vector2(-0.36f, -0.25f);
        static readonly Vector2 TrashC = new Vector2(-0.1f, -0.26f);
        const float BinZ = 0.2f;
        /// <summary>
        /// Bins start at x 0.18 and step 0.066, so bin 4 sits at 0.444.
        /// </summary>
        static float BinX(int i) { return 0.18f + i * 0.066f; }
        static readonly Vector2 BoardC = new Vector2(0.3f, -0.03f);
        static readonly Vector2 BellC = new Vector2(0.47f, -0.24f);

        /// <summary>
        /// The patty under the press, held from Press until Release even if it never moved.
        /// </summary>
        Patty dragging;
        /// <summary>
        /// Where the press landed; moving more than 0.015 from it turns a click into a drag.
        /// </summary>
        Vector2 pressAt;
        /// <summary>
        /// Griddle position the patty returns to if dropped where there is no target.
        /// </summary>
        Vector2 dragFrom;
        bool pressedOnPatty;
        Vector2 cursor;
        bool hasCursor;
        AudioSource sizzle;
        /// <summary>
        /// Cursor received from the network, used for the spatula when no local cursor hits the
        /// plane.
        /// </summary>
        Vector2 netCursor;

        protected override void Build()
        {
            // Rank sets the difficulty: rank 0 gives 4 tickets, one open at a time and 12 seconds
            // per side to reach 1.0; rank 2 gives 6 tickets, two open and 10.5 seconds.
            ticketCount = 4 + Rank;
            maxOpen = Rank == 0 ? 1 : 2;
            cookRate = Rank == 2 ? 1f / 10.5f : 1f / 12f;

            var steel = JobKit.Metal(new Color(0.18f, 0.18f, 0.19f), 0.55f);
            var wood = JobKit.Mat(new Color(0.72f, 0.55f, 0.34f), 0.3f);
            var silver = JobKit.Metal(new Color(0.75f, 0.76f, 0.78f), 0.6f);

            // griddle
            JobKit.Box(transform, "Griddle", steel, new Vector3(GriddleC.x, 0.01f, GriddleC.y), new Vector3(GriddleSize.x, GriddleY, GriddleSize.y));
            JobKit.Box(transform, "GriddleLip", silver, new Vector3(GriddleC.x, 0.03f, GriddleC.y + GriddleSize.y * 0.5f), new Vector3(GriddleSize.x, GriddleY, 0.008f));
            // raw-patty tray
            JobKit.Box(transform, "Tray", silver, new Vector3(TrayC.x, 0.006f, TrayC.y), new Vector3(0.17f, 0.012f, 0.11f));
            // Three decorative raw patties on the tray, spaced one patty radius apart; clicking
            // the tray area adds real ones.
            var raw = JobKit.Mat(new Color(0.86f, 0.46f, 0.47f), 0.35f);
            for (int i = 0; i < 3; i++)
                JobKit.MeshAt(transform, "RawPatty", PattyMesh(), raw, new Vector3(TrayC.x - PattyR + i * PattyR, 0.012f, TrayC.y));
            JobKit.Cyl(transform, "Trash", JobKit.Mat(new Color(0.2f, 0.22f, 0.24f), 0.3f), new Vector3(TrashC.x, 0.03f, TrashC.y), 0.05f, 0.06f);
            // board
            JobKit.Box(transform, "Board", wood, new Vector3(BoardC.x, 0.009f, BoardC.y), new Vector3(0.24f, 0.018f, 0.26f));
            // Board layers are parented to this node, so RebuildBoard stacks them up from its
            // origin.
            boardRoot = JobKit.Node(transform, "Stack", new Vector3(BoardC.x, 0.018f, BoardC.y));

            // bins
            for (int i = 0; i < BinItems.Length; i++)
            {
                JobKit.Box(transform, "Bin_" + BinNames[i], silver, new Vector3(BinX(i), 0.018f, BinZ), new Vector3(0.058f, 0.036f, 0.07f));
                var v = ItemVisual(BinItems[i], transform);
                v.localPosition = new Vector3(BinX(i), 0.038f, BinZ);
                // Bin contents reuse the board visuals at 62% size.
                v.localScale *= 0.62f;
            }
            // bell
            JobKit.Cyl(transform, "BellBase", JobKit.Metal(new Color(0.2f, 0.2f, 0.2f), 0.7f), new Vector3(BellC.x, 0.004f, BellC.y), 0.03f, 0.008f);
            JobKit.MeshAt(transform, "Bell", JobKit.Lathe("bell", new[] { new Vector2(0.028f, 0), new Vector2(0.026f, 0.012f), new Vector2(0.016f, 0.026f), new Vector2(0.001f, 0.03f) }), JobKit.Metal(new Color(0.85f, 0.72f, 0.3f), 0.85f), new Vector3(BellC.x, 0.008f, BellC.y));

            // spatula
            spatula = JobKit.Node(transform, "Spatula", new Vector3(0, 0.05f, -0.1f));
            JobKit.Box(spatula, "Blade", JobKit.Metal(new Color(0.8f, 0.8f, 0.82f), 0.7f), new Vector3(0, 0, 0), new Vector3(0.075f, 0.003f, 0.07f));
            JobKit.Box(spatula, "Handle", JobKit.Mat(new Color(0.12f, 0.1f, 0.09f), 0.2f), new Vector3(0, 0.02f, -0.09f), new Vector3(0.022f, 0.018f, 0.11f), new Vector3(-18, 0, 0));

            // Only interactive instances get the sizzle loop; Cook skips the volume when it is
            // null.
            if (Interactive)
                sizzle = JobKit.Loop(transform, "sizzle_loop", 0f, true, 12f);

            // The first ticket arrives half a second in.
            nextTicketAt = 0.5f;
            tutorialText = "Tickets show on the right. Click the patty tray to put a patty on, click a patty to flip it - the gauge under it shows the side that's cooking. Drag it onto the board when both sides match the ticket. Click the bins to stack it in the ticket's order (right click removes the top), then ring the bell.";
        }

        static Mesh PattyMesh()
        {
            return JobKit.Lathe("patty", new[] { new Vector2(0.041400004f, 0), new Vector2(PattyR, 0.004f), new Vector2(PattyR, 0.01f), new Vector2(0.0405f, 0.014f) }, 20);
        }

        /// <summary>
        /// Maps a cook level to a colour in three bands: raw pink to light brown below 0.5, browns
        /// from 0.5 to 0.9, then charring toward near black, which the clamp reaches at 1.15.
        /// </summary>
        static Color CookColor(float c)
        {
            if (c < 0.5f) return Color.Lerp(new Color(0.86f, 0.46f, 0.47f), new Color(0.72f, 0.42f, 0.30f), c / 0.5f);
            if (c < 0.9f) return Color.Lerp(new Color(0.62f, 0.36f, 0.20f), new Color(0.36f, 0.20f, 0.10f), (c - 0.5f) / 0.4f);
            return Color.Lerp(new Color(0.30f, 0.17f, 0.09f), new Color(0.08f, 0.06f, 0.05f), Mathf.Clamp01((c - 0.9f) / 0.25f));
        }

        /// <summary>
        /// Builds one item's visual under parent at its base; patties come out white so callers can
        /// tint them, and any unlisted item falls to the onion case.
        /// </summary>
        Transform ItemVisual(Item item, Transform parent)
        {
            switch (item)
            {
                case Item.BunBottom: return JobKit.MeshAt(parent, "BunBottom", JobKit.Lathe("bunbot", new[] { new Vector2(PattyR, 0), new Vector2(0.05f, 0.008f), new Vector2(0.05f, 0.016f) }), JobKit.Mat(new Color(0.9f, 0.68f, 0.38f), 0.3f), Vector3.zero);
                case Item.BunTop: return JobKit.MeshAt(parent, "BunTop", JobKit.Lathe("buntop", new[] { new Vector2(0.05f, 0), new Vector2(0.05f, 0.01f), new Vector2(0.042f, 0.024f), new Vector2(0.026f, 0.032f), new Vector2(0.001f, 0.035f) }), JobKit.Mat(new Color(0.85f, 0.55f, 0.25f), 0.45f), Vector3.zero);
                case Item.Patty: return JobKit.MeshAt(parent, "Patty", PattyMesh(), JobKit.Mat(Color.white, 0.35f), Vector3.zero);
                case Item.Cheese: return JobKit.Box(parent, "Cheese", JobKit.Mat(new Color(1f, 0.78f, 0.2f), 0.4f), new Vector3(0, 0.002f, 0), new Vector3(0.085f, 0.004f, 0.085f), new Vector3(0, 45, 0));
                case Item.Lettuce: return JobKit.MeshAt(parent, "Lettuce", JobKit.Lathe("lettuce", new[] { new Vector2(0.055f, 0), new Vector2(0.056f, 0.004f), new Vector2(0.03f, 0.006f) }, 9), JobKit.Mat(new Color(0.45f, 0.78f, 0.3f), 0.3f), Vector3.zero);
                case Item.Tomato: return JobKit.Cyl(parent, "Tomato", JobKit.Mat(new Color(0.9f, 0.22f, 0.18f), 0.5f), new Vector3(0, 0.003f, 0), 0.04f, 0.006f);
                default: return JobKit.MeshAt(parent, "Onion", JobKit.Annulus(0.032f, 0.01f), JobKit.Mat(new Color(0.95f, 0.92f, 0.95f), 0.4f), new Vector3(0, 0.004f, 0));
            }
        }

        /// <summary>
        /// Thickness of each item, matching the top of its mesh, so RebuildBoard can set the next
        /// layer on top.
        /// </summary>
        static float ItemHeight(Item item)
        {
            switch (item)
            {
                case Item.BunBottom: return 0.016f;
                case Item.BunTop: return 0.035f;
                case Item.Patty: return 0.014f;
                case Item.Cheese: return 0.004f;
                case Item.Lettuce: return 0.006f;
                case Item.Tomato: return 0.006f;
                default: return 0.008f;
            }
        }

        /// <summary>
        /// Builds a random order: bottom bun, one patty (a second one in a third of rank-2
        /// tickets), distinct extras, then a top bun.
        /// </summary>
        void IssueTicket()
        {
            var stack = new List<Item> { Item.BunBottom, Item.Patty };
            if (Rank == 2 && Next(3) == 0) stack.Add(Item.Patty);
            // Extras are 1 + Rank + 0 or 1, so rank 0 gets 1 or 2 and rank 2 gets 3 or 4. Removing
            // each pick from the pool keeps the extras distinct, and the pool of four caps them.
            int extras = Mathf.Clamp(1 + Rank + Next(2), 1, 4);
            var pool = new List<Item> { Item.Cheese, Item.Lettuce, Item.Tomato, Item.Onion };
            for (int i = 0; i < extras && pool.Count > 0; i++)
            {
                int idx = Next(pool.Count);
                stack.Add(pool[idx]);
                pool.RemoveAt(idx);
            }
            stack.Add(Item.BunTop);
            // Medium or well done is a coin flip.
            tickets.Add(new Ticket { well = Next(2) == 0, stack = stack, issuedAt = Elapsed });
            issued++;
            GameAudio.Play("message", 0.4f);
        }

        int ActiveTicket()
        {
            // The oldest unserved ticket is the one the bell serves and the HUD marks.
            for (int i = 0; i < tickets.Count; i++) if (!tickets[i].served) return i;
            return -1;
        }

        int OpenTickets()
        {
            int n = 0;
            foreach (var t in tickets) if (!t.served) n++;
            return n;
        }

        /// <summary>
        /// Medium wants each side between 0.5 and 0.7, well done between 0.7 and 0.9.
        /// </summary>
        static float BandLo(bool well) { return well ? 0.7f : 0.5f; }
        static float BandHi(bool well) { return well ? 0.9f : 0.7f; }

        float AllowedTime(Ticket t)
        {
            // Each layer adds 5 seconds and each rank takes 4 away: a four-layer rank-0 ticket
            // gets 34 + 20 = 54 seconds, a seven-layer rank-2 ticket 34 + 35 - 8 = 61.
            return 34f + t.stack.Count * 5f - Rank * 4f;
        }

        protected override void Play(float dt, JobInput input)
        {
            // All pointer work uses the hit on the griddle-height plane; with no hit, presses,
            // drags and releases are ignored this tick.
            hasCursor = OnPlane(input, GriddleY, out cursor);
            // A ticket is issued when any remain, the timer is due or nothing is open, and fewer
            // than maxOpen are open; an empty queue therefore refills at once instead of waiting
            // out the timer.
            if (issued < ticketCount && (Elapsed >= nextTicketAt || OpenTickets() == 0) && OpenTickets() < maxOpen)
            {
                IssueTicket();
                // The gap to the next ticket is 22 seconds at rank 0 and 16 at rank 2.
                nextTicketAt = Elapsed + 22f - Rank * 3f;
            }

            Cook(dt);

            if (hasCursor)
            {
                if (input.pressed) Press(cursor);
                if (dragging != null && input.held)
                {
                    // Once the pointer moves more than 0.015 from the press, the patty lifts off
                    // and follows the cursor, staying lifted until Release.
                    if ((cursor - pressAt).magnitude > 0.015f) dragging.onGrill = false;
                    if (!dragging.onGrill) dragging.pos = cursor;
                }
                if (input.released) Release(cursor);
                // Right click on the board area takes off the top layer.
                if (input.rightPressed && board.Count > 0 && Inside(cursor, BoardC, new Vector2(0.26f, 0.3f)))
                {
                    board.RemoveAt(board.Count - 1);
                    GameAudio.Play("drop", 0.4f, 1.2f);
                    RebuildBoard();
                }
            }

            UpdateVisuals(dt, hasCursor ? cursor : netCursor);
            Hud();

            if (served >= ticketCount)
            {
                // Max(1, served) guards the averages against zero; each part is the mean of the
                // per-ticket scores, passed to Weighted with weights 0.4, 0.35 and 0.25.
                float d = Mathf.Max(1, served);
                Parts[0] = scoreDone / d; Parts[1] = scoreOrder / d; Parts[2] = scoreSpeed / d;
                Score = Weighted(0.4f, 0.35f, 0.25f);
                if (Stoned > 0.2f) Note = "The munchies made you generous with the pickles. Customers noticed.";
                Done = true;
            }
        }

        void Cook(float dt)
        {
            // Being stoned speeds cooking by up to 25%: at Stoned 1, a rank-0 side reaches 1.0 in
            // 12 / 1.25 = 9.6 seconds.
            float rate = cookRate * (1f + 0.25f * Mathf.Clamp01(Stoned));
            int on = 0;
            foreach (var pt in patties)
            {
                if (!pt.onGrill || pt.t == null) continue;
                on++;
                pt.flipT = Mathf.MoveTowards(pt.flipT, 1f, dt * 4f);
                // Cooking pauses while a flip plays; flipT climbs at 4 per second, so a flip lasts
                // a quarter second.
                if (pt.flipT >= 1f) pt.down += rate * dt;
                pt.up = Mathf.Max(0f, pt.up);
                // The burnt check only looks at the downward side; a flip that turns a burnt side
                // down sets smoked in Release, so no second warning fires.
                if (!pt.smoked && pt.down > 1.0f)
                {
                    pt.smoked = true;
                    Say("Burnt! Bin it and start another.", true);
                    GameAudio.Play("error", 0.4f);
                }
            }
            // Volume heads toward 0.18 per patty on the griddle, capped at 0.5, so three patties
            // reach the cap; it moves at 1 unit per second so it never jumps.
            if (sizzle != null)
                sizzle.volume = Mathf.MoveTowards(sizzle.volume, Mathf.Min(0.5f, on * 0.18f), dt);
        }

        /// <summary>
        /// Returns the nearest patty within 0.063 of p, or null; lifted patties count too.
        /// </summary>
        Patty PattyAt(Vector2 p)
        {
            Patty best = null;
            float bestDist = 0.063f;
            foreach (var pt in patties)
            {
                if (pt.t == null) continue;
                float d = Vector2.Distance(pt.pos, p);
                if (d < bestDist) { bestDist = d; best = pt; }
            }
            return best;
        }

        /// <summary>
        /// Axis-aligned box test with size as the full width and depth, edges included.
        /// </summary>
        static bool Inside(Vector2 p, Vector2 c, Vector2 size)
        {
            return Mathf.Abs(p.x - c.x) <= size.x * 0.5f && Mathf.Abs(p.y - c.y) <= size.y * 0.5f;
        }

        /// <summary>
        /// Press checks targets in a fixed order: a patty on the griddle first, then the tray, then
        /// each bin, then the bell.
        /// </summary>
        void Press(Vector2 p)
        {
            pressAt = p;
            var pt = PattyAt(p);
            // A lifted patty is not picked up again here; the press falls through to the other
            // targets.
            if (pt != null && pt.onGrill)
            {
                dragging = pt;
                dragFrom = pt.pos;
                pressedOnPatty = true;
                return;
            }
            pressedOnPatty = false;
            if (Inside(p, TrayC, new Vector2(0.2f, 0.14f)))
            {
                AddPatty();
                return;
            }
            for (int i = 0; i < BinItems.Length; i++)
            {
                if (Inside(p, new Vector2(BinX(i), BinZ), new Vector2(0.064f, 0.09f)))
                {
                    var item = BinItems[i];
                    // The sandwich starts bottom bun; if one's already there,
                    // the next bun tap means the top bun (saves a whole kind).
                    if (item == Item.BunBottom && board.Count > 0) item = Item.BunTop;
                    // The board is capped at 9 layers.
                    if (board.Count >= 9) { Say("That's tall enough.", true); return; }
                    board.Add(new Layer { item = item });
                    GameAudio.Play("pop", 0.35f, 1.3f);
                    RebuildBoard();
                    return;
                }
            }
            if (Vector2.Distance(p, BellC) < 0.05f) Serve();
        }

        /// <summary>
        /// Adds a fresh patty with both sides at 0, unless six are already on the griddle.
        /// </summary>
        void AddPatty()
        {
            int on = 0;
            foreach (var pt in patties) if (pt.onGrill && pt.t != null) on++;
            if (on >= 6) { Say("The grill's full.", true); return; }
            // find a free spot
            Vector2 spot = GriddleC;
            for (int attempt = 0; attempt < 12; attempt++)
            {
                // Candidates form a 4 by 3 grid, with x at -0.36, -0.23, -0.10 and 0.03 and z at
                // 0.14, 0.03 and -0.08. The first candidate with no griddle patty within 2.1 radii
                // (0.0945) is taken; if none is free, the patty goes to the griddle centre.
                Vector2 cand = new Vector2(GriddleC.x - 0.2f + (attempt % 4) * 0.13f, GriddleC.y + 0.1f - (attempt / 4) * 0.11f);
                bool free = true;
                foreach (var pt in patties)
                {
                    if (pt.t != null && pt.onGrill && Vector2.Distance(pt.pos, cand) < PattyR * 2.1f)
                    {
                        free = false;
                        break;
                    }
                }
                if (free) { spot = cand; break; }
            }
            var p = new Patty { pos = spot };
            MakePattyVisual(p);
            patties.Add(p);
            GameAudio.Play("sizzle", 0.55f, Random.Range(0.9f, 1.1f));
        }

        /// <summary>
        /// Builds the patty from separate top and bottom halves so each side can be tinted with its
        /// own cook level; the gauge is a sibling node, not a child, so it does not turn when the
        /// patty flips.
        /// </summary>
        void MakePattyVisual(Patty pt)
        {
            pt.t = JobKit.Node(transform, "Patty", new Vector3(pt.pos.x, GriddleY, pt.pos.y));
            var top = JobKit.MeshAt(pt.t, "Top", JobKit.Lathe("pattyhalfT", new[] { new Vector2(PattyR, 0), new Vector2(PattyR, 0.006f), new Vector2(0.0405f, 0.007f) }, 20), JobKit.Mat(Color.white, 0.35f), new Vector3(0, 0.007f, 0));
            var bot = JobKit.MeshAt(pt.t, "Bottom", JobKit.Lathe("pattyhalfB", new[] { new Vector2(0.0405f, 0), new Vector2(PattyR, 0.001f), new Vector2(PattyR, 0.007f) }, 20), JobKit.Mat(Color.white, 0.35f), Vector3.zero);
            pt.topR = top.GetComponent<Renderer>();
            pt.botR = bot.GetComponent<Renderer>();

            if (Interactive)
            {
                // Only interactive instances get a gauge; UpdateVisuals and RemovePatty check it
                // for null.
                pt.gauge = JobKit.Node(transform, "Gauge", Vector3.zero);
                var bg = JobKit.Mat(new Color(0.1f, 0.1f, 0.1f), 0.2f);
                JobKit.Box(pt.gauge, "Bg", bg, Vector3.zero, new Vector3(0.09f, 0.002f, 0.012f));
                JobKit.Box(pt.gauge, "Med", JobKit.Glow(new Color(1f, 0.85f, 0.3f), 0.6f), new Vector3(0.0040909126f, 0.0012f, 0), new Vector3(0.016363638f, 0.001f, 0.01f));
                JobKit.Box(pt.gauge, "Well", JobKit.Glow(new Color(0.75f, 0.45f, 0.2f), 0.6f), new Vector3(0.020454548f, 0.0012f, 0), new Vector3(0.016363638f, 0.001f, 0.01f));
                // The dot slides along the 0.09-wide bar; the Well box spans cook 0.7 to 0.9 on
                // the bar's scale.
                pt.gaugeMark = JobKit.Box(pt.gauge, "Dot", JobKit.Glow(Color.white, 1.2f), Vector3.zero, new Vector3(0.006f, 0.004f, 0.016f));
                JobKit.NoShadows(pt.gauge);
            }
        }

        /// <summary>
        /// Release decides what the press was: a click on a griddle patty flips it, and a lifted
        /// patty is placed according to where it is dropped.
        /// </summary>
        void Release(Vector2 p)
        {
            var pt = dragging;
            dragging = null;
            if (pt == null) return;
            if (pt.onGrill)
            {
                // A short click swaps the two sides, so the side that was up now cooks. flipT 0
                // starts the animation, and smoked is reset to match the new downward side.
                if (pressedOnPatty && (p - pressAt).magnitude < 0.015f)
                {
                    (pt.down, pt.up) = (pt.up, pt.down);
                    pt.flipT = 0f;
                    pt.smoked = pt.down > 1.0f;
                    GameAudio.Play("flip", 0.5f, Random.Range(0.92f, 1.1f));
                }
                return;
            }
            // Drop targets are tried in order: the board, the trash within 0.07, the griddle inset
            // 0.03 on each side, and otherwise back to where the patty was picked up.
            if (Inside(p, BoardC, new Vector2(0.26f, 0.3f)))
            {
                if (board.Count == 0) Say("Bun first!", true);
                // The patty keeps both cook levels on the board for scoring, and its live object
                // is removed.
                board.Add(new Layer { item = Item.Patty, a = pt.down, b = pt.up });
                RemovePatty(pt);
                GameAudio.Play("pop", 0.4f);
                RebuildBoard();
            }
            else if (Vector2.Distance(p, TrashC) < 0.07f)
            {
                RemovePatty(pt);
                GameAudio.Play("drop", 0.4f);
            }
            else if (Inside(p, GriddleC, GriddleSize - Vector2.one * 0.06f))
            {
                pt.pos = p;
                pt.onGrill = true;
                GameAudio.Play("sizzle", 0.35f);
            }
            else
            {
                pt.pos = dragFrom;
                pt.onGrill = true;
            }
        }

        /// <summary>
        /// Destroys the patty's visual and gauge and drops it from the list, taking its cook state
        /// with it.
        /// </summary>
        void RemovePatty(Patty p)
        {
            if (p.t != null) Destroy(p.t.gameObject);
            if (p.gauge != null) Destroy(p.gauge.gameObject);
            patties.Remove(p);
        }

        /// <summary>
        /// Throws away all board visuals and builds the stack again from board, summing item
        /// heights so each layer sits on the one below.
        /// </summary>
        void RebuildBoard()
        {
            foreach (var v in boardVisuals)
                if (v != null) Destroy(v.gameObject);
            boardVisuals.Clear();
            float h = 0f;
            foreach (var layer in board)
            {
                var v = ItemVisual(layer.item, boardRoot);
                v.localPosition += new Vector3(0, h, 0);
                if (layer.item == Item.Patty)
                {
                    // A board patty is tinted by its darker side.
                    foreach (var r in v.GetComponentsInChildren<Renderer>())
                        JobKit.Tint(r, CookColor(Mathf.Max(layer.a, layer.b)));
                }
                h += ItemHeight(layer.item);
                boardVisuals.Add(v);
            }
        }

        /// <summary>
        /// Scores the board against the oldest open ticket and then clears it; with no ticket or
        /// fewer than two layers, it only shows a message.
        /// </summary>
        void Serve()
        {
            int ti = ActiveTicket();
            if (ti < 0) { Say("No tickets waiting.", false); return; }
            if (board.Count < 2) { Say("Build the burger on the board first.", true); GameAudio.Play("error", 0.4f); return; }
            var order = tickets[ti];
            var made = new List<Item>();
            foreach (var l in board) made.Add(l.item);

            // The stack score compares item order only, not cook levels.
            float stackScore = Similarity(order.stack, made);

            // patties: the patty on the board should be in the ticket's band
            float cookScore = 0f;
            int pattyCount = 0;
            float lo = BandLo(order.well), hi = BandHi(order.well);
            foreach (var l in board)
            {
                if (l.item != Item.Patty) continue;
                pattyCount++;
                // Each patty scores the mean of its two sides against the band. Several patties
                // are averaged, and a board with no patty scores 0.
                cookScore += SideScore(l.a, lo, hi) * 0.5f + SideScore(l.b, lo, hi) * 0.5f;
            }
            cookScore = pattyCount > 0 ? cookScore / pattyCount : 0f;
            // SpeedScore gets the time taken, the allowed time and 2.2 times that, for example 54
            // and 118.8 seconds for a four-layer rank-0 ticket.
            float speed = SpeedScore(Elapsed - order.issuedAt, AllowedTime(order), AllowedTime(order) * 2.2f);

            scoreDone += cookScore;
            scoreOrder += stackScore;
            scoreSpeed += speed;

            order.served = true;
            tickets[ti] = order;
            served++;
            board.Clear();
            RebuildBoard();

            int tip = 0;
            // A tip needs a near-perfect stack and well-cooked patties and is 2, plus 2 if quick,
            // plus Rank, so a fast rank-1 burger tips 5. Being stoned adds 2 to any serve.
            if (stackScore > 0.9f && cookScore > 0.75f) tip = 2 + (speed > 0.7f ? 2 : 0) + Rank;
            if (Stoned > 0.2f) tip += 2;
            Tips += tip;
            GameAudio.Play("bell", 0.7f);
            // Messages report the worst problem first: the order, then the cooking.
            if (stackScore < 0.7f) Say("That's not what they ordered...", true);
            else if (cookScore < 0.5f) Say(pattyCount == 0 ? "Where's the patty?!" : "The customer sends their compliments... to the vet.", true);
            else Say(tip > 0 ? $"Order up!  +${tip} tip" : "Order up!", false);
        }

        /// <summary>1 inside the band, tapering to 0 a quarter outside it.</summary>
        static float SideScore(float c, float lo, float hi)
        {
            // For medium (0.5 to 0.7), a side at 0.4 misses by 0.1 and scores 1 - 0.1/0.25 = 0.6;
            // a side at 0.95 or above scores 0.
            if (c >= lo && c <= hi) return 1f;
            float miss = c < lo ? lo - c : c - hi;
            return Mathf.Clamp01(1f - miss / 0.25f);
        }

        /// <summary>
        /// Longest common subsequence of the two item lists, divided by the longer length, so
        /// missing, extra and out-of-order layers all lower it. Wanted [bun, patty, cheese, bun]
        /// against made [bun, cheese, patty, bun] keeps 3 in order and scores 3/4 = 0.75.
        /// </summary>
        static float Similarity(List<Item> want, List<Item> made)
        {
            int n = want.Count, m = made.Count;
            var dp = new int[n + 1, m + 1];
            for (int i = 1; i <= n; i++)
                for (int j = 1; j <= m; j++)
                    dp[i, j] = want[i - 1] == made[j - 1] ? dp[i - 1, j - 1] + 1 : Mathf.Max(dp[i - 1, j], dp[i, j - 1]);
            return dp[n, m] / (float)Mathf.Max(n, m);
        }

        /// <summary>
        /// tool is the local cursor or, when there is none, the network cursor.
        /// </summary>
        void UpdateVisuals(float dt, Vector2 tool)
        {
            // spatula
            spatula.localPosition = Vector3.Lerp(spatula.localPosition, new Vector3(tool.x + 0.01f, 0.045f, tool.y - 0.03f), JobKit.Ease(25f, dt));
            foreach (var pt in patties)
            {
                if (pt.t == null) continue;
                // During a flip the patty rises on a sine arc to 0.05 at the halfway point and
                // turns 180 degrees about x; a lifted patty floats at 0.04.
                float lift = pt.onGrill ? Mathf.Sin(pt.flipT * Mathf.PI) * 0.05f : 0.04f;
                pt.t.localPosition = Vector3.Lerp(pt.t.localPosition, new Vector3(pt.pos.x, GriddleY + lift, pt.pos.y), JobKit.Ease(30f, dt));
                pt.t.localRotation = Quaternion.Euler(pt.flipT < 1f ? pt.flipT * 180f : 0f, 0f, 0f);
                // The cook levels are already swapped when the flip starts, so until halfway the
                // faces still show the old sides; they trade colours at the midpoint, when the
                // patty is edge-on.
                JobKit.Tint(pt.topR, CookColor(pt.flipT < 0.5f ? pt.down : pt.up));
                JobKit.Tint(pt.botR, CookColor(pt.flipT < 0.5f ? pt.up : pt.down));

                if (pt.gauge != null)
                {
                    pt.gauge.gameObject.SetActive(pt.onGrill);
                    pt.gauge.localPosition = new Vector3(pt.pos.x, 0.021f, pt.pos.y - PattyR - 0.014f);
                    // The dot maps down from 0 to 1.1 onto the bar, so down 0.55 puts it at the
                    // centre.
                    pt.gaugeMark.localPosition = new Vector3(-0.045f + 0.09f * Mathf.Clamp01(pt.down / 1.1f), 0.002f, 0);
                }
            }
        }

        void Hud()
        {
            int active = ActiveTicket();
            // The counter stops at ticketCount instead of reading one past it after the last
            // serve.
            counter = $"Ticket {Mathf.Min(served + 1, ticketCount)}/{ticketCount}";
            progress = served / (float)ticketCount;
            cardTitle = "Tickets";
            var sb = new StringBuilder();
            for (int i = 0; i < tickets.Count; i++)
            {
                var t = tickets[i];
                if (t.served) continue;
                // Time left counts down from AllowedTime and shows as late once negative; the list
                // number is the ticket's index plus one, which stays fixed while served tickets
                // are skipped.
                float left = AllowedTime(t) - (Elapsed - t.issuedAt);
                string timer = left >= 0f ? $"{Mathf.CeilToInt(left)}s" : "<color=#c0392b>late</color>";
                sb.Append(i == active ? "<b>> " : "   ").Append($"#{i + 1}  {(t.well ? "WELL DONE" : "MEDIUM")}  {timer}").Append(i == active ? "</b>" : "").Append('\n');
                sb.Append("      ");
                for (int k = 0; k < t.stack.Count; k++) sb.Append(ItemNames[(int)t.stack[k]]).Append(k < t.stack.Count - 1 ? ", " : "");
                sb.Append("\n\n");
            }
            // An empty card means no open tickets: either waiting for the timer or all tickets
            // issued.
            if (sb.Length == 0) sb.Append(issued < ticketCount ? "Waiting for the next order..." : "All done!");
            card = sb.ToString();

            if (dragging != null && !dragging.onGrill) instruction = "Drop it on the <b>board</b> (or the bin if it's burnt)";
            else if (active < 0) instruction = "Next ticket's coming - get a patty on";
            else if (board.Count == 0) instruction = "Patties on from the <b>tray</b>, click a patty to <b>flip</b>, click <b>Buns</b> to start the burger";
            else instruction = "Stack it in the ticket's order, then ring the <b>bell</b>  (right click: take the top off)";
        }

        // ----------------------------------------------------------------- net

        public override void Write(NetworkWriter w)
        {
            // Sends the cursor, up to eight patties and the board's item list; Read consumes the
            // same fields in the same order, so the two must change together.
            w.WriteVector2(cursor);
            w.WriteByte((byte)Mathf.Min(patties.Count, 8));
            for (int i = 0; i < patties.Count && i < 8; i++)
            {
                var pt = patties[i];
                w.WriteVector2(pt.pos);
                // Cook levels are divided by 1.2 here and multiplied back in Read, so both ends
                // share the scale.
                w.WriteByte(JobKit.Pack01(pt.down / 1.2f));
                w.WriteByte(JobKit.Pack01(pt.up / 1.2f));
                // Bit 0 is onGrill; bit 1 means a flip is in progress.
                w.WriteByte((byte)((pt.onGrill ? 1 : 0) | (pt.flipT < 1f ? 2 : 0)));
            }
            // Only item kinds go out for the board; cook levels stay local.
            w.WriteByte((byte)board.Count);
            foreach (var l in board) w.WriteByte((byte)l.item);
        }

        public override void Read(NetworkReader r)
        {
            // Runs on watchers: grows or shrinks the patty list to the sent count, then reads each
            // patty's fields into it.
            netCursor = r.ReadVector2();
            int n = r.ReadByte();
            while (patties.Count < n)
            {
                var pt = new Patty();
                MakePattyVisual(pt);
                patties.Add(pt);
            }
            while (patties.Count > n) RemovePatty(patties[patties.Count - 1]);
            for (int i = 0; i < n; i++)
            {
                var pt = patties[i];
                pt.pos = r.ReadVector2();
                pt.down = JobKit.Unpack01(r.ReadByte()) * 1.2f;
                pt.up = JobKit.Unpack01(r.ReadByte()) * 1.2f;
                byte flags = r.ReadByte();
                pt.onGrill = (flags & 1) != 0;
                // A flip flag restarts the local flip animation only if none is running, so
                // repeated packets during one flip do not restart it.
                if ((flags & 2) != 0 && pt.flipT >= 1f) pt.flipT = 0f;
            }
            int bc = r.ReadByte();
            // The board is rebuilt only when the count or any item differs, so unchanged packets
            // keep the existing visuals; received patties get 0.7 on both sides for their tint.
            bool changed = bc != board.Count;
            var items = new Item[bc];
            for (int i = 0; i < bc; i++)
            {
                items[i] = (Item)r.ReadByte();
                if (!changed && board[i].item != items[i]) changed = true;
            }
            if (changed)
            {
                board.Clear();
                foreach (var it in items) board.Add(new Layer { item = it, a = 0.7f, b = 0.7f });
                RebuildBoard();
            }
        }

        /// <summary>
        /// Watchers only advance flip animations and redraw; cook levels and positions come from
        /// Read.
        /// </summary>
        public override void Watch(float dt)
        {
            foreach (var pt in patties) pt.flipT = Mathf.MoveTowards(pt.flipT, 1f, dt * 4f);
            UpdateVisuals(dt, netCursor);
        }

        /// <summary>
        /// Ends the game at once with every score part and the total set to score01.
        /// </summary>
        public void DevFinish(float score01)
        {
            for (int i = 0; i < Parts.Length; i++) Parts[i] = score01;
            Score = score01;
            Done = true;
        }

        // ------------------------------------------------------------- dev view

        /// <summary>Index of the ticket currently being worked on (-1 if none).</summary>
        public int DevOpenTicket { get { return ActiveTicket(); } }
        /// <summary>
        /// True only when an open ticket exists and wants well done.
        /// </summary>
        public bool DevTicketWell { get { return ActiveTicket() >= 0 && tickets[ActiveTicket()].well; } }
        /// <summary>Item order of the open ticket, as item numbers (bottom bun first).</summary>
        public List<int> DevTicketStack
        {
            get
            {
                var r = new List<int>();
                int i = ActiveTicket();
                if (i >= 0) foreach (var it in tickets[i].stack) r.Add((int)it);
                return r;
            }
        }
        public int DevPattyCount { get { return patties.Count; } }
        public float DevPattyDown(int i) { return patties[i].down; }
        public float DevPattyUp(int i) { return patties[i].up; }
        public Vector2 DevPattyPos(int i) { return patties[i].pos; }
        public int DevServed { get { return served; } }
        public static Vector2 DevTray { get { return TrayC; } }
        public static Vector2 DevBoard { get { return BoardC; } }
        public static Vector2 DevBell { get { return BellC; } }
        /// <summary>
        /// Maps an item number to its bin's centre: both bun values go to the bun bin, and items 3
        /// to 6 map to bins 1 to 4.
        /// </summary>
        public static Vector2 DevBin(int item)
        {
            switch (item)
            {
                case 1: case 7: return new Vector2(BinX(0), BinZ);
                default: return new Vector2(BinX(item - 2), BinZ);
            }
        }

        /// <summary>Patties at several cook levels plus a built burger, for visual review.</summary>
        public void DevStage()
        {
            // Each row is one patty's down and up cook levels; AddPatty places each patty on the
            // next free griddle spot before its levels are set.
            float[,] cooks = { { 0.62f, 0.66f }, { 0.35f, 0.0f }, { 0.78f, 0.74f }, { 0.12f, 0.0f } };
            for (int i = 0; i < cooks.GetLength(0); i++)
            {
                AddPatty();
                var pt = patties[patties.Count - 1];
                pt.down = cooks[i, 0];
                pt.up = cooks[i, 1];
            }
            board.Clear();
            board.Add(new Layer { item = Item.BunBottom });
            board.Add(new Layer { item = Item.Patty, a = 0.72f, b = 0.7f });
            board.Add(new Layer { item = Item.Cheese });
            board.Add(new Layer { item = Item.Lettuce });
            RebuildBoard();
        }
    }
}
