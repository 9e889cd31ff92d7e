/*
 * Builds a night sky once per game and keeps it centred on the camera. Bootstrap adds a single
 * persistent NightSky after the first scene load unless one exists. Start fills a particle system
 * with fixed stars on a dome and adds a moon sphere. LateUpdate moves everything to the camera and
 * derives a night factor from DayNightCycle.SunElevation. It fades the stars with that factor,
 * then places and tints the moon opposite the sun.
 */
using UnityEngine;
using WeedGame.Avatar;

namespace WeedGame.World
{
    /// The sky at night: stars around the player and the moon, fading in after
    /// the sun sets, and out again before it rises. Everything follows the
    /// camera at a fixed distance, so it reads as infinite sky.
    public class NightSky : MonoBehaviour
    {
        /// <summary>
        /// Distance of the star dome from the camera; the moon sits at 92% of it, 386.4, inside the
        /// star shell.
        /// </summary>
        private const float Radius = 420f;

        private ParticleSystem stars;
        private ParticleSystemRenderer starRenderer;
        private Transform moon;
        private Material moonMaterial;
        private Material starMaterial;
        private Camera cam;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Runs once after the first scene loads; DontDestroyOnLoad keeps the object through
            // later loads, and the check avoids a second copy when a scene already has one.
            if (FindAnyObjectByType<NightSky>() != null) return;
            DontDestroyOnLoad(new GameObject("NightSky").AddComponent<NightSky>().gameObject);
        }

        private void Start()
        {
            BuildStars();
            BuildMoon();
        }

        private void BuildStars()
        {
            var go = new GameObject("Stars");
            go.transform.SetParent(transform, false);
            stars = go.AddComponent<ParticleSystem>();
            stars.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = stars.main;
            main.loop = false;
            main.playOnAwake = false;
            // With emission and shape off and a lifetime of 1e7 seconds, the 900 stars emitted
            // below are the only particles and effectively never expire; 1200 leaves room for
            // them. Local space makes them move with this object as it follows the camera.
            main.startLifetime = 1e7f;
            main.startSpeed = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 1200;
            var emission = stars.emission;
            emission.enabled = false;
            var shape = stars.shape;
            shape.enabled = false;

            // Scattered over the sky above the horizon, twinkle-free points
            // of varying brightness.
            var rng = new System.Random(2024);
            var emit = new ParticleSystem.EmitParams();
            for (int i = 0; i < 900; i++)
            {
                // Points on the upper half of a sphere.
                double u = rng.NextDouble() * 2 - 1;
                double phi = rng.NextDouble() * Mathf.PI * 2;
                // h is even in [0.02, 1], so every star sits above the horizon, and an even height
                // spreads points evenly over the dome's area; r completes a unit vector with h.
                double h = 0.02 + 0.98 * Mathf.Abs((float)u);
                double r = Mathf.Sqrt((float)(1 - h * h));
                Vector3 dir = new Vector3((float)(r * Mathf.Cos((float)phi)), (float)h, (float)(r * Mathf.Sin((float)phi)));
                emit.position = dir * Radius;
                float brightness = (float)rng.NextDouble();
                // Brightness b sets size, 0.9 at b = 0, 1.5 at 0.5 and 3.3 at 1, and scales the
                // blue-to-warm tint from 0.55 to 1.
                emit.startSize = 0.9f + brightness * brightness * 2.4f;
                var tint = Color.Lerp(new Color(0.75f, 0.85f, 1f), new Color(1f, 0.92f, 0.75f), (float)rng.NextDouble());
                emit.startColor = (tint * (0.55f + brightness * 0.45f));
                emit.startLifetime = 1e7f;
                stars.Emit(emit, 1);
            }

            starRenderer = go.GetComponent<ParticleSystemRenderer>();
            var sharedParticle = Resources.Load<Material>("Materials/SmokeParticle");
            // The loaded material is copied so the alpha written in LateUpdate leaves the shared
            // asset alone; without it, URP's unlit particle shader is used.
            starMaterial = sharedParticle != null
                ? new Material(sharedParticle)
                : new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
            starMaterial.mainTexture = MakeStarTexture();
            // Additive dots - they only ever add light.
            starMaterial.SetFloat("_Blend", 2f);
            // A destination factor of one keeps what is behind and adds the star on top.
            starMaterial.SetFloat("_DstBlend", 1f);
            starRenderer.sharedMaterial = starMaterial;
            starRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            starRenderer.receiveShadows = false;
            stars.Play();
        }

