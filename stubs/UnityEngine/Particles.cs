// Stand-in for UnityEngine's ParticleSystem (modules write through to their system; particles are counted, not drawn) and ParticleSystemRenderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
namespace UnityEngine;

public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18 }
public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

public sealed class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode;
    public float maxParticleSize = 0.5f, minParticleSize, lengthScale = 2f, velocityScale;
    public Mesh mesh;
}

[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed class ParticleSystem : Component, IEngineTick
{
    /// <summary>Every module value by module and property; the module structs read and write here.</summary>
    Dictionary<string, object> m_Values = new();
    [NonSerialized] bool m_Playing, m_Emitting, m_Paused;
    [NonSerialized] float m_Time, m_Rate;
    [NonSerialized] List<float> m_Deaths = new();
    /// <summary>
    /// Every system starts from the same fixed seed, so particle counts repeat exactly from run to
    /// run; Unity seeds each system randomly unless its automatic random seed is turned off.
    /// </summary>
    [NonSerialized] System.Random m_Random = new(1);
    internal T G<T>(string module, T def, [CallerMemberName] string key = "") => m_Values.TryGetValue(module + key, out var v) ? (T)v : def;
    internal void S(string module, object value, [CallerMemberName] string key = "") => m_Values[module + key] = value;
    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public ShapeModule shape => new(this);
    public ColorOverLifetimeModule colorOverLifetime => new(this);
    public SizeOverLifetimeModule sizeOverLifetime => new(this);
    public RotationOverLifetimeModule rotationOverLifetime => new(this);
    public NoiseModule noise => new(this);
    public bool isPlaying => m_Playing && !m_Paused;
    public bool isEmitting => m_Playing && m_Emitting && !m_Paused;
    public bool isStopped => !m_Playing && m_Deaths.Count == 0;
    public int particleCount => m_Deaths.Count;
    public float time { get => m_Time; set => m_Time = value; }
    public void Play() => Play(true);
    public void Play(bool withChildren)
    {
        foreach (var ps in Systems(withChildren))
        {
            if (!ps.m_Playing) { ps.m_Time = 0f; ps.m_Rate = 0f; ps.FireBursts(-1f, 0f); }
            ps.m_Playing = ps.m_Emitting = true;
            ps.m_Paused = false;
        }
    }
    public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        foreach (var ps in Systems(withChildren))
        {
            ps.m_Playing = ps.m_Emitting = ps.m_Paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_Deaths.Clear();
        }
    }
    public void Pause(bool withChildren = true) { foreach (var ps in Systems(withChildren)) ps.m_Paused = true; }
    public void Clear(bool withChildren = true) { foreach (var ps in Systems(withChildren)) ps.m_Deaths.Clear(); }
    public void Emit(int count) { for (var i = 0; i < count; i++) Spawn(); }
    IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    void Spawn()
    {
        // The random draw is passed as the curve time, not as the lerp factor, so in TwoConstants
        // mode every lifetime is the midpoint: MinMaxCurve(2, 4) gives Lerp(2, 4, 0.5) = 3 every
        // time, where Unity picks anywhere between 2 and 4.
        if (m_Deaths.Count < main.maxParticles) m_Deaths.Add(m_Time + main.startLifetime.Evaluate((float)m_Random.NextDouble()));
    }
    void FireBursts(float from, float to)
    {
        foreach (var b in emission.GetBursts())
            if (b.time > from && b.time <= to) Emit((int)b.count.Evaluate((float)m_Random.NextDouble()));
    }
    void Advance(float dt)
    {
        var m = main;
        float from = m_Time, end = m.duration;
        m_Time += dt;
        if (m_Emitting && emission.enabled)
        {
            FireBursts(from, Mathf.Min(m_Time, end));
            // The rate curve is always read at 0.5, not at the system's normalized time as Unity
            // does, so a curved rate stays at its middle value; a constant rate of 10 with dt 0.05
            // adds 0.5 per tick and spawns one particle every second tick.
            for (m_Rate += emission.rateOverTime.Evaluate(0.5f) * dt; m_Rate >= 1f; m_Rate--) Spawn();
        }
        if (m_Time >= end)
        {
            if (m.loop && m_Emitting) { m_Time -= end; m_Deaths = m_Deaths.Select(d => d - end).ToList(); FireBursts(-1f, m_Time); }
            else m_Emitting = false;
        }
        m_Deaths.RemoveAll(d => d <= m_Time);
        if (!m_Emitting && m_Deaths.Count == 0) m_Playing = false;
    }
    void IEngineTick.EngineTick(bool beforeUpdate)
    {
        if (beforeUpdate || !m_Playing || m_Paused) return;
        var m = main;
        Advance((m.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime) * m.simulationSpeed);
    }
    internal override void OnLive(bool on)
    {
        if (on && main.playOnAwake) Play(false);
        if (!on) Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    [Serializable]
    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode;
        public float constant, constantMin, constantMax, curveMultiplier;
        public AnimationCurve curve, curveMin, curveMax;
        public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; curveMultiplier = 1f; }
        public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
        public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
        public static implicit operator MinMaxCurve(float constant) => new(constant);
        public float Evaluate(float time) => Evaluate(time, 0.5f);
        public float Evaluate(float time, float lerpFactor) => mode switch
        {
            ParticleSystemCurveMode.Constant => constant,
            ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
            ParticleSystemCurveMode.Curve => curve.Evaluate(time) * curveMultiplier,
            _ => Mathf.Lerp(curveMin.Evaluate(time), curveMax.Evaluate(time), lerpFactor) * curveMultiplier,
        };
    }
    [Serializable]
    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode;
        public Color color, colorMin, colorMax;
        public Gradient gradient, gradientMin, gradientMax;
        public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
        public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
        public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
        public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        public static implicit operator MinMaxGradient(Color color) => new(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
    }
    [Serializable]
    public struct Burst
    {
        public float time;
        public MinMaxCurve count;
        public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count)) { }
        public Burst(float _time, MinMaxCurve _count) { time = _time; count = _count; }
    }
    public struct MainModule
    {
        readonly ParticleSystem s;
        internal MainModule(ParticleSystem system) => s = system;
        public float duration { get => s.G("m", 5f); set => s.S("m", value); }
        public bool loop { get => s.G("m", true); set => s.S("m", value); }
        /// <summary>
        /// Stored but never read: playback always starts from empty, while Unity simulates one full
        /// cycle first when prewarm is set on a looping system.
        /// </summary>
        public bool prewarm { get => s.G("m", false); set => s.S("m", value); }
        public bool playOnAwake { get => s.G("m", true); set => s.S("m", value); }
        public bool useUnscaledTime { get => s.G("m", false); set => s.S("m", value); }
        public MinMaxCurve startLifetime { get => s.G("m", new MinMaxCurve(5f)); set => s.S("m", value); }
        public MinMaxCurve startSpeed { get => s.G("m", new MinMaxCurve(5f)); set => s.S("m", value); }
        public MinMaxCurve startSize { get => s.G("m", new MinMaxCurve(1f)); set => s.S("m", value); }
        public MinMaxCurve startRotation { get => s.G("m", new MinMaxCurve(0f)); set => s.S("m", value); }
        public MinMaxGradient startColor { get => s.G("m", new MinMaxGradient(Color.white)); set => s.S("m", value); }
        public MinMaxCurve gravityModifier { get => s.G("m", new MinMaxCurve(0f)); set => s.S("m", value); }
        public float simulationSpeed { get => s.G("m", 1f); set => s.S("m", value); }
        public ParticleSystemSimulationSpace simulationSpace { get => s.G("m", ParticleSystemSimulationSpace.Local); set => s.S("m", value); }
        public int maxParticles { get => s.G("m", 1000); set => s.S("m", value); }
    }
    public struct EmissionModule
    {
        readonly ParticleSystem s;
        internal EmissionModule(ParticleSystem system) => s = system;
        public bool enabled { get => s.G("e", true); set => s.S("e", value); }
        public MinMaxCurve rateOverTime { get => s.G("e", new MinMaxCurve(10f)); set => s.S("e", value); }
        public void SetBursts(Burst[] bursts) => s.S("e", bursts.ToArray(), "bursts");
        internal Burst[] GetBursts() => s.G("e", new Burst[0], "bursts");
    }
    public struct ShapeModule
    {
        readonly ParticleSystem s;
        internal ShapeModule(ParticleSystem system) => s = system;
        public bool enabled { get => s.G("s", true); set => s.S("s", value); }
        public ParticleSystemShapeType shapeType { get => s.G("s", ParticleSystemShapeType.Cone); set => s.S("s", value); }
        public float angle { get => s.G("s", 25f); set => s.S("s", value); }
        public float radius { get => s.G("s", 1f); set => s.S("s", value); }
        public float radiusThickness { get => s.G("s", 1f); set => s.S("s", value); }
        public Vector3 rotation { get => s.G("s", Vector3.zero); set => s.S("s", value); }
    }
    public struct ColorOverLifetimeModule
    {
        readonly ParticleSystem s;
        internal ColorOverLifetimeModule(ParticleSystem system) => s = system;
        public bool enabled { get => s.G("c", false); set => s.S("c", value); }
        public MinMaxGradient color { get => s.G("c", new MinMaxGradient(Color.white)); set => s.S("c", value); }
    }
    public struct SizeOverLifetimeModule
    {
        readonly ParticleSystem s;
        internal SizeOverLifetimeModule(ParticleSystem system) => s = system;
        public bool enabled { get => s.G("z", false); set => s.S("z", value); }
        public MinMaxCurve size { get => s.G("z", new MinMaxCurve(1f)); set => s.S("z", value); }
    }
    public struct RotationOverLifetimeModule
    {
        readonly ParticleSystem s;
        internal RotationOverLifetimeModule(ParticleSystem system) => s = system;
        public bool enabled { get => s.G("r", false); set => s.S("r", value); }
        public MinMaxCurve z { get => s.G("r", new MinMaxCurve(0.7853982f)); set => s.S("r", value); }
    }
    public struct NoiseModule
    {
        readonly ParticleSystem s;
        internal NoiseModule(ParticleSystem system) => s = system;
        public bool enabled { get => s.G("n", false); set => s.S("n", value); }
        public MinMaxCurve strength { get => s.G("n", new MinMaxCurve(1f)); set => s.S("n", value); }
        public float frequency { get => s.G("n", 0.5f); set => s.S("n", value); }
        public MinMaxCurve scrollSpeed { get => s.G("n", new MinMaxCurve(0f)); set => s.S("n", value); }
    }
}
