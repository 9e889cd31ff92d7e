// Stand-in for Unity's Camera: real perspective/orthographic projection maths; Render draws nothing (headless).
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Nothing = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        float aspectSet;
        /// <summary>Width over height of the target (texture or screen) unless set.</summary>
        public float aspect { get => aspectSet > 0f ? aspectSet : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; set => aspectSet = value; }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled && c.tag == "MainCamera") return c;
                return null;
            }
        }

        public void Render() { }

        float TanHalf => MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        // Camera-space offset (forward is +z) of viewport point (vx, vy) at depth z.
        Vector3 Local(float vx, float vy, float z)
        {
            float nx = vx * 2f - 1f, ny = vy * 2f - 1f;
            return orthographic ? new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, z)
                : new Vector3(nx * TanHalf * aspect * z, ny * TanHalf * z, z);
        }
        /// <summary>Viewport x, y in 0..1 and z as the distance in front of the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 v) => transform.position + transform.rotation * Local(v.x, v.y, v.z);
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float sx = orthographic ? orthographicSize * aspect : TanHalf * aspect * l.z, sy = orthographic ? orthographicSize : TanHalf * l.z;
            return new Vector3((l.x / sx + 1f) * 0.5f, (l.y / sy + 1f) * 0.5f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { Vector3 v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        /// <summary>A ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 v)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            return new Ray(near, orthographic ? transform.rotation * Vector3.forward : near - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / pixelWidth, p.y / pixelHeight, 0f));
    }
}
