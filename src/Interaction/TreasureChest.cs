/*
 * Networked chest that pays a random cash reward and closes again later. A client's interaction
 * sends a command. The server checks that the chest is closed and the sender is within reach,
 * credits the sender, sets the synced isOpen, schedules the reclose, and notifies only that
 * sender. Update runs the server's refill check on each peer and eases the lid toward open or
 * closed, while the SyncVar hook plays a sound when the flag changes.
 */
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Player;

namespace WeedGame.Interaction
{
    /// <summary>Server-authoritative networked chest: pays out a random cash reward when opened
    /// and closes again after a while.</summary>
    public class TreasureChest : NetworkBehaviour, IInteractable
    {
        [SerializeField] private Transform lidPivot;
        [SerializeField] private int minReward = 40;
        [SerializeField] private int maxReward = 90;
        [SerializeField] private float refillSeconds = 240f;

        [SyncVar(hook = nameof(OnOpenChanged))] private bool isOpen;
        private float refillAt;
        private float lidAngle;

        public string InteractPrompt => isOpen ? "The chest is empty (it refills after a while)" : "[E] Open the old chest";
        public bool CanInteract(PlayerInteractor interactor) => true;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            // A local shortcut that skips the command; the server repeats the isOpen check anyway.
            if (isOpen)
            {
                HudNotice.Show("Just dust and cobwebs. Try again later.");
                return;
            }
            CmdOpen();
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        /// <summary>
        /// requiresAuthority = false lets any client call this on the chest, and Mirror fills in
        /// the sender.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdOpen(NetworkConnectionToClient sender = null)
        {
            // The sender must be within 8 units of the chest as judged on the server.
            if (isOpen || !ServerReach.Near(sender, transform.position, 8f)) return;
            var econ = sender.identity.GetComponent<PlayerEconomy>();
            if (econ == null) return;
            // Unity's integer Random.Range excludes its maximum, so the +1 makes the range 40 to
            // 90 inclusive by default.
            int amount = Random.Range(minReward, maxReward + 1);
            econ.ServerAddMoney(amount, false);
            isOpen = true;
            // refillAt is set and read only on the server, in server time.
            refillAt = Time.time + refillSeconds;
            TargetFound(sender, $"You found ${amount} in an old chest!");
        }

        [TargetRpc]
        private void TargetFound(NetworkConnectionToClient target, string message)
        {
            GameAudio.Play("cash", 0.9f);
            HudNotice.Show(message);
        }

        [ServerCallback]
        private void ServerTick()
        {
            // ServerCallback already stops this from running off the server, and the active check
            // repeats that guard.
            if (!NetworkServer.active) return;
            if (isOpen && Time.time >= refillAt)
            {
                isOpen = false; // re-closes the lid and resets
            }
        }

        private void OnOpenChanged(bool oldValue, bool newValue)
        {
            GameAudio.PlayAt(newValue ? "pickup" : "pop", transform.position, 0.6f);
        }

        private void Update()
        {
            ServerTick();
            if (lidPivot == null) return;
            float target = isOpen ? -105f : 0f;
            // Framerate-independent easing: the remaining gap shrinks by a factor of e^-7 each
            // second, which is about 11% of the gap per frame at 60 fps.
            lidAngle = Mathf.Lerp(lidAngle, target, 1f - Mathf.Exp(-7f * Time.deltaTime));
            lidPivot.localRotation = Quaternion.Euler(lidAngle, 0f, 0f);
        }
    }
}
