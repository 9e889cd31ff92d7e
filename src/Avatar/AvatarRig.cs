/*
 * Builds a humanoid from primitives, cached meshes and shared materials, then animates it every
 * frame. Build creates the object and calls Make, which assembles the hierarchy from an AvatarLook
 * and fills the joint array, body pivot and smoke puff that Pose reads. Each frame Pose rebuilds a
 * rest pose as goals and lays sitting, emote and smoking goals over it in that order, so later
 * layers win on shared joints. It then eases the stored angles towards those goals. Smoking runs
 * either as a timed sequence from StartSmoke or as a held BeginDraw/EndDraw pair. Both raise
 * SmokeStage and share the exhale puff.
 */
using System;
using UnityEngine;

namespace WeedGame.Avatar
{
    /// <summary>
    /// A code-built humanoid facing +Z with its feet at the origin: body, head, arms with hands,
    /// legs, hair, hat, glasses, neck piece and outfit from the look. Update poses the joints for
    /// sitting, emotes and smoking on simple timers.
    /// </summary>
    public class AvatarRig : MonoBehaviour
    {
        /// <summary>Emote lengths in seconds by id; 0 marks an id with no emote.</summary>
        static readonly float[] EmoteLength = { 0f, 2.2f, 4f, 2f, 1.8f, 1.6f, 2.2f, 2.4f, 2f, 0f, 2.4f };
        /// <summary>
        /// Seconds after StartSmoke: stage 1 starts at 1.15, the exhale at 3 and IsSmoking clears
        /// at 4.5. The arm stays raised while the timer is below 3.
        /// </summary>
        const float InhaleAt = 1.15f, ExhaleAt = 3f, SmokeEnd = 4.5f;

        /// <summary>
        /// Read on every Pose call, so setting it takes effect on the next frame and eases in.
        /// </summary>
        public bool Sitting { get; set; }
        public int EmoteId { get; private set; }
        public bool IsSmoking { get; private set; }
        public int SmokeKind { get; private set; }
        /// <summary>
        /// The right hand, assigned in Make when the side loop reaches i == 1.
        /// </summary>
        public Transform HandR { get; private set; }
        /// <summary>
        /// ApplyVisibility hides everything under this pivot in local view: face, hair, hat,
        /// glasses and the smoke puff.
        /// </summary>
        internal Transform Head { get; private set; }

        /// <summary>0 lighter, 1 inhale, 2 exhale.</summary>
        public event Action<int> SmokeStage;

        /// <summary>
        /// Pose lowers body by the summed drop, and the smoke puff is active only while exhaleT is
        /// positive.
        /// </summary>
        Transform body, smoke;
        // Posed joints: shoulder L/R, elbow L/R, hip L/R, knee L/R, spine.
        readonly Transform[] joints = new Transform[9];
        /// <summary>
        /// Current Euler angles per joint, eased towards goal, which is rebuilt from scratch on
        /// every Pose.
        /// </summary>
        readonly Vector3[] angles = new Vector3[9];
        readonly Vector3[] goal = new Vector3[9];
        /// <summary>
        /// emoteT and smokeT count up from their starts. exhaleT counts the puff down from
        /// exhaleLength, which fixes its progress fraction. exhalePower scales both the puff's
        /// length and its size.
        /// </summary>
        float emoteT, smokeT, exhaleT, exhaleLength = 1f, exhalePower = 1f;
        /// <summary>
        /// Stage of the timed smoke (0 lighter, 1 inhale, 2 exhale), so each SmokeStage event fires
        /// once per smoke.
        /// </summary>
        int stage;
        /// <summary>
        /// drawing is true between BeginDraw and EndDraw. visible and localView are combined only
        /// in ApplyVisibility.
        /// </summary>
        bool drawing, visible = true, localView;

        public static AvatarRig Build(Transform parent, AvatarLook look)
        {
            var go = new GameObject("Avatar");
            // With worldPositionStays false the new object keeps an identity local transform, so
            // the feet sit at the parent's origin.
            go.transform.SetParent(parent, false);
            var rig = go.AddComponent<AvatarRig>();
            rig.Make(look);
            return rig;
        }

