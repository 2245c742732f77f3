// Stand-in for BepInEx's logging (BepInEx cannot be had here): log sources write to the listeners in Logger.Listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

public interface ILogSource : IDisposable
{
    string SourceName { get; }
    event EventHandler<LogEventArgs> LogEvent;
}

public interface ILogListener : IDisposable
{
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public partial class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
    public object Data { get; }
    public LogLevel Level { get; }
    public ILogSource Source { get; }
    public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
}

public partial class ManualLogSource : ILogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public string SourceName { get; }
    public event EventHandler<LogEventArgs> LogEvent;

    public void Log(LogLevel level, object data)
    {
        var args = new LogEventArgs(data, level, this);
        LogEvent?.Invoke(this, args);
        // Listeners are called here, and only for sources still in Logger.Sources. In BepInEx the
        // Logger itself subscribes to each source added to Sources, so any ILogSource reaches the
        // listeners there, but only ManualLogSource does here.
        if (Logger.Sources.Contains(this)) foreach (var listener in Logger.Listeners.ToArray()) listener.LogEvent(this, args);
    }
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void Dispose() => Logger.Sources.Remove(this);
}

public static partial class Logger
{
    public static List<ILogListener> Listeners { get; } = [];
    public static List<ILogSource> Sources { get; } = [];

    public static ManualLogSource CreateLogSource(string sourceName)
    {
        var source = new ManualLogSource(sourceName);
        Sources.Add(source);
        return source;
    }
}
