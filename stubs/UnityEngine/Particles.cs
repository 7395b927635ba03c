// Stand-in for Unity's particle systems, gradients and animation curves: our own plain code,
// written from the plug-in's calls, for running it outside the engine. Particles are simulated
// (emitted, moved, aged, killed) but nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each ParticleSystem keeps its settings in one Settings object that the module structs read
    /// and write, and registers itself in a static list that Engine.Frame steps once per frame
    /// through StepAll. Step ages, moves and removes particles, then EmitSpan fires bursts and the
    /// steady rate over the elapsed part of the cycle, wrapping the system time when the system
    /// loops. Spawn builds each particle from EmitParams where a value is set and from the settings
    /// otherwise.
    /// </summary>
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = value.OrderBy(k => k.time).ToArray(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Sample(colors, time, k => k.time, k => k.color, Lerp);
            c.a = Sample(alphas, time, k => k.time, k => k.alpha, Mathf.LerpUnclamped);
            return c;
        }

        internal static Color Lerp(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        // Blend: linear between the keys around t; Fixed: the first key at or after t.
        T Sample<K, T>(K[] keys, float t, Func<K, float> time, Func<K, T> value, Func<T, T, float, T> lerp)
        {
            if (keys.Length == 0) return lerp(default, default, 0f);
            if (t <= time(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (t <= time(keys[i]))
                {
                    if (mode == GradientMode.Fixed) return value(keys[i]);
                    float span = time(keys[i]) - time(keys[i - 1]);
                    return lerp(value(keys[i - 1]), value(keys[i]), span > 0f ? (t - time(keys[i - 1])) / span : 1f);
                }
            return value(keys[keys.Length - 1]);
        }
    }

    // Keys with Hermite tangents; Evaluate holds the end values outside the keys.
    [Serializable]
    public class AnimationCurve
    {
        float[] times = new float[0], values = new float[0], inTangents = new float[0], outTangents = new float[0];

        static AnimationCurve Make(float t0, float v0, float t1, float v1, float tangent) =>
            new AnimationCurve { times = new[] { t0, t1 }, values = new[] { v0, v1 }, inTangents = new[] { tangent, tangent }, outTangents = new[] { tangent, tangent } };

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            Make(timeStart, valueStart, timeEnd, valueEnd, timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f);

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            Make(timeStart, valueStart, timeEnd, valueEnd, 0f);

        public float Evaluate(float time)
        {
            int n = times.Length;
            if (n == 0) return 0f;
            if (time <= times[0]) return values[0];
            if (time >= times[n - 1]) return values[n - 1];
            int i = 1;
            while (times[i] < time) i++;
            float dt = times[i] - times[i - 1], s = (time - times[i - 1]) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * values[i - 1] + (s3 - 2f * s2 + s) * dt * outTangents[i - 1]
                 + (-2f * s3 + 3f * s2) * values[i] + (s3 - s2) * dt * inTangents[i];
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public float maxParticleSize { get; set; } = 0.5f;
        [field: SerializeField] public Mesh mesh { get; set; }
        [field: SerializeField] public Material trailMaterial { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Every setting, as Instantiate copies it; defaults are those of a fresh system in Unity.
        [Serializable]
        internal sealed class Settings
        {
            public bool loop = true, playOnAwake = true, startSize3D, emission = true, shape = true, colorOverLifetime, sizeOverLifetime, limitVelocity, sheet;
            public float duration = 5f, radius = 1f, dampen;
            public int maxParticles = 1000, tilesX = 1, tilesY = 1, cycleCount = 1;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public ParticleSystemAnimationMode sheetMode;
            public ParticleSystemAnimationType sheetAnimation;
            public MinMaxGradient startColor = Color.white, lifetimeColor = Color.white;
            public MinMaxCurve startLifetime = 5f, startSize = 1f, startSizeY = 1f, startSizeZ = 1f, startSpeed = 5f, startRotation, gravityModifier;
            public MinMaxCurve rateOverTime = 10f, lifetimeSize = 1f, limit = 1f, frameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            public Burst[] bursts = new Burst[0];
        }

        struct Particle
        {
            public Vector3 position, velocity, size;
            public float age, lifetime, rotation, seed;
            public Color32 color;
        }

        static readonly List<ParticleSystem> systems = new List<ParticleSystem>();

        [SerializeField] internal Settings settings = new Settings();
        readonly List<Particle> particles = new List<Particle>();
        bool playing, emitting;
        float time, rateCarry;

        ParticleSystem() { systems.Add(this); }

        public int particleCount => particles.Count;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(settings);
        public ShapeModule shape => new ShapeModule(settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(settings);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(settings);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(settings);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(settings);

        internal override void Awaken()
        {
            if (settings.playOnAwake) Play(false);
        }

        IEnumerable<ParticleSystem> Family(bool withChildren) =>
            withChildren ? transform.Subtree().SelectMany(t => t.gameObject.GetComponents<ParticleSystem>()) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Family(withChildren))
                if (!ps.emitting)
                {
                    ps.playing = ps.emitting = true;
                    ps.time = ps.rateCarry = 0f;
                }
        }

        // Stopped systems keep playing out their live particles unless cleared.
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particles.Clear();
                ps.playing = ps.particles.Count > 0;
            }
        }

        public void Emit(EmitParams emitParams, int count) => Spawn(emitParams, count);

        float Draw(MinMaxCurve c) => c.Evaluate(time / settings.duration, Random.value);

        void Spawn(EmitParams e, int count)
        {
            Settings s = settings;
            count = Math.Min(count, s.maxParticles - particles.Count);
            bool world = s.simulationSpace != ParticleSystemSimulationSpace.Local;
            Quaternion turn = world ? transform.rotation : Quaternion.identity;
            for (int n = 0; n < count; n++)
            {
                Vector3 offset = Vector3.zero, dir = Vector3.forward;
                // Only the Sphere shape spreads particles here; every other shape, the default
                // Cone included, emits from one point straight along forward, whereas Unity
                // spreads them over the shape.
                if (s.shape && s.shapeType == ParticleSystemShapeType.Sphere)
                {
                    dir = Random.onUnitSphere;
                    offset = dir * s.radius * MathF.Cbrt(Random.value);
                }
                offset = turn * offset;
                dir = turn * dir;
                Vector3 position = !e.hasPosition ? (world ? transform.position : Vector3.zero) + offset
                                 : e.applyShapeToPosition ? e.position + offset : e.position;
                float size = e.hasSize ? e.startSize : Draw(s.startSize);
                particles.Add(new Particle
                {
                    position = position,
                    velocity = e.hasVelocity ? e.velocity : dir * Draw(s.startSpeed),
                    size = e.hasSize3D ? e.startSize3D : !e.hasSize && s.startSize3D ? new Vector3(size, Draw(s.startSizeY), Draw(s.startSizeZ)) : Vector3.one * size,
                    lifetime = e.hasLifetime ? e.startLifetime : Draw(s.startLifetime),
                    color = e.hasColor ? e.startColor : s.startColor.Pick(time / s.duration),
                    rotation = e.hasRotation ? e.rotation : Draw(s.startRotation) * Mathf.Rad2Deg,
                    seed = Random.value,
                });
            }
        }

        internal static void StepAll(float dt)
        {
            systems.RemoveAll(ps => ps.destroyed);
            foreach (ParticleSystem ps in systems.ToArray())
                if (ps.go != null && !ps.go.asset && ps.go.activeInHierarchy) ps.Step(dt);
        }

        /// <summary>
        /// Colour over lifetime, size over lifetime, texture sheet animation, scaling mode and the
        /// renderer settings are stored but never applied to particles, unlike in Unity.
        /// </summary>
        void Step(float dt)
        {
            Settings s = settings;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                p.age += dt;
                if (p.age >= p.lifetime) { particles.RemoveAt(i); continue; }
                float life = p.age / p.lifetime;
                p.position += p.velocity * dt;
                // Gravity here uses a fixed 9.81 rather than Physics.gravity.
                p.velocity.y -= 9.81f * s.gravityModifier.Evaluate(time / s.duration, p.seed) * dt;
                if (s.limitVelocity)
                {
                    float speed = p.velocity.magnitude, max = s.limit.Evaluate(life, p.seed);
                    if (speed > max) p.velocity *= (speed - (speed - max) * s.dampen) / speed;
                }
                particles[i] = p;
            }
            if (emitting)
            {
                float from = time, to = time + dt;
                while (emitting)
                {
                    float end = Mathf.Min(to, s.duration);
                    EmitSpan(from, end);
                    if (to < s.duration) break;
                    if (!s.loop) { emitting = false; to = s.duration; break; }
                    to -= s.duration;
                    from = 0f;
                }
                time = to;
            }
            if (!emitting && particles.Count == 0) playing = false;
        }

        // Bursts due in [from, to) of the current cycle, and the steady rate over that span.
        void EmitSpan(float from, float to)
        {
            Settings s = settings;
            if (!s.emission || to <= from) return;
            foreach (Burst b in s.bursts)
                if (b.time >= from && b.time < to) Spawn(default, Mathf.RoundToInt(b.count.Evaluate(b.time / s.duration, Random.value)));
            rateCarry += s.rateOverTime.Evaluate(from / s.duration, Random.value) * (to - from);
            int n = (int)rateCarry;
            rateCarry -= n;
            if (n > 0) Spawn(default, n);
        }

        public struct EmitParams
        {
            Vector3 positionValue, velocityValue, size3DValue;
            float sizeValue, lifetimeValue, rotationValue;
            Color32 colorValue;
            internal bool hasPosition, hasVelocity, hasSize, hasSize3D, hasLifetime, hasColor, hasRotation;

            public Vector3 position { get => positionValue; set { positionValue = value; hasPosition = true; } }
            public Vector3 velocity { get => velocityValue; set { velocityValue = value; hasVelocity = true; } }
            public float startSize { get => sizeValue; set { sizeValue = value; hasSize = true; } }
            public Vector3 startSize3D { get => size3DValue; set { size3DValue = value; hasSize3D = true; } }
            public float startLifetime { get => lifetimeValue; set { lifetimeValue = value; hasLifetime = true; } }
            public Color32 startColor { get => colorValue; set { colorValue = value; hasColor = true; } }
            public float rotation { get => rotationValue; set { rotationValue = value; hasRotation = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        public struct Burst
        {
            public Burst(float time, short count) { this.time = time; this.count = count; }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves:
                        return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier;
                    default: return constantMax;
                }
            }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            // One colour drawn as a new particle's start colour, t being the normalised system time.
            internal Color Pick(float t)
            {
                Color Eval(Gradient g, float at) => g?.Evaluate(at) ?? Color.white;
                switch (mode)
                {
                    case ParticleSystemGradientMode.TwoColors: return Gradient.Lerp(colorMin, colorMax, Random.value);
                    case ParticleSystemGradientMode.Gradient: return Eval(gradientMax, t);
                    case ParticleSystemGradientMode.TwoGradients: return Gradient.Lerp(Eval(gradientMin, t), Eval(gradientMax, t), Random.value);
                    case ParticleSystemGradientMode.RandomColor: return Eval(gradientMax, Random.value);
                    default: return colorMax;
                }
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            Settings S => ps.settings;

            public bool loop { get => S.loop; set => S.loop = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }

            // Unity refuses a new duration while the system plays.
            public float duration
            {
                get => S.duration;
                set
                {
                    if (ps.playing)
                        Console.Error.WriteLine("Setting the duration while system is still playing is not supported.");
                    else S.duration = Mathf.Max(0.05f, value);
                }
            }

            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = Math.Max(0, value); }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public bool startSize3D { get => S.startSize3D; set => S.startSize3D = value; }
            public MinMaxCurve startSizeX { get => S.startSize; set => S.startSize = value; }
            public MinMaxCurve startSizeY { get => S.startSizeY; set => S.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => S.startSizeZ; set => S.startSizeZ = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve startRotation { get => S.startRotation; set => S.startRotation = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
        }

        public struct EmissionModule
        {
            readonly Settings S;
            internal EmissionModule(Settings s) => S = s;

            public bool enabled { get => S.emission; set => S.emission = value; }
            public MinMaxCurve rateOverTime { get => S.rateOverTime; set => S.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => S.bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly Settings S;
            internal ShapeModule(Settings s) => S = s;

            public bool enabled { get => S.shape; set => S.shape = value; }
            public ParticleSystemShapeType shapeType { get => S.shapeType; set => S.shapeType = value; }
            public float radius { get => S.radius; set => S.radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings S;
            internal ColorOverLifetimeModule(Settings s) => S = s;

            public bool enabled { get => S.colorOverLifetime; set => S.colorOverLifetime = value; }
            public MinMaxGradient color { get => S.lifetimeColor; set => S.lifetimeColor = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly Settings S;
            internal SizeOverLifetimeModule(Settings s) => S = s;

            public bool enabled { get => S.sizeOverLifetime; set => S.sizeOverLifetime = value; }
            public MinMaxCurve size { get => S.lifetimeSize; set => S.lifetimeSize = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly Settings S;
            internal LimitVelocityOverLifetimeModule(Settings s) => S = s;

            public bool enabled { get => S.limitVelocity; set => S.limitVelocity = value; }
            public MinMaxCurve limit { get => S.limit; set => S.limit = value; }
            public float dampen { get => S.dampen; set => S.dampen = Mathf.Clamp01(value); }
        }

        public struct TextureSheetAnimationModule
        {
            readonly Settings S;
            internal TextureSheetAnimationModule(Settings s) => S = s;

            public bool enabled { get => S.sheet; set => S.sheet = value; }
            public ParticleSystemAnimationMode mode { get => S.sheetMode; set => S.sheetMode = value; }
            public int numTilesX { get => S.tilesX; set => S.tilesX = Math.Max(1, value); }
            public int numTilesY { get => S.tilesY; set => S.tilesY = Math.Max(1, value); }
            public ParticleSystemAnimationType animation { get => S.sheetAnimation; set => S.sheetAnimation = value; }
            public MinMaxCurve frameOverTime { get => S.frameOverTime; set => S.frameOverTime = value; }
            public int cycleCount { get => S.cycleCount; set => S.cycleCount = value; }
        }
    }
}
