using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Interaction;

namespace WeedGame.Player
{
    /// <summary>
    /// Carry: look at a carryable object and press G to pick it up, G again to put it down.
    /// The server validates the pickup and keeps the held object's net id in a SyncVar.
    /// </summary>
    public class PlayerCarry : NetworkBehaviour
    {
        [SerializeField] private float pickupRange = 3f;

        /// <summary>
        /// 0 means nothing is held; IsHolding and DropHeld both rely on that value.
        /// </summary>
        [SyncVar] private uint heldNetId;

        private Camera cam;

        public bool IsHolding => heldNetId != 0;

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            cam = GetComponentInChildren<Camera>(true);
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            DropHeld();
        }

        private void Update()
        {
            // cam is only looked up in OnStartLocalPlayer, so the null check also covers the
            // moment before that has run.
            if (!isLocalPlayer || cam == null || Keyboard.current == null) return;
            if (UiFocus.IsOpen) return;
            if (Bikes.PlayerBikeRider.LocalRiding) return; // no carry while mounted on a bike
            if (!Keyboard.current.gKey.wasPressedThisFrame) return;
            // Smoking gets first claim on G (passing to a friend); otherwise G = carry.
            if (Effects.PlayerSmoking.Local != null && Effects.PlayerSmoking.Local.TryPassOnG()) return;

            if (heldNetId != 0)
            {
                CmdDrop();
                return;
            }
            TryPickUp();
        }

        private void TryPickUp()
        {
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, pickupRange, ~0, QueryTriggerInteraction.Ignore))
                return;
            var carryable = hit.collider.GetComponentInParent<Carryable>();
            if (carryable != null && !carryable.IsCarried)
                CmdPickUp(carryable.netIdentity);
        }

        // ---- Commands / RPCs ---------------------------------------------------------------

        [Command]
        private void CmdPickUp(NetworkIdentity target)
        {
            if (heldNetId != 0 || target == null) return;
            var carryable = target.GetComponent<Carryable>();
            if (carryable == null || carryable.IsCarried) return;
            // The server allows twice the client's ray range, measured root to root rather than
            // camera to hit point, so a pickup at the edge of the ray isn't rejected. With range 3
            // that is 6 m, compared squared against 36.
            if ((target.transform.position - transform.position).sqrMagnitude > (pickupRange * 2f) * (pickupRange * 2f)) return;

            carryable.ServerPickUp(netId);
            heldNetId = target.netId;
            TargetNotice(connectionToClient, "Carrying it - press [G] to put it down.");
        }

        [Command]
        private void CmdDrop() => DropHeld();

        /// <summary>Server-side release. Called on command or when the server stops.</summary>
        [Server]
        private void DropHeld()
        {
            // Also runs from OnStopServer when nothing is held, so the empty case must be a no-op.
            if (heldNetId == 0) return;
            // The object may already be despawned; the held id is still cleared below.
            if (NetworkServer.spawned.TryGetValue(heldNetId, out NetworkIdentity id) && id != null)
                id.GetComponent<Carryable>()?.ServerDrop(netIdentity);
            heldNetId = 0;
        }

        [TargetRpc]
        private void TargetNotice(NetworkConnectionToClient target, string message) => WeedGame.Player.HudNotice.Show(message);
    }
}
