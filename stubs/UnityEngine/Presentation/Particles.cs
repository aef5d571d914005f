// Stand-in for UnityEngine ParticleSystem (+ modules), ParticleSystemRenderer and the ParticleSystem* enums: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemAnimationMode { Grid = 0 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemAnimationRowMode { Random = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float maxParticleSize { get; set; } = .5f;
    }

    // Keeps the settings and counts the particles emitted by hand; nothing is simulated or drawn.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        [Serializable] internal sealed class MainData { public float duration = 5; public bool loop = true, playOnAwake = true; public int maxParticles = 1000; public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, startRotation = 0, gravityModifier = 0; public MinMaxGradient startColor = Color.white; public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local; }
        [Serializable] internal sealed class EmissionData { public bool enabled = true; public MinMaxCurve rateOverTime = 10; }
        [Serializable] internal sealed class ShapeData { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1; public Vector3 position, rotation, scale = Vector3.one; }
        [Serializable] internal sealed class ColorData { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] internal sealed class SizeData { public bool enabled; public MinMaxCurve size = 1; }
        [Serializable] internal sealed class RotationData { public bool enabled; public MinMaxCurve z = 0; }
        [Serializable] internal sealed class LimitData { public bool enabled; public float drag; public bool multiplyDragByParticleSize = true, multiplyDragByParticleVelocity; }
        [Serializable] internal sealed class SheetData { public bool enabled; public ParticleSystemAnimationMode mode; public ParticleSystemAnimationType animation; public ParticleSystemAnimationRowMode rowMode; public int numTilesX = 1, numTilesY = 1, cycleCount = 1; public MinMaxCurve frameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1)); }

        internal MainData m_main = new MainData();
        internal EmissionData m_emission = new EmissionData();
        internal ShapeData m_shape = new ShapeData();
        internal ColorData m_color = new ColorData();
        internal SizeData m_size = new SizeData();
        internal RotationData m_rotation = new RotationData();
        internal LimitData m_limit = new LimitData();
        internal SheetData m_sheet = new SheetData();
        [NonSerialized] List<(float until, int n)> m_alive; // emitted batches and when they die

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        // Unity adds the renderer with the system when it wakes.
        private void Awake()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        // Emitted particles that are still within their lifetime.
        public int particleCount
        {
            get
            {
                if (m_alive == null) return 0;
                // Only batches added through Emit are counted, against Time.time; unlike Unity,
                // nothing simulates the system, so emission.rateOverTime never spawns particles
                // and the count never rises by itself.
                float now = Time.time; m_alive.RemoveAll(b => b.until <= now);
                int n = 0; foreach (var b in m_alive) n += b.n; return Math.Min(n, m_main.maxParticles);
            }
        }
        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        // Nothing reads a playing state, so Play keeps none.
        public void Play(bool withChildren) { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) foreach (var p in Family(withChildren)) p.m_alive = null;
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Family(withChildren)) p.m_alive = null; }
        /// <summary>
        /// Every particle is given the longest lifetime startLifetime can yield, where Unity draws
        /// a lifetime for each particle within its range; a batch here lives as long as its longest
        /// possible member.
        /// </summary>
        public void Emit(int count) => Add(count, m_main.startLifetime.Max());
        public void Emit(EmitParams p, int count) => Add(count, p.m_lifetimeSet ? p.startLifetime : m_main.startLifetime.Max());
        void Add(int count, float life)
        {
            if (count <= 0) return;
            int room = m_main.maxParticles - particleCount; count = Math.Min(count, Math.Max(0, room)); if (count == 0) return;
            (m_alive ?? (m_alive = new List<(float, int)>())).Add((Time.time + life, count));
        }

        public partial struct EmitParams
        {
            internal bool m_lifetimeSet; float m_lifetime;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get => m_lifetime; set { m_lifetime = value; m_lifetimeSet = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constantMin = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            // The largest value it can give (a particle's longest life).
            internal float Max()
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Math.Max(constantMin, constantMax);
                    default:
                        float m = 0; foreach (var c in new[] { curveMin, curveMax }) if (c != null) foreach (var k in c.keys) m = Math.Max(m, k.value);
                        return m * curveMultiplier;
                }
            }
        }

        public partial struct MinMaxGradient
        {
            // Nothing reads a colour setting back, so it keeps no value.
            public MinMaxGradient(Color color) { }
            public MinMaxGradient(Gradient gradient) { }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // Modules are views: every property reads and writes the owning system's settings.
        public partial struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            MainData d => s.m_main;
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
        }
        public partial struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_emission.enabled; set => s.m_emission.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_emission.rateOverTime; set => s.m_emission.rateOverTime = value; }
        }
        public partial struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            ShapeData d => s.m_shape;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public Vector3 position { get => d.position; set => d.position = value; }
            public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
        }
        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_color.enabled; set => s.m_color.enabled = value; }
            public MinMaxGradient color { get => s.m_color.color; set => s.m_color.color = value; }
        }
        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_size.enabled; set => s.m_size.enabled = value; }
            public MinMaxCurve size { get => s.m_size.size; set => s.m_size.size = value; }
        }
        public partial struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s; internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_rotation.enabled; set => s.m_rotation.enabled = value; }
            public MinMaxCurve z { get => s.m_rotation.z; set => s.m_rotation.z = value; }
        }
        public partial struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            LimitData d => s.m_limit;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            /// <summary>
            /// Only constantMax is kept, so a TwoConstants drag comes back as its upper constant
            /// and a Curve drag comes back as 0, while Unity keeps the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve drag { get => d.drag; set => d.drag = value.constantMax; }
            public bool multiplyDragByParticleSize { get => d.multiplyDragByParticleSize; set => d.multiplyDragByParticleSize = value; }
            public bool multiplyDragByParticleVelocity { get => d.multiplyDragByParticleVelocity; set => d.multiplyDragByParticleVelocity = value; }
        }
        public partial struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s; internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
            SheetData d => s.m_sheet;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemAnimationMode mode { get => d.mode; set => d.mode = value; }
            public ParticleSystemAnimationType animation { get => d.animation; set => d.animation = value; }
            public ParticleSystemAnimationRowMode rowMode { get => d.rowMode; set => d.rowMode = value; }
            public int numTilesX { get => d.numTilesX; set => d.numTilesX = value; }
            public int numTilesY { get => d.numTilesY; set => d.numTilesY = value; }
            public int cycleCount { get => d.cycleCount; set => d.cycleCount = value; }
            public MinMaxCurve frameOverTime { get => d.frameOverTime; set => d.frameOverTime = value; }
        }
    }
}
