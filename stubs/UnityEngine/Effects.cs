// Stand-in for the Unity engine (UnityEngine): audio clips and sources, particle systems, curves and gradients; they keep their settings and data, nothing is heard or simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>Interleaved float samples.</summary>
    public sealed class AudioClip : Object
    {
        float[] m_Data = Array.Empty<float>();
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
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
        /// <summary>Writes from offsetSamples on, wrapping past the end as Unity does.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0) return false;
            int start = offsetSamples * m_Channels;
            for (int i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0) return false;
            int start = offsetSamples * m_Channels;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }
    }

    /// <summary>Playing or not, with a play head that follows unscaled time; nothing is heard.</summary>
    public sealed class AudioSource : Behaviour
    {
        [NonSerialized] bool m_Playing, m_Paused;
        [NonSerialized] float m_Time, m_OneShot;
        float m_Volume = 1f;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float panStereo { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying => m_Playing || m_OneShot > 0f;
        public float time { get => m_Time; set => m_Time = value; }

        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            m_Playing = clip; m_Paused = false; m_Time = 0f;
        }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void Stop() { m_Playing = m_Paused = false; m_Time = 0f; m_OneShot = 0f; }
        public void Pause() { if (m_Playing) { m_Playing = false; m_Paused = true; } }
        public void UnPause() { if (m_Paused) { m_Playing = true; m_Paused = false; } }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip && isActiveAndEnabled) m_OneShot = Math.Max(m_OneShot, clip.length / Math.Max(0.01f, Math.Abs(pitch))); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip; source.spatialBlend = 1f; source.volume = volume;
            source.Play();
            Destroy(go, clip ? clip.length : 0f);
        }

        void OnEnable() { if (playOnAwake && clip && !m_Playing) Play(); }
        void OnDisable() => Stop();
        void Update()
        {
            float dt = Time.unscaledDeltaTime * Math.Abs(pitch);
            if (m_OneShot > 0f) m_OneShot = Math.Max(0f, m_OneShot - dt);
            if (!m_Playing) return;
            float length = clip ? clip.length : 0f;
            m_Time += dt;
            if (m_Time < length) return;
            if (loop && length > 0f) m_Time %= length;
            else { m_Playing = false; m_Time = 0f; }
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>Hermite segments between keys, clamped outside them.</summary>
    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] m_Keys;
        public AnimationCurve(params Keyframe[] keys) => m_Keys = (keys ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray();
        public AnimationCurve() : this(Array.Empty<Keyframe>()) { }
        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray(); }
        public int length => m_Keys.Length;
        public Keyframe this[int index] => m_Keys[index];
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key) { m_Keys = m_Keys.Append(key).OrderBy(k => k.time).ToArray(); return Array.IndexOf(m_Keys, key); }
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[^1].time) return m_Keys[^1].value;
            int i = 1;
            while (m_Keys[i].time < time) i++;
            Keyframe a = m_Keys[i - 1], b = m_Keys[i];
            float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public enum GradientMode { Blend, Fixed }
    [Serializable] public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable] public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_Colors = { new(Color.white, 0f), new(Color.white, 1f) };
        GradientAlphaKey[] m_Alphas = { new(1f, 0f), new(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_Colors.Clone(); set => m_Colors = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_Alphas.Clone(); set => m_Alphas = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Sample(m_Colors.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
            c.a = Sample(m_Alphas.Select(k => (k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), time).x;
            return c;
        }
        Vector4 Sample((float time, Vector4 value)[] keys, float t)
        {
            if (keys.Length == 0) return Vector4.one;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                    return mode == GradientMode.Fixed ? keys[i].value : Vector4.Lerp(keys[i - 1].value, keys[i].value, (t - keys[i - 1].time) / Math.Max(1e-6f, keys[i].time - keys[i - 1].time));
            return keys[^1].value;
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public float sortingFudge { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        internal override Bounds? LocalMeshBounds() => null;
    }

    /// <summary>
    /// Keeps its module settings (the module structs write through to the system) and the particles handed
    /// to it by Emit / SetParticles; particles are not moved or aged.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        float m_Duration = 5f, m_SimulationSpeed = 1f;
        bool m_Loop = true, m_PlayOnAwake = true, m_Prewarm;
        MinMaxCurve m_StartDelay, m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotation, m_Gravity;
        MinMaxGradient m_StartColor = Color.white;
        ParticleSystemSimulationSpace m_Space;
        ParticleSystemScalingMode m_Scaling = ParticleSystemScalingMode.Local;
        int m_MaxParticles = 1000;
        bool m_EmissionOn = true, m_ShapeOn = true, m_ColorOn, m_SizeOn, m_VelocityOn, m_NoiseOn;
        MinMaxCurve m_RateOverTime = 10f, m_RateOverDistance, m_Size = 1f, m_VelX, m_VelY, m_VelZ, m_NoiseStrength = 1f;
        ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        float m_Radius = 1f, m_Angle = 25f, m_RadiusThickness = 1f, m_Arc = 360f, m_NoiseFrequency = 0.5f;
        Vector3 m_ShapePosition, m_ShapeRotation, m_ShapeScale = Vector3.one;
        MinMaxGradient m_Color = Color.white;
        ParticleSystemSimulationSpace m_VelSpace;
        [NonSerialized] readonly List<Particle> m_Particles = new();
        [NonSerialized] bool m_Playing, m_Emitting, m_Paused;
        [NonSerialized] System.Random m_Rng;

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new(this);
        public NoiseModule noise => new(this);

        public int particleCount => m_Particles.Count;
        public bool isPlaying => m_Playing && (m_Emitting || m_Particles.Count > 0);
        public bool isEmitting => m_Playing && m_Emitting;
        public bool isPaused => m_Paused;
        public bool isStopped => !isPlaying && !m_Paused;
        public float time { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (ParticleSystem s in Systems(withChildren)) { s.m_Playing = s.m_Emitting = true; s.m_Paused = false; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem s in Systems(withChildren))
            {
                s.m_Emitting = s.m_Paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s.m_Particles.Clear(); s.m_Playing = false; s.time = 0f; }
            }
        }
        public void Pause(bool withChildren = true) { foreach (ParticleSystem s in Systems(withChildren)) if (s.m_Playing) { s.m_Paused = true; s.m_Playing = false; } }
        public void Clear(bool withChildren = true) { foreach (ParticleSystem s in Systems(withChildren)) s.m_Particles.Clear(); }
        public bool IsAlive(bool withChildren = true) => Systems(withChildren).Any(s => s.isPlaying || s.particleCount > 0);
        /// <summary>Moves the system's clock only; no particles are simulated.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { foreach (ParticleSystem s in Systems(withChildren)) s.time = restart ? t : s.time + t; }

        /// <summary>Adds particles at the emitter with the main module's start values.</summary>
        public void Emit(int count)
        {
            m_Rng ??= new System.Random(GetInstanceID());
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
            {
                float r = (float)m_Rng.NextDouble();
                Vector3 dir = m_ShapeType switch
                {
                    ParticleSystemShapeType.Sphere or ParticleSystemShapeType.Hemisphere => Quaternion.Euler((float)m_Rng.NextDouble() * 360f, (float)m_Rng.NextDouble() * 360f, 0f) * Vector3.forward,
                    ParticleSystemShapeType.Cone or ParticleSystemShapeType.ConeVolume => Quaternion.Euler(0f, 0f, (float)m_Rng.NextDouble() * 360f) * Quaternion.Euler((float)m_Rng.NextDouble() * m_Angle, 0f, 0f) * Vector3.forward,
                    _ => Vector3.forward,
                };
                bool world = m_Space == ParticleSystemSimulationSpace.World;
                float lifetime = m_StartLifetime.Evaluate(0f, r), size = m_StartSize.Evaluate(0f, r);
                m_Particles.Add(new Particle
                {
                    position = world ? transform.position : Vector3.zero,
                    velocity = (world ? transform.rotation * dir : dir) * m_StartSpeed.Evaluate(0f, r),
                    startLifetime = lifetime, remainingLifetime = lifetime, startSize = size, startSize3D = new Vector3(size, size, size),
                    rotation = m_StartRotation.Evaluate(0f, r) * Mathf.Rad2Deg, startColor = m_StartColor.Evaluate(0f, r), randomSeed = (uint)m_Rng.Next(),
                });
            }
        }
        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), m_Particles.Count - offset));
            m_Particles.CopyTo(offset, particles, 0, n);
            return n;
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            if (offset == 0) m_Particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++)
                if (offset + i < m_Particles.Count) m_Particles[offset + i] = particles[i]; else m_Particles.Add(particles[i]);
            m_Particles.RemoveAll(p => p.remainingLifetime <= 0f);
        }

        void OnEnable() { if (m_PlayOnAwake && !m_Playing) Play(false); }

        public struct Particle
        {
            public Vector3 position, velocity, startSize3D, rotation3D, angularVelocity3D, axisOfRotation;
            public float remainingLifetime, startLifetime, startSize, rotation, angularVelocity;
            public Color32 startColor;
            public uint randomSeed;
            public Vector3 totalVelocity => velocity;
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }

        [Serializable]
        public struct MinMaxCurve
        {
            ParticleSystemCurveMode m_Mode;
            float m_CurveMultiplier, m_ConstantMin, m_ConstantMax;
            AnimationCurve m_CurveMin, m_CurveMax;
            public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMax = constant; m_CurveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; m_CurveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { m_Mode = ParticleSystemCurveMode.TwoCurves; m_CurveMultiplier = multiplier; m_CurveMin = min; m_CurveMax = max; }
            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }
            public AnimationCurve curveMin { get => m_CurveMin; set => m_CurveMin = value; }
            public AnimationCurve curveMax { get => m_CurveMax; set => m_CurveMax = value; }
            internal float Multiplier { get => m_Mode == ParticleSystemCurveMode.Constant ? m_ConstantMax : m_CurveMultiplier; set { if (m_Mode == ParticleSystemCurveMode.Constant) m_ConstantMax = value; else m_CurveMultiplier = value; } }
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor) => m_Mode switch
            {
                ParticleSystemCurveMode.Constant => m_ConstantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (m_CurveMax?.Evaluate(time) ?? 0f) * m_CurveMultiplier,
                _ => Mathf.Lerp(m_CurveMin?.Evaluate(time) ?? 0f, m_CurveMax?.Evaluate(time) ?? 0f, lerpFactor) * m_CurveMultiplier,
            };
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            ParticleSystemGradientMode m_Mode;
            Gradient m_GradientMin, m_GradientMax;
            Color m_ColorMin, m_ColorMax;
            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { m_Mode = ParticleSystemGradientMode.TwoGradients; m_GradientMin = min; m_GradientMax = max; }
            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
            public Gradient gradientMin { get => m_GradientMin; set => m_GradientMin = value; }
            public Gradient gradientMax { get => m_GradientMax; set => m_GradientMax = value; }
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor) => m_Mode switch
            {
                ParticleSystemGradientMode.Color => m_ColorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor),
                ParticleSystemGradientMode.Gradient or ParticleSystemGradientMode.RandomColor => m_GradientMax?.Evaluate(time) ?? Color.white,
                _ => Color.Lerp(m_GradientMin?.Evaluate(time) ?? Color.white, m_GradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
            };
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        public readonly struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) => s = system;
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool prewarm { get => s.m_Prewarm; set => s.m_Prewarm = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public MinMaxCurve startDelay { get => s.m_StartDelay; set => s.m_StartDelay = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public float startLifetimeMultiplier { get => s.m_StartLifetime.Multiplier; set => s.m_StartLifetime.Multiplier = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public float startSpeedMultiplier { get => s.m_StartSpeed.Multiplier; set => s.m_StartSpeed.Multiplier = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public float startSizeMultiplier { get => s.m_StartSize.Multiplier; set => s.m_StartSize.Multiplier = value; }
            public MinMaxCurve startRotation { get => s.m_StartRotation; set => s.m_StartRotation = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_Gravity; set => s.m_Gravity = value; }
            public float gravityModifierMultiplier { get => s.m_Gravity.Multiplier; set => s.m_Gravity.Multiplier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_Space; set => s.m_Space = value; }
            public float simulationSpeed { get => s.m_SimulationSpeed; set => s.m_SimulationSpeed = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_Scaling; set => s.m_Scaling = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
        }

        public readonly struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.m_EmissionOn; set => s.m_EmissionOn = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.m_RateOverTime.Multiplier; set => s.m_RateOverTime.Multiplier = value; }
            public MinMaxCurve rateOverDistance { get => s.m_RateOverDistance; set => s.m_RateOverDistance = value; }
        }

        public readonly struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.m_ShapeOn; set => s.m_ShapeOn = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float radius { get => s.m_Radius; set => s.m_Radius = value; }
            public float radiusThickness { get => s.m_RadiusThickness; set => s.m_RadiusThickness = value; }
            public float angle { get => s.m_Angle; set => s.m_Angle = value; }
            public float arc { get => s.m_Arc; set => s.m_Arc = value; }
            public Vector3 position { get => s.m_ShapePosition; set => s.m_ShapePosition = value; }
            public Vector3 rotation { get => s.m_ShapeRotation; set => s.m_ShapeRotation = value; }
            public Vector3 scale { get => s.m_ShapeScale; set => s.m_ShapeScale = value; }
        }

        public readonly struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.m_ColorOn; set => s.m_ColorOn = value; }
            public MinMaxGradient color { get => s.m_Color; set => s.m_Color = value; }
        }

        public readonly struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.m_SizeOn; set => s.m_SizeOn = value; }
            public MinMaxCurve size { get => s.m_Size; set => s.m_Size = value; }
            public float sizeMultiplier { get => s.m_Size.Multiplier; set => s.m_Size.Multiplier = value; }
        }

        public readonly struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.m_VelocityOn; set => s.m_VelocityOn = value; }
            public MinMaxCurve x { get => s.m_VelX; set => s.m_VelX = value; }
            public MinMaxCurve y { get => s.m_VelY; set => s.m_VelY = value; }
            public MinMaxCurve z { get => s.m_VelZ; set => s.m_VelZ = value; }
            public ParticleSystemSimulationSpace space { get => s.m_VelSpace; set => s.m_VelSpace = value; }
        }

        public readonly struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.m_NoiseOn; set => s.m_NoiseOn = value; }
            public MinMaxCurve strength { get => s.m_NoiseStrength; set => s.m_NoiseStrength = value; }
            public float frequency { get => s.m_NoiseFrequency; set => s.m_NoiseFrequency = value; }
        }
    }
}
