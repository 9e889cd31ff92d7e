using UnityEngine;
using WeedGame.Economy;

namespace WeedGame.Interaction.Tray
{
    /// <summary>The joint-rolling minigame state machine.</summary>
    public class RollSession
    {
        public readonly RollLayout layout;
        public RollStep Step { get; private set; }
        public int Phase { get; private set; }
        public float StepTime { get; private set; }
        public float TotalTime { get; private set; }
        public string Feedback { get; private set; }
        /// <summary>
        /// Starting high lets the first feedback line through the age checks at once.
        /// </summary>
        public float FeedbackAge { get; private set; } = 99f;

        // --- grind / card / lipstick-cap ---
        private readonly float grindTurns;
        private readonly float rollSpeed;     // mat quality, scales how far each move rolls the paper
        private Vector2 cursor;
        private bool held;
        private float lidAngle, ground, grindLast, grindSpeed;
        private bool grindHasLast;
        private float grindQ, grindW;     // angle-weighted
        private float card;
        private Vector3 crutch;
        private bool carrying, crutchPlaced;
        private Vector2 carryOffset;
        private float lastCardX;
        private bool hasCardX;
        private float crutchScore = 0.6f;

        // --- sprinkle ---
        private float spill, pourLeft = 1f;
        private Vector2 pourAt;
        private bool hasPourAt;
        private readonly float[] bins = new float[RollLayout.Bins];

        // --- roll ---
        private float pack, rolled = 0.02f, lastZ, strokeFrom = 0.06f, strokeDir, strokePeak;
        private bool hasZ;
        private float packQ, packStrokes;
        private int slips, nearMisses;
        private float zoneEnter = -1f, frontSpeed;

        // --- lick ---
        private float lickT, lickReach, tuckQ = 1f;
        private readonly bool[] wet = new bool[16];

        // --- twist ---
        private float twist, twistAngle, twistLast;
        private float twistDir;   // locked to the first direction twisted
        private bool twistHasLast;

        /// <summary>Where the tuck zone starts, in rolled progress.</summary>
        private const float ZoneFrom = 0.44f;
        /// <summary>The tuck happens at the halfway point.</summary>
        private const float TuckAt = 0.5f;
        /// <summary>Paper in drag mode moves at this fraction of the finger's along-axis move.</summary>
        private const float ZoneDrag = 0.5f;

