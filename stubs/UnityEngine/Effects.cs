// Stand-in for the Unity engine (UnityEngine): audio clips and sources, particle systems; they keep their settings and data, nothing is heard or simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>Interleaved float samples.</summary>
public sealed class AudioClip : Object
{
    float[] m_Data;
    int m_Samples, m_Channels, m_Frequency;
    AudioClip() { }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
        return new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Data = new float[lengthSamples * channels] };
    }
    public int samples => m_Samples;
    public int channels => m_Channels;
    public int frequency => m_Frequency;
    public float length => (float)m_Samples / m_Frequency;
    /// <summary>Copies from offsetSamples on, wrapping past the end as Unity does.</summary>
    public bool SetData(float[] data, int offsetSamples) { for (int i = 0; i < data.Length; i++) m_Data[(offsetSamples * m_Channels + i) % m_Data.Length] = data[i]; return true; }
}

/// <summary>Playing or not, with a play head that follows unscaled time; nothing is heard.</summary>
public sealed class AudioSource : Behaviour
{
    [NonSerialized] bool m_Playing;
    [NonSerialized] float m_Time;
    float m_Volume = 1f;
    public AudioClip clip { get; set; }
    public bool loop { get; set; }
    public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
    public float pitch { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public bool isPlaying => m_Playing;
    public float time { get => m_Time; set => m_Time = value; }

    public void Play()
    {
        if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
        m_Playing = clip;
        m_Time = 0f;
    }
    public void Stop() { m_Playing = false; m_Time = 0f; }

    void OnEnable() { if (playOnAwake && clip && !m_Playing) Play(); }
    void OnDisable() => Stop();
    void Update()
    {
        float dt = Time.unscaledDeltaTime * Math.Abs(pitch), length = clip ? clip.length : 0f;
        if (!m_Playing || (m_Time += dt) < length) return;
        if (loop && length > 0f) m_Time %= length;
        else Stop();
    }
}

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Rectangle = 18 }
public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

public sealed class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode { get; set; }
    /// <summary>
    /// These bounds come out as a zero-size box at the transform's position. Unity's particle
    /// renderer bounds enclose the live particles.
    /// </summary>
    internal override Bounds? LocalBounds() => null;
}

/// <summary>
/// Keeps its module settings (the module structs write through to the system) and the particles given to it by
/// Emit / SetParticles; particles are neither moved nor aged.
/// </summary>
[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed class ParticleSystem : Component
{
    float m_Radius = 1f, m_Angle = 25f;
    bool m_Loop = true;
    MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_RateOverTime = 10f;
    MinMaxGradient m_StartColor = Color.white;
    ParticleSystemSimulationSpace m_Space;
    ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
    int m_MaxParticles = 1000;
    [NonSerialized] readonly List<Particle> m_Particles = new();
    [NonSerialized] bool m_Playing, m_Emitting;
    [NonSerialized] System.Random m_Rng;

    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public ShapeModule shape => new(this);
    public int particleCount => m_Particles.Count;
    public bool isPlaying => m_Playing && (m_Emitting || m_Particles.Count > 0);

    IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    public void Play(bool withChildren = true) { foreach (ParticleSystem s in Systems(withChildren)) s.m_Playing = s.m_Emitting = true; }
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        foreach (ParticleSystem s in Systems(withChildren))
        {
            s.m_Emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s.m_Particles.Clear(); s.m_Playing = false; }
        }
    }
    public void Clear(bool withChildren = true) { foreach (ParticleSystem s in Systems(withChildren)) s.m_Particles.Clear(); }

    /// <summary>Adds particles at the emitter with the main module's start values, heading forward (spread by a cone shape).</summary>
    public void Emit(int count)
    {
        m_Rng ??= new System.Random(GetInstanceID());
        bool world = m_Space == ParticleSystemSimulationSpace.World;
        for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
        {
            float r = (float)m_Rng.NextDouble();
            // Only a cone shape spreads directions here, and every shape starts its particles at
            // the emitter's point. Unity places particles across the shape, using its radius, and
            // a sphere shape sends them in all directions.
            Vector3 dir = Quaternion.Euler(0f, 0f, r * 360f) * Quaternion.Euler((float)m_Rng.NextDouble() * (m_ShapeType == ParticleSystemShapeType.Cone ? m_Angle : 0f), 0f, 0f) * Vector3.forward;
            float lifetime = m_StartLifetime.constant;
            m_Particles.Add(new Particle
            {
                position = world ? transform.position : Vector3.zero, velocity = (world ? transform.rotation * dir : dir) * m_StartSpeed.constant,
                startLifetime = lifetime, remainingLifetime = lifetime, startSize = m_StartSize.constant,
                startColor = m_StartColor.color, randomSeed = (uint)m_Rng.Next(),
            });
        }
    }
    public int GetParticles(Particle[] particles) { int n = Math.Min(particles.Length, m_Particles.Count); m_Particles.CopyTo(0, particles, 0, n); return n; }
    /// <summary>Replaces the particles with the first size ones given; those with no lifetime left are dropped.</summary>
    public void SetParticles(Particle[] particles, int size)
    {
        m_Particles.Clear();
        m_Particles.AddRange(particles.Take(size).Where(p => p.remainingLifetime > 0f));
    }
    public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

    /// <summary>
    /// Every system starts playing when enabled, like Unity's default of main.playOnAwake. This
    /// stub has no setting to turn that off.
    /// </summary>
    void OnEnable() { if (!m_Playing) Play(false); }

    public struct Particle
    {
        public Vector3 position, velocity;
        public float remainingLifetime, startLifetime, startSize;
        public Color32 startColor;
        public uint randomSeed;
    }

    /// <summary>A constant; the mod sets no curves or ranges.</summary>
    [Serializable]
    public struct MinMaxCurve
    {
        public MinMaxCurve(float constant) => this.constant = constant;
        public float constant { get; set; }
        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }

    /// <summary>A colour; the mod sets no gradients or ranges.</summary>
    [Serializable]
    public struct MinMaxGradient
    {
        public MinMaxGradient(Color color) => this.color = color;
        public Color color { get; set; }
        public static implicit operator MinMaxGradient(Color color) => new(color);
    }

    public readonly struct MainModule
    {
        readonly ParticleSystem s;
        internal MainModule(ParticleSystem system) => s = system;
        public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
        public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
        public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
        public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
        public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.m_Space; set => s.m_Space = value; }
        public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
    }

    public readonly struct EmissionModule
    {
        readonly ParticleSystem s;
        internal EmissionModule(ParticleSystem system) => s = system;
        public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
    }

    public readonly struct ShapeModule
    {
        readonly ParticleSystem s;
        internal ShapeModule(ParticleSystem system) => s = system;
        public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
        public float radius { get => s.m_Radius; set => s.m_Radius = value; }
        public float angle { get => s.m_Angle; set => s.m_Angle = value; }
    }
}
