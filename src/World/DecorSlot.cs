/*
 * A networked furniture slot whose synced decorId chooses the visual shown, with -1 meaning empty.
 * The server loads the saved id for the slot when it starts. Clients draw it in OnStartClient and
 * again through the SyncVar hook on each change. Interaction from any client sends CmdUse. The
 * server checks reach and the player's economy, then either buys and places decorChoice or, for
 * the host's own connection, removes the piece with a half-price refund. Each change is saved
 * under the GameObject's name. Awake sizes the trigger collider and the marker according to
 * whether decorChoice is wall-mounted.
 */
using Mirror;
using UnityEngine;
using WeedGame.Economy;
using WeedGame.Interaction;

namespace WeedGame.World
{
    /// <summary>One furniture spot in a house.
    /// Empty: any player buys and places the configured piece. Placed piece:
    /// only the host can remove it for a half-price refund.</summary>
    public class DecorSlot : NetworkBehaviour, IInteractable
    {
        /// <summary>
        /// The item id this slot offers. Awake, the prompt and CmdUse all read it through
        /// DecorCatalog.Get, which clamps it.
        /// </summary>
        [SerializeField] private int decorChoice;
        [SyncVar(hook = nameof(OnDecorChanged))]
        private int decorId = -1; // -1 = empty

        private GameObject marker;
        private GameObject visual;
        public string InteractPrompt
        {
            get
            {
                if (decorId < 0)
                {
                    var item = DecorCatalog.Get(decorChoice);
                    return $"[E] Place {item.name} (${item.price})";
                }
                var placed = DecorCatalog.Get(decorId);
                // Integer division rounds the refund down, so a 45 lamp refunds 22.
                return $"[E] Remove {placed.name} (refund ${placed.price / 2})";
            }
        }

        private void Awake()
        {
            bool wall = DecorCatalog.Get(decorChoice).wallMounted;
            var col = GetComponent<BoxCollider>();
            if (col == null)
                col = gameObject.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = wall ? new Vector3(1.3f, 1.7f, 0.4f) : new Vector3(0.9f, 0.6f, 0.9f);
            col.center = wall ? Vector3.zero : new Vector3(0f, 0.3f, 0f);
            // placement target marker (thin ground/wall plate, hidden once filled)
            marker = DecorCatalog.Prim(PrimitiveType.Cube, transform,
                wall ? Vector3.zero : new Vector3(0f, 0.02f, 0f),
                wall ? new Vector3(0.7f, 0.7f, 0.03f) : new Vector3(0.7f, 0.03f, 0.7f),
                new Color(0.75f, 0.9f, 0.75f));
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The GameObject's name is the save key, so renaming a slot detaches it from its saved
            // piece.
            decorId = HouseDecorSave.Get(gameObject.name);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Applies the value received at spawn, because the hook only fires on later changes.
            Refresh(decorId);
        }

        /// <summary>
        /// Any player may use an empty slot, but a filled one is usable only where the server is
        /// running, which means the host.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor) => decorId < 0 || NetworkServer.active;

        public void OnInteractEnter(PlayerInteractor interactor) =>
            CmdUse();

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime)
        {
        }

        public void OnInteractExit(PlayerInteractor interactor)
        {
        }

        [Command(requiresAuthority = false)]
        private void CmdUse(NetworkConnectionToClient sender = null)
        {
            if (!ServerReach.Near(sender, transform.position, 8f))
                return;
            // Spending and refunds go through the sender's own player object, which must have a
            // PlayerEconomy component.
            var econ = sender.identity.GetComponent<PlayerEconomy>();
            if (econ == null)
                return;
            if (decorId < 0)
            {
                // decorId and the save are changed only if the spend succeeds. A failed purchase
                // leaves the slot empty.
                if (econ.ServerTrySpend(DecorCatalog.Get(decorChoice).price))
                {
                    decorId = decorChoice;
                    HouseDecorSave.Set(gameObject.name, decorId);
                }
            }
            else if (sender == NetworkServer.localConnection)
            {
                econ.ServerAddMoney(DecorCatalog.Get(decorId).price / 2, false);
                decorId = -1;
                HouseDecorSave.Set(gameObject.name, decorId);
            }
        }

        private void OnDecorChanged(int oldValue, int newValue) => Refresh(newValue);

        /// <summary>
        /// Destroys any earlier visual before building the new one, so repeated changes never stack
        /// visuals. The marker is shown only while the slot is empty.
        /// </summary>
        private void Refresh(int id)
        {
            if (visual != null)
            {
                Destroy(visual);
                visual = null;
            }
            if (id >= 0)
                visual = DecorCatalog.Build(id, transform);
            if (marker != null)
                marker.SetActive(id < 0);
        }
    }
}
