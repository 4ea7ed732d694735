/*
 * Holds cached resources for the hacksaw: outline shells, a lazily built sparks prefab and a saw
 * sound synthesized in code. The material, the prefab and the Sound are each created on first use
 * and reused afterwards. SawSeconds is the one duration shared by the Sawing wait, the particle
 * emission and the clip length.
 */
using System.Collections.Generic;
using BuckshotRoulette.Core;
using UnityEngine;
using Random = System.Random;

namespace BuckshotRoulette.Items;

/// <summary>
/// Подсветка распиливаемого предмета, искры от пилы и звук пиления.
/// </summary>
internal static class HacksawFx
{
    /// <summary>
    /// Shells are drawn 6% larger than the source mesh so they show around its edges.
    /// </summary>
    private const float OutlineScale = 1.06f;
    private static readonly Color OutlineColor = new(1f, 0.85f, 0.1f, 0.45f);
    private static Material _outlineMaterial;
    private static GameObject _sparksPrefab;
    private static Sound _saw;

    /// <summary>Длительность пиления.</summary>
    public const float SawSeconds = 1.6f;

    /// <summary>Оболочки: чуть увеличенные копии мешей предмета полупрозрачным цветом подсветки.</summary>
    public static List<GameObject> Outline(GameObject target)
    {
        var outline = new List<GameObject>();
        // A null result is not cached, so creation is retried on the next call and an empty list
        // is returned meanwhile.
        _outlineMaterial ??= FxTextures.AlphaMaterial("BuckshotRoulette Hacksaw Outline", null);
        if (_outlineMaterial == null) return outline;
        // The colour is reassigned on every call because the material is shared by all shells.
        _outlineMaterial.color = OutlineColor;
        foreach (var renderer in target.GetComponentsInChildren<MeshRenderer>())
        {
            var source = renderer.GetComponent<MeshFilter>();
            // Disabled renderers and meshless filters get no shell.
            if (!renderer.enabled || source == null || source.sharedMesh == null) continue;
            var shell = new GameObject("Hacksaw Outline");
            shell.transform.SetParent(renderer.transform, false);
            var center = source.sharedMesh.bounds.center;
            shell.transform.localScale = Vector3.one * OutlineScale;
            // Scales about the mesh bounds centre c, not the pivot: the offset is c − 1.06c. With
            // c = (0, 0.5, 0) the offset is (0, −0.03, 0), and the centre lands at 0.53 − 0.03 =
            // 0.5.
            shell.transform.localPosition = center - center * OutlineScale;
            shell.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
            var shellRenderer = shell.AddComponent<MeshRenderer>();
            shellRenderer.sharedMaterial = _outlineMaterial;
            // The shell casts and receives no shadows, so it does not darken the item beneath it.
            shellRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shellRenderer.receiveShadows = false;
            outline.Add(shell);
        }
        return outline;
    }

    /// <summary>Искры из точки пропила; исчезают через секунду после окончания пиления.</summary>
    public static void Sparks(Transform anchor, Vector3 localPosition)
    {
        // Parented to the anchor so the emitter follows the gun, while the world simulation space
        // leaves emitted sparks behind.
        var sparks = Object.Instantiate(SparksPrefab(), anchor);
        sparks.transform.localPosition = localPosition;
        // A world identity rotation makes the spray direction independent of how the gun is
        // turned.
        sparks.transform.rotation = Quaternion.identity;
        // The prefab is stored inactive, so the copy only starts emitting once activated here.
        sparks.SetActive(true);
        // The extra second outlasts the 0.6 s maximum particle lifetime after emission stops.
        Object.Destroy(sparks, SawSeconds + 1.0f);
    }

