// Host example: not the game. It plays the loader's and the game's part around the plugin, through the stand-in in stubs/,
// and lets a person play by typed commands (one a line on standard input).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Lays out the game folder, loads the plugin as the loader does, loads the game's content and signs in a profile.</summary>
        public static void Boot(string gameRoot, string profile = "Player")
        {
            string here = AppContext.BaseDirectory, plugins = Path.Combine(gameRoot, "BepInEx", "plugins", "TobiramaSenju");
            Directory.CreateDirectory(Path.Combine(gameRoot, "BepInEx", "config"));
            Copy(Path.Combine(here, "Assets"), Path.Combine(plugins, "Assets"));
            File.Copy(Path.Combine(here, "TobiramaSenju.dll"), Path.Combine(plugins, "TobiramaSenju.dll"), true);
            Loader.GameRoot = gameRoot;
            // The game's own sound banks, which the plugin loads beside its own: blank placeholders.
            string banks = Path.Combine(Application.streamingAssetsPath, "Audio", "GeneratedSoundBanks", "Windows");
            Directory.CreateDirectory(banks);
            foreach (string bank in new[] { "char_treeBot.bnk", "char_Huntress.bnk" }) if (!File.Exists(Path.Combine(banks, bank))) File.WriteAllBytes(Path.Combine(banks, bank), new byte[0]);
            Loader.LoadPlugin(Path.Combine(plugins, "TobiramaSenju.dll"));
            Game.LoadContent();
            Game.SignIn(profile);
        }

        static void Copy(string from, string to)
        {
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string t = Path.Combine(to, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                File.Copy(f, t, true);
            }
        }

        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "game");
            Boot(Path.GetFullPath(root), args.Length > 1 ? args[1] : "Player");
            Console.WriteLine("Ready. Commands: help, signin, select, skin, variant, start, spawn, place, hit, give, move, aim, press, hold, release, key, wait, status, quit.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                if (w[0] == "quit") break;
                try { Console.WriteLine(Run(w)); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            return 0;
        }

        /// <summary>Carries out one typed command and returns what to print.</summary>
        public static string Run(params string[] w)
        {
            switch (w[0])
            {
                case "help": return "signin PROFILE | select NAME | skin N | variant SLOT N | start | spawn small|large X Y Z | place BODY X Y Z | hit BODY DAMAGE [fall] | give BODY ITEM [N] | move X Z (relative to the aim) | aim X Y Z | press|hold|release BUTTON | key K | wait SECONDS | status | quit\n  BODY is 'player' or a number from status; BUTTON is primary, secondary, utility, special, extra1, jump or sprint.";
                case "select": Game.SelectBody(w[1]); World.Step(0.5f); return "selected " + w[1];
                case "skin": Game.SetSkin(int.Parse(w[1])); return "skin " + w[1];
                case "variant": Game.SetVariant(w[1], int.Parse(w[2])); return "variant " + w[1] + " " + w[2];
                case "start": Game.StartRun(); World.Step(0.5f); return Game.Status();
                case "spawn": { var b = Game.SpawnMonster(w[1], V(w, 2)); World.Step(0.1f); return "spawned " + b.name + " #" + Index(b); }
                case "place": Game.Place(Body(w[1]), V(w, 2)); return "placed";
                case "hit": Game.Hit(Body(w[1]), F(w[2]), w.Length > 3 ? w[3] : null); return "hit";
                case "give": Game.Give(Body(w[1]), w[2], w.Length > 3 ? int.Parse(w[3]) : 1); return "gave " + w[2];
                case "move": Game.Move(new Vector3(F(w[1]), 0, F(w[2]))); return "moving";
                case "aim": Game.Aim(V(w, 1)); return "aiming";
                case "press": Game.Press(w[1]); World.Step(0.1f); return "pressed " + w[1];
                case "hold": Game.Hold(w[1]); return "holding " + w[1];
                case "release": Game.Release(w[1]); return "released " + w[1];
                case "key": Game.Key(w[1]); World.Step(0.1f); return "key " + w[1];
                case "wait": World.Step(F(w[1])); return "waited " + w[1] + " s";
                case "status": return Game.Status();
                case "signin": foreach (var u in LocalUserManager.readOnlyLocalUsersList.ToArray()) Game.SignOut(u.userProfile.fileName); Game.SignIn(w[1]); World.Step(0.1f); return "signed in " + w[1];
                default: return "unknown command; type help";
            }
        }

        static float F(string s) => float.Parse(s, Inv);
        static Vector3 V(string[] w, int i) => w.Length > i + 2 ? new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2])) : Vector3.zero;
        static int Index(CharacterBody b) => Game.Bodies.ToList().IndexOf(b);
        static CharacterBody Body(string s) => s == "player" ? Game.Player : Game.Bodies.ElementAt(int.Parse(s));
    }
}
