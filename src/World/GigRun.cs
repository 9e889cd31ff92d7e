/*
 * Builds and runs one neighbour errand of one of three kinds: finding the lost cat, carrying
 * shopping bags, or hammering loose fence pickets back in. Create makes a new GameObject and seeds
 * a System.Random, then Build spawns props at the NPC's named anchors. AddThing wraps each prop in
 * a GigThing that supplies an [E] prompt and an action. Picking up a bag or the cat hides it and
 * puts a copy in front of the local camera through Hold, and UseNpc counts each handover, while
 * each picket counts itself after three hits. Once delivered reaches total, ReadyToHandIn is set
 * and UseNpc calls owner.CmdFinish. Update makes the cat meow and bolt, and destroys the run if
 * its NPC is gone.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Interaction.Jobs;
using WeedGame.Audio;
using WeedGame.Avatar;
using WeedGame.Player;

namespace WeedGame.World
{
    /// <summary>
    /// Scenery side of a neighbour favour: the cat goes missing somewhere close and has
    /// to be carried back - and bolts when you get within a couple of metres, so you follow the
    /// meowing - the groceries are by the mailbox and have to be carried over one at a time,
    /// or the loose pickets along the front fence have to be hammered back in.
    /// </summary>
    public class GigRun : MonoBehaviour
    {
        NeighbourNpc npc;
        GigKind kind;
        PlayerGigs owner;
        System.Random rng;
        /// <summary>
        /// Every prop registered by AddThing, in creation order; DevThings exposes this same list.
        /// </summary>
        List<Transform> things = new List<Transform>();
        /// <summary>
        /// Hammer hits per picket, indexed by the picket's loop index in BuildFence; a picket
        /// counts as fixed at three hits.
        /// </summary>
        List<int> hits = new List<int>();
        int total;                 // bags to deliver (3-4), pickets to hammer (up to 4) or the one cat
        /// <summary>
        /// Counts bags or the cat handed over, or pickets fully hammered; reaching total sets
        /// ReadyToHandIn.
        /// </summary>
        int delivered;
        /// <summary>
        /// True while a bag or the cat is in hand; their pickup prompts return null while it is
        /// set, so only one thing is carried at a time.
        /// </summary>
        bool carrying;
        Transform held;            // the bag/cat shown in your hands
        Transform cat;
        /// <summary>
        /// Child transforms of the NPC's "Cat" anchor, or just the NPC itself when there are none;
        /// the cat starts at one and bolts to another.
        /// </summary>
        List<Transform> catSpots;
        /// <summary>
        /// Set on the first close approach, so the cat bolts only once per run.
        /// </summary>
        bool catBolted;
        float nextMeow;
        /// <summary>
        /// Time of the last CmdFinish; starting at -99 means the first hand-in never falls inside
        /// the 1.5 s gap checked in UseNpc.
        /// </summary>
        float reported = -99f;
        /// <summary>
        /// Where the cat is running to; null when she is not moving.
        /// </summary>
        Vector3? boltTo;

        public bool Finishing { get; private set; }
        public bool ReadyToHandIn { get; private set; }

        /// <summary>
        /// Checked in priority order: something in hand, then ready to hand in, then a hint for the
        /// errand kind; only the shopping hint shows progress, e.g. "(1/3)".
        /// </summary>
        public string NpcPrompt
        {
            get
            {
                if (carrying) return kind == GigKind.Cat ? "[E] Give " + npc.DisplayName + " " + npc.CatName : "[E] Hand over the shopping";
                if (ReadyToHandIn) return "[E] Tell " + npc.DisplayName + " it's done";
                return kind == GigKind.Cat ? npc.DisplayName + ": \"She's somewhere close, I can hear her...\"" :
                       kind == GigKind.Fence ? npc.DisplayName + ": \"The loose ones are along the front, dear.\"" :
                       string.Format("{0}: \"It's all by the mailbox.\" ({1}/{2})", npc.DisplayName, delivered, total);
            }
        }

        /// <summary>
        /// The seed fixes the random choices Build makes, such as bag count and offsets, fur
        /// colour, start spot and picket lean.
        /// </summary>
        public static GigRun Create(NeighbourNpc npc, GigKind kind, int seed, PlayerGigs owner)
        {
            var go = new GameObject("GigRun_" + kind);
            var g = go.AddComponent<GigRun>();
            g.npc = npc; g.kind = kind; g.owner = owner;
            g.rng = new System.Random(seed);
            g.Build();
            return g;
        }

        /// <summary>
        /// Uniform float from a up to b taken from the seeded rng, e.g. R(-25, 25) gives a bag's
        /// yaw in degrees.
        /// </summary>
        float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

        /// <summary>
        /// Each builder sets total before the notice text reads it.
        /// </summary>
        void Build()
        {
            switch (kind)
            {
                case GigKind.Cat: BuildCat(); HudNotice.Show("Find " + npc.CatName + " - listen for the meowing - and bring her back to " + npc.DisplayName + "."); break;
                case GigKind.Fence: BuildFence(); HudNotice.Show(string.Format("Hammer the {0} loose pickets along the front fence back in ([E] on each).", total)); break;
                default: BuildBags(); HudNotice.Show(string.Format("Carry the {0} bags of shopping from the mailbox to {1}.", total, npc.DisplayName)); break;
            }
        }

        // ---- groceries -------------------------------------------------------------

        void BuildBags()
        {
            // Falls back to the NPC's own transform when it has no "Bags" anchor.
            Transform anchor = npc.Anchor("Bags") ?? npc.transform;
            // Next(2) returns 0 or 1, so there are 3 or 4 bags.
            total = 3 + rng.Next(2);
            for (int i = 0; i < total; i++)
            {
                // Bags are centred along the anchor's right axis, 0.42 m apart: with total 3, i -
                // 1 gives offsets of -0.42, 0 and +0.42 m, plus up to 0.1 m of forward jitter.
                Vector3 pos = anchor.position + anchor.right * ((i - (total - 1) * 0.5f) * 0.42f) + anchor.forward * R(-0.1f, 0.1f);
                Transform bag = MakeBag(transform, pos, R(-25f, 25f));
                // The prompt returns null while carrying, which GigThing.CanInteract treats as not
                // interactable, so another bag can't be taken until this one is handed over.
                AddThing(bag, new Vector3(0.5f, 0.6f, 0.5f), () => carrying ? null : "[E] Pick up the shopping", () =>
                {
                    carrying = true;
                    // The ground bag is only hidden; the one in hand is a fresh unparented copy
                    // that Hold attaches to the camera.
                    bag.gameObject.SetActive(false);
                    Hold(MakeBag(null, Vector3.zero, 0f));
                    GameAudio.Play("pickup", 0.4f, 0.8f);
                });
            }
        }

        /// <summary>
        /// Assembles a bag from primitive parts at a world position and yaw; a null parent gives a
        /// loose object for Hold to take.
        /// </summary>
        static Transform MakeBag(Transform parent, Vector3 pos, float yaw)
        {
            Transform g = JobKit.Node(parent, "ShoppingBag", Vector3.zero);
            g.position = pos; g.rotation = Quaternion.Euler(0f, yaw, 0f);
            JobKit.Box(g, "Paper", JobKit.Mat(new Color(0.72f, 0.56f, 0.36f), 0.2f), new Vector3(0f, 0.18f, 0f), new Vector3(0.3f, 0.36f, 0.18f));
            JobKit.Ball(g, "Lettuce", JobKit.Mat(new Color(0.4f, 0.72f, 0.3f), 0.3f), new Vector3(-0.06f, 0.38f, 0f), new Vector3(0.14f, 0.12f, 0.12f));
            JobKit.Cyl(g, "Baguette", JobKit.Mat(new Color(0.85f, 0.65f, 0.35f), 0.3f), new Vector3(0.08f, 0.4f, 0.02f), 0.025f, 0.28f, new Vector3(0f, 0f, 14f));
            return g;
        }

        // ---- the cat ----------------------------------------------------------------

        void BuildCat()
        {
            catSpots = new List<Transform>();
            Transform anchor = npc.Anchor("Cat");
            if (anchor != null) foreach (Transform t in anchor) catSpots.Add(t);
            // With no spots the cat sits at the NPC, and with a single spot she never bolts,
            // because Update requires more than one.
            if (catSpots.Count == 0) catSpots.Add(npc.transform);
            total = 1;

            // One of four fur colours; the same colour is captured for the copy shown in hand.
            Color fur = new Color[] { new Color(0.9f, 0.55f, 0.25f), new Color(0.45f, 0.45f, 0.48f), new Color(0.12f, 0.11f, 0.12f), new Color(0.95f, 0.93f, 0.88f) }[rng.Next(4)];
            cat = MakeCat(transform, fur);
            cat.position = catSpots[rng.Next(catSpots.Count)].position;
            cat.rotation = Quaternion.Euler(0f, R(0f, 360f), 0f);
            AddThing(cat, new Vector3(0.7f, 0.6f, 0.9f), () => carrying ? null : "[E] Pick up " + npc.CatName, () =>
            {
                carrying = true;
                cat.gameObject.SetActive(false);
                Hold(MakeCat(null, fur));
                GameAudio.Play("meow", 0.6f, 1.15f);
            });
            // First meow comes 2 s after the errand starts.
            nextMeow = Time.time + 2f;
        }

        /// <summary>
        /// Built in local space facing +Z: head and eyes forward near z 0.2, tail behind at -0.26;
        /// the side loop adds two ears, two eyes and, through the inner loop, four legs.
        /// </summary>
        static Transform MakeCat(Transform parent, Color fur)
        {
            Transform t = JobKit.Node(parent, "Cat", Vector3.zero);
            Material m = JobKit.Mat(fur, 0.35f), eyes = JobKit.Mat(new Color(0.08f, 0.08f, 0.08f), 0.5f);
            PartBuilder.Ell(t, "Body", m, new Vector3(0f, 0.16f, 0f), 0.09f, 0.085f, 0.20f);
            PartBuilder.Ell(t, "Head", m, new Vector3(0f, 0.27f, 0.20f), 0.075f, 0.07f, 0.07f);
            foreach (int side in new int[] { -1, 1 })
            {
                JobKit.Box(t, "Ear", m, new Vector3(side * 0.04f, 0.34f, 0.2f), new Vector3(0.035f, 0.05f, 0.015f), new Vector3(0f, 0f, side * -18f));
                PartBuilder.Ell(t, "Eye", eyes, new Vector3(side * 0.028f, 0.285f, 0.262f), 0.011f, 0.013f, 0.008f);
                foreach (float lz in new float[] { -0.12f, 0.12f })
                    JobKit.Cyl(t, "Leg", m, new Vector3(side * 0.05f, 0.05f, lz), 0.02f, 0.1f);
            }
            JobKit.Cyl(t, "Tail", m, new Vector3(0f, 0.24f, -0.26f), 0.016f, 0.22f, new Vector3(-40f, 0f, 0f));
            return t;
        }

        // ---- the fence --------------------------------------------------------------

        void BuildFence()
        {
            Transform anchor = npc.Anchor("Fence");
            var spots = new List<Transform>();
            if (anchor != null) foreach (Transform t in anchor) spots.Add(t);
            // At most four pickets; with no anchor or no child spots total is 0, and neither
            // pickets nor hammer are made.
            total = Mathf.Min(spots.Count, 4);
            Material wood = JobKit.Mat(new Color(0.93f, 0.92f, 0.88f), 0.3f);
            for (int i = 0; i < total; i++)
            {
                Transform spot = spots[i];
                Transform picket = JobKit.Node(transform, "LoosePicket", Vector3.zero);
                picket.position = spot.position; picket.rotation = spot.rotation;
                // The inner Box call's result is the parent of the Tip, so the tip is placed
                // relative to the board.
                JobKit.Box(JobKit.Box(picket, "Board", wood, new Vector3(0f, 0.42f, 0f), new Vector3(0.09f, 0.84f, 0.02f)),
                           "Tip", wood, new Vector3(0f, 0.52f, 0f), new Vector3(0.7f, 0.06f, 1f), new Vector3(0f, 0f, 45f));
                // Leaning off the rail so it's obviously one that's come loose.
                float lean = (rng.Next(2) == 0 ? -1f : 1f) * R(18f, 30f);
                // The lean is a roll about the spot's forward axis, 18 to 30 degrees either way.
                picket.localRotation = spot.rotation * Quaternion.Euler(0f, 0f, lean);
                hits.Add(0);
                // A for-loop variable is shared by every closure made in the loop, so without this
                // copy each picket's callbacks would read the final i.
                int index = i;
                AddThing(picket, new Vector3(0.5f, 1f, 0.5f), () =>
                {
                    // After three hits the prompt is null, so the picket can no longer be used.
                    if (hits[index] >= 3) return null;
                    return string.Format("[E] Hammer it in ({0}/3)", hits[index]);
                }, () =>
                {
                    hits[index]++;
                    GameAudio.PlayAt("knock", picket.position, 0.8f, R(0.9f, 1.1f));
                    // The lean shrinks linearly with hits: a 24 degree lean becomes 16, then 8,
                    // then upright after the third hit.
                    float k = 1f - hits[index] / 3f;
                    picket.rotation = spot.rotation * Quaternion.Euler(0f, 0f, lean * k);
                    if (hits[index] >= 3)
                    {
                        delivered++;
                        GameAudio.Play("pop", 0.35f, 1.2f);
                        if (delivered >= total) { ReadyToHandIn = true; HudNotice.Show("That's the fence fixed - go and tell " + npc.DisplayName + "."); }
                    }
                });
            }
            // The hammer sits 0.35 m to the left of the first picket and 0.85 m up; it is scenery
            // only, with no collider or action.
            if (total > 0)
            {
                Transform hammer = JobKit.Node(transform, "Hammer", Vector3.zero);
                hammer.position = spots[0].position + spots[0].right * -0.35f + Vector3.up * 0.85f;
                hammer.rotation = spots[0].rotation;
                JobKit.Box(hammer, "Handle", JobKit.Mat(new Color(0.55f, 0.38f, 0.2f), 0.3f), Vector3.zero, new Vector3(0.025f, 0.28f, 0.025f), new Vector3(0f, 0f, 70f));
                JobKit.Box(hammer, "Head", JobKit.Metal(new Color(0.4f, 0.4f, 0.42f), 0.7f), new Vector3(0.12f, 0.05f, 0f), new Vector3(0.04f, 0.1f, 0.035f), new Vector3(0f, 0f, 70f));
            }
        }

        // ---- shared -----------------------------------------------------------------

        void AddThing(Transform t, Vector3 size, System.Func<string> prompt, System.Action use)
        {
            // A trigger box of the given size, raised by half its height so its bottom sits at the
            // prop's pivot.
            var col = t.gameObject.AddComponent<BoxCollider>();
            col.isTrigger = true; col.center = new Vector3(0f, size.y * 0.5f, 0f); col.size = size;
            t.gameObject.AddComponent<GigThing>().Setup(prompt, use);
            things.Add(t);
        }

        void Hold(Transform item)
        {
            // Replaces any item already in hand.
            if (held != null) Destroy(held.gameObject);
            held = item;
            var camera = PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponentInChildren<Camera>() : null;
            // Without a local player or camera the item stays unparented where it was created.
            if (camera == null) return;
            held.SetParent(camera.transform, false);
            // Lower right of the view, slightly in front of the camera.
            held.localPosition = new Vector3(0.18f, -0.42f, 0.55f);
            held.localRotation = Quaternion.Euler(8f, 200f, 0f);
            JobKit.NoShadows(held);
        }

        /// <summary>
        /// Handing something over completes one delivery; if more remain it thanks the player and
        /// returns. Otherwise, once ready, it reports the errand finished.
        /// </summary>
        public void UseNpc()
        {
            if (carrying)
            {
                carrying = false;
                if (held != null) Destroy(held.gameObject);
                held = null;
                delivered++;
                GameAudio.Play(kind == GigKind.Cat ? "meow" : "drop", 0.5f, 1f);
                // The last delivery falls through to the hand-in check below, so the final bag or
                // the cat finishes the errand in the same call.
                if (delivered >= total) ReadyToHandIn = true;
                else { HudNotice.Show(string.Format("{0}: \"Thank you, dear. {1} more.\"", npc.DisplayName, total - delivered)); return; }
            }
            // A second call within 1.5 s of a report does nothing, so repeated presses don't send
            // CmdFinish again at once.
            if (ReadyToHandIn && Time.time - reported > 1.5f)
            {
                reported = Time.time;
                owner.CmdFinish();
            }
        }

        void Update()
        {
            // If the NPC has been destroyed, the run removes itself.
            if (npc == null) { Destroy(gameObject); return; }
            // The cat bolts once when you get close: she darts off to another spot and meows,
            // and you follow the meowing to find her.
            if (cat != null && cat.gameObject.activeSelf)
            {
                if (Time.time >= nextMeow)
                {
                    // Ambient meows come every 4.5 to 7 s from the cat's position, so the player
                    // can follow the sound.
                    nextMeow = Time.time + R(4.5f, 7f);
                    GameAudio.PlayAt("meow", cat.position + Vector3.up * 0.3f, 0.9f, R(0.9f, 1.2f));
                }
                var local = PlayerInteractor.Local;
                if (!catBolted && local != null && catSpots.Count > 1)
                {
                    // Squared distances are compared, so this means within 2.4 m of the cat.
                    if ((local.transform.position - cat.position).sqrMagnitude < 2.4f * 2.4f)
                    {
                        catBolted = true;
                        var from = catSpots.IndexOf(ClosestSpot(cat.position));
                        // Offsets 1 to Count-1 from the nearest spot, wrapped around, pick any
                        // spot but that one: with 4 spots and the cat nearest spot 2, the offsets
                        // give spot 3, 0 or 1.
                        Transform target = catSpots[(from + 1 + rng.Next(catSpots.Count - 1)) % catSpots.Count];
                        boltTo = target.position;
                        GameAudio.PlayAt("meow", cat.position, 0.8f, 1.4f);
                        HudNotice.Show(npc.CatName + " bolted! Follow the meowing.");
                    }
                }
                if (boltTo.HasValue)
                {
                    // Horizontal direction only; the height is handled separately below.
                    Vector3 to = boltTo.Value - cat.position; to.y = 0f;
                    // Within 0.1 m horizontally counts as arrived and ends the movement.
                    if (to.sqrMagnitude < 0.01f) { boltTo = null; return; }
                    // Moves at 4.5 m/s across the ground, keeping the current height for now.
                    cat.position = Vector3.MoveTowards(cat.position, new Vector3(boltTo.Value.x, cat.position.y, boltTo.Value.z),
                                                       Time.deltaTime * 4.5f);
                    cat.rotation = Quaternion.LookRotation(to);
                    var terrain = Terrain.activeTerrain;
                    // Height becomes whichever is higher, the target spot's height or the terrain
                    // under the cat.
                    if (terrain != null) cat.position = new Vector3(cat.position.x,
                        Mathf.Max(boltTo.Value.y, terrain.SampleHeight(cat.position) + terrain.transform.position.y), cat.position.z);
                }
            }
        }

        Transform ClosestSpot(Vector3 p)
        {
            Transform best = catSpots[0];
            // Linear search by squared distance; on ties the earlier spot wins.
            foreach (Transform t in catSpots) if ((t.position - p).sqrMagnitude < (best.position - p).sqrMagnitude) best = t;
            return best;
        }

        /// <summary>
        /// The item in hand is parented to the camera, not to this object, so it has to be
        /// destroyed explicitly.
        /// </summary>
        void OnDestroy() { if (held != null) Destroy(held.gameObject); }

        public List<Transform> DevThings { get { return things; } }
        public bool DevCarrying { get { return carrying; } }
        public int DevDelivered { get { return delivered; } }
        public int DevTotal { get { return total; } }
        public Transform DevCat { get { return cat; } }
    }

    /// <summary>
    /// Something in a neighbour errand: a shopping bag, a loose picket, or the cat itself.
    /// Talks the same [E] the rest of the world uses.
    /// </summary>
    public class GigThing : MonoBehaviour, IInteractable
    {
        System.Func<string> prompt;
        System.Action use;

        public void Setup(System.Func<string> promptText, System.Action onUse) { prompt = promptText; use = onUse; }

        /// <summary>
        /// The prompt is re-evaluated on every read, so it follows the errand's current state.
        /// </summary>
        public string InteractPrompt { get { return prompt != null ? prompt() : null; } }
        public bool CanInteract(PlayerInteractor interactor)
        {
            // Interactable only while active and while the prompt returns text; GigRun's callbacks
            // return null to switch a prop off.
            return gameObject.activeInHierarchy && prompt != null && prompt() != null;
        }
        /// <summary>
        /// The action fires once on interact enter; holding and leaving do nothing.
        /// </summary>
        public void OnInteractEnter(PlayerInteractor interactor) { if (use != null) use(); }
        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }
        /// <summary>
        /// Runs the action directly, without the CanInteract check.
        /// </summary>
        public void DevUse() { if (use != null) use(); }
    }
}
