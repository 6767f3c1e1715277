/*
 * Builds the pipe's particle, light and sound effects at runtime, and decodes WAV bytes into audio
 * clips. Smoke and Ignite share the same recipe: a new GameObject gets a particle system, a
 * renderer and a material made on first use and then reused. Smoke returns an emitter that stays
 * silent until its caller sets a rate, while Ignite fires once and cleans up after itself.
 * InhaleCrackle takes its clip from EmbeddedWav, which keeps one clip per resource name in a
 * static cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace ValheimHerbSmoking;

/// <summary>Smoke, ignition flash and sounds of the pipe; also reads the embedded WAV sounds.</summary>
internal static class PipeVfx
{
    /// <summary>
    /// Keyed by resource name, not clip name. A clip that has been destroyed tests false in Unity,
    /// so it is decoded again instead of being returned.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> Clips = new();
    /// <summary>
    /// Both are assigned through sharedMaterial, so every emitter of a kind uses one material, and
    /// editing it changes them all.
    /// </summary>
    private static Material smokeMaterial, igniteMaterial;

    /// <summary>
    /// A smoke emitter in the strain's colour. Emission starts at 0; PipePerformance drives the
    /// rate and places the emitter every frame.
    /// </summary>
    internal static ParticleSystem Smoke(Transform parent, bool mouth, string effectName)
    {
        GameObject holder = new(mouth ? "PipeMouthSmoke" : "PipeBowlSmoke");
        holder.transform.SetParent(parent, false);
        ParticleSystem smoke = holder.AddComponent<ParticleSystem>();
        Color colour = HerbMoteCloud.ColorFor(PipeRegistry.StrainGroundItem(effectName));
        ParticleSystem.MainModule main = smoke.main;
        main.loop = true;
        // Exhaled smoke is larger, slower to fade and drifts further than the bowl's wisps.
        main.startLifetime = mouth ? 2.6f : 1.5f;
        main.startSize = mouth ? 0.08f : 0.03f;
        main.startSpeed = mouth ? 0.32f : 0.1f;
        main.startColor = new Color(colour.r, colour.g, colour.b, 0.6f);
        main.maxParticles = 400;
        // World space leaves emitted particles where they were born as the pipe moves, so smoke
        // trails behind instead of following it.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystem.EmissionModule emission = smoke.emission;
        emission.rateOverTime = 0f;
        ParticleSystem.ShapeModule shape = smoke.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = mouth ? 16f : 7f;
        shape.radius = mouth ? 0.015f : 0.006f;
        ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
        if (!renderer) renderer = holder.AddComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = smokeMaterial ? smokeMaterial : (smokeMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Pipe smoke" });
        holder.AddComponent<HerbMoteFlicker>().Configure(colour);
        smoke.Play();
        return smoke;
    }

    /// <summary>A burst of rune sparks with a light flash that removes itself after 0.6 s.</summary>
    internal static void Ignite(Vector3 position)
    {
        GameObject flash = new("PipeIgnition");
        flash.transform.position = position;
        ParticleSystem sparks = flash.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = sparks.main;
        main.loop = false;
        main.startLifetime = 0.35f;
        main.startSize = 0.025f;
        main.startSpeed = 0.45f;
        main.startColor = new Color(1f, 0.55f, 0.18f, 1f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystem.EmissionModule emission = sparks.emission;
        emission.rateOverTime = 0f;
        ParticleSystemRenderer renderer = flash.GetComponent<ParticleSystemRenderer>();
        if (!renderer) renderer = flash.AddComponent<ParticleSystemRenderer>();
        if (!igniteMaterial) igniteMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Pipe ignition runes", mainTexture = PipeAssets.Rune };
        renderer.sharedMaterial = igniteMaterial;
        // Emit bypasses the emission module, whose rate is 0 and which does not loop, so exactly
        // these 14 sparks appear.
        sparks.Emit(14);
        Light light = flash.AddComponent<Light>();
        light.color = new Color(1f, 0.45f, 0.12f);
        light.range = 0.9f;
        light.intensity = 1.4f;
        light.shadows = LightShadows.None;
        // The 0.6 s delay outlasts the 0.35 s spark lifetime, so the last sparks fade before the
        // object goes.
        UnityEngine.Object.Destroy(flash, 0.6f);
    }

    /// <summary>A spatial one-shot crackle on the pipe; PipePerformance fades, stops and destroys it.</summary>
    internal static AudioSource InhaleCrackle(GameObject pipe)
    {
        AudioSource source = pipe.AddComponent<AudioSource>();
        source.clip = EmbeddedWav("pipe_inhale_crackle.wav", "Pipe inhale crackle");
        source.playOnAwake = false;
        source.loop = false;
        // A spatialBlend of 1 makes the sound fully 3D; it is heard at full level within 0.5 m and
        // fades out towards 12 m.
        source.spatialBlend = 1f;
        source.minDistance = 0.5f;
        source.maxDistance = 12f;
        source.volume = 0.045f;
        source.Play();
        return source;
    }

    /// <summary>
    /// Reads an embedded 16-bit PCM WAV (its fmt and data chunks) into a clip; each file is read
    /// once and the clip is cached.
    /// </summary>
    internal static AudioClip EmbeddedWav(string name, string clipName)
    {
        if (Clips.TryGetValue(name, out AudioClip cached) && cached) return cached;
        byte[] data = PipeAssets.Resource(name);
        // Only the RIFF and WAVE tags are checked; the total size in bytes 4 to 7 is ignored.
        if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
            throw new InvalidDataException("Not a WAV file: " + name);
        int channels = 0, rate = 0, bits = 0, format = 0, start = -1, length = 0;
        // Each pass needs a full 8-byte chunk header. A second fmt or data chunk overwrites the
        // values of the first.
        for (int offset = 12; offset + 8 <= data.Length;)
        {
            string id = Encoding.ASCII.GetString(data, offset, 4);
            int size = BitConverter.ToInt32(data, offset + 4);
            if (id == "fmt ")
            {
                // Offsets inside the fmt body are format at +8 (1 is PCM), channels at +10, sample
                // rate at +12 and bits per sample at +22. Byte rate and block align are skipped.
                format = BitConverter.ToInt16(data, offset + 8);
                channels = BitConverter.ToInt16(data, offset + 10);
                rate = BitConverter.ToInt32(data, offset + 12);
                bits = BitConverter.ToInt16(data, offset + 22);
            }
            else if (id == "data")
            {
                start = offset + 8;
                // Clamping lets a truncated file decode what is present rather than read past the
                // array.
                length = Math.Min(size, data.Length - start);
            }
            // Chunks are padded to an even size.
            offset += 8 + size + (size & 1);
        }
        if (format != 1 || bits != 16 || channels < 1 || rate <= 0 || start < 0)
            throw new InvalidDataException("Unsupported WAV (16-bit PCM expected): " + name);
        // Each frame is 2 bytes times channels. For example, 44101 stereo bytes give 44101 / 4 =
        // 11025 frames, or 22050 samples, and the odd trailing byte is dropped.
        int frames = length / (2 * channels);
        float[] samples = new float[frames * channels];
        // Dividing by 32768 maps -32768..32767 onto -1..just under 1. The samples stay
        // interleaved, which is the layout SetData expects.
        for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, start + i * 2) / 32768f;
        // With stream set to false, the clip holds all its data at once, so the single SetData
        // call fills it.
        AudioClip clip = AudioClip.Create(clipName, frames, channels, rate, false);
        clip.SetData(samples, 0);
        Clips[name] = clip;
        return clip;
    }
}
