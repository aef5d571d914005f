// Stand-in for the game's console log: not the real game or UnityEngine; written for the TobiramaSenju plugin's host example.
using System;

namespace StandIn
{
    // Every log line of the stand-in (Debug.Log*, BepInEx loggers, SOUND events, EXCEPTION reports) goes through Write.
    public static partial class Log
    {
        static readonly object gate = new object();
        public static event Action<string> Written;
        public static bool ToConsole { get; set; } = true;
        public static void Write(string line)
        {
            lock (gate) { if (ToConsole) Console.Out.WriteLine(line); }
            Written?.Invoke(line);
        }
    }
}
