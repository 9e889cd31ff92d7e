/*
 * Runs a two-phase yard job: first the worker pushes a mower over a grid of lawn cells, then trims
 * a grid of hedge cells down to a target outline. Build lays out both grids from the "Lawn" and
 * "Hedge" anchors, places random flower beds and draws one object per cell. Each frame Play sends
 * input to PlayMow or PlayHedge, which change the cell arrays and counters, then redraws and
 * refreshes the HUD. On the first frame in the Finished phase it turns the counters into four part
 * scores. Write and Read carry the phase, mower pose and packed cell states to watchers, who only
 * run UpdateVisuals through Watch.
 */
using Mirror;
using UnityEngine;

namespace WeedGame.Interaction.Jobs
{
    /// <summary>The Yard: Mow The Lawn And Trim The Hedge.
    /// Phase 1 - the worker pushes a mower over a grass lawn with stripes along
    /// its LONG side (every pass in a straight line overlapping the last, across the
    /// long axis). No mowing the flower beds. Phase 2 - with the lawn done, the
    /// gardener trims a low hedge with a shears in a first-person view to the job card's
    /// shape. The score is cut*0.30 + stripes*0.20 + beds*0.20 + shape*0.30.</summary>
    public class YardGame : JobGame, WeedGame.Economy.IDevFinish
    {
        const float Cell = 0.5f;                       // lawn cell size
        const float Deck = 0.33f;                      // mower half-width
        /// <summary>
        /// HCols * HCell gives 3.0 and HRows * HCell gives 1.5, so the hedge grid matches HedgeL by
        /// HedgeH; the -1.5 offsets used below are half of HedgeL.
        /// </summary>
        const float HedgeL = 3.0f, HedgeH = 1.5f, HedgeD = 0.6f;
        const float HCell = 0.15f;                     // hedge cell size
        /// <summary>
        /// Hedge cells are indexed r * HCols + c, so a row is 20 consecutive entries.
        /// </summary>
        const int HCols = 20, HRows = 10;
        /// <summary>
        /// TrimR is the radius of the cutting circle in hedge-local units; TrimReach is the longest
        /// ray distance at which a hit still trims.
        /// </summary>
        const float TrimR = 0.14f, TrimReach = 3.4f;

        /// <summary>
        /// Write packs each value into 3 bits, so this enum must keep at most 8 members.
        /// </summary>
        enum Grass : byte { Long, Light, Dark, Bed, Squashed }
        enum Phase : byte { Mow, Hedge, Finished }

        /// <summary>
        /// Starts at Mow by default; Play only ever moves it forward to Hedge and then Finished,
        /// while Read sets it straight from the network.
        /// </summary>
        Phase phase;

        // --- the lawn ---
        int cols, rows;
        /// <summary>
        /// Lawn cells are indexed y * cols + x, where x runs along the lawn's local x axis.
        /// </summary>
        Grass[] grass;
        bool[] onAxis;                 // true when the last mow pass ran along the long axis
        /// <summary>
        /// The tile object drawn for each cell (a bed box or a grass box), which RefreshCell
        /// reshapes when the cell changes state.
        /// </summary>
        Transform[] cellT;
        Transform lawn, hedgeA;
        /// <summary>
        /// grassTotal and bedCells are fixed in Build; mowed, alongAxis and squashed only ever go
        /// up, once per cell, because a cell changes state only once.
        /// </summary>
        int grassTotal, mowed, alongAxis, squashed, bedCells;

        // --- the hedge ---
        bool[] hedge;                  // cells still standing
        int[] targetRows;              // per column: low cells kept
        /// <summary>
        /// over counts overgrowth cells at build time; overCut and keepCut count cells removed
        /// above and below the target line.
        /// </summary>
        int over, overCut, keepCut;
        Transform[] hedgeT;
        string shapeName;

        // --- the mower ---
        Transform mower, trimmer, guide;
        Vector2 mowerPos, lastMowerPos;             // lawn-local xz
        /// <summary>
        /// The mower position received from the network, kept apart from mowerPos so a watcher's
        /// own local value is never overwritten.
        /// </summary>
        Vector2 netMower;
        float mowerYaw;
        AudioSource engine, clipper;
        /// <summary>
        /// trimming is this player's state for the current frame; netTrimming is the value last
        /// received, used on watchers.
        /// </summary>
        bool trimming, netTrimming;
        Vector2 trimAt;

        /// <summary>
        /// A Time.time deadline that limits how often a spoken hint plays; the mowing and hedge
        /// hints share it.
        /// </summary>
        float squashSay;

        public override bool FixedView { get { return false; } }

