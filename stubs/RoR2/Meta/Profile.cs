// Stand-in for RoR2's profiles and local users (UserProfile saved as XML in cloud storage, LocalUser, LocalUserManager, RoR2Application, Language): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rewired;
using UnityEngine;
using Zio;
using Zio.FileSystems;

namespace RoR2
{
    // The game's input action ids (the keyboard map binds keys to these).
    public static partial class RewiredConsts
    {
        public static partial class Action
        {
            public const int MoveHorizontal = 0, MoveVertical = 1, Jump = 4, Interact = 5, Equipment = 6,
                PrimarySkill = 7, SecondarySkill = 8, UtilitySkill = 9, SpecialSkill = 10, Sprint = 18;
        }
    }

    public partial class UserProfile
    {
        public string name = "Player";
        public string fileName;
        public readonly Loadout loadout = new Loadout();
        public KeyboardMap keyboardMap = DefaultKeyboardMap();
        public event Action onLoadoutChanged;

        internal static KeyboardMap DefaultKeyboardMap()
        {
            var m = new KeyboardMap();
            m.CreateElementMap(RewiredConsts.Action.Jump, Pole.Positive, KeyCode.Space, ModifierKeyFlags.None);
            m.CreateElementMap(RewiredConsts.Action.Sprint, Pole.Positive, KeyCode.LeftControl, ModifierKeyFlags.None);
            m.CreateElementMap(RewiredConsts.Action.UtilitySkill, Pole.Positive, KeyCode.LeftShift, ModifierKeyFlags.None);
            m.CreateElementMap(RewiredConsts.Action.SpecialSkill, Pole.Positive, KeyCode.R, ModifierKeyFlags.None);
            m.CreateElementMap(RewiredConsts.Action.Interact, Pole.Positive, KeyCode.E, ModifierKeyFlags.None);
            m.CreateElementMap(RewiredConsts.Action.Equipment, Pole.Positive, KeyCode.Q, ModifierKeyFlags.None);
            m.CreateElementMap(RewiredConsts.Action.MoveVertical, Pole.Positive, KeyCode.W, ModifierKeyFlags.None);
            m.CreateElementMap(RewiredConsts.Action.MoveVertical, Pole.Negative, KeyCode.S, ModifierKeyFlags.None);
            m.CreateElementMap(RewiredConsts.Action.MoveHorizontal, Pole.Positive, KeyCode.D, ModifierKeyFlags.None);
            m.CreateElementMap(RewiredConsts.Action.MoveHorizontal, Pole.Negative, KeyCode.A, ModifierKeyFlags.None);
            return m;
        }

        public void CopyLoadout(Loadout dest) => loadout.Copy(dest);
        public void SetLoadout(Loadout src) { if (loadout.ValueEquals(src)) return; src.Copy(loadout); onLoadoutChanged?.Invoke(); RequestEventualSave(); }
        // Saved on the next fixed step (as the game saves "eventually", never inside the call).
        static readonly HashSet<UserProfile> pendingSaves = new HashSet<UserProfile>();
        static UserProfile() { StandIn.World.FixedTick += FlushSaves; }
        public void RequestEventualSave() => pendingSaves.Add(this);
        internal static void FlushSaves() { foreach (var p in pendingSaves.ToArray()) { pendingSaves.Remove(p); p.Save(); } }

        internal static UPath PathOf(string fileName) => new UPath("/UserProfiles/" + fileName + ".xml");

        internal void Save()
        {
            var fs = RoR2Application.cloudStorage;
            fs.CreateDirectory(new UPath("/UserProfiles"));
            var map = new XElement("KeyboardMap");
            foreach (var m in keyboardMap.AllMaps)
                map.Add(new XElement("ActionElementMap", new XAttribute("actionId", m.actionId), new XAttribute("elementIdentifierId", m.elementIdentifierId),
                    new XAttribute("key", m.keyboardKeyCode), new XAttribute("pole", m.axisContribution), new XAttribute("modifiers", (int)m.modifierKeyFlags)));
            var doc = new XDocument(new XElement("UserProfile", new XElement("name", name), loadout.ToXml(), map));
            using (var s = fs.OpenFile(PathOf(fileName), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            using (var w = System.Xml.XmlWriter.Create(s, new System.Xml.XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) })) doc.Save(w);
        }

