/*
 * Keeps a hacksaw boost on a weapon and makes the weapon's next hit use the value the boost
 * returns, changing the weapon's look to match. Arm charges the boost and shows the cut look.
 * Consume spends it and announces SpentRPC, which reverts the look and mirrors the spent state on
 * clients. For guns, a ShootRPC prefix marks the boosted gun in a static field, a ShootBulletRPC
 * postfix doubles the bullet collider's enemy damage for that gun, and a finalizer clears the mark
 * and consumes the boost. For other weapons, an EnemyHurt prefix swaps in the value Consume
 * returns, and a finalizer puts the original damage back.
 */
using BuckshotRoulette.Logic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BuckshotRoulette.Items;

// Компонент на оружии: усиление ножовки живёт на самом предмете.
internal sealed class SawedOff : MonoBehaviour
{
    private readonly HacksawBoost _boost = new();
    private static readonly Color Tint = new Color(1.0f, 0.45f, 0.42f, 1.0f);
    /// <summary>
    /// The shader property ID is looked up once and reused by every tint.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private PhotonView? _view;

    public bool Active => _boost.Active;

    /// <summary>
    /// Returns the existing component or adds one, so each item has at most one boost holder.
    /// </summary>
    public static SawedOff On(GameObject item) => item.GetComponent<SawedOff>() ?? item.AddComponent<SawedOff>();

    private void Awake() => _view = GetComponent<PhotonView>();

    public bool Arm()
    {
        if (!_boost.Arm())
        {
            return false;
        }

        ShowCut(true);
        return true;
    }

    /// Расходует заряд. В сетевой игре сообщает об этом всем остальным.
    public int Consume(int damage)
    {
        var doubled = _boost.Consume(damage);
        // In a networked game the RPC reaches every client, the caller included. Otherwise the
        // handler runs locally.
        if (SemiFunc.IsMultiplayer() && _view != null)
        {
            _view.RPC(nameof(SpentRPC), RpcTarget.All);
        }
        else
        {
            SpentRPC();
        }

        return doubled;
    }

    [PunRPC]
    private void SpentRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }

        // The host has already spent the boost in Consume, so only other peers spend their copy
        // here, with zero damage.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            _boost.Consume(0);
        }

        ShowCut(false);
        Plugin.Log.LogInfo("Ножовка: усиление " + name + " потрачено");
    }

    private void ShowCut(bool cut)
    {
        // У дробовика есть собственная модель обрезки; прочее оружие просто перекрашивается.
        var model = GetComponentInChildren<BuckshotModel>(true);
        if (model != null)
        {
            model.SetSawed(cut);
            return;
        }

        var block = new MaterialPropertyBlock();
        // Disabled renderers keep whatever look they already have.
        foreach (var render in GetComponentsInChildren<MeshRenderer>())
        {
            if (!render.enabled)
            {
                continue;
            }

            if (cut)
            {
                // The renderer's current block is read first, so overrides of other properties
                // survive the tint.
                render.GetPropertyBlock(block);
                block.SetColor(ColorId, Tint);
                render.SetPropertyBlock(block);
            }
            else
            {
                // Passing null clears all per-renderer overrides, including the tint.
                render.SetPropertyBlock(null);
            }
        }
    }
}

/// Выстрел из оружия с активным усилением.
[HarmonyPatch(typeof(ItemGun), "ShootRPC")]
internal static class SawedOffGunShot
{
    /// <summary>
    /// The boosted gun is stored in a field shared between the shot patches. While it points at a
    /// gun, that gun's bullets get doubled enemy damage.
    /// </summary>
    internal static ItemGun? BoostedGun;

    [HarmonyPrefix]
    private static void Prefix(ItemGun __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var sawedOff = __instance.GetComponent<SawedOff>();
        if (sawedOff != null && sawedOff.Active)
        {
            BoostedGun = __instance;
        }
    }

    /// <summary>
    /// The finalizer also runs when ShootRPC throws, so the mark is always cleared and the boost is
    /// spent.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer(ItemGun __instance)
    {
        if (BoostedGun != __instance)
        {
            return;
        }

        BoostedGun = null;
        __instance.GetComponent<SawedOff>().Consume(0);
        Plugin.Log.LogInfo("Ножовка: выстрел " + __instance.name + " с двойным уроном");
    }
}

/// Пуля усиленного выстрела наносит врагам двойной урон.
[HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
internal static class SawedOffBullet
{
    [HarmonyPostfix]
    private static void Postfix(ItemGun __instance)
    {
        if (SawedOffGunShot.BoostedGun == __instance && __instance.hurtCollider != null)
        {
            // The collider's damage field itself is doubled, and nothing here restores it.
            __instance.hurtCollider.enemyDamage *= 2;
        }
    }
}

/// Удар ближнего оружия с активным усилением наносит двойной урон.
[HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
internal static class SawedOffMelee
{
    [HarmonyPrefix]
    private static void Prefix(HurtCollider __instance, ref int __state)
    {
        // -1 marks the collider as untouched, so the finalizer restores damage only when the
        // prefix changed it.
        __state = -1;
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var weapon = __instance.GetComponentInParent<SawedOff>();
        // Guns are left out because their damage goes through the bullet patch.
        if (weapon == null || !weapon.Active || __instance.GetComponentInParent<ItemGun>() != null)
        {
            return;
        }

        __state = __instance.enemyDamage;
        __instance.enemyDamage = weapon.Consume(__instance.enemyDamage);
        Plugin.Log.LogInfo("Ножовка: удар " + weapon.name + " с двойным уроном (" + __state + " -> " + __instance.enemyDamage + ")");
    }

    [HarmonyFinalizer]
    private static void Finalizer(HurtCollider __instance, int __state)
    {
        // Restores the collider's own damage after EnemyHurt. For example, 10 is swapped for
        // Consume's result during the hit and set back to 10 afterwards.
        if (__state >= 0)
        {
            __instance.enemyDamage = __state;
        }
    }
}