        protected override void Build()
        {
            lawn = Site.Anchor("Lawn");
            hedgeA = Site.Anchor("Hedge");

            var s = lawn.localScale;
            // Grid size comes from the anchor's scale, for example a lawn scaled 7 by 4.5 gives 14
            // by 9 cells; the clamps keep it between 4x4 and 26x18.
            cols = Mathf.Clamp(Mathf.RoundToInt(s.x / Cell), 4, 26);
            rows = Mathf.Clamp(Mathf.RoundToInt(s.z / Cell), 4, 18);
            grass = new Grass[cols * rows];
            onAxis = new bool[cols * rows];
            cellT = new Transform[cols * rows];

            // flower beds at random spots, kept apart from each other
            int beds = 1 + Rank;
            for (int b = 0; b < beds; b++)
            {
                int w = 3, h = 2;
                // Each bed gets up to 20 random tries; if none is free, that bed is left out and
                // the lawn simply has fewer beds.
                for (int t = 0; t < 20; t++)
                {
                    int x = 2 + Next(Mathf.Max(1, cols - w - 3));
                    int y = 2 + Next(Mathf.Max(1, rows - h - 3));
                    bool free = true;
                    // The check covers a one-cell border around the 3x2 candidate, so two beds
                    // never touch, not even at a corner.
                    for (int dx = -1; dx <= w; dx++)
                        for (int dy = -1; dy <= h; dy++)
                            if (x + dx >= 0 && y + dy >= 0 && x + dx < cols && y + dy < rows &&
                                grass[(y + dy) * cols + x + dx] == Grass.Bed) free = false;
                    if (free)
                    {
                        for (int dx = 0; dx < w; dx++)
                            for (int dy = 0; dy < h; dy++)
                                grass[(y + dy) * cols + x + dx] = Grass.Bed;
                        break;
                    }
                }
            }

            // Every cell is drawn as its own thin tile, so mown cells can be
            // flattened and tinted one by one.
            var greenA = JobKit.Mat(new Color(0.36f, 0.50f, 0.20f), 0.15f);
            var bedDirt = JobKit.Mat(new Color(0.30f, 0.20f, 0.13f), 0.1f);
            var flower = new[]
            {
                JobKit.Mat(new Color(0.95f, 0.35f, 0.50f), 0.3f),
                JobKit.Mat(new Color(1.0f, 0.85f, 0.25f), 0.3f),
                JobKit.Mat(new Color(0.6f, 0.45f, 0.95f), 0.3f),
            };
            var stem = JobKit.Mat(new Color(0.25f, 0.55f, 0.2f), 0.2f);
            var cells = JobKit.Node(transform, "LawnCells", Vector3.zero, Vector3.zero);
            for (int y = 0; y < rows; y++) for (int x = 0; x < cols; x++)
            {
                int i = y * cols + x;
                Vector3 wpos = CellWorld(x, y);
                // Tiles hang under this job's transform, so world positions are turned into its
                // local space and the tiles are rotated by the lawn's yaw relative to this object.
                var local = transform.InverseTransformPoint(wpos);
                if (grass[i] == Grass.Bed)
                {
                    var bed = JobKit.Box(cells, "Bed", bedDirt, local + Vector3.up * 0.04f,
                        new Vector3(0.5f, 0.08f, 0.5f), new Vector3(0, lawn.eulerAngles.y - transform.eulerAngles.y, 0));
                    for (int f = 0; f < 3; f++)
                    {
                        var o = new Vector3(Range(-0.35f, 0.35f), 0.5f, Range(-0.35f, 0.35f));
                        JobKit.Box(bed, "Stem", stem, o + Vector3.up * 1.4f, new Vector3(0.03f, 2.6f, 0.03f), Vector3.zero);
                        JobKit.Ball(bed, "Flower", flower[Next(flower.Length)], o + Vector3.up * 2.9f,
                            new Vector3(0.18f, 0.6f, 0.18f), Vector3.zero);
                    }
                    cellT[i] = bed;
                    bedCells++;
                }
                else
                {
                    grassTotal++;
                    // The tile is 0.0005 wider than a cell so that neighbouring tiles overlap a
                    // little instead of leaving hairline gaps.
                    cellT[i] = JobKit.Box(cells, "Grass", greenA, local + Vector3.up * 0.06f,
                        new Vector3(Cell + 0.0005f, 0.12f, Cell + 0.0005f),
                        new Vector3(0, lawn.eulerAngles.y - transform.eulerAngles.y, 0));
                    JobKit.Tint(cellT[i], LongColor(x, y));
                }
            }
            BuildHedge();

            // ----- the mower (drawn; follows the worker) -----
            mower = JobKit.Node(transform, "Mower", Vector3.zero, Vector3.zero);
            var red = JobKit.Mat(new Color(0.8f, 0.15f, 0.12f), 0.45f);
            var dark = JobKit.Mat(new Color(0.08f, 0.08f, 0.08f), 0.3f);
            JobKit.Box(mower, "Deck", red, new Vector3(0, 0.16f, 0), new Vector3(0.52f, 0.14f, 0.55f), Vector3.zero);
            JobKit.Cyl(mower, "Engine", dark, new Vector3(0, 0.30f, 0.02f), 0.13f, 0.16f, Vector3.zero);
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    JobKit.Cyl(mower, "Wheel", dark, new Vector3(sx * 0.27f, 0.09f, sz * 0.22f),
                        0.09f, 0.05f, new Vector3(0, 0, 90));
            foreach (int sz in new[] { -1, 1 })
                JobKit.Box(mower, "HandleBar", JobKit.Metal(new Color(0.6f, 0.6f, 0.62f), 0.7f), new Vector3(sz * 0.2f, 0.55f, -0.45f),
                    new Vector3(0.025f, 0.025f, 0.75f), new Vector3(-38, 0, 0));
            JobKit.Box(mower, "Grip", dark, new Vector3(0, 0.78f, -0.74f), new Vector3(0.44f, 0.03f, 0.03f), Vector3.zero);
            // Sounds and the first-person shears are made only for the interactive player, so on
            // watchers engine, clipper and trimmer stay null and every later use checks for that.
            if (Interactive) engine = JobKit.Loop(mower, "mower_loop", 0.4f, true, 30f);

            // ----- the shears (first person, appears for the hedge) -----
            clipper = Interactive ? JobKit.Loop(transform, "trim_loop", 0f, false, 28f) : null;
            if (Interactive && Worker != null && Worker.PlayerCamera != null)
            {
                // The shears are parented to the player's camera, not to this job, which is why
                // Cleanup has to destroy them on its own.
                trimmer = JobKit.Node(Worker.PlayerCamera.transform, "Trimmer", new Vector3(0.22f, -0.28f, 0.55f), new Vector3(0, -6f, 0));
                JobKit.Box(trimmer, "Body", JobKit.Mat(new Color(0.95f, 0.7f, 0.1f), 0.4f), Vector3.zero, new Vector3(0.10f, 0.10f, 0.25f), Vector3.zero);
                JobKit.Box(trimmer, "Bar", JobKit.Metal(new Color(0.7f, 0.7f, 0.72f)), new Vector3(0, 0, 0.35f), new Vector3(0.06f, 0.012f, 0.5f), Vector3.zero);
                for (int t = 0; t < 10; t++)
                    JobKit.Box(trimmer, "Tooth", JobKit.Metal(new Color(0.5f, 0.5f, 0.52f)), new Vector3(0, 0, 0.12f + t * 0.05f),
                        new Vector3(0.09f, 0.008f, 0.012f), Vector3.zero);
                JobKit.NoShadows(trimmer);
                trimmer.gameObject.SetActive(false);
            }
            // Slows the worker while mowing; StartHedge and Cleanup set the speed back to 1.
            if (Interactive) Worker.SetWorkSpeed(0.62f);

            var start = Worker != null ? Worker.transform.position : lawn.position;
            // Starting both positions at the worker stops the first frame from reading as a large
            // jump from the lawn centre, which would mow a false pass.
            mowerPos = lastMowerPos = ToLawn(start);
            tutorialText = "Walk the mower up and down the lawn's long side for neat stripes, overlapping each pass a little. Steer round the flower beds! When the grass is done, walk to the hedge, aim and hold [Left Mouse] to trim it to the pink line.";
        }

