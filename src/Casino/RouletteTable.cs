using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Interaction.Jobs;

namespace WeedGame.Casino
{
    /// A single-zero roulette wheel. Standing at the felt, the player bets chips on numbers and the
    /// outside propositions; the wheel spins, the ball is thrown the other way and settles. The ball
    /// visibly slows, rattles round the track and drops onto the pocket of the winning number, because
    /// the server decides that number before the spin starts.
    ///
    /// Settles with CasinoBank: winners get their stake back plus the payout, losing stakes are kept.
    ///
    /// Betting is simultaneous, a 20 s window that opens with the first bet.
    public class RouletteTable : CasinoGame
    {
        // Bet kinds and the pay tables they settle with are public so the layout and any other reader of
        // a spin agree with the server about what was taken.
        public const byte Straight = 0;     // one number, 35 to 1
        public const byte Red = 1;          // 1 to 1 each
        public const byte Black = 2;
        public const byte Odd = 3;
        public const byte Even = 4;
        public const byte Low = 5;          // 1-18
        public const byte High = 6;         // 19-36
        public const byte Dozen = 7;        // Number is which third
        public const byte Column = 8;       // Number is which column

        /// The wheel pocket order clockwise from zero, thirty-seven pockets with a single zero.
        public static readonly int[] WheelOrder = { 0, 32, 15, 19, 4, 21, 2, 25, 17, 34, 6, 27, 13, 36, 11, 30, 8, 23, 10, 5, 24, 16, 33, 1, 20, 14, 31, 9, 22, 18, 29, 7, 28, 12, 35, 3, 26 };

        static readonly HashSet<int> Reds = new HashSet<int> { 1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36 };

        public const float BetWindow = 20f;
        /// <summary>
        /// This must stay longer than the ball's T of 7.6 s so settling and the marker come after
        /// the ball lands.
        /// </summary>
        public const float SpinSeconds = 8f;
        public const float ResultSeconds = 6f;

        /// <summary>
        /// The phases cycle Waiting, Betting, Spinning, Showing, then back to Waiting.
        /// </summary>
        public const byte Waiting = 0, Betting = 1, Spinning = 2, Showing = 3;

        [SyncVar] byte phase;
        [SyncVar] double phaseEnd;
        [SyncVar] byte result;
        /// <summary>
        /// Only the change matters here; each increment is one spin, and it drives the client hook.
        /// </summary>
        [SyncVar(hook = nameof(OnSpin))] int spinId;

        static readonly System.Random rng = new System.Random();

        public readonly SyncList<RouletteBet> bets = new SyncList<RouletteBet>();
        public readonly SyncList<byte> history = new SyncList<byte>();
        public byte Phase => phase;
        public double PhaseEnd => phaseEnd;
        public byte Result => result;

        public int MinBet => vip ? 50 : 5;
        public int MaxPerSpot => vip ? 500 : 100;
        public int MaxPerSpin => vip ? 2500 : 500;
        public int[] ChipValues => vip ? new[] { 50, 100, 250, 500 } : new[] { 5, 10, 25, 50, 100 };

        public static bool IsRed(int n) => Reds.Contains(n);

        /// Pocket colour, which is what everybody looks at first.
        public static Color NumberColor(int n) => n == 0 ? new Color(0.1f, 0.55f, 0.25f) : IsRed(n) ? new Color(0.75f, 0.1f, 0.12f) : new Color(0.08f, 0.08f, 0.09f);

        public static bool Wins(byte kind, byte number, int n)
        {
            switch (kind)
            {
                // Zero only wins as a straight-up bet; every outside bet below loses on it.
                case Straight: return n == number;
                case Red: return n != 0 && IsRed(n);
                case Black: return n != 0 && !IsRed(n);
                case Odd: return n != 0 && n % 2 == 1;
                case Even: return n != 0 && n % 2 == 0;
                case Low: return n >= 1 && n <= 18;
                case High: return n >= 19;
                // Thirds run 0-2. For example, 25 gives (24)/12 = 2, the third dozen.
                case Dozen: return n != 0 && (n - 1) / 12 == number;
                // Columns run 0-2. For example, 34 gives 33 % 3 = 0, the column with 1, 4, 7 and
                // so on.
                case Column: return n != 0 && (n - 1) % 3 == number;
            }
            // Unknown kinds never win.
            return false;
        }

        /// Payout including the stake back: 35 to 1 is 36x, an even-money bet is 2x.
        public static int Payout(byte kind, int amount) => kind == Straight ? amount * 36 : kind == Dozen || kind == Column ? amount * 3 : amount * 2;

