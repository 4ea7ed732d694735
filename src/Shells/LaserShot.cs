using HarmonyLib;
using UnityEngine;

namespace BuckshotRoulette.Shells;

/// <summary>
/// Номер выстрела на объекте урона.
/// </summary>
internal sealed class ShotTag : MonoBehaviour
{
    /// <summary>
    /// Ids start at 1, since 0 in Pending and Id means "no shot".
    /// </summary>
    private static int _lastId;

    /// <summary>Номер текущего выстрела, пока идёт ShootRPC.</summary>
    internal static int Pending;

    public int Id;

    public static int Next() => ++_lastId;
}

/// <summary>
/// Лазер получает новый номер выстрела при каждом включении, а при выключении
/// этот номер забывается в учёте урона дилеру.
/// </summary>
internal sealed class LaserShot : MonoBehaviour
{
    private ShotTag _tag;

    private void Awake()
    {
        _tag = GetComponent<ShotTag>() ?? gameObject.AddComponent<ShotTag>();
    }

    private void OnEnable()
    {
        // Each enable starts a new shot, so one continuous beam counts as a single shot.
        _tag.Id = ShotTag.Next();
    }

    private void OnDisable()
    {
        // An Id of 0 means the laser was never enabled, so there is nothing to forget.
        if (_tag != null && _tag.Id != 0) Dealer.DealerDamagePatches.ForgetShot(_tag.Id);
    }

    /// <summary>Помечает HurtCollider лазера.</summary>
    internal static void Mark(SemiLaser laser)
    {
        var hurt = laser != null ? laser.GetComponentInChildren<HurtCollider>(true) : null;
        // The component is added only once per laser collider.
        if (hurt != null && hurt.GetComponent<LaserShot>() == null) hurt.gameObject.AddComponent<LaserShot>();
    }
}

[HarmonyPatch(typeof(ItemGun), nameof(ItemGun.ShootRPC))]
internal static class ShotTagGunShot
{
    static bool Prefix(ItemGun __instance)
    {
        // Дробовик с патронами стреляет только через BuckshotFire, где номер уже выдан
        if (__instance.GetComponent<Items.BuckshotShells>() != null) return ShotTag.Pending != 0;

        // Only the host assigns numbers. On clients Pending stays 0, so their bullets are not
        // tagged.
        if (SemiFunc.IsMasterClientOrSingleplayer()) ShotTag.Pending = ShotTag.Next();
        return true;
    }

    /// <summary>
    /// The finalizer also runs when ShootRPC throws or the prefix blocks it, so Pending never leaks
    /// into the next shot.
    /// </summary>
    static void Finalizer(ItemGun __instance) => ShotTag.Pending = 0;
}

[HarmonyPatch(typeof(ItemGun), nameof(ItemGun.ShootBulletRPC))]
internal static class ShotTagBullet
{
    static void Postfix(ItemGun __instance)
    {
        // Пуля текущего выстрела получает его номер
        if (ShotTag.Pending == 0 || __instance.hurtCollider == null) return;

        // The gun's hurt collider is reused for each shot, so its tag is overwritten with the
        // current id.
        var tag = __instance.hurtCollider.GetComponent<ShotTag>() ?? __instance.hurtCollider.gameObject.AddComponent<ShotTag>();
        tag.Id = ShotTag.Pending;
    }
}

[HarmonyPatch(typeof(ItemGunLaser), "Start")]
internal static class ShotTagGunLaser
{
    private static void Postfix(ItemGunLaser __instance) => LaserShot.Mark(__instance.semiLaser);
}

[HarmonyPatch(typeof(ItemCartLaser), "Start")]
internal static class ShotTagCartLaser
{
    private static void Postfix(ItemCartLaser __instance) => LaserShot.Mark(__instance.semiLaser);
}
