using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TobiramaSenju.Tests
{
    /// <summary>Loads the plugin once per test run through the host example's own start, with one config value edited in the file beforehand.</summary>
    public static class Loaded
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "tobirama-tests-" + Guid.NewGuid().ToString("N"));
        public static string ConfigFile => Path.Combine(Root, "BepInEx", "config", Plugin.Id + ".cfg");
        public static readonly List<string> Lines = new List<string>(), BootLines = new List<string>();
        static bool booted;

        public static void Boot()
        {
            if (booted) return;
            booted = true;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, "[Water Dragon]\nPathDamage = 5\n");
            Log.ToConsole = false;
            Log.Written += l => { lock (Lines) Lines.Add(l); };
            Host.Program.Boot(Root);
            lock (Lines) BootLines.AddRange(Lines);
        }

        /// <summary>A fresh run with the survivor picked in the lobby; returns the player's body.</summary>
        public static CharacterBody Run(int skin = 0)
        {
            Boot();
            if (RoR2.Run.instance) Game.EndRun();
            Game.SelectBody("GarvedexTobiramaBody");
            Game.SetSkin(skin);
            Game.StartRun();
            World.Step(0.5f);
            lock (Lines) Lines.Clear();
            // No critical strikes, so damage checks are exact.
            Game.Player.baseCrit = 0f; Game.Player.RecalculateStats();
            return Game.Player;
        }

        public static bool Logged(string part) { lock (Lines) return Lines.Exists(l => l.Contains(part)); }
    }
}
