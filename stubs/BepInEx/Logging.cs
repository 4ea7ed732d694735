// Stand-in for BepInEx.Logging: log levels, ManualLogSource and Logger, writing to the host's output and LogOutput.log.
using System;
using System.IO;
using UnityEngine;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug
}

public interface ILogSource : IDisposable
{
    string SourceName { get; }
    event EventHandler<LogEventArgs> LogEvent;
}

public class LogEventArgs : EventArgs
{
    public object Data { get; }
    public LogLevel Level { get; }
    public ILogSource Source { get; }
    public LogEventArgs(object data, LogLevel level, ILogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }
    public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
}

public class ManualLogSource : ILogSource
{
    public string SourceName { get; }
    public event EventHandler<LogEventArgs> LogEvent;
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public void Log(LogLevel level, object data)
    {
        var args = new LogEventArgs(data, level, this);
        LogEvent?.Invoke(this, args);
        // Every line that passes ShownLevels goes straight to the host output and to
        // LogOutput.log. BepInEx instead hands log events to registered listeners, each with its
        // own level filter.
        Logger.Write(args);
    }
    public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
    public void Dispose() => Logger.Sources.Remove(this);
}

public static class Logger
{
    public static System.Collections.Generic.List<ILogSource> Sources { get; } = new();
    /// <summary>BepInEx's default console and disk filters leave Debug out.</summary>
    public static LogLevel ShownLevels = LogLevel.All & ~LogLevel.Debug;

    public static ManualLogSource CreateLogSource(string sourceName)
    {
        var source = new ManualLogSource(sourceName);
        Sources.Add(source);
        return source;
    }

    internal static void Write(LogEventArgs e)
    {
        if ((e.Level & ShownLevels) == 0)
            return;
        string line = e.ToString();
        EngineHost.Output(line);
        if (Paths.BepInExRootPath != null && Directory.Exists(Paths.BepInExRootPath))
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
    }
}