        // -------- the lawn --------

        Color LongColor(int x, int y)
        {
            // The Seed % 97 offset moves the noise sample so each seed gets its own pattern of
            // unmown shades, and the same cell always gets the same shade.
            return Color.Lerp(new Color(0.34f, 0.50f, 0.18f), new Color(0.45f, 0.55f, 0.2f),
                Mathf.PerlinNoise(x * 0.4f + Seed % 97, y * 0.4f));
        }

        Vector3 CellWorld(int x, int y)
        {
            // Cell centres are measured from the lawn's middle: with 14 columns, x = 0 sits at
            // -3.5 + 0.25 = -3.25 on the local x axis.
            var p = new Vector3(-cols * 0.5f * Cell + (x + 0.5f) * Cell, 0, -rows * 0.5f * Cell + (y + 0.5f) * Cell);
            // Only the anchor's yaw is applied, so its scale, pitch and roll do not bend the grid;
            // the height is then dropped onto the terrain.
            var w = lawn.position + Quaternion.Euler(0, lawn.eulerAngles.y, 0) * p;
            w.y = GroundY(w);
            return w;
        }

        /// <summary>Terrain height at a world point (the point's own height when there
        /// is no terrain), so the drawn lawn sits on the ground.</summary>
        static float GroundY(Vector3 w)
        {
            var t = Terrain.activeTerrain;
            // SampleHeight is relative to the terrain, so the terrain object's own height is added
            // back.
            return t != null ? t.SampleHeight(w) + t.transform.position.y : w.y;
        }

        Vector2 ToLawn(Vector3 w)
        {
            // Inverse of FromLawn: undoes the lawn's yaw and keeps the horizontal plane, with
            // local z stored in the Vector2's y.
            var local = Quaternion.Euler(0, -lawn.eulerAngles.y, 0) * (w - lawn.position);
            return new Vector2(local.x, local.z);
        }

