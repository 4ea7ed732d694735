using System.Diagnostics;

namespace BuckshotRoulette.Tests;

/// <summary>Starts the host with the plugin installed on a script, as a user runs it, and returns what it printed.</summary>
public static class HostRun
{
    static readonly string HostBin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "Host", "bin"));

    /// <param name="root">the game root (BepInEx/config, LogOutput.log); a fresh folder unless given</param>
    public static string Script(string script, string root = null, params string[] options) =>
        ScriptOn(Path.Combine(HostBin, "Host.dll"), script, root, options);

    /// <summary>The same, on a copy of the game whose plugin folder lacks one file.</summary>
    public static string ScriptWithout(string pluginFile, string script)
    {
        var root = NewRoot();
        foreach (var file in Directory.GetFiles(HostBin, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != pluginFile))
        {
            var copy = Path.Combine(root, "game", Path.GetRelativePath(HostBin, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        return ScriptOn(Path.Combine(root, "game", "Host.dll"), script, root);
    }

    static string ScriptOn(string hostDll, string script, string root, params string[] options)
    {
        root ??= NewRoot();
        var file = Path.Combine(root, "script.txt");
        File.WriteAllText(file, script);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { hostDll, file, "--root", root }.Concat(options)) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + error.Result;
    }

    public static string NewRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "buckshot-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }
}
