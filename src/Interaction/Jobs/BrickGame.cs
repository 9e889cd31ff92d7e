/*
 * Runs a bricklaying job on a small wall: Build lays out the footing, three finished courses, a
 * pallet, the trowel, the spirit level and a strip of mortar cells, then Play takes each brick
 * through the Mortar, Place and Level stages before moving index on to the next slot. Each stage,
 * when it succeeds, adds a 0..1 result to mortarSum, placeSum or levelSum. After the last brick
 * these sums are averaged over total into Parts and weighted into Score. UpdateVisuals positions
 * every object from the same state, so a watcher that receives it through Write and Read can
 * redraw the job with Watch without running the game logic.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using WeedGame.Audio;
using WeedGame.Economy;

namespace WeedGame.Interaction.Jobs
{
    /// <summary>
    /// Bricklaying: butter the bed with the trowel, lay the brick on it and drag it onto the string line,
    /// then tap the high end down with the trowel until the spirit level reads level. Scored on the bed,
    /// the line, the level and the speed.
    /// </summary>
    public class BrickGame : JobGame, IDevFinish
    {
        /// <summary>
        /// Brick length, height and depth; SlotX spaces slots by Pitch along x and CourseY raises
        /// each course by Course in y.
        /// </summary>
        const float BrickL = 0.215f, BrickH = 0.065f, BrickD = 0.100f;
        const float Pitch = 0.225f;          // brick + one finger of mortar end joint, stretcher bond
        const float Course = 0.075f;         // brick + bed, the height a course creeps up
        const float Bed = 0.010f;
        /// <summary>
        /// Depth of the footing, the bed and the laid bricks; the brick in hand moves to DevFaceZ
        /// while dragged and to StackZ while it waits on the pallet.
        /// </summary>
        const float WallZ = 0.25f;
        const float FaceZ = 0.200f;
        const float FootY = 0.25f;           // top of the grey concrete footing
        const float BaseY = FootY + 3 * Course; // on top of the three courses already built
        const float StackZ = 0.06999999f;
        const float StackTopY = 0.6285f;     // where a brick is picked off the pallet stack

        /// <summary>
        /// Depth passed to OnWall for the pointer, and the plane just in front of the wall where
        /// the string line and the dragged brick are drawn.
        /// </summary>
        public const float DevFaceZ = 0.19f;
        const int Bins = 8;                  // mortar cells across one brick's bed

        enum Stage : byte { Mortar, Place, Level, Finished }

        /// <summary>
        /// courses times perCourse gives total; index counts the bricks laid and equals total once
        /// the job ends, which is why later lookups clamp it to total - 1.
        /// </summary>
        int courses = 2, perCourse;
        int total, index;
        Stage stage;
        /// <summary>
        /// Mortar per bed cell, where 1 is a full bed: 0.7 counts as covered, anything above 1.35
        /// counts as piled and crossing 1.6 slops.
        /// </summary>
        readonly float[] mortar = new float[Bins];
        /// <summary>
        /// Running sums of per-brick results, each 0..1, divided by total at the end.
        /// </summary>
        float mortarSum, placeSum, levelSum;
        int slops;

        // the brick in hand
        Vector2 brickPos;                              // at brick scale, centre of the brick
        bool dragging;
        float tilt;                                    // degrees, anticlockwise positive
        /// <summary>
        /// tapBase is the nominal swing of one tap, minTaps the fewest taps the starting tilt
        /// needed, and levelTol the largest |tilt| in degrees that counts as level.
        /// </summary>
        float tapBase; int taps, minTaps; float levelTol;

        /// <summary>
        /// cursor is the local pointer on the wall; netCursor is the one received in Read, and only
        /// Watch uses it.
        /// </summary>
        Vector2 cursor, netCursor; bool hasCursor;
        float stoneSound;
        float tapAnim; bool tapLeft;

        /// <summary>
        /// dx is the sideways error from the brick's slot, kept so Read can rebuild the brick at
        /// SlotX plus dx.
        /// </summary>
        struct Laid { public float dx, tilt; public Transform t; }
        readonly List<Laid> laid = new List<Laid>();

        Transform current, trowel, level, bubble, stringLine, mortarRoot, pallet;
        readonly Transform[] mortarCells = new Transform[Bins];
        Material brickMat, mortarMat;

        /// <summary>
        /// Sizes the job by Rank: rank 0 gives 5 bricks a course, 10 in all, and a 0.45 degree
        /// tolerance; rank 2 gives 7 a course, 14 in all, and 0.28 degrees.
        /// </summary>
        protected override void Build()
        {
            perCourse = 5 + Rank;
            total = perCourse * courses;
            levelTol = Rank == 0 ? 0.45f : (Rank == 1 ? 0.35f : 0.28f);
            driftScale = 1.6f;               // a level you can't hold still is not a level you can set

            brickMat = JobKit.Mat(new Color(0.66f, 0.30f, 0.20f), 0.2f);
            mortarMat = JobKit.Mat(new Color(0.70f, 0.69f, 0.65f), 0.15f);
            Material footing = JobKit.Mat(new Color(0.6f, 0.6f, 0.58f), 0.15f);
            Material boards = JobKit.Mat(new Color(0.6f, 0.47f, 0.30f), 0.3f);

            // The footing and the three courses already built, in stretcher bond.
            float runLen = perCourse * Pitch + Pitch;
            // runLen is one pitch longer than a course of new bricks; with perCourse 5 it is 1.35.
            float startX = SlotX(0, 0) - Pitch * 0.5f;
            JobKit.Box(transform, "Footing", footing,
                new Vector3(startX + runLen * 0.5f - BrickD, FootY * 0.5f, WallZ),
                new Vector3(runLen + 0.4f, FootY, 0.34f), default);
            for (int c = 0; c < 3; c++)
            {
                float y = FootY + c * Course;
                for (int j = 0; j <= perCourse; j++)
                {
                    // Even old courses start half a pitch in from startX and odd ones at startX,
                    // and each row gets perCourse + 1 bricks; since startX is SlotX(0,0) -
                    // Pitch/2, the centres of the even courses fall exactly on SlotX(0, j).
                    float x = startX + (j + (c % 2 == 0 ? 0.5f : 0f)) * Pitch;
                    if (x > startX + runLen) continue;
                    JobKit.Box(transform, "OldBrick", brickMat, new Vector3(x, y + Bed + BrickH * 0.5f, WallZ),
                        new Vector3(BrickL, BrickH, BrickD), default);
                }
                JobKit.Box(transform, "OldMortar", mortarMat, new Vector3(startX + runLen * 0.5f, y + Bed * 0.5f, WallZ),
                    new Vector3(runLen, Bed, 0.092f), default);
            }

            // pallet of bricks, off to the right (+x)
            pallet = JobKit.Node(transform, "Pallet", new Vector3(SlotX(0, 0) + 0.45f, 0, StackZ), default);
            JobKit.Box(pallet, "Boards", boards, new Vector3(0, 0.06f, 0), new Vector3(0.30f, 0.12f, 0.24f), default);
            for (int k = 0; k < 7; k++)
            {
                // seven high, every other one turned a little so they don't read as one slab
                JobKit.Box(pallet, "Stack", brickMat, new Vector3(0, 0.12f + BrickH * 0.5f + k * (BrickH + 0.003f), 0),
                    new Vector3(BrickL, BrickH, BrickD), new Vector3(0, (k % 2 == 0 ? 0f : 8f), 0));
            }

            // the line the bricks run along: an unfurled reel the player reads but never picks up
            if (Interactive)
            {
                // Built only when Interactive; UpdateVisuals checks for null before it moves the
                // line.
                stringLine = JobKit.Box(transform, "StringLine", JobKit.Glow(new Color(1f, 0.40f, 0.8f), 0.6f),
                    Vector3.zero, new Vector3(runLen + 0.30f, 0.0025f, 0.0025f));
                JobKit.NoShadows(stringLine);
            }
            mortarRoot = JobKit.Node(transform, "Bed", Vector3.zero, default);
            // Each cell is 5 percent wider than its share of the brick, so neighbouring cells
            // overlap and the bed reads as one strip.
            for (int i = 0; i < Bins; i++)
                mortarCells[i] = JobKit.Box(mortarRoot, "Mortar", mortarMat, Vector3.zero,
                    new Vector3(BrickL / Bins * 1.05f, 0.001f, BrickD * 0.8f));

            // the trowel
            trowel = JobKit.Node(transform, "Trowel", new Vector3(0, BaseY, BrickD), default);
            JobKit.Box(trowel, "Blade", JobKit.Metal(new Color(0.75f, 0.75f, 0.78f), 0.6f),
                new Vector3(0, 0, 0.06f), new Vector3(0.10f, 0.003f, 0.14f));
            JobKit.Box(trowel, "Shank", JobKit.Metal(new Color(0.4f, 0.4f, 0.42f), 0.7f),
                new Vector3(0, 0.025f, -0.010f), new Vector3(0.008f, 0.05f, 0.008f));
            JobKit.Box(trowel, "Handle", boards, new Vector3(0, 0.050f, -0.050f), new Vector3(0.024f, 0.024f, 0.09f));

            // the spirit level and its bubble: a pale vial with two dark marks either side,
            // the bubble always seeking the top of the tilted tube
            level = JobKit.Node(transform, "SpiritLevel", Vector3.zero, default);
            JobKit.Box(level, "Body", JobKit.Mat(new Color(0.95f, 0.78f, 0.1f), 0.4f), Vector3.zero, new Vector3(0.30f, 0.022f, 0.028f));
            JobKit.Box(level, "Vial", JobKit.Glow(new Color(0.7f, 1f, 0.4f), 0.4f), new Vector3(0, 0.004f, -0.0145f), new Vector3(0.07f, 0.012f, 0.002f));
            JobKit.Box(level, "MarkL", JobKit.Mat(Color.black, 0.2f), new Vector3(-0.009f, 0.004f, -0.016f), new Vector3(0.002f, 0.014f, 0.001f));
            JobKit.Box(level, "MarkR", JobKit.Mat(Color.black, 0.2f), new Vector3(0.009f, 0.004f, -0.016f), new Vector3(0.002f, 0.014f, 0.001f));
            bubble = JobKit.Ball(level, "Bubble", JobKit.Glow(new Color(1f, 1f, 0.9f), 1.2f),
                new Vector3(0, 0.004f, -0.0165f), new Vector3(0.014f, 0.009f, 0.002f));
            // Hidden until a brick reaches the Level stage; UpdateVisuals toggles it from then on.
            level.gameObject.SetActive(false);

            BeginBrick();

            tutorialText = "Hold the button and sweep the trowel along the grey bed to spread mortar - evenly, don't pile it up. Drag a brick from the pallet onto the spot (line it up with the pink string). Then click the high end of the brick to tap it down until the bubble sits between the marks.";
        }

        /// <summary>
        /// Integer division: with 6 per course, brick 7 is in course 1 at slot 7 % 6 = 1.
        /// </summary>
        int CourseOf(int i) => i / perCourse;
        /// <summary>
        /// Odd courses shift half a pitch for the bond: SlotX(1, 0) is -0.45 + 0.1125 = -0.3375.
        /// </summary>
        float SlotX(int course, int j) => -0.45f + j * Pitch + (course % 2 == 1 ? Pitch * 0.5f : 0f);
        float CourseY(int course) => BaseY + course * Course;

        float TargetX => SlotX(CourseOf(index), index % perCourse);
        /// <summary>
        /// Centre height of a brick resting on its bed, with index clamped so it stays valid once
        /// index equals total.
        /// </summary>
        float BrickY => CourseY(CourseOf(Mathf.Min(index, total - 1))) + Bed + BrickH * 0.5f;
        /// <summary>
        /// The pick point follows the current slot, 0.45 to its right, which is the same x that
        /// UpdateVisuals eases the pallet to.
        /// </summary>
        Vector2 PalletPick => new Vector2(TargetXSafe + 0.45f, StackTopY);

        /// <summary>
        /// Resets the per-brick state for the next slot; the shared brick object stays hidden until
        /// the Place stage shows it again.
        /// </summary>
        void BeginBrick()
        {
            stage = Stage.Mortar;
            System.Array.Clear(mortar, 0, Bins);
            dragging = false;
            brickPos = PalletPick;
            if (current != null) current.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only one stage handler runs per frame, while visuals and HUD update every frame; the
        /// scoring block is guarded by Done, so it runs once.
        /// </summary>
        protected override void Play(float dt, JobInput input)
        {
            hasCursor = OnWall(input, DevFaceZ, out cursor);
            switch (stage)
            {
                case Stage.Mortar: PlayMortar(dt, input); break;
                case Stage.Place: PlayPlace(input); break;
                case Stage.Level: PlayLevel(input); break;
            }
            // tapAnim falls from 1 to 0 at 6 per second, so the trowel's dip for one tap lasts
            // about a sixth of a second.
            tapAnim = Mathf.MoveTowards(tapAnim, 0f, dt * 6f);
            UpdateVisuals(dt, cursor);
            Hud();

            if (stage == Stage.Finished && !Done)
            {
                Parts[0] = mortarSum / total;
                Parts[1] = placeSum / total;
                Parts[2] = levelSum / total;
                // The speed limits scale with the brick count: for 10 bricks they are passed as
                // 100 and 220.
                Parts[3] = SpeedScore(Elapsed, total * 10f, total * 22f);
                Score = Weighted(0.25f, 0.25f, 0.25f, 0.25f);
                if (Parts[2] > 0.9f) Tips += 3;
                if (Stoned > 0.20f) Note = "The foreman says the wall is 'groovy'. That's not a building term.";
                Done = true;
            }
        }

        /// <summary>
        /// Sweeps only count while the button is held and the pointer is within 0.05 of the bed
        /// top.
        /// </summary>
        void PlayMortar(float dt, JobInput input)
        {
            if (!hasCursor || !input.held) return;
            float topY = CourseY(CourseOf(index)) + 0.004f;
            if (Mathf.Abs(cursor.y - topY) > 0.05f) return;              // over the brick, not beside it
            float left = TargetX - BrickL * 0.5f;
            // col maps the pointer to bin units: the brick's left end is 0 and its right end is
            // Bins, so cell i is centred on i + 0.5.
            float col = (cursor.x - left) / BrickL * Bins;
            bool touched = false;
            for (int i = 0; i < Bins; i++)
            {
                float d = Mathf.Abs(col - (i + 0.5f));
                if (d > 1.1f) continue;
                float was = mortar[i];
                // Cells within 1.1 bins get mortar, with a linear falloff: at col 3.5, cell 3
                // gains 2.4 per second and cells 2 and 4 about 0.22 per second.
                mortar[i] += dt * 2.4f * (1f - d / 1.1f);                // sideways spread designed in
                // Comparing with was makes the warning fire only on the frame a cell crosses 1.6,
                // not on every frame it stays above.
                if (was < 1.6f && mortar[i] >= 1.6f) { slops++; Say("Too much - it's slopping over the edge!", true); }
                touched = true;
            }
            // Limits the scrape sound to one every 0.25 seconds.
            if (touched && Time.time > stoneSound) { stoneSound = Time.time + 0.25f; GameAudio.Play("scrape", 0.35f, Random.Range(0.9f, 1.1f)); }

            // The result is taken on the very frame the last cell reaches 0.7, so cells cannot be
            // topped up after that.
            bool covered = true;
            for (int i = 0; i < Bins; i++) if (mortar[i] < 0.7f) covered = false;
            if (!covered) return;
            // Once every cell is covered the bed is judged: even cover, less whatever is piled up.
            float even = 0f, piled = 0f;
            for (int i = 0; i < Bins; i++) { even += Mathf.Min(1f, mortar[i]); piled += Mathf.Max(0f, mortar[i] - 1.35f); }
            // Example: all cells at 1.0 score 1, all cells at exactly 0.7 score 0.7, and one cell
            // at 1.8 with the rest at 1.0 loses 0.45 / 8 * 0.6, about 0.034.
            float res = Mathf.Clamp01(even / Bins - piled / Bins * 0.6f);
            mortarSum += res;
            stage = Stage.Place;
            brickPos = PalletPick;
            Say(res > 0.9f ? "Nice even bed." : "A bit lumpy.", res < 0.7f);
            GameAudio.Play("pop", 0.3f, 1.3f);
        }

        void PlayPlace(JobInput input)
        {
            if (!hasCursor) return;
            // A drag only starts on a fresh press within 60 percent of a brick length across and
            // 0.09 in height of the brick.
            if (!dragging && input.pressed && Mathf.Abs(cursor.x - brickPos.x) < BrickL * 0.6f && Mathf.Abs(cursor.y - brickPos.y) < 0.09f)
            { dragging = true; GameAudio.Play("pickup", 0.35f, 0.8f); }
            if (!dragging) return;
            if (input.held)
            {
                // Each frame the brick closes 40 percent of the gap to the pointer, so it trails
                // the pointer and settles over a few frames.
                brickPos = Vector2.Lerp(brickPos, cursor, 0.4f);
                return;
            }
            // On release the brick is accepted within 0.06 across and 0.08 in height of its slot;
            // otherwise it goes back to the pallet with nothing scored, and the same slot is tried
            // again.
            dragging = false;
            float dx = brickPos.x - TargetX;
            if (Mathf.Abs(dx) < 0.06f && Mathf.Abs(brickPos.y - BrickY) < 0.08f)
            {
                // Full marks within 4 mm of the slot, falling linearly to 0 at 44 mm: dx of 0.024
                // gives 1 - 0.020 / 0.040 = 0.5.
                float r = Mathf.Clamp01(1f - Mathf.Max(0f, Mathf.Abs(dx) - 0.004f) / 0.040f);
                placeSum += r;
                // The height snaps onto the bed, but the sideways error is kept and carried into
                // the laid brick.
                brickPos = new Vector2(TargetX + dx, BrickY);
                // A random lean, with the fuller side of the bed sitting higher.
                float spread = 0f;
                // Each cell's excess over 1 counts negative left of centre and positive right of
                // centre; the sum is clamped to ±2 degrees before it is added to the random lean.
                for (int i = 0; i < Bins; i++) spread += (mortar[i] - 1f) * (i < Bins / 2 ? -1f : 1f);
                tilt = Range(2.4f, 4.8f + Rank) * (Next(2) == 0 ? -1f : 1f) + Mathf.Clamp(spread, -2f, 2f);
                tapBase = Rank == 2 ? 1.25f : 1.15f;
                // minTaps counts the taps needed, at 1.25 times tapBase each, to bring |tilt|
                // inside levelTol: tilt 4.0, tolerance 0.45 and tapBase 1.15 give ceil(3.55 /
                // 1.4375) = 3.
                minTaps = Mathf.Max(1, Mathf.CeilToInt((Mathf.Abs(tilt) - levelTol) / (tapBase * 1.25f)));
                taps = 0;
                stage = Stage.Level;
                GameAudio.Play("drop", 0.45f, 0.8f);
                Say(r > 0.9f ? "Bang on the line." : "Close enough to the line.", r < 0.6f);
            }
            else
            {
                brickPos = PalletPick;
                Say("Put it on its spot along the string line.", true);
            }
        }

        void PlayLevel(JobInput input)
        {
            // A tap needs a fresh press on the brick, within 60 percent of its length and 0.08 in
            // height of its centre.
            if (!hasCursor || !input.pressed) return;
            float side = cursor.x - brickPos.x;
            if (Mathf.Abs(side) > BrickL * 0.6f || Mathf.Abs(cursor.y - brickPos.y) > 0.08f) return;
            // Clicks within 12 percent of a length from the centre are refused and don't count as
            // a tap.
            if (Mathf.Abs(side) < BrickL * 0.12f) { Say("Tap one END of the brick - the high one.", false); return; }

            taps++;
            tapLeft = side < 0;
            tapAnim = 1f;
            // The swing varies around tapBase, so a tap can overshoot past level and leave the
            // other end high.
            float swing = tapBase * Range(0.75f, Rank == 2 ? 1.6f : 1.3f);
            tilt += tapLeft ? swing : -swing;                            // a tap sinks the end it lands on
            GameAudio.Play("knock", 0.55f, Random.Range(0.9f, 1.1f));

            if (Mathf.Abs(tilt) <= levelTol)
            {
                // One tap beyond minTaps is free and each further tap costs 0.15: with minTaps 3,
                // six taps give 1 - 2 * 0.15 = 0.7.
                float r = Mathf.Clamp01(1f - Mathf.Max(0, taps - minTaps - 1) * 0.15f);
                levelSum += r;
                // dx is stored relative to the slot so Read can rebuild this brick from its
                // position in the list.
                laid.Add(new Laid { dx = brickPos.x - TargetX, tilt = tilt, t = MakeLaidBrick(brickPos, tilt) });
                GameAudio.Play("chime", 0.3f, 1.3f);
                Say(r >= 1f ? "Dead level!" : "Level - took a few taps.", false);
                index++;
                if (index >= total) { stage = Stage.Finished; return; }
                BeginBrick();
            }
        }

        /// <summary>
        /// The bed under a laid brick spans a full Pitch, filling the end joint to the next brick.
        /// </summary>
        Transform MakeLaidBrick(Vector2 pos, float t)
        {
            var b = JobKit.Node(transform, "LaidBrick", new Vector3(pos.x, pos.y, WallZ), default);
            JobKit.Box(b, "Brick", brickMat, Vector3.zero, new Vector3(BrickL, BrickH, BrickD), new Vector3(0, 0, t));
            JobKit.Box(b, "Bed", mortarMat, new Vector3(0, -(BrickH + Bed) * 0.5f, 0), new Vector3(Pitch, Bed, 0.092f), default);
            return b;
        }

        void UpdateVisuals(float dt, Vector2 tool)
        {
            bool alive = stage != Stage.Finished;
            // Clamped so that after the last brick the visuals stay on the final course.
            int cur = CourseOf(Mathf.Min(index, total - 1));

            if (stringLine != null)
            {
                // Centred between the first and last slots of the current course, level with the
                // top of the bricks and just in front of DevFaceZ.
                stringLine.localPosition = new Vector3(SlotX(cur, 0) + (perCourse - 1) * Pitch * 0.5f,
                    CourseY(cur) + Bed + BrickH, DevFaceZ - 0.002f);
                stringLine.gameObject.SetActive(alive);
            }
            mortarRoot.gameObject.SetActive(alive);
            float topY = CourseY(cur);
            for (int i = 0; i < Bins; i++)
            {
                // A cell's thickness is its mortar times Bed, capped at 1.8 beds; near-empty cells
                // are hidden, and cells above 1 grow deeper to show mortar squeezing out.
                float thick = Mathf.Clamp(mortar[i], 0f, 1.8f) * Bed;
                mortarCells[i].gameObject.SetActive(thick > 0.0005f);
                mortarCells[i].localPosition = new Vector3(TargetXSafe - BrickL * 0.5f + (i + 0.5f) * BrickL / Bins,
                    topY + thick * 0.5f, WallZ);
                mortarCells[i].localScale = new Vector3(BrickL / Bins * 1.05f, Mathf.Max(0.001f, thick),
                    BrickD * (0.8f + Mathf.Max(0f, mortar[i] - 1f) * 0.3f));
            }

            // The brick in hand is one object, created on first use and reused for every brick;
            // laid bricks are separate copies made by MakeLaidBrick.
            if (current == null) current = JobKit.Box(transform, "Brick", brickMat, Vector3.zero, new Vector3(BrickL, BrickH, BrickD));
            bool showBrick = stage == Stage.Place || stage == Stage.Level;
            current.gameObject.SetActive(showBrick);
            if (showBrick)
            {
                // The brick eases over from the pallet and only tilts while it is being levelled.
                float tgtZ = stage == Stage.Level ? WallZ : (dragging ? DevFaceZ : StackZ);
                current.localPosition = Vector3.Lerp(current.localPosition, new Vector3(brickPos.x, brickPos.y, tgtZ), JobKit.Ease(25f, dt));
                current.localRotation = Quaternion.Euler(0, 0, stage == Stage.Level ? tilt : 0f);
            }

            JobKit.SetActive(level, stage == Stage.Level);
            if (stage == Stage.Level)
            {
                level.localPosition = new Vector3(brickPos.x, brickPos.y + BrickH * 0.5f + 0.011f, DevFaceZ + 0.040f);
                level.localRotation = Quaternion.Euler(0, 0, tilt);
                // When stoned the bubble wanders.
                float jolt = Stoned > 0.1f ? (Mathf.PerlinNoise(Time.time * 0.9f, 1.3f) - 0.5f) * 3f * Stoned : 0f;
                // The jolt only moves the bubble on screen, while the scored tilt is unchanged.
                // The bubble moves 0.030 per 4 degrees and stops at 4 degrees, so its centre stays
                // between the marks at ±0.009 while the shown tilt is under 1.2 degrees.
                float b = Mathf.Clamp((tilt + jolt) / 4f, -1f, 1f) * 0.030f;
                bubble.localPosition = new Vector3(b, 0.004f, -0.0165f);
            }

            JobKit.SetActive(trowel, stage == Stage.Mortar || stage == Stage.Level);
            if (stage == Stage.Mortar)
            {
                // The blade follows the pointer but is kept just above the bed top.
                trowel.localPosition = Vector3.Lerp(trowel.localPosition,
                    new Vector3(tool.x, Mathf.Max(topY + 0.006f, tool.y), WallZ - 0.02f), JobKit.Ease(30f, dt));
                trowel.localRotation = Quaternion.Euler(0, 0, 0f);
            }
            else if (stage == Stage.Level)
            {
                // tapAnim runs from 1 to 0, so the sine lifts the trowel and brings it back down
                // within each tap.
                float lift = Mathf.Sin(tapAnim * Mathf.PI) * 0.030f;
                trowel.localPosition = Vector3.Lerp(trowel.localPosition,
                    new Vector3(tool.x, tool.y + 0.060f - lift, WallZ - 0.10f), JobKit.Ease(30f, dt));
                trowel.localRotation = Quaternion.Euler(0, 0, 180f);
            }

            if (pallet != null)
            {
                // Eases more slowly than the other objects toward its spot beside the next slot.
                pallet.localPosition = Vector3.Lerp(pallet.localPosition, new Vector3(TargetXSafe + 0.45f, 0f, StackZ), JobKit.Ease(3f, dt));
            }
        }

        /// <summary>
        /// Like TargetX, but with index clamped to total - 1 so it stays valid after the last
        /// brick.
        /// </summary>
        float TargetXSafe => SlotX(CourseOf(Mathf.Min(index, total - 1)), Mathf.Min(index, total - 1) % perCourse);

        void Hud()
        {
            counter = "Brick " + (Mathf.Min(index + 1, total)) + "/" + total;
            // Adds a fraction for the current stage: brick 3 of 10 in the Place stage shows (2 +
            // 0.4) / 10 = 0.24.
            float inHand = stage == Stage.Mortar ? 0.1f : (stage == Stage.Place ? 0.4f : 0.7f);
            progress = Mathf.Clamp01((index + (stage == Stage.Finished ? 0f : inHand)) / total);
            cardTitle = "Job card";
            card = "Garden wall, " + courses + " courses of " + perCourse +
                   "\n\n1. Butter the bed\n2. Set the brick to the line\n3. Tap it level" +
                   "\n\nLevel within " + levelTol.ToString("0.0") + " deg";
            meter = -1f;
            switch (stage)
            {
                case Stage.Mortar: instruction = "Hold <b>[Left Mouse]</b> and sweep the trowel along the <b>bed</b> - even, not too much"; break;
                case Stage.Place: instruction = (dragging ? "Drop it on its spot, lined up with the <b>string</b>" : "Drag a brick from the <b>pallet</b> (right) onto the bed"); break;
                case Stage.Level: instruction = "Click the <b>high end</b> of the brick to tap it down - bubble between the marks"; break;
                default: instruction = "Wall's up!"; break;
            }
        }

        public override void ViewPose(out Vector3 position, out Quaternion rotation, out float fov)
        {
            // The camera sits at z -0.53, 0.28 above the current course top, and looks at a point
            // on the wall 0.12 along from the slot.
            float t = TargetXSafe + 0.12f; // angled a touch along the wall, so you look into the courses
            float top = CourseY(CourseOf(Mathf.Min(index, total - 1))) + 0.05f;
            Vector3 at = transform.TransformPoint(new Vector3(t, top, WallZ));
            position = transform.TransformPoint(new Vector3(t, top + 0.28f, -0.53f));
            rotation = Quaternion.LookRotation(at - position, transform.up);
            fov = 48f;
        }

        // ----- network -----
        public override void Write(NetworkWriter w)
        {
            // The field order here must match Read exactly.
            w.WriteVector2(cursor);
            // index, stage and the laid count each travel as a single byte, so they carry values
            // only up to 255.
            w.WriteByte((byte)index);
            w.WriteByte((byte)stage);
            // Mortar is halved before packing and doubled on Read, so the range 0 to 2 maps onto
            // 0..1.
            for (int i = 0; i < Bins; i++) w.WriteByte(JobKit.Pack01(mortar[i] / 2f));
            w.WriteVector2(brickPos);
            w.WriteBool(dragging);
            w.WriteFloat(tilt);
            // The bricks already laid go along too, so a watcher sees the whole wall.
            w.WriteByte((byte)laid.Count);
            // Every laid brick is sent each time, and Read builds only those beyond its own list.
            foreach (var l in laid) { w.WriteFloat(l.dx); w.WriteFloat(l.tilt); }
        }

        public override void Read(NetworkReader r)
        {
            // The sender's pointer goes into netCursor, so the watcher's own cursor field is left
            // alone.
            netCursor = r.ReadVector2();
            index = r.ReadByte();
            stage = (Stage)r.ReadByte();
            for (int i = 0; i < Bins; i++) mortar[i] = JobKit.Unpack01(r.ReadByte()) * 2f;
            brickPos = r.ReadVector2();
            dragging = r.ReadBool();
            tilt = r.ReadFloat();
            int n = r.ReadByte();
            for (int i = 0; i < n; i++)
            {
                float dx = r.ReadFloat(), t = r.ReadFloat();
                // Entries already built are skipped, but their two floats are still read to keep
                // the stream aligned.
                if (i < laid.Count) continue;
                int c = i / perCourse;
                // Rebuilt at the spot PlayLevel used: the slot's x plus dx, at the bed height of
                // that course.
                var pos = new Vector2(SlotX(c, i % perCourse) + dx, CourseY(c) + Bed + BrickH * 0.5f);
                laid.Add(new Laid { dx = dx, tilt = t, t = MakeLaidBrick(pos, t) });
            }
        }

        /// <summary>
        /// Watchers only redraw from the received state; no stage handler or scoring runs.
        /// </summary>
        public override void Watch(float dt) => UpdateVisuals(dt, netCursor);

        /// <summary>
        /// Sets every part and the score to one value and ends the job without laying any more
        /// bricks.
        /// </summary>
        public void DevFinish(float score01)
        {
            for (int i = 0; i < Parts.Length; i++) Parts[i] = score01;
            Score = score01; Done = true;
        }

        public string DevStage => stage.ToString();
        public int DevIndex => index;
        public int DevTotal => total;
        public float DevTilt => tilt;
        public float DevTol => levelTol;
        /// <summary>
        /// The sweep ends reach 20 mm past each end of the brick, at the height PlayMortar checks
        /// against.
        /// </summary>
        public Vector2 DevBedStart => new Vector2(TargetXSafe - BrickL * 0.5f - 0.020f, CourseY(CourseOf(Mathf.Min(index, total - 1))) + 0.004f);
        public Vector2 DevBedEnd => new Vector2(TargetXSafe + BrickL * 0.5f + 0.020f, CourseY(CourseOf(Mathf.Min(index, total - 1))) + 0.004f);
        public Vector2 DevPallet => PalletPick;
        public Vector2 DevSpot => new Vector2(TargetXSafe, BrickY);
        /// <summary>
        /// Points 40 percent of a brick length from its centre, outside the 12 percent dead zone
        /// and inside the 60 percent reach that PlayLevel accepts.
        /// </summary>
        public Vector2 DevEnd(bool left) => new Vector2(brickPos.x + (left ? -1f : 1f) * BrickL * 0.4f, brickPos.y);
    }
}
