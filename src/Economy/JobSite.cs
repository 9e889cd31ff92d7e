/*
 * Runs one job site's shift across the network: a nearby player's interact press asks the server
 * to clock in, and the server checks reach, opening hours and occupancy, records the worker in the
 * synced workerNetId and the static connection map, then sends one random seed to the worker and
 * to every other client. The worker builds an interactive minigame and ticks it each frame from
 * mouse input, sending its state about ten times a second; the server relays that state to the
 * other clients, whose input-less copies replay it. When the game reports done, the worker shows a
 * local result and claims pay, and the server rechecks duration and reach and pays using the rank
 * and night flag it stored at clock-in. Every way a shift ends (finish, quit, refusal, or the
 * server noticing the worker is gone or far away) goes through ClearShift, whose end broadcast
 * tears down the replays and the worker's own game.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Audio;
using WeedGame.Effects;
using WeedGame.Interaction;
using WeedGame.Interaction.Jobs;
using WeedGame.Player;
using WeedGame.World;

namespace WeedGame.Economy
{
    // a job you do: one prefab per job site (its kind picks the minigame, the pay and the shift record it builds),
    // with optional child anchors the minigame uses: Station (where the game is spawned), Stand (where the worker
    // is placed, facing the Station) and Ring (the marker shown while nobody local is working here).
    // Go near, press E, and you work: the minigame runs on the worker's client, other clients replay it from the
    // state broadcasts, and the server checks and pays the completed shift. Quitting or wandering off = no pay.
    public class JobSite : NetworkBehaviour, IInteractable
    {
        [SerializeField] JobKind kind;
        /// <summary>
        /// NetId of the clocked-in player, 0 when the site is free; only the server writes it, in
        /// CmdClockIn and ClearShift, and the sync lets every client's Occupied check and prompt
        /// see it.
        /// </summary>
        [SyncVar] uint workerNetId;

        /// <summary>
        /// nextSend is pushed this far past the current time after each send, so this is the
        /// minimum gap between state packets.
        /// </summary>
        const float SendInterval = 0.1f; // ~10Hz state broadcast while working
        const float QuitHold = 0.8f;     // seconds to hold Q to clock out
        /// <summary>
        /// The prefix plus the kind forms a PlayerPrefs key counting finished shifts of that job;
        /// BeginLocal shows the tutorial while the count is below 1, and Complete adds one.
        /// </summary>
        const string TutorialPref = "weedgame.job.";

        JobGame game;          // local minigame instance (only set while WE are the worker here)
        PlayerController controller;
        bool fixedView;        // minigame owns the camera: locked movement, fixed view, mouse free
        bool pending;          // clock-in requested, waiting for the server's answer
        /// <summary>
        /// Set 3 seconds after a clock-in request; OnInteractEnter ignores presses until then.
        /// pending itself stays true until TargetRefused or TargetClockIn clears it.
        /// </summary>
        float pendingUntil;
        /// <summary>
        /// Frame on which BeginLocal ran; the Q key, E and mouse clicks only count on later frames,
        /// so the press that clocked in is not also read as game input.
        /// </summary>
        int startFrame;
        float nextSend;
        /// <summary>
        /// Seconds Q has been held without release; drops back to 0 the moment Q is released.
        /// </summary>
        float quitHeld;
        bool finishing;        // result is in; playing out the game's own screen before handing the view back
        float outroUntil;      // local cap on that moment: a server that never answers still gives the freeze back
        /// <summary>
        /// Static, so all sites on the server share it; CmdClockIn uses it to stop one connection
        /// holding two shifts.
        /// </summary>
        static readonly Dictionary<int, JobSite> serverShifts = new(); // connectionId -> the site that connection works at
        /// <summary>
        /// Keyed by the worker's netId, so a second RpcBegin for the same worker replaces the old
        /// replay.
        /// </summary>
        readonly Dictionary<uint, JobGame> watching = new(); // minigames (no input) replaying other workers' shifts

        public JobKind Kind => kind;
        public JobInfo Info => JobCatalog.Get(kind);
        public uint WorkerNetId => workerNetId;
        // the game being played here right now by the local player
        public static JobSite LocalActive { get; private set; }
        public static bool LocalWorking => LocalActive != null;
        public static string LocalPrompt => LocalActive != null && LocalActive.game != null ? LocalActive.game.Prompt : null;
        public JobGame Game => game;
        /// <summary>
        /// Transform.Find with a plain name looks only at direct children, so an anchor must be a
        /// child of the site.
        /// </summary>
        public Transform Anchor(string name) { var t = transform.Find(name); return t != null ? t : transform; } // fallback: the prefab origin if the artist skipped one
        public bool HasAnchor(string name) => transform.Find(name) != null;

        // optional label on a shared work surface (set in the prefab inspector)
        [SerializeField] string stationLabel = "";
        /// <summary>
        /// With stationLabel "2" the title becomes Info.title + " (2)"; an empty label leaves the
        /// bare title.
        /// </summary>
        string Title => string.IsNullOrEmpty(stationLabel) ? Info.title : Info.title + " (" + stationLabel + ")";
        /// <summary>
        /// Reads the local player's shift count for this job's stat and maps it to a rank index;
        /// with no local player or no PlayerStats it falls back to rank 0.
        /// </summary>
        static int LocalRank(JobKind k)
        {
            var s = PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponent<PlayerStats>() : null;
            return s != null ? JobCatalog.RankFor(s.Get(JobCatalog.Get(k).shifts)) : 0;
        }

        /// <summary>
        /// True when a worker is set and its netId is either absent from this client's spawned
        /// table or maps to a live identity; a netId whose entry is present but destroyed counts as
        /// free, and 0 is always free.
        /// </summary>
        bool Occupied => workerNetId != 0 && (!NetworkClient.spawned.TryGetValue(workerNetId, out var id) || id != null);

        /// <summary>
        /// Checks run in order, so "closed" wins over "someone's working" and both win over
        /// "Clocking in...".
        /// </summary>
        public string InteractPrompt
        {
            get
            {
                var J = Info;
                if (!JobCatalog.IsOpenNow(kind)) return Title + " - closed (hires " + JobCatalog.HoursText(J) + ")";
                if (Occupied) return Title + " - someone's working here";
                if (pending) return "Clocking in...";
                return "[E] Start a shift: " + Title + "  -  " + JobCatalog.RankNames[LocalRank(kind)];
            }
        }
        /// <summary>
        /// Blocks every site while the local player is on any shift, since LocalActive is static.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor) => !LocalWorking;
        public void OnInteractEnter(PlayerInteractor interactor)
        {
            // After the 3-second pending window runs out, another press sends a fresh request.
            if (LocalWorking || (pending && Time.time < pendingUntil)) return;
            if (!JobCatalog.IsOpenNow(kind)) { GameAudio.Play("error", 0.5f); HudNotice.Show(Info.place + " isn't hiring right now - come back " + JobCatalog.HoursText(Info) + "."); return; }
            if (Occupied) { GameAudio.Play("error", 0.5f); HudNotice.Show("Someone's already on shift here."); return; }
            // These client checks only give quick feedback; CmdClockIn repeats them against server
            // state.
            pending = true; pendingUntil = Time.time + 3f;
            CmdClockIn();
        }
        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        // ---- networking: a completed shift is authoritative (score+pay+skill), the minigame itself runs on the worker's client ----
        [Command(requiresAuthority = false)]
        void CmdClockIn(NetworkConnectionToClient sender = null)
        {
            // requiresAuthority is off so any client can call; Mirror fills sender, and the checks
            // run in order: within 8 units, open hours, site free, and no other shift for this
            // connection.
            if (sender == null || sender.identity == null) return;
            if (!ServerReach.Near(sender, transform.position, 8f)) { TargetRefused(sender, "Get closer to clock in."); return; }
            if (!JobCatalog.IsOpenNow(kind)) { TargetRefused(sender, Info.place + " isn't hiring right now (" + JobCatalog.HoursText(Info) + ")."); return; }
            // A workerNetId that no longer resolves to a spawned identity does not block, and the
            // same player asking again passes through.
            if (workerNetId != 0 && NetworkServer.spawned.ContainsKey(workerNetId) && workerNetId != sender.identity.netId)
            { TargetRefused(sender, "Someone's already on shift here."); return; }
            // The other site must still list this player as its worker, so a leftover map entry
            // for a cleared site does not block.
            if (serverShifts.TryGetValue(sender.connectionId, out var other) && other != null && other != this && other.workerNetId == sender.identity.netId)
            { TargetRefused(sender, "You're already on a shift somewhere else."); return; }
            var stats = sender.identity.GetComponent<PlayerStats>();
            // Rank and the night flag are fixed here on the server; CmdFinish pays with these
            // rather than with anything the client sends.
            serverRank = stats != null ? JobCatalog.RankFor(stats.Get(Info.shifts)) : 0;
            nightShift = JobCatalog.IsNight(JobCatalog.Hour(DayNightCycle.CurrentT));
            startedAt = Time.timeAsDouble;
            workerNetId = sender.identity.netId;
            serverShifts[sender.connectionId] = this;
            // The same seed goes to the worker's game and every watcher's replay; Random.Range
            // with int bounds excludes the maximum, so the seed lies in 1..int.MaxValue-1.
            int seed = Random.Range(1, int.MaxValue);
            Debug.Log($"[Job] {sender.identity.name} clocked in at {name} ({kind}, rank {serverRank})");
            // TargetClockIn reaches only the worker; RpcBegin reaches all clients, and the worker
            // skips it through IsMe.
            TargetClockIn(sender, seed, (byte)serverRank);
            RpcBegin(workerNetId, seed, (byte)serverRank);
        }
        [Command(requiresAuthority = false)]
        void CmdFinish(byte score, byte tips, NetworkConnectionToClient sender = null)
        {
            if (sender == null || sender.identity == null || sender.identity.netId != workerNetId) return; // only the clocked-in worker may claim pay
            var J = Info;
            // Shift length in server time since CmdClockIn; a duration under the job's minSeconds
            // pays nothing.
            double dur = Time.timeAsDouble - startedAt;
            // The shift is cleared before the pay checks, so a refused claim still frees the site
            // and cannot be claimed again.
            ClearShift(sender);
            if (dur < J.minSeconds) { TargetRefused(sender, "That was too quick to be a real shift - no pay."); return; }
            if (!ServerReach.Near(sender, transform.position, J.reach + 6f)) { TargetRefused(sender, "You weren't at the job when you clocked out - no pay."); return; }
            // The byte score is capped at 100 before scaling: a sent 250 becomes 100 and grades as
            // 1.0, a sent 73 grades as 0.73.
            var grade = JobCatalog.GradeFor(Mathf.Min(score, (byte)100) / 100f);
            // Tips arrive as a byte, so 0..255; Complete clamps them to that range before sending.
            int total = JobCatalog.PayTotal(kind, serverRank, grade, tips, nightShift);

            var bank = sender.identity.GetComponent<PlayerEconomy>();
            if (bank != null) bank.ServerAddMoney(total, true);

            // Without PlayerStats there is no promotion and the line shows the rank stored at
            // clock-in.
            bool promoted = false; string rankLine = JobCatalog.RankNames[serverRank];
            var stats = sender.identity.GetComponent<PlayerStats>();
            if (stats != null)
            {
                int prev = stats.Get(J.shifts);
                stats.ServerAdd(J.shifts, 1);
                stats.ServerAdd(StatKey.JobsDone, 1);
                if (grade == JobGrade.Perfect) stats.ServerAdd(StatKey.PerfectShifts, 1);
                // JobsTried is recomputed as the number of catalog jobs with at least one recorded
                // shift.
                int kinds = 0; foreach (var k in JobCatalog.All) if (stats.Get(k.shifts) > 0) kinds++;
                stats.ServerSet(StatKey.JobsTried, kinds);

                // Promotion compares the ranks for the counts before and after this shift.
                int now = prev + 1;
                int newRank = JobCatalog.RankFor(now);
                promoted = newRank > JobCatalog.RankFor(prev);
                int left = JobCatalog.ShiftsToNext(now);
                // When ShiftsToNext returns 0 the line reads "top rank" and never indexes
                // RankNames past newRank; one shift left reads "shift", more read "shifts".
                rankLine = left > 0 ? $"{JobCatalog.RankNames[newRank]} - {left} more shift{(left == 1 ? "" : "s")} to {JobCatalog.RankNames[newRank + 1]}" : JobCatalog.RankNames[newRank] + " - top rank";
            }
            Debug.Log($"[Job] {sender.identity.name} finished {kind}: {grade} ({score}), paid ${total}");
            TargetPaid(sender, total, promoted, rankLine);
        }
        [Command(requiresAuthority = false)]
        void CmdQuit(NetworkConnectionToClient sender = null)
        {
            // Same ownership check as CmdFinish; a quit from anyone else is silently ignored.
            if (sender == null || sender.identity == null || sender.identity.netId != workerNetId) return;
            ClearShift(sender);
        }

        [Server]
        void ClearShift(NetworkConnectionToClient sender)
        {
            // The worker is captured before clearing so RpcEnd can name whose shift ended; a site
            // that is already free sends nothing.
            uint w = workerNetId;
            workerNetId = 0;
            // The backstop passes null when the identity is gone, leaving that connection's map
            // entry in place; CmdClockIn ignores such entries because it compares the site's
            // current worker.
            if (sender != null) serverShifts.Remove(sender.connectionId);
            if (w != 0) RpcEnd(w);
        }
        [ServerCallback]
        void LateUpdate() // backstop: the worker vanished (logout/wander), clear the shift even if no CmdQuit got through
        {
            if (!NetworkServer.active) return;
            // The occupancy check runs at most once a second.
            if (workerNetId == 0 || Time.time < nextOccupantCheck) return;
            nextOccupantCheck = Time.time + 1f;
            // Clears when the worker's identity is gone or further than reach + 40 from the site;
            // with reach 5 that limit is 45 units, compared as 2025 squared.
            if (!NetworkServer.spawned.TryGetValue(workerNetId, out var id) || id == null || (id.transform.position - transform.position).sqrMagnitude > Mathf.Pow(Info.reach + 40, 2))
            { var c = id != null ? id.connectionToClient : null; ClearShift(c); }
        }

        [TargetRpc] void TargetRefused(NetworkConnectionToClient target, string message)
        {
            // During the result outro (finishing) the game keeps playing and the outro timer ends
            // it; at clock-in refusals game is still null.
            pending = false;
            GameAudio.Play("error", 0.5f);
            HudNotice.Show(message);
            if (game != null && !finishing) EndLocal();
        }

        /// <summary>
        /// Server-only shift data set in CmdClockIn and read by CmdFinish and LateUpdate; none of
        /// it is synced.
        /// </summary>
        int serverRank;
        bool nightShift;
        float nextOccupantCheck;
        double startedAt;

        [TargetRpc] void TargetClockIn(NetworkConnectionToClient target, int seed, byte rank)
        {
            pending = false;
            var me = PlayerInteractor.Local;
            // Drops the start if there is no local player or it is already working at another
            // site.
            if (me == null || LocalWorking) return;
            BeginLocal(me, seed, rank);
        }
        [TargetRpc] void TargetPaid(NetworkConnectionToClient target, int total, bool promoted, string rankLine)
        {
            // A promotion picks the achievement sound and longer notice; JobUI gets the same total
            // and rank line.
            GameAudio.Play(promoted ? "achievement" : "cash", 0.8f);
            HudNotice.Show(promoted ? $"Shift done: +${total}. Promoted! {rankLine}" : $"Shift done: +${total}.");
            JobUI.ShowPaid(total, promoted, rankLine);
        }

        void BeginLocal(PlayerInteractor me, int seed, int rank)
        {
            // Without a PlayerController nothing starts and LocalActive stays unset.
            controller = me.GetComponent<PlayerController>();
            if (controller == null) return;
            // a station job needs both hands: whatever is being smoked gets put out first
            var smoker = me.GetComponent<PlayerSmoking>();
            if (Info.station && smoker != null && smoker.Holding) smoker.RequestPutOut();
            // Reads the count that Complete increments.
            bool firstTime = PlayerPrefs.GetInt(TutorialPref + kind, 0) < 1; // shown until you've finished a shift of this job
            game = CreateGame(true, seed, rank, controller, firstTime);
            LocalActive = this;
            startFrame = Time.frameCount;
            finishing = false; quitHeld = 0;
            // Only station jobs with a Stand anchor move the worker; others play where they stand.
            if (Info.station && HasAnchor("Stand")) // the work stage: stand at the job's mark facing the task
            {
                var stand = Anchor("Stand");
                // The look direction is flattened to the ground plane and its yaw taken with
                // Atan2(x, z): a look of (1, 0, 0) gives 90 degrees; if Station and Stand coincide
                // the Stand's own yaw is used.
                var look = Anchor("Station").position - stand.position; look.y = 0;
                controller.Teleport(stand.position + Vector3.up * 0.05f, look.sqrMagnitude > 0.001f ? Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg : stand.eulerAngles.y);
            }
            // fixedView is reset first so ApplyView sees a change and takes the camera when the
            // game wants a fixed view.
            fixedView = false; ApplyView(); // owns the camera + a free cursor while it's the top layer
            SetRing(false);
            GameAudio.Play("pickup", 0.5f);
            Debug.Log($"[Job] local shift started: {kind} rank {rank}");
        }
        // one creator for the local minigame and remote watching replays
        JobGame CreateGame(bool interactive, int seed, int rank, PlayerController worker, bool tutorial)
        {
            // Non-station jobs spawn their game at the site's own origin.
            var anchor = Info.station ? Anchor("Station") : transform;
            var go = new GameObject(string.Format("JobGame_{0}{1}", kind, interactive ? "" : "_watch"));
            go.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            JobGame game;
            switch (kind)
            {
                case JobKind.Grill: game = go.AddComponent<GrillGame>(); break;
                case JobKind.Dishes: game = go.AddComponent<DishesGame>(); break;
                case JobKind.Garage: game = go.AddComponent<GarageGame>(); break;
                case JobKind.Packing: game = go.AddComponent<PackingGame>(); break;
                case JobKind.Construction: game = go.AddComponent<BrickGame>(); break;
                case JobKind.YardWork: game = go.AddComponent<YardGame>(); break;
                // The default branch covers Sanitation and any kind not listed above.
                default: game = go.AddComponent<SanitationGame>(); break;
            }
            game.Init(this, kind, seed, rank, interactive, worker, tutorial);
            return game;
        }

        void ApplyView()
        {
            // The wanted state is compared with the applied one; only a change locks or unlocks
            // the controller and pushes or pops the UI focus.
            bool wantFixed = game != null && game.FixedView && !finishing; // the result screen plays out in the world
            if (wantFixed == fixedView)
            {
                // While fixed and unchanged, the game's pose is re-read each call so the camera
                // follows it.
                if (fixedView && controller != null) // pose can change mid-shift
                {
                    game.ViewPose(out var p, out var r, out var f);
                    controller.SetViewOverride(p, r, f);
                }
                return;
            }
            fixedView = wantFixed;
            if (controller == null) return;
            if (fixedView)
            {
                controller.LockMovement(this, true);
                controller.LockLook(this, true);
                game.ViewPose(out var p, out var r, out var f);
                controller.SetViewOverride(p, r, f);
                // Registers QuitShift as this layer's close action.
                UiFocus.Push(this, QuitShift); // Esc clocks out while the minigame is the top layer
                return;
            }
            UiFocus.Pop(this);
            controller.LockMovement(this, false);
            controller.LockLook(this, false);
            controller.ClearViewOverride();
            // another panel may still hold the focus; only take the cursor back when nobody does
            if (!UiFocus.IsOpen) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
        }
        /// <summary>
        /// Looks only for a direct child named Ring; a prefab without one shows no marker.
        /// </summary>
        void SetRing(bool on) { var ring = transform.Find("Ring"); if (ring != null) ring.gameObject.SetActive(on); }

        public void QuitShift()
        {
            // Ignored once the result is in, so the finished shift's pay claim is not followed by
            // a quit.
            if (game == null || finishing) return;
            HudNotice.Show("You clocked out early - no pay.");
            CmdQuit();
            EndLocal();
        }

        void EndLocal()
        {
            // Each step checks its own state, so a second call after teardown only hides the
            // panel, shows the ring and relocks the cursor when no panel is open.
            if (game != null)
            {
                game.Cleanup();
                Destroy(game.gameObject);
            }
            game = null;
            finishing = false;
            SetRing(true);
            JobUI.Hide();
            // Focus is popped only when ApplyView had pushed it.
            if (fixedView) { fixedView = false; UiFocus.Pop(this); }
            if (controller != null)
            {
                controller.LockMovement(this, false);
                controller.LockLook(this, false);
                controller.ClearViewOverride();
            }
            if (!UiFocus.IsOpen && PlayerInteractor.Local != null) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
            controller = null;
            if (LocalActive == this) LocalActive = null;
        }

        void OnDisable()
        {
            // Tears down the local game and every replay when the site is disabled, so no minigame
            // object outlives it.
            if (game != null) EndLocal();
            foreach (var w in watching.Values)
            {
                if (w != null) { w.Cleanup(); Destroy(w.gameObject); }
            }
            watching.Clear();
        }

        void Update()
        {
            // Replays advance every frame, whether or not the local player is working here.
            foreach (var w in watching.Values) if (w != null) w.Watch(Time.deltaTime);
            if (game == null) return;
            // Losing the controller or local player ends the game locally without telling the
            // server; the server's LateUpdate backstop clears the site.
            if (controller == null || PlayerInteractor.Local == null) { EndLocal(); return; }
            if (finishing)
            {
                // RpcEnd is ignored while finishing, so this timer, 1.2 seconds after Complete,
                // hands the view back.
                if (Time.time >= outroUntil) EndLocal();
                return;
            }
            // Non-station jobs end when the worker leaves the reach circle: with reach 10 the
            // limit is 100 in squared units.
            if (!Info.station && (controller.transform.position - transform.position).sqrMagnitude > Info.reach * Info.reach)
            {
                HudNotice.Show("You wandered off the " + Info.title + " job - clocked out, no pay.");
                CmdQuit();
                EndLocal();
                return;
            }
            // In the fixed view input needs this site on top of the UI focus stack; in the free
            // view any open panel blocks it.
            bool input = !fixedView || UiFocus.IsTop(this);
            if (!fixedView && UiFocus.IsOpen) input = false;
            var kb = Keyboard.current;
            // Q has to be held for QuitHold seconds in total; any frame without it resets the
            // count.
            if (input && kb != null && Time.frameCount > startFrame)
            {
                if (kb.qKey.isPressed)
                {
                    quitHeld += Time.deltaTime;
                    if (quitHeld >= QuitHold) { QuitShift(); return; }
                }
                else quitHeld = 0;
            }
            if (input)
            {
                game.Tick(Time.deltaTime, ReadInput());
                ApplyView();
                // Game state is serialized with a pooled writer and sent unreliably; lost packets
                // only skip replay frames.
                if (Time.time >= nextSend)
                {
                    nextSend = Time.time + SendInterval;
                    using (var w = NetworkWriterPool.Get())
                    {
                        game.Write(w);
                        CmdState(w.ToArray());
                    }
                }
                // Returns right after Complete so the panel below does not redraw over the result.
                if (game.Done) { Complete(); return; }
            }
            // With 0.25 seconds held, (0.8 - 0.25) * 10 = 5.5 rounds up to 6 and shows "Clocking
            // out... 0.6".
            string hint = fixedView ? "[Esc] clock out"
                : quitHeld > 0 ? string.Format("Clocking out... {0:0.0}", Mathf.CeilToInt((QuitHold - quitHeld) * 10f) / 10f)
                : "Hold [Q] to clock out";
            JobUI.Show(game.BuildPanel(hint));
        }

        JobInput ReadInput()
        {
            // cursor tells the game whether the mouse is free (fixed view) or steering the player
            // view.
            var inp = new JobInput { cam = controller.PlayerCamera, cursor = fixedView };
            var mouse = Mouse.current;
            if (mouse == null) return inp;
            inp.screen = mouse.position.ReadValue();
            inp.delta = mouse.delta.ReadValue();
            inp.held = mouse.leftButton.isPressed;
            bool live = Time.frameCount > startFrame; // the E press that clocked in must not also click into the game
            inp.pressed = live && mouse.leftButton.wasPressedThisFrame;
            inp.released = mouse.leftButton.wasReleasedThisFrame;
            inp.rightPressed = live && mouse.rightButton.wasPressedThisFrame;
            inp.scroll = mouse.scroll.ReadValue().y;
            // On the clock-in frame a held button reads as not held, matching the blocked press.
            if (!live) inp.held = false;
            return inp;
        }

        /// <summary>
        /// Gated by startFrame like the mouse, so the E press that clocked in does not count.
        /// </summary>
        public bool EPressed => Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame && Time.frameCount > startFrame;

        void Complete()
        {
            var J = Info;
            // This breakdown is computed from local values (the game's rank and the current hour);
            // the paid total in TargetPaid comes from CmdFinish's own rank, clock-in night flag
            // and grade.
            float score = Mathf.Clamp01(game.Score);
            var grade = JobCatalog.GradeFor(score);
            int tips = Mathf.Max(0, game.Tips);
            bool night = JobCatalog.IsNight(JobCatalog.Hour(DayNightCycle.CurrentT));
            JobCatalog.Pay(kind, game.Rank, grade, tips, night, out int basePay, out int gradePay, out int tipPay, out int nightPay);
            // The displayed total is kept at 1 or more, and Parts is cloned so the panel keeps its
            // own copy of the values.
            JobUI.ShowResult(new JobUI.Result
            {
                title = J.title,
                grade = (byte)grade,
                gradeName = JobCatalog.GradeNames[(byte)grade],
                score = Mathf.RoundToInt(score * 100f),
                partNames = J.parts,
                parts = (float[])game.Parts.Clone(),
                basePay = basePay,
                gradePay = gradePay,
                tips = tipPay,
                nightPay = nightPay,
                total = Mathf.Max(1, basePay + gradePay + tipPay + nightPay),
                rankLine = JobCatalog.RankNames[game.Rank],
                note = game.Note,
            });
            // Grade indices 2 and up get the success sound.
            GameAudio.Play((byte)grade >= 2 ? "success" : "pop", 0.8f);
            PlayerPrefs.SetInt(TutorialPref + kind, PlayerPrefs.GetInt(TutorialPref + kind, 0) + 1);
            finishing = true;
            // Local cap on the outro; Update calls EndLocal once it passes.
            outroUntil = Time.time + 1.2f;
            JobUI.Hide();
            Debug.Log($"[Job] local shift finished: {kind} {grade} ({score:0.00}) tips {tips}");
            // Score goes as a whole percent 0..100 and tips are clamped into the byte range, so
            // 300 tips are sent as 255.
            CmdFinish((byte)Mathf.RoundToInt(score * 100f), (byte)Mathf.Clamp(tips, 0, 255));
        }

        // ---- watching: other clients replay the worker's minigame from its state broadcasts ----
        static bool IsMe(uint worker) => NetworkClient.localPlayer != null && NetworkClient.localPlayer.netId == worker;

        [ClientRpc]
        void RpcBegin(uint worker, int seed, byte rank)
        {
            // The worker already runs the interactive game from TargetClockIn.
            if (IsMe(worker)) return;
            // Any earlier replay for the same worker is cleaned up before its replacement is
            // created.
            if (watching.TryGetValue(worker, out var old) && old != null) { old.Cleanup(); Destroy(old.gameObject); }
            watching[worker] = CreateGame(false, seed, rank, null, false);
        }
        [Command(requiresAuthority = false, channel = Channels.Unreliable)]
        void CmdState(byte[] data, NetworkConnectionToClient sender = null)
        {
            // Only the current worker's packets up to 1000 bytes are relayed, and the relay names
            // the worker by its server-side netId.
            if (sender == null || sender.identity == null || sender.identity.netId != workerNetId || data == null || data.Length > 1000) return;
            RpcState(sender.identity.netId, data);
        }
        [ClientRpc(channel = Channels.Unreliable)]
        void RpcState(uint worker, byte[] data)
        {
            // Packets for workers without a replay here, or meant for the worker itself, are
            // dropped.
            if (IsMe(worker) || !watching.TryGetValue(worker, out var w) || w == null) return;
            using (var reader = NetworkReaderPool.Get(data))
            {
                try { w.Read(reader); }
                catch { } // a malformed state packet only drops one replay frame
            }
        }
        [ClientRpc]
        void RpcEnd(uint worker)
        {
            // The worker's own game ends here unless it is in the outro, which its timer ends.
            if (IsMe(worker))
            {
                if (game != null && !finishing) EndLocal();
                return;
            }
            if (!watching.TryGetValue(worker, out var w)) return;
            watching.Remove(worker);
            // Destruction waits 1.2 seconds, matching the local outro, so watchers see the final
            // state briefly.
            if (w != null) { w.Cleanup(); Destroy(w.gameObject, 1.2f); }
        }

        // ---- dev tools ----
        public void DevClockIn() { if (!LocalWorking) CmdClockIn(); }
        /// <summary>
        /// Does nothing unless the current minigame implements IDevFinish.
        /// </summary>
        public void DevFinish(float score01) { if (game is IDevFinish dev) dev.DevFinish(score01); }
    }
}