        Vector3 FromLawn(Vector2 p)
        {
            var w = lawn.position + Quaternion.Euler(0, lawn.eulerAngles.y, 0) * new Vector3(p.x, 0, p.y);
            w.y = GroundY(w);
            return w;
        }

        // -------- the hedge --------

        void BuildHedge()
        {
            hedge = new bool[HCols * HRows];
            hedgeT = new Transform[HCols * HRows];
            targetRows = new int[HCols];
            // Any rank above 1 uses the Castle outline.
            shapeName = Rank == 0 ? "Flat top" : Rank == 1 ? "Wave" : "Castle";
            for (int c = 0; c < HCols; c++)
            {
                int tr;
                if (Rank == 0) tr = 7;
                else if (Rank == 1) tr = 6 + Mathf.RoundToInt(1.4f * Mathf.Sin(c / (float)(HCols - 1) * Mathf.PI * 2f));
                else tr = (c / 3) % 2 == 0 ? 8 : 6;
                targetRows[c] = tr;
            }
            var hedgeM = JobKit.Mat(new Color(0.16f, 0.36f, 0.14f), 0.2f);
            var twigM = JobKit.Mat(new Color(0.30f, 0.50f, 0.18f), 0.15f);
            var cells = JobKit.Node(transform, "HedgeCells", Vector3.zero, Vector3.zero);
            for (int c = 0; c < HCols; c++)
            {
                // About one column in three starts a row short, so the top of the hedge is uneven.
                int top = HRows - (Next(3) == 0 ? 1 : 0);
                for (int r = 0; r < top; r++)
                {
                    int i = r * HCols + c;
                    hedge[i] = true;
                    // Cells at or above the column's target row are overgrowth to be cut; the rest
                    // should survive.
                    bool overG = r >= targetRows[c];
                    if (overG) over++;
                    var wpos = HedgeWorld(c, r);
                    // overgrowth cells are lighter and a little ragged in size
                    float size = overG ? Range(0.85f, 1.2f) : 1f;
                    hedgeT[i] = JobKit.Box(cells, overG ? "Overgrowth" : "Hedge", overG ? twigM : hedgeM, transform.InverseTransformPoint(wpos),
                        new Vector3(0.153f * size, 0.153f * size, HedgeD * (overG ? Range(0.7f, 1f) : 1f)),
                        new Vector3(0, hedgeA.eulerAngles.y - transform.eulerAngles.y, 0));
                }
            }

            if (Interactive)
            {
                guide = JobKit.Node(transform, "HedgeGuide", Vector3.zero, Vector3.zero);
                var line = JobKit.Glow(new Color(1f, 0.35f, 0.75f), 0.9f);
                for (int c = 0; c < HCols; c++)
                {
                    // The pink line runs at the top of the kept cells, z -0.33 puts it just in
                    // front of the 0.6-deep hedge's front face, and each column gets its own short
                    // segment.
                    float v = targetRows[c] * HCell;
                    var pa = hedgeA.TransformPoint(new Vector3(-1.5f + c * HCell, v, -0.33f));
                    var pb = hedgeA.TransformPoint(new Vector3(-1.5f + (c + 1) * HCell, v, -0.33f));
                    JobKit.NoShadows(JobKit.Box(guide, "Line", line, transform.InverseTransformPoint((pa + pb) * 0.5f),
                        new Vector3(HCell, 0.012f, 0.012f), new Vector3(0, hedgeA.eulerAngles.y - transform.eulerAngles.y, 0)));
                    // Where the target height steps between columns, a vertical segment joins the
                    // two heights at their shared edge.
                    if (c > 0 && targetRows[c] != targetRows[c - 1])
                    {
                        float lo = Mathf.Min(targetRows[c], targetRows[c - 1]) * HCell;
                        float hi = Mathf.Max(targetRows[c], targetRows[c - 1]) * HCell;
                        var pm = hedgeA.TransformPoint(new Vector3(-1.5f + c * HCell, (lo + hi) * 0.5f, -0.33f));
                        JobKit.NoShadows(JobKit.Box(guide, "Line", line, transform.InverseTransformPoint(pm),
                            new Vector3(0.012f, hi - lo, 0.012f), new Vector3(0, hedgeA.eulerAngles.y - transform.eulerAngles.y, 0)));
                    }
                }
            }
        }

        Vector3 HedgeWorld(int c, int r)
        {
            // Unlike the lawn grid, this goes through the anchor's full transform, so the hedge
            // anchor's scale also stretches the cells.
            return hedgeA.TransformPoint(new Vector3(-1.5f + (c + 0.5f) * HCell, (r + 0.5f) * HCell, 0f));
        }

