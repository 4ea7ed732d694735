using BuckshotRoulette.Core;
using UnityEngine;

namespace BuckshotRoulette.Shells;

/// <summary>
/// Эффекты выстрела, взятые у ванильного дробовика: звук, тряска камеры и
/// дульная вспышка; для холостого — щелчок, хлопок и облако дыма.
/// </summary>
internal static class GunFx
{
    private const string ShotgunPath = "Items/Item Gun Shotgun";
    private static ItemGun _gun;
    private static Sound _pop;
    private static GameObject _puffPrefab;

    /// <summary>
    /// If loading fails, Fire becomes silent, but Blank still plays the pop and the puff.
    /// </summary>
    public static void Load()
    {
        var prefab = Resources.Load<GameObject>(ShotgunPath);
        _gun = prefab != null ? prefab.GetComponent<ItemGun>() : null;
        if (_gun == null) Plugin.Log.LogError("Не найден ItemGun в " + ShotgunPath + ": у дробовиков не будет звука выстрела");
    }

    public static void Fire(Transform muzzle)
    {
        if (_gun == null || muzzle == null) return;

        SemiFunc.CameraShakeImpactDistance(muzzle.position, 5f, 0.1f, 3f, 16f);
        SemiFunc.CameraShakeDistance(muzzle.position, 0.1f, 0.1f, 3f, 16f);
        _gun.soundShoot.Play(muzzle.position);
        _gun.soundShootGlobal.Play(muzzle.position);

        // Дульная вспышка ванильного дробовика, прикреплённая к стволу
        if (_gun.muzzleFlashPrefab == null) return;
        // The flash is parented to the muzzle, so it follows the barrel.
        var flash = Object.Instantiate(_gun.muzzleFlashPrefab, muzzle.position, muzzle.rotation, muzzle);
        flash.GetComponent<ItemGunMuzzleFlash>()?.ActivateAllEffects();
    }

    /// <summary>
    /// Холостой: щелчок, бумажный хлопок и облако дыма, как у кино-холостых,
    /// без огня и с лёгкой тряской.
    /// </summary>
    public static void Blank(Transform muzzle)
    {
        if (muzzle == null) return;

        SemiFunc.CameraShakeImpactDistance(muzzle.position, 1.5f, 0.1f, 2f, 8f);
        if (_gun != null) _gun.soundNoAmmoClick.Play(muzzle.position);   // щелчок ружейного спуска
        // The pop clip is generated once on first use and then shared.
        _pop ??= new Sound { Sounds = [PopClip()], Volume = 0.6f, VolumeRandom = 0.05f, PitchRandom = 0.08f };
        _pop.Play(muzzle.position);
        // Облако дыма у ствола, рассеивается само.
        var puff = Object.Instantiate(PuffPrefab(), muzzle.position, muzzle.rotation);
        puff.SetActive(true); // шаблон лежит неактивным, иначе эмиссия не включится
        // The burst happens at t=0 and particles live at most 1.2 s, so 2.5 s leaves room for
        // every particle to fade out.
        Object.Destroy(puff, 2.5f);
    }

    /// <summary>Сухой щелчок спуска: патрон не дослали.</summary>
    public static void Click(Vector3 position)
    {
        if (_gun != null) _gun.soundNoAmmoClick.Play(position);
    }

    /// <summary>Одиночный бумажный хлопок холостого: быстрая огибающая и лёгкий хруст</summary>
    private static AudioClip PopClip()
    {
        // 0.35 × 44100 = 15435.
        const int count = 15435;   // 0,35 сек при 44,1 кГц
        var samples = new float[count];
        // The fixed seed makes every generated pop identical.
        var random = new System.Random(11);
        var crack = 0f;
        for (var i = 0; i < count; i++)
        {
            var t = i / 44100f;
            // exp(−18 × 0.35) ≈ 0.002, so the clip has almost no sound left by its end.
            var decay = Mathf.Exp(-t * 18f);
            // This one-pole low-pass with factor 0.08 smooths white noise into a softer crackle.
            crack += ((float)random.NextDouble() * 2f - 1f - crack) * 0.08f;
            samples[i] = 0.9f * decay * (crack * 3f + 0.3f * Mathf.Sin(t * 2f * Mathf.PI * 90f));
        }

        var clip = AudioClip.Create("BuckshotRoulette Blank Pop", count, 1, 44100, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>Пшик-облако светлого дыма.</summary>
    private static GameObject PuffPrefab()
    {
        // The prefab is built once. It is inactive so it never emits by itself, and it survives
        // scene loads.
        if (_puffPrefab != null) return _puffPrefab;

        _puffPrefab = new GameObject("BuckshotRoulette Blank Puff");
        _puffPrefab.SetActive(false);
        Object.DontDestroyOnLoad(_puffPrefab);

        var puff = _puffPrefab.AddComponent<ParticleSystem>();
        var main = puff.main;
        main.loop = false;
        main.duration = 0.2f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.55f, 0.55f, 0.5f), new Color(0.75f, 0.75f, 0.72f, 0.7f));
        main.simulationSpace = ParticleSystemSimulationSpace.World; // дым висит в воздухе, а не едет со стволом
        main.gravityModifier = -0.05f;
        var emission = puff.emission;
        emission.rateOverTime = 0f;
        // One burst of 14 particles at the start, with no continuous emission.
        emission.SetBursts([new ParticleSystem.Burst(0f, 14)]);
        var shape = puff.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 12f;  // дым вылетает по вектору выстрела почти в точку, а не веером
        shape.radius = 0.02f;
        var size = puff.sizeOverLifetime;
        size.enabled = true;
        // Particle size grows from 0.6× to 2.2× over each particle's lifetime.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));
        var fading = puff.colorOverLifetime;
        fading.enabled = true;
        var alpha = new Gradient();
        // Alpha goes from 1 to 0 over each particle's lifetime, so the puff fades instead of
        // popping out of view.
        alpha.SetKeys(
            [new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)],
            [new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f)]);
        fading.color = alpha;

        var fxRenderer = _puffPrefab.GetComponent<ParticleSystemRenderer>();
        var material = FxTextures.AlphaMaterial("BuckshotRoulette Blank Puff", FxTextures.Smoke());
        // Without a material the puff is still spawned, but its renderer is disabled.
        if (material != null) fxRenderer.sharedMaterial = material;
        else fxRenderer.enabled = false;

        return _puffPrefab;
    }
}