        private static Texture2D MakeStarTexture()
        {
            const int size = 32;
            // Clamp wrapping stops edge texels sampling the opposite side of the texture.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map into (-1, 1); alpha is (1 - distance) cubed, about 0.88 at
                    // the centre, 0.125 halfway out and 0 from the rim to the corners.
                    float dx = (x + 0.5f) / size * 2 - 1;
                    float dy = (y + 0.5f) / size * 2 - 1;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * a; // tight, sharp point with a soft glow edge
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        private void BuildMoon()
        {
            var m = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            m.name = "Moon";
            // The collider is removed so the moon never takes part in physics.
            Destroy(m.GetComponent<Collider>());
            m.transform.SetParent(transform, false);
            m.transform.localScale = Vector3.one * 34f;
            moon = m.transform;
            var rend = m.GetComponent<Renderer>();
            var sh = Shader.Find("Universal Render Pipeline/Unlit");
            var moonColor = new Color(0.96f, 0.95f, 0.85f);
            // Without the URP unlit shader, a copy of an AvatarMaterials emissive material is used
            // instead.
            moonMaterial = sh != null ? new Material(sh) : new Material(AvatarMaterials.Emissive(moonColor, 1.3f));
            moonMaterial.SetColor("_BaseColor", moonColor);
            rend.sharedMaterial = moonMaterial;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void LateUpdate()
        {
            // Camera.main is looked up again only when the cached camera is gone or inactive,
            // which also picks up a swapped camera.
            if (cam == null || !cam.isActiveAndEnabled) cam = Camera.main;
            if (cam == null) return;

            // Night factor: fades through dusk and dawn.
            float night = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((DayNightCycle.SunElevation + 6f) / 14f));

            // The whole sky follows the camera.
            transform.position = cam.transform.position;

            // night is 1 at sun elevation -6 or lower, 0 at +8 or higher and 0.5 at +1; written as
            // alpha, it fades every star together.
            if (starMaterial != null)
                starMaterial.SetColor("_BaseColor", new Color(1f, 1f, 1f, night));

            if (moon != null)
            {
                // Opposite the sun, turned about the vertical axis.
                float moonDeg = -DayNightCycle.SunElevation;
                // moonDeg mirrors the sun's elevation; turning (0, sin, cos) 150 degrees about the
                // vertical sets its heading without changing its height.
                Quaternion tilt = Quaternion.Euler(0f, 150f, 0f);
                Vector3 dir = tilt * new Vector3(0f, Mathf.Sin(moonDeg * Mathf.Deg2Rad), Mathf.Cos(moonDeg * Mathf.Deg2Rad));
                moon.position = cam.transform.position + dir.normalized * (Radius * 0.92f);
                // dir.y equals sin(moonDeg), so the moon hides once it is more than about 2.9
                // degrees below the horizon, that is, when the sun is above about +2.9.
                moon.gameObject.SetActive(dir.y > -0.05f);
                // As night goes from 0 to 1, the colour slides from grey to pale cream and its
                // brightness from 0.15 to 1.
                moonMaterial.SetColor("_BaseColor", Color.Lerp(new Color(0.55f, 0.55f, 0.6f), new Color(0.98f, 0.96f, 0.86f), night) * Mathf.Lerp(0.15f, 1f, night));
            }
        }
    }
}
