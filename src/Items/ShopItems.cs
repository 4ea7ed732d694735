/*
 * Creates one hidden, persistent holder for item prototypes, then registers each of the five shop
 * items in its own guarded call.
 */
using System;
using UnityEngine;

namespace BuckshotRoulette.Items;

internal static class ShopItems
{
    public static void RegisterAll()
    {
        // Неактивный контейнер для прообразов предметов.
        var holder = new GameObject("BuckshotRoulette Item Prefabs");
        // Children placed under the inactive holder stay inactive in the hierarchy.
        // DontDestroyOnLoad keeps the holder across scene loads.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);

        Register("дробовик", () => BuckshotShotgun.Register(holder.transform));
        Register("ножовку", () => HacksawItem.Register(holder.transform));
        Register("наручники", () => HandcuffsItem.Register(holder.transform));
        Register("глушилку", () => JammerItem.Register(holder.transform));
        Register("адреналин", () => AdrenalineItem.Register(holder.transform));
    }

    // Сбой одного предмета не должен лишить магазин остальных.
    private static void Register(string what, Action register)
    {
        try
        {
            // An exception is logged with its item name and does not stop the items that follow.
            register();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"Не удалось собрать {what}: {exception}");
        }
    }
}
