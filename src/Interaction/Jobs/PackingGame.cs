/*
 * Runs a box-packing job as a JobGame. Build generates four solvable orders and builds the first
 * box. Each frame, Play drives one order through the stages Pack, Flaps, Tape, Label and Ship,
 * then moves to the next order. After the last order it averages the per-order sums into Parts and
 * Score. Placement is checked on a cell grid, FinishPacking grades wall contact and gaps, and
 * UpdateVisuals eases the meshes toward the shared state every frame. Write and Read serialize the
 * current order's state so watchers can render it through Watch. BuildOrder must run whenever
 * current changes because it resets the per-order state.
 */
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.World;

namespace WeedGame.Interaction.Jobs
{
    /// <summary>Shipping (cozy): pack each household's order from a shape list into the shipping box - drag
    /// the shapes in and turn them with right-click. Items boxed as "FRAGILE" have to land off the walls
    /// (where they'd be jostled), and the leftover space should stay in one place (it's what keeps the slack).
    /// Then pull the tape along the seam and stick on the label that names the right address.
    /// The fragile count rises with rank.</summary>
    public class PackingGame : JobGame, IDevFinish
    {
        // A shipping cell is 6.8 cm on a side (a unit is a meter), so a 12-cell order is a
        // small cardboard box and every square is a real item.
        private const float C = 0.068f;
        /// <summary>
        /// Wall height of the box. It is also the plane the cursor is projected onto outside the
        /// Pack stage, and the lid height used by the tape, the flaps and a stuck label.
        /// </summary>
        private const float WallH = 0.13f;

        // The box in the middle, the label tray off to the right.
        private static readonly Vector2 BoxC = new Vector2(0.06f, 0.02f);
        /// <summary>
        /// Only the x component is read: it places the tray box, and LabelHome spreads the three
        /// labels along z at that x.
        /// </summary>
        private static readonly Vector2 LabelsX = new Vector2(0.50f, 0.00f);   // label tray: that's x,z on the board

