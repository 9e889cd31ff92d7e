/*
 * A three-reel networked slot machine. One player claims the seat through CmdSit, then each
 * CmdSpin is checked and charged on the server, which rolls three symbols, prices the result and
 * writes the packed reels and result into SyncVars before bumping spinId. The spinId hook, OnSpin,
 * runs on clients to plan each drum's target angle and landing time, and AnimateReels eases the
 * drums onto those symbols every frame before sounding the win and showing the result to the
 * seated player. The payout is held back, and ServerUpdate pays it once SpinSeconds has passed.
 * ServerUpdate also frees the seat when its player is gone, too far away or the casino closes.
 */
using System;
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Interaction.Jobs;

namespace WeedGame.Casino
{
    /// <summary>
    /// ★ Lucky Tide Slots — 3 reels, instant result, skill-free. The server takes the bet, rolls
    /// the reels and only pays what those reels show. Cheap bet (1..10 weed on the main floor,
    /// 25..500 in the VIP room) for a quick hit, with a progressive jackpot fed by every spin.
    /// </summary>
    public class SlotMachine : CasinoGame
    {
        public static readonly int[] MainBets = { 1, 2, 5, 10 };
        public static readonly int[] VipBets = { 25, 50, 100, 250, 500 };
        /// <summary>
        /// The ladder follows the inherited vip flag, and CmdSpin indexes into it, so clients send
        /// an index rather than an amount.
        /// </summary>
        public int[] Bets => vip ? VipBets : MainBets;

        /// <summary>
        /// Gates spins on both client and server and delays the payout; the last reel lands at 1.95
        /// s, or 2.35 s with the stoned delay, so payment follows the animation.
        /// </summary>
        public const float SpinSeconds = 2.4f;

        [SyncVar] uint player;
        [SyncVar(hook = nameof(OnSpin))] int spinId;
        [SyncVar] int reels;      // packed 3x4 bits of the symbols landed
        [SyncVar] int lastWin;    // what was paid this round (display + win fanfare)
        [SyncVar] int lastBet;
        [SyncVar] bool lastJackpot;

        public uint Player => player;
        public int LastWin => lastWin;
        public int SpinCount => spinId;
        /// <summary>
        /// Symbol i sits in bits 4i..4i+3, so reels = 0x321 gives Reel(0)=1, Reel(1)=2, Reel(2)=3.
        /// </summary>
        public int Reel(int i) => (reels >> (i * 4)) & 15;

        static readonly System.Random rng = new();
        double payAt = -1;          // server: reels "land" after the spin animation
        /// <summary>
        /// A single pending payout; a second cannot be queued because CmdSpin refuses while payAt
        /// &gt; 0.
        /// </summary>
        int payAmount, payStake;
        GameObject payTo;
        double lastActivity;
        float spinStart = -100f;                                  // client: when the reels began
        readonly float[] from = new float[3], to = new float[3];  // client: drum angles
        float leverT = -1f;
        double spinAtServer = -100;  // server twin of spinStart — gates spins, immune to missing reel timing data
        readonly float[] reelEnd = new float[3];                                   // each reel's landing time into the spin
        readonly float[] angle = new float[3];                                     // the reels' last applied rotation — resume point on a late join
        /// <summary>
        /// Starts true so no result is announced before the first spin; AnimateReels clears it
        /// while drums turn and sets it once they stop.
        /// </summary>
        bool announced = true;

        Transform[] drums;
        Transform lever;
        Renderer winLight;
        Renderer topStrip;
        AudioSource spinLoop;

        public override string InteractPrompt
        {
            get
            {
                // Shows the cheapest and dearest bets of the current ladder to anyone who may sit,
                // which includes the current occupant.
                if (player == 0 || player == CasinoBank.LocalNetId())
                    return "[E] Play the slots  (" + CasinoUI.Money(Bets[0]) + "-" + CasinoUI.Money(Bets[Bets.Length - 1]) + ")";
                return "Someone's playing this machine";
            }
        }

        public override bool CanInteract(PlayerInteractor interactor)
            => base.CanInteract(interactor) && (player == 0 || player == interactor.netId);

        void Awake() => BuildVisual();

