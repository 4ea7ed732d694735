/*
 * A Harmony prefix on the main menu's Update. Once the auto-start setting is on, both managers
 * exist and no pop-up is scheduled, it sets the run's level and its singleplayer-test flag.
 */
using BuckshotRoulette.Core;
using HarmonyLib;
using UnityEngine;

namespace BuckshotRoulette.Diagnostics;

/// Если это включено в настройках, сразу запускает одиночный забег из главного меню.
[HarmonyPatch(typeof(MenuPageMain), "Update")]
internal static class AutoStart
{
    private static bool _done;

    [HarmonyPrefix]
    private static void Run()
    {
        if (_done || !Settings.AutoStartSingleplayer.Value)
        {
            return;
        }

        if (RunManager.instance == null || MenuManager.instance == null || MenuManager.instance.pagePopUpScheduled)
        {
            return;
        }

        // This is set first, so every later menu frame returns early and the hand-off happens only
        // once.
        _done = true;
        RunManager.instance.loadLevel = Settings.AutoStartLevel.Value;
        RunManager.instance.localSingleplayerTest = true;
        Plugin.Log.LogInfo($"AutoStart: одиночный забег, loadLevel={Settings.AutoStartLevel.Value}");
    }
}