    private static GameObject SparksPrefab()
    {
        if (_sparksPrefab != null) return _sparksPrefab;
        _sparksPrefab = new GameObject("BuckshotRoulette Hacksaw Sparks");
        // Kept inactive so the template never emits itself, and kept alive across scene loads by
        // DontDestroyOnLoad.
        _sparksPrefab.SetActive(false);
        Object.DontDestroyOnLoad(_sparksPrefab);
        var system = _sparksPrefab.AddComponent<ParticleSystem>();
        var main = system.main;
        main.loop = false;
        main.duration = SawSeconds;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.0f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.030f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.55f, 0.10f, 1f), new Color(1f, 0.95f, 0.50f, 1f));
        // Гравитация: искры вылетают из точки распиловки и падают дугой под ноги,
        // а не стоячим пучком.
        main.gravityModifier = 1.2f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = system.emission;
        // At 70 per second over 1.6 s, this is about 112 sparks.
        emission.rateOverTime = 70f;
        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.radius = 0.04f;
        shape.rotation = new Vector3(-90f, 0f, 0f);
        var colorOverLifetime = system.colorOverLifetime;
        colorOverLifetime.enabled = true;
        var gradient = new Gradient();
        // Each spark fades from white to orange while its alpha falls to zero.
        gradient.SetKeys(
            [new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.4f, 0.1f), 1f)],
            [new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f)]);
        colorOverLifetime.color = gradient;
        var renderer = _sparksPrefab.GetComponent<ParticleSystemRenderer>();
        // Stretch mode draws each spark as a streak along its velocity.
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.velocityScale = 0.04f;
        renderer.lengthScale = 1f;
        var material = FxTextures.AlphaMaterial("BuckshotRoulette Hacksaw Sparks", FxTextures.Smoke());
        // Without a material the renderer is disabled, so the particles simulate but show nothing.
        if (material != null)
            renderer.sharedMaterial = material;
        else
            renderer.enabled = false;
        return _sparksPrefab;
    }

    /// <summary>Пиление металла: стрекот зубьев через набор резонансных фильтров.</summary>
    public static void SawSound(Vector3 position)
    {
        // The clip is synthesized once, on the first call.
        _saw ??= new Sound
        {
            Sounds = [SawClip()],
            Volume = 0.8f,
            VolumeRandom = 0f,
            PitchRandom = 0.04f,
        };
        _saw.Play(position);
    }

    private static AudioClip SawClip()
    {
        var seconds = SawSeconds;
        // 44100 × 1.6 = 70560 mono samples.
        var samples = Mathf.CeilToInt(44100 * seconds);
        var data = new float[samples];
        // A fixed seed yields the same clip on every run.
        var random = new Random(7);
        (float frequency, float decay, float gain)[] bands = [(2150f, 9f, 1f), (3380f, 12f, 0.7f), (5120f, 16f, 0.5f), (7930f, 22f, 0.35f), (11200f, 30f, 0.2f)];
        var y1 = new float[bands.Length];
        var y2 = new float[bands.Length];
        var biquad = new (float a1, float a2, float gain)[bands.Length];
        for (var i = 0; i < bands.Length; i++)
        {
            // Pole radius per band; for 2150 Hz with decay 9 it is exp(−9/44100) ≈ 0.9998, a long
            // ring.
            var fade = Mathf.Exp(-bands[i].decay / 44100f);
            var omega = Mathf.PI * 2f * bands[i].frequency / 44100f;
            // Two-pole resonator y[n] = 2r·cos ω·y[n−1] − r²·y[n−2] + g·x[n], with the input
            // scaled by (1 − r) to keep the output bounded.
            biquad[i] = (2f * fade * Mathf.Cos(omega), -fade * fade, bands[i].gain * (1f - fade));
        }
        const float strokeRate = 2.6f;
        var serrationPhase = 0f;
        var noiseLp = 0f;
        for (var i = 0; i < samples; i++)
        {
            var time = i / 44100f;
            // Ход пилы вперёд-назад; на обратном ходе зубья бьют слабее.
            var stroke = Mathf.Sin(time * strokeRate % 1f * Mathf.PI);
            var speed = Mathf.Abs(stroke);
            // Even-numbered strokes count as forward; return strokes bite at 0.45.
            var forward = (int)(time * strokeRate) % 2 == 0;
            var bite = speed * (forward ? 1f : 0.45f);
            // The tooth rate rises from 250 to 900 Hz with speed, and a click fires each time the
            // phase wraps past 1.
            serrationPhase += (250f + 650f * speed) / 44100f;
            var click = 0f;
            if (serrationPhase >= 1f)
            {
                serrationPhase -= 1f;
                click = bite * (0.6f + 0.4f * (float)random.NextDouble());
            }
            // One-pole low-pass with coefficient 0.6 over white noise scaled by bite.
            noiseLp += (((float)random.NextDouble() * 2f - 1f) * bite - noiseLp) * 0.6f;
            var drive = click * 4f + noiseLp * 0.5f;
            var body = 0f;
            for (var b = 0; b < bands.Length; b++)
            {
                var sample = biquad[b].a1 * y1[b] + biquad[b].a2 * y2[b] + biquad[b].gain * drive;
                y2[b] = y1[b];
                y1[b] = sample;
                body += sample;
            }
            // 50 ms fade-in and 150 ms fade-out; at 1.5 s the second factor is 0.1 / 0.15 ≈ 0.67.
            var envelope = Mathf.Clamp01(time / 0.05f) * Mathf.Clamp01((seconds - time) / 0.15f);
            // The resonator sum is multiplied by the duration (1.6) and hard-clamped to [−1, 1].
            data[i] = Mathf.Clamp(envelope * (body * seconds + noiseLp * 0.35f), -1f, 1f);
        }
        var clip = AudioClip.Create("BuckshotRoulette Hacksaw", samples, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }
}
