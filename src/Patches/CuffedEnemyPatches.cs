/*
 * Three Harmony patches put a CuffedEnemy component on each Enemy as it wakes. The other two
 * patches use CuffedEnemy.IsTargetCuffed to block a cuffed enemy's trigger contact attack and to
 * turn the robe's attack states into roaming.
 */
using HarmonyLib;
using BuckshotRoulette.Items;

namespace BuckshotRoulette.Patches;

[HarmonyPatch(typeof(Enemy), "Awake")]
internal static class CuffedEnemyInitializationPatch
{
    private static void Postfix(Enemy __instance)
    {
        // The GetComponent check keeps a single CuffedEnemy even if one already exists.
        if (__instance != null && __instance.GetComponent<CuffedEnemy>() == null)
            __instance.gameObject.AddComponent<CuffedEnemy>();
    }
}

[HarmonyPatch(typeof(EnemyTriggerAttack), "OnTriggerStay")]
internal static class CuffedEnemyContactAttackPatch
{
    /// <summary>
    /// Returning false makes Harmony skip the original OnTriggerStay, so a cuffed enemy does no
    /// contact damage; a null instance lets the original run.
    /// </summary>
    private static bool Prefix(EnemyTriggerAttack __instance) =>
        __instance == null || !CuffedEnemy.IsTargetCuffed(__instance.Enemy);
}

[HarmonyPatch(typeof(EnemyRobe), nameof(EnemyRobe.UpdateState))]
internal static class CuffedRobeAttackPatch
{
    private static void Prefix(EnemyRobe __instance, ref EnemyRobe.State __0)
    {
        if (!CuffedEnemy.IsTargetCuffed(__instance.enemy)) return;
        // Only the three attack states are rewritten, so every other state request for a cuffed
        // robe passes through unchanged.
        if (__0 == EnemyRobe.State.Attack || __0 == EnemyRobe.State.LookUnderAttack || __0 == EnemyRobe.State.StuckAttack)
            __0 = EnemyRobe.State.Roam;
    }
}