        protected override bool TryJoin(PlayerInteractor interactor)
        {
            if (player != 0 && player != interactor.netId)
                return false;                   // taken — feedback tap only
            CmdSit();
            return true;
        }
        protected override void SendLeave() => CmdLeave();

        protected override void ViewPose(out Vector3 pos, out Quaternion rot, out float fov)
        {
            pos = transform.TransformPoint(new Vector3(0, 1.38f, 1.75f));
            Vector3 target = transform.TransformPoint(new Vector3(0, 1.02f, 0f));
            rot = Quaternion.LookRotation(target - pos, Vector3.up);
            fov = 46;
        }
        protected override void OpenUI() => SlotsUI.Open(this);
        protected override void CloseUI() => SlotsUI.Close(this);

        public void RequestSpin(int betIndex)
        {
            if (Spinning) return;     // the server enforces this too — spin spam never gets through
            CmdSpin(betIndex);
        }

        /// <summary>
        /// Client-only, measured from the local OnSpin time; spinStart starts at -100, so a fresh
        /// machine is not spinning.
        /// </summary>
        public bool Spinning => Time.time - spinStart < SpinSeconds;

        [Command(requiresAuthority = false)]
        void CmdSit(NetworkConnectionToClient sender = null)
        {
            // A seat needs a resolved player object, an open casino and a position near the
            // machine.
            if (sender?.identity == null || !CasinoSchedule.IsOpen || !ServerReach.Near(sender, transform.position)) return;
            // An occupied seat can only be taken over when its recorded netId no longer resolves
            // to a player.
            if (player != 0 && player != sender.identity.netId && CasinoBank.PlayerByNetId(player) != null) return;
            player = sender.identity.netId;
            lastActivity = NetworkTime.time;
        }

        [Command(requiresAuthority = false)]
        void CmdLeave(NetworkConnectionToClient sender = null)
        {
            if (sender?.identity != null && player == sender.identity.netId) player = 0;
        }

        [Command(requiresAuthority = false)]
        void CmdSpin(int betIndex, NetworkConnectionToClient sender = null)
        {
            // Only the seated player may spin.
            if (sender?.identity == null || player != sender.identity.netId) return;
            var bets = Bets;
            if (betIndex < 0 || betIndex >= bets.Length) return;
            // Both the pending payout and the server spin time block a new spin, so a client that
            // skips the Spinning check still cannot overlap rounds.
            if (payAt > 0 || NetworkTime.time - spinAtServer < SpinSeconds) return;   // spin spam / spinning reels
            int bet = bets[betIndex];
            // TryBet charges the stake and hands back the bettor object. Only after it succeeds
            // does the jackpot get fed max(bet >= 5 ? 1 : 0, round(bet * 0.03)): a bet of 1 feeds
            // 0, 10 feeds 1 and 500 feeds 15.
            if (!CasinoBank.TryBet(sender, transform.position, bet, vip, out var bettor)) return;

            // seed the progressive from the house cut, so the jackpot climbs as people play
            CasinoDirector.Instance?.ServerFeedJackpot(vip, Mathf.Max(bet >= 5 ? 1 : 0, Mathf.RoundToInt(bet * 0.03f)));

            int a = SlotSymbols.Roll(rng), b = SlotSymbols.Roll(rng), c = SlotSymbols.Roll(rng);
            int mult = SlotSymbols.Multiplier(a, b, c);
            // A negative multiplier from SlotSymbols marks the jackpot combination instead of a
            // payout factor.
            bool jackpot = mult < 0;
            int win;
            if (jackpot)
            {
                // The boost is the bet as a share of the top bet, e.g. a VIP 100 bet gives 0.2 and
                // the main-floor 10 bet gives 1.0.
                float boost = (float)bet / bets[bets.Length - 1];   // share of the pot grows with the bet; 250x without a director
                win = CasinoDirector.Instance != null
                    ? CasinoDirector.Instance.ServerTakeJackpot(vip, boost) : bet * 250;
            }
            else win = bet * mult;

            // All result fields are written before spinId changes, and the hook reads reels,
            // lastWin and lastJackpot.
            reels = a | (b << 4) | (c << 8);
            lastWin = win;
            lastBet = bet;
            lastJackpot = jackpot;
            spinAtServer = NetworkTime.time;
            lastActivity = NetworkTime.time;
            // Changing this SyncVar is what fires OnSpin on clients; the other result fields carry
            // no hook.
            spinId = spinId + 1;

            // A losing spin stores nothing, leaving payAt at -1 so the next spin is not blocked by
            // it.
            if (win > 0)
            {
                payAt = NetworkTime.time + SpinSeconds;
                payAmount = win;
                payStake = bet;
                payTo = bettor;
            }
            if (jackpot)
            {
                CasinoBank.Stat(bettor, StatKey.Jackpots);
                CasinoDirector.Instance?.ServerAnnounce(
                    "JACKPOT! " + CasinoBank.NameOf(bettor) + " just won " + CasinoUI.Money(win)
                    + " on the " + (vip ? "VIP " : "") + "slots aboard The Lucky Tide!");
            }
        }

