/*
 * Swings a door leaf about its local Y axis each frame, easing toward an open or closed angle. In
 * auto mode, the door opens when any avatar in PlayerAvatar.All, or the local interactor, has its
 * position plus one unit up within autoRadius of a detection point. Otherwise the [E] interaction
 * toggles pressedOpen, which is cleared once the local player moves beyond closeRadius. A sound
 * plays whenever the open-or-closed decision flips. The yaw read in Awake is the closed reference
 * that the swing angle is added to.
 */
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Avatar;

namespace WeedGame.Interaction
{
    /// <summary>
    /// A single-leaf door that swings open when a player walks up to it (and closes once they
    /// have gone). The pivot sits at the doorjamb so the leaf rotates about the hinge edge.
    /// </summary>
    public class SwingDoor : MonoBehaviour, IInteractable
    {
        [SerializeField] private float openAngle = -100f;
        [SerializeField] private bool autoOpen = true;
        [SerializeField] private float autoRadius = 3.4f;
        [SerializeField] private float closeRadius = 6f;
        /// <summary>
        /// Local-space point that TransformPoint turns into world space every frame, so it moves
        /// with the leaf as the leaf rotates.
        /// </summary>
        [SerializeField] private Vector3 centerOffset = new Vector3(0.7f, 1.1f, 0f);
        [SerializeField] private string prompt = "Door";

        private float baseYaw;
        private float angle;
        private bool pressedOpen;
        private bool wasOpen;

        public string InteractPrompt => (pressedOpen ? "[E] Close " : "[E] Open ") + prompt;

        /// <summary>
        /// Manual interaction is offered only when autoOpen is off; in auto mode the radius checks
        /// alone drive the door.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor) => !autoOpen;
        public void OnInteractEnter(PlayerInteractor interactor) => pressedOpen = !pressedOpen;
        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        private void Awake()
        {
            // Captured once so the swing angle is always added to the placement yaw; rereading the
            // current yaw every frame would compound the angle.
            baseYaw = transform.localEulerAngles.y;
        }

        private void Update()
        {
            var local = PlayerInteractor.Local;
            bool shouldOpen = false;
            Vector3 center = transform.TransformPoint(centerOffset);

            if (autoOpen)
            {
                // Any player (local or remote) within the radius opens the door.
                for (int i = 0; i < PlayerAvatar.All.Count && !shouldOpen; i++)
                {
                    var a = PlayerAvatar.All[i];
                    if (a == null) continue;
                    if (Vector3.Distance(a.transform.position + Vector3.up, center) < autoRadius)
                    {
                        shouldOpen = true;
                    }
                }
                // Also checks the local interactor, in case its position is not covered by the
                // avatar list.
                if (!shouldOpen && local != null)
                {
                    shouldOpen = Vector3.Distance(local.transform.position + Vector3.up, center) < autoRadius;
                }
            }
            else if (local != null)
            {
                float dist = Vector3.Distance(local.transform.position + Vector3.up, center);
                // In manual mode only the local player's distance counts, so the door shuts itself
                // once that player is more than closeRadius away (6 units by default).
                if (pressedOpen && dist > closeRadius)
                {
                    pressedOpen = false;
                }
                shouldOpen = pressedOpen;
            }

            // wasOpen follows the decision rather than the leaf, so the sound plays the moment the
            // target changes, even mid-swing.
            if (shouldOpen != wasOpen)
            {
                wasOpen = shouldOpen;
                GameAudio.PlayAt("door", transform.position, 0.35f);
            }

            // At 240 degrees per second, the default swing of 100 degrees takes about 0.42 s.
            angle = Mathf.MoveTowards(angle, shouldOpen ? openAngle : 0f, 240f * Time.deltaTime);
            var e = transform.localEulerAngles;
            transform.localRotation = Quaternion.Euler(e.x, baseYaw + angle, e.z);
        }
    }
}
