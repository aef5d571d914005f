// Stand-in for UnityEngine ParticleSystem (+ modules), ParticleSystemRenderer and the ParticleSystem* enums: not the real UnityEngine; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, SphereShell = 1, Hemisphere = 2, HemisphereShell = 3, Cone = 4, Box = 5, Mesh = 6, ConeShell = 7, ConeVolume = 8, ConeVolumeShell = 9, Circle = 10, CircleEdge = 11, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemAnimationRowMode { Custom = 0, Random = 1, MeshIndex = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float maxParticleSize { get; set; } = .5f;
        public float minParticleSize { get; set; }
        public float sortingFudge { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
    }

    // Keeps the settings and counts the particles emitted by hand; nothing is simulated or drawn.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        [Serializable] internal sealed class MainData { public float duration = 5, simulationSpeed = 1; public bool loop = true, playOnAwake = true, prewarm; public int maxParticles = 1000; public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, startRotation = 0, gravityModifier = 0, startDelay = 0; public MinMaxGradient startColor = Color.white; public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local; public Transform customSimulationSpace; }
        [Serializable] internal sealed class EmissionData { public bool enabled = true; public MinMaxCurve rateOverTime = 10, rateOverDistance = 0; }
        [Serializable] internal sealed class ShapeData { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1, angle = 25, arc = 360, radiusThickness = 1; public Vector3 position, rotation, scale = Vector3.one; }
        [Serializable] internal sealed class ColorData { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] internal sealed class SizeData { public bool enabled; public MinMaxCurve size = 1; }
        [Serializable] internal sealed class RotationData { public bool enabled; public MinMaxCurve z = 0; }
        [Serializable] internal sealed class LimitData { public bool enabled; public float drag, dampen = 1; public MinMaxCurve limit = 1; public bool multiplyDragByParticleSize = true, multiplyDragByParticleVelocity; }
        [Serializable] internal sealed class SheetData { public bool enabled; public ParticleSystemAnimationMode mode; public ParticleSystemAnimationType animation; public ParticleSystemAnimationRowMode rowMode; public int numTilesX = 1, numTilesY = 1, cycleCount = 1, rowIndex; public MinMaxCurve frameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1)); }

        internal MainData m_main = new MainData();
        internal EmissionData m_emission = new EmissionData();
        internal ShapeData m_shape = new ShapeData();
        internal ColorData m_color = new ColorData();
        internal SizeData m_size = new SizeData();
        internal RotationData m_rotation = new RotationData();
        internal LimitData m_limit = new LimitData();
        internal SheetData m_sheet = new SheetData();
        [NonSerialized] bool m_playing, m_emitting; // a copy starts stopped (then plays if playOnAwake)
        [NonSerialized] List<(float until, int n)> m_alive; // emitted batches and when they die
        [NonSerialized] float m_time;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        // Unity adds the renderer with the system and starts a playOnAwake system when it wakes.
        private void Awake()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (m_main.playOnAwake) { m_playing = m_emitting = true; m_time = 0; }
        }

        public bool isPlaying => m_playing;
        public bool isEmitting => m_playing && m_emitting;
        public bool isStopped => !m_playing && particleCount == 0;
        public bool isPaused => false;
        public float time { get => m_time; set => m_time = value; }
        // Emitted particles that are still within their lifetime.
        public int particleCount
        {
            get
            {
                if (m_alive == null) return 0;
                float now = Time.time; m_alive.RemoveAll(b => b.until <= now);
                int n = 0; foreach (var b in m_alive) n += b.n; return Math.Min(n, m_main.maxParticles);
            }
        }
        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Family(withChildren)) { if (!p.m_playing) p.m_time = 0; p.m_playing = p.m_emitting = true; } }
        public void Pause() { }
        public void Pause(bool withChildren) { }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Family(withChildren)) { p.m_playing = p.m_emitting = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_alive = null; }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Family(withChildren)) p.m_alive = null; }
        public void Simulate(float t) => Simulate(t, true, true);
        public void Simulate(float t, bool withChildren, bool restart) { foreach (var p in Family(withChildren)) p.m_time = restart ? t : p.m_time + t; }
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
            public Vector3 axisOfRotation { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get => m_lifetime; set { m_lifetime = value; m_lifetimeSet = true; } }
            public uint randomSeed { get; set; }
            public bool applyShapeToPosition { get; set; }
            public void ResetStartLifetime() => m_lifetimeSet = false;
        }

        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constantMin = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float t) => Evaluate(t, 1f);
            public float Evaluate(float t, float lerp)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerp);
                    case ParticleSystemCurveMode.Curve: return curveMax == null ? 0 : curveMax.Evaluate(t) * curveMultiplier;
                    default: return Mathf.Lerp(curveMin == null ? 0 : curveMin.Evaluate(t), curveMax == null ? 0 : curveMax.Evaluate(t), lerp) * curveMultiplier;
                }
            }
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
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public Color Evaluate(float t) => Evaluate(t, 1f);
            public Color Evaluate(float t, float lerp)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerp);
                    case ParticleSystemGradientMode.Gradient: return gradientMax != null ? gradientMax.Evaluate(t) : Color.white;
                    default: return Color.Lerp(gradientMin != null ? gradientMin.Evaluate(t) : Color.white, gradientMax != null ? gradientMax.Evaluate(t) : Color.white, lerp);
                }
            }
        }

        // Modules are views: every property reads and writes the owning system's settings.
        public partial struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            MainData d => s.m_main;
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool prewarm { get => d.prewarm; set => d.prewarm = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public float simulationSpeed { get => d.simulationSpeed; set => d.simulationSpeed = value; }
            public MinMaxCurve startDelay { get => d.startDelay; set => d.startDelay = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public float startLifetimeMultiplier { get => d.startLifetime.constantMax; set { var c = d.startLifetime; c.constantMax = value; d.startLifetime = c; } }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public float startSpeedMultiplier { get => d.startSpeed.constantMax; set { var c = d.startSpeed; c.constantMax = value; d.startSpeed = c; } }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public float startSizeMultiplier { get => d.startSize.constantMax; set { var c = d.startSize; c.constantMax = value; d.startSize = c; } }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public float gravityModifierMultiplier { get => d.gravityModifier.constantMax; set { var c = d.gravityModifier; c.constantMax = value; d.gravityModifier = c; } }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public Transform customSimulationSpace { get => d.customSimulationSpace; set => d.customSimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
        }
        public partial struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_emission.enabled; set => s.m_emission.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_emission.rateOverTime; set => s.m_emission.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.m_emission.rateOverTime.constantMax; set { var c = s.m_emission.rateOverTime; c.constantMax = value; s.m_emission.rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => s.m_emission.rateOverDistance; set => s.m_emission.rateOverDistance = value; }
        }
        public partial struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            ShapeData d => s.m_shape;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float arc { get => d.arc; set => d.arc = value; }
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
            public float sizeMultiplier { get => s.m_size.size.curveMultiplier; set { var c = s.m_size.size; c.curveMultiplier = value; s.m_size.size = c; } }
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
            public MinMaxCurve limit { get => d.limit; set => d.limit = value; }
            public float dampen { get => d.dampen; set => d.dampen = value; }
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
            public int rowIndex { get => d.rowIndex; set => d.rowIndex = value; }
            public MinMaxCurve frameOverTime { get => d.frameOverTime; set => d.frameOverTime = value; }
        }
    }
}