        /// <summary>
        /// Pivot offsets match the limb lengths: elbows sit 0.28 below shoulders, the length of the
        /// upper arm, and hands 0.25 below elbows. Knees sit 0.45 below hips, and shoes 0.45 below
        /// knees. Shared colors come from the material cache, so equal looks reuse materials.
        /// </summary>
        void Make(AvatarLook look)
        {
            var skin = AvatarMaterials.Get(look.skin, 0.35f);
            var top = AvatarMaterials.Get(look.top, 0.25f);
            var bottom = AvatarMaterials.Get(look.bottom, 0.2f);
            var dark = AvatarMaterials.Get(new Color(0.08f, 0.08f, 0.09f), 0.6f);

            // Only this pivot moves vertically, so sitting and emote bobs shift the whole figure
            // at once.
            body = PartBuilder.Pivot(transform, "Body", Vector3.zero);
            var spine = joints[8] = PartBuilder.Pivot(body, "Spine", new Vector3(0f, 0.95f, 0f));
            // The torso mesh is cached under one fixed key, so every avatar shares it.
            PartBuilder.Mesh(spine, "Torso", PartBuilder.Cached("rig_torso", () => Loft.Build(new[]
            {
                new Ring(0f, 0.16f, 0.1f), new Ring(0.15f, 0.15f, 0.095f), new Ring(0.35f, 0.18f, 0.11f),
                new Ring(0.48f, 0.19f, 0.1f), new Ring(0.55f, 0.07f, 0.06f)
            }, 16, 1f, 1f, true, true, "Torso")), top, Vector3.zero);
            PartBuilder.Ell(spine, "Pelvis", bottom, new Vector3(0f, 0.02f, 0f), 0.165f, 0.1f, 0.105f);
            PartBuilder.Prim(PrimitiveType.Cube, spine, "Belt", AvatarMaterials.Get(look.accent, 0.3f), new Vector3(0f, 0.09f, 0f), new Vector3(0.31f, 0.035f, 0.2f));
            if (look.hood) PartBuilder.Ell(spine, "Hood", top, new Vector3(0f, 0.56f, -0.08f), 0.13f, 0.08f, 0.08f);
            PartBuilder.Ell(spine, "Neck", skin, new Vector3(0f, 0.6f, 0f), 0.05f, 0.07f, 0.05f);
            Neckwear(spine, look);

            var head = Head = PartBuilder.Pivot(spine, "Head", new Vector3(0f, 0.64f, 0f));
            PartBuilder.Ell(head, "Skull", skin, new Vector3(0f, 0.12f, 0.01f), 0.105f, 0.125f, 0.115f);
            PartBuilder.Ell(head, "EyeL", dark, new Vector3(-0.038f, 0.14f, 0.112f), 0.014f, 0.016f, 0.008f);
            PartBuilder.Ell(head, "EyeR", dark, new Vector3(0.038f, 0.14f, 0.112f), 0.014f, 0.016f, 0.008f);
            PartBuilder.Ell(head, "Nose", skin, new Vector3(0f, 0.1f, 0.125f), 0.015f, 0.02f, 0.015f);
            PartBuilder.Prim(PrimitiveType.Cube, head, "Mouth", dark, new Vector3(0f, 0.055f, 0.114f), new Vector3(0.04f, 0.008f, 0.01f));
            Hair(head, look);
            Hat(head, look);
            Glasses(head, look);
            // The puff hangs off the head so it follows head movement, and it stays hidden until
            // an exhale.
            smoke = PartBuilder.Ell(head, "Smoke", AvatarMaterials.Glass(new Color(0.9f, 0.9f, 0.9f, 0.5f)), new Vector3(0f, 0.07f, 0.2f), 0.04f, 0.03f, 0.04f);
            smoke.gameObject.SetActive(false);

            // i = 0 builds the left side (side -1) and i = 1 the right. Joints 0/1 are shoulders,
            // 2/3 elbows, 4/5 hips and 6/7 knees.
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                string s = i == 0 ? "L" : "R";
                var shoulder = joints[i] = PartBuilder.Pivot(spine, "Shoulder" + s, new Vector3(side * 0.21f, 0.47f, 0f));
                // Long sleeves colour the upper arm with the top. Otherwise the arm shows skin
                // with a shorter, wider sleeve mesh over it.
                PartBuilder.Mesh(shoulder, "UpperArm", Limb(0.28f, 0.05f, 0.042f), look.longSleeves ? top : skin, Vector3.zero);
                if (!look.longSleeves) PartBuilder.Mesh(shoulder, "ShortSleeve", Limb(0.12f, 0.058f, 0.052f), top, Vector3.zero);
                var elbow = joints[2 + i] = PartBuilder.Pivot(shoulder, "Elbow", new Vector3(0f, -0.28f, 0f));
                PartBuilder.Mesh(elbow, "LowerArm", Limb(0.25f, 0.04f, 0.032f), AvatarMaterials.Get(look.SleeveColor, 0.25f), Vector3.zero);
                var hand = HandModel.Build(elbow, look.skin, look.SleeveColor, i == 0, false);
                hand.transform.localPosition = new Vector3(0f, -0.25f, 0f);
                // Fingers down, palm towards the body.
                hand.transform.localRotation = Quaternion.Euler(90f, 0f, 0f) * Quaternion.Euler(0f, 0f, side * -90f);
                if (i == 1) HandR = hand.transform;

                // Hips hang off body rather than spine, so spine poses such as the bow or dance
                // twist leave the legs in place.
                var hip = joints[4 + i] = PartBuilder.Pivot(body, "Hip" + s, new Vector3(side * 0.09f, 0.95f, 0f));
                PartBuilder.Mesh(hip, "Thigh", Limb(0.45f, 0.075f, 0.055f), bottom, Vector3.zero);
                var knee = joints[6 + i] = PartBuilder.Pivot(hip, "Knee", new Vector3(0f, -0.45f, 0f));
                PartBuilder.Mesh(knee, "Shin", Limb(0.43f, 0.055f, 0.04f), look.shorts ? skin : bottom, Vector3.zero);
                PartBuilder.Ell(knee, "Shoe", AvatarMaterials.Get(look.shoes, 0.3f), new Vector3(0f, -0.45f, 0.04f), 0.05f, 0.04f, 0.11f);
            }
            // With dt 0 no timers advance, and k = 1 makes the lerp jump straight to the rest pose
            // instead of easing in from zero angles.
            Pose(0f, 1f);
        }

