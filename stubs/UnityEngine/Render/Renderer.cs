// Stand-in for Unity's renderers, lights, RenderSettings and the URP types the game sets: plain state, nothing drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        // Arrays are replaced, never edited in place, so a shallow clone of the component stays independent.
        Material[] mats = new Material[0];
        bool instanced;
        Dictionary<string, object> block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { var m = mats.Length > 1 ? (Material[])mats.Clone() : new Material[1]; m[0] = value; mats = m; instanced = false; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); instanced = false; }
        }
        /// <summary>Reading gives this renderer its own copies of its materials (once).</summary>
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Instance(); return sharedMaterials; } set => sharedMaterials = value; }

        void Instance()
        {
            if (instanced) return;
            var m = (Material[])mats.Clone();
            for (int i = 0; i < m.Length; i++)
                if (m[i] != null) m[i] = new Material(m[i]) { name = m[i].name + " (Instance)" };
            mats = m; instanced = true;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null || properties.isEmpty ? null : new Dictionary<string, object>(properties.values);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (block != null) foreach (var kv in block) dest.values[kv.Key] = kv.Value;
        }

        /// <summary>World AABB of the MeshFilter's mesh bounds through the transform; a point when there is no mesh.</summary>
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = mesh.bounds;
                Vector3 min = Vector3.zero, max = Vector3.zero;
                for (int i = 0; i < 8; i++)
                {
                    var c = b.center + new Vector3((i & 1) != 0 ? b.extents.x : -b.extents.x, (i & 2) != 0 ? b.extents.y : -b.extents.y, (i & 4) != 0 ? b.extents.z : -b.extents.z);
                    var w = transform.TransformPoint(c);
                    min = i == 0 ? w : Vector3.Min(min, w); max = i == 0 ? w : Vector3.Max(max, w);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Disc = 4 }
    public enum LightShadows { None, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f);
        public static float fogDensity { get; set; } = 0.01f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        /// <summary>Unity's ambientLight is the same colour as ambientSkyColor.</summary>
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static Material skybox { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }
    public enum CullMode { Back = 2 }

    public abstract class RenderPipeline
    {
        /// <summary>Render requests are accepted and draw nothing headless.</summary>
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => true;
        /// <summary>
        /// Empty body, so the request's destination texture stays untouched, whereas in Unity the
        /// pipeline renders the camera into that destination.
        /// </summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
    }

    public sealed class UniversalRenderPipelineAsset : Object
    {
        public float shadowDistance { get; set; } = 50f;
        public int msaaSampleCount { get; set; } = 1;
        public float renderScale { get; set; } = 1f;
    }

    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        /// <summary>
        /// The asset getter fills this on first read, so asset is never null in this stub, whereas
        /// in URP it gives null when no URP asset is the active pipeline.
        /// </summary>
        static UniversalRenderPipelineAsset current;
        /// <summary>The active pipeline asset (one, made on first use).</summary>
        public static UniversalRenderPipelineAsset asset => current == null ? current = new UniversalRenderPipelineAsset { name = "URP" } : current;

        public class SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }
}

namespace UnityEngine.UIElements
{
    public sealed class StyleSheet : Object { }
}
