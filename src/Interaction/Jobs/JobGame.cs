using Mirror;
using UnityEngine;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Effects;
using WeedGame.Player;

namespace WeedGame.Interaction.Jobs
{
    /// <summary>
    /// A small game you play with your hands to earn a wage at a job site. Simple shapes
    /// and a flat palette (everything goes through the avatar's material set).
    /// </summary>
    public abstract class JobGame : MonoBehaviour
    {
        // ---- what it knows about -----------------------------------------------------
        public JobSite Site { get; private set; }
        public JobKind Kind { get; private set; }
        public JobInfo Info { get; private set; }
        public bool Interactive { get; private set; }
        public int  Rank        { get; private set; }      // 0..2
        public int  Seed        { get; private set; }
        public PlayerController Worker { get; private set; }
        public bool Tutorial    { get; private set; }
        public float Elapsed    { get; private set; }

        /// <summary>0..1 per component; what the player sees and what pays.</summary>
        public float[] Parts;
        public bool Done  { get; protected set; }
        /// <summary>One line for the result screen.</summary>
        public string Note;
        public int  Tips;
        public float Score;

        public void Init(JobSite site, JobKind kind, int seed, int rank, bool interactive, PlayerController worker, bool tutorial)
        {
            Site = site; Kind = kind; Info = JobCatalog.Get(kind); Seed = seed;
            // Rank is clamped because BuildPanel indexes RankNames with it.
            Rank = Mathf.Clamp(rank, 0, 2); Interactive = interactive; Worker = worker; Tutorial = tutorial;
            // Same seed gives the same Rng sequence, so every peer building from one seed gets the
            // same layout.
            Rng = new System.Random(seed);
            Parts = new float[Info.parts.Length];
            // Build runs last because it may use Info, Rng and a Parts array already sized to
            // Info.parts.
            Build();
        }

        // ---- run ---------------------------------------------------------------------
        public void Tick(float dt, JobInput input)
        {
            // Elapsed already includes this frame when Play runs.
            Elapsed += dt;
            Play(dt, input);
        }

        /// <summary>Called each frame for a game that is only being watched.</summary>
        public virtual void Watch(float dt) { }

        /// <summary>Called when the game is finished with, to tidy up what it left behind.</summary>
        public virtual void Cleanup() { }

        // ---- what the game draws -----------------------------------------------------

        /// <summary>Where the first-person camera sits while this game is being played. By
        /// default it tips the camera down onto the bench top in front of you and brings it
        /// in close. Override it for anything that is not a table in front of you.</summary>
        public virtual void ViewPose(out Vector3 position, out Quaternion rotation, out float fov)
        {
            var at = transform.TransformPoint(new Vector3(0, 0, 0.05f));
            position = transform.TransformPoint(new Vector3(0, 0.66f, -0.50f));
            // The bench's forward is used as up because the camera looks steeply down onto the
            // top.
            rotation = Quaternion.LookRotation(at - position, transform.forward);
            fov = 52f;
        }

        protected abstract void Build();
        protected abstract void Play(float dt, JobInput input);

        /// <summary>
        /// Defaults to the catalog's station flag for this job.
        /// </summary>
        public virtual bool FixedView => Info.station;
        /// <summary>Short status line above the station. Null by default.</summary>
        public virtual string Prompt => null;

        // network sync of the game state
        public abstract void Write(NetworkWriter w);
        public abstract void Read(NetworkReader r);

        // shared state a subclass keeps writing to; the bench draws it
        protected float driftScale = 1f;
        /// <summary>
        /// These start at -1 and reach the panel as -1 until a subclass sets them.
        /// </summary>
        protected float progress = -1f, timer = -1f, meter = -1f;
        protected string instruction, counter, tutorialText, cardTitle, card;
        protected float timerWarn;
        protected float meterLo, meterHi;           // a [lo..hi] band the worker's level must sit in
        protected string meterLabel;
        /// <summary>
        /// Starting at -99 makes feedbackAge at least 99 seconds before the first Say, so it reads
        /// as old.
        /// </summary>
        private float feedbackAt = -99f; private string feedback; private bool feedbackBad;
        protected void Say(string text, bool bad = false) { feedback = text; feedbackAt = Time.time; feedbackBad = bad; }

