/*
 * Holds an object at a synced rest pose or makes it ride a player. The server writes the carrier's
 * net id and the rest pose. A drop writes the rest pose before it clears the carrier. On each
 * peer, OnCarrierChanged turns the colliders off while the object is carried and puts it at the
 * rest pose when it is set down. LateUpdate keeps a carried object in front of its carrier.
 */
using Mirror;
using UnityEngine;
using WeedGame.Casino;

namespace WeedGame.Player
{
    /// <summary>Something a player can pick up with [G] (PlayerCarry). While carried it rides in front of the
    /// carrier on every screen with its colliders off; dropped, it is set down on the ground in front of them.</summary>
    public class Carryable : NetworkBehaviour
    {
        /// <summary>
        /// The carrying player's net id; 0 means nobody carries it, which is what IsCarried tests.
        /// </summary>
        [SyncVar(hook = nameof(OnCarrierChanged))] uint carrier;
        [SyncVar] Vector3 restPos;
        [SyncVar] float restYaw;

        public bool IsCarried => carrier != 0;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The spawn placement is the starting rest pose, so a client that joins later puts the
            // object where it started.
            restPos = transform.position;
            restYaw = transform.eulerAngles.y;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // A pure client runs the hook once by hand, so an object that arrives already carried
            // starts with its colliders off.
            if (!isServer) OnCarrierChanged(0, carrier);
        }

        [Server]
        public void ServerPickUp(uint carrierNetId) => carrier = carrierNetId;

        [Server]
        public void ServerDrop(NetworkIdentity by)
        {
            // Without a carrier identity, the object stays where it was last posed.
            restPos = transform.position;
            restYaw = transform.eulerAngles.y;
            if (by != null)
            {
                Transform t = by.transform;
                Vector3 spot = t.position + t.forward * 1f;
                // Casts down from 1.5 m above a spot 1 m ahead of the carrier, ignoring triggers.
                // The ray reaches 2.5 m below that start height. On a miss, the object sits at the
                // spot at the carrier's own height.
                restPos = Physics.Raycast(spot + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f, ~0, QueryTriggerInteraction.Ignore)
                    ? hit.point : new Vector3(spot.x, t.position.y, spot.z);
                restYaw = t.eulerAngles.y;
            }
            // Cleared last, so the new rest pose is already set.
            carrier = 0;
        }

        void OnCarrierChanged(uint oldValue, uint newValue)
        {
            // Includes inactive children, so colliders under disabled objects are switched as
            // well.
            foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = newValue == 0;
            if (newValue == 0) transform.SetPositionAndRotation(restPos, Quaternion.Euler(0f, restYaw, 0f));
        }

        void LateUpdate()
        {
            if (carrier == 0) return;
            GameObject c = CasinoBank.PlayerByNetId(carrier);
            if (c == null) return;
            Transform t = c.transform;
            // 0.7 m ahead of and 1 m above the carrier's position, turned only by the carrier's
            // yaw.
            transform.SetPositionAndRotation(t.position + t.forward * 0.7f + Vector3.up * 1f, Quaternion.Euler(0f, t.eulerAngles.y, 0f));
        }
    }
}
