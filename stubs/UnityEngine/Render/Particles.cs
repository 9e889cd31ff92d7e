// Stand-in for Unity's ParticleSystem: modules write through to the system; particles live out their lifetime in simulated time.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color, Gradient }

    public class ParticleSystemRenderer : Renderer { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            /// <summary>
            /// Curve mode gives just curveMultiplier and never reads the curve, while Unity scales
            /// the curve's value at the normalized time.
            /// </summary>
            internal float Pick(float random) => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * random,
                ParticleSystemCurveMode.Constant => constantMax,
                _ => curveMultiplier,
            };
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            internal bool hasLifetime;
            float life;
            public Vector3 position { get; set; }
            public float startSize { get; set; }
            public Color startColor { get; set; }
            public float startLifetime { get => life; set { life = value; hasLifetime = true; } }
        }

        // Module handles hold the system and write straight through to it, as Unity's do.
        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionOn; set => s.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeOn; set => s.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorOn; set => s.colorOn = value; }
            public MinMaxGradient color { get => s.colorOverLife; set => s.colorOverLife = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeOn; set => s.sizeOn = value; }
            public MinMaxCurve size { get => s.sizeOverLife; set => s.sizeOverLife = value; }
        }

        /// <summary>
        /// Only particle lifetimes are simulated here: speed, rotation, gravity, shape, size and
        /// colour settings are stored but move or change nothing, unlike in Unity.
        /// </summary>
        bool loop = true, playOnAwake = true, emissionOn = true, shapeOn = true, colorOn, sizeOn;
        float duration = 5f, shapeAngle = 25f, shapeRadius = 1f;
        MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f, rateOverTime = 10f, sizeOverLife = 1f;
        ParticleSystemSimulationSpace simulationSpace;
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        int maxParticles = 1000;
        MinMaxGradient colorOverLife = Color.white;
        // A new system plays at once (playOnAwake), as one added in Unity does.
        bool playing = true, emitting = true;
        float playTime, owed;

        // Remaining lifetimes; [NonSerialized] so Instantiate leaves a cloned system its own, empty list.
        [System.NonSerialized] readonly List<float> live = new List<float>();
        /// <summary>
        /// A single shared generator with a fixed seed, so random picks repeat from run to run and
        /// depend on the order in which systems step. Unity seeds each system on its own by
        /// default.
        /// </summary>
        static readonly System.Random rng = new System.Random(1);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public int particleCount => live.Count;

        public void Play(bool withChildren = true)
        {
            foreach (var p in Family(withChildren))
            {
                if (!p.playing || !p.emitting) { p.playTime = 0f; p.owed = 0f; }
                p.playing = p.emitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Family(withChildren))
            {
                p.playing = p.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.live.Clear();
            }
        }

        public void Clear(bool withChildren = true) { foreach (var p in Family(withChildren)) p.live.Clear(); }
        /// <summary>
        /// Of the emit parameters only the lifetime is used, and position, size and colour are
        /// dropped, while Unity gives the emitted particles those values.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Spawn(count, emitParams.hasLifetime ? emitParams.startLifetime : (float?)null);

        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        void Spawn(int count, float? lifetime)
        {
            var l = live;
            for (int i = 0; i < count && l.Count < maxParticles; i++)
                l.Add(lifetime ?? startLifetime.Pick((float)rng.NextDouble()));
        }

        /// <summary>One simulated step: particles age and die; a playing system emits rateOverTime per second.</summary>
        internal void Step(float dt)
        {
            var l = live;
            for (int i = l.Count - 1; i >= 0; i--)
                if ((l[i] -= dt) <= 0f) l.RemoveAt(i);
            if (!playing) return;
            if (emitting && emissionOn)
            {
                owed += Mathf.Max(0f, rateOverTime.Pick((float)rng.NextDouble())) * dt;
                int n = (int)owed;
                owed -= n;
                Spawn(n, null);
            }
            playTime += dt;
            if (!loop && playTime >= duration) emitting = false;
            if (!emitting && l.Count == 0) playing = false;
        }
    }
}
