// Replaces BepInEx 5's logging (BepInEx.Logging.ManualLogSource): BepInEx-style console lines, sent to a replaceable sink.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static Action<string> Sink = Console.WriteLine;

        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        private void Log(string level, object data) => Sink?.Invoke($"[{level,-7}:{SourceName,10}] {data}");
    }
}