        // Square-cell polyomino shapes. 8 in the pool.
        private static readonly Vector2Int[][] Shapes =
        {
            new[] { new Vector2Int(0, 0) },
            new[] { new Vector2Int(0, 0), new Vector2Int(1, 0) },
            new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(2, 0) },
            new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(1, 1) },
            new[] { new Vector2Int(0, 0), new Vector2Int(0, 1), new Vector2Int(1, 0) },
            new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(2, 0), new Vector2Int(2, 1) },
            new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(2, 0), new Vector2Int(1, 1) },
            new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(1, 1), new Vector2Int(2, 1) },
        };

        /// <summary>
        /// Indexed by shape number in the same order as Shapes. A fragile piece shows the
        /// FragileNames entry at the same index instead.
        /// </summary>
        private static readonly string[] ShapeNames = { "Mug", "Books", "Umbrella", "Kettle", "Desk lamp", "Guitar stand", "Toy robot", "Chair kit" };
        private static readonly string[] FragileNames = { "Vase", "Wine glasses", "Snow globes", "Glass teapot", "Lava lamp", "Mirror", "Glass robot", "Crystal set" };
        /// <summary>
        /// One colour per shape index. Fragile pieces ignore this and use a shared pale blue glassy
        /// material.
        /// </summary>
        private static readonly Color[] ShapeColors =
        {
            new Color(0.85f, 0.4f, 0.3f), new Color(0.3f, 0.5f, 0.75f), new Color(0.2f, 0.6f, 0.45f), new Color(0.9f, 0.75f, 0.3f),
            new Color(0.6f, 0.4f, 0.7f), new Color(0.55f, 0.35f, 0.2f), new Color(0.95f, 0.55f, 0.2f), new Color(0.45f, 0.45f, 0.5f),
        };
        /// <summary>
        /// MakeOrder draws three distinct entries per order without replacement, so this list needs
        /// at least three.
        /// </summary>
        private static readonly string[] Places = { "Harbor Road", "Main Street", "Sunset Lane", "Beach Road", "Town Hall", "Sunset Peak", "Market St", "Lighthouse" };

        /// <summary>
        /// One item on the order. rot is a quarter-turn count from 0 to 3, and origin is the grid
        /// cell that the shape's (0,0) cell lands on. origin is only meaningful while placed is
        /// true.
        /// </summary>
        private class Piece
        {
            public int shape; public bool fragile; public int rot;
            public bool placed; public Vector2Int origin;
            public int slot;                       // where it sits on the order sheet before it's packed
            /// <summary>
            /// solOrigin and solRot record where the generator put this piece. The starting rot is
            /// rolled separately, so the piece usually arrives turned differently from its
            /// solution.
            /// </summary>
            public Vector2Int solOrigin; public int solRot;     // a known-good placement (dev only)
            public Transform t;
            /// <summary>
            /// One transform per shape cell, in the same order as Shapes[shape], so index i here
            /// always matches cell i of the shape.
            /// </summary>
            public readonly List<Transform> cells = new List<Transform>();
        }

        /// <summary>
        /// w and h are the grid size in cells. place always equals labels[rightLabel].
        /// </summary>
        private class Order
        {
            public int w, h;
            public readonly List<Piece> pieces = new List<Piece>();
            public string place;
            public string[] labels;             // three stick-on labels; one names the right place
            public int rightLabel;
        }

        /// <summary>
        /// Holds the four orders from Build.
        /// </summary>
        private readonly List<Order> orders = new List<Order>();
        /// <summary>
        /// Index of the order being worked. After the last box ships it equals orders.Count, which
        /// is why O clamps.
        /// </summary>
        private int current;

        /// <summary>
        /// The declaration order matters: UpdateVisuals tests stage &gt;= Flaps, and Hud tests
        /// stage &lt;= Tape. The byte base lets Write send the stage as one byte.
        /// </summary>
        private enum Stage : byte { Pack, Flaps, Tape, Label, Ship, Finished }
        private Stage stage;
        /// <summary>
        /// Seconds since the current stage began. It is reset at every transition and drives the
        /// timed Flaps and Ship stages.
        /// </summary>
        private float stageT;

        /// <summary>
        /// The piece being dragged, or null. The piece's placed flag is cleared while it is held.
        /// </summary>
        private Piece held;
        private int grabCell;                       // which cell of the shape the player grabbed (its anchor)
        /// <summary>
        /// cursor is the board-plane x,z point under the pointer this frame. netCursor is the same
        /// point as received from the network, for Watch. hasCursor is false when the projection
        /// failed.
        /// </summary>
        private Vector2 cursor;
        private Vector2 netCursor;
        private bool hasCursor;

        /// <summary>
        /// NaN means no tape has been laid on this box. Write sends NaN as -9 and Read maps it
        /// back.
        /// </summary>
        private float tapeStart = float.NaN;
        private float tapeEnd;
        /// <summary>
        /// Accumulated sideways error: each forward step adds the distance from the seam times the
        /// step length, so tapeDev divided by the tape length is the average offset.
        /// </summary>
        private float tapeDev;
        private int tapeSamples;
        private bool taping;

        private readonly Transform[] labelT = new Transform[3];
        /// <summary>
        /// -1 means no label is held or stuck. labelPos is shared: it is the drag point while a
        /// label is held and the resting point once it sticks.
        /// </summary>
        private int labelHeld = -1;
        private int labelStuck = -1;
        private Vector2 labelPos;

        /// <summary>
        /// Each order adds a score from 0 to 1 to each sum. The finish step divides each sum by the
        /// order count.
        /// </summary>
        private float packSum, tapeSum, labelSum;
        /// <summary>
        /// Fragile pieces left touching a wall, counted over all orders.
        /// </summary>
        private int fragileHits;

        private Transform boxRoot;
        private Transform flapL, flapR;
        private readonly List<Transform> ghostCells = new List<Transform>();
        private Transform ghostRoot;
        private Transform tapeGun, tapeStrip, labelSpot;
        private Material ghostOk, ghostBad, peanuts;

        /// <summary>
        /// Label card size in board units. LabelY is the plane height used to pick cards off the
        /// tray.
        /// </summary>
        private const float LabelW = 0.13f, LabelD = 0.09f, LabelY = 0.010f;

        /// <summary>
        /// Generates all four orders before any mesh exists, then builds the shared tray, the ghost
        /// materials and the tape gun, and finally the first box via BuildOrder.
        /// </summary>
        protected override void Build()
        {
            // Per rank: the shape pool, the box size and how many fragile items each order holds.
            int n = 4;
            // Rank 0 draws from the four simplest shapes, rank 1 adds the next two, and other
            // ranks use all eight.
            int[] pool = Rank == 0 ? new[] { 0, 1, 2, 3 } : Rank == 1 ? new[] { 0, 1, 2, 3, 4, 5 } : new[] { 0, 1, 2, 3, 4, 5, 6, 7 };
            for (int i = 0; i < n; i++)
            {
                // Rank 0 uses 5×4 boxes and only its third order gets one fragile item. Rank 1
                // uses 6×4 boxes with one fragile item per order. Rank 2 uses 6×5 boxes with two
                // fragile items per order.
                orders.Add(MakeOrder(Rank == 0 ? 5 : 6, Rank == 2 ? 5 : 4, pool, Rank == 0 ? (i == 2 ? 1 : 0) : Rank));
            }

            var tray = JobKit.Mat(new Color(0.55f, 0.56f, 0.58f), 0.3f);
            // A dark mat under the order stack; the grey label tray sits beside the box.
            JobKit.Box(transform, "Mat", JobKit.Mat(new Color(0.22f, 0.30f, 0.26f), 0.2f), new Vector3(-0.51f, 0.002f, -0.02f), new Vector3(0.46f, 0.004f, 0.78f));
            JobKit.Box(transform, "LabelTray", tray, new Vector3(LabelsX.x, 0.003f, 0f), new Vector3(0.20f, 0.006f, 0.52f));
            // ShowGhost switches every ghost cell between these two shared materials.
            ghostOk = JobKit.Glow(new Color(0.4f, 1f, 0.5f), 0.5f);
            ghostBad = JobKit.Glow(new Color(1f, 0.35f, 0.3f), 0.5f);
            // FinishPacking uses this material for the filler balls it drops into empty cells.
            peanuts = JobKit.Mat(new Color(0.95f, 0.93f, 0.85f), 0.2f);

            ghostRoot = JobKit.Node(transform, "Ghost");
            // Created once for all orders. UpdateVisuals only shows it during the Tape stage and
            // makes it follow the cursor.
            tapeGun = JobKit.Node(transform, "TapeGun", new Vector3(0.3f, 0.05f, -0.3f));
            JobKit.MeshAt(tapeGun, "Roll", Loft.Torus(0.03f, 0.012f, 1.6f, 24, 10), JobKit.Mat(new Color(0.75f, 0.6f, 0.4f), 0.4f), new Vector3(0, 0.035f, 0), new Vector3(0, 0, 90));
            JobKit.Box(tapeGun, "Frame", JobKit.Mat(new Color(0.85f, 0.2f, 0.15f), 0.4f), new Vector3(0, 0.02f, -0.02f), new Vector3(0.012f, 0.05f, 0.09f));
            JobKit.Box(tapeGun, "Handle", JobKit.Mat(new Color(0.1f, 0.1f, 0.1f), 0.3f), new Vector3(0, 0.06f, -0.05f), new Vector3(0.02f, 0.06f, 0.025f), new Vector3(30f, 0, 0));

            // Builds the box for order 0 and sets stage to Pack.
            BuildOrder();
            tutorialText = "Drag every item on the order into the box - right click (or [R]) turns the one you're holding. " +
                               "Fragile items (blue, red stripe) mustn't touch the walls, and keep the spare space in one gap. " +
                               "Then pull the tape along the seam in one go and stick on the label for the right address.";
        }

        // --- shapes ----------------------------------------------------------
        private static Vector2Int Rot(Vector2Int v, int r)
        {
            // Masking with 3 maps any turn count, including negative ones (-1 & 3 is 3), onto four
            // quarter turns. For (1,0), r=1 gives (0,1), r=2 gives (-1,0) and r=3 gives (0,-1).
            switch (r & 3)
            {
                case 1: return new Vector2Int(-v.y, v.x);
                case 2: return new Vector2Int(-v.x, -v.y);
                case 3: return new Vector2Int(v.y, -v.x);
                default: return v;
            }
        }

        /// <summary>
        /// Returns true only if every rotated cell lands inside the w×h grid on a cell that g marks
        /// as free. Shape cells are offsets from origin.
        /// </summary>
        private static bool Fits(bool[,] g, int w, int h, int shape, int rot, Vector2Int origin)
        {
            foreach (var c in Shapes[shape])
            {
                var p = origin + Rot(c, rot);
                if (p.x < 0 || p.y < 0 || p.x >= w || p.y >= h || g[p.x, p.y]) { return false; }
            }
            return true;
        }

        /// <summary>Builds a solvable order on a w*h box: drops shapes in until it's about three-quarters
        /// full. Each piece goes where it touches the most walls and already placed pieces, so the
        /// pieces pack tightly and a known-good solution exists.</summary>
        private Order MakeOrder(int w, int h, int[] pool, int fragileCount)
        {
            var o = new Order { w = w, h = h };
            var g = new bool[w, h];
            // The cell count to aim for. If Range returns 0.75, a 6×4 box aims at round(24 × 0.75)
            // = 18 cells.
            int target = Mathf.RoundToInt(w * h * Range(0.72f, 0.82f));
            int got = 0, guard = 0;
            var cells = new List<Vector2Int[]>();

            // Stops at the target, after 80 failed attempts, or at 10 pieces. guard only counts
            // failures, not successful placements.
            while (got < target && guard < 80 && o.pieces.Count < 10)
            {
                int shape = pool[Next(pool.Length)];
                int rot = Next(4);
                // Rejects a shape that would overshoot the target by more than one cell. For
                // example, with a target of 18 and 16 cells filled, a 4-cell shape would make 20,
                // which is more than 19, so it is rejected.
                if (got + Shapes[shape].Length > target + 1) { guard++; continue; }

                // Pick among the placements that touch the most walls and filled cells.
                var best = new List<Vector2Int>();
                int bestScore = -1;
                // Rotated offsets can be negative, so an origin outside the box can still put
                // every cell inside it. The three-cell margin covers the widest shape, and Fits
                // rejects any origin whose cells fall outside.
                for (int x = -3; x < w + 3; x++)
                {
                    for (int y = -3; y < h + 3; y++)
                    {
                        var origin = new Vector2Int(x, y);
                        if (!Fits(g, w, h, shape, rot, origin)) { continue; }
                        int score = 0;
                        foreach (var c in Shapes[shape])
                        {
                            var p = origin + Rot(c, rot);
                            foreach (var d in new[] { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down })
                            {
                                var q = p + d;
                                // Each cell side facing a wall or a filled cell scores one point.
                                // A single cell in an empty corner scores 2, and the same cell
                                // wedged into a filled nook can score 4.
                                if (q.x < 0 || q.y < 0 || q.x >= w || q.y >= h || g[q.x, q.y]) { score++; }
                            }
                        }
                        // A higher score clears the tied list, and equal scores join it. One of
                        // the tied origins is then drawn at random.
                        if (score > bestScore) { bestScore = score; best.Clear(); }
                        if (score == bestScore) { best.Add(origin); }
                    }
                }
                // This shape has no legal spot at this rotation, so the attempt counts as a
                // failure.
                if (best.Count == 0) { guard++; continue; }

                var pick = best[Next(best.Count)];
                var placed = new Vector2Int[Shapes[shape].Length];
                for (int i = 0; i < placed.Length; i++)
                {
                    placed[i] = pick + Rot(Shapes[shape][i], rot);
                    g[placed[i].x, placed[i].y] = true;
                }
                got += placed.Length;
                cells.Add(placed);
                // The piece starts the game at a fresh random rotation. The generator's placement
                // is kept as its known solution.
                o.pieces.Add(new Piece { shape = shape, rot = Next(4), solOrigin = pick, solRot = rot });
            }

            // Mark the fragile ones: only pieces whose known-good spot is off the walls, so the order
            // can still be packed without a fragile item touching a wall.
            var offWall = new List<int>();
            for (int i = 0; i < cells.Count; i++)
            {
                bool onWall = false;
                // A piece counts as on a wall if any of its cells lies in the outer ring of the
                // grid.
                foreach (var c in cells[i]) { if (c.x == 0 || c.y == 0 || c.x == w - 1 || c.y == h - 1) { onWall = true; } }
                if (!onWall) { offWall.Add(i); }
            }
            // Marks up to fragileCount distinct pieces. If fewer pieces lie fully off the walls,
            // fewer are marked, and none at all if no piece does.
            for (int k = 0; k < fragileCount && offWall.Count > 0; k++)
            {
                int idx = Next(offWall.Count);
                o.pieces[offWall[idx]].fragile = true;
                offWall.RemoveAt(idx);
            }

            // The selection order IS the order sheet - shuffle it so the right answer is not a prefix
            // of the build order.
            for (int i = o.pieces.Count - 1; i > 0; i--)
            {
                int j = Next(i + 1);
                (o.pieces[i], o.pieces[j]) = (o.pieces[j], o.pieces[i]);
            }
            // slot is the piece's position on the shuffled sheet, and SlotCentre turns it into its
            // staging spot.
            for (int i = 0; i < o.pieces.Count; i++) { o.pieces[i].slot = i; }

            // Works on a copy and removes each pick, so the three labels on a box always name
            // different places.
            var labels = new List<string>(Places);
            o.labels = new string[3];
            for (int i = 0; i < 3; i++)
            {
                int pick = Next(labels.Count);
                o.labels[i] = labels[pick];
                labels.RemoveAt(pick);
            }
            o.rightLabel = Next(3);
            o.place = o.labels[o.rightLabel];
            return o;
        }

        // --- layout ----------------------------------------------------------
        private Order O => orders[Mathf.Clamp(current, 0, orders.Count - 1)];

        /// <summary>
        /// Lower-left corner of the grid in board x,z, with the box centred on BoxC. A 6×4 box
        /// gives (0.06 − 0.204, 0.02 − 0.136) = (−0.144, −0.116).
        /// </summary>
        private Vector2 BoxMin => BoxC - new Vector2(O.w, O.h) * (C / 2f);

        /// <summary>
        /// Cell (0,0) sits half a cell, 0.034, in from BoxMin on each axis.
        /// </summary>
        private Vector2 CellCentre(Vector2Int c) => BoxMin + new Vector2((c.x + 0.5f) * C, (c.y + 0.5f) * C);

        // --- staging grid: two columns on the left, so the player can drag items straight into the box.
        private const float StageX0 = -0.62f, StageDX = 0.21f, StageZ0 = 0.27f, StageDZ = 0.14f;

        /// <summary>
        /// Even slots go in the left column and odd slots in the right, with rows stepping toward
        /// −z. For example, slot 3 is at (−0.62 + 0.21, 0.27 − 0.14) = (−0.41, 0.13).
        /// </summary>
        private Vector2 SlotCentre(int slot) => new Vector2(StageX0 + (slot % 2) * StageDX, StageZ0 - (slot / 2) * StageDZ);

        /// <summary>
        /// Centres the rotated shape's bounding box on its slot and shrinks the spacing to 0.85 to
        /// match the smaller staged cells. For cells (0,0),(1,0),(2,0),(2,1) at rot 0, the bounds
        /// are (0,0)–(2,1), the centre offset is (1, 0.5), and cell 0 lands at the slot centre plus
        /// (−1, −0.5) × 0.85 × C.
        /// </summary>
        private Vector2 StagedCell(Piece p, int i)
        {
            var min = new Vector2Int(99, 99);
            var max = new Vector2Int(-99, -99);
            foreach (var o in Shapes[p.shape]) { var r = Rot(o, p.rot); min = Vector2Int.Min(min, r); max = Vector2Int.Max(max, r); }
            var cOff = new Vector2((min.x + max.x), (min.y + max.y)) * 0.5f;
            var c = Rot(Shapes[p.shape][i], p.rot);
            return SlotCentre(p.slot) + (new Vector2(c.x, c.y) - cOff) * C * 0.85f;
        }

        /// <summary>(Re)builds the box and shape meshes for the current order.</summary>
        private void BuildOrder()
        {
            // Only the box tree is destroyed here. Piece transforms hang off the game root, so
            // callers destroy the previous order's pieces before calling this.
            if (boxRoot != null) { Destroy(boxRoot.gameObject); }
            var o = O;
            boxRoot = JobKit.Node(transform, "Box", new Vector3(BoxC.x, 0f, BoxC.y));
            var m = JobKit.Mat(new Color(0.72f, 0.56f, 0.36f), 0.25f);
            // Floor and four walls.
            float wx = o.w * C, wz = o.h * C;
            JobKit.Box(boxRoot, "Floor", m, new Vector3(0, 0.004f, 0), new Vector3(wx + 0.02f, 0.008f, wz + 0.02f));
            JobKit.Box(boxRoot, "WallN", m, new Vector3(0, WallH / 2f, wz / 2f + 0.006f), new Vector3(wx + 0.024f, WallH, 0.008f));
            JobKit.Box(boxRoot, "WallS", m, new Vector3(0, WallH / 2f, -wz / 2f - 0.006f), new Vector3(wx + 0.024f, WallH, 0.008f));
            JobKit.Box(boxRoot, "WallW", m, new Vector3(-wx / 2f - 0.006f, WallH / 2f, 0), new Vector3(0.008f, WallH, wz + 0.02f));
            JobKit.Box(boxRoot, "WallE", m, new Vector3(wx / 2f + 0.006f, WallH / 2f, 0), new Vector3(0.008f, WallH, wz + 0.02f));
            // Faint grid on the floor so each cell is readable.
            if (Interactive)
            {
                var grid = JobKit.Mat(new Color(0.55f, 0.42f, 0.26f), 0.2f);
                for (int x = 1; x < o.w; x++) { JobKit.Box(boxRoot, "GridX", grid, new Vector3(-wx / 2f + x * C, 0.0085f, 0), new Vector3(0.002f, 0.001f, wz)); }
                for (int y = 1; y < o.h; y++) { JobKit.Box(boxRoot, "GridY", grid, new Vector3(0, 0.0085f, -wz / 2f + y * C), new Vector3(wx, 0.001f, 0.002f)); }
            }
            // Flaps hinge on the north and south walls and fold in to meet over the middle of the box.
            flapL = JobKit.Node(boxRoot, "FlapPivotS", new Vector3(0, WallH, -wz / 2f - 0.006f));
            JobKit.Box(flapL, "Flap", m, new Vector3(0, 0, wz * 0.25f), new Vector3(wx + 0.02f, 0.006f, wz * 0.5f + 0.004f));
            flapR = JobKit.Node(boxRoot, "FlapPivotN", new Vector3(0, WallH, wz / 2f + 0.006f));
            JobKit.Box(flapR, "Flap", m, new Vector3(0, 0, -wz * 0.25f), new Vector3(wx + 0.02f, 0.006f, wz * 0.5f + 0.004f));
            flapL.localRotation = Quaternion.Euler(100, 0, 0);
            flapR.localRotation = Quaternion.Euler(-100, 0, 0);
            // Tape lives along the top seam - a thin tan strip that grows as you drag the gun.
            tapeStrip = JobKit.Box(boxRoot, "Tape", JobKit.Mat(new Color(0.78f, 0.62f, 0.38f), 0.7f), new Vector3(0, WallH + 0.006f, 0), new Vector3(0.001f, 0.002f, 0.05f));
            tapeStrip.gameObject.SetActive(false);
            // Label spot on the lid, marked so the player can see where to stick the address card.
            labelSpot = JobKit.Node(boxRoot, "LabelSpot", new Vector3(wx * 0.22f, WallH + 0.005f, -wz * 0.25f));
            if (Interactive)
            {
                var spotMat = JobKit.Glow(new Color(1f, 1f, 1f), 0.4f);
                JobKit.Box(labelSpot, "L1", spotMat, new Vector3(0, 0f, LabelD * 0.5f), new Vector3(LabelW, 0.001f, 0.004f));
                JobKit.Box(labelSpot, "L2", spotMat, new Vector3(0, 0f, -LabelD * 0.5f), new Vector3(LabelW, 0.001f, 0.004f));
                JobKit.Box(labelSpot, "L3", spotMat, new Vector3(LabelW * 0.5f, 0f, 0), new Vector3(0.004f, 0.001f, LabelD));
                JobKit.Box(labelSpot, "L4", spotMat, new Vector3(-LabelW * 0.5f, 0f, 0), new Vector3(0.004f, 0.001f, LabelD));
            }
            // UpdateVisuals only shows it during the Label stage.
            labelSpot.gameObject.SetActive(false);

            foreach (var p in o.pieces)
            {
                // Parented to the game transform rather than the box, so pieces survive a box
                // rebuild and must be destroyed separately.
                p.t = JobKit.Node(transform, ShapeNames[p.shape]);
                var cm = JobKit.Mat(p.fragile ? new Color(0.6f, 0.85f, 0.95f) : ShapeColors[p.shape], p.fragile ? 0.85f : 0.35f);
                // Gives three heights by shape number: 0.045, 0.057 or 0.069.
                float hgt = 0.045f + (p.shape % 3) * 0.012f;
                for (int i = 0; i < Shapes[p.shape].Length; i++)
                {
                    // Cells are created at the root position. SnapPieces moves them to their
                    // staging spots right after.
                    var cell = JobKit.Box(p.t, "Cell", cm, Vector3.zero, new Vector3(C * 1.001f, hgt, C * 1.001f));
                    if (p.fragile) { JobKit.Box(cell, "Stripe", JobKit.Mat(new Color(0.85f, 0.1f, 0.1f), 0.4f), new Vector3(0, 0.505f, 0), new Vector3(0.9f, 0.02f, 0.25f)); } // red stripe = fragile
                    p.cells.Add(cell);
                }
            }

            // Labels: three address cards on the tray; the right one goes on the box.
            for (int i = 0; i < 3; i++)
            {
                // Removes the previous order's cards before making fresh ones with this order's
                // addresses.
                if (labelT[i] != null) { Destroy(labelT[i].gameObject); }
                labelT[i] = JobKit.Node(transform, "Label", LabelHome(i));
                JobKit.Box(labelT[i], "Paper", JobKit.Mat(new Color(0.97f, 0.97f, 0.94f), 0.3f), Vector3.zero, new Vector3(LabelW, 0.003f, LabelD));
                JobKit.Box(labelT[i], "Bar", JobKit.Mat(new Color(0.1f, 0.1f, 0.1f), 0.3f), new Vector3(0, 0.002f, -0.028f), new Vector3(0.10f, 0.001f, 0.015f));
                JobKit.Text(labelT[i], o.labels[i], new Vector3(0, 0.003f, 0.014f), new Vector3(90, 0, 0), 0.017f, new Color(0.1f, 0.1f, 0.12f));
            }

            // Resets the per-order play state so the new box starts at packing with no tape and no
            // label.
            stage = Stage.Pack; stageT = 0; held = null;
            tapeStart = float.NaN; tapeEnd = 0; tapeDev = 0; tapeSamples = 0;
            labelHeld = labelStuck = -1;
            // Calls PlacePieceVisual with k = 1, which puts pieces straight on their slots instead
            // of easing them in.
            SnapPieces();
        }

        /// <summary>
        /// Card i rests on the tray at z = 0.16, 0 or −0.16.
        /// </summary>
        private static Vector3 LabelHome(int i) => new Vector3(LabelsX.x, 0.008f, 0.16f - i * 0.16f);

        // --- play ------------------------------------------------------------
        protected override void Play(float dt, JobInput input)
        {
            // During packing the pointer is projected at 0.06, near piece height. Later stages
            // project it at lid height. When the projection fails, the stage handlers that check
            // hasCursor do nothing this frame.
            hasCursor = OnPlane(input, stage == Stage.Pack ? 0.06f : WallH, out cursor);
            stageT += dt;
            // Right click, or R on a keyboard if one exists, turns the held piece.
            bool rotate = input.rightPressed ||
                          ((UnityEngine.InputSystem.Keyboard.current != null) && UnityEngine.InputSystem.Keyboard.current.rKey.wasPressedThisFrame);

            switch (stage)
            {
                case Stage.Pack:
                    PlayPack(input, rotate);
                    break;
                case Stage.Flaps:
                    // Timed stage: the flaps finish folding at 0.7 s and taping opens at 0.8 s.
                    if (stageT > 0.8f) { stage = Stage.Tape; stageT = 0; }
                    break;
                case Stage.Tape:
                    PlayTape(input);
                    break;
                case Stage.Label:
                    // Labels are picked up using a point on the low tray plane. Dragging and
                    // dropping then use the lid-plane cursor inside PlayLabel.
                    bool onTray = OnPlane(input, LabelY, out var trayPoint);
                    PlayLabel(input, onTray, trayPoint);
                    break;
                case Stage.Ship:
                    // After the one-second slide-out, the game advances. Old pieces are destroyed
                    // before BuildOrder because they are not under the box.
                    if (stageT > 1.0f)
                    {
                        current++;
                        if (current >= orders.Count) { stage = Stage.Finished; }
                        else { foreach (var p in orders[current - 1].pieces) { if (p.t != null) { Destroy(p.t.gameObject); } } BuildOrder(); GameAudio.Play("message", 0.4f); }
                    }
                    break;
            }

            // Runs for every stage, including Finished, so the meshes keep easing and the HUD
            // keeps updating.
            UpdateVisuals(dt, cursor);
            Hud();

            // The Done check makes this final scoring run once.
            if (stage == Stage.Finished && !Done)
            {
                int n = orders.Count;
                Parts[0] = packSum / n;
                Parts[1] = tapeSum / n;
                Parts[2] = labelSum / n;
                // The time part compares Elapsed against two budgets that scale with the order
                // count. At rank 1 they are 4 × 44 = 176 and 4 × 85 = 340.
                Parts[3] = SpeedScore(Elapsed, n * (40f + Rank * 4f), n * 85f);
                // The weights apply to Parts[0] through Parts[3] in order and sum to 1.
                Score = Weighted(new[] { 0.4f, 0.2f, 0.15f, 0.25f });
                if (Parts[0] > 0.9f && fragileHits == 0) { Tips += 3; }
                Note = JobCatalog.IsNight(JobCatalog.Hour(DayNightCycle.CurrentT)) ? "Night shift: +20% on the base pay." : fragileHits > 0 ? "Something in one of those boxes is going to arrive in pieces." : null;
                Done = true;
            }
        }

        /// <summary>
        /// A press with no piece held tries to grab one. While the button is held, the piece can be
        /// turned and a ghost shows where it would land. Releasing drops it.
        /// </summary>
        private void PlayPack(JobInput input, bool rotate)
        {
            if (!hasCursor) { return; }
            if (held == null && input.pressed) { Grab(cursor); }

            if (held == null) { return; }
            // Cycles the turn count 0→1→2→3→0.
            if (rotate) { held.rot = (held.rot + 1) & 3; GameAudio.Play("click", 0.3f, 1.2f); }
            // On release the drop happens immediately, and no ghost is drawn that frame.
            if (!input.held) { Drop(); return; }
            var origin = HeldOrigin(cursor);
            bool ok = CanPlace(held, origin, out bool touchesWall);
            ShowGhost(held, origin, ok, touchesWall);
        }

        /// <summary>
        /// Picks the single nearest cell centre across all pieces, whether in the box or on the
        /// sheet, within three-quarters of a cell (0.051). grabCell remembers which cell was taken
        /// so that cell stays under the hand.
        /// </summary>
        private void Grab(Vector2 p)
        {
            // The piece with a cell nearest the cursor, whether it's in the box or still on the sheet.
            float best = C * 0.75f;
            foreach (var pc in O.pieces)
            {
                for (int i = 0; i < Shapes[pc.shape].Length; i++)
                {
                    float d = Vector2.Distance(pc.placed ? CellCentre(pc.origin + Rot(Shapes[pc.shape][i], pc.rot)) : StagedCell(pc, i), p);
                    if (d < best) { best = d; held = pc; grabCell = i; }
                }
            }
            // Taking a piece out of the box clears placed. If it is then dropped somewhere
            // invalid, it stays unplaced and eases back to its sheet slot.
            if (held != null) { held.placed = false; GameAudio.Play("pickup", 0.35f); }
        }

        /// <summary>Where the piece's origin would land if dropped under the cursor, snapped to the grid,
        /// so that the grabbed cell (grabCell) stays under the hand.</summary>
        private Vector2Int HeldOrigin(Vector2 p)
        {
            // Converts the cursor to grid units, floors it to the cell underneath, and subtracts
            // the grabbed cell's rotated offset. For example, a cursor 0.15 and 0.05 past BoxMin
            // lies in cell (2,0). If grabCell has offset (1,0) at rot 0, the origin is (1,0).
            var g = (p - BoxMin) / C;
            var anchor = new Vector2Int(Mathf.FloorToInt(g.x), Mathf.FloorToInt(g.y));
            return anchor - Rot(Shapes[held.shape][grabCell], held.rot);
        }

        /// <summary>
        /// Fails if any cell leaves the grid or lands on a cell of another placed piece. Touching a
        /// wall never blocks placement. touchesWall is only complete when the method returns true.
        /// </summary>
        private bool CanPlace(Piece piece, Vector2Int origin, out bool touchesWall)
        {
            touchesWall = false;
            var o = O;
            foreach (var c in Shapes[piece.shape])
            {
                var p = origin + Rot(c, piece.rot);
                if (p.x < 0 || p.y < 0 || p.x >= o.w || p.y >= o.h) { return false; }
                if (p.x == 0 || p.y == 0 || p.x == o.w - 1 || p.y == o.h - 1) { touchesWall = true; }
                foreach (var other in o.pieces)
                {
                    if (other == piece || !other.placed) { continue; }
                    foreach (var oc in Shapes[other.shape])
                    {
                        if (other.origin + Rot(oc, other.rot) == p) { return false; }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The drop point comes from the cursor on release, not from the last ghost.
        /// </summary>
        private void Drop()
        {
            var piece = held;
            var origin = HeldOrigin(cursor);
            held = null;
            ClearGhost();
            // Wall contact is allowed here, only warned about. The cost is applied later in
            // FinishPacking.
            if (CanPlace(piece, origin, out bool wall))
            {
                piece.placed = true;
                piece.origin = origin;
                GameAudio.Play("drop", 0.35f, 1.2f);
                if (piece.fragile && wall) { Say("Careful - fragile things shouldn't touch the walls!", true); }

                bool allDone = true;
                foreach (var p in O.pieces) { if (!p.placed) { allDone = false; } }
                // Packing ends as soon as the last piece goes in.
                if (allDone) { FinishPacking(); }
            }
            else if (Vector2.Distance(cursor, BoxC) < Mathf.Max(O.w, O.h) * C * 0.6f)
            {
                Say("It doesn't fit there - right click turns it.", true);
            }
        }

        /// <summary>
        /// Grades the finished box from the final positions. It counts fragile pieces touching the
        /// outer ring and counts connected empty regions using four-way neighbours.
        /// </summary>
        private void FinishPacking()
        {
            var o = O;
            var filled = new bool[o.w, o.h];
            int fragileTouch = 0;
            foreach (var p in o.pieces)
            {
                bool touch = false;
                foreach (var c in Shapes[p.shape])
                {
                    var cell = p.origin + Rot(c, p.rot);
                    filled[cell.x, cell.y] = true;
                    if (cell.x == 0 || cell.y == 0 || cell.x == o.w - 1 || cell.y == o.h - 1) { touch = true; }
                }
                if (p.fragile && touch) { fragileTouch++; }
            }

            // Leftover space: count the separate gaps by flooding each one.
            int holes = 0;
            var seen = new bool[o.w, o.h];
            for (int x = 0; x < o.w; x++)
            {
                for (int y = 0; y < o.h; y++)
                {
                    if (filled[x, y] || seen[x, y]) { continue; }
                    // Each unseen empty cell starts a new region. The flood marks everything
                    // reachable, so the outer loop never counts that region again.
                    holes++;
                    var stack = new Stack<Vector2Int>();
                    stack.Push(new Vector2Int(x, y)); seen[x, y] = true;
                    while (stack.Count > 0)
                    {
                        var c = stack.Pop();
                        foreach (var d in new[] { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down })
                        {
                            var q = c + d;
                            if (q.x >= 0 && q.y >= 0 && q.x < o.w && q.y < o.h && !filled[q.x, q.y] && !seen[q.x, q.y])
                            { seen[q.x, q.y] = true; stack.Push(q); }
                        }
                    }
                }
            }
            fragileHits += fragileTouch;
            // The first gap is free, each extra gap costs 0.12, and each fragile piece on a wall
            // costs 0.35. For example, three gaps and one fragile touch give 1 − 0.24 − 0.35 =
            // 0.41. A completely full box has 0 gaps, which Max turns into no penalty.
            float s = Mathf.Clamp01(1f - Mathf.Max(0, holes - 1) * 0.12f - fragileTouch * 0.35f);
            packSum += s;

            // Moves on to the timed flap animation whatever the score.
            stage = Stage.Flaps; stageT = 0;
            GameAudio.Play("pop", 0.5f);
            Say(s >= 0.95f ? "Neat pack!" : fragileTouch > 0 ? "Hmm, that glass is against the wall..." : "Bit gappy, but it'll do.", s < 0.7f);

            // fill the gaps with peanuts so it doesn't look empty
            for (int x = 0; x < o.w; x++)
            {
                for (int y = 0; y < o.h; y++)
                {
                    if (filled[x, y]) { continue; }
                    // The filler goes under the box root in its centred local space, so it slides
                    // away with the box and is destroyed on the next rebuild.
                    JobKit.Ball(boxRoot, "Peanuts", peanuts, new Vector3(-o.w * C * 0.5f + (x + 0.5f) * C, 0.03f, -o.h * C * 0.5f + (y + 0.5f) * C), new Vector3(C * 0.95f, 0.05f, C * 0.95f));
                }
            }
        }

        private float SeamZ => BoxC.y;                                  // the long seam runs along X, so the tape is swept side to side
        /// <summary>
        /// The seam spans the grid's full width. A 6-wide box runs from 0.06 − 0.204 = −0.144 to
        /// 0.264.
        /// </summary>
        private float SeamX0 => BoxC.x - O.w * C * 0.5f;
        private float SeamX1 => BoxC.x + O.w * C * 0.5f;

        private void PlayTape(JobInput input)
        {
            if (!hasCursor) { return; }
            // Start the tape at the left end of the seam, drag right along it.
            if (!taping && input.pressed && Mathf.Abs(cursor.y - SeamZ) < 0.06f && cursor.x < SeamX0 + 0.10f && cursor.x > SeamX0 - 0.08f)
            {
                // A start further left than 0.03 before the seam is pulled in to that point.
                taping = true; tapeStart = Mathf.Max(cursor.x, SeamX0 - 0.03f); tapeEnd = tapeStart;
                GameAudio.Play("tape", 0.5f);
            }
            else if (!taping && input.pressed) { Say("Start at the left end of the seam.", false); }

            if (!taping) { return; }
            if (input.held)
            {
                // Only forward motion counts. Moving back, standing still or pulling past the seam's
                // end changes nothing.
                float reach = Mathf.Min(cursor.x, SeamX1 + 0.04f);
                if (reach > tapeEnd)
                {
                    // Weights the sideways error by how far the tape advanced. Moving 0.1 forward
                    // while 0.02 off the seam adds 0.002.
                    tapeDev += Mathf.Abs(cursor.y - SeamZ) * (reach - tapeEnd);
                    tapeEnd = reach;
                    tapeSamples++;
                }
                return;
            }

            // Releasing ends taping for good. There is a single pass per box, with no retry.
            taping = false;
            float len = Mathf.Max(0.001f, tapeEnd - tapeStart);
            float wob = tapeDev / len;
            // The fraction of the seam between its two ends that the tape actually covers. Tape
            // outside the ends doesn't count.
            float covered = Mathf.Clamp01((Mathf.Min(tapeEnd, SeamX1) - Mathf.Max(tapeStart, SeamX0)) / (SeamX1 - SeamX0));
            // An average offset of 0.035 or more gives a straightness of 0.
            float straight = Mathf.Clamp01(1f - wob / 0.035f);
            // Straightness only scales the remaining 40% and is itself scaled by coverage. Full
            // coverage at half straightness gives 0.6 + 0.2 = 0.8.
            float s = covered * 0.6f + straight * 0.4f * covered;
            tapeSum += s;
            GameAudio.Play("tape", 0.4f, 1.3f);
            Say(s > 0.9f ? "Nice straight tape." : covered < 0.8f ? "That doesn't cover the whole seam..." : "A bit wonky.", s < 0.7f);
            // The game always moves on to labelling, however poor the tape.
            stage = Stage.Label; stageT = 0;
        }

        private void PlayLabel(JobInput input, bool onTray, Vector2 trayPoint)
        {
            // Picks the card with the smallest x+z distance. The point must be within 0.0845 in x,
            // within 0.065 in z and within 0.10 in total.
            if (labelHeld < 0 && input.pressed && onTray)
            {
                // Pick up the nearest label on the tray.
                float best = 0.10f;
                for (int i = 0; i < 3; i++)
                {
                    var home = LabelHome(i);
                    float dx = Mathf.Abs(trayPoint.x - home.x), dz = Mathf.Abs(trayPoint.y - home.z);
                    float dd = dx + dz;
                    if (dx < LabelW * 0.65f && dz < 0.065f && dd < best) { best = dd; labelHeld = i; }
                }
                if (labelHeld >= 0) { GameAudio.Play("pickup", 0.3f, 1.3f); }
            }
            if (!hasCursor) { return; }
            if (labelHeld < 0) { return; }

            // A held card follows the lid-plane cursor every frame until release.
            labelPos = cursor;
            if (input.held) { return; }

            // Release: stick it if over the spot, otherwise it drifts back to the tray.
            var spot = labelSpot.position;
            // Converts the spot's world position into the same game-local x,z frame as cursor.
            var local = transform.InverseTransformPoint(spot);
            float d = Vector2.Distance(cursor, new Vector2(local.x, local.z));
            // Cards released within 0.07 of the spot stick. Any other release sends the card back
            // to its tray slot, and the player can try again.
            if (d < 0.07f)
            {
                bool right = labelHeld == O.rightLabel;
                // Close to the spot gives the full score, further off a little less; the wrong label a quarter.
                float q = (right ? 1f : 0.25f) * Mathf.Clamp01(1f - Mathf.Max(0f, d - 0.015f) / 0.06f * 0.5f);
                labelSum += q;
                labelStuck = labelHeld;
                labelPos = cursor;
                labelHeld = -1;
                GameAudio.Play("tape", 0.3f, 1.8f);
                Say(right ? "Labelled. Next box!" : "Wrong address! This one goes to " + O.place + ".", !right);
                // One stick ships the box, even with the wrong address.
                stage = Stage.Ship;
                stageT = 0;
                GameAudio.Play("success", 0.3f, 1.2f);
            }
            else { labelHeld = -1; }
        }

        // --- visuals ---------------------------------------------------------
        private void SnapPieces()
        {
            // Snaps every piece of the current order to its resting place without easing.
            foreach (var p in O.pieces) { PlacePieceVisual(p, 1f, Vector2.zero, false); }
        }

        /// <summary>
        /// k is the blend toward the target this frame, and 1 snaps. Each cell goes to one of three
        /// places: with the hand, in its box cell, or small on its sheet slot.
        /// </summary>
        private void PlacePieceVisual(Piece p, float k, Vector2 tool, bool carried)
        {
            if (p.t == null) { return; }
            float lift = carried ? 0.1f : 0f;
            for (int i = 0; i < p.cells.Count; i++)
            {
                Vector2 world;
                float y;
                if (carried)
                {
                    // Everything rides the hand at once, with a small lift so it doesn't sit exactly on the cursor.
                    var off = Rot(Shapes[p.shape][i], p.rot) - Rot(Shapes[p.shape][grabCell], p.rot);
                    world = tool + new Vector2(off.x, off.y) * C;
                    // Carried pieces float 0.1 above the wall tops so they clear the box.
                    y = WallH + lift;
                }
                else if (p.placed)
                {
                    world = CellCentre(p.origin + Rot(Shapes[p.shape][i], p.rot));
                    y = 0.008f;
                }
                else
                {
                    // Still on the order sheet: show it small in its slot.
                    world = StagedCell(p, i);
                    y = 0f;
                }
                var cell = p.cells[i];
                // Targets are given for the cell's base, so half its height is added to sit it on
                // the surface.
                float h = cell.localScale.y * 0.5f;
                cell.localPosition = Vector3.Lerp(cell.localPosition, new Vector3(world.x, y + h, world.y), k);
                // Staged cells shrink to 0.85 of a cell to match StagedCell's tighter spacing.
                // Placed or carried cells are a full cell wide.
                cell.localScale = new Vector3(p.placed || carried ? C * 1.001f : C * 0.85f, cell.localScale.y, p.placed || carried ? C * 1.001f : C * 0.85f);
            }
        }

        private void ShowGhost(Piece p, Vector2Int origin, bool ok, bool wall)
        {
            if (!Interactive) { return; }
            int need = Shapes[p.shape].Length;
            // The ghost pool only grows, up to the largest shape seen. Cells beyond the held
            // shape's size are hidden instead of destroyed.
            while (ghostCells.Count < need) { ghostCells.Add(JobKit.Box(ghostRoot, "G", ghostOk, Vector3.zero, new Vector3(C * 0.9f, 0.003f, C * 0.9f))); }
            for (int i = 0; i < ghostCells.Count; i++)
            {
                bool on = i < need;
                ghostCells[i].gameObject.SetActive(on);
                if (!on) { continue; }
                var world = CellCentre(origin + Rot(Shapes[p.shape][i], p.rot));
                ghostCells[i].localPosition = new Vector3(world.x, 0.012f, world.y);
                // Shown red when the spot is blocked, and also when a fragile piece would touch a
                // wall, even though the drop would be accepted.
                ghostCells[i].GetComponent<Renderer>().sharedMaterial = ok && !(p.fragile && wall) ? ghostOk : ghostBad;
            }
        }

        private void ClearGhost()
        {
            foreach (var c in ghostCells) { c.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Play calls this with the local cursor and Watch with the network cursor. It only reads
        /// game state, apart from moving transforms.
        /// </summary>
        private void UpdateVisuals(float dt, Vector2 tool)
        {
            float k = JobKit.Ease(22f, dt);
            foreach (var p in O.pieces) { PlacePieceVisual(p, k, tool, p == held); }

            // Flaps fold in over 0.7 seconds after packing.
            bool sealing = stage >= Stage.Flaps;
            // 0 while packing, rising from 0 to 1 over 0.7 s in Flaps, and 1 in every later stage.
            float lift = sealing ? Mathf.Clamp01(stage == Stage.Flaps ? stageT / 0.7f : 1f) : 0f;
            if (flapL != null)
            {
                flapL.localRotation = Quaternion.Euler(Mathf.Lerp(100f, 0f, lift), 0, 0);
                flapR.localRotation = Quaternion.Euler(Mathf.Lerp(-100f, 0f, lift), 0, 0);
            }
            // Hide the loose shapes once the box's closed on them.
            foreach (var p in O.pieces) { if (p.t != null) { p.t.gameObject.SetActive(!sealing || lift < 0.9f); } }

            // Tape strip follows the gun.
            bool tapeAny = !float.IsNaN(tapeStart) && tapeEnd > tapeStart;
            JobKit.SetActive(tapeStrip, tapeAny);
            if (tapeAny)
            {
                // The strip lives under the box, so its ends are measured from the box centre.
                float a = tapeStart - BoxC.x, b = tapeEnd - BoxC.x;
                tapeStrip.localPosition = new Vector3((a + b) * 0.5f, WallH + 0.006f, 0);
                tapeStrip.localScale = new Vector3(b - a, 0.002f, 0.05f);
            }
            bool tapeGunOn = stage == Stage.Tape;
            JobKit.SetActive(tapeGun, tapeGunOn);
            if (tapeGunOn) { tapeGun.localPosition = Vector3.Lerp(tapeGun.localPosition, new Vector3(tool.x, 0.14f, tool.y), JobKit.Ease(25f, dt)); }

            // Labels
            JobKit.SetActive(labelSpot, stage == Stage.Label);
            for (int i = 0; i < 3; i++)
            {
                if (labelT[i] == null) { continue; }
                var target = LabelHome(i);
                // A held card floats at 0.16. A stuck card rests on the lid at labelPos.
                if (i == labelHeld) { target = new Vector3(labelPos.x, 0.16f, labelPos.y); }
                else if (i == labelStuck) { target = new Vector3(labelPos.x, WallH + 0.012f, labelPos.y); }
                labelT[i].localPosition = Vector3.Lerp(labelT[i].localPosition, target, JobKit.Ease(25f, dt));
            }

            // Box slides off once it's shipped, taking its label along.
            if (boxRoot != null)
            {
                // The box slides 0.9 along x over the first second of Ship, then holds there until
                // the next order rebuilds it.
                float bx = stage == Stage.Ship ? Mathf.SmoothStep(0, 1, stageT) * 0.9f : 0f;
                boxRoot.localPosition = new Vector3(BoxC.x + bx, 0, BoxC.y);
                // Cards are not children of the box, so the stuck one is moved along with it
                // explicitly.
                if (labelStuck >= 0 && labelT[labelStuck] != null && stage == Stage.Ship) { labelT[labelStuck].localPosition = new Vector3(labelPos.x + bx, WallH + 0.012f, labelPos.y); }
            }
        }

        private void Hud()
        {
            var o = O;
            // Min keeps the counter at "Box 4/4" after current passes the last order.
            counter = $"Box {Mathf.Min(current + 1, orders.Count)}/{orders.Count}";
            int placedN = 0;
            foreach (var p in o.pieces) { if (p.placed) { placedN++; } }
            // Packing fills up to 0.7 of one order's share, in proportion to pieces placed. Flaps
            // and Tape show 0.75, Label shows 0.88, and Ship and Finished show 1. With current at
            // 1 and half the pieces placed, progress is (1 + 0.35) / 4 ≈ 0.34.
            float inStage = stage == Stage.Pack ? placedN / (float)o.pieces.Count * 0.7f : stage <= Stage.Tape ? 0.75f : stage == Stage.Label ? 0.88f : 1f;
            progress = Mathf.Clamp01((current + inStage) / orders.Count);
            cardTitle = "Order sheet";
            var sb = new StringBuilder();
            sb.Append($"<b>Ship to: {o.place}</b>\n\n");
            foreach (var p in o.pieces)
            {
                string nm = p.fragile ? FragileNames[p.shape] : ShapeNames[p.shape];
                sb.Append(p.placed ? "<color=#2e7d32>[x]</color> " : "[  ] ");
                sb.Append(p.fragile ? $"<color=#1565c0>{nm}</color> <color=#c62828>FRAGILE</color>" : nm).Append('\n');
            }
            card = sb.ToString();

            switch (stage)
            {
                case Stage.Pack: instruction = held != null ? "Drop it in the box - <b>right click</b> or <b>[R]</b> turns it" : "Drag the items into the <b>box</b> - fragile ones away from the walls"; break;
                case Stage.Flaps: instruction = "Closing up..."; break;
                case Stage.Tape: instruction = taping ? "Keep going - all the way to the right end" : "Press at the <b>left end of the seam</b> and pull the tape across in one go"; break;
                case Stage.Label: instruction = $"Stick the label for <b>{o.place}</b> on the marked spot"; break;
                default: instruction = "Shipped!"; break;
            }
        }

        // A view down over the bench from the front.
        public override void ViewPose(out Vector3 position, out Quaternion rotation, out float fov)
        {
            // The camera sits 1.02 up and 0.42 toward −z from a point near the bench centre. Using
            // the game's forward as the up vector puts board +z at the top of the screen.
            fov = 50f;
            var lookAt = transform.TransformPoint(new Vector3(-0.04f, 0f, 0f));
            position = transform.TransformPoint(new Vector3(-0.04f, 1.02f, -0.42f));
            rotation = Quaternion.LookRotation(lookAt - position, transform.forward);
        }

        // --- sync ------------------------------------------------------------
        public override void Write(NetworkWriter w)
        {
            // Sends only the current order. Read must consume exactly the same fields in the same
            // order.
            w.WriteVector2(cursor);
            w.WriteByte((byte)current); w.WriteByte((byte)stage); w.WriteFloat(stageT);
            var o = O;
            w.WriteByte((byte)o.pieces.Count);
            for (int i = 0; i < o.pieces.Count; i++)
            {
                var p = o.pieces[i];
                // Packs each piece into one byte: bit 0 is placed, bit 1 is held, and bits 2–3 are
                // the turn count.
                w.WriteByte((byte)((p.placed ? 1 : 0) | (p == held ? 2 : 0) | (p.rot << 2)));
                // Adds 8 so origin coordinates from −8 to 247 fit in an unsigned byte.
                w.WriteByte((byte)(p.origin.x + 8)); w.WriteByte((byte)(p.origin.y + 8));
            }
            w.WriteByte((byte)grabCell);
            // NaN is sent as −9. Read treats anything below −8 as NaN again.
            w.WriteFloat(float.IsNaN(tapeStart) ? -9f : tapeStart); w.WriteFloat(tapeEnd);
            w.WriteSByte((sbyte)labelHeld); w.WriteSByte((sbyte)labelStuck); w.WriteVector2(labelPos);
        }

        public override void Read(NetworkReader r)
        {
            netCursor = r.ReadVector2();
            int newOrder = r.ReadByte();
            // On a new order index, the old pieces are destroyed first, while O still refers to
            // the old order. Then the new box is built from the locally generated orders.
            if (newOrder != current && newOrder < orders.Count)
            {
                foreach (var p in O.pieces) { if (p.t != null) { Destroy(p.t.gameObject); } }
                current = newOrder; BuildOrder();
            }
            stage = (Stage)r.ReadByte(); stageT = r.ReadFloat();
            int n = r.ReadByte();
            // Cleared and then set again from whichever piece carries the held bit.
            held = null;
            for (int i = 0; i < n; i++)
            {
                byte flags = r.ReadByte();
                int ox = r.ReadByte() - 8, oy = r.ReadByte() - 8;
                // Entries beyond the local piece count are still read, so the rest of the stream
                // stays aligned.
                if (i < O.pieces.Count)
                {
                    var p = O.pieces[i];
                    p.placed = (flags & 1) != 0; p.rot = (flags >> 2) & 3; p.origin = new Vector2Int(ox, oy);
                    if ((flags & 2) != 0) { held = p; }
                }
            }
            grabCell = r.ReadByte();
            float ts = r.ReadFloat(); tapeStart = ts < -8f ? float.NaN : ts; tapeEnd = r.ReadFloat();
            labelHeld = r.ReadSByte(); labelStuck = r.ReadSByte(); labelPos = r.ReadVector2();
        }

        /// <summary>
        /// Renders the received state, driving the tool visuals with the network cursor instead of
        /// local input.
        /// </summary>
        public override void Watch(float dt) { UpdateVisuals(dt, netCursor); }

        // --- dev -------------------------------------------------------------
        public void DevFinish(float score01)
        {
            for (int i = 0; i < Parts.Length; i++) { Parts[i] = score01; }
            Score = score01;
            Done = true;
        }

        public string DevStage => stage.ToString();
        public int DevOrder => current;
        public int DevPieceCount => O.pieces.Count;
        public bool DevPlaced(int i) => O.pieces[i].placed;
        /// <summary>
        /// Returns the piece's known-good placement. With rot set to solRot and cell 0 grabbed,
        /// dropping at DevCellCentre(solOrigin) lands it there, because every shape's cell 0 is
        /// (0,0).
        /// </summary>
        public void DevSolution(int i, out Vector2Int origin, out int rot) { origin = O.pieces[i].solOrigin; rot = O.pieces[i].solRot; }
        /// <summary>
        /// Points at cell 0 of the piece, in the box or on the sheet.
        /// </summary>
        public Vector2 DevGrabPoint(int i) => O.pieces[i].placed ? CellCentre(O.pieces[i].origin) : StagedCell(O.pieces[i], 0);
        public int DevRot(int i) => O.pieces[i].rot;
        public Vector2 DevCellCentre(Vector2Int c) => CellCentre(c);
        /// <summary>
        /// Lies just inside the tape start window. DevSeamEnd lies 0.02 past the right end, inside
        /// the 0.04 reach cap.
        /// </summary>
        public Vector2 DevSeamStart => new Vector2(SeamX0 + 0.01f, SeamZ);
        public Vector2 DevSeamEnd => new Vector2(SeamX1 + 0.02f, SeamZ);
        public Vector2 DevLabel(int i) => new Vector2(LabelHome(i).x, LabelHome(i).z);
        public int DevRightLabel => O.rightLabel;
        /// <summary>
        /// The same game-local conversion PlayLabel uses for its distance test.
        /// </summary>
        public Vector2 DevLabelSpot { get { var l = transform.InverseTransformPoint(labelSpot.position); return new Vector2(l.x, l.z); } }
    }
}