        public override string Prompt
        {
            get
            {
                // Calling it done early is allowed once most is done:
                // 75% of the grass, or 80% of the hedge, and you can get on.
                if (phase == Phase.Mow && grassTotal > 0 && mowed >= grassTotal * 0.75f && mowed < grassTotal)
                    return "[E] That's the lawn done - on to the hedge";
                if (phase == Phase.Hedge && over > 0 && overCut >= over * 0.8f && overCut < over)
                    return "[E] Call the hedge done";
                return null;
            }
        }

        protected override void Play(float dt, JobInput input)
        {
            if (phase == Phase.Mow) PlayMow(dt);
            else if (phase == Phase.Hedge) PlayHedge(dt, input);
            UpdateVisuals(dt);
            Hud();

            // The Done check makes scoring run once, on the first frame after PlayHedge sets
            // Finished.
            if (phase == Phase.Finished && !Done)
            {
                Parts[0] = grassTotal > 0 ? mowed / (float)grassTotal : 1f;
                float stripes = mowed > 0 ? alongAxis / (float)mowed : 0;
                if (Stoned > 0.2f)
                {
                    // Being stoned puts a floor of 0.75 under the stripe ratio and adds a $3 tip.
                    stripes = Mathf.Max(stripes, 0.75f);
                    Tips += 3;
                    Note = "Zen mowing: the stripes are wavy, but the owner loves the vibe. +$3.";
                }
                // The 1.15 factor gives full marks from about 87% of cells cut along the axis (1 /
                // 1.15).
                Parts[1] = Mathf.Clamp01(stripes * 1.15f);
                // Every squashed cell costs 1.5 times its share: with two beds (12 cells), 4
                // squashed gives 1 - 0.5 = 0.5, and 8 or more gives 0.
                Parts[2] = bedCells > 0 ? Mathf.Clamp01(1f - squashed / (float)bedCells * 1.5f) : 1f;
                int shapedCells = 0;
                for (int c = 0; c < HCols; c++) shapedCells += targetRows[c];
                // Cutting a kept cell costs three times its share of all kept cells: 54 of 60
                // overgrowth cut is 0.9, and 4 kept cells cut out of 140 takes off about 0.086,
                // leaving roughly 0.81.
                Parts[3] = over > 0 ? Mathf.Clamp01(overCut / (float)over - keepCut / (float)Mathf.Max(1, shapedCells) * 3f) : 1f;
                Score = Weighted(0.30f, 0.20f, 0.20f, 0.30f);
                if (squashed == 0 && Parts[3] > 0.9f) Tips += 3;
                Done = true;
            }
        }

        // -------- mowing --------

        void PlayMow(float dt)
        {
            if (Worker == null) return;
            var body = Worker.transform;
            // The mower is placed 0.95 in front of the worker's body, so the deck is ahead of the
            // feet.
            var pos = body.position + body.forward * 0.95f;
            // being stoned makes the mower wander a little
            float wander = Stoned > 0.1f ? (Mathf.PerlinNoise(Time.time * 0.6f, 4.2f) - 0.5f) * 0.5f * Stoned : 0f;
            pos += body.right * wander;
            lastMowerPos = mowerPos;
            mowerPos = ToLawn(pos);
            mowerYaw = body.eulerAngles.y;
            // move is a speed in lawn units per second; the 0.001 floor avoids dividing by a zero
            // frame time.
            var move = (mowerPos - lastMowerPos) / Mathf.Max(0.001f, dt);
            // Below 0.25 units per second nothing is cut, so standing still or turning on the spot
            // never mows; the [E] early finish is still checked here.
            if (move.magnitude < 0.25f) { if (Site.EPressed && Prompt != null) StartHedge(); return; }

            // mostly-horizontal movement is an along-the-length pass
            bool along = Mathf.Abs(move.x) > move.magnitude * 0.94f;
            Grass stripeKind = move.x >= 0 ? Grass.Light : Grass.Dark;
            // Shade follows direction: +x (or +y on a mostly sideways pass) is light and the
            // opposite is dark, so passes going back and forth make alternating stripes.
            if (!along) stripeKind = Mathf.Abs(move.y) > Mathf.Abs(move.x) ? (move.y >= 0 ? Grass.Light : Grass.Dark) : stripeKind;

            var origin = new Vector2(-cols * 0.5f * Cell, -rows * 0.5f * Cell);
            int x0 = Mathf.FloorToInt((mowerPos.x - Deck - origin.x) / Cell);
            int x1 = Mathf.FloorToInt((mowerPos.x + Deck - origin.x) / Cell);
            int y0 = Mathf.FloorToInt((mowerPos.y - Deck - origin.y) / Cell);
            int y1 = Mathf.FloorToInt((mowerPos.y + Deck - origin.y) / Cell);
            for (int x = Mathf.Max(0, x0); x <= Mathf.Min(cols - 1, x1); x++)
                for (int y = Mathf.Max(0, y0); y <= Mathf.Min(rows - 1, y1); y++)
                {
                    var c = origin + new Vector2((x + 0.5f) * Cell, (y + 0.5f) * Cell);
                    // The deck is a square 0.66 wide: with the mower on a cell centre only that
                    // cell is cut, since neighbours are 0.5 away, while halfway between two
                    // centres both are cut.
                    if (Mathf.Abs(c.x - mowerPos.x) > Deck || Mathf.Abs(c.y - mowerPos.y) > Deck) continue;
                    int i = y * cols + x;
                    switch (grass[i])
                    {
                        // Only uncut grass changes, so a cell keeps the stripe and axis flag of
                        // the pass that first cut it and is counted once.
                        case Grass.Long:
                            grass[i] = stripeKind;
                            onAxis[i] = along;
                            mowed++;
                            if (along) alongAxis++;
                            RefreshCell(i);
                            break;
                        // A bed cell turns to Squashed on the first touch, so each one adds to
                        // squashed only once.
                        case Grass.Bed:
                            grass[i] = Grass.Squashed;
                            squashed++;
                            RefreshCell(i);
                            if (Time.time > squashSay)
                            {
                                squashSay = Time.time + 2f;
                                Say("Noooo, the petunias!", true);
                                WeedGame.Audio.GameAudio.Play("crunch", 0.5f, 1f);
                            }
                            break;
                    }
                }

            // Moves on when every grass cell is cut, or early through the prompt.
            if (mowed >= grassTotal || (Site.EPressed && Prompt != null)) StartHedge();
        }

