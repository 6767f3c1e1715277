/*
 * Rewrites the live particles of the ParticleSystem on the same object after each frame's
 * simulation. Every particle gets a colour that pulses between a base and a brightened tint, and
 * an alpha that fades in and out with its age. Its velocity is eased toward a slow sinusoidal
 * drift. Configure sets the tints; until it runs, the green defaults apply.
 */
using UnityEngine;

namespace ValheimHerbSmoking;

/// <summary>
/// Pulses the colour and fades the particles of a particle system over their
/// lifetime while nudging them into a slow wandering drift.
/// </summary>
internal sealed class HerbMoteFlicker : MonoBehaviour
{
    private ParticleSystem particles;
    /// <summary>
    /// Reused between frames and grown in LateUpdate to the next power of two when more particles
    /// exist, e.g. 40 particles need 64 slots; it never shrinks.
    /// </summary>
    private ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[32];
    private Color baseColor = new Color(0.32f, 1.0f, 0.16f, 1.0f);
    private Color brightColor = new Color(0.72f, 1.0f, 0.58f, 1.0f);

    internal void Configure(Color color)
    {
        baseColor = color;
        brightColor = Color.Lerp(color, Color.white, 0.48f);
        baseColor.a = brightColor.a = 1.0f;
    }

    /// <summary>
    /// If the object has no ParticleSystem, LateUpdate returns at once.
    /// </summary>
    private void Awake() => particles = GetComponent<ParticleSystem>();

    private void LateUpdate()
    {
        if (particles == null) return;
        int count = particles.particleCount;
        if (count > buffer.Length)
            buffer = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(count)];
        // GetParticles returns how many it actually copied, so only that many are processed and
        // written back.
        count = particles.GetParticles(buffer);
        float time = Time.time;
        for (int i = 0; i < count; i++)
        {
            ParticleSystem.Particle particle = buffer[i];
            // Phase comes from the particle's random seed, so it stays fixed for that particle's
            // life and neighbouring particles flash out of step.
            float phase = (particle.randomSeed % 1009) * 0.037f;
            float slow = Mathf.Sin(time * 2.1f + phase) * 0.5f + 0.5f;
            float quick = Mathf.Sin(time * 4.7f + phase * 1.83f) * 0.5f + 0.5f;
            float pop = Mathf.Pow(Mathf.Clamp01(slow * 0.72f + quick * 0.28f), 3.1f);
            // Runs from 0 at birth to 1 at death; the fade has the same 12% fade-in and 22%
            // fade-out shape as HerbMoteCloud's envelope.
            float age = 1.0f - particle.remainingLifetime /
                Mathf.Max(0.001f, particle.startLifetime);
            float fade = Mathf.SmoothStep(0, 1, Mathf.Clamp01(age / 0.12f)) *
                Mathf.SmoothStep(0, 1, Mathf.Clamp01((1 - age) / 0.22f));
            Color active = Color.Lerp(baseColor, brightColor, pop * 0.42f);
            active.a = Mathf.Lerp(0.5f, 0.74f, pop) * fade;
            particle.startColor = active;
            float clock = time * 0.72f + phase;
            Vector3 wander = new Vector3(Mathf.Sin(clock * 1.13f),
                0.28f + Mathf.Sin(clock * 0.67f + 1.4f) * 0.22f,
                Mathf.Cos(clock * 0.91f + 0.6f)) * 0.022f;
            particle.velocity = Vector3.Lerp(particle.velocity, wander, Time.deltaTime * 0.72f);
            buffer[i] = particle;
        }
        particles.SetParticles(buffer, count);
    }
}
