/*
 * Runs a wheel-change minigame as a staged state machine: loosen five lug nuts, pull the old
 * wheel, fit and align the new one, thread and torque the nuts, repeat for every wheel, and at
 * rank 2 and above open an oil cap, pour and close it. Play reads the cursor on the wall or cap
 * plane each frame, sends input to the handler for the current stage, then updates visuals and the
 * HUD. Handlers share the active index, the order list and the TurnDelta angle state, so each
 * reset of these must happen on a stage change. Scores build up as nuts finish, and are turned
 * into the final parts once the stage reaches Finished. Write and Read carry a packed copy of the
 * state so watchers can redraw it through Watch.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Economy;

namespace WeedGame.Interaction.Jobs
{
    /// <summary>
    /// Tutorial: Dave's garage. Lefty-loosey five lug nuts, wheel off, new wheel
    /// on, torque the five back up in a star, and (from rank 2) top up
    /// the oil. All circling - anticlockwise loosens, clockwise tightens, the way
    /// a real wheel brace works. Torquing has an overtighten/undertighten band.
    /// </summary>
    public class GarageGame : JobGame, IDevFinish
    {
        /// <summary>
        /// A nut goes Tight to Off while loosening, then all five become Threaded in BeginThread,
        /// then Done when released in the band or overtightened.
        /// </summary>
        enum NutState : byte { Tight, Off, Threaded, Done }
        /// <summary>
        /// Declared in play order; Play, ViewPose and UpdateVisuals compare stages with &gt;= and
        /// &lt;=, so reordering values changes which branch runs.
        /// </summary>
        enum Stage : byte { Loosen, Pull, Fit, Align, Thread, Tighten, CapOff, Pour, CapOn, Finished }

        /// <summary>
        /// A mutable struct held in an array: code copies an element, edits the copy and must store
        /// it back, or the change is lost.
        /// </summary>
        struct Nut
        {
            /// <summary>
            /// turns counts whole turns made in the current direction; torque is derived from turns
            /// while tightening.
            /// </summary>
            public NutState state;
            public float turns, torque;
            public Transform t;
        }

        /// <summary>
        /// Depths along local z: nuts sit in front of the wheel, a carried wheel sits further out,
        /// and a wheel on the floor furthest.
        /// </summary>
        const float NutZ = -0.075f, WheelZ = 0.02f, FloorZ = -0.24f, CarryZ = -0.16f;
        /// <summary>
        /// NutR is the stud circle radius; NutHit is the pick radius for pressing a nut; HoldR is
        /// how far the cursor may stray before the socket slips.
        /// </summary>
        const float NutR = 0.075f, TyreR = 0.31f, NutHit = 0.034f, HoldR = 0.1f;
        /// <summary>
        /// Loosening takes 1.2 anticlockwise turns; when tightening, turns under SnugTurns are free
        /// and the next TorqueTurns map onto the torque range.
        /// </summary>
        const float LoosenTurns = 1.2f, SnugTurns = 0.55f, TorqueTurns = 1.6f;
        /// <summary>
        /// Once snug, tightening is limited to 1.3 turns a second, so torque cannot be whipped past
        /// the band in one fast circle.
        /// </summary>
        const float TightenRate = 1.3f;
        /// <summary>
        /// Torque at or below BandHi scores full; oil between OilLo and OilHi scores full, and oil
        /// over OilHi loses score.
        /// </summary>
        const float BandHi = 0.9f, OilLo = 0.7f, OilHi = 0.85f;
        static readonly Vector2 HubC = new Vector2(0f, 0.36f);
        static readonly Vector2 OldC = new Vector2(-0.66f, 0.31f), NewC = new Vector2(0.66f, 0.31f);
        static readonly Vector3 CapC = new Vector3(1.55f, 0.92f, 0.22f);

        /// <summary>
        /// Game state starts here; Read overwrites most of it on a watching client.
        /// </summary>
        Stage stage;
        readonly Nut[] nuts = new Nut[5];
        /// <summary>
        /// active is the held nut's index, or -1 for none; during the cap stages it is set to 0 to
        /// mean the cap is held.
        /// </summary>
        int wheels, wheelsDone, active = -1;
        float lastAngle; bool hasAngle;
        /// <summary>
        /// Averaged into the torque part at the end; each nut that ends Done adds one count.
        /// </summary>
        float torqueSum; int torqueCount;
        /// <summary>
        /// ScorePattern runs twice per wheel (once after loosening, once after tightening), and
        /// each run adds one entry.
        /// </summary>
        float patternSum; int patternCount;
        /// <summary>
        /// Lower edge of the green torque band, set by rank in Build.
        /// </summary>
        float bandLo;
        int slips;
        /// <summary>
        /// Indices of the nuts finished in the current loosen or tighten pass, in the order they
        /// were finished; the star scoring and the hint read it.
        /// </summary>
        readonly List<int> order = new List<int>();

        Vector2 wheelPos;
        bool draggingWheel;

        /// <summary>
        /// Seconds spent in the Thread stage; after 0.9 s the game moves on to Tighten.
        /// </summary>
        float threadT;
        float capTurns;
        /// <summary>
        /// oil is the dipstick level from 0 to 1; pourHeld is how long the pour has been held,
        /// which speeds up the flow.
        /// </summary>
        float oil, pourHeld; bool pouring;
        float oilScore = 1f;

        Transform oldWheel, newWheel;
        readonly Transform[] holes = new Transform[5];
        Transform wrench, wrenchSocket;
        Transform hint, capT, jug, oilFill;
        /// <summary>
        /// cursor is this player's point on the working plane; netCursor is the peer's point read
        /// from the network and used when watching.
        /// </summary>
        Vector2 cursor, netCursor;
        bool hasCursor;
        float pourSound;
        Vector2 newPos = NewC;
        AudioSource ratchet;
        /// <summary>
        /// The ratchet loop is audible while Time.time is before this; each turning frame pushes it
        /// 0.12 s ahead.
        /// </summary>
        float ratchetUntil;

        /// <summary>
        /// Degrees; it moves in 12 degree steps, and the new wheel fits when this lands on a
        /// multiple of 72.
        /// </summary>
        float newAngle; // visual rotation of the new wheel, where 0 = aligned

        protected override void Build()
        {
            wheels = 4;
            // The band narrows with rank: rank 0 accepts torque 0.68 to 0.9, rank 1 0.73 to 0.9,
            // and rank 2 and up 0.77 to 0.9.
            bandLo = Rank == 0 ? 0.68f : (Rank == 1 ? 0.73f : 0.77f);
            driftScale = 2.6f;

            // One paint colour is picked by Next and shared by the body panels, both wheel caps
            // and, at higher rank, the hood.
            var paint = Next(3) switch { 0 => new Color(0.62f, 0.12f, 0.1f), 1 => new Color(0.16f, 0.32f, 0.55f), _ => new Color(0.85f, 0.78f, 0.55f) };
            var car = JobKit.Mat(paint, 0.65f);
            var dark = JobKit.Mat(new Color(0.06f, 0.06f, 0.07f), 0.2f);
            var metal = JobKit.Metal(new Color(0.6f, 0.6f, 0.62f), 0.6f);
            var bolt = JobKit.Metal(new Color(0.85f, 0.86f, 0.88f), 0.85f);

            // --- the car ---
            JobKit.Box(transform, "WellBack", dark, new Vector3(0f, 0.5f, 0.24f), new Vector3(0.9f, 0.9f, 0.02f));
            JobKit.Box(transform, "PanelL", car, new Vector3(-0.83f, 0.56f, 0.12f), new Vector3(0.8f, 0.72f, 0.22f));
            JobKit.Box(transform, "PanelR", car, new Vector3(0.665f, 0.56f, 0.12f), new Vector3(0.47f, 0.72f, 0.22f));
            JobKit.Box(transform, "Fender", car, new Vector3(0.03f, 0.83f, 0.12f), new Vector3(0.9f, 0.18f, 0.22f));
            JobKit.Box(transform, "Sill", dark, new Vector3(-0.83f, 0.21f, 0.1f), new Vector3(0.8f, 0.04f, 0.2f));
            JobKit.Box(transform, "JackPad", metal, new Vector3(-0.62f, 0.1f, 0.05f), new Vector3(0.12f, 0.2f, 0.12f));
            JobKit.Box(transform, "JackBase", JobKit.Mat(new Color(0.8f, 0.15f, 0.1f), 0.4f), new Vector3(-0.62f, 0.02f, 0.02f), new Vector3(0.3f, 0.04f, 0.4f));

            // --- the hub left by the wheel ---
            JobKit.Cyl(transform, "Disc", JobKit.Metal(new Color(0.45f, 0.43f, 0.42f), 0.5f), new Vector3(HubC.x, HubC.y, 0.12f), 0.15f, 0.02f, new Vector3(90f, 0f, 0f));
            JobKit.Cyl(transform, "Hub", metal, new Vector3(HubC.x, HubC.y, 0.08f), 0.095f, 0.06f, new Vector3(90f, 0f, 0f));
            for (int i = 0; i < 5; i++)
            {
                // Studs go at the nut positions so that lug nuts, studs and the new wheel's holes
                // share the same five angles.
                Vector2 p = NutPos(i);
                JobKit.Cyl(transform, "Stud", bolt, new Vector3(p.x, p.y, 0f), 0.007f, 0.12f, new Vector3(90f, 0f, 0f));
            }
            JobKit.Cyl(transform, "NutDish", JobKit.Metal(new Color(0.3f, 0.32f, 0.35f), 0.7f), new Vector3(-0.32f, 0.01f, -0.2f), 0.07f, 0.02f, Vector3.zero); // where the nuts go

            // --- the two wheels ---
            oldWheel = MakeWheel("OldWheel", paint);
            // Only two wheel objects exist: StartWheel moves them back into place for each of the
            // four wheels.
            newWheel = MakeWheel("NewWheel", paint);
            // The holes sit at the stud angles, so they meet the studs when the wheel is turned to a multiple of 72 degrees.
            for (int i = 0; i < 5; i++) holes[i] = JobKit.Cyl(newWheel, "Hole", dark,
                new Vector3(Mathf.Cos(HoleAngle(i)) * NutR, Mathf.Sin(HoleAngle(i)) * NutR, -0.07f), 0.011f, 0.004f, new Vector3(90f, 0f, 0f));

            // --- nuts (the shared lathe) ---
            var nutMat = JobKit.Metal(new Color(0.78f, 0.78f, 0.8f), 0.7f);
            // A lathe profile spun with six sides gives a hex nut; the five nuts share one mesh
            // and are only ever moved, never rebuilt.
            var nutMesh = JobKit.Lathe("lugnut", new[] { new Vector2(0.015f, 0f), new Vector2(0.015f, 0.018f), new Vector2(0.011f, 0.026f), new Vector2(0.006f, 0.028f) }, 6);
            for (int i = 0; i < 5; i++)
                nuts[i].t = JobKit.MeshAt(transform, "LugNut", nutMesh, nutMat, Vector3.zero, new Vector3(-90f, 0f, 0f));

            // --- the wrench ---
            wrench = JobKit.Node(transform, "Wrench", new Vector3(0f, 0.3f, -0.2f));
            wrenchSocket = JobKit.Cyl(wrench, "Socket", JobKit.Metal(new Color(0.2f, 0.2f, 0.22f), 0.7f), new Vector3(0f, 0f, -0.03f), 0.021f, 0.06f, new Vector3(90f, 0f, 0f));
            JobKit.Box(wrench, "Body", JobKit.Mat(new Color(0.95f, 0.75f, 0.1f), 0.4f), new Vector3(0f, 0.01f, -0.12f), new Vector3(0.07f, 0.08f, 0.12f));
            JobKit.Box(wrench, "Grip", dark, new Vector3(0f, -0.07f, -0.14f), new Vector3(0.05f, 0.14f, 0.05f), new Vector3(-12f, 0f, 0f));

            // Only rank 2 and up get the engine bay; capT, jug and oilFill stay null otherwise,
            // which is why UpdateVisuals checks them.
            if (Rank >= 2) BuildEngineBay(paint, dark, metal);

            // The hint ring and ratchet loop exist only when Interactive, so later code checks
            // them for null.
            if (Interactive)
            {
                hint = JobKit.MeshAt(transform, "NextNut", JobKit.Annulus(0.026f, 0.004f, 48), JobKit.Glow(new Color(0.5f, 1f, 0.6f), 1f), Vector3.zero, new Vector3(-90f, 0f, 0f));
                JobKit.NoShadows(hint);
                hint.gameObject.SetActive(false);
                ratchet = JobKit.Loop(transform, "ratchet_loop", 0f, true, 14f);
            }
            // The first wheel skips the chime and the snapping of positions; UpdateVisuals eases
            // the wheels into place from where they were built.
            StartWheel(true);

            tutorialText = "Lefty-loosey: press on a lug nut and circle the mouse anticlockwise until it's off. Go round in a star - skip one each time. Drag the old wheel onto the floor, drag the new one onto the hub, turn it with right click until the holes meet the studs, then circle clockwise to tighten and let go in the green band.";
        }

        /// <summary>
        /// Builds one wheel under a new node: tyre torus, rim, face, cap and five spokes set
        /// between the stud angles at 36 + 72n degrees.
        /// </summary>
        Transform MakeWheel(string name, Color paint)
        {
            var n = JobKit.Node(transform, name, Vector3.zero);
            JobKit.MeshAt(n, "Tyre", WeedGame.Avatar.Loft.Torus(0.235f, 0.075f, 1.35f, 36, 12),
                JobKit.Mat(new Color(0.07f, 0.07f, 0.075f), 0.25f), Vector3.zero, new Vector3(90f, 0f, 0f));
            JobKit.Cyl(n, "Rim", JobKit.Metal(new Color(0.72f, 0.73f, 0.76f), 0.75f), Vector3.zero, 0.17f, 0.13f, new Vector3(90f, 0f, 0f));
            JobKit.Cyl(n, "Face", JobKit.Metal(new Color(0.8f, 0.81f, 0.84f), 0.8f), new Vector3(0, 0, -0.066f), 0.16f, 0.004f, new Vector3(90f, 0f, 0f));
            JobKit.Cyl(n, "Cap", JobKit.Mat(paint, 0.7f), new Vector3(0, 0, -0.07f), 0.03f, 0.008f, new Vector3(90f, 0f, 0f));
            for (int i = 0; i < 5; i++)
            {
                float a = (i + 0.5f) * 72f;
                JobKit.Box(n, "Spoke", JobKit.Metal(new Color(0.62f, 0.63f, 0.66f), 0.7f), new Vector3(Mathf.Cos(a * Mathf.Deg2Rad) * 0.11f, Mathf.Sin(a * Mathf.Deg2Rad) * 0.11f, -0.068f), new Vector3(0.1f, 0.03f, 0.006f), new Vector3(0, 0, a));
            }
            return n;
        }

        // --- engine bay: a hood that tilts up, an engine, and an oil cap ---
        void BuildEngineBay(Color paint, Material dark, Material steel)
        {
            // Everything in the bay is placed relative to CapC, so moving that constant moves the
            // whole bay, the camera target and the cap hit tests together.
            JobKit.Box(transform, "Bay", dark, new Vector3(CapC.x, 0.55f, CapC.z + 0.05f), new Vector3(0.9f, 0.5f, 0.6f));
            JobKit.Box(transform, "Engine", JobKit.Metal(new Color(0.35f, 0.36f, 0.38f), 0.45f), new Vector3(CapC.x - 0.08f, 0.84f, CapC.z + 0.04f), new Vector3(0.5f, 0.12f, 0.36f));
            JobKit.Box(transform, "Hood", JobKit.Mat(paint, 0.65f), new Vector3(CapC.x, 1.3f, CapC.z + 0.42f), new Vector3(0.95f, 0.02f, 0.62f), new Vector3(-70f, 0f, 0f));
            JobKit.Cyl(transform, "Neck", steel, new Vector3(CapC.x, CapC.y - 0.02f, CapC.z), 0.028f, 0.04f);
            // capT is the transform that rises and turns as the cap is unscrewed.
            capT = JobKit.Cyl(transform, "OilCap", JobKit.Mat(new Color(0.95f, 0.8f, 0.1f), 0.5f), CapC + new Vector3(0, 0.006f, 0), 0.034f, 0.018f);
            JobKit.Box(capT, "Grip", JobKit.Mat(new Color(0.95f, 0.8f, 0.1f), 0.5f), new Vector3(0f, 0.8f, 0f), new Vector3(0.9f, 0.6f, 0.2f));
            jug = JobKit.Node(transform, "OilJug", CapC + new Vector3(0.25f, 0.05f, -0.1f));
            JobKit.Box(jug, "Bottle", JobKit.Mat(new Color(0.15f, 0.3f, 0.6f), 0.5f), new Vector3(0f, 0.09f, 0f), new Vector3(0.1f, 0.18f, 0.06f));
            JobKit.Cyl(jug, "Spout", JobKit.Mat(new Color(0.95f, 0.95f, 0.9f), 0.4f), new Vector3(-0.04f, 0.2f, 0f), 0.013f, 0.05f, new Vector3(0, 0f, 35f));
            // A thin glowing cylinder over the filler stands in for the oil stream; it is only
            // shown while pouring is true.
            oilFill = JobKit.Cyl(transform, "Pour", JobKit.Glow(new Color(0.75f, 0.55f, 0.1f), 0.4f), CapC + new Vector3(0, 0.06f, 0), 0.005f, 0.1f);
            oilFill.gameObject.SetActive(false);
        }

        // Top nut at 90 degrees, then every 72, so the star order walks round the wheel.
        static Vector2 NutPos(int i) { float a = (90f + i * 72f) * Mathf.Deg2Rad; return HubC + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * NutR; }
        /// <summary>
        /// Same angles as NutPos but without the hub offset, because holes are placed relative to
        /// the wheel's own centre.
        /// </summary>
        static float HoleAngle(int i) { return (90f + i * 72f) * Mathf.Deg2Rad; }

        // --------------------------------------------------------------- stages
        void StartWheel(bool first)
        {
            // Resets per-wheel state; the scoring totals and wheelsDone are kept across wheels.
            stage = Stage.Loosen;
            order.Clear();
            active = -1;
            // Each nut is rebuilt from scratch, keeping only its transform, so turns and torque
            // from the last wheel do not carry over.
            for (int i = 0; i < 5; i++) nuts[i] = new Nut { state = NutState.Tight, t = nuts[i].t };
            wheelPos = HubC; newPos = NewC;
            // For example, if Next(5) returns 2, newAngle is 36, and it takes three right clicks
            // to reach 72.
            newAngle = 12f * (1 + Next(5));   // tyres come on slightly off-axis: you must turn it to fit
            // On later wheels the two wheel objects are snapped back: the old one onto the hub,
            // the new one to the right on the floor.
            if (!first)
            {
                GameAudio.Play("chime", 0.35f, 1.2f);
                if (oldWheel != null) oldWheel.localPosition = new Vector3(HubC.x, HubC.y, WheelZ);
                if (newWheel != null) newWheel.localPosition = new Vector3(NewC.x, NewC.y, FloorZ);
            }
        }

        protected override void Play(float dt, JobInput input)
        {
            // The tools live on the plane of whatever they're working on.
            hasCursor = stage >= Stage.CapOff ? OnPlane(input, CapC.y, out cursor) : OnWall(input, NutZ, out cursor);

            switch (stage)
            {
                case Stage.Loosen: PlayNuts(input, true); break;
                case Stage.Pull: PlayPull(input); break;
                case Stage.Fit: PlayFit(input); break;
                case Stage.Align: PlayAlign(input); break;
                case Stage.Thread:
                    threadT += dt;
                    // The order list is cleared so the tightening star pattern is scored on its
                    // own, apart from the loosening order.
                    if (threadT >= 0.9f) { stage = Stage.Tighten; order.Clear(); Say("Hand-tight. Now torque them - star pattern."); }
                    break;
                case Stage.Tighten: PlayNuts(input, false); break;
                case Stage.CapOff: PlayCap(input, true); break;
                case Stage.Pour: PlayPour(dt, input); break;
                case Stage.CapOn: PlayCap(input, false); break;
            }

            if (ratchet != null)
            {
                // Fades the ratchet in toward 0.45 while the window is open and out to silence
                // after, at 4 volume units per second.
                float want = Time.time < ratchetUntil ? 0.45f : 0f;
                ratchet.volume = Mathf.MoveTowards(ratchet.volume, want, dt * 4f);
            }
            UpdateVisuals(dt, cursor);
            Hud();

            // The Done check makes the scoring run only once, even though Play keeps being called
            // in Finished.
            if (stage == Stage.Finished && !Done)
            {
                // Score: nut tightness and star-pattern accuracy, plus time and oil if we did it.
                float tq = torqueCount > 0 ? torqueSum / torqueCount : 0f;
                // At rank 2 and up the oil score takes a quarter of the quality part; an
                // overtightened nut counts as zero in tq.
                Parts[0] = Rank >= 2 ? tq * 0.75f + oilScore * 0.25f : tq;
                Parts[1] = patternCount > 0 ? patternSum / patternCount : 0f;
                // Time allowance: 32 s a wheel, so 128 s for four, plus 22 s at rank 2 and up,
                // giving 150 s; the second bound passed is 2.1 times that.
                float allow = wheels * 32f + (Rank >= 2 ? 22f : 0f);
                Parts[2] = SpeedScore(Elapsed, allow, allow * 2.1f);
                Score = Weighted(0.4f, 0.3f, 0.3f);
                if (Parts[0] > 0.9f && Parts[1] > 0.9f) Tips += 4;
                // slips and Stoned both have to pass their thresholds for this note; otherwise at
                // rank 2 and up the note reports the oil result.
                if (slips >= 4 && Stoned > 0.2f) Note = "Dave says the socket 'kept sliding off'. Dave has questions.";
                else if (Rank >= 2) Note = oilScore > 0.9f ? "Oil right in the band. Dave nods approvingly." : "Dave wipes up a little oil. Close enough.";
                Done = true;
            }
        }

        /// <summary>
        /// Returns the nearest nut within NutHit of p, or -1; using the nearest rather than the
        /// first found matters where pick circles could overlap.
        /// </summary>
        int NutAt(Vector2 p)
        {
            int best = -1; float bd = NutHit;
            for (int i = 0; i < 5; i++)
            {
                float d = Vector2.Distance(NutPos(i), p);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Returns the signed fraction of a turn the cursor made around centre since the last call;
        /// positive is anticlockwise because Atan2 angles grow that way.
        /// </summary>
        float TurnDelta(Vector2 centre, Vector2 p)
        {
            Vector2 off = p - centre;
            // Near the centre the angle jumps about, so tiny offsets add nothing and leave
            // lastAngle as it was.
            if (off.magnitude < 0.008f) return 0f;
            float a = Mathf.Atan2(off.y, off.x) * Mathf.Rad2Deg;
            // The first call after hasAngle is cleared only records the angle, so grabbing a nut
            // never counts as a turn.
            if (!hasAngle) { lastAngle = a; hasAngle = true; return 0f; }
            // DeltaAngle wraps across ±180; for example, moving from 170 to -170 degrees gives +20
            // degrees, which is +0.056 turns.
            float d = Mathf.DeltaAngle(lastAngle, a) / 360f; lastAngle = a;
            // A per-frame step is capped at 0.2 turns (72 degrees), so one big jump of the mouse
            // cannot undo a nut at once.
            return Mathf.Clamp(d, -0.2f, 0.2f);
        }

        // ------------------------------------------------------------ lug nuts
        void PlayNuts(JobInput input, bool loosen)
        {
            if (!hasCursor) return;

            // A new grab needs a press with nothing held, on a nut in the right state: Tight when
            // loosening, Threaded when tightening.
            if (input.pressed && active < 0)
            {
                int i = NutAt(cursor);
                var want = loosen ? NutState.Tight : NutState.Threaded;
                if (i >= 0 && nuts[i].state == want)
                {
                    active = i; hasAngle = false;
                    GameAudio.Play("click", 0.4f, 0.7f);
                }
                else if (i >= 0) Say(loosen ? "That one's already off." : "That one's done.");
            }
            if (active < 0) return;

            var n = nuts[active];
            // Letting go while tightening is the moment the torque is judged; letting go while
            // loosening just drops the nut, keeping its turns.
            if (!input.held)
            {
                if (!loosen) ReleaseTighten(active);
                active = -1;
                return;
            }
            // Moving more than HoldR from the held nut counts as a slip; a threaded nut is judged
            // as if released, so a slip in the band still finishes it.
            if (Vector2.Distance(cursor, NutPos(active)) > HoldR)
            {
                slips++;
                Say(Stoned > 0.2f ? "The socket keeps sliding off the nut..." : "Slipped off - keep circling around the nut.", bad: true);
                GameAudio.Play("drop", 0.25f, 1.6f);
                if (!loosen) ReleaseTighten(active);
                active = -1;
                return;
            }

            float d = TurnDelta(NutPos(active), cursor);
            if (loosen)
            {
                // Only anticlockwise motion counts; turning back does not undo progress.
                if (d > 0f) { n.turns += d; ratchetUntil = Time.time + 0.12f; }
                if (n.turns >= LoosenTurns)
                {
                    n.state = NutState.Off; nuts[active] = n;
                    order.Add(active);
                    GameAudio.Play("clink", 0.5f, 1.2f);
                    active = -1;
                    // All five loosened: the order is scored as a star, and the wheel can now be
                    // pulled.
                    if (order.Count == 5)
                    {
                        ScorePattern();
                        stage = Stage.Pull;
                        Say("All off. Pull the wheel off onto the floor.");
                    }
                    return;
                }
            }
            else
            {
                if (d < 0f)
                {
                    float turn = -d;
                    // Before snug, each step counts as made; after, each frame adds at most
                    // deltaTime × 1.3, scaled down as torque rises, so at torque 0.8 the step is
                    // 56% of the cap.
                    if (n.turns >= SnugTurns) turn = Mathf.Min(turn, Time.deltaTime * TightenRate) * (1f - 0.55f * Mathf.Clamp01(n.torque));
                    n.turns += turn;
                    ratchetUntil = Time.time + 0.12f;
                }
                // Torque runs from 0 to 1.1; for example, 1.7 turns gives (1.7 - 0.55) / 1.6 =
                // 0.719, times 1.1, so about 0.79.
                n.torque = Mathf.Clamp01((n.turns - SnugTurns) / TorqueTurns) * 1.1f;

                // Torque goes over 1 at about 2.0 turns; that nut is finished at once, scoring
                // zero, and still counts toward the five.
                if (n.torque > 1f)
                {
                    n.state = NutState.Done; nuts[active] = n;
                    order.Add(active); torqueSum += 0f; torqueCount++;
                    Say("Crack - overtightened! You stripped that stud.", bad: true);
                    GameAudio.Play("crack", 0.6f, 1f);
                    active = -1;
                    CheckTightened();
                    return;
                }
            }
            nuts[active] = n;
        }

        /// <summary>
        /// Scores a threaded nut at release: below bandLo it stays Threaded and can be grabbed
        /// again; at or above it becomes Done with a quality value.
        /// </summary>
        void ReleaseTighten(int i)
        {
            var n = nuts[i];
            if (n.state != NutState.Threaded) return;
            if (n.torque < bandLo)
            {
                if (n.torque > 0.05f) Say("Not tight yet - keep going into the green.");
                return; // gentle releases don't count as a nut moved
            }
            // Quality is 1 up to BandHi, then falls from 0.9 to 0.2 by torque 1.0; for example,
            // torque 0.95 gives 0.5 × 0.7 + 0.2 = 0.55.
            float q = n.torque <= BandHi ? 1f : Mathf.Clamp01(1f - (n.torque - BandHi) / 0.1f) * 0.7f + 0.2f;
            torqueSum += q; torqueCount++;
            n.state = NutState.Done; nuts[i] = n; order.Add(i);
            GameAudio.Play("clink", 0.45f, 0.85f);
            Say(q >= 1f ? "Spot on." : "A touch too tight.", bad: q < 1f);
            CheckTightened();
        }

        /// <summary>
        /// Runs after each finished nut; once five are done it scores the pattern and either starts
        /// the next wheel, goes to the oil stages, or ends.
        /// </summary>
        void CheckTightened()
        {
            if (order.Count < 5) return;
            ScorePattern();
            wheelsDone++;
            if (wheelsDone < wheels)
            {
                Say("Wheel done! Next one.");
                StartWheel(false);
                return;
            }
            // The oil starts between 0.22 and 0.38, below the 0.7 the pour must reach.
            if (Rank >= 2) { stage = Stage.CapOff; oil = Range(0.22f, 0.38f); capTurns = 0f; Say("Tyres done. Now top up the oil."); return; }
            stage = Stage.Finished;
        }

        // How close to a star did the order get? A star skips one nut, so any
        // other step counts against you.
        void ScorePattern()
        {
            int wrong = 0;
            for (int i = 1; i < order.Count; i++)
            {
                // Step between consecutive nuts in the range 0 to 4 (the +5 keeps negative
                // differences positive); 2 or 3 means one nut was skipped either way round. For
                // example, 0, 2, 4, 1, 3 has steps 2, 2, 2, 2 and scores 1, while 0, 1, 2, 3, 4
                // scores 0.
                int skip = ((order[i] - order[i - 1]) % 5 + 5) % 5;
                if (skip != 2 && skip != 3) wrong++;
            }
            // The share of correct steps; a pass with one nut or none counts as perfect.
            float p = order.Count > 1 ? 1f - wrong / (float)(order.Count - 1) : 1f;
            patternSum += p; patternCount++;
            if (p < 0.99f) Say("Star pattern - skip one nut each time.", bad: true);
        }

        /// <summary>
        /// Suggests the next nut for the rank 0 hint: returns -1 before the first nut, so any start
        /// is allowed, and otherwise tries last+2, then last+4, last+1, last+3 and last, all mod 5,
        /// taking the first in the needed state.
        /// </summary>
        int NextStar()
        {
            if (order.Count == 0) return -1;
            int last = order[order.Count - 1];
            var need = stage == Stage.Loosen ? NutState.Tight : NutState.Threaded;
            for (int k = 0; k < 5; k++)
            {
                int c = (last + 2 + k * 2) % 5;
                if (nuts[c].state == need) return c;
            }
            return -1;
        }

        // ------------------------------------------------------------ wheels
        void PlayPull(JobInput input)
        {
            if (!hasCursor) return;
            // The grab radius is the tyre radius around the wheel's current spot, so the tyre can
            // be grabbed anywhere, not just at the hub.
            if (input.pressed && Vector2.Distance(cursor, wheelPos) < TyreR) { draggingWheel = true; GameAudio.Play("pickup", 0.35f, 0.7f); }
            // Each frame covers 35% of the gap to the cursor, and y is held at 0.29 or higher so
            // the wheel is never dragged below the floor line.
            if (draggingWheel && input.held) wheelPos = Vector2.Lerp(wheelPos, new Vector2(cursor.x, Mathf.Max(0.29f, cursor.y)), 0.35f);
            if (draggingWheel && !input.held)
            {
                draggingWheel = false;
                // Only a drop left of x = -0.45 counts as on the floor; any other release sends
                // the wheel back to the hub and Pull goes on.
                if (wheelPos.x < -0.45f) { wheelPos = OldC; stage = Stage.Fit; GameAudio.Play("drop", 0.5f, 0.7f); Say("Now the new wheel onto the hub."); }
                else wheelPos = HubC;
            }
        }

        void PlayFit(JobInput input)
        {
            if (!hasCursor) return;
            if (input.pressed && Vector2.Distance(cursor, newPos) < TyreR) { draggingWheel = true; GameAudio.Play("pickup", 0.35f, 0.7f); }
            if (draggingWheel && input.held) newPos = Vector2.Lerp(newPos, new Vector2(cursor.x, Mathf.Max(0.29f, cursor.y)), 0.35f);
            if (draggingWheel && !input.held)
            {
                draggingWheel = false;
                // A drop needs to land within 0.08 of the hub centre; otherwise the new wheel goes
                // back to its floor spot.
                if (Vector2.Distance(newPos, HubC) < 0.08f)
                {
                    newPos = HubC;
                    GameAudio.Play("drop", 0.4f, 1.1f);
                    // If it is already aligned, alignment is skipped; with the 12 to 60 degree
                    // start from StartWheel, a turn is normally needed.
                    if (Aligned) BeginThread();
                    else { stage = Stage.Align; Say("The holes don't meet the studs - right click (or scroll) turns it."); }
                }
                else newPos = NewC;
            }
        }

        /// <summary>
        /// True when newAngle is within half a degree of a multiple of 72; for example, 72 gives
        /// (72.5 mod 72) = 0.5, so it fits.
        /// </summary>
        bool Aligned => Mathf.Repeat(newAngle + 0.5f, 72f) < 1f;

        void PlayAlign(JobInput input)
        {
            // Each click turns the wheel 12 degrees.
            int step = 0;
            // A right click and a positive scroll in the same frame still give one step; a
            // negative scroll turns the other way unless a right click came too, since the scroll
            // test comes second.
            if (input.rightPressed) step = +1;
            if (input.scroll > 0.1f) step = +1;
            else if (input.scroll < -0.1f) step = -1;
            if (step == 0) return;
            newAngle = Mathf.Repeat(newAngle + step * 12f, 360f);
            GameAudio.Play("click", 0.3f, 0.6f);
            if (Aligned) BeginThread();
        }

        /// <summary>
        /// Puts all five nuts on as Threaded with zero turns; from here the Thread stage runs on a
        /// timer with no input.
        /// </summary>
        void BeginThread()
        {
            stage = Stage.Thread; threadT = 0f;
            for (int i = 0; i < 5; i++)
            {
                var n = nuts[i]; n.state = NutState.Threaded; n.turns = 0f; n.torque = 0f; nuts[i] = n;
            }
            GameAudio.Play("chime", 0.3f, 1.5f);
        }

        // ------------------------------------------------------- oil and cap
        void PlayCap(JobInput input, bool off)
        {
            if (!hasCursor) return;
            // On the cap plane the cursor's second axis is world z, so the cap's x and z are the
            // target point.
            Vector2 cap = new Vector2(CapC.x, CapC.z);
            // active is reused as a held-cap flag, and hasAngle is cleared so the grab frame adds
            // no turn.
            if (input.pressed && Vector2.Distance(cursor, cap) < 0.06f) { active = 0; hasAngle = false; }
            if (active < 0) return;
            // Letting go or straying more than 0.14 from the cap drops it, but capTurns is kept,
            // so turning can go on after a new grab.
            if (!input.held || Vector2.Distance(cursor, cap) > 0.14f) { active = -1; return; }
            float d = TurnDelta(cap, cursor);
            // Anticlockwise opens the cap, clockwise closes it.
            if (off ? d > 0f : d < 0f) capTurns += Mathf.Abs(d);
            if (capTurns >= 1f)
            {
                active = -1; capTurns = 0f;
                GameAudio.Play("click", 0.5f, 0.8f);
                if (off) { stage = Stage.Pour; Say("Cap's off. Pour until the dipstick is in the green."); }
                else { stage = Stage.Finished; Say("All done. Dave's happy."); }
            }
        }

        void PlayPour(float dt, JobInput input)
        {
            Vector2 cap = new Vector2(CapC.x, CapC.z);
            bool near = hasCursor && Vector2.Distance(cursor, cap) < 0.09f;
            pouring = near && input.held;
            if (pouring)
            {
                pourHeld += dt;
                // The flow rate ramps up to 0.11 per second over about 0.71 s of holding; for
                // example, from 0.3, reaching 0.7 takes close to 4 s of steady holding.
                oil += Mathf.Min(1f, pourHeld * 1.4f) * 0.11f * dt; // the longer it's held, the faster it pours
                if (oil > 1f) { oil = 1f; Say("It's glugging out the top!", bad: true); }
                if (Time.time > pourSound) { pourSound = Time.time + 0.8f; GameAudio.Play("pour", 0.35f, 0.7f); }
            }
            else pourHeld = 0f;

            // The pour is judged on the release frame, when held is false so pouring is false;
            // releasing below OilLo only gives a hint, and the stage stays Pour.
            if (!pouring && input.released && oil >= OilLo)
            {
                // Full score up to 0.85, then falling to 0 at 1.0; for example, releasing at 0.91
                // scores 1 - 0.06 / 0.15 = 0.6.
                oilScore = oil <= OilHi ? 1f : Mathf.Clamp01(1f - (oil - OilHi) / 0.15f);
                stage = Stage.CapOn;
                Say(oilScore >= 1f ? "Right in the band. Cap back on." : "A bit over... cap back on.", bad: oilScore < 1f);
            }
            else if (!pouring && input.released && oil > 0.05f) Say("A bit more.");
        }

        public override void ViewPose(out Vector3 position, out Quaternion rotation, out float fov)
        {
            // After the last wheel at rank 2 and up, the camera moves to look down into the engine
            // bay over the cap.
            if (Rank >= 2 && wheelsDone >= wheels)
            {
                Vector3 target = transform.TransformPoint(CapC + new Vector3(0, -0.02f, 0.05f));
                position = transform.TransformPoint(CapC + new Vector3(0, 0.5f, -0.45f));
                rotation = Quaternion.LookRotation(target - position, transform.up);
                fov = 50f;
                return;
            }
            // A close low shot for the stages spent on the nuts; a wider shot when wheels are
            // moved.
            bool low = stage <= Stage.Loosen || stage == Stage.Tighten || stage == Stage.Thread;
            Vector3 centre = transform.TransformPoint(new Vector3(0f, HubC.y, 0f));
            position = transform.TransformPoint(low ? new Vector3(0f, 0.5f, -0.8f) : new Vector3(0f, 0.72f, -1.45f));
            rotation = Quaternion.LookRotation(centre - position, transform.up);
            fov = low ? 50f : 54f;
        }

        // --------------------------------------------------------- visuals
        void UpdateVisuals(float dt, Vector2 tool)
        {
            // One easing factor from dt is used for both wheels, so their motion feels the same
            // whatever the frame rate.
            float k = JobKit.Ease(20f, dt);
            // Old wheel: on its hub, then in hand, then floor-left.
            Vector2 oc = stage == Stage.Loosen ? HubC : (stage == Stage.Pull ? wheelPos : OldC);
            // The old wheel stands on the hub, lifts to carry depth once it is grabbed or moved
            // off the hub, and lies at floor depth after Pull.
            float oz = stage == Stage.Loosen || (stage == Stage.Pull && !draggingWheel && wheelPos == HubC) ? WheelZ : (stage == Stage.Pull ? CarryZ : FloorZ);
            oldWheel.localPosition = Vector3.Lerp(oldWheel.localPosition, new Vector3(oc.x, oc.y, oz), k);
            // Wheels lying on the floor are turned 14 degrees about y; the new wheel's z rotation
            // carries newAngle so its holes show the alignment.
            oldWheel.localRotation = Quaternion.Slerp(oldWheel.localRotation, Quaternion.Euler(0f, stage == Stage.Loosen || stage == Stage.Pull ? 0f : 14f, 0f), k);
            // New wheel: floor-right at first, then in hand, then on the hub.
            bool onHub = stage >= Stage.Align;
            bool carrying = stage == Stage.Fit && draggingWheel;
            Vector2 nc = stage == Stage.Fit ? newPos : (onHub ? HubC : NewC);
            float nz = onHub ? WheelZ : (carrying ? CarryZ : FloorZ);
            newWheel.localPosition = Vector3.Lerp(newWheel.localPosition, new Vector3(nc.x, nc.y, nz), k);
            newWheel.localRotation = Quaternion.Slerp(newWheel.localRotation, Quaternion.Euler(0f, onHub || carrying ? 0f : -14f, newAngle), k);
            for (int i = 0; i < 5; i++)
            {
                var n = nuts[i];
                if (n.t == null) continue;
                Vector2 pos = NutPos(i);
                Vector3 local = Vector3.zero;
                float spin = 0f;
                bool vis = true;
                switch (n.state)
                {
                    case NutState.Tight:
                        // A tight nut backs out 0.012 along z for each turn and spins with its
                        // turns, so loosening shows as it happens.
                        local = new Vector3(pos.x, pos.y, NutZ + 0.025f - n.turns * 0.012f);
                        spin = n.turns * 360f;
                        // Tight nuts are only drawn during Loosen; while tightening, the same
                        // objects are shown as Threaded or Done.
                        vis = stage == Stage.Loosen;
                        break;
                    case NutState.Off:
                        // Taken-off nuts sit side by side in the dish, spaced by index, with
                        // alternate ones set back in depth.
                        local = new Vector3(-0.32f + (i - 2) * 0.022f, 0.035f, -0.2f + (i % 2) * 0.02f);
                        spin = i * 40f;
                        break;
                    case NutState.Threaded:
                        // While threading, each nut slides from the dish to its stud over 0.8 s
                        // and spins two turns as it settles.
                        float settle = stage == Stage.Thread ? Mathf.Clamp01(threadT / 0.8f) : 1f;
                        local = Vector3.Lerp(new Vector3(-0.32f, 0.035f, -0.2f), new Vector3(pos.x, pos.y, NutZ + 0.009f + n.turns * 0.006f), Mathf.SmoothStep(0, 1, settle));
                        spin = -n.turns * 360f - settle * 720f;
                        break;
                    default:
                        local = new Vector3(pos.x, pos.y, NutZ + 0.0219f);
                        break;
                }
                // Nuts taken off stay in the dish while the wheels are swapped.
                if (n.state == NutState.Off && stage >= Stage.Pull && stage <= Stage.Align) vis = true;
                JobKit.SetActive(n.t, vis);
                // The position is eased but the rotation is set each frame, so spin stays in step
                // with turns.
                n.t.localPosition = Vector3.Lerp(n.t.localPosition, local, JobKit.Ease(18f, dt));
                n.t.localRotation = Quaternion.Euler(0f, 0f, spin) * Quaternion.Euler(-90f, 0f, 0f);
            }

            // Wrench: shown while loosening or tightening, on the active nut or following the cursor.
            bool wrenching = stage == Stage.Loosen || stage == Stage.Tighten;
            JobKit.SetActive(wrench, wrenching);
            if (wrenching)
            {
                // With a nut held the wrench sits on it at nut depth and its socket turns with the
                // nut; otherwise it follows the cursor at carry depth.
                Vector2 w = active >= 0 ? NutPos(active) : tool;
                wrench.localPosition = Vector3.Lerp(wrench.localPosition, new Vector3(w.x, w.y, active >= 0 ? NutZ : CarryZ), JobKit.Ease(25f, dt));
                if (active >= 0) wrenchSocket.localRotation = Quaternion.Euler(90, 0, 0) * Quaternion.Euler(0, nuts[active].turns * 360f, 0);
            }

            // Oil cap: set aside while open, rising as it's unscrewed.
            if (capT != null)
            {
                // The cap is set aside during Pour and stays there during CapOn until half a turn
                // is made, then goes back on the neck; while opening it rises 0.015 per turn.
                Vector3 want = stage == Stage.Pour || (stage == Stage.CapOn && capTurns < 0.5f)
                    ? new Vector3(CapC.x - 0.12f, CapC.y - 0.02f, CapC.z - 0.06f)
                    : new Vector3(CapC.x, CapC.y + 0.006f + (stage == Stage.CapOff ? capTurns * 0.015f : 0f), CapC.z);
                capT.localPosition = Vector3.Lerp(capT.localPosition, want, JobKit.Ease(15f, dt));
                capT.localRotation = Quaternion.Euler(0f, capTurns * (stage == Stage.CapOff ? -360f : 360f), 0f);
            }
            if (jug != null)
            {
                // While pouring, the jug follows the cursor above the filler and tips 70 degrees;
                // otherwise it rests beside the bay.
                Vector3 want = stage == Stage.Pour ? new Vector3(tool.x + 0.05f, CapC.y + 0.12f, tool.y) : CapC + new Vector3(0.3f, -0.04f, -0.12f);
                jug.localPosition = Vector3.Lerp(jug.localPosition, want, JobKit.Ease(18f, dt));
                jug.localRotation = Quaternion.Slerp(jug.localRotation, Quaternion.Euler(0f, 0f, pouring ? 70f : 0f), JobKit.Ease(10f, dt));
                oilFill.gameObject.SetActive(pouring);
            }

            // School mode: pinpoint the next star nut.
            if (hint != null)
            {
                // The hint shows only at rank 0, with no nut held, during Loosen or Tighten;
                // NextStar returns -1 on the first nut, so the ring stays hidden then.
                int target = Rank == 0 && active < 0 && (stage == Stage.Loosen || stage == Stage.Tighten) ? NextStar() : -1;
                hint.gameObject.SetActive(target >= 0);
                if (target >= 0) { var p = NutPos(target); hint.localPosition = new Vector3(p.x, p.y, -0.11f); }
            }
        }

        void Hud()
        {
            // The counter is capped at the wheel count so it never reads 5/4 after the last wheel.
            counter = Rank >= 2 && wheelsDone >= wheels ? "Oil change" : "Wheel " + Mathf.Min(wheelsDone + 1, wheels) + "/" + wheels;
            // Counts loosened nuts during Loosen and finished ones in later stages.
            int onNut = 0; foreach (var n in nuts) if (stage <= Stage.Loosen ? n.state == NutState.Off : n.state == NutState.Done) onNut++;
            // Each wheel is one unit of progress and the oil is half a unit; for example, at rank
            // 2 with one wheel done and two nuts torqued, progress is (1 + 0.5 + 0.4 × 0.5) / 4.5,
            // about 0.38.
            float tiers = wheels + (Rank >= 2 ? 0.5f : 0f);
            float wheelT = stage == Stage.Loosen ? onNut / 5f * 0.35f
                : stage == Stage.Pull ? 0.38f
                : stage == Stage.Fit ? 0.42f
                : stage == Stage.Align || stage == Stage.Thread ? 0.48f
                : stage == Stage.Tighten ? 0.5f + onNut / 5f * 0.5f
                : 1f;
            float oilT = stage == Stage.CapOff ? 0.05f : stage == Stage.Pour ? 0.2f : stage == Stage.CapOn ? 0.4f : (Rank >= 2 ? 0.5f : 0f);
            progress = Mathf.Clamp01(((wheelsDone < wheels ? wheelsDone + wheelT : wheels + oilT)) / tiers);

            meter = -1f;
            cardTitle = "Work order";
            string star = Rank == 0 ? "Star pattern: skip one nut each time (the green ring shows the next one)." : "Star pattern: skip one nut each time.";
            card = "<b>Tyre change</b> x" + wheels + "\n  1. Undo the 5 nuts\n  2. Wheel off, new wheel on\n  3. Torque the nuts\n\n" + star
                + (Rank >= 2 ? "\n\n<b>Oil top-up</b>\n  Fill to the dipstick band" : "");

            switch (stage)
            {
                case Stage.Loosen:
                    instruction = active >= 0 ? "Keep circling <b>anticlockwise</b> round the nut" : "Press on a <b>lug nut</b> and circle the mouse <b>anticlockwise</b>";
                    break;
                case Stage.Pull: instruction = "Drag the old wheel off, onto the <b>floor on the left</b>"; break;
                case Stage.Fit: instruction = "Drag the new wheel (right) onto the <b>hub</b>"; break;
                case Stage.Align: instruction = "<b>Right click</b> (or scroll) to turn the wheel until the holes meet the studs"; break;
                case Stage.Thread: instruction = "Threading the nuts on..."; break;
                case Stage.Tighten:
                    instruction = active >= 0 ? "Circle <b>clockwise</b> - let go in the <b>green</b>" : "Press on a nut and circle <b>clockwise</b> to torque it";
                    if (active >= 0)
                    {
                        // Torque runs up to 1.1, so the meter and its band edges are all divided
                        // by 1.1 to fit 0 to 1.
                        meter = nuts[active].torque / 1.1f;
                        meterLo = bandLo / 1.1f; meterHi = BandHi / 1.1f;
                        meterLabel = "torque";
                    }
                    break;
                case Stage.CapOff: instruction = "Press on the <b>oil cap</b> and circle <b>anticlockwise</b> to open it"; break;
                case Stage.Pour:
                    instruction = "Hold <b>[Left Mouse]</b> over the filler to pour - stop in the green";
                    meter = oil; meterLo = OilLo; meterHi = OilHi; meterLabel = "dipstick";
                    break;
                case Stage.CapOn: instruction = "Cap back on: press it and circle <b>clockwise</b>"; break;
                default: instruction = "Done!"; break;
            }
        }

        // ------------------------------------------------------- net
        public override void Write(NetworkWriter w)
        {
            w.WriteVector2(cursor);
            w.WriteByte((byte)stage); w.WriteByte((byte)wheelsDone); w.WriteSByte((sbyte)active);
            // One vector does for both wheels: the old wheel's spot during Pull, and the new
            // wheel's spot in every other stage.
            w.WriteVector2(stage == Stage.Pull ? wheelPos : newPos);
            w.WriteBool(draggingWheel);
            // newAngle only moves in 12 degree steps, so it is sent as the number of 12 degree
            // steps.
            w.WriteByte((byte)Mathf.RoundToInt(Mathf.Repeat(newAngle, 360f) / 12f));
            w.WriteByte(JobKit.Pack01(threadT));
            // Turns are halved before packing, so the range sent is 0 to 2 turns, which covers the
            // point near 2.0 turns where a nut overtightens.
            for (int i = 0; i < 5; i++) { w.WriteByte((byte)nuts[i].state); w.WriteByte(JobKit.Pack01(nuts[i].turns / 2f)); }
            w.WriteByte(JobKit.Pack01(capTurns)); w.WriteByte(JobKit.Pack01(oil)); w.WriteBool(pouring);
        }

        public override void Read(NetworkReader r)
        {
            netCursor = r.ReadVector2();
            stage = (Stage)r.ReadByte(); wheelsDone = r.ReadByte(); active = r.ReadSByte();
            // Applies the wheel vector to the same field Write took it from, chosen by the stage
            // just read.
            var w = r.ReadVector2(); if (stage == Stage.Pull) wheelPos = w; else newPos = w;
            draggingWheel = r.ReadBool();
            newAngle = r.ReadByte() * 12f;
            threadT = JobKit.Unpack01(r.ReadByte());
            for (int i = 0; i < 5; i++)
            {
                nuts[i].state = (NutState)r.ReadByte();
                nuts[i].turns = JobKit.Unpack01(r.ReadByte()) * 2f;
                // Torque is not sent; it is rebuilt from the received turns with the same formula
                // PlayNuts uses.
                nuts[i].torque = Mathf.Clamp01((nuts[i].turns - SnugTurns) / TorqueTurns) * 1.1f;
            }
            capTurns = JobKit.Unpack01(r.ReadByte());
            oil = JobKit.Unpack01(r.ReadByte());
            pouring = r.ReadBool();
        }

        /// <summary>
        /// Watchers only redraw from received state, using the peer's cursor for the wrench and
        /// jug.
        /// </summary>
        public override void Watch(float dt) => UpdateVisuals(dt, netCursor);
        public override void Cleanup() { if (ratchet != null) ratchet.Stop(); }

        /// <summary>
        /// Ends the game with every part and the score set to the given value, skipping stage play
        /// and its tips and notes.
        /// </summary>
        public void DevFinish(float score01)
        {
            for (int i = 0; i < Parts.Length; i++) Parts[i] = score01;
            Score = score01;
            Done = true;
        }

        // Test helpers.
        public string DevStage => stage.ToString();
        public int DevWheelsDone => wheelsDone;
        public static Vector2 DevNut(int i) => NutPos(i);
        public static Vector2 DevHub => HubC;
        public static Vector2 DevOldSpot => OldC;
        public static Vector2 DevNewSpot => NewC;
        public static Vector3 DevCap => CapC;
        public bool DevNutOff(int i) => nuts[i].state == NutState.Off;
        public bool DevNutDone(int i) => nuts[i].state == NutState.Done;
        public float DevTorque(int i) => nuts[i].torque;
        public float DevBandLo => bandLo;
        public float DevOil => oil;
        /// <summary>
        /// Number of right clicks still needed to align; for example, newAngle 24 gives (72 - 24) /
        /// 12 = 4.
        /// </summary>
        public int DevAlignClicks => Mathf.RoundToInt(Mathf.Repeat(72f - Mathf.Repeat(newAngle, 72f), 72f) / 12f);
        public const float DevNutZ = NutZ;
    }
}
