// Stand-in for the BepInEx mod loader: log sources that write to standard output.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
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

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
