/*
 * Poses the casino boat's hull locally on every machine from CasinoSchedule.Evaluate, with no
 * network traffic of its own. Each Update turns the schedule state and progress into a pose
 * through PoseFor, adds swell, spins the wheel, toggles renderers, lights and the landmark, and
 * calls OnStateChanged once per state change. OnStateChanged and LocalNotices sound the horn and
 * show notices, warn a local player who is aboard before departure, and fade and teleport them to
 * the landing once the boat is no longer docked. IsAboard and LocalAboard test against the fixed
 * moored pose, so they depend on the values Configure or the inspector supply.
 */
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Interaction;
using WeedGame.Player;
using WeedGame.UI;

namespace WeedGame.Casino
{
    /// <summary>
    /// The Lucky Tide, in the flesh. Everyone sees the same boat at the
    /// same place right now, because the schedule says so - not because
    /// an RPC arrived.
    ///
    /// Anyone still aboard once the boat is no longer docked is walked
    /// back down to the pier.
    /// </summary>
    public class CasinoBoat : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this boat, so a
        /// later boat's Awake replaces it.
        /// </summary>
        public static CasinoBoat Instance { get; private set; }

        /// <summary>
        /// Corners of a box in the moored hull's own frame (x across, y up, z along the heading)
        /// that IsAboard tests against.
        /// </summary>
        [SerializeField] private Vector3 aboardMin = new Vector3(-7.8f, -1.5f, -26f);
        [SerializeField] private Vector3 aboardMax = new Vector3(7.8f, 7f, 24f);
        /// <summary>
        /// Turns distance travelled into wheel rotation in Update, where it is clamped to at least
        /// 0.5.
        /// </summary>
        [SerializeField] private float wheelRadius = 2.2f;

        [SerializeField] private Vector3 mooredPos; // pier side
        [SerializeField] private float mooredYaw;
        [SerializeField] private Vector3 arriveFrom; // far out to sea
        [SerializeField] private Vector3 departTo;
        [SerializeField] private Vector3 landing;    // on the pier, for ejection
        [SerializeField] private float landingYaw;
        [SerializeField] private Transform wheel;    // turns as the boat moves
        [SerializeField] private GameObject landmark; // shown only while docked

        /// <summary>
        /// A value that is no real state, so the first Update always counts as a change, and
        /// OnStateChanged reads it as the initial frame.
        /// </summary>
        private BoatState lastState = (BoatState)(-1);
        /// <summary>
        /// SetVisible acts only when the wanted value differs from this, so renderers and lights
        /// are switched once per change, not every frame.
        /// </summary>
        private bool visible = true;
        private AudioSource horn;
        private Vector3 lastPos;
        /// <summary>
        /// Set by the arrival notice or by the first docked frame, and never cleared here, so the
        /// docked greeting appears at most once per boat instance.
        /// </summary>
        private bool greeted;
        /// <summary>
        /// Stops a second fade from starting while one is pending; the fade callback clears it.
        /// </summary>
        private bool ejecting;
        private float wheelAngle;

        public Vector3 Landing => landing;

        /// <summary>
        /// Replaces the route and landing points; the aboard box and wheel radius keep their
        /// serialized values.
        /// </summary>
        public void Configure(Vector3 moored, float yaw, Vector3 from,
                              Vector3 to, Vector3 land, float landYaw,
                              Transform wheelT, GameObject mark)
        {
            mooredPos = moored; mooredYaw = yaw;
            arriveFrom = from; departTo = to;
            landing = land; landingYaw = landYaw;
            wheel = wheelT; landmark = mark;
        }

