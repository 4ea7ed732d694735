/*
 * Builds a looping, world-space cloud of dark smoke particles around a point under a given parent,
 * and lets callers stop new puffs from appearing. Create sets up the GameObject, the
 * ParticleSystem modules and the renderer, then adds DealerAura last. Awake caches the particle
 * system that Create has already added. SetVisible then only switches emission on that cached
 * system.
 */
using BuckshotRoulette.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace BuckshotRoulette.Dealer;

// Тьма вокруг дилера: клубы тёмного дыма из системы частиц.
internal sealed class DealerAura : MonoBehaviour
{
    private ParticleSystem _particles;

    /// <summary>
    /// The center is a local position under the parent. The caller gets back the DealerAura
    /// component, not the GameObject.
    /// </summary>
    public static DealerAura Create(Transform parent, Vector3 center)
    {
        var go = new GameObject("Darkness Aura");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;

        var ps = go.AddComponent<ParticleSystem>();

        var main = ps.main;
        main.loop = true;
        // With prewarm on, the cloud is already full when it first appears, instead of building up
        // from nothing.
        main.prewarm = true;
        main.duration = 4f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.55f, 1.1f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0f, 0f, 0f, 0.75f),
            new Color(0.03f, 0.01f, 0.01f, 0.95f));
        // Particles are simulated in world space, so when the parent moves, smoke that is already
        // alive stays where it was born and trails behind.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // At 80 per second and at most 1.4 s of life, about 112 particles are alive at once, which
        // stays under this cap of 160.
        main.maxParticles = 160;

        var emission = ps.emission;
        emission.rateOverTime = 80f;

        // Облако по всей сфере, а не только по её поверхности.
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.5f;
        shape.radiusThickness = 1f;

        // Рождение плавное, гибель плавная, без щелчка прозрачности.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var gradient = new Gradient();
        // Alpha rises from 0 to 1 over the first quarter of a particle's life, holds until 70%,
        // then falls back to 0. It multiplies the start color's alpha.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = gradient;

        // Клуб чуть вырастает за жизнь.
        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // The start size is scaled from 0.6 to 1.25 over a particle's life, so a puff starting at
        // size 1.1 goes from 0.66 to 1.375.
        sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.25f));

        // Медленный дрейф вихрем.
        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.25f;
        noise.frequency = 0.5f;
        noise.scrollSpeed = 0.3f;

        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);

        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.renderMode = ParticleSystemRenderMode.Billboard;
        pr.maxParticleSize = 3f;
        pr.shadowCastingMode = ShadowCastingMode.Off;
        pr.receiveShadows = false;

        var mat = FxTextures.AlphaMaterial("Dealer Darkness", FxTextures.Smoke());
        // If FxTextures gives no material, the renderer is switched off rather than drawn with its
        // default material.
        if (mat != null) pr.sharedMaterial = mat;
        else pr.enabled = false;

        // The ParticleSystem already exists at this point, so the new component's Awake can find
        // it.
        return go.AddComponent<DealerAura>();
    }

    private void Awake()
    {
        _particles = GetComponent<ParticleSystem>();
    }

    // Гасится только эмиссия: то, что уже в воздухе, доживает своё.
    public void SetVisible(bool visible)
    {
        var emission = _particles.emission;
        emission.enabled = visible;
    }
}
