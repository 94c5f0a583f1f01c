// Stand-in for the BepInEx mod loader: log sources that write to standard output.
using System;

namespace BepInEx.Logging
{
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
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    /// <summary>A named source of log lines, written as "[Level  :Source] message".</summary>
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data;
            lock (Gate)
            {
                Console.Out.WriteLine(line);
            }
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
