using UnityEngine;

namespace WeedGame.Avatar
{
    /// <summary>A hand pointing along +Z from the wrist at its origin: palm, five two-part
    /// fingers (0 thumb .. 4 little) that curl by pose and, with an arm, "Forearm" and "Sleeve"
    /// reaching back along -Z.</summary>
    public class HandModel : MonoBehaviour
    {
        /// <summary>Curl in degrees per finger, one row per HandPose.</summary>
        static readonly float[][] Curls =
        {
            new float[] { 15f, 20f, 25f, 30f, 35f },   // Relaxed
            new float[] { 40f, 35f, 40f, 80f, 85f },   // HoldJoint
            new float[] { 35f, 45f, 80f, 85f, 85f },   // Pinch
            new float[] { 70f, 90f, 90f, 90f, 90f },   // Grip
            new float[] { 0f, 0f, 0f, 0f, 0f },        // Flat
            new float[] { 40f, 55f, 55f, 55f, 55f },   // Claw
        };
        static readonly float[] Lengths = { 0.032f, 0.042f, 0.047f, 0.044f, 0.035f };

        readonly Transform[] roots = new Transform[5], mids = new Transform[5], tips = new Transform[5];
        readonly Quaternion[] rest = new Quaternion[5];
        readonly float[] curl = new float[5];
        float[] target = Curls[0];

        public static HandModel Build(Transform parent, Color skin, Color sleeve, bool left, bool withArm)
        {
            var go = new GameObject(left ? "HandL" : "HandR");
            go.transform.SetParent(parent, false);
            var hand = go.AddComponent<HandModel>();
            var skinMat = AvatarMaterials.Get(skin, 0.36f);
            // The thumb sits on the inner side: -X for a right hand held palm down.
            float s = left ? 1f : -1f;
            PartBuilder.Ell(go.transform, "Palm", skinMat, new Vector3(0f, 0f, 0.048f), 0.042f, 0.015f, 0.05f);
            for (int i = 0; i < 5; i++)
            {
                float len = Lengths[i] * 0.5f;
                var pos = i == 0 ? new Vector3(s * 0.038f, -0.005f, 0.028f) : new Vector3(s * (0.03f - (i - 1) * 0.02f), 0f, 0.092f);
                var root = PartBuilder.Pivot(go.transform, "Finger" + i, pos);
                hand.rest[i] = root.localRotation = i == 0 ? Quaternion.Euler(0f, s * -40f, 0f) : Quaternion.identity;
                var seg = PartBuilder.Cached($"finger{len:0.####}", () => MeshFactory.TaperedCylinder(len, 0.0085f, 0.0075f, 8));
                PartBuilder.Mesh(root, "Bone", seg, skinMat, Vector3.zero);
                var mid = PartBuilder.Pivot(root, "Mid", new Vector3(0f, 0f, len));
                PartBuilder.Mesh(mid, "Bone", seg, skinMat, Vector3.zero);
                hand.roots[i] = root;
                hand.mids[i] = mid;
                hand.tips[i] = PartBuilder.Pivot(mid, "Tip", new Vector3(0f, 0f, len + 0.006f));
            }
            if (withArm)
            {
                PartBuilder.Mesh(go.transform, "Forearm", PartBuilder.Cached("hand_forearm", () => MeshFactory.TaperedCylinder(0.24f, 0.036f, 0.028f, 12)), skinMat, new Vector3(0f, 0f, -0.24f));
                PartBuilder.Mesh(go.transform, "Sleeve", PartBuilder.Cached("hand_sleeve", () => MeshFactory.TaperedCylinder(0.14f, 0.046f, 0.044f, 12)), AvatarMaterials.Get(sleeve, 0.25f), new Vector3(0f, 0f, -0.3f));
            }
            hand.SetPose(HandPose.Relaxed, true);
            return hand;
        }

        /// <summary>Curls the fingers to the pose: at once, or over the next frames.</summary>
        public void SetPose(HandPose pose, bool instant)
        {
            target = Curls[Mathf.Clamp((int)pose, 0, Curls.Length - 1)];
            if (instant) Apply(1f);
        }

        /// <summary>World position of a fingertip, 0 thumb to 4 little finger.</summary>
        public Vector3 Fingertip(int finger) => tips[Mathf.Clamp(finger, 0, 4)].position;

        void Update() => Apply(1f - Mathf.Exp(-14f * Time.deltaTime));

        void Apply(float k)
        {
            for (int i = 0; i < 5; i++)
            {
                curl[i] = Mathf.Lerp(curl[i], target[i], k);
                // Positive X turns the finger down towards the palm.
                roots[i].localRotation = rest[i] * Quaternion.Euler(curl[i], 0f, 0f);
                mids[i].localRotation = Quaternion.Euler(curl[i] * 1.1f, 0f, 0f);
            }
        }
    }
}
