/*
 * Runs a server-side fishing loop. A client's [E] plays a cast sound and sends CmdCast; the server
 * accepts it only when the sender is within 8 units and the spot is idle, and then stores that
 * connection and a bite time. On the server, Update waits for that time, draws a weighted catch
 * and, unless it is junk, pays the price to the angler's PlayerEconomy and counts it in
 * PlayerStats. Each outcome reaches only that angler through TargetCatch, while the synced busy
 * flag drives the prompt and CanInteract on every client.
 */
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Player;

namespace WeedGame.World
{
    /// <summary>A spot to fish from: [E] casts, a catch bites after a few seconds, and a fish is
    /// sold on the spot. One angler at a time.</summary>
    public class FishingSpot : NetworkBehaviour, IInteractable
    {
        /// <summary>The catch table, drawn by weight; junk pays nothing.</summary>
        private static readonly FishSpecies[] Catches =
        {
            new FishSpecies { name = "Sardine", price = 4, weight = 5f, minKg = 0.05f, maxKg = 0.2f },
            new FishSpecies { name = "Mackerel", price = 8, weight = 4f, minKg = 0.3f, maxKg = 1.5f },
            new FishSpecies { name = "Red Snapper", price = 15, weight = 2.5f, minKg = 0.8f, maxKg = 4f },
            new FishSpecies { name = "Mahi-mahi", price = 25, weight = 1.2f, minKg = 3f, maxKg = 12f },
            new FishSpecies { name = "Yellowfin Tuna", price = 45, weight = 0.4f, minKg = 10f, maxKg = 40f },
            new FishSpecies { name = "Old Boot", price = 0, weight = 1.5f, minKg = 0.4f, maxKg = 1.2f, junk = true },
            new FishSpecies { name = "Tyre", price = 0, weight = 0.8f, minKg = 4f, maxKg = 9f, junk = true },
        };

        [SerializeField] private float minBite = 2f;
        [SerializeField] private float maxBite = 5f;

        /// <summary>
        /// Only busy is synced, so every client's prompt and CanInteract can see that the spot is
        /// taken; the angler and the bite time live on the server alone.
        /// </summary>
        [SyncVar] private bool busy;
        private NetworkConnectionToClient angler;
        private float biteAt;

        public string InteractPrompt => busy ? "Waiting for a bite..." : "[E] Cast a line";
        public bool CanInteract(PlayerInteractor interactor) => !busy;

        private void Awake()
        {
            // A collider already on the object is kept as it is; otherwise a 1.6-unit trigger cube
            // is added, its centre raised 0.8 so its base sits at the pivot.
            if (GetComponent<Collider>() != null) return;
            var col = gameObject.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = new Vector3(1.6f, 1.6f, 1.6f);
            col.center = new Vector3(0f, 0.8f, 0f);
        }

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            // The sound plays on the client before the server checks reach or busy, so a cast the
            // server drops or refuses still plays it.
            GameAudio.Play("cast", 0.7f);
            CmdCast();
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        [Command(requiresAuthority = false)]
        private void CmdCast(NetworkConnectionToClient sender = null)
        {
            if (!ServerReach.Near(sender, transform.position, 8f)) return;
            if (busy)
            {
                TargetCatch(sender, "Someone is already fishing here.", false);
                return;
            }
            busy = true;
            angler = sender;
            // With the default values the bite comes 2 to 5 seconds after the cast.
            biteAt = Time.time + Random.Range(minBite, maxBite);
        }

        private static FishSpecies Draw()
        {
            float total = 0f;
            foreach (var f in Catches) total += f.weight;
            // The weights sum to 15.4, so r falls between 0 and 15.4, and the loop subtracts each
            // weight in turn until r goes below zero: r = 10 leaves 5, then 1, then -1.5 at Red
            // Snapper.
            float r = Random.value * total;
            foreach (var f in Catches)
                if ((r -= f.weight) < 0f) return f;
            // Reached only if r never went negative, as when Random.value is 1 and r equals the
            // total.
            return Catches[0];
        }

        private void Update()
        {
            if (!NetworkServer.active || !busy || Time.time < biteAt) return;
            // The spot is freed before the angler is checked, so an angler who has left cannot
            // keep it busy.
            busy = false;
            var who = angler;
            angler = null;
            if (who == null || who.identity == null) return;
            var fish = Draw();
            float kg = Random.Range(fish.minKg, fish.maxKg);
            if (fish.junk)
            {
                TargetCatch(who, $"You reeled in junk: {fish.name} ({kg:0.0} kg). Worth nothing.", false);
                return;
            }
            who.identity.GetComponent<PlayerEconomy>()?.ServerAddMoney(fish.price);
            who.identity.GetComponent<PlayerStats>()?.ServerAdd(StatKey.FishCaught, 1);
            TargetCatch(who, $"You caught a {fish.name} ({kg:0.0} kg)! Sold for ${fish.price}.", true);
        }

        [TargetRpc]
        private void TargetCatch(NetworkConnectionToClient target, string message, bool paid)
        {
            GameAudio.Play(paid ? "cash" : "splash", 0.8f);
            HudNotice.Show(message);
        }
    }
}