        /// <summary>
        /// The cache key is built from the three numbers, so limbs of equal size share one mesh.
        /// </summary>
        static Mesh Limb(float length, float r0, float r1)
            => PartBuilder.Cached($"rig_limb{length}_{r0}_{r1}", () => Loft.Limb(length, r0, r1));

        /// <summary>
        /// Bald, Afro, Mohawk and Buzz return after at most one piece. Every other style gets the
        /// base cap, and Long, Bun, Ponytail and Dreads add an extra piece on top of it.
        /// </summary>
        static void Hair(Transform head, AvatarLook look)
        {
            var m = AvatarMaterials.Get(look.hairColor, 0.3f);
            var style = look.hair;
            if (style == HairStyle.Bald) return;
            if (style == HairStyle.Afro) { PartBuilder.Ell(head, "Hair", m, new Vector3(0f, 0.17f, -0.01f), 0.17f, 0.16f, 0.17f); return; }
            if (style == HairStyle.Mohawk) { PartBuilder.Prim(PrimitiveType.Cube, head, "Hair", m, new Vector3(0f, 0.24f, -0.01f), new Vector3(0.03f, 0.07f, 0.22f)); return; }
            if (style == HairStyle.Buzz) { PartBuilder.Ell(head, "Hair", m, new Vector3(0f, 0.15f, 0f), 0.108f, 0.105f, 0.118f); return; }
            PartBuilder.Ell(head, "Hair", m, new Vector3(0f, 0.16f, -0.005f), 0.113f, 0.11f, 0.122f);
            if (style == HairStyle.Long) PartBuilder.Ell(head, "HairBack", m, new Vector3(0f, 0.04f, -0.07f), 0.11f, 0.15f, 0.06f);
            if (style == HairStyle.Bun) PartBuilder.Ell(head, "Bun", m, new Vector3(0f, 0.25f, -0.06f), 0.045f, 0.045f, 0.045f);
            if (style == HairStyle.Ponytail) PartBuilder.Ell(head, "Tail", m, new Vector3(0f, 0.08f, -0.13f), 0.03f, 0.09f, 0.03f);
            if (style == HairStyle.Dreads)
                for (int i = 0; i < 7; i++)
                {
                    // a spans −1.5 to 1.5 radians in seven steps (i = 3 gives 0). Sin and −cos
                    // place the dreads on a 0.1 arc behind the head, for example x 0 and z −0.1 at
                    // the centre.
                    float a = (i / 6f - 0.5f) * 3f;
                    PartBuilder.Prim(PrimitiveType.Cylinder, head, "Dread", m, new Vector3(Mathf.Sin(a) * 0.1f, 0.06f, -Mathf.Cos(a) * 0.1f), new Vector3(0.02f, 0.08f, 0.02f));
                }
        }

