/*
 * Harmony patches that decide, on the host or in singleplayer, whether a weapon hit on the dealer
 * lands, and that stop light valuables from stunning him. The EnemyHurt prefix works out a ledger
 * key and a time window. It uses the shot tag when one is present and otherwise keys by the
 * shooter, and keeps both in static fields. It then either resolves the hit itself, or the
 * EnemyHealth.Hurt prefix resolves it while the key is still set. A finalizer clears the key. In
 * the same way, the OnCollisionStay prefix records the mass of a valuable. The stun prefix reads
 * that mass, and a finalizer clears it again.
 */
using BuckshotRoulette.Core;
using BuckshotRoulette.Logic;
using BuckshotRoulette.Shells;
using HarmonyLib;
using UnityEngine;

namespace BuckshotRoulette.Dealer;

// Урон по дилеру: попадания оружием сверяются на хосте с журналом выстрелов,
// а лёгкие ценности не оглушают его.
internal static class DealerDamagePatches
{
    /// <summary>
    /// The key is built with ShotLedger.ShotKey, the same way tagged hits build theirs, so this
    /// drops the entry for that shot id.
    /// </summary>
    internal static void ForgetShot(int shotId)
    {
        Ledger.Forget(ShotLedger.ShotKey(shotId));
    }

    /// <summary>
    /// Passes the current time, the 30 s shot window and ShellPool.TakeForShotgun to the ledger,
    /// and returns the ledger's answer.
    /// </summary>
    internal static bool ReserveShotgunShot(int shotId)
    {
        return Ledger.Reserve(ShotLedger.ShotKey(shotId), Time.timeAsDouble, ShotWindowSeconds,
            ShellPool.TakeForShotgun);
    }

    private const double ShotWindowSeconds = 30d;
    private const double ShooterWindowSeconds = 0.35;

    // Удар от этого числа и выше считается убийством и не проверяется.
    private const int KillDamageThreshold = 100_000;

    /// <summary>
    /// A single ledger is shared by every patch and helper in this class.
    /// </summary>
    private static readonly ShotLedger Ledger = new();

    /// <summary>
    /// Set only inside the EnemyHurt prefix and cleared by its finalizer. It is null whenever no
    /// weapon hit is being handled.
    /// </summary>
    private static long? _hitKey;
    private static double _hitWindow;

    // Ценность легче этой массы дилера не оглушает.
    private const float MinStunMass = 1.0f;

    // Масса ударившей ценности, пока идёт обработка её столкновения.
    private static float? _impactMass;

    [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
    internal static class MarkWeaponHit
    {
        [HarmonyPrefix]
        private static bool Prefix(HurtCollider __instance, Enemy _enemy, ref bool __result)
        {
            // Cleared first so that a key from an earlier call cannot carry over into this one.
            _hitKey = null;

            var tag = __instance.GetComponent<ShotTag>();
            // A tag with Id 0 is treated the same as having no tag.
            if (tag != null && tag.Id != 0)
            {
                _hitKey = ShotLedger.ShotKey(tag.Id);
                _hitWindow = ShotWindowSeconds;
            }
            else
            {
                // Пуля, оружие ближнего боя и шокер: ключ по стрелку.
                var isWeaponHit = __instance.GetComponentInParent<ItemGunBullet>() != null
                          || __instance.GetComponentInParent<ItemMelee>() != null
                          || __instance.GetComponentInParent<ItemStunBaton>() != null;
                // Hurts that do not come from a weapon pass through untouched, and the key stays
                // null.
                if (!isWeaponHit)
                    return true;

                var owner = __instance.playerCausingHurt;
                // Uses the player's view id when a player caused the hurt, and otherwise the
                // collider's own instance id, so hits without an owner still get a key.
                _hitKey = ShotLedger.ShooterKey(owner != null ? owner.photonView.ViewID : __instance.GetInstanceID());
                _hitWindow = ShooterWindowSeconds;
            }

            // Clients do not judge hits. The original method runs for them.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return true;
            // The original runs unchanged when there is no enemy, when the collider has no enemy
            // logic, when it hits its own host enemy, or when it is a death pit or enemy-kill
            // collider.
            if (_enemy == null || !__instance.enemyLogic || __instance.enemyHost == _enemy
                || __instance.deathPit || __instance.enemyKill)
                return true;
            if (__instance.enemyDamage >= KillDamageThreshold)
                return true;

            var dealer = _enemy.GetComponent<EnemyDealer>();
            if (dealer == null)
                return true;

            // The ledger reports whether the hit is live and whether it is fresh, and the dealer
            // is told both.
            var live = Ledger.Resolve(_hitKey.Value, Time.timeAsDouble, _hitWindow, ShellPool.Take, out var fresh);
            dealer.OnWeaponHit(live, fresh);
            if (live)
                return true;

            // Setting __result to false and returning false skips the original, so the hit reports
            // that it did no hurt.
            __result = false;
            return false;
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            // A finalizer runs even if the method throws, so the key never outlives this call.
            _hitKey = null;
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    internal static class RollThroughMagazine
    {
        [HarmonyPrefix]
        private static bool Prefix(EnemyHealth __instance, int _damage)
        {
            // This patch acts only while an EnemyHurt weapon hit is being handled, and skips
            // kill-sized damage.
            if (!_hitKey.HasValue || _damage >= KillDamageThreshold || !SemiFunc.IsMasterClientOrSingleplayer())
                return true;

            var dealer = __instance.GetComponent<EnemyDealer>();
            if (dealer == null)
                return true;

            var live = Ledger.Resolve(_hitKey.Value, Time.timeAsDouble, _hitWindow, ShellPool.Take, out var fresh);
            dealer.OnWeaponHit(live, fresh);
            // Returning false skips Hurt, so the dealer takes no damage.
            return live;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
    internal static class MarkImpactMass
    {
        [HarmonyPrefix]
        private static void Prefix(PhysGrabObjectImpactDetector __instance)
        {
            // Mass is recorded only for valuables that have a physics preset. Every other impact
            // leaves it null.
            var preset = __instance.isValuable && __instance.valuableObject != null
                ? __instance.valuableObject.physAttributePreset
                : null;
            _impactMass = preset != null ? preset.mass : (float?)null;
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            // Cleared so that a stun set outside a collision is not filtered by mass.
            _impactMass = null;
        }
    }

    [HarmonyPatch(typeof(EnemyStateStunned), "Set")]
    internal static class LightValuablesDontStun
    {
        [HarmonyPrefix]
        private static bool Prefix(EnemyStateStunned __instance)
        {
            if (!_impactMass.HasValue || __instance.GetComponent<EnemyDealer>() == null)
                return true;

            // A mass of 0.5 is below 1.0, so the prefix returns false and Set is skipped. A mass
            // of exactly 1.0 stuns.
            var stuns = _impactMass >= MinStunMass;
            Plugin.Log.LogInfo($"Удар ценностью массы {_impactMass:F2} по дилеру: {(stuns ? "оглушает" : "лёгкая, не оглушает")}");
            return stuns;
        }
    }
}