        public static string BetName(byte kind, byte number)
        {
            switch (kind)
            {
                case Straight: return number.ToString();
                case Red: return "Red";
                case Black: return "Black";
                case Odd: return "Odd";
                case Even: return "Even";
                case Low: return "1-18";
                case High: return "19-36";
                // The clamp keeps an out-of-range number from indexing past the three labels.
                case Dozen: return new[] { "1st 12", "2nd 12", "3rd 12" }[Mathf.Clamp(number, 0, 2)];
                // Column numbers are stored 0-2 but shown as 1-3.
                default: return "Column " + (number + 1);
            }
        }

        public override string InteractPrompt => $"[E] Play roulette  ({CasinoUI.Money(MinBet)}-{CasinoUI.Money(MaxPerSpot)} a spot)";

        /// <summary>
        /// The table is built in Awake on the server and on every client, so the animation code can
        /// rely on wheel and ball existing.
        /// </summary>
        void Awake() => BuildVisual();

        // Betting is simultaneous and there is nobody to vacate a seat, so there is nothing to claim at all.
        protected override bool TryJoin(PlayerInteractor interactor) => true;

        protected override void SendLeave() { }

        protected override void OpenUI() => RouletteUI.Open(this);
        protected override void CloseUI() => RouletteUI.Close(this);

        // Standing at the felt edge looking along it: the wheel is at the near end on the right.
        protected override void ViewPose(out Vector3 pos, out Quaternion rot, out float fov)
        {
            pos = transform.TransformPoint(new Vector3(0.1f, 2.0f, 1.55f));
            var aim = transform.TransformPoint(new Vector3(0.1f, 0.8f, 0.05f));
            rot = Quaternion.LookRotation(aim - pos, Vector3.up);
            fov = 55f;
        }

        public void PlaceBet(byte kind, byte number, int amount) => CmdBet(kind, number, amount);

        /// What the local player has staked on a particular spot.
        public int MyTotal(byte kind, byte number)
        {
            // This reads the synced copy of the bets, so it works on any client.
            uint me = CasinoBank.LocalNetId();
            int t = 0;
            foreach (var b in bets) if (b.netId == me && b.kind == kind && b.number == number) t += b.amount;
            return t;
        }

        public int MyStake()
        {
            uint me = CasinoBank.LocalNetId();
            int t = 0;
            foreach (var b in bets) if (b.netId == me) t += b.amount;
            return t;
        }

        /// <summary>
        /// Any client may call this. The bettor is taken from the sending connection, never from
        /// the arguments.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdBet(byte kind, byte number, int amount, NetworkConnectionToClient sender = null)
        {
            // Bets are taken only while waiting or betting. Once the result is drawn, the felt is
            // closed.
            if (sender?.identity == null || (phase != Waiting && phase != Betting)) return;
            // Column must stay the highest kind, since anything above it is rejected here.
            // Straight takes 0-36, dozen and column take 0-2.
            if (kind > Column || kind == Straight && number > 36 || (kind == Dozen || kind == Column) && number > 2) return;
            // Even-money bets ignore the number, so it is forced to 0. Repeat chips then add up on
            // one spot for the limit checks and the chip stacks.
            if (kind != Straight && kind != Dozen && kind != Column) number = 0;

            uint net = sender.identity.netId;
            int onSpot = 0, total = 0;
            foreach (var b in bets) if (b.netId == net) { total += b.amount; if (b.kind == kind && b.number == number) onSpot += b.amount; }
            // The minimum applies only to the first chip on a spot; topping up can be smaller. At
            // a normal table, 90 on a spot plus 25 is refused (115 > 100), and so is a bet that
            // takes the player's total over 500.
            if (amount <= 0 || (onSpot == 0 && amount < MinBet) || onSpot + amount > MaxPerSpot || total + amount > MaxPerSpin) return;
            // The bank is charged only after every check passes. The bet is recorded only if the
            // charge succeeds, so a refused bet costs nothing.
            if (!CasinoBank.TryBet(sender, transform.position, amount, vip, out _)) return;

            bets.Add(new RouletteBet { netId = net, kind = kind, number = number, amount = amount });
            // Only the first accepted bet opens the window; later bets do not extend it.
            if (phase == Waiting) { phase = Betting; phaseEnd = NetworkTime.time + BetWindow; }
            RpcSound("chip");
        }