        public RollSession(RollStyle style, float grinderValue, float matValue)
        {
            layout = new RollLayout(style);
            // Better grinders need fewer turns: grinderValue 0.25 gives 2 turns, 1 gives 0.5
            // clamped up to 1.2, and 0.1 gives 5 clamped down to 4.
            grindTurns = Mathf.Clamp(0.5f / Mathf.Max(0.05f, grinderValue), 1.2f, 4f);
            // matValue 1 gives 1; 4 gives 2, clamped to 1.5; anything under 0.64 ends at 0.8.
            rollSpeed = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.5f, matValue)), 0.8f, 1.5f);
            crutch = new Vector3(layout.cardRest.x, 0f, layout.cardRest.y);
        }

        // --------------------------------------------------------------- derived

        /// <summary>Grind quality: angle-weighted radius and speed quality. 0.7 before any grinding.</summary>
        public float GrindScore => grindW > 0.01f ? grindQ / grindW : 0.7f;
        /// <summary>Crutch placement 0..1. Starts at 0.6.</summary>
        public float CrutchScore => crutchScore;
        /// <summary>How closely the sprinkle matches the target spread, 0..1.</summary>
        public float Evenness { get; private set; }
        /// <summary>0.7 × Evenness + 0.3 × SpillScore.</summary>
        public float SprinkleScore => 0.7f * Evenness + 0.3f * SpillScore;
        /// <summary>1 for no spill, falling to 0 as more is spilled.</summary>
        public float SpillScore { get; private set; } = 1f;
        /// <summary>Smooth stroke rate × no-slip × the tuck's smoothness. 0.6 stroke rate before any stroke.</summary>
        public float TightScore => Mathf.Clamp01((packStrokes > 0 ? packQ / packStrokes : 0.6f)
                                                 * (1f - 0.12f * Mathf.Min(slips, 3))
                                                 * Mathf.Lerp(0.85f, 1f, tuckQ));
        /// <summary>How many times the pack slipped back flat this roll.</summary>
        public int Slips => slips;
        /// <summary>How many tucks were taken too fast but just checked in time.</summary>
        public int NearMisses => nearMisses;
        /// <summary>How fast the roll's front is moving along the axis.</summary>
        public float TuckSpeedNow => Mathf.Abs(frontSpeed);
        /// <summary>The fastest safe tuck speed, loosened by each slip and near miss.</summary>
        private float TuckLimit => layout.tuckMaxSpeed * (1f + 0.6f * slips + 0.25f * nearMisses);
        public float SealScore
        {
            get
            {
                int n = 0;
                foreach (bool w in wet) if (w) n++;
                return (float)n / wet.Length;
            }
        }
        /// <summary>0.15 Grind + 0.1 Crutch + 0.3 Sprinkle + 0.3 Roll(Tight) + 0.15 Lick.</summary>
        public float Score => Mathf.Clamp01(0.15f * GrindScore + 0.1f * CrutchScore
            + 0.3f * SprinkleScore + 0.3f * TightScore + 0.15f * SealScore);
        public RollGrade Grade => JointCraft.GradeFor(Score);

        public float StepProgress
        {
            get
            {
                switch (Step)
                {
                    case RollStep.Grind: return ground;
                    case RollStep.Crutch: return Phase == 0 ? card * 0.6f : 0.6f + (crutchPlaced ? 0.4f : 0f);
                    case RollStep.Sprinkle: return 1f - pourLeft;
                    // Past the tuck, rolled from 0.5 to 0.97 fills the second half of the bar.
                    case RollStep.Roll: return Phase == 0 ? pack * 0.5f : 0.5f + 0.5f * Mathf.InverseLerp(0.5f, 0.97f, rolled);
                    case RollStep.Lick: return Mathf.Max(lickReach, SealScore);
                    case RollStep.Twist: return twist;
                    default: return 1f;
                }
            }
        }

        /// <summary>The drawing plane's height for the current step.</summary>
        public float PlaneHeight
        {
            get
            {
                switch (Step)
                {
                    case RollStep.Grind: return 0.039f;
                    case RollStep.Crutch: return 0.004f;
                    case RollStep.Lick: return layout.LickPlaneY;
                    case RollStep.Roll:
                    case RollStep.Twist: return layout.ropeR1;
                    default: return 0f;
                }
            }
        }

        private void Say(string text)
        {
            Feedback = text;
            FeedbackAge = 0f;
        }

        /// <summary>Moves on to the next step and resets the per-step state.</summary>
        private void Advance()
        {
            // Advance relies on the step values running consecutively in play order. Twist never
            // comes through here; it sets Done itself.
            Step = (RollStep)((byte)Step + 1);
            Phase = 0;
            StepTime = 0f;
            hasZ = false;
            hasCardX = false;
        }

        // --------------------------------------------------------------- tick

        /// <summary>
        /// Advances the current step. <paramref name="hasPoint"/> says whether there is a
        /// cursor point at all, which <paramref name="point"/> alone cannot say, since the
        /// cursor just keeps its last value.
        /// </summary>
        public void Tick(float dt, bool hasPoint, Vector2 point, bool button, bool pressed, bool releasedButton)
        {
            // A dt of zero or less returns here, which keeps the divisions by dt in the grind and
            // roll speeds from dividing by zero.
            if (Step == RollStep.Done || dt <= 0f) return;
            StepTime += dt;
            TotalTime += dt;
            FeedbackAge += dt;
            if (hasPoint) cursor = point;
            // With no cursor point the button does not count as held, so losing the cursor acts as
            // a release in every step.
            held = button && hasPoint;

            switch (Step)
            {
                case RollStep.Grind: TickGrind(dt, hasPoint, pressed); break;
                case RollStep.Crutch: TickCrutch(dt, hasPoint, pressed, releasedButton); break;
                case RollStep.Sprinkle: TickSprinkle(dt, hasPoint); break;
                case RollStep.Roll: TickRoll(dt, hasPoint); break;
                case RollStep.Lick: TickLick(hasPoint); break;
                case RollStep.Twist: TickTwist(hasPoint); break;
            }
        }

        // --- grind: stir the bowl with the lid ---
        private void TickGrind(float dt, bool hasPoint, bool pressed)
        {
            if (StepTime < 0.9f) return;   // the "drag the lid" cue owns the first second
            Vector2 d = cursor - layout.grinder;
            float r = d.magnitude;
            bool stirring = r > 0.0121800015f && r < 0.113680005f;
            // A fresh press drops the last angle, so the jump from wherever the press landed is
            // not counted as stirring.
            if (!held || !stirring || pressed)
            {
                grindHasLast = false;
                grindSpeed = Mathf.Lerp(grindSpeed, 0f, 1f - Mathf.Exp(-6f * dt));
                return;
            }
            float a = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            if (grindHasLast)
            {
                float da = Mathf.DeltaAngle(grindLast, a);
                // Steps of 70° or more count as jumps and add nothing, but grindLast still moves,
                // so stirring carries on from the new angle.
                if (Mathf.Abs(da) < 70f)
                {
                    lidAngle += da;
                    // Direction does not matter. With grindTurns 2, 720° of stirring fills the
                    // bar.
                    ground = Mathf.Min(1f, ground + Mathf.Abs(da) / (360f * grindTurns));
                    grindSpeed = Mathf.Lerp(grindSpeed, Mathf.Abs(da) / 360f / dt, 1f - Mathf.Exp(-8f * dt));
                    // Radius quality peaks at 0.0406 and reaches 0 about 0.03 to either side.
                    float radial = 1f - Mathf.Clamp01(Mathf.Abs(r - RollLayout.GrindRing) / 0.030450001f);
                    // Up to 2.2 turns per second is full quality; it falls to 0.35 at 4.5.
                    float speed = grindSpeed <= 2.2f ? 1f
                        : Mathf.Lerp(1f, 0.35f, Mathf.InverseLerp(2.2f, 4.5f, grindSpeed));
                    float q = radial * speed;
                    // Weighting by angle makes long arcs count more than short twitches;
                    // GrindScore is grindQ / grindW.
                    grindQ += q * Mathf.Abs(da);
                    grindW += Mathf.Abs(da);
                    if (FeedbackAge > 1.6f)
                    {
                        if (speed < 0.7f) Say("Easy - you're shredding it to dust.");
                        else if (radial < 0.45f) Say("Keep your circles round.");
                    }
                }
            }
            grindLast = a;
            grindHasLast = true;
            if (ground >= 1f)
            {
                Say(GrindScore > 0.85f ? "Nice even grind." : GrindScore > 0.6f ? "Ground up." : "A bit rough, but it'll do.");
                Advance();
            }
        }

        // --- crutch: drag it up, put it on the edge ---
        private void TickCrutch(float dt, bool hasPoint, bool pressed, bool releasedButton)
        {
            if (Phase == 0)
            {
                Vector2 c = layout.cardRest;
                bool onCard = Mathf.Abs(cursor.y - c.y) < 0.022f
                    && cursor.x > c.x - 0.025f - 0.015f
                    && cursor.x < c.x + 0.025f + 0.02f;
                if (held && onCard)
                {
                    // Only rightward moves roll the card; 0.045 of travel fills it, and moving
                    // left takes nothing back.
                    if (hasCardX && cursor.x > lastCardX) card = Mathf.Min(1f, card + (cursor.x - lastCardX) / 0.045f);
                    lastCardX = cursor.x; hasCardX = true;
                }
                else hasCardX = false;
                // The crutch slides from 0.025 left of the card rest to 0.025 right of it as card
                // goes 0 to 1.
                crutch = new Vector3(c.x - 0.025f + 0.05f * card, layout.crutchRadius, c.y);
                if (card >= 1f)
                {
                    Phase = 1;
                    Say("Rolled. Now drag it into the end of the paper.");
                }
                return;
            }
            if (crutchPlaced) return;
            Vector2 pos = new Vector2(crutch.x, crutch.z);
            if (pressed && hasPoint)
            {
                // The grab keeps the offset to the crutch, so it does not jump under the cursor.
                if ((cursor - pos).magnitude < 0.03f) { carrying = true; carryOffset = pos - cursor; }
            }
            if (carrying)
            {
                Vector2 p = cursor + carryOffset;
                crutch = new Vector3(p.x, layout.crutchRadius + 0.012f, p.y);
                if (releasedButton || !held)
                {
                    carrying = false;
                    Vector2 spot = layout.CrutchSpot;
                    float miss = (p - spot).magnitude;
                    if (miss < 0.02f)
                    {
                        crutchPlaced = true;
                        // A miss of 0.0015 or less scores 1 and 0.014 or more scores 0; 0.00775
                        // scores 0.5. Misses from 0.014 up to 0.02 are still placed, at 0.
                        crutchScore = 1f - Mathf.Clamp01((miss - 0.0015f) / 0.0125f);
                        crutch = new Vector3(spot.x, layout.crutchRadius, spot.y);
                        Say(crutchScore > 0.85f ? "Right on the edge." : crutchScore > 0.5f ? "Close enough." : "A bit off, but it's in.");
                        Advance();
                    }
                    else { crutch = new Vector3(p.x, layout.crutchRadius, p.y); Say("Drop it on the glowing mark at the end of the paper."); }
                }
            }
        }

        // --- sprinkle: pour along the line ---
        private void TickSprinkle(float dt, bool hasPoint)
        {
            if (StepTime < 0.5f) return;   // the spout needs half a second to appear where you're aiming
            if (!hasPourAt) { pourAt = cursor; hasPourAt = true; }
            // pourAt keeps following the cursor even when not pouring, so the spout is already in
            // place on the next press.
            pourAt = Vector2.Lerp(pourAt, cursor, 1f - Mathf.Exp(-9f * dt));   // the spout lags a touch
            if (!held || pourLeft <= 0f) return;
            // Holding for pourSeconds pours the full amount; taking at most pourLeft keeps it from
            // going negative.
            float take = Mathf.Min(pourLeft, dt / layout.pourSeconds);
            pourLeft -= take;
            float dist = Mathf.Abs(pourAt.y - layout.Crease);
            bool over = pourAt.x >= layout.RopeX0 - 0.006f && pourAt.x <= layout.RopeX1 + 0.006f;
            // Bins come from the x clamped to the rope, so the 0.006 margin past either end lands
            // in bin 0 or 11.
            int bin = over ? Mathf.Clamp(layout.BinAt(Mathf.Clamp(pourAt.x, layout.RopeX0, layout.RopeX1)), 0, 11) : -1;
            float width = layout.paperWidth * 0.5f;
            // On it: right by the crease. Nearly: still on the paper, counting less the
            // further out. Just past the paper's edge counts a little; otherwise it is off it.
            float onIt = bin < 0 ? 0f
                : dist < 0.009f ? 1f
                : dist < width
                    ? Mathf.Lerp(1f, 0.65f, Mathf.InverseLerp(0.009f, width, dist))
                : dist < width + 0.004f ? 0.3f
                : 0f;
            if (onIt > 0f)
            {
                float amt = take * onIt;
                for (int k = -2; k <= 2; k++)
                {
                    // The weights 0.1, 0.2, 0.4, 0.2, 0.1 sum to 1; near either end the clamped
                    // indices pile extra weight into bin 0 or 11.
                    float w = k == 0 ? 0.4f : Mathf.Abs(k) == 1 ? 0.2f : 0.1f;
                    bins[Mathf.Clamp(bin + k, 0, 11)] += amt * w;
                }
            }
            // Whatever is not on the line is spill, so each frame's take is split exactly between
            // the bins and spill.
            spill += take * (1f - onIt);
            if (onIt < 0.7f && FeedbackAge > 1.4f) Say(onIt > 0f ? "Keep it on the crease." : "You're spilling it on the tray!");
            if (pourLeft <= 0.0005f)
            {
                ScoreSprinkle();
                Say(Evenness > 0.85f && SpillScore > 0.85f ? "Beautifully even." : Evenness > 0.6f ? "Not bad." : "Lumpy... it'll roll uneven.");
                Advance();
            }
        }

        private void ScoreSprinkle()
        {
            float sum = 0f;
            foreach (float b in bins) sum += b;
            // Under 0.02 poured onto the line, evenness is 0, which also avoids dividing by a
            // near-zero sum.
            if (sum < 0.02f) Evenness = 0f;
            else
            {
                float err = 0f;
                for (int k = 0; k < RollLayout.Bins; k++) err += Mathf.Abs(bins[k] / sum - layout.target[k]);
                // Evenness is 1 - err / 1.2: err 0.3 gives 0.75 and 1.2 or more gives 0.
                Evenness = Mathf.Clamp01(1f - err * 0.5f / 0.6f);
            }
            // Spill of 0.25 gives 0.5; 0.5 or more gives 0.
            SpillScore = 1f - Mathf.Clamp01(spill / 0.5f);
        }

        // --- paper roll: weave down the line, tuck once under, weave again, tuck ---
        private void TickRoll(float dt, bool hasPoint)
        {
            float W = layout.paperWidth;
            float d = cursor.y;
            bool onIt = cursor.x > layout.PaperX0 - 0.02f
                && cursor.x < layout.PaperX1 + 0.02f
                && Mathf.Abs(d - layout.Crease) < W * 1.4f;
            if (!held || !onIt)
            {
                hasZ = false;
                frontSpeed = Mathf.Lerp(frontSpeed, 0f, 1f - Mathf.Exp(-8f * dt));
                return;
            }
            // The first sample only seeds lastZ, so the jump from where the hold began never moves
            // the paper.
            if (!hasZ) { lastZ = d; hasZ = true; return; }
            float dz = d - lastZ; lastZ = d;
            // How the cursor's move along the axis becomes the paper's move along it —
            // rollSpeed (mat quality) scales it.
            float along = dz / W * rollSpeed;
            frontSpeed = Mathf.Lerp(frontSpeed, dz / dt, 1f - Mathf.Exp(-8f * dt));

            if (Phase == 0)   // weave to the tuck line
            {
                // Before packing, the cap of 0.46 lets the roll reach the zone but never TuckAt
                // 0.5, so a tuck can only happen once pack is full.
                float cap = pack >= 1f ? 0.62f : 0.46f;
                if (pack >= 1f && along > 0f && rolled >= ZoneFrom && rolled < TuckAt)
                    along *= ZoneDrag;   // drag mode inside the zone, up to the halfway point
                rolled = Mathf.Clamp(rolled + along, 0.06f, cap);
                TrackStroke();
                if (pack < 1f || rolled < ZoneFrom) zoneEnter = -1f;
                else if (zoneEnter < 0f) zoneEnter = StepTime - dt;
                if (pack < 1f && rolled >= 0.459f && along > 0f && FeedbackAge > 1.5f) Say("Pack it first - roll it back and forth.");
                if (pack >= 1f && rolled >= TuckAt)
                {
                    // The zone runs from ZoneFrom 0.44 to TuckAt 0.5, 0.06 of progress, and drag
                    // mode halves each move, so the finger travels 0.12 paper-widths of
                    // along-move; dividing by rollSpeed turns that into cursor distance, e.g. W
                    // 0.05 at rollSpeed 1 gives 0.006.
                    float stretch = 0.120000005f * W / rollSpeed;   // paper-widths → axis distance
                    // Average speed across the whole zone; Max with dt keeps the divisor above
                    // zero when the zone is crossed in a single frame.
                    float eased = zoneEnter >= 0 ? stretch / Mathf.Max(dt, StepTime - zoneEnter) : 0f;
                    float speed = Mathf.Max(Mathf.Abs(frontSpeed), eased);   // fast the moment of the tuck, however it was made
                    zoneEnter = -1f;
                    float limit = TuckLimit;
                    // Past 1.6× the limit the pack is lost: pack drops to 0.75 and rolled to 0.3,
                    // so more strokes are needed before the next try. Each slip raises TuckLimit
                    // by 60% and each near miss by 25%.
                    if (speed > limit * 1.6f)
                    {
                        slips++;
                        pack = 0.75f;
                        rolled = 0.3f;
                        ResetStroke();
                        Say("Too fast - it slipped! Pack it again and ease it over.");
                        return;
                    }
                    // A near miss keeps the pack and sets rolled to 0.43, just under ZoneFrom, so
                    // the next attempt re-enters the zone and its timing starts again.
                    if (speed > limit)
                    {
                        nearMisses++;
                        rolled = 0.43f;
                        ResetStroke();
                        Say("Whoa, easy - it sprang back. Ease it over slower.");
                        return;
                    }
                    float good = layout.tuckMaxSpeed * 0.6f;
                    // tuckQ stays 1 up to 0.6 × tuckMaxSpeed and falls to 0.7 at the limit;
                    // TightScore maps it to a factor of 0.85..1.
                    tuckQ = speed <= good ? 1f : Mathf.Lerp(1f, 0.7f, Mathf.InverseLerp(good, limit, speed));
                    Phase = 1;
                    Say(tuckQ > 0.9f ? "Perfect tuck." : "Tucked. Keep rolling it up.");
                }
            }
            else              // continue: roll up to the end, backing off only slowly
            {
                // Backward moves count at 40% and rolled never drops below 0.5, so the tuck cannot
                // be undone.
                rolled = Mathf.Clamp(rolled + (along > 0f ? along : along * 0.4f), 0.5f, 0.97f);
                if (rolled >= 0.965f)
                {
                    rolled = 0.97f;
                    Say(TightScore > 0.85f ? "Tight as a drum." : TightScore > 0.6f ? "Nicely rolled." : "A bit loose.");
                    Advance();
                }
            }
        }

        /// <summary>
        /// Watches the stroke reverse and awards pack for each stroke long enough to count,
        /// more the further it travelled.
        /// </summary>
        private void TrackStroke()
        {
            // strokeDir 0 means no direction is set yet; one is fixed once rolled moves 0.025 from
            // strokeFrom.
            if (strokeDir == 0f)
            {
                if (Mathf.Abs(rolled - strokeFrom) > 0.025f) { strokeDir = Mathf.Sign(rolled - strokeFrom); strokePeak = rolled; }
                return;
            }
            if ((rolled - strokePeak) * strokeDir > 0f) { strokePeak = rolled; return; }
            // Reversals shorter than 0.025 are ignored, so jitter at the turning point neither
            // ends a stroke nor starts one.
            if ((strokePeak - rolled) * strokeDir < 0.025f) return;
            float travel = Mathf.Abs(strokePeak - strokeFrom);
            // Strokes of 0.06 or less, and any stroke after pack is full, are not counted.
            if (travel > 0.06f && pack < 1f)
            {
                // Stroke quality ramps from the shortest counted stroke up to a full one.
                float prog = Mathf.InverseLerp(0.06f, 0.11f, travel);
                packQ += prog;
                packStrokes++;
                // A full stroke adds 1/strokesNeeded and the shortest counted stroke adds 0.65 of
                // that; e.g. with strokesNeeded 4, 0.25 versus 0.1625.
                pack = Mathf.Min(1f, pack + (0.65f + 0.35f * prog) / layout.strokesNeeded);
                if (pack >= 1f) Say("Packed! Now push it forward over the top - slowly.");
            }
            // The next stroke starts at this peak and runs the opposite way.
            strokeFrom = strokePeak; strokePeak = rolled; strokeDir = -strokeDir;
        }

        private void ResetStroke() { strokeFrom = rolled; strokePeak = rolled; strokeDir = 0f; }

        /// <summary>Along-position 0..1 of the cursor on the gum strip, set by the renderer.</summary>
        public float LickAlong { get; set; }
        /// <summary>Whether the cursor is on the gum strip, set by the renderer.</summary>
        public bool LickOnLine { get; set; }

        /// <summary>
        /// How close the tuck is to its speed limit, 0 → 1. 0 unless the pack is done and
        /// the roll is still before its tuck.
        /// </summary>
        public float TuckSpeed01 => Step == RollStep.Roll && Phase == 0 && pack >= 1f
            ? Mathf.Abs(frontSpeed) / TuckLimit
            : 0f;

        // --- lick: wet the line ---
        // Every segment of the strip touched while held counts toward the seal.
        private void TickLick(bool hasPoint)
        {
            if (StepTime < 0.55f) return;   // let the settle play out first
            float along = Mathf.Clamp01(LickAlong);
            bool onLine = LickOnLine;
            lickT = along;
            if (held && onLine)
            {
                // along 1 would index 16, so it is clamped to the last segment.
                int seg = Mathf.Clamp((int)(along * wet.Length), 0, wet.Length - 1);
                wet[seg] = true;
                lickReach = Mathf.Max(lickReach, along);
            }
            else if (held && FeedbackAge > 1.4f && hasPoint) Say("Stay on the gum strip.");
            float seal = SealScore;
            // Releasing after reaching 0.97 of the strip ends the step even with gaps, which then
            // lower SealScore.
            if (seal >= 1f || (lickReach >= 0.97f && !held))
            {
                Say(seal >= 1f ? "Sealed tight." : seal > 0.8f ? "Sealed." : "Missed a few bits...");
                Advance();
            }
        }

        // --- twist: turn around the tip ---
        private void TickTwist(bool hasPoint)
        {
            if (StepTime < 0.5f) return;
            Vector2 d = cursor - layout.TipSpot;
            float r = d.magnitude;
            if (!held || r > 0.056f || r < 0.0032000002f) { twistHasLast = false; return; }
            float a = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            if (twistHasLast)
            {
                float da = Mathf.DeltaAngle(twistLast, a);
                if (Mathf.Abs(da) < 70f)
                {
                    // Until a move over 1° fixes the direction, twistDir is 0 and twisting adds
                    // nothing.
                    if (twistDir == 0f && Mathf.Abs(da) > 1f) twistDir = Mathf.Sign(da);
                    twistAngle += da;
                    // 450° in the locked direction fills the twist; turning back takes it away.
                    twist = Mathf.Clamp01(twist + da * twistDir / 450f);
                    if (da * twistDir < -2f && FeedbackAge > 1.2f) Say("One way only - you're untwisting it.");
                }
            }
            twistLast = a; twistHasLast = true;
            if (twist >= 1f)
            {
                // Done is set directly, so Phase keeps its last value.
                Step = RollStep.Done;
                StepTime = 0f;
                Say(JointCraft.GradeNames[(int)Grade] + "!");
            }
        }

        // --------------------------------------------------------------- sync

        public RollState Snapshot(ref RollState s)
        {
            s.step = (byte)Step;
            s.phase = (byte)Phase;
            s.style = (byte)layout.style;
            s.held = held;
            s.cursor = cursor;
            s.lidAngle = lidAngle;
            s.ground = ground;
            s.card = card;
            s.crutch = crutch;
            s.crutchPlaced = crutchPlaced;
            s.carrying = carrying;
            s.pourLeft = pourLeft;
            // Mirrors the gates in TickSprinkle, so remote views pour only when this one does.
            s.pouring = Step == RollStep.Sprinkle && held && pourLeft > 0f && StepTime >= 0.5f;
            // The array is allocated only when missing or the wrong size, so a reused state keeps
            // its buffer.
            if (s.bins == null || s.bins.Length != RollLayout.Bins) s.bins = new byte[RollLayout.Bins];
            for (int k = 0; k < RollLayout.Bins; k++)
                s.bins[k] = (byte)Mathf.Clamp(Mathf.RoundToInt(bins[k] / layout.target[k] * 128f), 0, 255);
            s.spill = spill;
            s.rolled = rolled;
            s.pack = pack;
            s.lickT = lickT;
            ushort wetBits = 0;
            // Bit k holds segment k; the 16 segments fill the ushort exactly.
            for (int k = 0; k < wet.Length; k++) if (wet[k]) wetBits |= (ushort)(1 << k);
            s.wet = wetBits;
            s.twist = twist;
            s.twistAngle = twistAngle;
            s.grade = (byte)Grade;
            // Score is sent as a whole percentage, 0 to 100.
            s.score = (byte)Mathf.RoundToInt(Score * 100f);
            return s;
        }

        // --------------------------------------------------------------- dev controls

        /// <summary>Completes the current step as if played at the given quality (0..1).</summary>
        public void DevCompleteStep(float quality = 1f)
        {
            switch (Step)
            {
                case RollStep.Grind:
                    // grindQ / grindW equals quality, so GrindScore becomes quality.
                    ground = 1f; grindQ = quality * 10f; grindW = 10f; lidAngle += 900f;
                    break;
                case RollStep.Crutch:
                    card = 1f; crutchPlaced = true; crutchScore = quality;
                    crutch = new Vector3(layout.CrutchSpot.x, layout.crutchRadius, layout.CrutchSpot.y);
                    break;
                case RollStep.Sprinkle:
                    // Bins proportional to target give Evenness 1 at any quality; only the spill
                    // of (1 - quality) × 0.3 lowers the score.
                    for (int k = 0; k < RollLayout.Bins; k++) bins[k] = layout.target[k] * Mathf.Lerp(0.6f, 1f, quality);
                    pourLeft = 0f; spill = (1f - quality) * 0.3f; ScoreSprinkle();
                    break;
                case RollStep.Roll:
                    // packQ / packStrokes equals quality; tuckQ keeps its current value.
                    pack = 1f; packQ = quality * layout.strokesNeeded; packStrokes = layout.strokesNeeded;
                    rolled = 0.97f; Phase = 1;
                    break;
                case RollStep.Lick:
                    for (int k = 0; k < wet.Length; k++) wet[k] = k < Mathf.RoundToInt(wet.Length * quality);
                    lickReach = 1f;
                    break;
                // Twist goes straight to Done, with no grade line said.
                case RollStep.Twist: twist = 1f; twistAngle += 450f; Step = RollStep.Done; return;
                default: return;
            }
            Advance();
        }

        /// <summary>Sets the current step's progress to <paramref name="amount"/> (0..1).</summary>
        public void DevPartway(float amount)
        {
            switch (Step)
            {
                case RollStep.Grind: ground = amount; lidAngle = amount * 900f; break;
                case RollStep.Crutch: card = amount; break;
                case RollStep.Sprinkle:
                    pourLeft = 1f - amount;
                    for (int k = 0; k < RollLayout.Bins; k++) bins[k] = layout.target[k] * amount * Mathf.Clamp01((amount * RollLayout.Bins - k) * 0.9f + 0.3f);
                    break;
                case RollStep.Roll:
                    pack = Mathf.Clamp01(amount * 2f);
                    // Below half, rolled stays at or under 0.42, short of the zone.
                    rolled = amount < 0.5f ? Mathf.Lerp(0.1f, 0.42f, amount * 2f) : Mathf.Lerp(TuckAt, 0.9f, (amount - 0.5f) * 2f);
                    Phase = amount < 0.5f ? 0 : 1;
                    break;
                case RollStep.Lick:
                    for (int k = 0; k < wet.Length; k++) wet[k] = k < Mathf.RoundToInt(wet.Length * amount);
                    lickT = amount;
                    // StepTime 1 skips the lead-in at the start of the step.
                    StepTime = 1f;
                    break;
                case RollStep.Twist: twist = amount; twistAngle = amount * 450f; StepTime = 1f; break;
            }
        }
    }
}
