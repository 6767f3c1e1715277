// Stand-in for BepInEx's logging (BepInEx.Logging): log sources write "[Level  :Source] message" lines to Logger.Output.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Error = 2, Warning = 4, Info = 16, All = 63 }

    public static class Logger
    {
        /// <summary>Where every log line goes; the host may redirect it. Defaults to standard output.</summary>
        public static Action<string> Output { get; set; } = line => System.Console.WriteLine(line);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Output?.Invoke($"[{level,-7}:{SourceName}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
