/*
 * Holds every tunable value of the plugin as a typed BepInEx config entry, in the sections Shells,
 * Dealer, Music, Items and Diagnostics. Bind creates each entry with its default and its
 * description, and BepInEx writes both into the plugin's .cfg file. Other code then reads the
 * static fields. Every Diagnostics switch defaults to off, so a fresh config changes only the
 * tuning values.
 */
using BepInEx.Configuration;

namespace BuckshotRoulette.Core;

/// <summary>
/// The plugin's BepInEx settings, bound once in Plugin.Awake. Readers take .Value each time, so an
/// edit through the config file is seen at the next start and a live change at the next read.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Each field stays null until Bind has run, so reading .Value any earlier throws a
    /// NullReferenceException.
    /// </summary>
    public static ConfigEntry<int> MagazineMin;
    public static ConfigEntry<int> MagazineMax;
    public static ConfigEntry<float> DealerSpeed;
    public static ConfigEntry<float> DealerChaseSpeed;
    public static ConfigEntry<float> DealerShootRange;
    public static ConfigEntry<float> DealerAimTime;
    public static ConfigEntry<float> DealerRetargetCooldown;
    public static ConfigEntry<float> DealerShotNoiseRadius;
    public static ConfigEntry<int> PlayerDamage;
    public static ConfigEntry<float> MusicNearDistance;
    public static ConfigEntry<float> MusicRadius;
    /// <summary>
    /// This one is a double, unlike the float speeds and distances, so a reader gets a double from
    /// .Value.
    /// </summary>
    public static ConfigEntry<double> MusicVolume;
    public static ConfigEntry<float> JammerRadius;
    public static ConfigEntry<bool> DealerStunTest;
    public static ConfigEntry<bool> DiagnosticsEnabled;
    public static ConfigEntry<bool> ShellPoolSelfTest;
    public static ConfigEntry<bool> AutoStartSingleplayer;
    public static ConfigEntry<int> AutoStartLevel;
    public static ConfigEntry<bool> SpawnValuablesOnLevelStart;
    public static ConfigEntry<bool> SpawnDealerOnLevelStart;
    public static ConfigEntry<bool> SpawnMassKitOnLevelStart;
    public static ConfigEntry<bool> SpawnItemsOnLevelStart;

    public static void Bind(ConfigFile config)
    {
        // No AcceptableValueRange is passed here or in the lines below, so a config edit can store
        // any value of the type. The minimum of 2 and the volume range of 0 to 1 named in the
        // descriptions are not enforced by the binding. The section and key strings identify the
        // entry in the .cfg file. Renaming either one binds a fresh entry at its default and
        // leaves the old line in the file unbound.
        MagazineMin = config.Bind("Shells", "MagazineMin", 2, "Fewest shells in a magazine (at least 2: one live, one blank)");
        MagazineMax = config.Bind("Shells", "MagazineMax", 8, "Most shells in a magazine");
        DealerSpeed = config.Bind("Dealer", "DealerSpeed", 2f, "Dealer's walking speed while idle, roaming and leaving (m/s)");
        DealerChaseSpeed = config.Bind("Dealer", "DealerChaseSpeed", 3.5f, "Dealer's speed while chasing a player (m/s)");
        // With the default of 10 m, the description means the dealer starts aiming within 10 m and
        // keeps aiming until the target is beyond 14 m (1.4 × 10).
        DealerShootRange = config.Bind("Dealer", "DealerShootRange", 10f, "Distance at which the dealer starts aiming (m); it keeps aiming out to 1.4 times this");
        DealerAimTime = config.Bind("Dealer", "DealerAimTime", 1.2f, "Seconds the dealer aims before it fires");
        DealerRetargetCooldown = config.Bind("Dealer", "DealerRetargetCooldown", 20f, "Seconds the dealer ignores a player it has just shot at");
        DealerShotNoiseRadius = config.Bind("Dealer", "DealerShotNoiseRadius", 15f, "Radius within which the dealer's shot draws other enemies (m)");
        PlayerDamage = config.Bind("Dealer", "PlayerDamage", 100, "Damage of a live shell to a player; 100 or more is lethal");
        // With the defaults here and in MusicRadius, the music is at full volume within 5 m and
        // fades to silence at 30 m.
        MusicNearDistance = config.Bind("Music", "MusicNearDistance", 5f, "Distance within which the dealer's music plays at full volume (m)");
        MusicRadius = config.Bind("Music", "MusicRadius", 30f, "Distance at which the dealer's music fades to silence (m)");
        MusicVolume = config.Bind("Music", "MusicVolume", 0.6, "Volume of the dealer's music (0 to 1)");
        JammerRadius = config.Bind("Items", "JammerRadius", 8f, "Reach of the ultrasonic jammer's pulse (m), scaled by each enemy's hearing");
        DealerStunTest = config.Bind("Diagnostics", "DealerStunTest", false, "Stun the dealer every 20 seconds");
        DiagnosticsEnabled = config.Bind("Diagnostics", "DiagnosticsEnabled", false, "Log dumps of prefabs, items and enemies and the dealer's vision, height and visual state");
        ShellPoolSelfTest = config.Bind("Diagnostics", "ShellPoolSelfTest", false, "Run the shell magazine's self-test out of and in a level");
        AutoStartSingleplayer = config.Bind("Diagnostics", "AutoStartSingleplayer", false, "Start a singleplayer run from the main menu at once");
        AutoStartLevel = config.Bind("Diagnostics", "AutoStartLevel", 0, "Level index the automatic singleplayer run starts at");
        SpawnValuablesOnLevelStart = config.Bind("Diagnostics", "SpawnValuablesOnLevelStart", false, "Spawn the four valuables in the truck at the level's start");
        SpawnDealerOnLevelStart = config.Bind("Diagnostics", "SpawnDealerOnLevelStart", false, "Spawn the dealer at the farthest level point at the level's start");
        SpawnMassKitOnLevelStart = config.Bind("Diagnostics", "SpawnMassKitOnLevelStart", false, "Spawn one valuable per mass in a row before the player at the level's start");
        SpawnItemsOnLevelStart = config.Bind("Diagnostics", "SpawnItemsOnLevelStart", false, "Spawn the five shop items on the truck floor at the level's start");
    }
}