        void ServerUpdate()
        {
            // payAt is cleared before paying, so one round pays only once.
            if (payAt > 0 && NetworkTime.time >= payAt)
            {
                payAt = -1;
                CasinoBank.Pay(payTo, payAmount, payStake);
                payTo = null;
            }
            if (player != 0)
            {
                var pl = CasinoBank.PlayerByNetId(player);
                // 36 is 6 m squared, the distance at which the seat is released.
                if (pl == null || !CasinoSchedule.IsOpen || (pl.transform.position - transform.position).sqrMagnitude > 36f)
                    player = 0;
            }
        }

        protected override void Update()
        {
            base.Update();
            // Server logic runs inside the same Update as the animation, so a host both pays and
            // animates.
            if (isServer) ServerUpdate();
            AnimateReels();
        }

        void OnSpin(int oldId, int newId)
        {
            spinStart = Time.time;
            // Adds 0.4 s to every reel's landing time for a stoned seated player only; other
            // viewers see normal timing.
            float draw = CasinoBank.LocalStoned() > 0.3f && player == CasinoBank.LocalNetId() ? 0.4f : 0f;   // your vision is shakier than the machine's
            for (int i = 0; i < 3; i++)
            {
                // Each drum starts from its last applied angle wrapped to 0..360, so a spin
                // starting mid-bounce does not jump.
                from[i] = Mathf.Repeat(angle[i], 360f);
                // Faces in DrumMesh are centred on index * 360 / length, so this angle puts the
                // rolled symbol in the window.
                float symStart = SlotSymbols.StripIndexOf(Reel(i), i) * 360f / SlotSymbols.Strip.Length;
                float spins = 3 + i;   // later reels spin longer
                // Example with a 12-symbol strip: target index 3 gives symStart 90; from 300 gives
                // Repeat(-210, 360) = 150, and reel 0 adds 3 turns, so to = 1530, which is 90
                // modulo 360.
                float extra = Mathf.Repeat(symStart - from[i], 360f) + spins * 360f;
                to[i] = from[i] + extra;
                // Reels land at 1.05, 1.5 and 1.95 s, left to right.
                reelEnd[i] = 1.05f + 0.45f * i + draw;
            }
            leverT = 0f;
            if (spinLoop != null)
            {
                spinLoop.time = 0f;
                spinLoop.Play();
            }
            GameAudio.PlayAt("pickup", transform.position + Vector3.up, 0.5f, 1.3f);   // lever clunk
        }

