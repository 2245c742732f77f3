// Stand-in for Unity's Time, Debug and Application (the engine is not available here); the host advances time through Engine.Frame.
using System;

namespace UnityEngine;

public static partial class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    /// <summary>
    /// This equals unscaledTime and moves only when the frame advances, unlike Unity, where it
    /// reads the real clock and changes during a frame.
    /// </summary>
    public static float realtimeSinceStartup => unscaledTime;
    public static double realtimeSinceStartupAsDouble => unscaledTime;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float timeScale { get; set; } = 1;
    public static int frameCount { get; internal set; }
}

public enum LogType { Error, Assert, Warning, Log, Exception }

public static partial class Debug
{
    public static void Log(object message) => Application.Write(LogType.Log, message);
    public static void LogWarning(object message) => Application.Write(LogType.Warning, message);
    public static void LogError(object message) => Application.Write(LogType.Error, message);
    public static void LogException(Exception exception) => Application.Write(LogType.Exception, exception);
}

public static partial class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    /// <summary>Every Debug.Log* line; the host subscribes to show it.</summary>
    public static event LogCallback logMessageReceived;
    internal static void Write(LogType type, object message) => logMessageReceived?.Invoke(message?.ToString() ?? "Null", message is Exception e ? e.StackTrace ?? "" : "", type);

    public static bool isBatchMode { get; set; }
}
