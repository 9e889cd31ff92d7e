/*
 * Runs the dish-washing job: dirty dishes arrive in a tub on a timer, the player drags one into
 * the sink, scrubs its grime spots away, rinses it under the tap, and drops it onto the rack row
 * that matches its type. Build lays out the scene and seeds the tub. Play then drives arrivals,
 * input, scrubbing, rinsing and dropping each frame, and once every dish is racked it turns speed,
 * chips, wrong rows and tub overflow into the score. Write and Read carry a compact snapshot of
 * the round to watchers, and Watch replays only its visuals.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Avatar;
using WeedGame.Economy;
using Random = UnityEngine.Random;

namespace WeedGame.Interaction.Jobs
{
    /// <summary>Dishes — take the dirty dishes from the tub, scrub every stain off in the sink, rinse
    ///          them under the tap, and put them on the right row of the rack. Slamming a dish down
    ///          on the rack chips it.</summary>
    public class DishesGame : JobGame, IDevFinish
    {
        /// <summary>
        /// Radius of the tap's rinse zone around TapC; Drop and UpdateVisuals use the same radius.
        /// </summary>
        const float TapR = 0.07f;

        /// <summary>
        /// The byte values 0, 1 and 2 double as rack row indices into RackZ and racked, so this
        /// order must match the order of RackZ.
        /// </summary>
        public enum Dish : byte { Plate, Bowl, Mug }

        /// <summary>
        /// Layout in table-plane coordinates, where x is left to right and y maps to the scene's z
        /// depth.
        /// </summary>
        static readonly Vector2 TubC = new Vector2(-0.36f, 0.02f), TubSize = new Vector2(0.26f, 0.30f);
        static readonly Vector2 SinkC = new Vector2(0f, 0.02f), SinkSize = new Vector2(0.30f, 0.28f);
        static readonly Vector2 TapC = new Vector2(0f, 0.10f);
        static readonly Vector2 RackC = new Vector2(0.35f, 0.02f);
        static readonly float[] RackZ = { 0.12f, 0.02f, -0.09f };             // plates back, bowls middle, mugs front
        /// <summary>
        /// Tub count at or above this marks the tub as full and adds to overflow time; arrivals do
        /// not stop at this count.
        /// </summary>
        const int TubMax = 6;
        /// <summary>
        /// RinseNeeded is in seconds held under the tap. SlamSpeed is the release speed in plane
        /// units per second above which a racked dish chips.
        /// </summary>
        const float RinseNeeded = 1.1f, SlamSpeed = 1.1f;

        readonly List<Dish> tub = new List<Dish>();
        readonly List<Transform> tubVisuals = new List<Transform>();
        /// <summary>
        /// Count of dishes racked per row, indexed by (int)Dish.
        /// </summary>
        readonly int[] racked = new int[3];
        readonly List<Transform> rackVisuals = new List<Transform>();
        /// <summary>
        /// total dishes in the round, arrived so far, done (racked), chips from slamming, and wrong
        /// rows attempted.
        /// </summary>
        int total, arrived, done, chips, wrong;
        /// <summary>
        /// stubborn is the starting dirt of every grime spot. For example, at Rank 2 spots start at
        /// 1.6, and arrivals come about every 6 seconds.
        /// </summary>
        float nextArrival, arrivalEvery, overflowTime, stubborn;

        /// <summary>
        /// State of the one dish being worked on. hasDish stays true from the moment it leaves the
        /// tub until it is racked.
        /// </summary>
        bool hasDish;
        Dish dish;
        // Work dish (the one on the counter).
        struct Spot { public Vector2 pos; public float dirt; public Transform t; }
        /// <summary>
        /// Grime spots on the work dish, stored as offsets from dishPos. Spot is a struct, so
        /// changes must be written back into the list.
        /// </summary>
        readonly List<Spot> spots = new List<Spot>();
        Transform dishT;
        float rinse;
        bool dragging;
        /// <summary>
        /// dishPos is the work dish's plane position. lastCursor and cursor are the previous and
        /// current plane hits, so Scrub can measure the movement between frames.
        /// </summary>
        Vector2 dishPos, lastCursor, cursor;
        bool hasCursor;
        Transform sponge, stream;
        float scrubSound;
        /// <summary>
        /// Cursor samples as (x, y, time) from roughly the last 0.1 seconds, used by Drop to
        /// estimate release speed.
        /// </summary>
        readonly Queue<Vector3> speedSamples = new Queue<Vector3>();

        protected override void Build()
        {
            // Rank sets the round size, the arrival interval and the spot toughness together.
            total = 10 + Rank * 2;                                            // 10-40
            arrivalEvery = 9f - Rank * 1.5f;
            stubborn = 1f + Rank * 0.3f;

            var wood = JobKit.Mat(new Color(0.55f, 0.60f, 0.66f), 0.35f);
            var steel = JobKit.Metal(new Color(0.78f, 0.80f, 0.83f), 0.75f);
            var enamel = JobKit.Metal(new Color(0.85f, 0.86f, 0.88f), 0.6f);
            var sudsM = AvatarWater();

            // Dish tub (washing-up bowl), left.
            JobKit.Box(transform, "TubFloor", wood, new Vector3(TubC.x, 0.004f, TubC.y), new Vector3(TubSize.x, 0.008f, TubSize.y));
            // Walls on both sides of each axis: sx of -1 and 1 put them at ±half the tub size.
            foreach (int sx in new[] { -1, 1 })
            {
                JobKit.Box(transform, "TubWallX", wood, new Vector3(TubC.x + sx * TubSize.x / 2, 0.05f, TubC.y), new Vector3(0.012f, 0.10f, TubSize.y));
                JobKit.Box(transform, "TubWallZ", wood, new Vector3(TubC.x, 0.05f, TubC.y + sx * TubSize.y / 2), new Vector3(TubSize.x, 0.10f, 0.012f));
            }
            // The sink basin, middle — rail along the back, tap pillar + arm above it.
            JobKit.Box(transform, "SinkFloor", steel, new Vector3(SinkC.x, 0.004f, SinkC.y), new Vector3(SinkSize.x, 0.008f, SinkSize.y));
            foreach (int sx in new[] { -1, 1 })
            {
                JobKit.Box(transform, "SinkWallX", steel, new Vector3(SinkC.x + sx * SinkSize.x / 2, 0.035f, SinkC.y), new Vector3(0.012f, 0.07f, SinkSize.y));
                JobKit.Box(transform, "SinkWallZ", steel, new Vector3(SinkC.x, 0.035f, SinkC.y + sx * SinkSize.y / 2), new Vector3(SinkSize.x, 0.07f, 0.012f));
            }
            JobKit.Box(transform, "Suds", sudsM, new Vector3(SinkC.x, 0.022f, SinkC.y), new Vector3(SinkSize.x - 0.02f, 0.002f, SinkSize.y - 0.02f));
            JobKit.Cyl(transform, "TapPost", steel, new Vector3(TapC.x, 0.12f, SinkC.y + SinkSize.y / 2 + 0.02f), 0.012f, 0.24f);
            // The arm runs in depth from above the post back to TapC.y, centred halfway between
            // the two, so the stream at TapC hangs from its end.
            JobKit.Box(transform, "TapArm", steel, new Vector3(TapC.x, 0.235f, (TapC.y + SinkC.y + SinkSize.y / 2 + 0.02f) / 2), new Vector3(0.018f, 0.018f, SinkC.y + SinkSize.y / 2 + 0.02f - TapC.y));
            // The water stream stays hidden until UpdateVisuals sees a clean dish held inside the
            // tap zone.
            stream = JobKit.Cyl(transform, "Stream", JobKit.Glow(new Color(0.75f, 0.88f, 1f), 0.25f), new Vector3(TapC.x, 0.13f, TapC.y), 0.006f, 0.20f);
            stream.gameObject.SetActive(false);
            if (Interactive)
                JobKit.NoShadows(JobKit.MeshAt(transform, "TapZone", JobKit.Annulus(TapR, 0.004f, 48),
                    JobKit.Glow(new Color(0.6f, 0.85f, 1f), 0.5f), new Vector3(TapC.x, 0.024f, TapC.y)));

            // Drain rack, right — a tray with a wire over it, slots at the back (plates), middle (bowls), front (mugs).
            JobKit.Box(transform, "RackTray", steel, new Vector3(RackC.x, 0.004f, RackC.y), new Vector3(0.26f, 0.008f, 0.34f));
            for (int w = 0; w < 4; w++)
                JobKit.Box(transform, "Wire", enamel, new Vector3(RackC.x, 0.02f, RackC.y + 0.155f - w * 0.10f),
                    new Vector3(0.25f, 0.03f, 0.004f));

            // Ghost dishes at 0.45 scale beside each rack row show which type belongs where. They
            // are made only in interactive play.
            if (Interactive)
                for (int i = 0; i < 3; i++)
                {
                    var slot = DishVisual((Dish)i, transform, false);
                    slot.localPosition = new Vector3(RackC.x + 0.17f, 0.004f, RackZ[i]);
                    slot.localScale = Vector3.one * 0.45f;
                }

            // The sponge.
            sponge = JobKit.Node(transform, "Sponge", new Vector3(0f, 0.08f, -0.1f));
            JobKit.Box(sponge, "Soft", JobKit.Mat(new Color(1f, 0.85f, 0.25f), 0.1f), Vector3.zero, new Vector3(0.05f, 0.020f, 0.035f));
            JobKit.Box(sponge, "Scour", JobKit.Mat(new Color(0.2f, 0.55f, 0.3f), 0.1f), new Vector3(0f, -0.012f, 0f), new Vector3(0.05f, 0.005f, 0.035f));

            // Seeds the tub with three dishes at the start, and the timer then runs from
            // arrivalEvery.
            for (int i = 0; i < 3; i++) Arrive();
            nextArrival = arrivalEvery;

            tutorialText = "Drag a dish from the tub into the sink. Hold the button and rub every brown spot away, then drag the clean dish under the tap (blue ring) until it's rinsed, and put it in its row of the rack: plates at the back, bowls in the middle, mugs at the front. Gently!";
        }

        /// <summary>Soapy water — the avatar glass material, tinted pale blue.</summary>
        static Material AvatarWater() => WeedGame.Avatar.AvatarMaterials.Glass(new Color(0.85f, 0.92f, 0.95f));

        /// <summary>
        /// Adds one dish to the tub unless all of the round's dishes have already arrived. The tub
        /// visuals are rebuilt, and a clink plays except in the first half second.
        /// </summary>
        void Arrive()
        {
            if (arrived >= total) return;
            var d = (Dish)Next(3);
            // A second draw can override the first with Plate, which tilts arrivals toward plates.
            if (Next(2) == 0) d = Dish.Plate;                                 // plenty of plates — they're the quick ones
            tub.Add(d);
            arrived++;
            RebuildTub();
            if (Elapsed > 0.5f) GameAudio.Play("clink", 0.4f, Random.Range(0.9f, 1.1f));
        }

        /// <summary>
        /// Destroys and recreates every tub visual so the pile always matches the tub list.
        /// </summary>
        void RebuildTub()
        {
            foreach (var v in tubVisuals)
                if (v != null) Destroy(v.gameObject);
            tubVisuals.Clear();
            for (int i = 0; i < tub.Count; i++)
            {
                var v = DishVisual(tub[i], transform, true);
                // Two columns from i % 2, rising 0.02 per pair from i / 2, with depth jittered by
                // (i*7 % 3) - 1. For example, i = 0, 1, 2, 3 give depth offsets of -1, 0, 1 and -1
                // times 0.06.
                v.localPosition = new Vector3(TubC.x + ((i % 2) - 0.5f) * 0.10f, 0.012f + (i / 2) * 0.02f, TubC.y + ((i * 7 % 3) - 1) * 0.06f);
                v.localRotation = Quaternion.Euler(8f * ((i % 3) - 1), i * 37f, 6f);
                tubVisuals.Add(v);
            }
        }

        static Mesh PlateMesh() => JobKit.Lathe("plate", new[]
        {
            new Vector2(0.035f, 0f), new Vector2(0.045f, 0.006f), new Vector2(0.062f, 0.012f), new Vector2(0.064f, 0.014f),
        }, segs: 28, capBottom: true);
        static Mesh BowlMesh() => JobKit.Lathe("bowl", new[]
        {
            new Vector2(0.022f, 0f), new Vector2(0.040f, 0.012f), new Vector2(0.052f, 0.035f), new Vector2(0.054f, 0.040f),
        }, segs: 24);
        static Mesh MugMesh() => JobKit.Lathe("mug", new[]
        {
            new Vector2(0.032f, 0f), new Vector2(0.034f, 0.004f), new Vector2(0.034f, 0.070f),
        }, segs: 20);
        /// <summary>
        /// Builds a fresh visual for a dish type under parent. When dirty is true it adds one fixed
        /// grime blob, which is used for tub dishes. The work dish gets its own per-spot grime from
        /// BuildWorkDish instead.
        /// </summary>
        Transform DishVisual(Dish d, Transform parent, bool dirty)
        {
            var ceramic = JobKit.Mat(new Color(0.96f, 0.95f, 0.92f), 0.7f);
            var root = JobKit.Node(parent, d.ToString());
            switch (d)
            {
                case Dish.Plate:
                    JobKit.MeshAt(root, "Body", PlateMesh(), ceramic);
                    JobKit.MeshAt(root, "Rim", JobKit.Annulus(0.055f, 0.006f, 48), JobKit.Mat(new Color(0.3f, 0.6f, 0.62f), 0.6f), new Vector3(0, 0.0145f, 0)); // a bit of colour
                    break;
                case Dish.Bowl:
                    JobKit.MeshAt(root, "Body", BowlMesh(), ceramic);
                    break;
                default: // Mug — a lathed cup with a torus handle.
                    JobKit.MeshAt(root, "Body", MugMesh(), JobKit.Mat(new Color(0.85f, 0.4f, 0.3f), 0.6f));
                    JobKit.MeshAt(root, "Handle", WeedGame.Avatar.Loft.Torus(0.016f, 0.004f, 1f, 24, 10),
                        JobKit.Mat(new Color(0.85f, 0.4f, 0.3f), 0.6f), new Vector3(0.038f, 0.035f, 0), new Vector3(90f, 0f, 0f));
                    break;
            }
            if (dirty)
            {
                var grime = JobKit.Mat(new Color(0.45f, 0.32f, 0.18f), 0.1f);
                JobKit.Ball(root, "Grime", grime, new Vector3(0.010f, SurfaceY(d) + 0.001f, 0.008f), new Vector3(0.030f, 0.003f, 0.024f));
            }
            return root;
        }

        /// <summary>How high a dish's working surface is above its base — used to seat the grime
        ///          on the dish.</summary>
        static float SurfaceY(Dish d) => d switch { Dish.Bowl => 0.004f, Dish.Plate => 0.007f, _ => 0.006f };

        /// <summary>How far out from a dish's centre the grime spots may sit: plates reach 0.040,
        ///          bowls 0.030, mugs 0.022.</summary>
        static float SpotRange(Dish d) => d switch { Dish.Bowl => 0.030f, Dish.Plate => 0.040f, _ => 0.022f };

        /// <summary>
        /// Takes the top (last) dish of the tub. It starts dragging at once, so the dish follows
        /// the cursor straight out of the tub, and rinse progress resets for the new dish.
        /// </summary>
        void TakeFromTub()
        {
            if (hasDish || tub.Count == 0) return;
            dish = tub[tub.Count - 1];
            tub.RemoveAt(tub.Count - 1);
            RebuildTub();
            hasDish = true;
            rinse = 0f;
            dragging = true;
            dishPos = cursor;
            BuildWorkDish(true);
            GameAudio.Play("clink", 0.35f, 1.15f);
        }

        /// <summary>
        /// Replaces the work dish visual and its spots. With grime, it scatters spots at a random
        /// angle and at a radius up to SpotRange for the dish type, and each spot starts with dirt
        /// equal to stubborn.
        /// </summary>
        void BuildWorkDish(bool withGrime)
        {
            if (dishT != null) Destroy(dishT.gameObject);
            dishT = DishVisual(dish, transform, false);
            foreach (var s in spots) if (s.t != null) Destroy(s.t.gameObject);
            spots.Clear();
            if (!withGrime) return;
            int n = 3 + Next(2) + Rank / 1;
            var g = JobKit.Mat(new Color(0.45f, 0.32f, 0.18f), 0.1f);
            for (int i = 0; i < n; i++)
            {
                float a = Range(0, Mathf.PI * 2), r = Range(0f, SpotRange(dish)), rad = Range(0.012f, 0.020f);
                var p = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                var t = JobKit.Ball(dishT, "Grime", g, new Vector3(p.x, SurfaceY(dish) + 0.001f, p.y), new Vector3(rad, 0.003f, rad * Range(0.7f, 1.2f)), new Vector3(0, Range(0, 180), 0));
                spots.Add(new Spot { pos = p, dirt = stubborn, t = t });
            }
        }

        /// <summary>
        /// Total remaining dirt, with negative values clamped to zero. Clean treats anything at or
        /// below 0.001 as done.
        /// </summary>
        float Dirt()
        {
            float d = 0f;
            foreach (var s in spots) d += Mathf.Max(0f, s.dirt);
            return d;
        }

        bool Clean => hasDish && Dirt() <= 0.001f;

        /// <summary>
        /// Stores the previous cursor before reading the new one, because Scrub uses the gap
        /// between the two. The speed queue is then trimmed to the last 0.1 seconds.
        /// </summary>
        protected override void Play(float dt, JobInput input)
        {
            lastCursor = cursor;
            hasCursor = OnPlane(input, 0.03f, out cursor);
            speedSamples.Enqueue(new Vector3(cursor.x, cursor.y, Time.time));
            while (speedSamples.Count > 0 && Time.time - speedSamples.Peek().z > 0.1f) speedSamples.Dequeue();

            // Dirty dishes arrive.
            if (arrived < total && Elapsed >= nextArrival) { Arrive(); nextArrival = Elapsed + arrivalEvery * Range(0.8f, 1.2f); if (tub.Count > TubMax) Say("The tub's overflowing!", true); }
            // Overflow time counts every frame the tub is at or over TubMax, and later lowers the
            // third score part.
            if (tub.Count >= TubMax) overflowTime += dt;
            // If nothing is waiting and nothing is in hand, the next arrival is pulled forward to
            // within one second.
            if (arrived < total && tub.Count == 0 && !hasDish) nextArrival = Mathf.Min(nextArrival, Elapsed + 1f);  // don't stall the round

            if (hasCursor)
            {
                // A press either takes a dish from the tub or picks up the work dish again. Only a
                // clean dish within 0.09 of the cursor can be picked up, so a dirty dish stays put
                // to be scrubbed.
                if (input.pressed)
                {
                    if (!hasDish && Inside(cursor, TubC, TubSize)) TakeFromTub();
                    else if (hasDish && !dragging && Clean && Vector2.Distance(cursor, dishPos) < 0.09f) dragging = true;
                }

                // ---- Scrubbing (the sponge presses down wherever you move while held) ---
                if (hasDish && !dragging && input.held && !Clean) Scrub(dt);

                // Eases the dish toward the cursor rather than snapping to it. This smoothing also
                // affects where Drop judges the landing.
                if (dragging && input.held)
                    dishPos = Vector2.Lerp(dishPos, cursor, JobKit.Ease(30f, dt));
                // Drop runs before the rinse check, so on the release frame the dish is already
                // back in sink-or-rack logic.
                if (dragging && input.released) Drop();

                // Rinsing under the tap.
                if (dragging && Vector2.Distance(dishPos, TapC) < TapR && Clean)
                {
                    // Rinse time only builds while a clean dish is carried inside TapR. It is
                    // capped at RinseNeeded, and the chime fires once on the frame it crosses the
                    // cap.
                    float was = rinse;
                    rinse = Mathf.Min(RinseNeeded, rinse + dt);
                    if (was < RinseNeeded && rinse >= RinseNeeded) { GameAudio.Play("chime", 0.35f, 1.4f); Say("Squeaky clean - rack it.", false); }
                }
            }

            // Watchers do not get HUD or scoring; they only mirror state through Read and Watch.
            if (!Interactive) return;
            UpdateVisuals(dt, cursor, dragging);
            Hud();
            if (done >= total)
            {
                // The round's time is passed to SpeedScore along with two bounds that scale with
                // total. For example, Rank 0 with 10 dishes passes 85 and 170 seconds.
                float speed = SpeedScore(Elapsed, total * (8.5f - Rank * 0.6f), total * 17f);
                Parts[0] = speed;
                // Each chip costs 0.2 and each wrong row 0.08. For example, 2 chips and 1 wrong
                // row give 0.52.
                Parts[1] = Mathf.Clamp01(1f - chips * 0.2f - wrong * 0.08f);
                // 25 seconds with a full tub drives this part to zero.
                Parts[2] = Mathf.Clamp01(1f - overflowTime / 25f);
                Score = Weighted(0.4f, 0.35f, 0.25f);
                // A round with no chips and no wrong rows adds 3 to Tips.
                if (chips == 0 && wrong == 0) Tips += 3;
                Done = true;
            }
        }

        /// <summary>
        /// Axis-aligned box test where size is the full width and depth, centred on c.
        /// </summary>
        static bool Inside(Vector2 p, Vector2 c, Vector2 size) => Mathf.Abs(p.x - c.x) <= size.x / 2 && Mathf.Abs(p.y - c.y) <= size.y / 2;

        /// <summary>
        /// Lowers the dirt of every live spot within 0.03 of the cursor by 3.2 times the cursor
        /// travel since last frame. For example, moving 0.01 per frame over a spot with dirt 1
        /// clears it in about 32 frames, while travel under 0.0004 does nothing.
        /// </summary>
        void Scrub(float dt)
        {
            float move = Vector2.Distance(cursor, lastCursor);
            if (move < 0.0004f) return;
            bool scrubbed = false;
            for (int i = 0; i < spots.Count; i++)
            {
                var s = spots[i];
                if (s.dirt <= 0) continue;
                var world = dishPos + s.pos;
                if (Vector2.Distance(cursor, world) > 0.03f) continue;
                s.dirt -= move * 3.2f;
                scrubbed = true;
                if (s.dirt <= 0f)
                {
                    s.dirt = 0f;
                    if (s.t != null) s.t.gameObject.SetActive(false);
                    if (Clean) { Say("Clean! Now rinse it under the tap.", false); GameAudio.Play("pop", 0.35f, 1.5f); }
                }
                else if (s.t != null) s.t.localScale = new Vector3(s.t.localScale.x, 0.003f * Mathf.Clamp01(s.dirt / stubborn + 0.2f), s.t.localScale.z);
                // Writes the modified struct copy back into the list.
                spots[i] = s;
            }
            // Throttles the scrub sound to at most one play every 0.22 seconds.
            if (scrubbed && Time.time > scrubSound) { scrubSound = Time.time + 0.22f; GameAudio.Play("scrub", 0.35f, Random.Range(0.9f, 1.15f)); }
        }

        /// <summary>
        /// Called when a carried dish is released. A dish dropped in the rack area is checked for
        /// being clean, rinsed, in the right row and set down gently. Every other outcome puts the
        /// dish back at the sink.
        /// </summary>
        void Drop()
        {
            dragging = false;
            // How fast the dish was moving when let go.
            float speed = 0f;
            // Speed is the straight distance from the oldest sample in the last 0.1 seconds to the
            // release point, divided by the time between them, with a floor of 0.02 seconds. For
            // example, 0.12 of travel in 0.1 seconds gives 1.2, which is above SlamSpeed and chips
            // the dish.
            if (speedSamples.Count >= 2)
            {
                var a = speedSamples.Peek(); var p = new Vector3(cursor.x, cursor.y, Time.time);
                speed = Vector2.Distance(new Vector2(a.x, a.y), new Vector2(p.x, p.y)) / Mathf.Max(0.02f, p.z - a.z);
            }

            // The rack drop area is 0.30 by 0.38 around RackC, slightly larger than the tray.
            if (Inside(dishPos, RackC, new Vector2(0.30f, 0.38f)))
            {
                if (!Clean) { Say("That's still dirty!", true); ReturnToSink(); return; }
                if (rinse < RinseNeeded) { Say("Still soapy - rinse it under the tap first.", true); ReturnToSink(); return; }
                // The shelf this lands on, by depth.
                int shelf = 0;
                float near = 9f;
                // Picks the row whose RackZ is nearest the dish's depth. For example, a depth of
                // 0.05 is 0.07, 0.03 and 0.14 away from the three rows, so it lands in row 1
                // (bowls).
                for (int i = 0; i < 3; i++) { float dd = Mathf.Abs(dishPos.y - RackZ[i]); if (dd < near) { near = dd; shelf = i; } }
                if (shelf != (int)dish)
                {
                    wrong++;
                    Say(dish == Dish.Plate ? "Plates go at the back." : dish == Dish.Bowl ? "Bowls go in the middle." : "Mugs go at the front.", true);
                    GameAudio.Play("error", 0.35f, 1f);
                    ReturnToSink(); return;
                }
                // A chip still racks the dish; it only counts against the score.
                if (speed > SlamSpeed) { chips++; Say("Clack! You chipped it. Easy does it.", true); GameAudio.Play("crack", 0.6f, 1f); }
                else GameAudio.Play("clink", 0.45f, 0.9f);
                racked[shelf]++;
                done++;
                hasDish = false;
                if (dishT != null) Destroy(dishT.gameObject);
                dishT = null;
                spots.Clear();
                RebuildRack();
                return;
            }
            // Anything dropped outside the rack returns to the sink. The hint shows only when the
            // drop was outside a margin-widened sink and not at the tap, and rinse progress is
            // kept.
            if (!Inside(dishPos, SinkC, SinkSize + Vector2.one * 0.06f) && Vector2.Distance(dishPos, TapC) > TapR)
                Say("It goes in the sink or the rack.", false);
            ReturnToSink();
        }

        void ReturnToSink() => dishPos = SinkC + new Vector2(0f, -0.02f);

        /// <summary>
        /// Recreates all rack visuals from the racked counts. Plates stand on edge in a row of 8
        /// positions, so positions repeat after 8 plates. Bowls stack 3 per layer and mugs 4 per
        /// layer.
        /// </summary>
        void RebuildRack()
        {
            foreach (var v in rackVisuals)
                if (v != null) Destroy(v.gameObject);
            rackVisuals.Clear();
            for (int s = 0; s < 3; s++)
                for (int i = 0; i < racked[s]; i++)
                {
                    var v = DishVisual((Dish)s, transform, false);
                    float x = RackC.x - 0.10f + (i % 8) * 0.028f;
                    if (s == 0) { v.localPosition = new Vector3(x, 0.066f, RackZ[0]); v.localRotation = Quaternion.Euler(0, 0, 80f); }
                    else if (s == 1) { v.localPosition = new Vector3(RackC.x - 0.07f + (i % 3) * 0.07f, 0.010f + (i / 3) * 0.018f, RackZ[1]); }
                    else { v.localPosition = new Vector3(RackC.x - 0.09f + (i % 4) * 0.06f, 0.010f + (i / 4) * 0.07f, RackZ[2]); }
                    rackVisuals.Add(v);
                }
        }

        /// <summary>
        /// Shared by local play and Watch, and driven only by the tool position and the carrying
        /// flag passed in. The dish lifts while carried, and the sponge hides while carrying and
        /// sits lower while pressing on a dirty dish.
        /// </summary>
        void UpdateVisuals(float dt, Vector2 tool, bool carrying)
        {
            bool rinsing = hasDish && Clean && Vector2.Distance(dishPos, TapC) < TapR && carrying;
            stream.gameObject.SetActive(rinsing);
            if (dishT != null)
            {
                float liftY = carrying ? 0.07f : 0.024f;
                dishT.localPosition = Vector3.Lerp(dishT.localPosition, new Vector3(dishPos.x, liftY, dishPos.y), JobKit.Ease(25f, dt));
                dishT.localRotation = Quaternion.Euler(carrying ? 10f : 0f, 0, 0);
            }
            sponge.gameObject.SetActive(!carrying);
            float offY = hasDish && !carrying && !Clean ? 0.035f : 0.06f;
            sponge.localPosition = Vector3.Lerp(sponge.localPosition, new Vector3(tool.x, offY, tool.y), JobKit.Ease(25f, dt));
        }

        /// <summary>
        /// Picks one instruction by stage: no dish, then dirty, then unrinsed, then rack. The meter
        /// is reset to -1 each frame and only set to the rinse fraction in the unrinsed stage.
        /// </summary>
        void Hud()
        {
            // Shows the dish being worked on, capped so it never exceeds total after the last one.
            counter = $"Dish {Mathf.Min(done + 1, total)}/{total}";
            progress = (float)done / total;
            meter = -1;
            cardTitle = "Tub";
            card = $"{tub.Count} waiting{(tub.Count >= TubMax ? "  <color=#c0392b><b>FULL!</b></color>" : "")}\n{total - arrived} more to come\n\nRacked: {racked[0]} plates, {racked[1]} bowls, {racked[2]} mugs";
            if (!hasDish)
            {
                instruction = tub.Count > 0 ? "Drag a dish from the <b>tub</b> into the sink" : "Waiting for dishes...";
                return;
            }
            if (!Clean)
            {
                instruction = $"Hold  <b>[Left Mouse]</b>  and scrub the grime off  ({spots.FindAll(s => s.dirt > 0).Count} spots left)";
                return;
            }
            if (rinse < RinseNeeded)
            {
                instruction = "Drag it under the <b>tap</b> (blue ring) and hold it there";
                meter = rinse / RinseNeeded; meterLo = 1f; meterHi = 1f; meterLabel = "rinse";
                return;
            }
            instruction = "Put it in the rack: <b>" + (dish == Dish.Plate ? "plates - back row" : dish == Dish.Bowl ? "bowls - middle row" : "mugs - front row") + "</b>  (gently)";
        }

        /// <summary>
        /// The snapshot order here must match Read exactly. Counts are sent as single bytes, and
        /// the dish is sent as 0 for none or 1 plus its enum value.
        /// </summary>
        public override void Write(NetworkWriter w)
        {
            w.WriteVector2(cursor);
            w.WriteByte((byte)tub.Count);
            w.WriteByte((byte)(hasDish ? (1 + (byte)dish) : 0));
            w.WriteVector2(dishPos);
            w.WriteBool(dragging);
            int mask = 0;
            // Only the first 8 spots fit in the dirt bitmask, one bit each for spots still dirty.
            for (int i = 0; i < spots.Count && i < 8; i++) if (spots[i].dirt > 0) mask |= 1 << i;
            w.WriteByte((byte)mask);
            w.WriteByte((byte)racked[0]); w.WriteByte((byte)racked[1]); w.WriteByte((byte)racked[2]);
        }

        /// <summary>
        /// Received cursor and drag flag, used only by Watch to drive UpdateVisuals.
        /// </summary>
        Vector2 netCursor; bool netDrag;
        public override void Read(NetworkReader r)
        {
            netCursor = r.ReadVector2();
            int n = r.ReadByte();
            int dr = r.ReadByte();
            dishPos = r.ReadVector2();
            netDrag = r.ReadBool();
            int mask = r.ReadByte();
            int r0 = r.ReadByte(), r1 = r.ReadByte(), r2 = r.ReadByte();
            // Only the tub count is sent, so a changed count refills the tub with placeholder
            // types cycling by i % 3.
            if (n != tub.Count) { tub.Clear(); for (int i = 0; i < n; i++) tub.Add((Dish)(i % 3)); RebuildTub(); }
            bool has = dr > 0;
            // A new or changed dish builds a work dish with locally random spots. Only which spot
            // indices are dirty is synced, not where the spots sit.
            if (has && (!hasDish || (byte)dish != dr - 1)) { dish = (Dish)(dr - 1); hasDish = true; BuildWorkDish(true); }
            else if (!has && hasDish)
            {
                hasDish = false;
                if (dishT != null) Destroy(dishT.gameObject);
                dishT = null;
                spots.Clear();
            }
            for (int i = 0; i < spots.Count; i++)
            {
                var s = spots[i];
                // Dirt becomes 1 or 0 from the mask bit. Spots past index 8 have no bit and are
                // always shown dirty.
                s.dirt = (mask & (1 << i)) != 0 || i >= 8 ? 1f : 0f;
                if (s.t != null) s.t.gameObject.SetActive(s.dirt > 0f);
                spots[i] = s;
            }
            // The rack is rebuilt only when a row count actually changes.
            if (r0 != racked[0] || r1 != racked[1] || r2 != racked[2])
            {
                racked[0] = r0; racked[1] = r1; racked[2] = r2;
                RebuildRack();
            }
        }

        public override void Watch(float dt) => UpdateVisuals(dt, netCursor, netDrag);

        /// <summary>
        /// Sets every score part and the total to the given value and ends the round at once.
        /// </summary>
        public void DevFinish(float score01)
        {
            for (int i = 0; i < Parts.Length; i++) Parts[i] = score01;
            Score = score01;
            Done = true;
        }

        // ---- Dev probes -------------------------------------------------------
        public static Vector2 DevTub => TubC;
        public static Vector2 DevSink => SinkC;
        public static Vector2 DevTap => TapC;
        /// <summary>
        /// Plane position of a rack row's centre, with row indexed as in RackZ.
        /// </summary>
        public static Vector2 DevRackRow(int row) => new Vector2(RackC.x, RackZ[row]);
        public bool DevHasDish => hasDish;
        public bool DevClean => Clean;
        public bool DevRinsed => rinse >= RinseNeeded;
        public int DevDish => (int)dish;
        public Vector2 DevDishPos => dishPos;
        public int DevDone => done;
        public int DevChips => chips;
        /// <summary>
        /// World-plane positions of the spots that are still dirty, found by adding each offset to
        /// dishPos.
        /// </summary>
        public List<Vector2> DevSpots
        {
            get
            {
                var l = new List<Vector2>();
                foreach (var s in spots) if (s.dirt > 0) l.Add(dishPos + s.pos);
                return l;
            }
        }
    }
}