        void ServerTick()
        {
            double now = NetworkTime.time;
            switch (phase)
            {
                case Betting:
                    // If the club shuts mid-hand, every stake on the felt is handed back.
                    if (!CasinoSchedule.IsOpen)
                    {
                        // Each bet is refunded on its own, with its stake passed as both the
                        // amount and the stake.
                        foreach (var b in bets) CasinoBank.Pay(CasinoBank.PlayerByNetId(b.netId), b.amount, b.amount);
                        bets.Clear();
                        phase = Waiting;
                        return;
                    }
                    // The result is drawn on the server before any animation, uniformly from 0-36.
                    // Bumping spinId fires OnSpin on clients, which starts the wheel and ball.
                    if (now >= phaseEnd) { result = (byte)rng.Next(37); phase = Spinning; phaseEnd = now + SpinSeconds; spinId++; }
                    break;
                case Spinning:
                    if (now >= phaseEnd) ServerSettle();
                    break;
                case Showing:
                    // Bets are cleared only after the showing phase, so the chips stay on the felt
                    // beside the marker.
                    if (now >= phaseEnd) { bets.Clear(); phase = Waiting; }
                    break;
            }
        }

        [Server]
        void ServerSettle()
        {
            var winnings = new Dictionary<uint, int>();
            var staked = new Dictionary<uint, int>();
            foreach (var b in bets)
            {
                // Stake is totalled over every bet, losing ones included, so Pay sees the player's
                // whole stake for the spin.
                staked[b.netId] = staked.TryGetValue(b.netId, out int s) ? s + b.amount : b.amount;
                if (!Wins(b.kind, b.number, result)) continue;
                // With 10 on 17 and 20 on Black and a result of 17, this player gets 360 + 40 =
                // 400 against a stake of 30. A player with no winning bet gets no Pay call, so the
                // stake is kept.
                winnings[b.netId] = winnings.TryGetValue(b.netId, out int w) ? w + Payout(b.kind, b.amount) : Payout(b.kind, b.amount);
                if (b.kind == Straight) CasinoBank.Stat(CasinoBank.PlayerByNetId(b.netId), StatKey.RouletteStraightWins);
            }
            // Pay is called once per winner, never once per bet.
            foreach (var kv in winnings) CasinoBank.Pay(CasinoBank.PlayerByNetId(kv.Key), kv.Value, staked.TryGetValue(kv.Key, out int s) ? s : 0);
            // History runs newest first and keeps twelve results.
            history.Insert(0, result);
            while (history.Count > 12) history.RemoveAt(history.Count - 1);
            phase = Showing;
            phaseEnd = NetworkTime.time + ResultSeconds;
            if (winnings.Count > 0) RpcSound("chips");
        }

        [ClientRpc]
        void RpcSound(string clip) => GameAudio.PlayAt(clip, transform.position + Vector3.up, 0.7f, 1f);

        protected override void Update()
        {
            base.Update();
            // The server advances the round before the animation reads the phase, in the same
            // frame on a host.
            if (isServer) ServerTick();
            AnimateWheel();
            RefreshChips();
        }

        // ----------------------------------------------------------------- animation

        /// Wheel angle at which a pocket's centre sits under the rim fret. Zero is pocket 0's centre.
        public static float PocketAngle(int n) => System.Array.IndexOf(WheelOrder, n) * 360f / 37f;

        float spinStartLocal = -100f;
        float wheelAngle, wheelSpeed;
        string chipSig = string.Empty;
        AudioSource rollLoop;
        bool dropped = true;

        void OnSpin(int oldId, int newId)
        {
            spinStartLocal = Time.time;
            // The wheel is kicked to 160 deg/s and then eases back toward the 18 deg/s idle.
            wheelSpeed = 160f;
            dropped = false;
            if (rollLoop != null) { rollLoop.time = 0f; rollLoop.Play(); }
        }