        /// <summary>Spin loop + per-reel "thunk" + the lever's swing-and-return pull.</summary>
        void AnimateReels()
        {
            // Drums are built in Awake; this guard only matters before that.
            if (drums == null) return;
            float t = Time.time - spinStart;
            bool turning = false;
            for (int i = 0; i < 3; i++)
            {
                float dur = reelEnd[i];
                // A zero duration counts as already landed, which is how the resting state set up
                // in BuildVisual shows still drums.
                float n = dur <= 0f ? 1f : Mathf.Clamp01(t / dur);
                if (n < 1f) turning = true;
                // decelerating roll onto the target symbol + a tiny settle bounce
                float e = 1f - Mathf.Pow(1f - n, 3f);
                // Ease-out cubic: e = 1 - (1 - n)^3, so at n = 0.5 the drum has covered 87.5% of
                // its travel.
                float a = Mathf.LerpUnclamped(from[i], to[i], e);
                // For 0.25 s after landing, the angle wobbles by a half sine of up to 3 degrees
                // that shrinks linearly to zero.
                if (n >= 1f && t < dur + 0.25f)
                    a = to[i] + Mathf.Sin((t - dur) / 0.25f * Mathf.PI) * 3f * (1f - (t - dur) / 0.25f);
                angle[i] = a;
                drums[i].localRotation = Quaternion.Euler(a, 0, 0);
                // The stop sound fires only in the frame that crosses dur; spinStart > 0 keeps it
                // silent before any spin.
                if (n >= 1f && t - Time.deltaTime < dur && t >= dur && spinStart > 0f)
                    GameAudio.PlayAt("reel_stop", drums[i].position, 0.55f, 1f);
            }
            // The loop stops only once every reel has landed.
            if (spinLoop != null && !turning && spinLoop.isPlaying) spinLoop.Stop();

            if (!turning && !announced && spinStart > 0f)
            {
                announced = true;
                if (lastWin > 0)
                    GameAudio.PlayAt(lastJackpot ? "jackpot" : "slot_win", transform.position + Vector3.up * 1.3f,
                        lastJackpot ? 1f : 0.7f, 1f);
                // Only the seated player gets the result panel; everyone nearby hears the win
                // sound.
                if (player == CasinoBank.LocalNetId())
                    SlotsUI.ShowResult(this, lastWin, lastBet, lastJackpot);
            }
            else if (turning)
                announced = false;

            if (lever != null)
            {
                // The lever swings out to 55 degrees and back along a half sine over 0.5 s, then
                // leverT returns to -1 (idle).
                float pull = leverT >= 0f ? Mathf.Sin(Mathf.Clamp01(leverT / 0.5f) * Mathf.PI) : 0f;
                lever.localRotation = Quaternion.Euler(pull * 55f, 0, 0);
                if (leverT >= 0f) leverT += Time.deltaTime;
                if (leverT > 0.5f) leverT = -1f;
            }

            // win light: flashes for a few seconds after a payout, dim otherwise
            if (winLight != null)
            {
                // Timed from the third reel's landing; the light alternates every 0.125 s (four
                // flashes a second) for 3 s, or 12 s after a jackpot.
                float since = t - reelEnd[2];
                bool live = lastWin > 0 && since > 0 && since < (lastJackpot ? 12f : 3f);
                CasinoProps.SetGlow(winLight,
                    live && (Mathf.Repeat(since * 4f, 1f) < 0.5f)
                        ? new Color(1f, 0.95f, 0.5f) : (vip ? new Color(0.45f, 0.3f, 0.05f) : new Color(0.4f, 0.08f, 0.08f)),
                    1.4f);
            }
        }