        /// <summary>
        /// Styles with no case here, such as None, add nothing.
        /// </summary>
        static void Hat(Transform head, AvatarLook look)
        {
            var a = AvatarMaterials.Get(look.hatColor, 0.3f);
            var b = AvatarMaterials.Get(look.hatColor2, 0.3f);
            var cyl = PrimitiveType.Cylinder;
            switch (look.hat)
            {
                case HeadwearStyle.Cap:
                    PartBuilder.Ell(head, "Hat", a, new Vector3(0f, 0.2f, 0f), 0.115f, 0.07f, 0.125f);
                    PartBuilder.Prim(PrimitiveType.Cube, head, "Brim", a, new Vector3(0f, 0.19f, 0.13f), new Vector3(0.18f, 0.01f, 0.1f));
                    break;
                // Arguments are crown height y, width, crown height and brim diameter.
                case HeadwearStyle.Bucket: Brimmed(head, a, b, 0.22f, 0.25f, 0.05f, 0.32f); break;
                case HeadwearStyle.Cowboy: Brimmed(head, a, b, 0.26f, 0.2f, 0.06f, 0.42f); break;
                case HeadwearStyle.TopHat: Brimmed(head, a, b, 0.33f, 0.2f, 0.11f, 0.3f); break;
                case HeadwearStyle.Crown:
                    var gold = AvatarMaterials.Metal(look.hatColor, 0.8f, 1f);
                    PartBuilder.Prim(cyl, head, "Hat", gold, new Vector3(0f, 0.25f, 0f), new Vector3(0.2f, 0.035f, 0.2f));
                    for (int i = 0; i < 5; i++)
                    {
                        // Steps of 0.4π (72°) spread the five points evenly on a 0.095 circle.
                        // Each is turned to face outwards and tilted 45°.
                        float ang = i * Mathf.PI * 0.4f;
                        PartBuilder.Prim(PrimitiveType.Cube, head, "Point", gold, new Vector3(Mathf.Sin(ang) * 0.095f, 0.3f, Mathf.Cos(ang) * 0.095f), new Vector3(0.025f, 0.05f, 0.025f), new Vector3(0f, ang * Mathf.Rad2Deg, 45f));
                    }
                    PartBuilder.Ell(head, "Jewel", AvatarMaterials.Emissive(look.hatColor2, 1.2f), new Vector3(0f, 0.25f, 0.1f), 0.015f, 0.015f, 0.008f);
                    break;
                case HeadwearStyle.Headband: PartBuilder.Mesh(head, "Hat", Torus(0.112f, 0.012f), a, new Vector3(0f, 0.19f, 0f)); break;
                case HeadwearStyle.Headphones:
                    PartBuilder.Mesh(head, "Hat", Torus(0.125f, 0.01f), a, new Vector3(0f, 0.13f, 0f), new Vector3(0f, 0f, 90f));
                    PartBuilder.Prim(cyl, head, "CupL", b, new Vector3(-0.115f, 0.12f, 0f), new Vector3(0.07f, 0.02f, 0.07f), new Vector3(0f, 0f, 90f));
                    PartBuilder.Prim(cyl, head, "CupR", b, new Vector3(0.115f, 0.12f, 0f), new Vector3(0.07f, 0.02f, 0.07f), new Vector3(0f, 0f, 90f));
                    break;
            }
        }

        /// <summary>A crown cylinder of the given height and width over a flat brim.</summary>
        static void Brimmed(Transform head, Material a, Material b, float y, float width, float height, float brim)
        {
            PartBuilder.Prim(PrimitiveType.Cylinder, head, "Hat", a, new Vector3(0f, y, 0f), new Vector3(width, height, width));
            // The band sits at y − 0.7·height and is 2% wider than the crown. The brim sits at y −
            // height: for the top hat that puts the band at 0.253 and the brim at 0.22.
            PartBuilder.Prim(PrimitiveType.Cylinder, head, "Band", b, new Vector3(0f, y - height * 0.7f, 0f), new Vector3(width * 1.02f, 0.012f, width * 1.02f));
            PartBuilder.Prim(PrimitiveType.Cylinder, head, "Brim", a, new Vector3(0f, y - height, 0f), new Vector3(brim, 0.005f, brim));
        }

