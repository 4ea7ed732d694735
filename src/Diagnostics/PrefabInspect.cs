/*
 * Three Harmony postfixes write game data to the BepInEx log when DiagnosticsEnabled is on, each
 * at most once, tracked by its own static _done flag. Two run after StatsManager.RunStartStats.
 * One lists every valuable with its volume type and price range, then prints the component tree of
 * four fixed prefabs and the first two tiny valuables. The other lists itemDictionary. The third
 * runs after EnemyDirector.Start and lists the three difficulty enemy lists with level ranges and
 * navmesh agent speeds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using BuckshotRoulette.Core;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using RepoValuables = REPOLib.Modules.Valuables;

namespace BuckshotRoulette.Diagnostics;

/// <summary>
/// Дампит список ценностей и иерархию нескольких префабов (врага, предметов и двух самых мелких ценностей).
/// Включается настройкой DiagnosticsEnabled.
/// Результат — в лог BepInEx, под заголовком «BuckshotRoulette: префабы».
/// </summary>
[HarmonyPatch(typeof(StatsManager), nameof(StatsManager.RunStartStats))]
internal static class PrefabInspect
{
    /// <summary>
    /// Fixed resource paths dumped before the tiny valuables; each is looked up in Resources first,
    /// then in NetworkPrefabs.
    /// </summary>
    private static readonly string[] Targets =
    [
        "Enemies/Enemy - Animal",
        "Items/Item Gun Shotgun",
        "Items/Item Health Pack Small",
        "Items/Item Melee Sword"
    ];

    /// <summary>
    /// Set only when a dump actually runs; with diagnostics off it stays false, so turning the
    /// setting on later still yields one dump.
    /// </summary>
    private static bool _done;

    [HarmonyPostfix]
    private static void Run()
    {
        if (_done || !Settings.DiagnosticsEnabled.Value)
            return;
        _done = true;

        var sb = new StringBuilder("\n===== BuckshotRoulette: префабы =====\n");
        sb.AppendLine("-- Ценности: путь | volumeType | цена min..max");
        // Null entries and entries without a prefab are dropped once, and the list serves both the
        // table and the tiny-valuable pick.
        var valuables = RepoValuables.AllValuables.Where(r => r != null && r.Prefab != null).ToList();
        foreach (var r in valuables.OrderBy(r => r.ResourcePath))
        {
            var v = r.Prefab.GetComponent<ValuableObject>();
            // Null-conditional access prints empty fields when a prefab lacks ValuableObject or a
            // value preset.
            sb.AppendLine($"{r.ResourcePath} | {v?.volumeType} | {v?.valuePreset?.valueMin}..{v?.valuePreset?.valueMax}");
        }

        // At most two tiny valuables are taken in AllValuables order, not in the path-sorted order
        // of the table above.
        foreach (var path in Targets.Concat(valuables
                     .Where(r => r.Prefab.GetComponent<ValuableObject>()?.volumeType == ValuableVolume.Type.Tiny)
                     .Select(r => r.ResourcePath).Take(2)))
        {
            var go = Resources.Load<GameObject>(path);
            // Falls back to REPOLib's registered network prefabs for paths Resources.Load cannot
            // find.
            if (go == null && NetworkPrefabs.Prefabs.TryGetValue(path, out var net))
                go = net;
            sb.AppendLine($"-- Иерархия: {path}" + (go == null ? " (НЕ НАЙДЕН)" : ""));
            if (go != null)
                Describe(go.transform, 0, sb);
        }

        Plugin.Log.LogInfo(sb.ToString());
    }

    /// <summary>
    /// Depth-first walk, two spaces of indent per level, listing component type names;
    /// missing-script components come back null and are filtered out.
    /// </summary>
    private static void Describe(Transform t, int depth, StringBuilder sb)
    {
        var components = t.GetComponents<Component>().Where(c => c != null).Select(c => c.GetType().Name);
        sb.AppendLine($"{new string(' ', depth * 2)}{t.name} [{string.Join(", ", components)}]");
        foreach (Transform child in t)
            Describe(child, depth + 1, sb);
    }
}

/// <summary>
/// Дампит врагов по сложности: префабы, диапазон уровней и базовую скорость агента.
/// Включается настройкой DiagnosticsEnabled.
/// </summary>
[HarmonyPatch(typeof(EnemyDirector), "Start")]
internal static class EnemyDump
{
    /// <summary>
    /// As in PrefabInspect, the flag is set only when the dump actually runs.
    /// </summary>
    private static bool _done;

    [HarmonyPostfix]
    private static void Run(EnemyDirector __instance)
    {
        if (_done || !Settings.DiagnosticsEnabled.Value)
            return;
        _done = true;

        var sb = new StringBuilder("\n===== BuckshotRoulette: дамп =====\n");

        void AppendEnemies(string title, List<EnemySetup> list)
        {
            sb.AppendLine(title);
            foreach (var e in list)
            {
                // Speed of the first NavMeshAgent under each spawn prefab, inactive objects
                // included; prefabs without an agent add nothing.
                var agents = e.spawnObjects
                    .Select(p => p.Prefab != null ? p.Prefab.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true) : null)
                    .Where(a => a != null)
                    .Select(a => a.speed.ToString("F1"));
                sb.AppendLine($"  {e.name} | {string.Join(", ", e.spawnObjects.Select(p => p.ResourcePath))}"
                    + $" | lvl {e.levelsCompletedMin}..{e.levelsCompletedMax} | {string.Join(", ", agents)}");
            }
        }

        sb.AppendLine("-- Враги по сложности (EnemySetup | spawnObjects | lvl | базовая скорость агента, м/с)");
        AppendEnemies("difficulty1", __instance.enemiesDifficulty1);
        AppendEnemies("difficulty2", __instance.enemiesDifficulty2);
        AppendEnemies("difficulty3", __instance.enemiesDifficulty3);
        Plugin.Log.LogInfo(sb.ToString());
    }
}

/// <summary>Список предметов: ключ, имя, тип, цена, maxAmount и путь префаба.
/// Включается настройкой DiagnosticsEnabled.</summary>
[HarmonyPatch(typeof(StatsManager), nameof(StatsManager.RunStartStats))]
internal static class ItemDump
{
    private static bool _done;

    [HarmonyPostfix]
    private static void Run()
    {
        if (_done || !Settings.DiagnosticsEnabled.Value)
            return;
        _done = true;

        var sb = new StringBuilder("\n===== BuckshotRoulette: предметы =====\n");
        sb.AppendLine("-- itemDictionary: ключ | itemName | тип | цена min..max | maxAmount");
        // Every itemDictionary entry in dictionary order; price range and prefab path print empty
        // when missing.
        foreach (var kv in StatsManager.instance.itemDictionary)
        {
            var item = kv.Value;
            sb.AppendLine($"{kv.Key} | {item.itemName} | {item.itemType} | {item.value?.valueMin}..{item.value?.valueMax}"
                + $" | {item.maxAmount} | prefab={item.prefab?.ResourcePath}");
        }

        Plugin.Log.LogInfo(sb.ToString());
    }
}