        private void Awake()
        {
            Instance = this;
            // A diesel horn arriving over the water - attached to whatever
            // object the boat script lives on.
            horn = gameObject.AddComponent<AudioSource>();
            horn.playOnAwake = false;
            horn.spatialBlend = 1f;
            horn.rolloffMode = AudioRolloffMode.Logarithmic;
            // A 25 to 600 unit rolloff keeps the horn audible far across the water.
            horn.minDistance = 25f;
            horn.maxDistance = 600f;
            horn.dopplerLevel = 0f;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // The moored boat's forward axis.
        private Vector3 Heading
            => Quaternion.Euler(0f, mooredYaw, 0f) * Vector3.forward;

        /// <summary>A point and tangent on a cubic Bezier curve.</summary>
        private static Vector3 Bezier(Vector3 a, Vector3 b,
                                      Vector3 c, Vector3 d, float t,
                                      out Vector3 tangent)
        {
            // Bernstein form of the cubic; the tangent is the unnormalised derivative, so callers
            // check its length before deriving a yaw from it.
            float k = 1f - t;
            tangent = 3f * k * k * (b - a) + 6f * k * t * (c - b)
                      + 3f * t * t * (d - c);
            return k * k * k * a + 3f * k * k * t * b + 3f * k * t * t * c
                   + t * t * t * d;
        }

        /// <summary>Position and yaw for the hull in a schedule state.</summary>
        public void PoseFor(BoatState state, float progress,
                            out Vector3 pos, out float yaw)
        {
            Vector3 heading = Heading;
            yaw = mooredYaw;
            pos = mooredPos;
            switch (state)
            {
                case BoatState.Arriving:
                    // Ease-out: progress 0.5 gives e = 0.75, so the boat slows toward the pier. At
                    // e = 1 the tangent is 3 × (mooredPos − alongside) = 210 × heading, so the yaw
                    // ends equal to the moored heading.
                    float e = 1f - (1f - progress) * (1f - progress);
                    Vector3 alongside = mooredPos - heading * 70f;
                    Vector3 seaward = arriveFrom
                                      + (alongside - arriveFrom) * 0.45f;
                    pos = Bezier(arriveFrom, seaward, alongside, mooredPos,
                                 e, out Vector3 tan);
                    tan.y = 0f;
                    if (tan.sqrMagnitude > 1e-4f)
                        yaw = Mathf.Atan2(tan.x, tan.z) * Mathf.Rad2Deg;
                    break;

                case BoatState.Departing:
                    // Ease-in: progress 0.5 gives e2 = 0.25. At e2 = 0 the tangent is 210 ×
                    // heading, so the boat pulls away moving straight forward.
                    float e2 = progress * progress;
                    Vector3 quayside = mooredPos + heading * 70f;
                    Vector3 back = departTo + (quayside - departTo) * 0.45f;
                    pos = Bezier(mooredPos, quayside, back, departTo,
                                 e2, out Vector3 tan2);
                    tan2.y = 0f;
                    if (tan2.sqrMagnitude > 1e-4f)
                        yaw = Mathf.Atan2(tan2.x, tan2.z) * Mathf.Rad2Deg;
                    break;

                case BoatState.Away:
                    // Parked 80 units below the arrival point; returning here skips the height
                    // flattening below, and Update hides the hull in this state anyway.
                    pos = arriveFrom + Vector3.down * 80f;
                    return;
            }
            // Keeps every other state at the moored height, whatever the y of the route points.
            pos.y = mooredPos.y;
        }

        /// <summary>Is this world point on the moored hull's decks?</summary>
        public bool IsAboard(Vector3 world)
        {
            // Uses the moored pose rather than the current transform, so the answer ignores swell
            // and wherever the hull is on its route.
            Vector3 local = Quaternion.Inverse(
                Quaternion.Euler(0f, mooredYaw, 0f)) * (world - mooredPos);
            return local.x >= aboardMin.x && local.x <= aboardMax.x
                && local.y >= aboardMin.y && local.y <= aboardMax.y
                && local.z >= aboardMin.z && local.z <= aboardMax.z;
        }

        public static bool LocalAboard
        {
            get
            {
                PlayerInteractor player = PlayerInteractor.Local;
                return Instance != null && player != null
                    && Instance.IsAboard(player.transform.position);
            }
        }

        private void Update()
        {
            BoatState state = CasinoSchedule.Evaluate(out float progress);
            Vector3 pos;
            float yaw;
            PoseFor(state, progress, out pos, out yaw);

            // Sea swell on the hull while it's under way, fading out
            // near the pier, and none once it's docked.
            float swellGain;
            // Swell gain stays at 1 until arrival progress passes 2/3, then fades: progress 0.9
            // gives 0.3. Departing reaches full gain at progress 1/3.
            if (state == BoatState.Arriving)
                swellGain = Mathf.Clamp01((1f - progress) * 3f);
            else if (state == BoatState.Departing)
                swellGain = Mathf.Clamp01(progress * 3f);
            else
                swellGain = 0f;
            float t = Time.time;
            Quaternion rot = Quaternion.Euler(
                Mathf.Sin(t * 0.7f) * 0.8f * swellGain,
                yaw,
                Mathf.Sin(t * 0.53f + 1f) * 1.2f * swellGain);
            pos.y += Mathf.Sin(t * 0.9f) * 0.12f * swellGain;
            transform.SetPositionAndRotation(pos, rot);

            // The wheel turns with the distance the boat makes.
            float moved = Vector3.Distance(
                new Vector3(pos.x, 0f, pos.z),
                new Vector3(lastPos.x, 0f, lastPos.z));
            lastPos = pos;
            // A horizontal jump of 20 units or more in one frame, such as from the initial zero
            // lastPos, is not turned into wheel spin.
            if (wheel != null && moved < 20f)
            {
                // Arc length over radius gives radians, then scaled by 1.3: moved 2.2 with radius
                // 2.2 gives 1 rad, about 57.3°, then about 74.5°.
                wheelAngle += (moved / Mathf.Max(0.5f, wheelRadius))
                              * Mathf.Rad2Deg * 1.3f;
                wheel.localRotation = Quaternion.Euler(wheelAngle, 0f, 0f);
            }

            SetVisible(state != BoatState.Away);
            // SetActive is called only when the active flag differs from the docked state.
            if (landmark != null
                && landmark.activeSelf != (state == BoatState.Docked))
                landmark.SetActive(state == BoatState.Docked);

            if (state != lastState)
            {
                OnStateChanged(lastState, state);
                lastState = state;
            }

            LocalNotices(state);
        }

        private void SetVisible(bool on)
        {
            if (visible == on) return;
            visible = on;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                r.enabled = on;
            foreach (Light l in GetComponentsInChildren<Light>(true))
                l.enabled = on;
        }

        private void OnStateChanged(BoatState from, BoatState to)
        {
            // (from == -1) is the first Update right after awake - every
            // player arriving mid-voyage is "joining", not a departure.
            bool initial = from == (BoatState)(-1);

            // The horn sounds (on everyone's device) when the boat sets
            // off in either direction, and again when it docks.
            if (!initial && ((to == BoatState.Arriving)
                             || (to == BoatState.Departing)))
                Horn(1f);
            // The softer docking horn needs a real Arriving-to-Docked change, so joining while the
            // boat is docked stays silent.
            if (!initial && to == BoatState.Docked
                && from == BoatState.Arriving)
                Horn(0.8f);

            // Without a local player the horns above still play, but no notice is shown.
            if (PlayerInteractor.Local == null) return;
            if (!initial && to == BoatState.Arriving)
            {
                Text("The Lucky Tide is sailing into the harbour - casino open all day at the end of the pier!");
                // Marks the greeting done so LocalNotices doesn't add the docked greeting when
                // this arrival completes.
                greeted = true;
            }
        }

        private void LocalNotices(BoatState state)
        {
            PlayerInteractor me = PlayerInteractor.Local;
            if (me == null) return;

            if (!greeted && state == BoatState.Docked)
            {
                greeted = true;
                Text("The Lucky Tide is docked at the harbour pier today. " +
                     "Slots, blackjack, roulette, poker - come aboard!");
            }

            bool aboard = IsAboard(me.transform.position);
            float left = CasinoSchedule.SecondsUntilDeparture();

            // Each warning fires on the one frame where the countdown crosses 120 or 30 seconds
            // compared with the previous frame's value in lastLeft.
            if (state == BoatState.Docked && aboard)
            {
                // Closing-time warnings - once per crossing.
                if (lastLeft > 120f && left <= 120f)
                {
                    Horn(1f);
                    HudNotice.Show("The Lucky Tide sails in 2 minutes - " +
                                   "finish your game and head down the gangway.");
                }
                else if (lastLeft > 30f && left <= 30f)
                {
                    Horn(1f);
                    HudNotice.Show("Last call! The Lucky Tide leaves in 30 seconds.");
                }
            }
            // The countdown is tracked while docked whether or not the player is aboard, so
            // someone boarding after a threshold gets no warning for it; resetting to infinity off
            // the dock re-arms both warnings for the next call.
            lastLeft = state == BoatState.Docked ? left : float.PositiveInfinity;

            // Waiting for any running fade keeps the ejection from overlapping another transition.
            if (state != BoatState.Docked && aboard && !ejecting
                && !ScreenFade.IsRunning)
            {
                ejecting = true;
                PlayerController controller
                    = me.GetComponent<PlayerController>();
                // The teleport and notice run in the fade callback, and ejecting is cleared there
                // so the check can run again if the player is still aboard.
                ScreenFade.Transition(() =>
                {
                    if (controller != null)
                        controller.Teleport(landing, landingYaw);
                    ejecting = false;
                    HudNotice.Show("The crew walks you down the gangway. " +
                                   "See you next time!");
                }, 0.5f);
            }
        }

        /// <summary>
        /// Starts at infinity, so the first docked frame can fire a warning only if the countdown
        /// is already below a threshold after being above it.
        /// </summary>
        private float lastLeft = float.PositiveInfinity;

        private void Text(string message)
        {
            GameAudio.Play("message", 0.6f, 1f); // a chat line, so a chat pip
            HudNotice.Show(message);
        }

        private void Horn(float volume)
        {
            if (horn == null) return;
            // The clip is looked up on each play rather than cached in Awake.
            horn.clip = GameAudio.Get("horn");
            horn.volume = volume;
            horn.Play();
        }
    }
}