        /// <summary>
        /// Styles not named below keep the default lens radii of 0.03 by 0.024.
        /// </summary>
        static void Glasses(Transform head, AvatarLook look)
        {
            if (look.glasses == GlassesStyle.None) return;
            var frame = AvatarMaterials.Metal(look.glassesColor, 0.6f, 0.5f);
            var g = PartBuilder.Pivot(head, "Glasses", new Vector3(0f, 0.14f, 0.125f));
            float rx = 0.03f, ry = 0.024f;
            if (look.glasses == GlassesStyle.Round) rx = ry = 0.026f;
            else if (look.glasses == GlassesStyle.Aviator) ry = 0.029f;
            else if (look.glasses == GlassesStyle.Shades) ry = 0.02f;
            else if (look.glasses == GlassesStyle.Star || look.glasses == GlassesStyle.Heart) rx = ry = 0.032f;
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                PartBuilder.Ell(g, "Lens", AvatarMaterials.Glass(look.lensColor), new Vector3(side * 0.04f, 0f, 0f), rx, ry, 0.005f);
                PartBuilder.Prim(PrimitiveType.Cube, g, "Arm", frame, new Vector3(side * 0.1f, 0.005f, -0.06f), new Vector3(0.005f, 0.005f, 0.12f));
            }
            PartBuilder.Prim(PrimitiveType.Cube, g, "Bridge", frame, new Vector3(0f, 0.005f, 0f), new Vector3(0.03f, 0.005f, 0.005f));
        }

        /// <summary>
        /// Chain and Pendant use the metal material, the other styles the plain one, and None adds
        /// nothing.
        /// </summary>
        static void Neckwear(Transform spine, AvatarLook look)
        {
            var m = AvatarMaterials.Get(look.neckColor, 0.4f);
            var metal = AvatarMaterials.Metal(look.neckColor, 0.8f, 1f);
            switch (look.neck)
            {
                case NeckStyle.Chain: PartBuilder.Mesh(spine, "NeckPiece", Torus(0.085f, 0.006f), metal, new Vector3(0f, 0.53f, 0.02f), new Vector3(15f, 0f, 0f)); break;
                case NeckStyle.Bandana: PartBuilder.Ell(spine, "NeckPiece", m, new Vector3(0f, 0.55f, 0.05f), 0.09f, 0.05f, 0.08f); break;
                case NeckStyle.Lei: PartBuilder.Mesh(spine, "NeckPiece", Torus(0.095f, 0.018f), m, new Vector3(0f, 0.53f, 0.02f), new Vector3(15f, 0f, 0f)); break;
                case NeckStyle.Bowtie:
                    PartBuilder.Prim(PrimitiveType.Cube, spine, "NeckPiece", m, new Vector3(-0.022f, 0.56f, 0.075f), new Vector3(0.04f, 0.03f, 0.01f), new Vector3(0f, 0f, 15f));
                    PartBuilder.Prim(PrimitiveType.Cube, spine, "NeckPiece", m, new Vector3(0.022f, 0.56f, 0.075f), new Vector3(0.04f, 0.03f, 0.01f), new Vector3(0f, 0f, -15f));
                    break;
                case NeckStyle.Pendant:
                    PartBuilder.Mesh(spine, "NeckPiece", Torus(0.085f, 0.004f), metal, new Vector3(0f, 0.53f, 0.02f), new Vector3(15f, 0f, 0f));
                    PartBuilder.Ell(spine, "Charm", metal, new Vector3(0f, 0.47f, 0.115f), 0.015f, 0.02f, 0.006f);
                    break;
            }
        }

        /// <summary>
        /// Cached by both radii, so equal tori share one mesh.
        /// </summary>
        static Mesh Torus(float major, float minor) => PartBuilder.Cached($"rig_torus{major}_{minor}", () => Loft.Torus(major, minor));

        /// <summary>Shows or hides every part.</summary>
        public void SetVisible(bool on) { visible = on; ApplyVisibility(); }

        /// <summary>For the local player's own view: the head and what it wears are hidden.</summary>
        public void SetLocalView(bool local) { localView = local; ApplyVisibility(); }

        /// <summary>
        /// Passing true includes inactive children, so the hidden puff's renderer is set too. The
        /// result applies even when a part's object is later activated.
        /// </summary>
        void ApplyVisibility()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                r.enabled = visible && !(localView && r.transform.IsChildOf(Head));
        }

        /// <summary>Plays an emote (1 wave, 2 dance, 3 cheer, 4 point, 5 shrug, 6 facepalm, 7 clap,
        /// 8 bow, 10 flex); EmoteId holds it until it ends. Other ids do nothing.</summary>
        public void PlayEmote(int id)
        {
            // Ids outside the array or with length 0, such as 0 or 9, are ignored. A valid id
            // restarts the timer even if that emote is already playing.
            if (id <= 0 || id >= EmoteLength.Length || EmoteLength[id] <= 0f) return;
            EmoteId = id;
            emoteT = 0f;
        }

        /// <summary>A whole smoke on its own timer (kind 1 is the bong): lighter, inhale, exhale.</summary>
        public void StartSmoke(int kind = 0)
        {
            // Calling this mid-smoke restarts at stage 0 and fires the lighter event again.
            IsSmoking = true;
            SmokeKind = kind;
            smokeT = 0f;
            stage = 0;
            SmokeStage?.Invoke(0);
        }

        /// <summary>A held hit starts: hand to the mouth, inhaling.</summary>
        public void BeginDraw()
        {
            // No guard is made, so each call raises stage 1 again.
            drawing = true;
            SmokeStage?.Invoke(1);
        }

        /// <summary>The hit ends: the hand drops and the smoke comes out, longer for more power.</summary>
        public void EndDraw(float power)
        {
            // An EndDraw without a preceding BeginDraw does nothing.
            if (!drawing) return;
            drawing = false;
            Exhale(power);
        }

        /// <summary>
        /// This sets the power the timed smoke uses when it reaches its exhale. Negative values
        /// become 0.
        /// </summary>
        public void SetExhalePower(float power) => exhalePower = Mathf.Max(0f, power);

        void Exhale(float power)
        {
            exhalePower = Mathf.Max(0f, power);
            // The puff lasts 1 + power seconds: power 0.5 gives 1.5 s.
            exhaleLength = exhaleT = 1f + exhalePower;
            SmokeStage?.Invoke(2);
        }

        /// <summary>
        /// k = 1 − e^(−12·dt) makes easing independent of frame rate. At 60 fps k ≈ 0.18, and after
        /// a quarter second a joint is about 95% of the way there.
        /// </summary>
        void Update() => Pose(Time.deltaTime, 1f - Mathf.Exp(-12f * Time.deltaTime));

        /// <summary>Moves every joint the fraction k of the way to this frame's goal pose.</summary>
        void Pose(float dt, float k)
        {
            // Rest pose: shoulders rolled 6° out on z and elbows bent 10° on x.
            for (int i = 0; i < 9; i++) goal[i] = Vector3.zero;
            goal[0] = new Vector3(0f, 0f, -6f); goal[1] = new Vector3(0f, 0f, 6f);
            goal[2] = goal[3] = new Vector3(-10f, 0f, 0f);
            float drop = 0f;
            // Sitting bends hips −90° and knees 90°, bends elbows to −50° and lowers the body by
            // 0.45.
            if (Sitting)
            {
                goal[4] = goal[5] = new Vector3(-90f, 0f, 0f);
                goal[6] = goal[7] = new Vector3(90f, 0f, 0f);
                goal[2] = goal[3] = new Vector3(-50f, 0f, 0f);
                drop = -0.45f;
            }
            // The emote runs after sitting, so its goals override sitting goals on the same
            // joints. It clears EmoteId once its length is reached, and its bob is added to drop.
            if (EmoteId != 0)
            {
                emoteT += dt;
                if (emoteT >= EmoteLength[EmoteId]) EmoteId = 0;
                else drop += Emote(EmoteId, emoteT);
            }
            if (IsSmoking)
            {
                smokeT += dt;
                // The checks run in order within one frame, so a long frame can pass both the
                // inhale and the exhale thresholds at once.
                if (stage == 0 && smokeT >= InhaleAt) { stage = 1; SmokeStage?.Invoke(1); }
                if (stage == 1 && smokeT >= ExhaleAt) { stage = 2; Exhale(exhalePower); }
                if (smokeT >= SmokeEnd) IsSmoking = false;
            }
            // && binds tighter than ||. This right-arm pose is set last, so it overrides any emote
            // on joints 1 and 3.
            if (drawing || IsSmoking && smokeT < ExhaleAt)
            {
                goal[1] = new Vector3(-55f, 0f, -15f);
                goal[3] = new Vector3(-125f, 0f, 0f);
            }
            if (exhaleT > 0f)
            {
                exhaleT -= dt;
                // f runs from 0 to 1 as exhaleT counts down. The puff rises 0.05, moves 0.2
                // forward and grows from 0.5 to 2.5 times, all times (0.6 + 0.4·power); power 1
                // makes that factor 1.
                float f = 1f - Mathf.Clamp01(exhaleT / exhaleLength);
                smoke.localPosition = new Vector3(0f, 0.07f + f * 0.05f, 0.2f + f * 0.2f);
                smoke.localScale = Vector3.one * (0.5f + 2f * f) * (0.6f + 0.4f * exhalePower);
            }
            // SetActive is called only when the wanted state differs from the current one.
            if (smoke.gameObject.activeSelf != exhaleT > 0f) smoke.gameObject.SetActive(exhaleT > 0f);

            for (int i = 0; i < 9; i++)
            {
                // Angles are eased per Euler component and then turned into a rotation.
                angles[i] = Vector3.Lerp(angles[i], goal[i], k);
                joints[i].localRotation = Quaternion.Euler(angles[i]);
            }
            // The body height eases with the same k as the joints.
            body.localPosition = Vector3.Lerp(body.localPosition, new Vector3(0f, drop, 0f), k);
        }

        /// <summary>Sets the emote's joint goals at time t; returns a bob of the body.</summary>
        float Emote(int id, float t)
        {
            // A 10 rad/s sine, about 1.6 Hz, swings the forearms in the wave and the cheer.
            float wave = Mathf.Sin(t * 10f);
            switch (id)
            {
                case 1: goal[1] = new Vector3(0f, 0f, 150f); goal[3] = new Vector3(0f, 0f, 25f * wave); break;
                case 2:
                    goal[8] = new Vector3(0f, 15f * Mathf.Sin(t * 6f), 5f * Mathf.Sin(t * 3f));
                    goal[0] = new Vector3(-40f * Mathf.Sin(t * 6f), 0f, -30f); goal[1] = new Vector3(40f * Mathf.Sin(t * 6f), 0f, 30f);
                    goal[2] = goal[3] = new Vector3(-60f, 0f, 0f);
                    // The dance is the only emote that moves the body: it bobs up by 0 to 0.03 at
                    // twice its sway rate.
                    return 0.03f * Mathf.Abs(Mathf.Sin(t * 6f));
                case 3: goal[0] = new Vector3(0f, 0f, -160f); goal[1] = new Vector3(0f, 0f, 160f); goal[2] = new Vector3(0f, 0f, -15f * wave); goal[3] = new Vector3(0f, 0f, 15f * wave); break;
                case 4: goal[1] = new Vector3(-90f, 0f, 0f); goal[3] = Vector3.zero; break;
                case 5: goal[0] = new Vector3(0f, 0f, -25f); goal[1] = new Vector3(0f, 0f, 25f); goal[2] = goal[3] = new Vector3(-90f, 0f, 0f); break;
                case 6: goal[1] = new Vector3(-70f, 0f, -10f); goal[3] = new Vector3(-130f, 0f, 0f); goal[8] = new Vector3(12f, 0f, 0f); break;
                case 7:
                    goal[0] = new Vector3(-70f, 20f + 15f * Mathf.Sin(t * 14f), 0f); goal[1] = new Vector3(-70f, -20f - 15f * Mathf.Sin(t * 14f), 0f);
                    goal[2] = goal[3] = new Vector3(-30f, 0f, 0f);
                    break;
                case 8: goal[8] = new Vector3(40f, 0f, 0f); break;
                case 10: goal[0] = new Vector3(0f, 0f, -90f); goal[1] = new Vector3(0f, 0f, 90f); goal[2] = new Vector3(0f, 0f, -90f); goal[3] = new Vector3(0f, 0f, 90f); break;
            }
            // Every emote except the dance keeps the body height unchanged.
            return 0f;
        }
    }
}