        // ---- helpers the games use ---------------------------------------------------
        protected System.Random Rng;
        protected int Next(int max) => Rng.Next(max);
        /// <summary>
        /// Returns a value in [a, b).
        /// </summary>
        protected float Range(float a, float b) => a + (float)Rng.NextDouble() * (b - a);

        /// <summary>How stoned the worker is right now, clamped to 0..1.2.</summary>
        protected float Stoned
        {
            get
            {
                // No worker or no PlayerStoned component counts as sober.
                if (Worker == null) return 0f;
                var s = Worker.GetComponent<PlayerStoned>();
                return s != null ? Mathf.Clamp(s.Level, 0f, 1.2f) : 0f;
            }
        }

        /// <summary>A slow, hand-held drift for the cursor, 0 when sober. Aim points from
        /// <see cref="OnPlane"/>/<see cref="OnWall"/> are shifted by it.</summary>
        protected Vector2 Drift()
        {
            float s = Stoned;
            // Below 0.05 there is no drift at all. Each axis is Perlin noise re-centred to -1..1
            // times amp, so at level 1 and driftScale 1 the cursor wanders about ±0.014 local
            // units.
            if (s < 0.05f) return Vector2.zero;
            float t = Time.time * 0.7f, amp = 0.014f * s * driftScale;
            // Different fixed noise coordinates keep the x and y wander from moving together.
            return new Vector2(Mathf.PerlinNoise(t, 3.1f) - 0.5f, Mathf.PerlinNoise(7.7f, t) - 0.5f) * 2f * amp;
        }

        /// <summary>Intersect the cursor with a flat plane at a local height and turn it into
        /// the bench's LOCAL (x,z).</summary>
        protected bool OnPlane(JobInput input, float height, out Vector2 point)
        {
            point = Vector2.zero;
            if (input.cam == null) return false;
            var ray = input.cam.ScreenPointToRay(input.screen);
            var surface = new Plane(transform.up, transform.TransformPoint(new Vector3(0, height, 0)));
            // False when the ray is parallel to the plane or meets it behind the camera; point is
            // then zero.
            if (!surface.Raycast(ray, out var t)) return false;
            var local = transform.InverseTransformPoint(ray.GetPoint(t));
            // Drift is added after the conversion, so it is in bench-local units.
            point = new Vector2(local.x, local.z) + Drift();
            return true;
        }

        /// <summary>Intersect the cursor with one of the bench's FRONT planes and turn it into the
        /// bench's LOCAL (x,y).</summary>
        protected bool OnWall(JobInput input, float depth, out Vector2 point)
        {
            point = Vector2.zero;
            if (input.cam == null) return false;
            var ray = input.cam.ScreenPointToRay(input.screen);
            var wall = new Plane(-transform.forward, transform.TransformPoint(new Vector3(0, 0, depth)));
            if (!wall.Raycast(ray, out var t)) return false;
            var local = transform.InverseTransformPoint(ray.GetPoint(t));
            point = new Vector2(local.x, local.y) + Drift();
            return true;
        }

        public Vector2 ToScreen(Camera cam, Vector3 local)
        {
            // Depth is dropped; only the screen x and y are returned.
            var p = cam.WorldToScreenPoint(transform.TransformPoint(local));
            return new Vector2(p.x, p.y);
        }

        public JobUI.Panel BuildPanel(string footer) => new()
        {
            title = Info.title, rank = JobCatalog.RankNames[Rank],
            counter = counter, timer = timer, timerWarn = timerWarn,
            instruction = instruction, progress = progress,
            feedback = feedback, feedbackAge = Time.time - feedbackAt, feedbackBad = feedbackBad,
            tutorial = Tutorial ? tutorialText : null, card = card, cardTitle = cardTitle,
            meter = meter, meterLo = meterLo, meterHi = meterHi, meterLabel = meterLabel,
            footer = footer,
        };

        protected float Weighted(params float[] weights)
        {
            float sum = 0, w = 0;
            // Only the shorter of Parts and weights is walked; parts are clamped to 0..1. Parts
            // {1, 0.5} with weights (2, 1) give (2 + 0.5) / 3 = 0.833. A total weight of zero or
            // less returns 0.
            for (int i = 0; i < Parts.Length && i < weights.Length; i++) { sum += Mathf.Clamp01(Parts[i]) * weights[i]; w += weights[i]; }
            return w > 0 ? sum / w : 0;
        }
        /// <summary>
        /// 1 at or under good, 0 at or past bad, linear between: good 10, bad 30, 20 s scores 0.5.
        /// The 0.01 floor avoids dividing by zero or a negative when bad &lt;= good.
        /// </summary>
        protected static float SpeedScore(float seconds, float good, float bad)
            => Mathf.Clamp01(1f - (seconds - good) / Mathf.Max(0.01f, bad - good));
    }