        void StartHedge()
        {
            phase = Phase.Hedge;
            if (engine != null) engine.Stop();
            if (Worker != null) Worker.SetWorkSpeed(1f);
            Say(mowed >= grassTotal ? "Lawn's done! Now the hedge." : "Good enough. Now the hedge.", false);
            WeedGame.Audio.GameAudio.Play("pop", 0.4f, 1f);
        }

        // -------- trimming --------

        void PlayHedge(float dt, JobInput input)
        {
            trimming = false;
            // Aims along the ray through the screen centre, so trimming follows where the player
            // looks, not the mouse position.
            if (input.cam != null && input.held)
            {
                var ray = input.cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));
                // try the hedge's front face first, then its centre plane
                for (int pass = 0; pass < 2 && !trimming; pass++)
                {
                    float dist = pass == 0 ? 0.3f : 0f;
                    // The plane faces out of the hedge's front; pass 0 uses a plane 0.3 in front
                    // of the centre, which is the face of the 0.6-deep hedge.
                    var hit = new Plane(-hedgeA.forward, hedgeA.TransformPoint(new Vector3(0, 0, -dist)));
                    if (hit.Raycast(ray, out float t) && t <= TrimReach)
                    {
                        var local = hedgeA.InverseTransformPoint(ray.GetPoint(t));
                        // The accepted area is a little wider and taller than the 3.0 x 1.5 hedge,
                        // so cuts at the edges still count.
                        if (local.x >= -1.6f && local.x <= 1.6f && local.y >= 0 && local.y <= 1.7f)
                        {
                            // Drift, scaled by 6, moves the cut point away from the exact aim
                            // point.
                            var off = Drift() * 6f;
                            trimAt = new Vector2(local.x + off.x, local.y + off.y);
                            trimming = true;
                            Trim(trimAt);
                        }
                    }
                }
                if (!trimming && Time.time > squashSay)
                {
                    squashSay = Time.time + 2.5f;
                    Say("Get closer to the hedge and aim at it.", false);
                }
            }

