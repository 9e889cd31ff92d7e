/*
 * Runs a guided, mouse-driven joint roll for the local player at this tray and mirrors it to every
 * other client. OnInteractEnter checks the inventory and opens the strain picker, whose callback
 * calls BeginSession. BeginSession builds a RollSession and local RollingVisuals, locks the
 * controller and pushes UI focus. Update then feeds cursor input to the session each frame,
 * applies its snapshot to the visuals and sends throttled state until the step reaches Done.
 * Complete asks the server to swap weed for the joint and keeps the finished prop as a short
 * outro. Other clients draw each roller's prop through the watching dictionary, keyed by the
 * roller's netId.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Audio;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Effects;
using WeedGame.Player;
using WeedGame.UI;

namespace WeedGame.Interaction.Tray
{
    /// <summary>
    /// The rolling tray: press [E] to roll a joint on it. The whole process happens here, shared
    /// with everyone near it.
    /// </summary>
    public class RollingTray : NetworkBehaviour, IInteractable
    {
        // ----- the roller's session ------------------------------------------------------------

        public static bool LocalSessionActive => localActive != null;
        /// <summary>
        /// Static, so it is shared by every tray on this client. BeginSession sets it, and
        /// EndSession clears it only when it still points at this tray.
        /// </summary>
        public static RollingTray LocalActive => localActive;
        static RollingTray localActive;

        /// <summary>
        /// ShowHud indexes this by the step's integer value, clamped to the last entry, so the
        /// array's order is read as the step order.
        /// </summary>
        public static readonly string[] StepTitles = { "Grind", "Crutch", "Sprinkle", "Roll", "Lick", "Twist" };
        /// <summary>
        /// PlayerPrefs counter of finished rolls on this machine. The tutorial text shows while it
        /// is below 2, so only on the first two completed rolls.
        /// </summary>
        const string TutorialPref = "weedgame.rolls";

        /// <summary>
        /// Non-null only while the local player is actively rolling here. Complete nulls it while
        /// the outro is still playing, and cancelling nulls it too.
        /// </summary>
        RollSession session;
        RollingVisuals visuals;
        PlayerController activeController;
        PlayerInventory activeInventory;
        Carryable carryable;

        public RollSession Session => session;
        public RollingVisuals Visuals => visuals;

        /// <summary>
        /// strainB stays null for a single-strain joint; BeginSession normalises an empty or
        /// duplicate second strain to null.
        /// </summary>
        string strainA, strainB;
        RollStyle style;
        /// <summary>
        /// Reused buffer that session.Snapshot fills by ref each frame, so no new state object is
        /// allocated per frame.
        /// </summary>
        RollState snapshot;
        float nextSend;
        /// <summary>
        /// Caps CmdState at one call per 0.1 s, so about ten state updates a second go out while
        /// rolling.
        /// </summary>
        const float SendInterval = 0.1f;

        bool tutorial;

        [SerializeField] float gramsPerJoint = 1f;

        /// <summary>
        /// Multiplies the tray's base grams by the inventory's factor (1 if there is no inventory)
        /// and the style's factor. For example, base 1 with an inventory factor of 1.5 and a style
        /// factor of 1 gives 1.5g.
        /// </summary>
        public float GramsFor(PlayerInventory inventory, RollStyle rollStyle) =>
            gramsPerJoint * (inventory != null ? inventory.GramsPerJoint : 1f) * JointCraft.GramsFactor(rollStyle);

        public string InteractPrompt
        {
            get
            {
                // The prompt quotes the Pinner cost for the local player's inventory, whichever
                // player is looking at the tray.
                var inv = PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponent<PlayerInventory>() : null;
                return $"[E] Roll a joint (from {GramsFor(inv, RollStyle.Pinner):0.##}g)  |  [G] Pick up";
            }
        }

        /// <summary>
        /// carryable may be null; Update then skips the "picked up" cancel check.
        /// </summary>
        void Awake() => carryable = GetComponent<Carryable>();

        /// <summary>
        /// Refuses while the picker is open, during this tray's outro or session, or while a local
        /// session is open at any tray.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor)
            => !StrainPickerUI.IsOpen && outro == null && session == null && !LocalSessionActive;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            // Repeats the CanInteract guard, because the interactor may call this without asking
            // first.
            if (session != null || LocalSessionActive) return;
            var inv = interactor.GetComponent<PlayerInventory>();
            float needed = GramsFor(inv, RollStyle.Pinner);
            // The check uses the Pinner cost, so a player with less than that is turned away
            // before the picker opens.
            if (inv == null || !inv.CanRoll(needed))
            {
                GameAudio.Play("error", 0.6f, 1f);
                HudNotice.Show("You need weed first - text the dealer with [Tab] or [P].");
                return;
            }
            // Someone else may start at this tray while the menu is open, so the choice only
            // counts if the tray is still free and the local player is the one who asked.
            StrainPickerUI.Show(inv, s => GramsFor(inv, s), (a, b, rollStyle) =>
            {
                // this != null uses Unity's overloaded equality, so the callback does nothing if
                // the tray was destroyed while the picker was open.
                if (this != null && session == null && !LocalSessionActive && PlayerInteractor.Local == interactor)
                    BeginSession(interactor, inv, a, b, rollStyle);
            });
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        /// <summary>Lifts the camera onto the tray and starts the guided roll.</summary>
        public void BeginSession(PlayerInteractor interactor, PlayerInventory inventory, string a, string b, RollStyle rollStyle)
        {
            Debug.Log($"[Tray] rolling session started ({JointId.Label(JointId.Make(a, b), true)}, {rollStyle})");

            // A joint still in hand is put out before the hands move to the tray.
            var smoking = interactor.GetComponent<PlayerSmoking>();
            if (smoking != null && smoking.Holding) smoking.RequestPutOut();

            strainA = a;
            // An empty second strain, or one equal to the first, makes this a single-strain roll.
            strainB = string.IsNullOrEmpty(b) || b == a ? null : b;
            style = rollStyle;
            activeInventory = inventory;
            // The session is built from the values of the equipped grinder and mat, while the
            // visuals get their ids and colours.
            session = new RollSession(rollStyle, inventory.EquippedGrinder.value, inventory.EquippedMat.value);
            // The counter is read here but only increases in Complete, so cancelled rolls do not
            // use up the tutorial.
            tutorial = PlayerPrefs.GetInt(TutorialPref, 0) < 2;

            localActive = this;
            activeController = interactor.GetComponent<PlayerController>();
            PlaceFor(activeController.transform.position, out Vector3 top, out float yaw);

            var avatar = interactor.GetComponent<PlayerAvatar>();
            // With no avatar, the first preset's look colours the hands.
            var look = avatar != null ? avatar.CurrentLook() : AvatarPresets.ToLook(AvatarPresets.Get(0));
            var info = new RollStart
            {
                strainA = strainA,
                strainB = strainB ?? string.Empty,
                style = (byte)rollStyle,
                grinder = inventory.EquippedGrinderId,
                tray = inventory.EquippedTrayId,
                paper = inventory.EquippedPapers.color,
                hasMat = inventory.EquippedMatId != "mat_none",
                mat = inventory.EquippedMat.color,
                skin = look.skin,
                sleeve = look.SleeveColor
            };

            // Local first, so the player's hands are on the prop before anyone is told.
            visuals = RollingVisuals.Create(top, yaw, info, withGuides: true);

            // The locks and focus entry use this tray as their key, and EndSession releases them
            // with the same key. UiFocus.Push is handed CancelSession as its callback.
            activeController.LockMovement(this, true);
            activeController.LockLook(this, true);
            visuals.ViewPose(out Vector3 viewPos, out Quaternion viewRot, out float fov);
            activeController.SetViewOverride(viewPos, viewRot, fov);
            UiFocus.Push(this, CancelSession);
            // Sent only after the local prop exists. The server relays it to every other client,
            // and the roller ignores the echo.
            CmdBegin(info, top, yaw);
            GameAudio.Play("pickup", 0.5f, 1f);
        }

        /// <summary>The prop's own maths: its actual top, and the nearest square turn to face the
        /// player.</summary>
        void PlaceFor(Vector3 playerPos, out Vector3 top, out float yaw)
        {
            // Top is the centre of the collider bounds' upper face. Without a collider, the
            // transform's position is used.
            var col = GetComponentInChildren<Collider>();
            top = col != null ? new Vector3(col.bounds.center.x, col.bounds.max.y, col.bounds.center.z)
                              : transform.position;
            // Lifts the prop 2 mm above the surface found above.
            top += Vector3.up * 0.002f;

            yaw = transform.eulerAngles.y;
            Vector3 to = new Vector3(top.x - playerPos.x, 0f, top.z - playerPos.z);
            // Bearing from the player to the tray. When the player stands within 0.1 m
            // horizontally, the tray's own yaw is kept.
            float wanted = to.sqrMagnitude > 0.01f ? Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg : yaw;
            // Snaps to the multiple of 90° from the tray's yaw that is nearest the bearing. With
            // yaw 0 and the player due east, the bearing is -90, DeltaAngle gives -90, that rounds
            // to -1, and the yaw becomes -90.
            yaw += 90f * Mathf.Round(Mathf.DeltaAngle(yaw, wanted) / 90f);
        }

        /// <summary>Steps away without rolling (walking off, taking it, swapping). Nothing used.</summary>
        public void CancelSession()
        {
            // Does nothing when neither a session nor an outro is active.
            if (session == null && outro == null) return;
            if (visuals != null) visuals.Cancel();
            visuals = null;
            // CmdEnd is sent only mid-roll; during the outro Complete has already sent
            // CmdEnd(true) with the joint's id.
            if (session != null) CmdEnd(false, string.Empty);
            session = null;
            EndSession();
        }

        /// <summary>
        /// Shared by cancelling and by the outro timing out. It undoes everything BeginSession
        /// locked and pushed.
        /// </summary>
        void EndSession()
        {
            session = null;
            outro = null;
            RollingUI.Hide();
            UiFocus.Pop(this);
            if (localActive == this) localActive = null;
            if (activeController != null)
            {
                activeController.LockMovement(this, false);
                activeController.LockLook(this, false);
                activeController.ClearViewOverride();
            }
            activeController = null;
            // The cursor is relocked only if no other UI still holds focus.
            if (!UiFocus.IsOpen)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        void OnDisable()
        {
            if (session != null || outro != null) CancelSession();
            // Also tears down every other player's prop shown at this tray, so a re-enabled tray
            // starts with none.
            foreach (var v in watching.Values) if (v != null) v.Cancel();
            watching.Clear();
        }

        // ----- the roll ------------------------------------------------------------------------

        void Update()
        {
            // With no session, only the outro countdown runs. It ends after 1.45 s, or at once if
            // the controller is gone.
            if (session == null)
            {
                if (outro != null && (Time.time >= outroUntil || activeController == null))
                    EndSession();
                return;
            }

            // Picking the tray up mid-roll cancels it.
            if (carryable != null && carryable.IsCarried)
            {
                CancelSession();
                return;
            }
            // While another panel sits above this one in the focus stack, the session is not
            // ticked, so the roll pauses.
            if (!UiFocus.IsTop(this) || Mouse.current == null || activeController == null) return;

            var kb = Keyboard.current;
            // [E], the same key that opened the roll, cancels it.
            if (kb != null && kb.eKey.wasPressedThisFrame) { CancelSession(); return; }

            var cam = activeController.PlayerCamera;
            Vector2 mouse = Mouse.current.position.ReadValue();
            bool onTray = PointOnTray(cam, mouse, session.PlaneHeight, out Vector2 point);

            // The licking strip lies toward the camera, so "along the line" is measured on
            // the screen.
            if (session.Step == RollStep.Lick) FeedLick(cam, mouse);

            bool held = Mouse.current.leftButton.isPressed;
            // Tick receives the frame time, whether the cursor is over the grip area, the point on
            // the tray, and the left button's held, pressed and released states.
            session.Tick(Time.deltaTime, onTray, point, held, Mouse.current.leftButton.wasPressedThisFrame,
                         Mouse.current.leftButton.wasReleasedThisFrame);
            session.Snapshot(ref snapshot);
            visuals.Apply(snapshot);

            PlaySounds(held);

            if (Time.time >= nextSend)
            {
                nextSend = Time.time + SendInterval;
                CmdState(snapshot);
            }

            // Complete nulls the session, so from the next frame Update takes the outro branch
            // above.
            if (session.Step == RollStep.Done) Complete();
            else ShowHud();
        }

        /// <summary>Where the cursor is over the tray's grip area, in the tray's own flat space.</summary>
        bool PointOnTray(Camera cam, Vector2 mouse, float height, out Vector2 point)
        {
            // Point stays zero when the camera or visuals are missing or the ray misses the plane.
            point = Vector2.zero;
            if (cam == null || visuals == null) return false;
            var tray = visuals.transform;
            Ray ray = cam.ScreenPointToRay(mouse);
            // The plane is parallel to the tray's surface, raised by the session's working height.
            var plane = new Plane(tray.up, tray.TransformPoint(new Vector3(0f, height, 0f)));
            if (!plane.Raycast(ray, out float dist)) return false;
            Vector3 local = tray.InverseTransformPoint(ray.GetPoint(dist));
            point = new Vector2(local.x, local.z);
            // Point is filled even outside the area. The grip area is 0.48 by 0.32 local units,
            // centred on the tray.
            return Mathf.Abs(local.x) < 0.24f && Mathf.Abs(local.z) < 0.16f;
        }

        /// <summary>How far along the gum line the cursor is, and whether it is on it.</summary>
        void FeedLick(Camera cam, Vector2 mouse)
        {
            visuals.GumLine(out Vector3 a, out Vector3 b);
            Vector3 sa = cam.WorldToScreenPoint(a), sb = cam.WorldToScreenPoint(b);
            Vector2 along = (Vector2)(sb - sa);
            // Clamping to at least 1 avoids dividing by zero when both ends project to the same
            // pixel.
            float len2 = Mathf.Max(1f, along.sqrMagnitude);
            // t is 0 at end a and 1 at end b. For a at (100,500), b at (500,500) and the mouse at
            // (300,520), along is (400,0), so t is 200·400/160000 = 0.5.
            float t = Vector2.Dot(mouse - (Vector2)sa, along) / len2;
            Vector2 onSegment = (Vector2)sa + along * Mathf.Clamp01(t);
            float dist = Vector2.Distance(mouse, onSegment);
            session.LickAlong = t;
            // The tolerance is 30 px at 1080p and scales with screen height, for example 40 px at
            // 1440p. The point on the line may lie up to 4% past either end. In the example, the
            // distance is 20 px, so the cursor is on the line.
            session.LickOnLine = dist < 30f * Screen.height / 1080f && t > -0.04f && t < 1.04f;
        }

        // ----- sound ---------------------------------------------------------------------------

        RollStep soundStep;
        /// <summary>
        /// lastLid is updated only on frames that get past the hold and cooldown check below.
        /// </summary>
        float lastLid;
        float nextSoundAt;

        void PlaySounds(bool held)
        {
            // Each change of step plays a pop once, whether or not the button is held.
            if (session.Step != soundStep)
            {
                soundStep = session.Step;
                GameAudio.Play("pop", 0.4f, 1.2f);
            }
            // Motion sounds need the button held and the cooldown set by the last sound to have
            // passed.
            if (!held || Time.time < nextSoundAt) return;

            switch (session.Step)
            {
                case RollStep.Grind:
                    // Grinding sounds only while the lid angle is actually changing.
                    if (snapshot.lidAngle != lastLid)
                    {
                        GameAudio.Play("grind", 0.5f, Random.Range(0.9f, 1.1f));
                        nextSoundAt = Time.time + 0.28f;
                    }
                    break;
                case RollStep.Sprinkle:
                    if (snapshot.pouring)
                    {
                        GameAudio.Play("sprinkle", 0.5f, Random.Range(0.92f, 1.08f));
                        nextSoundAt = Time.time + 0.30f;
                    }
                    break;
                case RollStep.Crutch:
                case RollStep.Roll:
                case RollStep.Twist:
                    // A frame's mouse movement must exceed 2 pixels (squared length over 4).
                    if (Mouse.current.delta.ReadValue().sqrMagnitude > 4f)
                    {
                        GameAudio.Play("roll", 0.4f, Random.Range(0.95f, 1.08f));
                        nextSoundAt = Time.time + 0.40f;
                    }
                    break;
                case RollStep.Lick:
                    if (session.LickOnLine)
                    {
                        GameAudio.Play("lick", 0.45f, Random.Range(0.92f, 1.08f));
                        nextSoundAt = Time.time + 0.32f;
                    }
                    break;
            }
            lastLid = snapshot.lidAngle;
        }

        // ----- the HUD -------------------------------------------------------------------------

        string Instruction()
        {
            switch (session.Step)
            {
                case RollStep.Grind:    return "Hold  <b>[Left Mouse]</b>  and circle the lid - round and steady";
                case RollStep.Crutch:
                    // Phase 0 of the Crutch step is rolling the card; any other phase is placing
                    // it.
                    if (session.Phase == 0) return "Hold  <b>[Left Mouse]</b>  and drag  <b>right</b>  along the card to roll it";
                    return "Drag the crutch onto the  <b>glowing mark</b>  at the end of the paper";
                case RollStep.Sprinkle: return style == RollStyle.Pinner
                    ? "Hold  <b>[Left Mouse]</b>  to pour - an even line along the crease, up to the dots"
                    : "Hold  <b>[Left Mouse]</b>  to pour along the crease - build it up to the dots (more toward the tip)";
                case RollStep.Roll:
                    if (session.Phase == 1) return "Keep pushing  <b>forward</b>  to roll it up";
                    // Pack shows as a percentage, so 0.734 displays as 73%.
                    if (snapshot.pack < 1f)
                        return "Hold  <b>[Left Mouse]</b>  and move  <b>forward / back</b>  to roll and pack it  ("
                               + Mathf.RoundToInt(snapshot.pack * 100f) + "%)";
                    return "Packed!  Push  <b>forward</b>  over the top -  <b>slowly</b>";
                case RollStep.Lick:     return "Hold  <b>[Left Mouse]</b>  and run along the gum strip, end to end";
                case RollStep.Twist:    return "Hold  <b>[Left Mouse]</b>  and circle the tip -  <b>one way</b>";
            }
            return string.Empty;
        }

        /// <summary>For the first rolls, the HUD explains <i>why</i> a motion matters.</summary>
        string Tutorial()
        {
            // Returns null once the first two rolls are done, or for a step with no text.
            if (!tutorial) return null;
            switch (session.Step)
            {
                case RollStep.Grind:    return "Draw circles around the lid following the green ring. Smooth, steady circles grind it evenly - whirling too fast shreds it to dust.";
                case RollStep.Crutch:   return "Every joint needs a crutch (a little card filter). Roll the card up, then drop it on the mark at the narrow end of the paper. The closer you get it, the better it smokes.";
                case RollStep.Sprinkle: return "Point where you want it and hold to pour. Stay between the two lines on the crease and build the pile up to the little dots. Anything that lands on the tray is wasted.";
                case RollStep.Roll:     return "Small strokes forward and back pack the weed into shape. When it's packed, ease it over the top - too fast and the paper slips - then keep pushing to roll it up.";
                case RollStep.Lick:     return "Run along the whole gum strip. Any bit you miss is a gap in the seal.";
                case RollStep.Twist:    return "Circle around the open end, always the same way, to twist it shut.";
            }
            return null;
        }

        void ShowHud()
        {
            // The clamp keeps an index past the last title, such as Done, inside the array.
            int i = Mathf.Min((int)session.Step, StepTitles.Length - 1);
            RollingUI.ShowStep(new RollingUI.Step
            {
                index = i,
                count = StepTitles.Length,
                title = StepTitles[i],
                instruction = Instruction(),
                progress = session.StepProgress,
                footer = JointId.Label(JointId.Make(strainA, strainB), true) + "  -  " + JointCraft.StyleNames[(int)style]
                         + "   -   [E] / [Esc] cancel",
                tutorial = Tutorial(),
                feedback = session.Feedback,
                feedbackAge = session.FeedbackAge,
                speed = (session.Step == RollStep.Roll && session.Phase == 0 && snapshot.pack >= 1f)
                        ? session.TuckSpeed01 : -1f
            });
        }

        RollingVisuals outro;
        float outroUntil;

        void Complete()
        {
            RollGrade grade = session.Grade;
            // The score becomes a whole percentage from 0 to 100, so it fits the byte sent in
            // CmdRoll.
            int pct = Mathf.RoundToInt(session.Score * 100f);
            string id = JointId.Make(strainA, strainB, style, grade);
            Debug.Log($"[Tray] rolling finished: {JointCraft.GradeNames[(int)grade]} {style} ({pct}), requesting joint");

            var stats = activeController != null ? activeController.GetComponent<PlayerStats>() : null;
            // "New best" compares against this client's copy of the stat before the server records
            // the roll.
            bool newBest = stats != null && pct > stats.Get(StatKey.BestRoll);

            // The server performs the actual exchange of weed for the joint; this client only
            // shows the result.
            CmdRoll(strainA ?? string.Empty, strainB ?? string.Empty, (byte)style, (byte)grade, (byte)pct);
            CmdEnd(true, id);

            PlayerPrefs.SetInt(TutorialPref, PlayerPrefs.GetInt(TutorialPref, 0) + 1);

            RollingUI.ShowResult(new RollingUI.Result
            {
                grade = (int)grade,
                gradeName = JointCraft.GradeNames[(int)grade],
                score = pct,
                style = JointCraft.StyleNames[(int)style],
                grind = session.GrindScore,
                crutch = session.CrutchScore,
                sprinkle = session.SprinkleScore,
                tight = session.TightScore,
                seal = session.SealScore,
                effect = JointCraft.EffectLine(style, grade),
                newBest = newBest,
                joint = JointId.Label(id, false)
            });
            // Grades at index 2 or above play the success sound.
            GameAudio.Play((int)grade >= 2 ? "success" : "pop", 0.8f, 1f);

            // The finished prop moves into the outro for 1.45 s, and Update ends it there.
            visuals.Finish(id);
            outro = visuals;
            outroUntil = Time.time + 1.45f;
            visuals = null;
            session = null;
            RollingUI.Hide();
        }

        // ----- the network ---------------------------------------------------------------------

        readonly Dictionary<uint, RollingVisuals> watching = new Dictionary<uint, RollingVisuals>();

        /// <summary>Tests: walk the whole roll by hand.</summary>
        public RollStep DevStep => session == null ? RollStep.Done : session.Step;
        /// <summary>
        /// Completes each earlier step at full quality, then sets the target step partway. This
        /// relies on the steps' enum order.
        /// </summary>
        public void DevGoTo(RollStep step, float partway)
        {
            if (session == null) return;
            while (session.Step < step && session.Step != RollStep.Done) session.DevCompleteStep(1f);
            if (session.Step == step) session.DevPartway(partway);
        }
        public void DevFinish(float quality)
        {
            if (session == null) return;
            while (session.Step != RollStep.Done) session.DevCompleteStep(quality);
        }
        public void DevCancel() => CancelSession();

        /// <summary>
        /// Compares the roller's netId with this client's own player.
        /// </summary>
        static bool IsMe(uint roller) => NetworkClient.localPlayer != null && NetworkClient.localPlayer.netId == roller;

        [Command(requiresAuthority = false)]
        void CmdBegin(RollStart info, Vector3 top, float yaw, NetworkConnectionToClient sender = null)
        {
            // Any client may call this, but the call is dropped unless ServerReach.Near passes
            // within 8 units. The roller id comes from the sender's connection, not from the
            // message.
            if (sender == null || sender.identity == null || !ServerReach.Near(sender, transform.position, 8f)) return;
            RpcBegin(sender.identity.netId, info, top, yaw);
        }

        [ClientRpc]
        void RpcBegin(uint roller, RollStart info, Vector3 top, float yaw)
        {
            if (IsMe(roller)) return; // already drawn locally, with its own timing
            // A roller starting again replaces their earlier prop instead of leaving it behind.
            if (watching.TryGetValue(roller, out var old) && old != null) old.Cancel();
            watching[roller] = RollingVisuals.Create(top, yaw, info, withGuides: false);
        }

        /// <summary>
        /// Sent unreliably: a lost update is replaced by the next one within 0.1 s.
        /// </summary>
        [Command(requiresAuthority = false, channel = Channels.Unreliable)]
        void CmdState(RollState state, NetworkConnectionToClient sender = null)
        {
            if (sender == null || sender.identity == null) return;
            RpcState(sender.identity.netId, state);
        }

        [ClientRpc(channel = Channels.Unreliable)]
        void RpcState(uint roller, RollState state)
        {
            // The roller ignores the echo of their own state; an unknown roller is ignored too.
            if (IsMe(roller)) return;
            if (watching.TryGetValue(roller, out var v) && v != null) v.Apply(state);
        }

        [Command(requiresAuthority = false)]
        void CmdEnd(bool finished, string jointId, NetworkConnectionToClient sender = null)
        {
            if (sender == null || sender.identity == null) return;
            RpcEnd(sender.identity.netId, finished, jointId ?? string.Empty);
        }

        [ClientRpc]
        void RpcEnd(uint roller, bool finished, string jointId)
        {
            if (IsMe(roller)) return;
            // The entry is removed before finishing or cancelling. An invalid joint id cancels the
            // prop instead.
            if (!watching.TryGetValue(roller, out var v)) return;
            watching.Remove(roller);
            if (v == null) return;
            if (finished && JointId.Valid(jointId)) v.Finish(jointId);
            else v.Cancel();
        }

        /// <summary>On the server: takes the weed from the roller and puts the joint in their
        /// inventory.</summary>
        [Command(requiresAuthority = false)]
        void CmdRoll(string a, string b, byte styleByte, byte gradeByte, byte score, NetworkConnectionToClient sender = null)
        {
            if (sender == null || sender.identity == null || !ServerReach.Near(sender, transform.position, 8f)) return;
            var inv = sender.identity.GetComponent<PlayerInventory>();
            if (inv == null) return;
            // The style and grade bytes are clamped into range. The grams are recomputed here from
            // the server's copy of the inventory.
            RollStyle rollStyle = (RollStyle)Mathf.Clamp(styleByte, 0, 2);
            RollGrade grade = (RollGrade)Mathf.Clamp(gradeByte, 0, 3);
            float c = GramsFor(inv, rollStyle);

            if (string.IsNullOrEmpty(b)) b = null;
            if (!StrainDatabase.Exists(a))
            {
                // An unknown strain falls back to one the roller actually owns.
                string fallback = inv.PeekRollStrain(c);
                if (fallback == null) return;
                a = fallback; b = null;
            }
            if (!inv.ServerRollJoint(a, b, c, rollStyle, grade, Mathf.Clamp(score, 0, 100)))
                TargetNotify(sender, b == null
                    ? $"Not enough {a} to roll that (need {c:0.##}g)."
                    : $"Not enough weed for that mix (need {c * 0.5f:0.##}g of each).");
        }

        [TargetRpc]
        void TargetNotify(NetworkConnectionToClient target, string message)
        {
            // Runs only on the client the server sent it to.
            HudNotice.Show(message);
        }
    }
}