        void AnimateWheel()
        {
            if (wheel == null) return;
            float dt = Time.deltaTime;

            // Wheel: fast at the start of the spin, easing to a slow idle turn between hands.
            wheelSpeed = Mathf.Lerp(wheelSpeed, 18f, 1f - Mathf.Exp(-0.25f * dt));
            // 1 - exp(-0.25 dt) makes the easing independent of frame rate.
            wheelAngle = Mathf.Repeat(wheelAngle + wheelSpeed * dt, 360f);
            wheel.localRotation = Quaternion.Euler(0f, wheelAngle, 0f);

            // spinStartLocal starts at -100, so the ball stays hidden until the first spin.
            float t = Time.time - spinStartLocal;

            // Ball: thrown against the wheel (clockwise on this side of the felt) on the rim, it slows,
            // seeks inward, rattles as the fret deflects it and finishes in its pocket around T+7.6.
            const float T = 7.6f;
            float frac = Mathf.Clamp01(t / T);
            // The 15 s cover the 8 s spin and 6 s showing, then the ball disappears.
            if (t >= 0f && t < 15f)
            {
                float target = PocketAngle(result);
                // Spins against the wheel for nine turns, ending on the winning pocket relative to the wheel.
                float spins = -(9f * 360f);
                // An exponent over 1 makes the ball fast at the throw and slow at the end.
                float ease = 1f - Mathf.Pow(1f - frac, 2.2f);
                // At frac 1 this is exactly the target pocket's angle, which is why the ball ends
                // on the drawn number.
                float ang = Mathf.Lerp(target + spins, target, ease);
                // The ball rides the rim until 72% of T (about 5.5 s) and reaches pocket radius by
                // 95% (about 7.2 s).
                float radial = Mathf.Lerp(RimR, PocketR, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 0.95f, frac)));
                // Rattle: radial chatter while it hunts for a pocket, decaying as it settles.
                float bounce = frac > 0.72f && frac < 0.95f ? Mathf.Abs(Mathf.Sin(frac * 60f)) * 0.012f * (1f - frac) : 0f;
                // Adding the wheel angle measures the ball against the turning wheel, so it lands
                // in the right pocket at any wheel speed.
                float a = (wheelAngle + ang) * Mathf.Deg2Rad;
                ball.localPosition = WheelCentre + new Vector3(Mathf.Sin(a) * radial, 0.085f + bounce - (radial - PocketR) * 0.05f, Mathf.Cos(a) * radial);
                ball.gameObject.SetActive(true);
                // The dropped flag plays the drop sound once per spin. It starts true, so nothing
                // plays on load.
                if (!dropped && frac >= 0.95f)
                {
                    dropped = true;
                    if (rollLoop != null) rollLoop.Stop();
                    GameAudio.PlayAt("ball_drop", ball.position, 0.7f, 1f);
                }
            }
            else if (ball != null) ball.gameObject.SetActive(false);

