/*
 * Runs a paid fast-travel menu between stops. Every enabled stop joins one static list kept sorted
 * by name, and each stop's menu lists all the others. The chosen list index goes to the server,
 * which checks distance and the index, charges the fare and sends the sender the destination's
 * position and yaw. The client then teleports its local player under a screen fade.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Player;
using WeedGame.UI;

namespace WeedGame.Interaction
{
    // A shuttle stop that fast-travels the player to another stop on the
    // island. All stops share one list so each one's menu offers the
    // others as destinations.
    public class BusStop : NetworkBehaviour, IInteractable
    {
        [SerializeField] private string stopName = "Bus Stop";
        [SerializeField] private Transform arrival;

        private const int Fare = 2;

        /// <summary>
        /// Indices into this list travel over the network, so client and server agree on a
        /// destination only when they hold the same stops in the same order.
        /// </summary>
        private static readonly List<BusStop> Stops = new List<BusStop>();

        public string StopName => stopName;
        public static IReadOnlyList<BusStop> All => Stops;
        public string InteractPrompt => "[E] Bus stop - " + stopName;

        private void OnEnable()
        {
            if (!Stops.Contains(this)) Stops.Add(this);
            // An ordinal sort makes the order independent of culture, so the same names give the
            // same indices.
            Stops.Sort((a, b) => string.CompareOrdinal(a.stopName, b.stopName));
        }

        private void OnDisable()
        {
            Stops.Remove(this);
        }

        public bool CanInteract(PlayerInteractor interactor) =>
            !ListMenuUI.IsOpen && !ScreenFade.IsRunning;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            var rows = new List<ListMenuUI.Row>();
            // Maps each menu row back to its list index, because this stop is skipped. With stops
            // A, B, C and the player at B, the rows are A and C, the indices are [0, 2], and
            // picking row 1 sends 2.
            var indices = new List<int>();
            for (int i = 0; i < Stops.Count; i++)
            {
                if (Stops[i] == this) continue;
                rows.Add(new ListMenuUI.Row { label = Stops[i].stopName, hint = "Shuttle", right = "$" + Fare, enabled = true });
                indices.Add(i);
            }

            var wallet = interactor.GetComponent<PlayerEconomy>();
            // The last delegate supplies the money shown in the menu, or 0 when the player has no
            // wallet.
            ListMenuUI.Show("Island Shuttle", "You are at: " + stopName, rows.ToArray(),
                pick => { ListMenuUI.Close(); CmdRide(indices[pick]); },
                () => wallet != null ? wallet.Money : 0);
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        [Command(requiresAuthority = false)]
        private void CmdRide(int destination, NetworkConnectionToClient sender = null)
        {
            if (!ServerReach.Near(sender, transform.position, 10f)) return;
            // Re-checks the index on the server and refuses a ride to the stop itself.
            if (destination < 0 || destination >= Stops.Count || Stops[destination] == this) return;

            var wallet = sender.identity.GetComponent<PlayerEconomy>();
            if (wallet == null || !wallet.ServerTrySpend(Fare))
            {
                TargetMessage(sender, "Fare is $" + Fare + " - you're a bit short.");
                return;
            }

            // Falls back to the stop's own transform when no arrival point is set; only the yaw is
            // sent, so pitch and roll are not carried over.
            var to = Stops[destination].arrival != null ? Stops[destination].arrival : Stops[destination].transform;
            TargetRide(sender, to.position, to.eulerAngles.y, Stops[destination].stopName);
        }

        [TargetRpc]
        private void TargetRide(NetworkConnectionToClient target, Vector3 position, float yaw, string stopName)
        {
            GameAudio.Play("door", 0.4f, 1f);
            // Moves the local player's controller, and does nothing if there isn't one.
            var controller = PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponent<PlayerController>() : null;
            if (controller == null) return;

            ScreenFade.Transition(() =>
            {
                controller.Teleport(position, yaw);
                HudNotice.Show("Next stop: " + stopName + ". Enjoy the island!");
            }, 0.45f);
        }

        [TargetRpc]
        private void TargetMessage(NetworkConnectionToClient target, string message)
        {
            HudNotice.Show(message);
        }
    }
}
