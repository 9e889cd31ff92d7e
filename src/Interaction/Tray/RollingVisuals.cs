/*
 * Builds a miniature rolling scene out of child objects under one scaled host. Every frame it
 * eases its shown values toward the latest pushed rolling state and poses the scene from them.
 * Create positions the host and runs Build once, and Build ends by forcing one roll build so the
 * roll result is valid before any frame runs. Until Apply supplies a state, Update poses nothing.
 * Once it does, Update smooths the state's values, then updates the grinder, crutch, crumbs, roll,
 * guides and hands in that order. The crutch, gum line, finish pose and hands all read the shared
 * roll result from the latest paper build. Finish replaces the roll with a joint that flies off,
 * and Finish or Cancel destroys the whole host.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WeedGame.Avatar;
using WeedGame.Economy;

namespace WeedGame.Interaction.Tray
{
    /// <summary>The miniature rolling scene on the tray: grinder, buds, paper,
    /// rope, crutch, guides and hands, driven by the rolling state each frame.</summary>
    public class RollingVisuals : MonoBehaviour
    {
        /// <summary>The whole construction sits at this scale on the tray.
        /// Every local position and size below is in the construction's own
        /// units.</summary>
        public const float PropScale = 2.6f;

        /// Hands are shrunk to half size on this small construction.
        private const float HandScale = 0.5f;

        /// <summary>The tray's floor in world units.</summary>
        private const float TrayWorldWidth = 0.99f, TrayWorldDepth = 0.64f;

        /// <summary>Thickness of one sheet of paper on the roll.</summary>
        private const float PaperThickness = 0.0005f;
        /// <summary>
        /// Count of gum boxes along the paper edge. It also sets the number of bits of the state's
        /// wet mask that are read (bit i marks box i wet) and the tooth count of the grinder
        /// teeth's outer ring.
        /// </summary>
        private const int GumSegments = 16;

        // ---------------------------------------------------------- public API

        public RollLayout Layout { get; private set; }

        /// <summary>
        /// The host takes only a yaw about the vertical axis and a uniform PropScale. Build runs
        /// before this returns, so the caller gets a fully constructed scene with the hands hidden.
        /// </summary>
        public static RollingVisuals Create(Vector3 trayTopCenter, float yawDegrees, RollStart info, bool withGuides)
        {
            var host = new GameObject("RollingVisuals");
            host.transform.SetPositionAndRotation(trayTopCenter, Quaternion.Euler(0f, yawDegrees, 0f));
            host.transform.localScale = Vector3.one * PropScale;
            var visuals = host.AddComponent<RollingVisuals>();
            visuals.Build(info, withGuides);
            return visuals;
        }

        /// <summary>One mesh piece of the construction.</summary>
        Transform Piece(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, Quaternion rot)
        {
            var go = new GameObject(name);
            // Parenting with worldPositionStays false makes pos and rot local to the parent, in
            // construction units once the parent is under the host.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            // Meshes and materials are assigned as shared, so cached meshes from
            // PartBuilder.Cached serve every instance without copies.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        Transform Box(Transform parent, string name, Material mat, Vector3 pos, Vector3 size)
        {
            // A unit cube, so the localScale set below is directly the box's size in the parent's
            // units.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            // Object.Destroy takes effect at the end of the frame, so the collider exists briefly
            // but the box is never used for physics here.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.GetComponent<Renderer>().sharedMaterial = mat;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            return go.transform;
        }

        // ------------------------------------------------------ construction

        void Build(RollStart info, bool withGuides)
        {
            // Every position below is read from this layout, so it must be set before any Build*
            // call.
            Layout = new RollLayout((RollStyle)info.style);
            guides = withGuides;
            strainA = info.strainA;
            // A second strain that is empty or equal to the first is dropped to null. Later code
            // tests only for null to choose single-strain counts (heaps, rope, crumbs).
            strainB = string.IsNullOrEmpty(info.strainB) || info.strainB == info.strainA ? null : info.strainB;
            paperColor = info.paper;

            // The tray's own skin under the little rig.
            BuildTraySkin(GearDatabase.Get(info.tray));

            // The rolling mat, where one is equipped, under the paper.
            if (info.hasMat)
                Box(transform, "RollingMat", AvatarMaterials.Get(info.mat, 0.3f),
                    new Vector3(Layout.paperCenter.x, 0.0004f, Layout.paperCenter.y + 0.006f),
                    new Vector3(Layout.paperLength + 0.04f, 0.0008f, Layout.paperWidth + 0.04f));

            // The pieces must all exist before the forced UpdateRoll at the end. It touches the
            // paper, rope parts, gum boxes and tip pivot, and reads the crutch only through Update
            // later.
            BuildGrinder(GearDatabase.Get(info.grinder));
            BuildBuds();
            BuildPaperAndRope();
            BuildCrutch();
            if (guides) BuildGuides();

            // A left and a right hand, parented to the construction so their local positions share
            // its units.
            handL = HandModel.Build(transform, info.skin, info.sleeve, true, true);
            handR = HandModel.Build(transform, info.skin, info.sleeve, false, true);
            foreach (var hand in new[] { handL, handR })
            {
                // Each hand is halved, stripped of its sleeve and forearm children, and given a
                // tapered wrist, then parked at its away point and hidden. PlaceHand shows it when
                // needed.
                hand.transform.localScale = Vector3.one * HandScale;
                // Only hands and wrists show on the little rig.
                foreach (Transform part in hand.transform)
                    if (part.name == "Sleeve" || part.name == "Forearm") part.gameObject.SetActive(false);
                // The wrist mesh sits at the hand's origin and extends back along -Z in place of
                // the hidden forearm.
                PartBuilder.Mesh(hand.transform, "Wrist", WristMesh(), AvatarMaterials.Get(info.skin, 0.36f), Vector3.zero, default(Vector3), null);
                hand.transform.localPosition = HandAway(hand == handL);
                hand.gameObject.SetActive(false);
            }

            // The smoothed positions start at the rest spots, so the first SmoothDamp and Lerp
            // start from the rest pose rather than from the origin.
            grinderPos = new Vector3(Layout.grinder.x, 0f, Layout.grinder.y);
            crutchPos = new Vector3(Layout.cardRest.x - 0.025f, Layout.crutchRadius, Layout.cardRest.y);
            // A forced pass builds the roll mesh and snaps the collapsed rope scales. With zero dt
            // the hands and grinder are untouched, but roll, GumLine and Finish become usable
            // immediately.
            UpdateRoll(0f, true);
        }

        // -------------------------------------------------------- tray skin

        void BuildTraySkin(GearItem tray)
        {
            // No skin for the empty tray id or a missing id. In that case the host also keeps its
            // height, because the raise at the end is skipped.
            if (tray.id == "tray_none" || string.IsNullOrEmpty(tray.id)) return;
            GearModels.TrayMaterials(tray, out var mat, out var rim);
            const float h = 0.008846154f;
            // The host is scaled by PropScale, so world sizes are divided by it: 0.99 / 2.6 gives
            // about 0.381 local units of width.
            float d = TrayWorldDepth / PropScale, w = TrayWorldWidth / PropScale;
            // The skin is centred half its height down, so its top face lies at local y = 0 where
            // everything else rests.
            Box(transform, "TraySkin", mat, new Vector3(0f, -h * 0.5f, 0f), new Vector3(w, h, d));
            Box(transform, "RimW", rim, new Vector3(-w * 0.5f, 0.001f, 0f), new Vector3(0.010769231f, 0.010769231f, d + 0.010769231f));
            Box(transform, "RimE", rim, new Vector3(w * 0.5f, 0.001f, 0f), new Vector3(0.010769231f, 0.010769231f, d + 0.010769231f));
            Box(transform, "RimN", rim, new Vector3(0f, 0.001f, d * 0.5f), new Vector3(w, 0.010769231f, 0.010769231f));
            Box(transform, "RimS", rim, new Vector3(0f, 0.001f, -d * 0.5f), new Vector3(w, 0.010769231f, 0.010769231f));
            // This moves the host itself upward in world units, on top of the tray position given
            // to Create, only when a skin is built.
            transform.position += Vector3.up * 0.023f;
        }

        // ------------------------------------------------------------ grinder

        /// <summary>A ribbed cylinder with chamfered ends, capped top and
        /// bottom; hex gives a six-sided body instead of ridges.</summary>
        static Mesh Knurled(float radius, float height, int ridges, float depth, bool hex)
        {
            // The key carries every parameter, rounded to four decimals. Two calls that differ
            // only beyond that rounding get the same cached mesh.
            string key = $"knurl{radius:0.####}_{height:0.####}_{ridges}_{depth:0.####}_{hex}";
            return PartBuilder.Cached(key, () =>
            {
                var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
                // Without hex there are two segments per ridge, and the odd ones are pulled in to
                // form grooves: 30 ridges make 60 segments around.
                int segs = hex ? 6 : ridges * 2;
                float inset = height * 0.12f;
                // Four rings make a chamfer at each end. The end rings sit 12% of the height in
                // and are drawn at 95% of the radius.
                float[] ys = { 0f, inset, height - inset, height };
                float[] rs = { radius * 0.95f, radius, radius, radius * 0.95f };
                for (int i = 0; i < ys.Length; i++)
                    for (int s = 0; s <= segs; s++)
                    {
                        // Without hex the angle starts at zero. With hex the six corners are
                        // turned by 30 degrees.
                        float a = s / (float)segs * Mathf.PI * 2f + (hex ? Mathf.PI / 6f : 0f);
                        // Odd segments shrink by the depth fraction: with depth 0.05, grooves sit
                        // at 95% of the ring's radius. Hex bodies ignore depth.
                        float r = rs[i] * (hex ? 1f : 1f - depth * (s % 2));
                        v.Add(new Vector3(Mathf.Cos(a) * r, ys[i], Mathf.Sin(a) * r));
                        u.Add(new Vector2(s / (float)segs, ys[i] / height));
                    }
                // Each ring holds segs + 1 vertices because the last repeats the first position
                // with u = 1, so the texture wraps without a seam jump.
                int row = segs + 1;
                for (int i = 0; i < ys.Length - 1; i++)
                    for (int s = 0; s < segs; s++)
                    {
                        // Two triangles join segment s of ring i to the same segment of ring i +
                        // 1.
                        int a = i * row + s;
                        t.Add(a); t.Add(a + row); t.Add(a + 1);
                        t.Add(a + 1); t.Add(a + row); t.Add(a + row + 1);
                    }
                // Caps on the bottom and top rings are fans from a new centre vertex. They reuse
                // the rim vertices, so RecalculateNormals blends cap and side normals at the rim.
                foreach (int end in new[] { 0, (ys.Length - 1) })
                {
                    int c = v.Count;
                    v.Add(new Vector3(0f, ys[end], 0f));
                    u.Add(new Vector2(0.5f, 0.5f));
                    for (int s = 0; s < segs; s++)
                    {
                        int a = end * row + s;
                        // The winding is opposite at the two ends so that both caps face outward.
                        if (end == 0) { t.Add(c); t.Add(a); t.Add(a + 1); }
                        else { t.Add(c); t.Add(a + 1); t.Add(a); }
                    }
                }
                var m = new Mesh(); m.SetVertices(v); m.SetUVs(0, u); m.SetTriangles(t, 0); m.RecalculateNormals(); return m;
            });
        }

        /// <summary>Two rings of four-sided spikes on a disc, pointing up or
        /// down.</summary>
        static Mesh Teeth(float radius, float height, bool pointDown)
        {
            // The cache is keyed per radius, height and direction, so the grinder's upward and
            // downward teeth are separate meshes.
            string key = $"teeth{radius:0.####}_{height:0.####}_{pointDown}";
            return PartBuilder.Cached(key, () =>
            {
                var v = new List<Vector3>(); var t = new List<int>();
                // The sign flips each spike's apex below the disc when the teeth point down.
                float s = pointDown ? -1f : 1f;
                for (int ring = 0; ring < 2; ring++)
                {
                    // An inner ring of 8 spikes at 35% of the radius and an outer ring of
                    // GumSegments spikes at 72%.
                    int n = ring == 0 ? 8 : GumSegments;
                    float r = radius * (ring == 0 ? 0.35f : 0.72f);
                    for (int i = 0; i < n; i++)
                    {
                        // The outer ring is offset by half a step, so its spikes fall between the
                        // angular positions of the first.
                        float a = (i + ring * 0.5f) / n * Mathf.PI * 2f;
                        Tooth(new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r), radius * 0.07f, height, a);
                    }
                }
                var m = new Mesh(); m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); return m;

                // The local function appends a four-sided pyramid to the captured lists: four base
                // corners turned by the tooth's angle, plus an apex. Only the four sides are
                // emitted, with winding chosen by pointDown so they face outward.
                void Tooth(Vector3 c, float r, float h, float rot)
                {
                    int b = v.Count;
                    for (int k = 0; k < 4; k++)
                    {
                        float ang = rot + k * Mathf.PI * 0.5f;
                        v.Add(c + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r));
                    }
                    v.Add(c + new Vector3(0f, h * s, 0f));
                    for (int k = 0; k < 4; k++)
                    {
                        if (pointDown) { t.Add(b + k); t.Add(b + 4); t.Add(b + (k + 1) % 4); }
                        else { t.Add(b + k); t.Add(b + (k + 1) % 4); t.Add(b + 4); }
                    }
                }
            });
        }

        void BuildGrinder(GearItem item)
        {
            // Style 1 gives the six-sided body. Style 2 adds a coloured band and takes its cap
            // colour from the second colour.
            bool floral = item.style == 1;
            bool modern = item.style == 2;
            // Multiplying a Color also scales alpha, so alpha is restored to 1 after darkening the
            // body by 20%.
            var body = item.color * 0.8f; body.a = 1f;
            var bodyMat = AvatarMaterials.Metal(body, 0.62f, 0.8f);
            var capMat = AvatarMaterials.Metal(modern ? item.color2 : item.color, 0.68f, 0.85f);
            var blackMat = AvatarMaterials.Metal(new Color(0.26f, 0.27f, 0.3f), 0.45f, 0.7f);
            var toothMat = AvatarMaterials.Metal(new Color(0.7f, 0.72f, 0.76f), 0.7f, 0.9f);

            // The grinder is one transform moved and tipped each frame by UpdateGrinder. Its body,
            // floor, teeth and heaps move with it.
            grinder = new GameObject("Grinder").transform; grinder.SetParent(transform, false);
            grinder.localPosition = new Vector3(Layout.grinder.x, 0f, Layout.grinder.y);

            // One multiplier for the grinder's dimensions, currently 1.
            var gs = 1f;
            Piece(grinder, "Body", Knurled(RollLayout.GrinderR * gs, RollLayout.BodyH * gs, 30, 0.05f, floral), bodyMat, Vector3.zero, Quaternion.identity);
            if (modern) Piece(grinder, "Band", Knurled(0.02912f * gs, 0.006f * gs, 30, 0f, false), AvatarMaterials.Metal(item.color2, 0.85f, 1f), new Vector3(0f, 0.0098f * gs, 0f), Quaternion.identity);
            Piece(grinder, "Floor", Knurled(0.0224f * 1.1f * gs, 0.0012f * gs, 20, 0f, false), blackMat, new Vector3(0f, 0.0235f, 0f), Quaternion.identity);
            Piece(grinder, "Teeth", Teeth(0.0224f * 1.1f * gs, 0.0045f * gs, false), toothMat, new Vector3(0f, 0.0247f, 0f), Quaternion.identity);

            // The ground weed in the chamber, one heap per strain.
            heaps.Add(WeedModels.Place(grinder, "Heap", WeedModels.GroundHeap(strainA, 0.0224f * gs, 0.009f * gs, strainB == null ? 420 : 240, 0), strainA, new Vector3(0f, 0.024f * gs, 0f), Quaternion.identity, 1f));
            if (strainB != null)
                heaps.Add(WeedModels.Place(grinder, "HeapB", WeedModels.GroundHeap(strainB, 0.0224f * gs, 0.009f * gs, 240, 1), strainB, new Vector3(0f, 0.024f * gs, 0f), Quaternion.Euler(0f, 90f, 0f), 1f));

            // The lid is parented to the construction, not the grinder, so it can lie separately
            // beside it. UpdateGrinder carries it onto the cup.
            lid = new GameObject("Lid").transform; lid.SetParent(transform, false);
            Piece(lid, "Cap", Knurled(0.02856f * gs, RollLayout.LidH * gs, 30, 0.06f, floral), capMat, Vector3.zero, Quaternion.identity);
            // A glowing grinder gets an emissive top in the second colour, plus the light below.
            // Otherwise the top is a lighter metal from the body colour.
            Piece(lid, "Top", Knurled(0.0196f * gs, 0.0015f * gs, 20, 0f, false), item.glow ? AvatarMaterials.Emissive(item.color2, 1.8f) : AvatarMaterials.Metal(body * 0.9f, 0.8f, 0.9f), new Vector3(0f, RollLayout.LidH * gs, 0f), Quaternion.identity);
            Piece(lid, "Teeth", Teeth(0.0224f * 1.1f * gs, 0.004f * gs, true), toothMat, new Vector3(0f, 0.0004f * gs, 0f), Quaternion.identity);
            if (item.glow)
            {
                // A small light so the glowing top lights its surroundings.
                var lightGo = new GameObject("GrinderGlow"); lightGo.transform.SetParent(lid, false);
                lightGo.transform.localPosition = new Vector3(0f, 0.03f, 0f);
                var light = lightGo.AddComponent<Light>();
                light.color = item.color2; light.range = 0.6f; light.intensity = 0.5f; light.shadows = LightShadows.None;
            }
            // The lid starts flipped 180 degrees about X. Raising it by LidH brings its flipped
            // geometry back down onto the tray at its rest point.
            lid.localPosition = new Vector3(Layout.lidRest.x, RollLayout.LidH * gs, Layout.lidRest.y);
            lid.localRotation = Quaternion.Euler(180f, 0f, 0f);
        }

        // -------------------------------------------------------------- buds

        Vector3 BudRest(int i) => new Vector3(Layout.grinder.x + 0.05f + i * 0.016f, 0.006f, Layout.grinder.y + 0.018f + i * 0.02f);

        /// <summary>
        /// Exactly two buds are always built. The second uses the second strain when there is one,
        /// and both are scaled by roll style.
        /// </summary>
        void BuildBuds()
        {
            buds = new Transform[2];
            for (int i = 0; i < 2; i++)
            {
                string strain = i == 1 && strainB != null ? strainB : strainA;
                float scale = Layout.style == RollStyle.Party ? 0.9f : Layout.style == RollStyle.Pinner ? 0.55f : 0.72f;
                buds[i] = WeedModels.BuildBud(transform, strain, i, scale);
                buds[i].localPosition = BudRest(i);
                // A pitch of 84 degrees lays each bud nearly flat. The yaw differs by 110 degrees
                // between the two. UpdateGrinder reuses these angles as its start pose.
                buds[i].localRotation = Quaternion.Euler(84f, 40f + i * 110f, 0f);
            }
        }

        // ------------------------------------------------------------ paper

        static readonly Dictionary<string, Texture2D> paperTextures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Both caches are static, so every instance and every later session reuses them. They are
        /// keyed by the RGB hex string, so colours that differ only in alpha share an entry.
        /// </summary>
        static readonly Dictionary<string, Material> paperMaterials = new Dictionary<string, Material>();

        void BuildPaperAndRope()
        {
            // All paper-related children are placed with x relative to paperCenter.x, so local x =
            // 0 is the middle of the paper.
            rollGroup = new GameObject("RollGroup").transform; rollGroup.SetParent(transform, false);
            rollGroup.localPosition = new Vector3(Layout.paperCenter.x, 0f, Layout.paperCenter.y);

            paper = new PaperRollMesh(Layout.paperLength, Layout.paperWidth, 14, 72);
            Piece(rollGroup, "Paper", paper.mesh, PaperMaterial(paperColor), Vector3.zero, Quaternion.identity);

            ropeRoot = new GameObject("Rope").transform; ropeRoot.SetParent(rollGroup, false);
            // The rope root sits at the rope's start. Its slices extend along +x over span, and
            // its z is moved to the roll's centre every UpdateRoll.
            ropeRoot.localPosition = new Vector3(Layout.RopeX0 - Layout.paperCenter.x, 0f, 0f);
            float span = Layout.RopeX1 - Layout.RopeX0;
            var strains = strainB == null ? new[] { strainA } : new[] { strainA, strainB };
            // One list per bin is made before the strain loop, so each bin list ends up with one
            // slice per strain.
            for (int i = 0; i < bins; i++) ropeParts[i] = new List<Transform>();
            for (int k = 0; k < strains.Length; k++)
            {
                // One strain gets 50 as the count argument, two strains get 30 each. The strain
                // index is passed so each strain's slices differ.
                var slices = WeedModels.GroundRope(strains[k], span, Layout.ropeR0, Layout.ropeR1, bins, strains.Length == 1 ? 50 : 30, k, true);
                for (int i = 0; i < bins; i++)
                {
                    var t = WeedModels.Place(ropeRoot, "Rope" + i, slices[i], strains[k], Vector3.zero, Quaternion.identity, 1f);
                    // With y and z scales at zero a slice is invisible. UpdateRoll grows each
                    // bin's slices from the shown amount once sprinkling starts.
                    t.localScale = new Vector3(1f, 0f, 0f); // collapsed until sprinkled
                    ropeParts[i].Add(t);
                }
            }

            // Dry gum is the paper colour pulled 35% toward cream. Wet gum is the paper colour
            // darkened to 80% with a higher second parameter.
            gumDry = AvatarMaterials.Get(Color.Lerp(paperColor, new Color(0.96f, 0.92f, 0.78f), 0.35f), 0.25f);
            gumWet = AvatarMaterials.Get(paperColor * 0.8f, 0.85f);
            gum = new Renderer[GumSegments];
            for (int i = 0; i < GumSegments; i++)
            {
                // Sixteen boxes, each one sixteenth of the paper's length, are hidden here.
                // UpdateRoll shows, places and colours them later.
                var t = Box(rollGroup, "Gum" + i, gumDry, Vector3.zero, new Vector3(Layout.paperLength / GumSegments, 0.00012f, 0.004f));
                gum[i] = t.GetComponent<Renderer>();
                t.gameObject.SetActive(false);
            }

            // The pivot is posed at the paper's far end by UpdateRoll. The twist mesh hangs 0.0865
            // back along the pivot's -Z, so scaling z stretches it.
            tipPivot = new GameObject("TipPivot").transform; tipPivot.SetParent(rollGroup, false);
            // The twisted tip, sized to the rope's far end.
            var twist = Piece(tipPivot, "Twist", JointModel.TwistMesh(), AvatarMaterials.Textured(PaperTexture(paperColor), Color.white, 0.2f, 0f), new Vector3(0f, 0f, -0.0865f), Quaternion.identity);
            twist.name = "Twist";
            // The tip's cross-section scales with the rope's far radius: a ropeR1 of 0.0057 gives
            // scale 1, and 0.00285 gives 0.5.
            float tw = Layout.ropeR1 / 0.0057f;
            twist.localScale = new Vector3(tw, tw, 1f);
            // A zero scale hides the tip until the twist amount passes 0.01.
            tipPivot.localScale = Vector3.zero;
        }

        /// <summary>One paper material per colour, cached.</summary>
        static Material PaperMaterial(Color paper)
        {
            // Colours are keyed by their RGB hex, so one material per visible paper colour is
            // built.
            var key = ColorUtility.ToHtmlStringRGB(paper);
            // A destroyed Unity object compares equal to null, so a cached entry whose material
            // was destroyed is rebuilt instead of returned.
            if (paperMaterials.TryGetValue(key, out var cached) && cached != null) return cached;
            // new Material copies the textured material, so the cull setting below changes only
            // this copy.
            var mat = new Material(AvatarMaterials.Textured(PaperTexture(paper), Color.white, 0.2f, 0f)) { name = "RollingPaper" };
            // Back faces culled.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            paperMaterials[key] = mat;
            return mat;
        }

        /// <summary>One texture per paper colour: grain, sixteen faint bands
        /// across it, a crease line and a gum strip along one edge.</summary>
        static Texture2D PaperTexture(Color paper)
        {
            // The same hex key and destroyed-entry check as PaperMaterial.
            var key = ColorUtility.ToHtmlStringRGB(paper);
            if (paperTextures.TryGetValue(key, out var cached) && cached != null) return cached;
            const int w = 128, h = 128;
            // Mipmaps are on, and the clamp wrap keeps edge texels from bleeding across the edges
            // of the paper.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "RollingPaper", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            var pixels = new Color32[w * h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    // Sampling at pixel centres: arc runs along u (i) and warp along v (j), both
                    // within 0 to 1.
                    float arc = (i + 0.5f) / w;
                    float warp = (j + 0.5f) / h;
                    // The grain is sampled at ten times the frequency along arc, so its variation
                    // changes quickly across u and slowly along v.
                    float grain = WeedModels.Fbm(arc * 50f, warp * 5f, 41);
                    float chalk = WeedModels.Fbm(i * 0.8f, j * 0.8f, 43);
                    // Brightness is 0.93 plus grain and chalk terms: with both noise values at 0.5
                    // the factor is 0.97. The steps below then tint the gum rows 0–9 and darken
                    // the crease rows 63–64 of the 128.
                    var px = paper * (0.93f + 0.08f * grain + 0.04f * (chalk - 0.5f));
                    // The gum strip along one edge.
                    if (warp < 0.075f) px = Color.Lerp(px, px * new Color(0.97f, 0.94f, 0.84f), 0.7f);
                    // The crease and the band seams.
                    if (Mathf.Abs(warp - 0.5f) < 0.006f) px *= 0.95f;
                    if (Mathf.Abs(Mathf.Repeat(arc * 16f, 1f) - 0.5f) < 0.03f) px *= 0.985f;
                    // Colour multiplication also scaled alpha, so it is forced back to opaque.
                    px.a = 1f;
                    pixels[j * w + i] = px;
                }
            // Apply(true, false) regenerates the mip chain and leaves the texture readable.
            t.SetPixels32(pixels); t.Apply(true, false);
            paperTextures[key] = t;
            return t;
        }

        // ------------------------------------------------------------ crutch

        void BuildCrutch()
        {
            // The card's full width, which UpdateCrutch shrinks as the card is rolled into the
            // crutch.
            const float cardLength = 0.05f;
            var cardMat = AvatarMaterials.Get(new Color(0.9f, 0.84f, 0.68f), 0.1f);
            // The card's origin is at its rest point. Its flat box is moved within it so the card
            // narrows from one edge.
            card = new GameObject("Card").transform; card.SetParent(transform, false);
            card.localPosition = new Vector3(Layout.cardRest.x, 0f, Layout.cardRest.y);
            cardFlat = Box(card, "Flat", cardMat, Vector3.zero, new Vector3(cardLength, 0.0004f, Layout.crutchLength));
            // The stripe is a child of the scaled flat box, so its position and size are fractions
            // of the card's dimensions.
            Box(cardFlat, "Stripe", AvatarMaterials.Get(new Color(0.75f, 0.25f, 0.2f), 0.1f), new Vector3(0.3f, 0.6f, 0f), new Vector3(0.12f, 0.4f, 1f));

            crutch = new GameObject("Crutch").transform; crutch.SetParent(transform, false);
            float cr = Layout.crutchRadius;
            // The tube's radius is 98% of the crutch radius, leaving the caps slightly proud. The
            // cache key carries radius and length, so each layout size gets its own mesh.
            var tube = PartBuilder.Cached($"crutch_tube_{cr:0.#####}_{Layout.crutchLength:0.####}", () =>
                Loft.Transform(Loft.Build(new List<Ring> { new Ring(0f, cr * 0.98f, cr * 0.98f, 0f, 0f), new Ring(Layout.crutchLength, cr * 0.98f, cr * 0.98f, 0f, 0f) }, 18, 1f, 1f, false, false, "CrutchTube"), Matrix4x4.Rotate(Quaternion.Euler(90f, 0f, 0f))));
            var body = new GameObject("Body").transform; body.SetParent(crutch, false);
            // The caps sit at z = 0 and z = crutchLength. Shifting the body back by half a length
            // puts the crutch's origin at the tube's middle.
            body.localPosition = new Vector3(0f, 0f, -Layout.crutchLength * 0.5f);
            Piece(body, "Tube", tube, AvatarMaterials.Get(new Color(0.86f, 0.78f, 0.6f), 0.1f), Vector3.zero, Quaternion.identity);
            var capMat = AvatarMaterials.Textured(JointModel.CrutchTexture(), Color.white, 0.1f, 0f);
            // Example: a crutch radius of 0.0037 gives cap scale 1, and 0.00555 gives 1.5.
            float capScale = cr / 0.0037f; // caps scale with the tube's radius
            Piece(body, "EndNear", JointModel.CapMesh(), capMat, new Vector3(0f, 0f, -0.0002f), Quaternion.identity).localScale = new Vector3(capScale, capScale, 1f);
            Piece(body, "EndFar", JointModel.CapMesh(), capMat, new Vector3(0f, 0f, Layout.crutchLength + 0.0002f), Quaternion.Euler(0f, 180f, 0f)).localScale = new Vector3(capScale, capScale, 1f);
            // A thin start scale. UpdateCrutch overwrites it every frame from the card's progress.
            crutch.localScale = new Vector3(0.1f, 0.1f, 1f);
        }

        // ------------------------------------------------------ guide marks

        static Mesh Annulus(float r, float w)
        {
            // The ring is cached by radius and width. It has 49 inner/outer vertex pairs, the last
            // repeating the first, so 48 quads close the loop.
            return PartBuilder.Cached($"annulus{r:0.#####}_{w:0.#####}", () =>
            {
                var v = new List<Vector3>();
                var t = new List<int>();
                for (int i = 0; i <= 48; i++)
                {
                    float a = i / 48f * Mathf.PI * 2f;
                    var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    v.Add(d * (r - w * 0.5f)); v.Add(d * (r + w * 0.5f));
                }
                for (int i = 0; i < 48; i++)
                {
                    // Each quad joins pair i to pair i + 1 as two triangles.
                    int j = i * 2; t.Add(j); t.Add(j + 1); t.Add(j + 2); t.Add(j + 2); t.Add(j + 1); t.Add(j + 3);
                }
                var m = new Mesh(); m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); return m;
            });
        }

        /// <summary>Glowing training marks: a ring over the grinder, a ring
        /// where the crutch goes, a ring at the tip for the twist, the crease
        /// lines and the target profile for the sprinkle.</summary>
        void BuildGuides()
        {
            // Only built when guides are requested. Every guide update returns early when this
            // root is missing.
            guideRoot = new GameObject("Guides").transform; guideRoot.SetParent(transform, false);
            var mint = AvatarMaterials.Emissive(new Color(0.55f, 1f, 0.6f), 0.9f);
            var cream = AvatarMaterials.Emissive(new Color(1f, 0.9f, 0.55f), 0.6f);
            // The grind ring floats at a fixed height over the grinder's rest point. It is hidden
            // until UpdateGuides enables it.
            grindRing = Piece(guideRoot, "GrindRing", Annulus(RollLayout.GrindRing, 0.0012f), mint, new Vector3(Layout.grinder.x, 0.0396f, Layout.grinder.y), Quaternion.identity);
            crutchMark = Piece(guideRoot, "CrutchMark", Annulus(Layout.crutchRadius * 2.2f, 0.0008f), mint, new Vector3(Layout.CrutchSpot.x, 0.0006f, Layout.CrutchSpot.y), Quaternion.identity);
            // The twist ring is placed only while twisting, by UpdateGuides.
            twistRing = Piece(guideRoot, "TwistRing", Annulus(RollLayout.TwistRing, 0.0009f), mint, Vector3.zero, Quaternion.identity);

            // the crease: two thin lines the weed is sprinkled between
            float x0 = Layout.RopeX0, x1 = Layout.RopeX1;
            // Two thin lines run over the rope's length, 0.0065 either side of the crease line.
            Box(guideRoot, "CreaseA", cream, new Vector3((x0 + x1) * 0.5f, 0.0003f, Layout.Crease - 0.0065f), new Vector3(x1 - x0, 0.0002f, 0.0004f));
            Box(guideRoot, "CreaseB", cream, new Vector3((x0 + x1) * 0.5f, 0.0003f, Layout.Crease + 0.0065f), new Vector3(x1 - x0, 0.0002f, 0.0004f));

            // The target profile: one small dot per bin beside the crease,
            // raised to the height that bin's target amount should reach.
            targetDots = new Transform[bins];
            // One dot per bin, at the bin's centre along the rope.
            for (int i = 0; i < bins; i++)
            {
                float x = Mathf.Lerp(x0, x1, (i + 0.5f) / bins);
                // The dot's height is the rope diameter at that point times sqrt(target × bins). A
                // bin whose target is an even 1/12 share gives sqrt(1) = 1, so its dot sits at the
                // full rope diameter.
                float d = Mathf.Lerp(Layout.ropeR0, Layout.ropeR1, (i + 0.5f) / bins) * 2f * Mathf.Sqrt(Layout.target[i] * bins);
                // CreatePrimitive names each dot "Sphere". UpdateGuides finds the dots by that
                // name to toggle them with the sprinkle step.
                var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                go.GetComponent<Renderer>().sharedMaterial = cream;
                go.transform.SetParent(guideRoot, false);
                go.transform.localPosition = new Vector3(x, d, Layout.Crease + 0.009f);
                go.transform.localScale = Vector3.one * 0.0016f;
                targetDots[i] = go.transform;
            }

            // Includes inactive children, so every guide mark, hidden or not, casts no shadow.
            foreach (var r in guideRoot.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // -------------------------------------------------------- state read

        public void Apply(RollState s) { state = s; hasState = true; }

        // -------------------------------------------------------- view feeding

        public void ViewPose(out Vector3 position, out Quaternion rotation, out float fov)
        {
            // Both points are in construction units and go through TransformPoint, so the view
            // follows the host's position, yaw and scale.
            var at = transform.TransformPoint(new Vector3(-0.03f, 0.012f, 0.004f));
            position = transform.TransformPoint(new Vector3(-0.03f, 0.205f, -0.155f));
            // The host's forward is used as the up vector, tilting the steep downward view toward
            // the far side of the tray.
            rotation = Quaternion.LookRotation(at - position, transform.forward);
            // Field of view in degrees for the camera that uses this pose.
            fov = 42f;
        }

        /// <summary>Where the gum strip runs along the roll, in world space,
        /// inset 4mm from each end of the paper.</summary>
        public void GumLine(out Vector3 left, out Vector3 right)
        {
            // The same depth and offset UpdateRoll uses for the gum boxes, so this line runs down
            // the middle of the visible gum strip. The depth has a floor of 0.0015.
            float half = Mathf.Max(0.0015f, roll.flatFar) * 0.5f + 0.0004f;
            float z = roll.centerZ + half;
            // Points are taken in the roll group's space, so the line follows the roll while it is
            // lifted for the lick.
            left = rollGroup.TransformPoint(new Vector3(Layout.PaperX0 - Layout.paperCenter.x + 0.004f, 0.0004f, z));
            right = rollGroup.TransformPoint(new Vector3(Layout.PaperX1 - Layout.paperCenter.x - 0.004f, 0.0004f, z));
        }

        /// <summary>The finished joint's position in world space, or this
        /// construction's while there is none.</summary>
        public Vector3 FinishPoint => finished != null ? finished.transform.position : transform.position;

        /// <summary>A finished joint starts exactly where the roll was, then
        /// lifts, turns and flies off towards the camera.  The construction
        /// removes itself shortly after.</summary>
        public void Finish(string jointId)
        {
            // A non-negative finishT switches Update to the finishing branch, and the rolling
            // state is no longer read.
            finishT = 0f;
            finished = JointModel.Create(transform, jointId, paperColor, false, false);
            // The joint's rest point is the paper's start, at the roll's radius at the paper
            // centre and on the roll's current centre line.
            var restPos = rollGroup.TransformPoint(new Vector3(Layout.PaperX0 - Layout.paperCenter.x, roll.RadiusAt(0f), roll.centerZ));
            finished.transform.position = restPos;
            // The joint's forward axis is laid along the roll group's x axis, so it lines up with
            // the roll it replaces.
            finished.transform.rotation = rollGroup.rotation * Quaternion.LookRotation(Vector3.right, Vector3.up);
            // Stored in construction space because TickFinish animates the joint's local pose as
            // offsets from this start.
            finishFrom = finished.transform.localPosition;
            finishRot = finished.transform.localRotation;
            rollGroup.gameObject.SetActive(false);
            crutch.gameObject.SetActive(false);
            if (guideRoot) guideRoot.gameObject.SetActive(false);
            // The host is destroyed 1.6 s later. TickFinish hides the joint at 1.45 s, shortly
            // before that.
            UnityEngine.Object.Destroy(gameObject, 1.6f);
        }

        /// <summary>Work in progress is simply discarded.</summary>
        public void Cancel()
        {
            // Destroying the host takes every child with it: pieces, hands, spilled crumbs and any
            // finished joint.
            UnityEngine.Object.Destroy(gameObject);
        }

        // ------------------------------------------------------ per-frame read

        void Update()
        {
            // With zero delta, such as a paused time scale, nothing advances or moves.
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            age += dt;
            // While finishing, only the joint's flight and the hands' withdrawal run.
            if (finishT >= 0f)
            {
                TickFinish(dt);
                // The hands withdraw while the finished joint moves off.
                PlaceHand(handL, false, 0, Vector3.zero, Quaternion.identity, dt);
                PlaceHand(handR, false, 0, Vector3.zero, Quaternion.identity, dt);
                return;
            }
            // Until Apply has supplied a state, the scene keeps its built pose.
            if (!hasState) return;

            // shownStep starts at -1, so the first state always starts the step timer from zero.
            if (state.step != shownStep) { shownStep = state.step; stepTimer = 0f; }
            stepTimer += dt;

            // A frame-rate independent easing factor: at 60 fps, dt of about 0.0167 gives k ≈ 1 −
            // e^−0.233 ≈ 0.21 per frame.
            float k = 1f - Mathf.Exp(-14f * dt);
            lidAngle = Mathf.Lerp(lidAngle, state.lidAngle, k);
            ground = Mathf.Lerp(ground, state.ground, k);
            cardT = Mathf.Lerp(cardT, state.card, k);
            pourLeft = Mathf.Lerp(pourLeft, state.pourLeft, k);
            // The rolled amount eases at a faster rate of 18, so the roll follows input more
            // tightly.
            rolled = Mathf.Lerp(rolled, state.rolled, 1f - Mathf.Exp(-18f * dt));
            pack = Mathf.Lerp(pack, state.pack, k);
            lickT = Mathf.Lerp(lickT, state.lickT, k);
            twist = Mathf.Lerp(twist, state.twist, k);
            twistAngle = Mathf.Lerp(twistAngle, state.twistAngle, k);
            // State bins are divided by 128, so 128 units show as 1.0. Extra state entries are
            // ignored, and bins the state lacks keep their last shown value.
            if (state.bins != null)
                for (int i = 0; i < bins && i < state.bins.Length; i++)
                    binShown[i] = Mathf.Lerp(binShown[i], state.bins[i] / 128f, 1f - Mathf.Exp(-10f * dt));

            // The crutch is updated before UpdateRoll rebuilds the roll, so on the paper it
            // follows the previous frame's roll. Hands come after, so they use this frame's.
            UpdateGrinder(dt);
            UpdateCrutch(dt);
            UpdateCrumbs(dt);
            UpdateRoll(dt, false);
            UpdateGuides();
            UpdateHands(dt);
        }

        /// <summary>
        /// The integer step is cast to the enum. Comparisons such as step &gt; RollStep.Grind
        /// depend on the enum's declared order.
        /// </summary>
        RollStep Step => (RollStep)state.step;
        /// <summary>
        /// The cursor is a 2D point whose x and y are the construction's x and z.
        /// </summary>
        Vector3 Cursor3(float y) => new Vector3(state.cursor.x, y, state.cursor.y);

        void UpdateGrinder(float dt)
        {
            var step = Step;

            // buds
            for (int i = 0; i < buds.Length; i++)
            {
                // Buds already cleared to null are skipped.
                if (buds[i] == null) continue;
                // Each bud starts moving 0.1 + 0.14·i seconds into the grind and travels for 0.42
                // s: bud 0 from 0.10 to 0.52 s, bud 1 from 0.24 to 0.66 s.
                float t = step == RollStep.Grind ? Mathf.Clamp01((stepTimer - 0.1f - i * 0.14f) / 0.42f) : 1f;
                var from = BudRest(i);
                var wornDown = new Vector3(Layout.grinder.x + (i - 0.5f) * 0.01f, 0.027f, Layout.grinder.y + (i - 0.5f) * 0.006f);
                // Smoothstep easing of the travel fraction.
                float curve = t * t * (3f - 2f * t);
                // The bud moves from its rest to a point inside the grinder on a sine arc peaking
                // 0.045 up at the middle of its travel.
                buds[i].localPosition = Vector3.Lerp(from, wornDown, curve) + Vector3.up * (Mathf.Sin(curve * Mathf.PI) * 0.045f);
                buds[i].localRotation = Quaternion.Slerp(Quaternion.Euler(84f, 40f + i * 110f, 0f), Quaternion.Euler(20f, 40f + i * 110f, 0f), curve);
                // Buds are hidden after 0.85 s of grinding and in every later step. The test
                // switches only when the active state disagrees with that.
                bool onFloor = step > RollStep.Grind || stepTimer > 0.85f;
                if (buds[i].gameObject.activeSelf == onFloor) buds[i].gameObject.SetActive(!onFloor);
            }

            // position: at its rest, then over the cursor for the pour
            var target = new Vector3(Layout.grinder.x, 0f, Layout.grinder.y);
            // The grinder tips only after 0.35 s of the sprinkle step: fully while pouring, 30%
            // otherwise. It moves at 3 units of tilt per second, so a full tip takes about a third
            // of a second.
            float tilt = 0f;
            bool tipping = step == RollStep.Sprinkle && stepTimer > 0.35f;
            if (tipping) tilt = state.pouring ? 1f : 0.3f;
            grinderTilt = Mathf.MoveTowards(grinderTilt, tilt, dt * 3f);

            // Tipped about its mouth, so the mouth stays over the cursor.
            float tilted = grinderTilt * grinderTilt * (3f - 2f * grinderTilt);
            // While pouring, a 30 rad/s wobble of ±3.5 degrees is added, with 40% of it also about
            // Z.
            float shake = state.pouring ? Mathf.Sin(age * 30f) * 3.5f : 0f;
            // A full tilt tips the grinder 112 degrees about X.
            var rotation = Quaternion.Euler(-112f * tilted + shake, 0f, shake * 0.4f);
            if (tipping)
            {
                // The mouth is the top of the body. Subtracting its rotated offset puts the mouth
                // above the cursor, 0.030 up when level and 0.018 up when fully tipped.
                var mouth = new Vector3(0f, RollLayout.BodyH, 0f);
                target = Cursor3(0.018f + 0.012f * (1f - tilted)) - rotation * mouth;
            }
            // A 0.06 s smoothing time while tipping keeps the mouth close to the cursor. A looser
            // 0.2 s is used when returning to rest.
            grinderPos = Vector3.SmoothDamp(grinderPos, target, ref grinderVel, tipping ? 0.06f : 0.2f, float.PositiveInfinity, dt);
            grinder.localPosition = grinderPos;
            grinder.localRotation = rotation;

            // lid: goes on during the grind and stays on from the crutch on,
            // lying beside the grinder while the weed is poured
            float closed = step == RollStep.Grind && stepTimer > 0.75f || step == RollStep.Crutch || step >= RollStep.Roll ? 1f : 0f;
            // The cup's mouth in construction space, computed from the grinder's current pose so
            // the lid lands on it wherever the grinder is.
            var cupHere = base.transform.InverseTransformPoint(grinder.TransformPoint(new Vector3(0f, RollLayout.BodyH, 0f)));
            // The lid takes the grinder's rotation, expressed relative to the host, then turns by
            // -lidAngle about its own Y so it shows the grinding twist.
            var onCup = Quaternion.Inverse(transform.rotation) * grinder.rotation * Quaternion.Euler(0f, -lidAngle, 0f);
            var rest = new Vector3(Layout.lidRest.x, RollLayout.LidH, Layout.lidRest.y);
            var beside = Quaternion.Euler(180f, 0f, 0f);
            // The blend moves over 0.4 s toward closed or open and is then smoothstepped.
            lidBlend = Mathf.MoveTowards(lidBlend, closed, dt / 0.4f);
            var blend = lidBlend * lidBlend * (3f - 2f * lidBlend);
            // The lid hops up to 0.05 at the midpoint of its trip between the tray and the cup.
            float half = Mathf.Sin(blend * Mathf.PI);
            lid.localPosition = Vector3.Lerp(rest, cupHere, blend) + Vector3.up * (half * 0.05f);
            lid.localRotation = Quaternion.Slerp(beside, onCup, blend);

            // heaps in the teeth
            float dome = step == RollStep.Sprinkle ? Mathf.Max(0.04f, pourLeft) : step == RollStep.Crutch ? 1f : step == RollStep.Grind ? ground : 0.04f;
            // Heaps keep a 55% minimum width and a 0.02 minimum height, so even an emptied chamber
            // shows a thin layer.
            foreach (var heap in heaps)
            {
                heap.localScale = new Vector3(Mathf.Lerp(0.55f, 1f, dome), Mathf.Max(0.02f, dome), Mathf.Lerp(0.55f, 1f, dome));
            }

            // crumbs
            if (state.pouring)
            {
                // Crumbs are owed at 26 per second. At 60 fps that is about 0.43 per frame, so one
                // falls every two or three frames, with at most 50 in flight.
                crumbDebt += dt * 26f;
                while (crumbDebt >= 1f && crumbs.Count < 50)
                {
                    crumbDebt -= 1f;
                    SpawnCrumb(false);
                }
            }
            // One resting crumb is spawned per frame when the spill value has risen by more than
            // 0.012 since the last one, up to 70 in total.
            if (state.spill > lastSpill + 0.012f && spillCrumbs < 70)
            {
                lastSpill = state.spill;
                SpawnCrumb(true);
            }
        }

        void SpawnCrumb(bool stays)
        {
            // With two strains, each crumb picks one at even odds.
            string strain = strainB != null && UnityEngine.Random.value < 0.5f ? strainB : strainA;
            // Spawned within ±0.01 of a point 0.03 above the grinder's origin, in the grinder's
            // tilted frame, then converted to construction space.
            var at = base.transform.InverseTransformPoint(grinder.TransformPoint(new Vector3(UnityEngine.Random.Range(-0.01f, 0.01f), 0.03f, UnityEngine.Random.Range(-0.01f, 0.01f))));
            var t = WeedModels.Place(base.transform, stays ? "Spill" : "Crumb", WeedModels.Pinch(strain, UnityEngine.Random.Range(0, 4)), strain, at, UnityEngine.Random.rotation, 1f);
            if (stays) spillCrumbs++;
            // Each crumb starts with a small random sideways velocity and a slight downward one,
            // in construction units per second.
            crumbs.Add(new Crumb { t = t, v = new Vector3(UnityEngine.Random.Range(-0.01f, 0.01f), -0.01f, UnityEngine.Random.Range(-0.01f, 0.01f)), stays = stays });
        }

        void UpdateCrumbs(float dt)
        {
            // Iterating backwards keeps indices valid while landed crumbs are removed.
            for (int i = crumbs.Count - 1; i >= 0; i--)
            {
                var c = crumbs[i];
                // A crumb whose object has been destroyed is dropped from the list.
                if (c.t == null) { crumbs.RemoveAt(i); continue; }
                // Gravity of 1.6 construction units per second squared.
                c.v += Vector3.down * (1.6f * dt);
                var p = c.t.localPosition + c.v * dt;
                c.t.Rotate(UnityEngine.Random.insideUnitSphere * (500f * dt));
                // Spill crumbs rest at 0.0012. Falling crumbs vanish at 0.006, roughly where the
                // heap or rope catches them.
                float floor = c.stays ? 0.0012f : 0.006f;
                if (p.y <= floor)
                {
                    crumbs.RemoveAt(i);
                    // A landed spill crumb stays as a child of the host and is no longer
                    // simulated.
                    if (c.stays) c.t.localPosition = new Vector3(p.x, floor, p.z);
                    else UnityEngine.Object.Destroy(c.t.gameObject);
                }
                else
                {
                    c.t.localPosition = p;
                    // Crumb is a struct, so the updated velocity must be written back to the list.
                    crumbs[i] = c;
                }
            }
        }

        void UpdateCrutch(float dt)
        {
            var step = Step;
            // Card progress: the smoothed card value during the crutch step, 1 after it, 0 before.
            float a = step == RollStep.Crutch ? cardT : step > RollStep.Crutch ? 1f : 0f;
            // The card disappears once it is essentially fully rolled.
            bool cardShown = a < 0.999f;
            if (card.gameObject.activeSelf != cardShown) card.gameObject.SetActive(cardShown);
            if (cardShown)
            {
                // The card narrows from its near edge as it is rolled up.
                float folded = 0.05f * (1f - a);
                // The card's width is 0.05·(1 − a), re-centred so one edge stays at +0.025. At a =
                // 0.5 the card is 0.025 wide and spans 0 to 0.025.
                cardFlat.localPosition = new Vector3(0.025f - folded * 0.5f, 0.0002f, 0f);
                // The width never drops below one paper thickness, so the scale never reaches
                // zero.
                cardFlat.localScale = new Vector3(Mathf.Max(PaperThickness, folded), 0.0004f, Layout.crutchLength);
            }

            // The crutch grows as the card is rolled into it.
            float scale = Mathf.Lerp(0.12f, 1f, Mathf.Sqrt(a));

            // The crutch's target pose depends on the step and the crutch step's phase.
            Vector3 target;
            Quaternion rot;
            // While the card rolls, the crutch rides the card's moving free edge: its x runs from
            // cardRest.x − 0.025 at a = 0 to +0.025 at a = 1.
            if (step < RollStep.Crutch || (step == RollStep.Crutch && state.phase == 0))
            {
                target = new Vector3(Layout.cardRest.x - 0.025f + 0.05f * a, Layout.crutchRadius * scale, Layout.cardRest.y);
                rot = Quaternion.identity;
            }
            else if (step == RollStep.Crutch)
            {
                // In the crutch step's later phase the state's crutch point is used directly as a
                // construction-space position.
                target = state.crutch;
                rot = Quaternion.LookRotation(Vector3.right, Vector3.up);
            }
            else
            {
                // On the paper, following the roll.
                target = base.transform.InverseTransformPoint(rollGroup.TransformPoint(new Vector3(Layout.CrutchSpot.x - Layout.paperCenter.x, roll.RadiusAt(Layout.CrutchSpot.x - Layout.paperCenter.x), roll.centerZ)));
                // On the paper the crutch points along the roll group's x axis, expressed relative
                // to the host, so it turns with the lifted roll.
                rot = Quaternion.Inverse(transform.rotation) * rollGroup.rotation * Quaternion.LookRotation(Vector3.right, Vector3.up);
            }

            // From the roll step on, k = 1, so the crutch snaps to the roll every frame instead of
            // lagging behind it.
            float k = step >= RollStep.Roll ? 1f : 1f - Mathf.Exp(-16f * dt);
            crutchPos = Vector3.Lerp(crutchPos, target, k);
            crutch.localPosition = crutchPos;
            crutch.localRotation = Quaternion.Slerp(crutch.localRotation, rot, k);
            crutch.localScale = new Vector3(scale, scale, 1f);
            // The crutch is shown from the crutch step on, and earlier only once the card has
            // started rolling.
            bool crutchShown = step > RollStep.Grind || a > 0.02f;
            if (crutch.gameObject.activeSelf != crutchShown) crutch.gameObject.SetActive(crutchShown);
        }

        // ------------------------------------------------------------ roll

        float RopeRadius(float x) => Mathf.Lerp(Layout.ropeR0, Layout.ropeR1, Mathf.InverseLerp(Layout.RopeX0, Layout.RopeX1, x));

        /// <summary>Amount sprinkled at an x, interpolated between bins.</summary>
        float AmountAt(float x)
        {
            // Converts x to a bin coordinate whose integer values are bin centres. At the rope's
            // start f = −0.5, which clamps to bin 0 with weight 0, and mid-bin 3 gives exactly bin
            // 3.
            float f = Mathf.InverseLerp(Layout.RopeX0, Layout.RopeX1, x) * bins - 0.5f;
            int a = Mathf.Clamp(Mathf.FloorToInt(f), 0, bins - 1);
            int b = Mathf.Clamp(a + 1, 0, bins - 1);
            return Mathf.Lerp(binShown[a], binShown[b], Mathf.Clamp01(f - a));
        }

        /// <summary>The roll's core radius at a local x: the crutch's radius
        /// before the rope starts, and past it the rope's radius scaled by the
        /// square root of the amount sprinkled there and loosened until the
        /// pack is done.</summary>
        float CoreRadius(float xLocal)
        {
            // Converts from roll-group x to construction x, where the rope bounds are defined.
            float x = xLocal + Layout.paperCenter.x;
            if (x < Layout.RopeX0) return Layout.crutchRadius;
            // The amount is clamped to 0.5–1.8, so an empty stretch still keeps sqrt(0.5) ≈ 71% of
            // the rope radius.
            float amount = Mathf.Clamp(AmountAt(x), 0.5f, 1.8f);
            // The looseness starts at 1.3 and falls to 1 as packing completes: at an amount of 1
            // and pack 0, the core is 1.3 × the rope radius.
            float looseness = Mathf.Lerp(1.3f, 1f, pack);
            return RopeRadius(x) * Mathf.Sqrt(amount) * looseness;
        }

        void UpdateRoll(float dt, bool force)
        {
            var step = Step;
            float width = Layout.paperWidth;
            // The rolled width is 0 before the roll step, and afterwards at most 99% of the paper
            // width.
            float wantedRolled = step >= RollStep.Roll ? Mathf.Clamp(rolled, 0f, 0.99f) * width : 0f;
            // The mesh is rebuilt only past small thresholds or while actively rolling. The
            // builtRolled and builtPack fields record what the current mesh shows.
            if (force || Mathf.Abs(wantedRolled - builtRolled) > 0.00002f || Mathf.Abs(pack - builtPack) > 0.002f || step == RollStep.Roll)
            {
                // Rebuilt when the roll or the pack has moved, and every frame
                // while rolling.
                roll = paper.Build(wantedRolled, PaperThickness, CoreRadius);
                builtRolled = wantedRolled;
                builtPack = pack;
            }

            float cz = roll.centerZ;

            // rope visibility by how much each bin has got
            for (int i = 0; i < bins; i++)
            {
                // The shown amount is capped at 1.8 before scaling.
                float a = Mathf.Clamp(binShown[i], 0f, 1.8f);
                // Weed shows on the paper from the sprinkle on.
                float onRope = step >= RollStep.Sprinkle ? a : 0f;
                // Every strain's slice in the bin takes the same scale.
                foreach (var p in ropeParts[i])
                {
                    // Height goes with the square root of the amount and width with 0.5–1.1 of its
                    // root, capped at 1.4. An amount of 1 gives (1, 1, 1.1), and 0.25 gives (1,
                    // 0.5, 0.8).
                    var target = onRope <= 0.01f ? new Vector3(1f, 0f, 0f) : new Vector3(1f, Mathf.Sqrt(onRope), Mathf.Lerp(0.5f, 1.1f, Mathf.Sqrt(Mathf.Min(onRope, 1.4f))));
                    // A forced pass snaps the scales. Otherwise they ease at rate 14.
                    p.localScale = Vector3.Lerp(p.localScale, target, force ? 1f : 1f - Mathf.Exp(-14f * dt));
                }
            }
            // Before rolling the rope lies 25% wider; once rolling, the pack
            // presses it from 1.3 down to 1.
            float packScale = step >= RollStep.Roll ? Mathf.Lerp(1.3f, 1f, pack) : 1.25f;
            // The rope follows the roll's centre line across the paper as the paper wraps.
            ropeRoot.localPosition = new Vector3(Layout.RopeX0 - Layout.paperCenter.x, 0f, cz);
            // Before rolling, only the width is widened by 25%. From the roll step on, both height
            // and width take the pack scale.
            ropeRoot.localScale = new Vector3(1f, step >= RollStep.Roll ? packScale : 1f, step >= RollStep.Roll ? packScale : 1.25f);

            // the lick: the roll is lifted and turned up off the board
            float tLift = step == RollStep.Lick ? 1f : 0f;
            // The lift eases over about 0.28 s. A forced pass feeds a full second, so it settles
            // immediately.
            lift = Mathf.SmoothDamp(lift, tLift, ref liftVel, 0.28f, float.PositiveInfinity, force ? 1f : dt);
            // The roll's radius at the paper centre serves as the height of the axis the lift
            // turns about.
            var curl = roll.RadiusAt(0f);
            // A full lift pitches the roll 105 degrees about X.
            var posedRot = Quaternion.Euler(-105f * lift, 0f, 0f);
            // The lifted axis position, a fixed height up and toward the viewer from the paper
            // centre, plus the roll's current z offset.
            var raised = new Vector3(Layout.paperCenter.x, RollLayout.LiftHeight, Layout.paperCenter.y + RollLayout.LiftToward + cz);
            // shift the group so the roll stays on its anchor while it rises
            var anchor = new Vector3(Layout.paperCenter.x, 0f, Layout.paperCenter.y);
            // The rotation pivots about the roll's axis point (0, curl, cz). Subtracting the
            // rotated pivot keeps that point on axisAt, which moves from the resting anchor to
            // raised as lift goes from 0 to 1.
            var axisAt = Vector3.Lerp(anchor + new Vector3(0f, curl, cz), raised, lift);
            // The rotation is set first. The position below then cancels the rotated pivot offset.
            rollGroup.localRotation = posedRot;
            rollGroup.localPosition = axisAt - posedRot * new Vector3(0f, curl, cz);

            // gum: a strip along the paper's free edge, from late in the roll
            bool gumVisible = step >= RollStep.Lick && step <= RollStep.Twist || step == RollStep.Roll && rolled > 0.8f;
            // Matches GumLine: the gum is as wide as the roll's flat far part, at least 0.0015.
            float depth = Mathf.Max(0.0015f, roll.flatFar);
            for (int i = 0; i < GumSegments; i++)
            {
                var g = gum[i];
                // The active state is toggled only on change, and hidden boxes skip the placement
                // below.
                if (g.gameObject.activeSelf != gumVisible) g.gameObject.SetActive(gumVisible);
                if (!gumVisible) continue;
                float fracLength = (i + 0.5f) / GumSegments;
                // Box i is centred at the (i + 0.5)/16 point along the paper, measured from the
                // paper's start in roll-group space.
                float x = Layout.PaperX0 - Layout.paperCenter.x + Layout.paperLength * fracLength;
                g.transform.localPosition = new Vector3(x, 0.00035f, cz + depth * 0.5f + 0.0004f);
                // Each box is 0.1% longer than its share, so neighbours overlap slightly with no
                // gaps.
                g.transform.localScale = new Vector3(Layout.paperLength / GumSegments * 1.001f, 0.00012f, depth);
                // Bit i of the state's wet mask selects the wet material for box i.
                bool wet = (state.wet & (1 << i)) != 0;
                var m = wet ? gumWet : gumDry;
                // The material is reassigned only when it changes.
                if (g.sharedMaterial != m) g.sharedMaterial = m;
            }

            // twist last
            float twistAmount = step == RollStep.Twist ? twist : step > RollStep.Twist ? 1f : 0f;
            // The tip sits 0.0015 inside the paper's far end, on top of the roll's radius there.
            tipPivot.localPosition = new Vector3(Layout.PaperX1 - Layout.paperCenter.x - 0.0015f, roll.RadiusAt(Layout.PaperX1 - Layout.paperCenter.x), cz);
            // The pivot's forward is turned along +x, out past the paper end, and it spins about
            // that axis by the twist angle.
            tipPivot.localRotation = Quaternion.LookRotation(Vector3.right, Vector3.up) * Quaternion.Euler(0f, 0f, twistAngle);
            // Forward scale grows with the twist amount, stretching the twist out of the paper
            // end. At 0.01 or below it is hidden.
            tipPivot.localScale = twistAmount <= 0.01f ? Vector3.zero : new Vector3(1f, 1f, twistAmount);
        }

        // --------------------------------------------------------- guides

        void UpdateGuides()
        {
            // Without guides there is nothing to update.
            if (guideRoot == null) return;
            var step = Step;
            // The grind ring appears only after 0.8 s of grinding, and the crutch mark only during
            // the crutch step.
            SetActive(grindRing, step == RollStep.Grind && stepTimer > 0.8f);
            SetActive(crutchMark, step == RollStep.Crutch);
            bool sprinkling = step == RollStep.Sprinkle;
            // Crease lines and the target dots, found by name, show only during the sprinkle.
            foreach (Transform child in guideRoot)
                if (child.name.StartsWith("Crease") || child.name == "Sphere") SetActive(child, sprinkling);
            // The twist ring hangs over the tip while twisting.
            bool twisting = step == RollStep.Twist;
            // While twisting, the ring hangs at 2.2 far-rope radii above the tip spot.
            SetActive(twistRing, twisting);
            if (twisting) twistRing.localPosition = new Vector3(Layout.TipSpot.x, Layout.ropeR1 * 2.2f, Layout.TipSpot.y);
            // the grinder ring sits over its corner, clear of the heap
            if (step == RollStep.Grind && grindRing != null) grindRing.localPosition = new Vector3(Layout.grinder.x, 0.0396f, Layout.grinder.y);
        }

        static void SetActive(Transform t, bool on)
        {
            // Changes only on mismatch and ignores null, so callers may pass guide marks that were
            // never built.
            if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
        }

        // ----------------------------------------------------------- hands

        static Mesh WristMesh()
        {
            // One wrist mesh is cached for all instances. Its rings taper from an oval at z =
            // 0.004 to a point at z = −0.0375.
            return PartBuilder.Cached("roll_wrist", () =>
            {
                // A wrist along -Z that stands in for the hidden forearm,
                // narrowing to a point.
                var rings = new List<Ring>
                {
                    new Ring( 0.004f, 0.0212f, 0.0106f, 0f, 0f),
                    new Ring(-0.012f, 0.0206f, 0.0112f, 0f, 0f),
                    new Ring(-0.024f, 0.0188f, 0.0106f, 0f, 0f),
                    new Ring(-0.031f, 0.0155f, 0.0088f, 0f, 0f),
                    new Ring(-0.0355f, 0.009f, 0.0055f, 0f, 0f),
                    new Ring(-0.0375f, 0.0005f, 0.0005f, 0f, 0f),
                };
                return Loft.Transform(Loft.Build(rings, 20, 1f, 1f, true, true, "RollWrist"), Matrix4x4.Rotate(Quaternion.Euler(90f, 0f, 0f)));
            });
        }

        /// <summary>
        /// Points off the view, back 0.3 and to either side, where hands rest hidden and from which
        /// they enter.
        /// </summary>
        Vector3 HandAway(bool left) => new Vector3(left ? -0.14f : 0.16f, 0.07f, -0.3f);

        void PlaceHand(HandModel hand, bool active, int finger, Vector3 tipTarget, Quaternion rotation, float dt)
        {
            if (!active)
            {
                // A hand that is already hidden stays put.
                if (!hand.gameObject.activeSelf) return;
                var away = HandAway(hand == handL);
                // The hand eases away at rate 6 and is hidden once within 0.02 (squared distance
                // 0.0004) of its away point.
                hand.transform.localPosition = Vector3.Lerp(hand.transform.localPosition, away, 1f - Mathf.Exp(-6f * dt));
                if ((hand.transform.localPosition - away).sqrMagnitude < 0.0004f) hand.gameObject.SetActive(false);
                return;
            }
            // A newly shown hand starts from its away point with the target rotation, so it slides
            // in rather than appearing in place.
            if (!hand.gameObject.activeSelf) { hand.gameObject.SetActive(true); hand.transform.localPosition = HandAway(hand == handL); hand.transform.localRotation = rotation; }
            float k = 1f - Mathf.Exp(-16f * dt);
            hand.transform.localRotation = Quaternion.Slerp(hand.transform.localRotation, rotation, k);
            // Fingertip is in world space; bring it into this construction's.
            var tip = transform.InverseTransformPoint(hand.Fingertip(finger));
            // The rotation is updated before the fingertip is read. The whole hand then moves so
            // the chosen fingertip converges on the target, whatever the hand's pose.
            hand.transform.localPosition += (tipTarget - tip) * k;
        }

        /// <summary>A working position on top of the roll at the given x (local
        /// to this construction), raised by 'up' and swung across by 'across',
        /// both in roll radii.</summary>
        Vector3 OnRoll(float x, float up, float across)
        {
            // Converts to roll-group x, where the roll's radius profile is defined.
            float r = x - Layout.paperCenter.x;
            float R = roll.RadiusAt(r);
            // Offsets are in multiples of the local radius: with R = 0.004, up = 0.6 puts the
            // point at y = 0.0064.
            var local = new Vector3(r, R + up * R, roll.centerZ + across * R);
            // Going through the roll group and then back into host space includes the lift's
            // rotation and shift.
            return transform.InverseTransformPoint(rollGroup.TransformPoint(local));
        }

        void UpdateHands(float dt)
        {
            var step = Step;
            // This turns roll-relative hand directions into the host's frame, so the roll-step
            // hands turn with the roll group.
            var toLocal = Quaternion.Inverse(transform.rotation) * rollGroup.rotation;

            switch (step)
            {
                case RollStep.Grind:
                {
                    // The right hand turns the lid once it is on.
                    bool onLid = stepTimer > 0.85f;
                    // The hand swings back and forth with the lid: sin(lidAngle/2) × 22 degrees,
                    // so a lid angle of 180 gives the full 22.
                    float angle = Mathf.Sin(lidAngle * Mathf.Deg2Rad * 0.5f) * 22f;
                    var turned = Quaternion.Euler(0f, angle, 0f);
                    // The grip point is 0.0238 out from the lid's axis, turned with the swing.
                    var hold = turned * new Vector3(0f, 0f, 0.0238f);
                    handR.SetPose(HandPose.Flat, false);
                    // The right hand's finger 1 rests on the lid top and comes in only once the
                    // lid is on.
                    PlaceHand(handR, onLid, 1, new Vector3(Layout.grinder.x, 0.044f, Layout.grinder.y) + hold, turned * Quaternion.LookRotation(new Vector3(-0.1f, -0.12f, 1f).normalized, Vector3.up), dt);
                    PlaceHand(handL, false, 0, Vector3.zero, Quaternion.identity, dt);
                    break;
                }
                case RollStep.Crutch:
                {
                    handR.SetPose(HandPose.Pinch, false);
                    // The right hand pinches just above the crutch, following its current local
                    // position.
                    var grip = crutch.localPosition + new Vector3(0f, Layout.crutchRadius * 1.1f, 0f);
                    PlaceHand(handR, true, 0, grip, Quaternion.LookRotation(new Vector3(-0.25f, -0.55f, 1f), Vector3.up), dt);
                    handL.SetPose(HandPose.Flat, false);
                    // The left hand's finger 1 holds the card flat only during the crutch step's
                    // first phase.
                    PlaceHand(handL, state.phase == 0, 1, new Vector3(Layout.cardRest.x + 0.02f, 0.004f, Layout.cardRest.y - 0.004f), Quaternion.LookRotation(new Vector3(0.35f, -0.25f, 1f), Vector3.up), dt);
                    break;
                }
                case RollStep.Sprinkle:
                {
                    // The grinder pours on its own, so both hands withdraw.
                    PlaceHand(handR, false, 0, Vector3.zero, Quaternion.identity, dt);
                    PlaceHand(handL, false, 0, Vector3.zero, Quaternion.identity, dt);
                    break;
                }
                case RollStep.Roll:
                {
                    handL.SetPose(HandPose.Pinch, false); handR.SetPose(HandPose.Pinch, false);
                    // Both pinch directions are mirrored and turned with the roll group.
                    var relL = toLocal * Quaternion.LookRotation(new Vector3(0.8f, -0.35f, 0.55f), new Vector3(0f, 1f, 0.2f));
                    var relR = toLocal * Quaternion.LookRotation(new Vector3(-0.8f, -0.35f, 0.55f), new Vector3(0f, 1f, 0.2f));
                    // The hands pinch 0.006 inside each end of the rope, 0.6 radii above and 0.9
                    // radii across the roll.
                    PlaceHand(handL, true, 0, OnRoll(Layout.RopeX0 + 0.006f, 0.6f, 0.9f), relL, dt);
                    PlaceHand(handR, true, 0, OnRoll(Layout.RopeX1 - 0.006f, 0.6f, 0.9f), relR, dt);
                    break;
                }
                case RollStep.Lick:
                case RollStep.Twist:
                {
                    bool twisting = step == RollStep.Twist;
                    handL.SetPose(HandPose.Pinch, false); handR.SetPose(HandPose.Pinch, false);
                    var relL = Quaternion.LookRotation(new Vector3(0.8f, -0.35f, 0.55f), new Vector3(0f, 1f, 0.2f));
                    // While twisting, the right hand rocks as a sawtooth from −30 to +30 degrees
                    // as the twist angle advances 60 degrees.
                    var relR = Quaternion.Euler(0f, 0f, twisting ? Mathf.Repeat(twistAngle, 60f) - 30f : 0f) * Quaternion.LookRotation(new Vector3(-0.85f, -0.3f, 0.5f), new Vector3(0f, 1f, 0.3f));
                    PlaceHand(handL, true, 0, OnRoll(Layout.PaperX0 + 0.004f, 0.5f, 1.05f), relL, dt);
                    // The right hand moves from the rope's end to just past the paper's end when
                    // twisting starts.
                    PlaceHand(handR, true, 0, OnRoll(twisting ? Layout.PaperX1 + 0.003f : Layout.RopeX1 - 0.003f, 0.5f, 1.05f), relR, dt);
                    break;
                }
                default:
                    // Any step not listed above withdraws both hands.
                    PlaceHand(handL, false, 0, Vector3.zero, Quaternion.identity, dt);
                    PlaceHand(handR, false, 0, Vector3.zero, Quaternion.identity, dt);
                    break;
            }
        }

        // ------------------------------------------------------- finished

        void TickFinish(float dt)
        {
            // Time advances even when no joint was made, so the timing stays consistent.
            finishT += dt;
            if (finished == null) return;
            // The rise lasts 0.45 s, eased out.
            float a = Mathf.Clamp01(finishT / 0.45f);
            // ease out into its new rest
            float e = 1f - (1f - a) * (1f - a);
            // The joint lifts by 0.045 and backs off by 0.01 in construction units.
            var restLocal = finishFrom + new Vector3(0f, 0.045f * e, -0.01f * e);
            // The joint pitches by −12 degrees and rolls 30 degrees about its forward axis as it
            // rises.
            var rot = finishRot * Quaternion.Euler(-12f * e, 0f, 0f) * Quaternion.AngleAxis(e * 30f, Vector3.forward);

            // The last stretch: fly towards the camera, shrink and vanish.
            float hide = Mathf.Clamp01((finishT - 0.9f) / 0.55f);
            // Without a main camera, the joint stays at its risen pose until it is hidden.
            var cam = Camera.main;
            if (hide > 0f && cam != null)
            {
                // The target is 0.35 ahead of the camera, 0.3 down and 0.18 to its left, in world
                // units, converted to construction space.
                var to = base.transform.InverseTransformPoint(cam.transform.position + cam.transform.forward * 0.35f - cam.transform.up * 0.3f - cam.transform.right * 0.18f);
                // A quadratic ease in speeds the flight up toward the camera.
                float h = hide * hide;
                finished.transform.localPosition = Vector3.Lerp(restLocal, to, h);
                // The joint shrinks to 40% on arrival.
                finished.transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.4f, h);
            }
            else
            {
                finished.transform.localPosition = restLocal;
            }
            finished.transform.localRotation = rot;
            // Hidden at finishT ≥ 1.45 s, before the host is destroyed at 1.6 s.
            if (hide >= 1f) finished.gameObject.SetActive(false);
        }

        // ----------------------------------------------------------- state

        const int bins = 12;

        /// <summary>
        /// Set once in Build. It decides whether the guide marks exist.
        /// </summary>
        bool guides;
        string strainA, strainB;
        Color paperColor;

        /// <summary>
        /// Scene transforms created in Build and moved each frame. The lid is parented to the
        /// construction, not the grinder.
        /// </summary>
        Transform grinder, lid, crutch, card, cardFlat;
        Transform rollGroup, ropeRoot, tipPivot;
        Transform guideRoot, grindRing, crutchMark, twistRing;
        Transform[] targetDots;
        Transform[] buds;
        Renderer[] gum;
        Material gumDry, gumWet;
        /// <summary>
        /// The paper mesh builder. Its result is held in roll, which the crutch, gum line, finish
        /// and hands read.
        /// </summary>
        PaperRollMesh paper;
        /// <summary>
        /// The latest roll build: the radius along x, the centre z and the flat far width.
        /// </summary>
        PaperRollMesh.Result roll;
        HandModel handL, handR;
        JointModel finished;

        /// <summary>
        /// The latest state given to Apply. Its smoothed copies below are what is actually shown.
        /// </summary>
        RollState state;
        bool hasState;
        /// <summary>
        /// stepTimer counts seconds since the current step began. age counts all seconds and drives
        /// the pour shake.
        /// </summary>
        float stepTimer, age;
        /// <summary>
        /// Eased copies of the state values, each updated in Update before the Update* methods run.
        /// </summary>
        float lidAngle, ground, cardT, pack, lickT, twist, twistAngle;
        float grinderTilt;
        Vector3 grinderPos, grinderVel;
        Vector3 crutchPos;
        float lift, liftVel;
        Vector3 finishFrom;
        Quaternion finishRot;
        /// <summary>
        /// The number of resting spill crumbs spawned, capped at 70.
        /// </summary>
        int spillCrumbs;
        /// <summary>
        /// crumbDebt holds the fractional crumbs owed while pouring. lastSpill is the spill value
        /// at the last resting crumb.
        /// </summary>
        float crumbDebt, lastSpill;
        /// <summary>
        /// Lid progress from 0 (resting beside) to 1 (on the cup), before smoothstep.
        /// </summary>
        float lidBlend;

        /// <summary>
        /// One heap transform per strain inside the grinder, scaled together each frame.
        /// </summary>
        readonly List<Transform> heaps = new List<Transform>();
        /// <summary>
        /// One list per bin, holding that bin's rope slice for each strain.
        /// </summary>
        readonly List<Transform>[] ropeParts = new List<Transform>[bins];
        /// <summary>
        /// −1 matches no step, so the first state resets the step timer.
        /// </summary>
        int shownStep = -1;
        /// <summary>
        /// The pour starts full, and the shown roll starts slightly above zero.
        /// </summary>
        float pourLeft = 1f, rolled = 0.02f;
        /// <summary>
        /// Values are amounts where 1.0 is 128 units of a state bin.
        /// </summary>
        readonly float[] binShown = new float[bins];
        /// <summary>
        /// A negative value means not finishing. Finish sets it to 0.
        /// </summary>
        float finishT = -1f;
        /// <summary>
        /// −1 differs from any real build, so the first comparison in UpdateRoll already sees a
        /// change.
        /// </summary>
        float builtRolled = -1f, builtPack = -1f;

        /// <summary>
        /// Crumbs still falling. Landed spill crumbs leave this list but stay in the scene.
        /// </summary>
        readonly List<Crumb> crumbs = new List<Crumb>();
        /// <summary>
        /// A falling crumb: its transform, its velocity in construction units per second, and
        /// whether it stays on landing.
        /// </summary>
        struct Crumb { public Transform t; public Vector3 v; public bool stays; }
    }
}
