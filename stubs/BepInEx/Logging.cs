// Stand-in for BepInEx.Logging (ManualLogSource, LogLevel): not the real BepInEx; written for the TobiramaSenju plugin's host example.
// Lines go to StandIn.Log in BepInEx's console layout: "[Info   :Tobirama Senju] message".
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16 }

    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => StandIn.Log.Write($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
