/*
 * Runs a neighbour NPC that either chats or moves the local player's gig with her along. Each
 * interaction and each frame ask PlayerGigs.Local whether it holds a gig with this NPC. An offered
 * gig is started through BeginLocal, and a running one gets UseNpc and supplies the prompt.
 * Without a gig, pressing shows a random chat line at most every two seconds. A floating marker
 * shows while the gig can be accepted or handed in.
 */
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Interaction.Jobs;
using WeedGame.Player;

namespace WeedGame.World
{
    /// A neighbour standing at her fence. Talk to her and, when she has a job
    /// for you, she asks and you say yes. Three kinds - groceries, the cat,
    /// the fence.
    ///
    /// An exclamation marker floats above her while the local player's job
    /// with her can be accepted or handed in.
    public class NeighbourNpc : NetworkBehaviour, IInteractable
    {
        private const int OfferedState = PlayerGigs.Offered;

        [SerializeField] private string displayName = "Mrs. Hattie";
        [SerializeField] private string street = "Palm Lane";
        [SerializeField] private string catName = "Biscuit";
        [SerializeField] private string rareStrain = "Hattie's Heirloom";
        [SerializeField] private bool groceries = true, cat = true, fence = true;

        private Transform marker;
        private float nextChat;

        public string DisplayName => displayName;
        public string CatName => catName;
        public string RareStrain => rareStrain;

        /// <summary>
        /// Picks evenly among the enabled kinds, and Cat and Fence also need a direct child named
        /// "Cat" or "Fence". With all flags set but only a Fence child, Groceries and Fence each
        /// come up half the time. An empty pool returns Groceries even when its flag is off.
        /// </summary>
        public GigKind RandomGig()
        {
            var opts = new System.Collections.Generic.List<GigKind>();
            if (groceries) opts.Add(GigKind.Groceries);
            if (cat && transform.Find("Cat") != null) opts.Add(GigKind.Cat);
            if (fence && transform.Find("Fence") != null) opts.Add(GigKind.Fence);
            if (opts.Count == 0) opts.Add(GigKind.Groceries);
            return opts[Random.Range(0, opts.Count)];
        }

        public string OfferText(GigKind kind)
        {
            switch (kind)
            {
                case GigKind.Cat:
                    return $"Hello dear, it's {displayName} on {street}. Have you seen {catName}? That cat's hiding round my house again and won't come in. Could you find her for me?";
                case GigKind.Fence:
                    return $"Hello dear, {displayName} here, {street}. The wind knocked my front fence about - could you nail the loose pickets back? The hammer's on the post.";
                // Groceries and any kind not listed above get the shopping line.
                default:
                    return $"Hello dear, it's {displayName} on {street}. My shopping's been left by the mailbox and my back isn't what it was. Could you carry it in for me?";
            }
        }

        public string ThanksText(GigKind kind)
        {
            switch (kind)
            {
                case GigKind.Cat: return $"Oh, {catName}! You silly thing. Thank you, dear - here, take this.";
                case GigKind.Fence: return $"Good as new! Thank you, dear. Take this for your trouble.";
                default: return $"You're an angel. Here, a little something for you.";
            }
        }

        /// <summary>
        /// Returns the child at the given name or path, or null when there is none.
        /// </summary>
        public Transform Anchor(string name) => transform.Find(name);

        // The local player's gigs.
        private static PlayerGigs Mine => PlayerGigs.Local;

        public string InteractPrompt
        {
            get
            {
                var gigs = Mine;
                // Checked in order: no gig with her gives the greeting, an offered gig the help
                // prompt, then the run's own prompt, or a thank-you line once there is no run.
                if (gigs == null || !gigs.HasGigWith(this)) return $"[E] Say hi to {displayName}";
                if (gigs.State == OfferedState) return $"[E] Help {displayName}";
                var run = gigs.Run;
                return run == null ? $"{displayName}: \"Thank you, dear!\"" : run.NpcPrompt;
            }
        }

        public bool CanInteract(PlayerInteractor interactor) => true;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            var gigs = Mine;
            if (gigs != null && gigs.HasGigWith(this))
            {
                // Gig actions return before the chat cooldown below, so they are never throttled.
                if (gigs.State == OfferedState) gigs.BeginLocal(this);
                else if (gigs.Run != null) gigs.Run.UseNpc();
                return;
            }
            // The cooldown is per NPC and starts at zero, so the first chat shows at once and a
            // second press within two seconds does nothing.
            if (Time.time < nextChat) return;
            nextChat = Time.time + 2f;
            string[] lines =
            {
                "Lovely day, isn't it?",
                "Oh hello, dear!",
                "Mind how you go.",
                $"Have you met {catName}? She's around somewhere.",
                "You look well rested. Ha!"
            };
            HudNotice.Show($"{displayName}: {lines[Random.Range(0, lines.Length)]}");
            GameAudio.Play("message", 0.3f);
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }

        public void OnInteractExit(PlayerInteractor interactor) { }

        private void Update()
        {
            var gigs = Mine;
            // Judged only from the local player's gigs, so each client shows the marker for its
            // own state.
            bool actionMarker = gigs != null && gigs.HasGigWith(this) &&
                                (gigs.State == OfferedState || (gigs.Run != null && gigs.Run.ReadyToHandIn));
            // Built the first time it is needed, then kept and toggled instead of rebuilt.
            if (actionMarker && marker == null) marker = BuildMarker();
            if (marker != null)
            {
                marker.gameObject.SetActive(actionMarker);
                if (actionMarker)
                {
                    // Bobs 0.08 either side of 2.55, one full cycle about every 2.5 seconds.
                    marker.localPosition = new Vector3(0f, 2.55f + Mathf.Sin(Time.time * 2.5f) * 0.08f, 0f);
                    var cam = Camera.main;
                    if (cam != null)
                    {
                        var toCam = marker.position - cam.transform.position;
                        // Zeroing the height turns the marker only about the vertical axis; the
                        // length check skips LookRotation when the camera is within 0.1
                        // horizontally, where the direction is near zero.
                        toCam.y = 0f;
                        if (toCam.sqrMagnitude > 0.01f) marker.rotation = Quaternion.LookRotation(toCam);
                    }
                }
            }
        }

        private Transform BuildMarker()
        {
            // Two boxes sharing one glowing yellow material form a bar over a dot, starting at the
            // height Update bobs around.
            var root = JobKit.Node(transform, "GigMarker", Vector3.up * 2.55f);
            var mat = JobKit.Glow(new Color(1f, 0.82f, 0.2f), 1.6f);
            JobKit.Box(root, "Bar", mat, new Vector3(0, 0.12f, 0), new Vector3(0.09f, 0.30f, 0.05f));
            JobKit.Box(root, "Dot", mat, new Vector3(0, -0.13f, 0), new Vector3(0.09f, 0.09f, 0.05f));
            JobKit.NoShadows(root);
            return root;
        }
    }
}