        void BuildVisual()
        {
            Color body = vip ? new Color(0.08f, 0.07f, 0.08f) : new Color(0.62f, 0.08f, 0.1f);
            Color trim = vip ? CasinoProps.Brass : new Color(0.93f, 0.9f, 0.82f);
            Transform root = JobKit.Node(transform, "Visual", Vector3.zero);
            Material bodyMat = JobKit.Mat(body, 0.55f);
            Material trimMat = vip ? CasinoProps.BrassMat : JobKit.Mat(trim, 0.5f);
            Material dark = JobKit.Mat(new Color(0.05f, 0.05f, 0.06f), 0.4f);

            JobKit.Box(root, "Plinth", dark, new Vector3(0, 0.06f, 0), new Vector3(0.8f, 0.12f, 0.62f));
            JobKit.Box(root, "Lower", bodyMat, new Vector3(0, 0.53f, -0.02f), new Vector3(0.76f, 0.82f, 0.56f));
            JobKit.Box(root, "Deck", trimMat, new Vector3(0, 0.97f, 0.2f), new Vector3(0.76f, 0.06f, 0.3f), new Vector3(-12, 0, 0));
            JobKit.Cyl(root, "SpinButton", JobKit.Glow(new Color(1f, 0.3f, 0.2f), 1.2f), new Vector3(0.18f, 1.01f, 0.24f), 0.035f, 0.02f, new Vector3(-12, 0, 0));
            JobKit.Cyl(root, "BetButton", JobKit.Glow(new Color(1f, 0.85f, 0.3f), 1f), new Vector3(-0.1f, 1.01f, 0.24f), 0.028f, 0.02f, new Vector3(-12, 0, 0));

            // the upright: backing, two pillars, a header over the reel window
            JobKit.Box(root, "ReelBack", dark, new Vector3(0, 1.14f, -0.12f), new Vector3(0.7f, 0.36f, 0.3f));
            JobKit.Box(root, "PillarL", bodyMat, new Vector3(-0.355f, 1.14f, 0), new Vector3(0.05f, 0.36f, 0.56f));
            JobKit.Box(root, "PillarR", bodyMat, new Vector3(0.355f, 1.14f, 0), new Vector3(0.05f, 0.36f, 0.56f));
            JobKit.Box(root, "Sill", trimMat, new Vector3(0, 0.965f, 0.14f), new Vector3(0.66f, 0.03f, 0.06f));
            JobKit.Box(root, "Header", bodyMat, new Vector3(0, 1.47f, -0.02f), new Vector3(0.76f, 0.3f, 0.56f));
            Transform strip = JobKit.Box(root, "LightStrip", JobKit.Glow(vip ? new Color(1f, 0.75f, 0.3f) : new Color(1f, 0.35f, 0.3f), 1.4f),
                new Vector3(0, 1.63f, 0.05f), new Vector3(0.78f, 0.03f, 0.46f));
            topStrip = strip.GetComponent<Renderer>();
            Transform lit = JobKit.Ball(root, "WinLight", JobKit.Glow(Color.white, 1.5f), new Vector3(0, 1.7f, 0), new Vector3(0.12f, 0.1f, 0.12f));
            winLight = lit.GetComponent<Renderer>();
            CasinoProps.Text(root, vip ? "HIGH ROLLER" : "LUCKY TIDE", new Vector3(0, 1.47f, 0.265f), new Vector3(0, 180, 0), 0.075f, trim);
            CasinoProps.Text(root, "3 x TIDE = JACKPOT", new Vector3(0, 0.76f, 0.255f), new Vector3(0, 180, 0), 0.035f, trim);

            // glass over the window, the drums behind it
            JobKit.NoShadows(JobKit.Box(root, "Glass", AvatarMaterials.Glass(new Color(0.8f, 0.9f, 1f, 0.12f)),
                new Vector3(0, 1.14f, 0.2f), new Vector3(0.66f, 0.33f, 0.006f)));
            Mesh drumMesh = DrumMesh();
            Material atlas = AvatarMaterials.Textured(SlotSymbols.Atlas, Color.white, 0.35f, 0f);
            drums = new Transform[3];
            for (int i = 0; i < 3; i++)
            {
                drums[i] = JobKit.MeshAt(root, "Reel" + i, drumMesh, atlas, new Vector3((i - 1) * 0.205f, 1.14f, 0));
                // At rest, reel i shows the strip position of symbol i, and from, to and angle all
                // match it, so the first spin starts from there.
                float rest = SlotSymbols.StripIndexOf(i, i) * 360f / SlotSymbols.Strip.Length;
                angle[i] = rest; from[i] = rest; to[i] = rest;
                drums[i].localRotation = Quaternion.Euler(rest, 0, 0);
            }

            // the pull lever down the right side
            lever = JobKit.Node(root, "Lever", new Vector3(0.43f, 1f, 0.02f));
            JobKit.Cyl(lever, "Stick", JobKit.Metal(new Color(0.8f, 0.8f, 0.82f), 0.7f), new Vector3(0, 0.20f, 0), 0.012f, 0.40f);
            JobKit.Ball(lever, "Knob", JobKit.Mat(new Color(0.85f, 0.1f, 0.1f), 0.7f), new Vector3(0, 0.42f, 0), Vector3.one * 0.07f);
            JobKit.Box(root, "LeverHub", trimMat, new Vector3(0.41f, 1f, 0.02f), new Vector3(0.05f, 0.10f, 0.10f));

            // a little upholstered stool out front, a step back from the machine
            JobKit.Cyl(root, "StoolPost", JobKit.Metal(new Color(0.7f, 0.7f, 0.72f), 0.7f), new Vector3(0, 0.33f, 0.75f), 0.03f, 0.62f);
            JobKit.Cyl(root, "StoolSeat", JobKit.Mat(vip ? new Color(0.35f, 0.05f, 0.10f) : new Color(0.12f, 0.12f, 0.14f), 0.3f), new Vector3(0, 0.67f, 0.75f), 0.20f, 0.07f);

            // The loop is created already playing and is stopped at once; OnSpin restarts it from
            // the beginning.
            spinLoop = JobKit.Loop(root, "slot_spin", 0.35f, true, 14f);
            spinLoop.Stop();
            // Zero landing times make AnimateReels treat the drums as settled rather than
            // mid-spin.
            for (int i = 0; i < 3; i++) reelEnd[i] = 0f;   // the resting state is settled on the symbols
        }

