namespace WeedGame.UI
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using WeedGame.Economy;
    /// <summary>
    /// 3D item icons: every bud and joint is built as an actual model, lit on a
    /// far-away stage and rendered once into a cached RenderTexture. Slots show the
    /// object itself. While an icon renders, other directional lights and fog are
    /// switched off, and particles are left out of the framing bounds.
    /// </summary>
    public static class ItemIcons
    {
        static readonly Vector3 Origin = new Vector3(9000f, 5000f, 9000f);
        const int Size = 192;

        static Camera cam;
        static Transform stage;
        static readonly Dictionary<string, RenderTexture> cache = new Dictionary<string, RenderTexture>();

        /// <summary>Render icon for a whole bud (e.g. "Cheese Belly/Kronic Hash" or just
        /// "Cheese Belly"), built from the blend's display model.</summary>
        public static Texture Bud(string strainOrJointId)
        {
            // Keyed by blend, so a strain name and a joint id of the same blend share one icon.
            var blend = JointId.Blend(strainOrJointId);
            return Get("bud:" + blend, () => WeedGame.Avatar.WeedModels.BuildDisplay(blend), new Vector3(0f, 0.35f, -1f));
        }

        /// <summary>Render icon for a rolled joint in the given paper colour. Partly
        /// smoked joints show how much is left, cached per tenth.</summary>
        public static Texture Joint(string jointId, Color paper)
        {
            var whole = JointId.Base(jointId);
            var left = JointId.Left(jointId);
            // Any amount below 0.985 counts as smoked; the key then uses the nearest tenth, so
            // 0.63 maps to "6" and shows whichever exact amount was rendered first for that tenth.
            var spent = left < 0.985f;
            // One icon per blend, style, paper colour and burn level.
            var key = "joint:" + JointId.Blend(jointId) + ":" + JointCraft.StyleOf(jointId)
                + ":" + ColorUtility.ToHtmlStringRGB(paper) + ":" + (spent ? Mathf.RoundToInt(left * 10f).ToString() : "full");
            return Get(key, () =>
            {
                var go = new GameObject("JointIcon");
                var model = WeedGame.Avatar.JointModel.Create(go.transform, whole, paper, false, false);
                model.SetState(spent, left);
                // Stand it up-ish, tilted toward the camera.
                model.transform.localRotation = Quaternion.Euler(-24f, 62f, 0f);
                return go;
            }, new Vector3(0.1f, 0.45f, -1f));
        }

        /// <summary>Returns the cached icon for key, building and rendering it first
        /// if it isn't there yet.</summary>
        static Texture Get(string key, Func<GameObject> build, Vector3 viewDir)
        {
            // A cached texture that has been destroyed or lost its contents fails these checks and
            // is rendered again under the same key.
            if (cache.TryGetValue(key, out var rt) && rt != null && rt.IsCreated()) return rt;
            EnsureStage();
            // The stage is only active during rendering, and its lights and camera must be active
            // then.
            stage.gameObject.SetActive(true);

            var model = build();
            model.transform.SetParent(stage, false);
            model.transform.localPosition = Vector3.zero;

            // Frame it precisely: fit the camera to the built model's renderer bounds.
            var bounds = new Bounds(stage.position, Vector3.zero);
            // Bounds start from the first renderer so the empty starting box at the stage does not
            // stretch them; with no renderers the radius falls back to 0.005.
            bool first = false;
            foreach (var r in model.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;   // particles would balloon the bounds.
                if (!first) { bounds = r.bounds; first = true; }
                else bounds.Encapsulate(r.bounds);
            }
            var radius = Mathf.Max(0.005f, bounds.extents.magnitude);   // half the bounds' diagonal, safe for any pose.
            var fwd = viewDir.normalized;
            // Distance puts the bounding sphere inside the field of view with 2% margin; at 26°
            // and radius 0.1 that is 0.1 / tan(13°) × 1.02 ≈ 0.44.
            cam.transform.position = bounds.center - fwd * (radius / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f);
            cam.transform.rotation = Quaternion.LookRotation(fwd);
            // Near and far planes scale with the model so tiny models keep depth precision; the
            // camera sits about 4.4 radii away, inside the 20-radius far plane.
            cam.nearClipPlane = Mathf.Max(0.001f, radius * 0.1f);
            cam.farClipPlane = radius * 20f;

            rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32)
            {
                name = "Icon_" + key,
                antiAliasing = 4,
            };
            rt.Create();
            RenderIsolated(rt);

            // Removed at once, not at frame end, so a second icon rendered in the same frame does
            // not share the stage with this model.
            UnityEngine.Object.DestroyImmediate(model);
            cache[key] = rt;
            return rt;
        }

        /// <summary>Renders the icon camera straight away with every other enabled
        /// directional light switched off, fog off and a flat ambient light. The stage
        /// is hidden again and everything is restored straight after.</summary>
        static void RenderIsolated(RenderTexture rt)
        {
            var suns = new List<Light>();
            // The stage is active here, so its own lights are found too and must be skipped.
            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude))
                if (l.type == LightType.Directional && l.enabled && l.transform.parent != stage)
                { suns.Add(l); l.enabled = false; }
            var fog = RenderSettings.fog;
            var ambientMode = RenderSettings.ambientMode;
            var ambient = RenderSettings.ambientLight;
            RenderSettings.fog = false;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.42f, 0.44f, 0.48f);

            cam.targetTexture = rt;
            cam.enabled = true;
            cam.Render();
            cam.enabled = false;
            cam.targetTexture = null;
            stage.gameObject.SetActive(false);

            RenderSettings.fog = fog;
            RenderSettings.ambientMode = ambientMode;
            RenderSettings.ambientLight = ambient;
            // Only lights this method switched off are turned back on.
            foreach (var l in suns) l.enabled = true;
        }

        /// <summary>Builds the isolated stage the first time anything needs an icon:
        /// a far-away rig with a camera that only renders on demand, kept across
        /// scene loads.</summary>
        static void EnsureStage()
        {
            if (stage != null) return;
            var go = new GameObject("ItemIconStage");
            UnityEngine.Object.DontDestroyOnLoad(go);
            stage = go.transform;
            stage.position = Origin;

            var camGo = new GameObject("IconCamera");
            camGo.transform.SetParent(stage, false);
            cam = camGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Zero alpha lets the slot show behind the model.
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.fieldOfView = 26f;
            cam.allowHDR = false;
            cam.enabled = false;   // rendered manually only.

            AddLight("Key", new Vector3(-0.35f, 0.45f, -0.3f), 1.9f, new Color(1.0f, 0.95f, 0.86f));
            AddLight("Fill", new Vector3(0.4f, 0.1f, -0.25f), 0.8f, new Color(0.75f, 0.85f, 1.0f));
            AddLight("Rim", new Vector3(0.1f, 0.3f, 0.4f), 1.2f, Color.white);

            // The whole stage stays off until an icon is actually rendered.
            go.SetActive(false);
        }

        static void AddLight(string name, Vector3 offset, float intensity, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(stage, false);
            go.transform.localPosition = offset;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 3f;
            l.intensity = intensity;
            l.color = color;
            l.shadows = LightShadows.None;
        }
    }
}
