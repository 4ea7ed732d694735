// Stand-in for BepInEx's plugin base: BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo and Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        // A version string that System.Version cannot parse throws here. BepInEx's own attribute
        // leaves Version null instead.
        this.Version = System.Version.Parse(Version);
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    [Flags]
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2
    }
    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public string Location { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
    public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
}

public static class Paths
{
    public static string GameRootPath { get; private set; }
    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }
    public static string PluginPath { get; private set; }
    public static string BepInExConfigPath => Path.Combine(BepInExRootPath, "BepInEx.cfg");

    /// <summary>
    /// Stand-in-only: the host sets the game root for the config and the log (BepInEx's own loader
    /// derives it from the executable); the plugins stay in the host's own folder.
    /// </summary>
    public static void SetRoot(string root, string hostFolder)
    {
        GameRootPath = Path.GetFullPath(root);
        BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        PluginPath = Path.Combine(hostFolder, "BepInEx", "plugins");
    }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    public PluginInfo Info { get; }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }

    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().Name} has no BepInPlugin attribute");
        Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
        Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
    }
}