            // The winning number's marker lingers on the cloth through the showing phase.
            if (marker != null)
            {
                // The marker can show before the server enters Showing, as soon as this client's
                // ball has landed.
                bool show = phase == Showing || (phase == Spinning && frac >= 1f);
                marker.gameObject.SetActive(show);
                if (show) marker.localPosition = LayoutSpot(Straight, result) + Vector3.up * 0.03f;
            }
        }

        // ----------------------------------------------------------------- layout
        // The betting layout, in table-local space. Client and server share this so a tap and a chip
        // sit on the same numbers.

        const float FeltY = 0.805f;

        /// Where a bet of this kind and number sits on the cloth, felt surface level.
        public static Vector3 LayoutSpot(byte kind, int number)
        {
            // Straight-up grid: 0 is the lone pocket at the wheel end, then 1-36 in three rows of twelve,
            // 1 nearest the wheel. The numbers run along local x from -0.25, the rows across z.
            if (kind == Straight)
            {
                if (number == 0) return new Vector3(-0.36f, FeltY, 0f);
                // Numbers fill rows of three. For example, 1 sits at x -0.25, z 0.12, and 36 at
                // col 11, row 2, which is x 0.85, z -0.12.
                int col = (number - 1) / 3, row = (number - 1) % 3;
                return new Vector3(-0.25f + col * 0.10f, FeltY, (1 - row) * 0.12f);
            }
            // Each dozen is centred on its four columns. For example, the first dozen sits at x
            // -0.1, between -0.25 and 0.05.
            if (kind == Dozen) return new Vector3(-0.3f + 0.1f * (2f + number * 4f), FeltY, 0.24f);
            // Column c sits at the end of row c, which matches (n - 1) % 3 == c in Wins.
            if (kind == Column) return new Vector3(0.95f, FeltY, (1 - number) * 0.12f);
            // The outside bets are 0.2 apart in this order: 1-18 at x -0.2 through 19-36 at x 0.8.
            int outside = kind == Low ? 0 : kind == Even ? 1 : kind == Red ? 2 : kind == Black ? 3 : kind == Odd ? 4 : 5;
            return new Vector3(-0.3f + 0.1f * (1f + outside * 2f), FeltY, 0.34f);
        }

        // ----------------------------------------------------------------- the object

        Transform wheel, ball, marker, chipsRoot;

        // The wheel sits at one end of the table, beyond the zero.
        static readonly Vector3 WheelCentre = new Vector3(-0.92f, 0.8f, 0f);
        const float PocketR = 0.23f;
        const float RimR = 0.33f;

        // A roulette table reads as one: dark rails, a baize felt, a single-zero wheel in a wooden bowl
        // at one end with a small brass turret and a white ball, and a betting layout in the three
        // colours the cloth is made in (green, red, black) with the thirty-six numbers down the middle
        // and the outside bets beside them.
        void BuildVisual()
        {
            var visual = JobKit.Node(transform, "Visual", Vector3.zero);
            var rail = CasinoProps.WoodMat;
            JobKit.Box(visual, "Body", rail, new Vector3(0f, 0.38f, 0f), new Vector3(2.5f, 0.76f, 1f));
            JobKit.Box(visual, "Felt", CasinoProps.Felt(vip), new Vector3(0f, 0.785f, 0f), new Vector3(2.4f, 0.03f, 0.9f));
            JobKit.Box(visual, "RailN", JobKit.Mat(new Color(0.12f, 0.06f, 0.04f), 0.5f), new Vector3(0f, 0.81f, 0.49f), new Vector3(2.56f, 0.07f, 0.08f));
            JobKit.Box(visual, "RailS", JobKit.Mat(new Color(0.12f, 0.06f, 0.04f), 0.5f), new Vector3(0f, 0.81f, -0.49f), new Vector3(2.56f, 0.07f, 0.08f));

            // The betting layout: coloured spots for every number and the outside bets, each with its
            // label printed on it.
            JobKit.Mat(new Color(0.95f, 0.93f, 0.85f), 0.2f);
            const float spotTop = 0.002f;
            for (int n = 0; n <= 36; n++)
            {
                var spot = LayoutSpot(Straight, (byte)n);
                var size = n == 0 ? new Vector3(0.1f, 0.004f, 0.34f) : new Vector3(0.092f, 0.004f, 0.112f);
                JobKit.Box(visual, "N" + n, JobKit.Mat(NumberColor(n), 0.25f), spot, size);
                CasinoProps.Text(visual, n.ToString(), spot + Vector3.up * (spotTop + 0.0015f), new Vector3(90f, 180f, 0f), 0.04f, Color.white);
            }
            for (int d = 0; d < 3; d++)
            {
                var spot = LayoutSpot(Dozen, (byte)d);
                JobKit.Box(visual, "Dozen" + d, JobKit.Mat(new Color(0.08f, 0.3f, 0.18f), 0.2f), spot, new Vector3(0.39f, 0.004f, 0.08f));
                CasinoProps.Text(visual, BetName(Dozen, (byte)d), spot + Vector3.up * (spotTop + 0.0015f), new Vector3(90f, 180f, 0f), 0.035f, Color.white);
                var col = LayoutSpot(Column, (byte)d);
                JobKit.Box(visual, "Col" + d, JobKit.Mat(new Color(0.08f, 0.3f, 0.18f), 0.2f), col, new Vector3(0.09f, 0.004f, 0.11f));
                CasinoProps.Text(visual, "2:1", col + Vector3.up * (spotTop + 0.0015f), new Vector3(90f, 180f, 0f), 0.03f, Color.white);
            }
            var outsideKinds = new[] { Low, Even, Red, Black, Odd, High };
            foreach (var k in outsideKinds)
            {
                var spot = LayoutSpot(k, 0);
                var fill = k == Red ? new Color(0.75f, 0.1f, 0.12f) : k == Black ? new Color(0.08f, 0.08f, 0.09f) : new Color(0.08f, 0.3f, 0.18f);
                JobKit.Box(visual, "Out" + k, JobKit.Mat(fill, 0.2f), spot, new Vector3(0.19f, 0.004f, 0.08f));
                // Red and black bets are read by the colour of their spot; only the odd/even and 1-18/19-36 pairs need a word.
                if (k != Red && k != Black) CasinoProps.Text(visual, BetName(k, 0), spot + Vector3.up * (spotTop + 0.0015f), new Vector3(90f, 180f, 0f), 0.03f, Color.white);
            }

            // The wheel: a shallow bowl with a turntable. 37 pockets in the wheel's colours, a raised
            // fret for the ball to catch, a cone in the middle and a small brass turret on top. The
            // whole thing turns at rest so the table never sits still, and decelerates after a spin.
            JobKit.MeshAt(visual, "Bowl", JobKit.Lathe("roulette_bowl", new[] {
                new Vector2(0.44f, 0f), new Vector2(0.46f, 0.07f), new Vector2(0.42f, 0.10f),
                new Vector2(0.36f, 0.06f), new Vector2(0.010f, 0.05f) }, 48, true, true), rail, WheelCentre - Vector3.up * 0.02f);
            wheel = JobKit.Node(visual, "Wheel", WheelCentre);
            for (int i = 0; i < 37; i++)
            {
                // Pocket i is centred at i * 360 / 37, the same angle PocketAngle gives for
                // WheelOrder[i].
                float start = i * 360f / 37f - 0.5f * 360f / 37f;
                float end = start + 360f / 37f;
                JobKit.MeshAt(wheel, "Pocket" + i, CasinoProps.ArcSlab(0.20f, 0.27f, start, end, 0.03f, 2), JobKit.Mat(NumberColor(WheelOrder[i]), 0.5f), new Vector3(0f, 0.035f, 0f));
                // Both side walls of each pocket are brass, so adjacent pockets share one wall and the
                // rest of the cone reads as wood.
                float edge = start * Mathf.Deg2Rad;
                // The fret sits midway across the pocket band, at 0.235 between 0.20 and 0.27.
                JobKit.Box(wheel, "Fret" + i, CasinoProps.BrassMat, new Vector3(Mathf.Sin(edge) * 0.235f, 0.07f, Mathf.Cos(edge) * 0.235f), new Vector3(0.004f, 0.012f, 0.07f), new Vector3(0f, start, 0f));
            }
            JobKit.MeshAt(wheel, "Cone", JobKit.Lathe("roulette_cone", new[] {
                new Vector2(0.20f, 0f), new Vector2(0.18f, 0.05f), new Vector2(0.06f, 0.09f),
                new Vector2(0.02f, 0.16f), new Vector2(0.001f, 0.17f) }, 32, true, true), CasinoProps.WoodMat, new Vector3(0f, 0.035f, 0f));
            JobKit.MeshAt(wheel, "Turret", JobKit.Lathe("roulette_turret", new[] {
                new Vector2(0.03f, 0f), new Vector2(0.015f, 0.08f), new Vector2(0.025f, 0.10f), new Vector2(0.001f, 0.12f) }, 16, true, true), CasinoProps.BrassMat, new Vector3(0f, 0.20f, 0f));
            ball = JobKit.Ball(visual, "Ball", JobKit.Mat(Color.white, 0.9f), WheelCentre + Vector3.up * 0.09f, Vector3.one * 0.022f);
            ball.gameObject.SetActive(false);

            // The winning number's marker sits on the cloth while the result is showing.
            marker = JobKit.Cyl(visual, "Dolly", JobKit.Glow(new Color(1f, 0.95f, 0.8f), 1.2f), Vector3.zero, 0.018f, 0.05f);
            marker.gameObject.SetActive(false);
            chipsRoot = JobKit.Node(visual, "Bets", Vector3.zero);

            rollLoop = JobKit.Loop(visual, "roulette_spin", 0.4f, true, 14f);
            // The loop is stopped at build time so it only plays from OnSpin, which rewinds it.
            rollLoop.Stop();
        }

        /// Lays the combined stake on each spot as a chip stack, rebuilt only when the bets change.
        void RefreshChips()
        {
            if (chipsRoot == null) return;
            var sig = new StringBuilder();
            foreach (var b in bets) sig.Append(b.kind).Append(':').Append(b.number).Append(':').Append(b.amount).Append(';');
            string next = sig.ToString();
            // The signature skips the rebuild on frames where no bet changed.
            if (next == chipSig) return;
            chipSig = next;
            CasinoProps.ClearChildren(chipsRoot);
            var spots = new Dictionary<int, int>();
            foreach (var b in bets)
            {
                // Numbers never exceed 36, so kind * 64 + number decodes back uniquely.
                int key = b.kind * 64 + b.number;
                spots[key] = spots.TryGetValue(key, out int t) ? t + b.amount : b.amount;
            }
            foreach (var kv in spots)
                CasinoProps.Chips(chipsRoot, kv.Value, LayoutSpot((byte)(kv.Key / 64), kv.Key % 64) + Vector3.up * 0.003f);
        }
    }
}
