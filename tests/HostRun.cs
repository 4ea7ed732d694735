using System.Diagnostics;

namespace BuckshotRoulette.Tests;

/// <summary>Starts the host with the plugin installed on a script, as a user runs it, and returns what it printed.</summary>
public static class HostRun
{
    static readonly string HostDll = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "Host", "bin", "Host.dll");

    /// <param name="root">the game root (BepInEx/config, LogOutput.log); a fresh folder unless given</param>
    public static string Script(string script, string root = null, params string[] options)
    {
        root ??= NewRoot();
        var file = Path.Combine(root, "script.txt");
        File.WriteAllText(file, script);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.GetFullPath(HostDll), file, "--root", root }.Concat(options)) start.ArgumentList.Add(arg);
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
