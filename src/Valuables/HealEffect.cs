/*
 * Load must run before Play: it caches the pack's "Heal Effects" child and its use sound in static
 * fields. If Load failed, Play returns early and does nothing. Each Play makes a separate copy
 * parented to the target, so several heals can overlap.
 */
using BuckshotRoulette.Core;
using UnityEngine;

namespace BuckshotRoulette.Valuables;

/// <summary>
/// Короткий эффект лечения: частицы и звук берём у ванильного небольшого пака
/// аптечки и проигрываем короткой одноразовой копией вокруг игрока.
/// </summary>
internal static class HealEffect
{
    private const string PackPath = "Items/Item Health Pack Small";
    /// <summary>
    /// This one offset places both the particle copy, locally, and the sound, in world space.
    /// </summary>
    private const float PlayerHeight = 0.7f;
    private const float Lifetime = 4f;

    private static GameObject _particles;
    private static Sound _sound;

    public static void Load()
    {
        var packPrefab = Resources.Load<GameObject>(PackPath);
        var effects = packPrefab != null ? packPrefab.transform.Find("Heal Effects") : null;
        var pack = packPrefab != null ? packPrefab.GetComponent<ItemHealthPack>() : null;
        // On failure both fields stay unset, so later Play calls return immediately.
        if (effects == null || pack == null)
        {
            Plugin.Log.LogError("Эффект лечения не найден в " + PackPath);
            return;
        }

        _particles = effects.gameObject;
        _sound = pack.soundUse;
    }

    public static void Play(Transform around)
    {
        if (_particles == null || around == null) return;

        // Parenting makes the effect follow the moving player.
        var fx = Object.Instantiate(_particles, around);
        fx.transform.localPosition = Vector3.up * PlayerHeight;
        fx.transform.localRotation = Quaternion.identity;
        // Activating the copy and calling Play on every child system starts it whatever active and
        // play-on-awake state it inherited from the pack.
        fx.SetActive(true);
        foreach (var particle in fx.GetComponentsInChildren<ParticleSystem>(true))
            particle.Play();
        Object.Destroy(fx, Lifetime);

        // For a player at (2, 0, 5) the sound plays at (2, 0.7, 5); if the sound failed to load,
        // it is skipped.
        _sound?.Play(around.position + Vector3.up * PlayerHeight, 1f, 1f, 1f, 1f);
    }
}
