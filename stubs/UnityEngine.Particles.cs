/*
 * Stand-in for UnityEngine.ParticleSystemModule: the particle system, its modules and its
 * renderer, holding only what the mod calls. Nothing is drawn or simulated. The modules are views
 * on settings the system keeps, as in the engine, and Emit really counts particles: each lives
 * for its start lifetime on the stand-in's clock and counts until then, up to maxParticles.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every module setting lives in a value-type struct on the system, and each module property
    /// returns a fresh struct that reads and writes those fields through the system, so a change
    /// made through a module lands on the system, as in Unity. Time passes only through Time.time:
    /// a particle counts from Emit until its death time, and there is no update step. Of all the
    /// settings, only the start lifetime and maxParticles have any effect, and only on Emit and
    /// particleCount; Unity would also simulate and draw with the rest.
    /// </summary>
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard }
    public enum ParticleSystemShapeType { Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemNoiseQuality { Low, High = 2 }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants = 3 }

    /// <summary>Keeps its settings and its live particles' death times.</summary>
    public class ParticleSystem : Component
    {
        /// <summary>A constant, a random pick between two constants, or a curve scaled by a multiplier.</summary>
        public struct MinMaxCurve
        {
            internal ParticleSystemCurveMode mode;
            internal float constantMin, constantMax, curveMultiplier;
            internal AnimationCurve curve;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

            /// <summary>The value at a normalized time; lerp picks between the two constants.</summary>
            internal float Evaluate(float time, float lerp)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerp);
                    case ParticleSystemCurveMode.Curve: return curve != null ? curve.Evaluate(time) * curveMultiplier : 0f;
                    default: return constantMax;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour or a gradient.</summary>
        public struct MinMaxGradient
        {
            internal Color color;
            internal Gradient gradient;

            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        /// <summary>Overrides for one Emit call; a lifetime set here replaces the system's.</summary>
        public struct EmitParams
        {
            float life;
            internal bool hasLife;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startLifetime { get => life; set { life = value; hasLife = true; } }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
        }

        // Module settings: value types, so a copied system keeps its own.
        internal struct MainData
        {
            public bool loop, playOnAwake, startSize3D;
            public int maxParticles;
            public float duration, gravity;
            public ParticleSystemSimulationSpace space;
            public ParticleSystemScalingMode scaling;
            public MinMaxCurve startSpeed, startSize, startLifetime, startRotation;
            public MinMaxGradient startColor;
        }
        internal struct ShapeData
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float radius, angle;
            public Vector3 rotation, scale;
        }
        internal struct OverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve curve;
            public MinMaxGradient gradient;
            public float limit, dampen;
        }
        internal struct NoiseData
        {
            public bool enabled, damping;
            public MinMaxCurve strength, scrollSpeed;
            public float frequency;
            public ParticleSystemNoiseQuality quality;
        }
        internal struct SheetData
        {
            public bool enabled;
            public int numTilesX, numTilesY, cycleCount;
            public ParticleSystemAnimationType animation;
            public MinMaxCurve frameOverTime, startFrame;
        }

        internal MainData mainData = new MainData
        {
            loop = true, playOnAwake = true, maxParticles = 1000, duration = 5f, scaling = ParticleSystemScalingMode.Local,
            startSpeed = 5f, startSize = 1f, startLifetime = 5f, startColor = Color.white
        };
        internal bool emissionOn = true;
        internal ShapeData shapeData = new ShapeData { enabled = true, shapeType = ParticleSystemShapeType.Cone, radius = 1f, angle = 25f, scale = Vector3.one };
        internal OverLifetimeData colorData, sizeData, rotationData, limitData;
        internal NoiseData noiseData = new NoiseData { strength = 1f, frequency = 0.5f, scrollSpeed = 0f, damping = true, quality = ParticleSystemNoiseQuality.High };
        internal SheetData sheetData = new SheetData { numTilesX = 1, numTilesY = 1, cycleCount = 1 };

        // Playing from the start, as playOnAwake (on by default) makes a newly added system.
        bool playing = true;
        readonly List<float> deaths = new List<float>();

        /// <summary>The engine adds the renderer together with the system. The stand-in's
        /// AddComponent knows no required components, so the system adds it on first use.</summary>
        ParticleSystem Used()
        {
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
            return this;
        }

        public MainModule main => new MainModule(Used());
        public EmissionModule emission => new EmissionModule(Used());
        public ShapeModule shape => new ShapeModule(Used());
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(Used());
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(Used());
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(Used());
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(Used());
        public NoiseModule noise => new NoiseModule(Used());
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(Used());

        /// <summary>Particles whose lifetime has not yet run out.</summary>
        public int particleCount { get { deaths.RemoveAll(d => d <= Time.time); return deaths.Count; } }
        public bool isPlaying => playing;
        public bool isStopped => !playing && particleCount == 0;

        public void Play() => Used().playing = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>
        /// withChildren is ignored, so only this system stops; Unity also stops child particle
        /// systems when it is true, which is the default through Stop().
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Used().playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) deaths.Clear();
        }

        public void Clear() => Used().deaths.Clear();

        /// <summary>Emits count particles with the system's start lifetime.</summary>
        public void Emit(int count) => Emit(new EmitParams(), count);

        /// <summary>Emits count particles, each living for the params' lifetime if set, else for
        /// the system's start lifetime; those beyond maxParticles are not born.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            int room = Used().mainData.maxParticles - particleCount;
            for (int i = 0; i < count && i < room; i++)
            {
                // A curve start lifetime is always read at time 0 here, whereas Unity reads it at
                // the system's current point within its duration.
                float life = emitParams.hasLife ? emitParams.startLifetime : mainData.startLifetime.Evaluate(0f, Random.value);
                deaths.Add(Time.time + life);
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.mainData.loop; set => s.mainData.loop = value; }
            public bool playOnAwake { get => s.mainData.playOnAwake; set => s.mainData.playOnAwake = value; }
            public int maxParticles { get => s.mainData.maxParticles; set => s.mainData.maxParticles = value; }
            public float duration { get => s.mainData.duration; set => s.mainData.duration = value; }
            public float gravityModifier { get => s.mainData.gravity; set => s.mainData.gravity = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.mainData.space; set => s.mainData.space = value; }
            public ParticleSystemScalingMode scalingMode { get => s.mainData.scaling; set => s.mainData.scaling = value; }
            public MinMaxCurve startSpeed { get => s.mainData.startSpeed; set => s.mainData.startSpeed = value; }
            public MinMaxCurve startSize { get => s.mainData.startSize; set => s.mainData.startSize = value; }
            public bool startSize3D { get => s.mainData.startSize3D; set => s.mainData.startSize3D = value; }
            public MinMaxCurve startLifetime { get => s.mainData.startLifetime; set => s.mainData.startLifetime = value; }
            public MinMaxCurve startRotation { get => s.mainData.startRotation; set => s.mainData.startRotation = value; }
            public MinMaxGradient startColor { get => s.mainData.startColor; set => s.mainData.startColor = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionOn; set => s.emissionOn = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeData.enabled; set => s.shapeData.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeData.shapeType; set => s.shapeData.shapeType = value; }
            public float radius { get => s.shapeData.radius; set => s.shapeData.radius = value; }
            public float angle { get => s.shapeData.angle; set => s.shapeData.angle = value; }
            public Vector3 rotation { get => s.shapeData.rotation; set => s.shapeData.rotation = value; }
            public Vector3 scale { get => s.shapeData.scale; set => s.shapeData.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorData.enabled; set => s.colorData.enabled = value; }
            public MinMaxGradient color { get => s.colorData.gradient; set => s.colorData.gradient = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeData.enabled; set => s.sizeData.enabled = value; }
            public MinMaxCurve size { get => s.sizeData.curve; set => s.sizeData.curve = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.rotationData.enabled; set => s.rotationData.enabled = value; }
            public MinMaxCurve z { get => s.rotationData.curve; set => s.rotationData.curve = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.limitData.enabled; set => s.limitData.enabled = value; }
            /// <summary>
            /// The setter keeps only value.constantMax, so a curve or a two-constant range set here
            /// reads back as a single constant; Unity keeps the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve limit { get => s.limitData.limit; set => s.limitData.limit = value.constantMax; }
            public float dampen { get => s.limitData.dampen; set => s.limitData.dampen = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.noiseData.enabled; set => s.noiseData.enabled = value; }
            public MinMaxCurve strength { get => s.noiseData.strength; set => s.noiseData.strength = value; }
            public float frequency { get => s.noiseData.frequency; set => s.noiseData.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseData.scrollSpeed; set => s.noiseData.scrollSpeed = value; }
            public ParticleSystemNoiseQuality quality { get => s.noiseData.quality; set => s.noiseData.quality = value; }
            public bool damping { get => s.noiseData.damping; set => s.noiseData.damping = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s;
            internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sheetData.enabled; set => s.sheetData.enabled = value; }
            public int numTilesX { get => s.sheetData.numTilesX; set => s.sheetData.numTilesX = value; }
            public int numTilesY { get => s.sheetData.numTilesY; set => s.sheetData.numTilesY = value; }
            public ParticleSystemAnimationType animation { get => s.sheetData.animation; set => s.sheetData.animation = value; }
            public MinMaxCurve frameOverTime { get => s.sheetData.frameOverTime; set => s.sheetData.frameOverTime = value; }
            public MinMaxCurve startFrame { get => s.sheetData.startFrame; set => s.sheetData.startFrame = value; }
            public int cycleCount { get => s.sheetData.cycleCount; set => s.sheetData.cycleCount = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float minParticleSize { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }
}
