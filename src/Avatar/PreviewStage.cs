using UnityEngine;

namespace WeedGame.Avatar
{
    /// <summary>A far-away lit stage whose camera renders one shown model into Texture, for the
    /// shop and picker previews. Made on first use and kept across scene loads.</summary>
    public class PreviewStage : MonoBehaviour
    {
        static PreviewStage instance;

        public static PreviewStage Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("PreviewStage");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<PreviewStage>();
                    instance.Build();
                }
                return instance;
            }
        }

        public RenderTexture Texture { get; private set; }

        Camera cam;
        GameObject shown;

        void Build()
        {
            transform.position = new Vector3(-9000f, 5000f, -9000f);
            Texture = new RenderTexture(512, 512, 24) { name = "PreviewStage" };
            var camGo = new GameObject("PreviewCamera");
            camGo.transform.SetParent(transform, false);
            cam = camGo.AddComponent<Camera>();
            cam.targetTexture = Texture;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.fieldOfView = 30f;
            cam.enabled = false;
            var lightGo = new GameObject("Key");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = new Vector3(-1f, 2f, 2f);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 10f;
            light.intensity = 1.6f;
        }

        /// <summary>Shows the model (which the stage now owns) framed to its renderers.</summary>
        public void ShowModel(GameObject model) => Show(model, null);

        /// <summary>Shows an avatar of the look: the head close up, or the whole body.</summary>
        public void ShowAvatar(AvatarLook look, bool showHead)
        {
            var go = new GameObject("AvatarPreview");
            var rig = AvatarRig.Build(go.transform, look);
            Show(go, showHead ? rig.Head : null);
        }

        public void Hide()
        {
            if (shown != null) Destroy(shown);
            shown = null;
            cam.enabled = false;
        }

        void Show(GameObject model, Transform focus)
        {
            Hide();
            shown = model;
            model.transform.SetParent(transform, false);
            model.transform.localPosition = Vector3.zero;
            var bounds = new Bounds(model.transform.position, Vector3.zero);
            bool first = true;
            foreach (var r in (focus != null ? focus.gameObject : model).GetComponentsInChildren<Renderer>())
            {
                if (first) { bounds = r.bounds; first = false; }
                else bounds.Encapsulate(r.bounds);
            }
            // The camera stands in front (models face +Z), a little above, and fits the bounds.
            float radius = Mathf.Max(0.01f, bounds.extents.magnitude);
            var fwd = new Vector3(0f, -0.25f, -1f).normalized;
            cam.transform.position = bounds.center - fwd * (radius / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            cam.transform.rotation = Quaternion.LookRotation(fwd);
            cam.nearClipPlane = radius * 0.05f;
            cam.farClipPlane = radius * 20f;
            cam.enabled = true;
        }
    }
}
