using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Interaction;
using WeedGame.Player;

// In the root namespace: IInteractable (WeedGame.Interaction) and UI/ListMenuUI.cs (WeedGame.UI,
// no using of Interaction) both name it without a using.
namespace WeedGame
{
    /// <summary>
    /// The local player's hands: finds the interactable the camera looks at within reach, shows
    /// its prompt, and passes [E] presses and holds on to it. Does nothing while a panel is open.
    /// </summary>
    public class PlayerInteractor : NetworkBehaviour
    {
        [SerializeField] private float reach = 3f;

        public static PlayerInteractor Local { get; private set; }

        /// <summary>The prompt of the thing looked at while it can be used; null otherwise.</summary>
        public string CurrentPrompt { get; private set; }

        private Camera cam;
        /// <summary>What [E] went down on; it hears Held until E is released or the look moves off.</summary>
        private IInteractable active;

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Local = this;
            cam = GetComponentInChildren<Camera>(true);
        }

        private void OnDestroy()
        {
            Release();
            if (Local == this) Local = null;
        }

        private void Update()
        {
            if (!isLocalPlayer || cam == null) return;
            if (UiFocus.IsOpen) { CurrentPrompt = null; Release(); return; }

            IInteractable looked = LookedAt();
            bool usable = looked != null && looked.CanInteract(this);
            CurrentPrompt = usable ? looked.InteractPrompt : null;
            if (active != null && looked != active) Release();

            var kb = Keyboard.current;
            if (kb == null) return;
            if (active != null)
            {
                if (kb.eKey.isPressed) active.OnInteractHeld(this, Time.deltaTime);
                else Release();
            }
            else if (usable && kb.eKey.wasPressedThisFrame)
            {
                active = looked;
                looked.OnInteractEnter(this);
            }
        }

        private void Release()
        {
            var was = active;
            active = null;
            // A target destroyed while held is simply dropped.
            if (was != null && !(was is Object o && o == null)) was.OnInteractExit(this);
        }

        /// <summary>The nearest interactable along the view ray: triggers without one are looked
        /// through, anything solid stops the look, and the player's own colliders are skipped.</summary>
        private IInteractable LookedAt()
        {
            Transform view = cam.transform;
            RaycastHit[] hits = Physics.RaycastAll(view.position, view.forward, reach, ~0, QueryTriggerInteraction.Collide);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.transform.IsChildOf(transform)) continue;
                var found = hit.collider.GetComponentInParent<IInteractable>();
                if (found != null) return found;
                if (!hit.collider.isTrigger) return null;
            }
            return null;
        }
    }
}