            // With no overgrowth (over 0) this is true at once, so the hedge phase ends on its
            // first frame.
            if (overCut >= over || (Site.EPressed && Prompt != null)) phase = Phase.Finished;
        }

        void Trim(Vector2 p)
        {
            for (int c = 0; c < HCols; c++)
            {
                float cx = -1.5f + (c + 0.5f) * HCell;
                // A rough column filter; the circle test below decides which cells are actually
                // cut.
                if (Mathf.Abs(cx - p.x) > 0.215f) continue;
                for (int r = 0; r < HRows; r++)
                {
                    int i = r * HCols + c;
                    // Cells already cut are skipped, so overCut and keepCut count each cell only
                    // once.
                    if (!hedge[i]) continue;
                    float cy = (r + 0.5f) * HCell;
                    if (new Vector2(cx - p.x, cy - p.y).magnitude > TrimR) continue;
                    hedge[i] = false;
                    // Cutting below the column's target line is tracked separately and lowers the
                    // shape score.
                    if (r >= targetRows[c]) overCut++; else { keepCut++; Say("Oops - that bit was meant to stay.", true); }
                    if (hedgeT[i] != null) hedgeT[i].gameObject.SetActive(false);
                }
            }
        }

        // -------- visuals --------

        void RefreshCell(int i)
        {
            var t = cellT[i];
            if (t == null) return;
            // Turns the array index back into grid coordinates, matching the y * cols + x layout.
            int x = i % cols, y = i / cols;
            switch (grass[i])
            {
                case Grass.Light:
                case Grass.Dark:
                    // a mown cell is flattened and takes its stripe colour
                    t.localScale = new Vector3(t.localScale.x, 0.03f, t.localScale.z);
                    var w = CellWorld(x, y);
                    var local = transform.InverseTransformPoint(w);
                    t.localPosition = local + Vector3.up * 0.015f;
                    JobKit.Tint(t, grass[i] == Grass.Light ? new Color(0.50f, 0.74f, 0.30f) : new Color(0.30f, 0.55f, 0.20f));
                    break;
                case Grass.Squashed:
                    // Only the child objects named "Flower" are squashed; stems stay as they are.
                    foreach (Transform f in t)
                        if (f.name == "Flower") f.localScale = new Vector3(0.3f, 0.12f, 0.3f);
                    JobKit.Tint(t, new Color(0.22f, 0.16f, 0.1f));
                    break;
            }
        }

        void UpdateVisuals(float dt)
        {
            // The interactive player draws its own mower position, while watchers use the one
            // received in Read.
            var seen = Interactive ? mowerPos : netMower;
            bool mowing = phase == Phase.Mow;
            JobKit.SetActive(mower, true);
            // After mowing, the mower slides (with the slower ease) to a parked spot 0.8 past the
            // lawn's -x edge, level with its -y edge.
            var tp = mowing ? FromLawn(seen) : FromLawn(new Vector2(-cols * 0.5f * Cell - 0.8f, -rows * 0.5f * Cell));
            mower.localPosition = Vector3.Lerp(mower.localPosition, transform.InverseTransformPoint(tp), JobKit.Ease(mowing ? 30f : 4f, dt));
            if (mowing) mower.localRotation = Quaternion.Euler(0, mowerYaw - transform.eulerAngles.y, 0);
            // The engine sound rises to pitch 1.1 while the mower moved this frame and falls to
            // 0.9 when it stands still.
            if (engine != null) engine.pitch = Mathf.Lerp(engine.pitch, (mowerPos - lastMowerPos).sqrMagnitude > 0.0001f ? 1.1f : 0.9f, JobKit.Ease(4f, dt));

            bool clipping = phase == Phase.Hedge && (Interactive ? trimming : netTrimming);
            if (trimmer != null)
            {
                trimmer.gameObject.SetActive(phase == Phase.Hedge);
                // A tiny random shake of the shears while cutting.
                trimmer.localPosition = new Vector3(0.22f, -0.28f, 0.55f) + (clipping ? Random.insideUnitSphere * 0.004f : Vector3.zero);
            }
            if (clipper != null) clipper.volume = Mathf.MoveTowards(clipper.volume, clipping ? 0.45f : 0f, dt * 4f);
            JobKit.SetActive(guide, phase == Phase.Hedge);
        }

        void Hud()
        {
            counter = phase == Phase.Mow ? "Lawn" : "Hedge";
            meter = -1;
            cardTitle = "Job card";
            card = "<b>1. Mow the lawn</b>\n   Stripes along the long side\n   Keep off the flower beds\n\n"
                 + "<b>2. Trim the hedge</b>\n   Shape: " + shapeName + "\n   Cut to the pink line";
            if (phase == Phase.Mow)
            {
                // The bar has one scale for both phases: mowing fills 0 to 0.6, for example half
                // the lawn shows 0.3, and the hedge fills 0.6 to 1.0.
                progress = grassTotal > 0 ? mowed / (float)grassTotal * 0.6f : 0.6f;
                instruction = "Push the mower up and down the lawn - <b>" + Mathf.RoundToInt(100f * mowed / Mathf.Max(1, grassTotal)) + "%</b> cut";
            }
            else if (phase == Phase.Hedge)
            {
                progress = 0.6f + (over > 0 ? overCut / (float)over : 1f) * 0.4f;
                instruction = "Aim at the hedge and hold <b>[Left Mouse]</b> to trim to the pink line - <b>" + Mathf.RoundToInt(100f * overCut / Mathf.Max(1, over)) + "%</b>";
            }
            else
            {
                progress = 1;
                instruction = "All done - the yard looks great.";
            }
        }

        // -------- network --------

        public override void Write(NetworkWriter w)
        {
            // Read reads the fields in exactly this order, so any change here must be made there
            // too.
            w.WriteByte((byte)phase);
            w.WriteVector2(mowerPos);
            w.WriteFloat(mowerYaw);
            w.WriteBool(trimming);
            // Three bits per lawn cell, lowest bit first, at bit position i * 3 + b: a 14x10 lawn
            // is 420 bits, or 53 bytes.
            var gb = new byte[(grass.Length * 3 + 7) / 8];
            for (int i = 0; i < grass.Length; i++)
                for (int b = 0; b < 3; b++)
                    if (((byte)grass[i] >> b & 1) != 0) gb[(i * 3 + b) / 8] |= (byte)(1 << (i * 3 + b) % 8);
            w.WriteBytesAndSize(gb);
            // One bit per hedge cell, set while the cell stands: 200 cells fit in 25 bytes.
            var hb = new byte[(hedge.Length + 7) / 8];
            for (int i = 0; i < hedge.Length; i++) if (hedge[i]) hb[i / 8] |= (byte)(1 << i % 8);
            w.WriteBytesAndSize(hb);
        }

        public override void Read(NetworkReader r)
        {
            // The grass and hedge arrays must already exist from Build with the same size on both
            // sides, since the loops below index them directly.
            phase = (Phase)r.ReadByte();
            netMower = r.ReadVector2();
            mowerYaw = r.ReadFloat();
            netTrimming = r.ReadBool();
            var gb = r.ReadBytesAndSize();
            for (int i = 0; i < grass.Length && gb != null; i++)
            {
                int v = 0;
                for (int b = 0; b < 3; b++)
                {
                    int bit = i * 3 + b;
                    // Bits past the end of a short array read as 0.
                    if (bit / 8 < gb.Length && (gb[bit / 8] & (1 << bit % 8)) != 0) v |= 1 << b;
                }
                // Only cells whose state changed are redrawn, so a full update each tick does not
                // reshape every tile.
                if ((byte)v != (byte)grass[i]) { grass[i] = (Grass)(byte)v; RefreshCell(i); }
            }
            var hb = r.ReadBytesAndSize();
            for (int i = 0; i < hedge.Length && hb != null; i++)
            {
                bool on = i / 8 < hb.Length && (hb[i / 8] & (1 << i % 8)) != 0;
                // Cuts are only ever applied here; a cell the sender marks as standing is never
                // made to grow back.
                if (!on && hedge[i]) { hedge[i] = false; if (hedgeT[i] != null) hedgeT[i].gameObject.SetActive(false); }
            }
        }

        public override void Watch(float dt)
        {
            // Watchers only redraw from network state; all game logic runs in Play.
            UpdateVisuals(dt);
        }

        public override void Cleanup()
        {
            if (Worker != null && Interactive) Worker.SetWorkSpeed(1f);
            // The shears hang from the player's camera, not from this object, so they are removed
            // here on their own.
            if (trimmer != null) Destroy(trimmer.gameObject);
            if (engine != null) engine.Stop();
            if (clipper != null) clipper.Stop();
        }

        // -------- play-testing --------

        /// <summary>Force-completes with a specific score for the play-test
        /// driver.</summary>
        public void DevFinish(float score01)
        {
            // Skips the game logic: every part and the total take the given score and the job is
            // marked done straight away.
            for (int k = 0; k < Parts.Length; k++) Parts[k] = score01;
            Score = score01;
            Done = true;
        }

        // -------- read-only views for the play-test driver --------
        // They exist so the driver can read the true game state.

        /// <summary>Current phase name (Mow / Hedge / Finished).</summary>
        public string DevPhase { get { return phase.ToString(); } }
        /// <summary>Fraction of lawn cells cut.</summary>
        public float DevMowed { get { return grassTotal > 0 ? mowed / (float)grassTotal : 1f; } }
        /// <summary>Fraction of cut cells that ran along the long axis.</summary>
        public float DevStripes { get { return mowed > 0 ? alongAxis / (float)mowed : 0f; } }
        /// <summary>Flower bed cells driven through.</summary>
        public int DevSquashed { get { return squashed; } }
        /// <summary>Fraction of the overgrowth cut away to the guide line.</summary>
        public float DevTrimmed { get { return over > 0 ? overCut / (float)over : 1f; } }
        /// <summary>Cells over-cut below the guide line.</summary>
        public int DevKeepCut { get { return keepCut; } }
        public int DevCols { get { return cols; } }
        public int DevRows { get { return rows; } }
        public bool DevIsBed(int x, int y)
        {
            // Squashed cells still count as bed, so this stays true after the mower has crushed
            // them.
            return grass[y * cols + x] == Grass.Bed || grass[y * cols + x] == Grass.Squashed;
        }
        public Vector3 DevCellWorld(int x, int y) { return CellWorld(x, y); }
        /// <summary>Long axis of the lawn in world space.</summary>
        public Vector3 DevLawnAxis
        {
            // The lawn's local x axis after its yaw, the same axis PlayMow uses to judge
            // along-the-axis passes.
            get { return Quaternion.Euler(0, lawn.eulerAngles.y, 0) * Vector3.right; }
        }
        public Vector3 DevHedgePoint(int c, float row)
        {
            // The point sits at z -0.3, on the front-face plane that PlayHedge tries first, and
            // row is given in cell units, so 7.0 is the line above seven kept cells.
            return hedgeA.TransformPoint(new Vector3(-1.5f + (c + 0.5f) * HCell, row * HCell, -0.3f));
        }
        public int DevTargetRow(int c) { return targetRows[c]; }
        /// <summary>World point in front of the hedge.</summary>
        public Vector3 DevHedgeFront { get { return hedgeA.TransformPoint(new Vector3(0, 0, -2.1f)); } }
    }
}