    /// <summary>Shared plumbing for the job art: the avatar's material set and cached meshes
    /// so a profile is generated once.</summary>
    public static class JobKit
    {
        public static Material Mat(Color c, float smooth = 0.2f) => AvatarMaterials.Get(c, smooth);
        public static Material Metal(Color c, float smooth = 0.7f) => AvatarMaterials.Metal(c, smooth, 0.85f);

        /// <summary>An emissive material, cached per colour and intensity.</summary>
        public static Material Glow(Color c, float intensity = 1f)
        {
            // The cache key is the product c * intensity, alpha included, so pairs with the same
            // product share one material: (1,0,0,1) at 2 and (0.5,0,0,0.5) at 4 both map to
            // (2,0,0,2).
            var key = c * intensity;
            // A cached material that Unity has since destroyed compares equal to null and is
            // rebuilt here.
            if (glows.TryGetValue(key, out var m) && m != null) return m;
            m = AvatarMaterials.Emissive(c, intensity);
            glows[key] = m;
            return m;
        }
        static readonly System.Collections.Generic.Dictionary<Color, Material> glows = new();

        public static Transform Node(Transform parent, string name, Vector3 pos = default, Vector3 euler = default)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            go.transform.localPosition = pos; go.transform.localRotation = Quaternion.Euler(euler);
            return go.transform;
        }

        public static Transform Box(Transform parent, string name, Material m, Vector3 pos, Vector3 size, Vector3 euler = default)
            => PartBuilder.Prim(PrimitiveType.Cube, parent, name, m, pos, size, euler);
        public static Transform Cyl(Transform parent, string name, Material m, Vector3 pos, float radius, float height, Vector3 euler = default)
            => PartBuilder.Prim(PrimitiveType.Cylinder, parent, name, m, pos, new Vector3(radius * 2, height * .5f, radius * 2), euler);
        public static Transform Ball(Transform parent, string name, Material m, Vector3 pos, Vector3 size, Vector3 euler = default)
            => PartBuilder.Prim(PrimitiveType.Sphere, parent, name, m, pos, size, euler);
        public static Transform MeshAt(Transform parent, string name, Mesh mesh, Material m, Vector3 pos = default, Vector3 euler = default, Vector3? scale = null)
            => PartBuilder.Mesh(parent, name, mesh, m, pos, euler, scale);

        /// <summary>A lathed mesh (stone, ball, leaf...) from a small radius/height profile.</summary>
        public static Mesh Lathe(string key, Vector2[] profile, int segs = 24, bool capBottom = true, bool capTop = true)
            => PartBuilder.Cached("job_lathe_" + key, () =>
            {
                var rings = new System.Collections.Generic.List<Ring>();
                // Radii are floored at 0.0001 so a zero-radius point such as a pole still forms a
                // ring.
                foreach (var p in profile) rings.Add(new Ring(p.y, Mathf.Max(0.0001f, p.x), Mathf.Max(0.0001f, p.x), 0f, 0f));
                return Loft.Build(rings, segs, 1f, 1f, capBottom, capTop, key);
            });

        /// <summary>A flat annulus of radius r and width w in the local XZ plane.</summary>
        public static Mesh Annulus(float r, float w, int seg = 48)
            => PartBuilder.Cached($"job_annulus{r:0.####}_{w:0.####}", () =>
            {
                var verts = new System.Collections.Generic.List<Vector3>();
                var tris = new System.Collections.Generic.List<int>();
                // seg + 1 steps repeat the first angle to close the seam; each step adds the inner
                // vertex at 2i and the outer at 2i + 1.
                for (int i = 0; i <= seg; i++)
                {
                    float a = i / (float)seg * Mathf.PI * 2f;
                    var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    verts.Add(dir * (r - w * .5f));
                    verts.Add(dir * (r + w * .5f));
                }
                for (int i = 0; i < seg; i++)
                {
                    int v = i * 2;
                    // Two triangles per step between rings i and i + 1, wound to face local +y, so
                    // the ring is one-sided and seen from above.
                    tris.Add(v); tris.Add(v + 2); tris.Add(v + 1);
                    tris.Add(v + 2); tris.Add(v + 3); tris.Add(v + 1);
                }
                var mesh = new Mesh();
                mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals();
                return mesh;
            });

