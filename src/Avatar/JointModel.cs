using System.Collections.Generic;
using UnityEngine;
using WeedGame.Economy;

namespace WeedGame.Avatar
{
    /// <summary>A rolled joint along +Z: the crutch end at z = 0, the paper cone out to
    /// Length with its twisted tip beyond, sized by the roll style.</summary>
    public class JointModel : MonoBehaviour
    {
        public const float Length = 0.0865f, CrutchLength = 0.019f, CrutchRadius = 0.0037f;

        Transform paper, twist, ash, ember;
        static Texture2D crutchTexture;

        public static JointModel Create(Transform parent, string jointId, Color paperColor, bool lit, bool inHand)
        {
            var go = new GameObject("Joint");
            go.transform.SetParent(parent, false);
            var ms = JointCraft.ModelScale(JointCraft.StyleOf(jointId));
            go.transform.localScale = new Vector3(ms.y, ms.y, ms.x);
            var joint = go.AddComponent<JointModel>();
            var paperMat = AvatarMaterials.Get(paperColor, 0.2f);
            joint.paper = PartBuilder.Mesh(go.transform, "Paper", Cone(), paperMat, Vector3.zero);
            joint.twist = PartBuilder.Mesh(go.transform, "Twist", TwistMesh(), paperMat, Vector3.zero);
            PartBuilder.Mesh(go.transform, "CrutchEnd", CapMesh(), AvatarMaterials.Textured(CrutchTexture(), Color.white, 0.1f, 0f), new Vector3(0f, 0f, -0.0002f));
            joint.ash = PartBuilder.Ell(go.transform, "Ash", AvatarMaterials.Get(new Color(0.45f, 0.43f, 0.4f), 0.05f), Vector3.zero, 0.0055f, 0.0055f, 0.0025f);
            joint.ember = PartBuilder.Ell(joint.ash, "Ember", AvatarMaterials.Emissive(new Color(1f, 0.4f, 0.1f), 2f), new Vector3(0f, 0f, 0.001f), 0.004f, 0.004f, 0.002f);
            // In a HandModel's hand: across the first fingers, the crutch towards the thumb.
            if (inHand)
            {
                go.transform.localPosition = new Vector3(0f, -0.015f, 0.095f);
                go.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
            }
            joint.ember.gameObject.SetActive(lit);
            joint.SetState(false, 1f);
            return joint;
        }

        /// <summary>A spent joint is burned down to what is left (the crutch never burns) and
        /// shows its ash; a fresh one shows its twisted tip.</summary>
        public void SetState(bool spent, float left)
        {
            float len = spent ? CrutchLength + (Length - CrutchLength) * Mathf.Clamp01(left) : Length;
            paper.localScale = new Vector3(1f, 1f, len / Length);
            twist.gameObject.SetActive(!spent);
            ash.gameObject.SetActive(spent || ember.gameObject.activeSelf);
            ash.localPosition = new Vector3(0f, 0f, len);
        }

        /// <summary>The paper cone, open at the crutch end.</summary>
        static Mesh Cone() => PartBuilder.Cached("joint_cone", () => AlongZ(new List<Ring>
        {
            new Ring(0f, 0.0042f, 0.0042f), new Ring(Length * 0.5f, 0.005f, 0.005f), new Ring(Length, 0.0057f, 0.0057f)
        }, false, true, "JointCone"));

        /// <summary>The twisted tip past the cone's far end, at unit size for a far-end radius
        /// of 0.0057.</summary>
        public static Mesh TwistMesh() => PartBuilder.Cached("joint_twist", () => AlongZ(new List<Ring>
        {
            new Ring(Length, 0.0057f, 0.0057f), new Ring(Length + 0.003f, 0.0045f, 0.004f, 0.0004f),
            new Ring(Length + 0.006f, 0.0026f, 0.0022f, -0.0004f), new Ring(Length + 0.009f, 0.0013f, 0.0012f, 0.0003f),
            new Ring(Length + 0.012f, 0.0004f, 0.0004f)
        }, false, false, "JointTwist"));

        /// <summary>A disc of the crutch's radius in the XY plane, facing -Z.</summary>
        public static Mesh CapMesh() => PartBuilder.Cached("joint_cap", () =>
        {
            const int n = 20;
            var v = new List<Vector3> { Vector3.zero };
            var uv = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            var t = new List<int>();
            for (int i = 0; i <= n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                v.Add(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * CrutchRadius);
                uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
            }
            for (int i = 1; i <= n; i++) { t.Add(0); t.Add(i + 1); t.Add(i); }
            var m = new Mesh { name = "CrutchCap" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        });

        /// <summary>The rolled card's end: cream with a brown spiral.</summary>
        public static Texture2D CrutchTexture()
        {
            if (crutchTexture != null) return crutchTexture;
            const int size = 64;
            crutchTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Crutch" };
            var px = new Color32[size * size];
            for (int j = 0; j < size; j++)
                for (int i = 0; i < size; i++)
                {
                    float x = (i + 0.5f) / size * 2f - 1f, y = (j + 0.5f) / size * 2f - 1f;
                    float turn = Mathf.Repeat(Mathf.Sqrt(x * x + y * y) * 3.5f - Mathf.Atan2(y, x) / (Mathf.PI * 2f), 1f);
                    px[j * size + i] = turn < 0.18f ? new Color32(120, 90, 60, 255) : new Color32(232, 215, 178, 255);
                }
            crutchTexture.SetPixels32(px);
            crutchTexture.Apply();
            return crutchTexture;
        }

        /// <summary>Lofts rings up Y, then turns the mesh so Y runs along +Z.</summary>
        static Mesh AlongZ(List<Ring> rings, bool capBottom, bool capTop, string name)
            => Loft.Transform(Loft.Build(rings, 14, 1f, 1f, capBottom, capTop, name), Matrix4x4.Rotate(Quaternion.Euler(90f, 0f, 0f)));
    }
}
