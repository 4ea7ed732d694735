/*
 * Serves as the BepInEx entry point: on Awake it exposes the plugin instance and logger
 * statically, binds configuration and applies every Harmony patch in the assembly. It then creates
 * or registers the mod's effects, items, shells, valuables, dealer, shop items and diagnostic
 * components in a fixed sequence.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace BuckshotRoulette;

/// <summary>
/// The REPOLib dependency is soft, so the plugin still loads when that library is absent.
/// </summary>
[BepInPlugin("local.buckshotroulette", "BuckshotRoulette", "0.1.3")]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log { get; private set; } = null!;
    internal static Plugin Instance { get; private set; } = null!;

    void Awake()
    {
        // Instance and Log are assigned before anything else so that the registrations below can
        // already use them.
        Instance = this;
        Log = Logger;
        Core.Settings.Bind(Config);
        new Harmony("local.buckshotroulette").PatchAll(typeof(Plugin).Assembly);
        Core.EffectsHost.Create(gameObject);
        Items.AdrenalineTime.Create(gameObject);
        Shells.ShellPool.Register();
        gameObject.AddComponent<Shells.ShellPoolCallbacks>();
        Shells.GunFx.Load();
        Valuables.CustomValuables.RegisterAll();
        // A dealer failure is logged instead of thrown, so shop items and the diagnostic
        // components still get registered.
        try
        {
            Dealer.DealerFactory.RegisterAll();
        }
        catch (System.Exception e)
        {
            Log.LogError($"Не удалось собрать дилера: {e}");
        }
        Items.ShopItems.RegisterAll();
        gameObject.AddComponent<Diagnostics.DebugSpawner>();
        gameObject.AddComponent<Diagnostics.PoolSelfTest>();
        Log.LogInfo("BuckshotRoulette 0.1.3 загружен");
    }
}