        /// <summary>A flat disc of radius r in the local XZ plane.</summary>
        public static Mesh Disc(float r, int seg = 32)
            => PartBuilder.Cached($"job_disc{r:0.####}", () =>
            {
                var verts = new System.Collections.Generic.List<Vector3> { Vector3.zero };
                var tris = new System.Collections.Generic.List<int>();
                for (int i = 0; i <= seg; i++)
                {
                    float a = i / (float)seg * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r);
                }
                // The centre is vertex 0 and the rim starts at 1, so i + 1 reaches seg + 1, the
                // closing duplicate vertex; faces local +y like the annulus.
                for (int i = 1; i <= seg; i++) { tris.Add(0); tris.Add(i + 1); tris.Add(i); }
                var mesh = new Mesh();
                mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals();
                return mesh;
            });

        static MaterialPropertyBlock block;
        /// <summary>Tint a part without giving it its own material instance.</summary>
        public static void Tint(Renderer r, Color c)
        {
            if (r == null) return;
            block ??= new MaterialPropertyBlock();
            // Reading the renderer's block first keeps other overrides it already carries.
            r.GetPropertyBlock(block);
            block.SetColor("_BaseColor", c); // URP Lit
            block.SetColor("_Color", c);     // Built-in
            r.SetPropertyBlock(block);
        }
        public static void Tint(Transform t, Color c) { if (t != null) Tint(t.GetComponent<Renderer>(), c); }

        public static void NoShadows(Transform root)
        {
            // Inactive children are included, so parts shown later cast no shadows either.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>A looping sound from GameAudio, already playing. The caller keeps the
        /// source to adjust volume and pitch and to stop it.</summary>
        public static AudioSource Loop(Transform parent, string clip, float volume,
            bool spatial = true, float maxDistance = 28f)
        {
            var go = new GameObject("Loop_" + clip);
            go.transform.SetParent(parent, false);
            var src = go.AddComponent<AudioSource>();
            src.clip = Audio.GameAudio.Get(clip);
            src.loop = true;
            src.volume = volume;
            // 1 is fully 3D with distance falloff, 0 plays flat at any distance.
            src.spatialBlend = spatial ? 1f : 0f;
            src.minDistance = 2f;
            src.maxDistance = maxDistance;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            // Playback starts only by the Play call below, after the clip and settings are in
            // place.
            src.playOnAwake = false;
            src.Play();
            return src;
        }

        /// <summary>Screen-ish text on the job - used for little legible cards in the world
        /// (a title, a recipe number) where the HUD is too far away.</summary>
        public static TextMesh Text(Transform parent, string text, Vector3 pos, Vector3 euler, float size, Color color)
        {
            var go = new GameObject("Text"); go.transform.SetParent(parent, false);
            go.transform.localPosition = pos; go.transform.localRotation = Quaternion.Euler(euler);
            var t = go.AddComponent<TextMesh>();
            t.font = WeedGame.UI.UiFactory.Font;
            t.fontSize = 64;
            // Scaled down by 6.4 to match the fixed font size of 64; change both together.
            t.characterSize = size / 6.4f;
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.color = color;
            t.text = text;
            // TextMesh draws with the font's own material, which holds the glyph texture.
            go.GetComponent<MeshRenderer>().sharedMaterial = WeedGame.UI.UiFactory.Font.material;
            return t;
        }

        public static void SetActive(Transform t, bool on)
        {
            // Skips the call when the object is already in the requested state.
            if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
        }

        /// <summary>Exponential approach: returns the blend factor for a frame of dt at rate per
        /// second, so a soft follow is frame-rate independent.</summary>
        public static float Ease(float rate, float dt) => 1f - Mathf.Exp(-rate * dt);

        /// <summary>Quantise a 0..1 value into a byte. Clamped, rounded to nearest 1/255 step.</summary>
        public static byte Pack01(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
        /// <summary>Inverse of <see cref="Pack01"/>.</summary>
        public static float Unpack01(byte b) => b / 255f;
    }
}