        /// <summary>
        /// A cylinder segment wearing the symbol atlas: one outward-facing quad per strip symbol.
        /// </summary>
        static Mesh DrumMesh()
        {
            // Cached under one key, so every machine shares the same drum mesh.
            return PartBuilder.Cached("slot_drum", () =>
            {
                int faces = SlotSymbols.Strip.Length;
                var v = new System.Collections.Generic.List<Vector3>();
                var uv = new System.Collections.Generic.List<Vector2>();
                var nrm = new System.Collections.Generic.List<Vector3>();
                var tri = new System.Collections.Generic.List<int>();
                const float radius = 0.155f, halfWidth = 0.085f;
                float step = 360f / faces;
                for (int i = 0; i < faces; i++)
                {
                    // Face i spans half a step either side of i * step, matching the angles OnSpin
                    // and BuildVisual rotate to.
                    float a0 = (i * step - step / 2f) * Mathf.Deg2Rad;
                    float a1 = (i * step + step / 2f) * Mathf.Deg2Rad;
                    // The circle lies in the YZ plane around the local X axis, the axis
                    // Quaternion.Euler(a, 0, 0) turns the drum about.
                    Vector3 c0 = new Vector3(0, Mathf.Sin(a0) * radius, Mathf.Cos(a0) * radius);
                    Vector3 c1 = new Vector3(0, Mathf.Sin(a1) * radius, Mathf.Cos(a1) * radius);
                    // Each face is textured with the atlas region for its strip symbol.
                    Rect r = SlotSymbols.Uv(SlotSymbols.Strip[i]);
                    int b = v.Count;
                    Vector3 left = Vector3.left * halfWidth, right = Vector3.right * halfWidth;
                    v.Add(c0 + left); v.Add(c0 + right); v.Add(c1 + right); v.Add(c1 + left);
                    // U runs downhill: from the image's right edge to its left, so the symbol isn't mirrored
                    uv.Add(new Vector2(r.xMax, 0)); uv.Add(new Vector2(r.xMin, 0));
                    uv.Add(new Vector2(r.xMin, 1)); uv.Add(new Vector2(r.xMax, 1));
                    // All four corners share the face's outward direction, giving flat shading per
                    // symbol.
                    Vector3 nseg = ((c0 + c1) * 0.5f).normalized;
                    for (int k = 0; k < 4; k++) nrm.Add(nseg);
                    // The winding is picked by checking the quad's cross product against the
                    // outward normal, so triangles face out whatever order the corners came in.
                    bool facesOut = Vector3.Dot(Vector3.Cross(v[b + 1] - v[b], v[b + 3] - v[b]), nseg) >= 0;
                    if (facesOut) { tri.Add(b); tri.Add(b + 1); tri.Add(b + 3); tri.Add(b + 1); tri.Add(b + 2); tri.Add(b + 3); }
                    else { tri.Add(b); tri.Add(b + 3); tri.Add(b + 1); tri.Add(b + 1); tri.Add(b + 3); tri.Add(b + 2); }
                }
                var m = new Mesh { name = "SlotDrum" };
                m.SetVertices(v); m.SetUVs(0, uv); m.SetNormals(nrm); m.SetTriangles(tri, 0);
                // Bounds are recomputed after the vertices and triangles are set.
                m.RecalculateBounds();
                return m;
            });
        }
    }
}
