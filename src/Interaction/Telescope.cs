/*
 * Puts one player into a zoomed, movement-locked view through the telescope and releases them
 * again. The [E] interaction toggles the view, Update handles Esc or Space while the player is
 * looking, and OnDisable releases the player if the telescope goes away mid-use. The user field
 * holds the player between StartLooking and StopLooking.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Audio;
using WeedGame.Player;

namespace WeedGame.Interaction
{
    /// <summary>
    /// A telescope: stepping up to the eyepiece zooms the camera in and lets the player look
    /// around. Looking through it locks movement so you stay put at the eyepiece; [E], Esc or
    /// Space steps away again.
    /// </summary>
    public class Telescope : MonoBehaviour, IInteractable
    {
        [SerializeField] private float zoom = 0.16f;

        private PlayerController user;
        private bool looking;

        public string InteractPrompt => looking ? "[E] Step away" : "[E] Look through the telescope";

        public bool CanInteract(PlayerInteractor interactor) => true;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            // A single interaction both enters and leaves the view, depending on the looking flag.
            if (looking) StopLooking();
            else StartLooking(interactor.GetComponent<PlayerController>());
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        private void StartLooking(PlayerController player)
        {
            // If the interactor has no PlayerController, nothing changes and looking stays false.
            if (player == null) return;
            user = player;
            looking = true;
            // This same component is passed again when unlocking in StopLooking, so the lock and
            // unlock calls pair up.
            user.LockMovement(this, true);
            user.SetZoom(zoom);
            GameAudio.Play("pickup", 0.5f);
            HudNotice.Show("Through the telescope - look around. [E] or [Esc] to step away.");
        }

        private void StopLooking()
        {
            looking = false;
            if (user != null)
            {
                user.LockMovement(this, false);
                user.SetZoom(1f);
            }
            user = null;
        }

        private void Update()
        {
            if (!looking) return;
            var keyboard = Keyboard.current;
            // Esc or Space is read here, while [E] arrives through OnInteractEnter;
            // Keyboard.current is null when no keyboard is present.
            if (keyboard != null && (keyboard.escapeKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame))
            {
                StopLooking();
            }
        }

        private void OnDisable()
        {
            // Without this, a telescope disabled mid-use would leave the player locked in place
            // and zoomed in.
            if (looking) StopLooking();
        }
    }
}