        // Reads a saved profile, or makes a new one (saved at once). Needs the body catalog for the loadout.
        internal static UserProfile LoadOrCreate(string fileName)
        {
            var fs = RoR2Application.cloudStorage;
            var p = new UserProfile { name = fileName, fileName = fileName };
            if (!fs.FileExists(PathOf(fileName))) { p.Save(); return p; }
            XElement root;
            using (var s = fs.OpenFile(PathOf(fileName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) root = XDocument.Load(s).Root;
            p.name = (string)root.Element("name") ?? fileName;
            p.loadout.FromXml(root.Element("Loadout"));
            var map = root.Element("KeyboardMap");
            if (map != null)
            {
                p.keyboardMap = new KeyboardMap();
                foreach (var e in map.Elements("ActionElementMap"))
                {
                    Enum.TryParse((string)e.Attribute("key"), out KeyboardKeyCode key); Enum.TryParse((string)e.Attribute("pole"), out Pole pole);
                    var m = new ActionElementMap((int)e.Attribute("actionId"), pole, (KeyCode)(int)key, (ModifierKeyFlags)((int?)e.Attribute("modifiers") ?? 0));
                    var element = (int?)e.Attribute("elementIdentifierId"); if (element.HasValue) m.elementIdentifierId = element.Value;
                    p.keyboardMap.Add(m);
                }
            }
            return p;
        }
    }

    public partial class LocalUser
    {
        public UserProfile userProfile { get; set; }
        public Player inputPlayer { get; internal set; }
        public NetworkUser currentNetworkUser { get; internal set; }
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;

        // Through the On.RoR2.LocalUser hook chain; the game's own part puts a copy of the profile's keyboard map into the Rewired player.
        public void ApplyUserProfileBindingsToRewiredPlayer() => On.RoR2.LocalUser.CallApplyUserProfileBindingsToRewiredPlayer(this, self =>
        {
            if (self.inputPlayer == null || self.userProfile == null) return;
            self.inputPlayer.maps.RemoveAll(m => m is KeyboardMap);
            if (self.userProfile.keyboardMap != null) self.inputPlayer.maps.Add(new KeyboardMap(self.userProfile.keyboardMap));
        });
    }

    public static partial class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static bool isAnyUserSignedIn => users.Count > 0;
        public static event Action<LocalUser> onUserSignIn;
        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        // Signs a profile in: a local user with its Rewired player, its bindings applied (hooks run), its network user, then onUserSignIn.
        internal static LocalUser SignIn(UserProfile profile)
        {
            var existing = users.FirstOrDefault(u => u.userProfile == profile);
            if (existing != null) return existing;
            var user = new LocalUser { userProfile = profile, inputPlayer = ReInput.GetPlayer(users.Count + 1) };
            users.Add(user);
            user.ApplyUserProfileBindingsToRewiredPlayer();
            NetworkUser.CreateFor(user);
            onUserSignIn?.Invoke(user);
            return user;
        }

        internal static void SignOut(LocalUser user)
        {
            if (!users.Remove(user)) return;
            if (user.currentNetworkUser) UnityEngine.Object.Destroy(user.currentNetworkUser.gameObject);
        }
    }

    public partial class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        static IFileSystem storage; static string storageRoot;
        // The game's cloud storage: the game folder (StandIn.Loader.GameRoot) as a Zio file system; in memory when there is no game folder.
        public static IFileSystem cloudStorage
        {
            get
            {
                string root = StandIn.Loader.GameRoot;
                if (storage == null || root != storageRoot)
                {
                    storageRoot = root;
                    if (string.IsNullOrEmpty(root)) storage = new MemoryFileSystem();
                    else { Directory.CreateDirectory(root); var pfs = new PhysicalFileSystem(); storage = new SubFileSystem(pfs, pfs.ConvertPathFromInternal(Path.GetFullPath(root))); }
                }
                return storage;
            }
        }
        void Awake() { instance = this; }
    }

    public partial class Language
    {
        static readonly Dictionary<string, string> overlay = new Dictionary<string, string>();
        /// <summary>
        /// Only these few English strings exist in this stub, unlike RoR2, which loads its full
        /// language files. Any other game token that no overlay sets therefore comes back from
        /// GetString as the token itself.
        /// </summary>
        static readonly Dictionary<string, string> english = new Dictionary<string, string>
        {
            ["COMMANDO_BODY_NAME"] = "Commando", ["COMMANDO_DESCRIPTION"] = "The Commando is a versatile soldier.", ["LEMURIAN_BODY_NAME"] = "Lemurian", ["GOLEM_BODY_NAME"] = "Stone Golem",
            ["DEFAULT_SKIN"] = "Default", ["COMMANDO_BODY_SUBTITLE"] = "Soldier", ["COMMANDO_PRIMARY_NAME"] = "Pistol Shots", ["COMMANDO_SECONDARY_NAME"] = "Piercing Shot",
            ["COMMANDO_UTILITY_NAME"] = "Tactical Slide", ["COMMANDO_SPECIAL_NAME"] = "Suppressive Fire",
        };
        // What R2API's LanguageAPI sets: tokens over the language's own strings.
        public static void SetOverlay(string token, string text) { if (token != null) overlay[token] = text; }
        public static string GetString(string token) => token == null ? "" : overlay.TryGetValue(token, out var s) ? s : english.TryGetValue(token, out s) ? s : token;
    }
}
