// Stand-in for BepInEx.Configuration (ConfigFile, ConfigEntry<T>, ConfigDefinition, ConfigDescription): not the real BepInEx; written for the TobiramaSenju plugin's host example.
// A real .cfg file: read at construction (Reload), written on Bind and on every value change (SaveOnConfigSet), in BepInEx's layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };
        public ConfigDefinition(string section, string key) { Check(section, nameof(section)); Check(key, nameof(key)); Section = section; Key = key; }
        private static void Check(string v, string name)
        {
            if (v == null) throw new ArgumentNullException(name);
            if (v != v.Trim()) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (v.IndexOfAny(invalid) >= 0) throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && string.Equals(Key, o.Key) && string.Equals(Section, o.Section);
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Key.GetHashCode() * 397) ^ Section.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        /// <summary>
        /// BepInEx's ConfigDescription also carries acceptable values and tags, so WriteDescription
        /// there can list a range or a value list; this stub keeps only the text, and only enums
        /// ever get an acceptable-values line.
        /// </summary>
        public ConfigDescription(string description) { Description = description ?? throw new ArgumentNullException(nameof(description)); }
        public string Description { get; }
    }

    public abstract partial class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = configDescription;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { ConfigFile.Logger.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }
        public void WriteDescription(TextWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description)) w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (SettingType.IsEnum)
            {
                w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false)) w.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T typed;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typed = defaultValue;
        }
        public T Value
        {
            get => typed;
            // The setter clamps nothing here, unlike BepInEx, which first passes the value through
            // the description's acceptable values and only then compares it with the stored one.
            set { if (Equals(typed, value)) return; typed = value; OnSettingChanged(this); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile
    {
        internal static readonly ManualLogSource Logger = new ManualLogSource("BepInEx");
        private readonly BepInPlugin owner;
        private readonly object ioLock = new object();
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Lines read from the file that no Bind has claimed yet; a later Bind of the same section/key takes its value from here.
        protected internal Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: string, bool, numbers, enums");
            lock (ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out var text)) { OrphanedEntries.Remove(configDefinition); entry.SetSerializedValue(text); }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>
        /// BepInEx raises the file's ConfigReloaded event when the reload ends; this stub has no
        /// such event, so nothing is told that values were read again.
        /// </summary>
        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, key); } catch (ArgumentException) { continue; }
                    if (Entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
        }

        public void Save()
        {
            lock (ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (dir != null) Directory.CreateDirectory(dir);
                var all = Entries.Select(x => (def: x.Key, entry: x.Value, value: x.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(x => (def: x.Key, entry: (ConfigEntryBase)null, value: x.Value)));
                using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (owner != null)
                    {
                        w.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                        w.WriteLine($"## Plugin GUID: {owner.GUID}");
                        w.WriteLine();
                    }
                    foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine("[" + section.Key + "]");
                        foreach (var e in section)
                        {
                            w.WriteLine();
                            e.entry?.WriteDescription(w);
                            w.WriteLine(e.def.Key + " = " + e.value);
                        }
                        w.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            // BepInEx also raises the file's SettingChanged event here after saving, which entries
            // forward to their own SettingChanged; this stub only saves, and nothing can subscribe
            // to a change.
            if (SaveOnConfigSet) Save();
        }
    }

    // BepInEx's value text: invariant culture numbers, lower-case booleans, escaped strings, enum names.
    public static partial class TomlTypeConverter
    {
        /// <summary>
        /// BepInEx also converts Unity's Color, Vector2, Vector3, Vector4 and Quaternion and
        /// accepts converters added at run time; this stub knows only this fixed list, so Bind of
        /// any other type throws the ArgumentException in Bind.
        /// </summary>
        public static bool CanConvert(Type t) => t == typeof(string) || t == typeof(bool) || t.IsEnum || t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr) || t == typeof(decimal);
        public static string ConvertToString(object value, Type t)
        {
            if (t == typeof(string)) return Escape((string)value);
            if (t == typeof(bool)) return value.ToString().ToLowerInvariant();
            if (t.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public static object ConvertToValue(string value, Type t)
        {
            if (t == typeof(string)) return Unescape(value);
            if (t == typeof(bool)) return bool.Parse(value);
            if (t.IsEnum) return Enum.Parse(t, value, true);
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length + 2);
            foreach (char c in s)
                switch (c)
                {
                    case '\0': sb.Append(@"\0"); break; case '\a': sb.Append(@"\a"); break; case '\b': sb.Append(@"\b"); break;
                    case '\t': sb.Append(@"\t"); break; case '\n': sb.Append(@"\n"); break; case '\v': sb.Append(@"\v"); break;
                    case '\f': sb.Append(@"\f"); break; case '\r': sb.Append(@"\r"); break; case '\'': sb.Append(@"\'"); break;
                    case '\\': sb.Append(@"\\"); break; case '"': sb.Append("\\\""); break; default: sb.Append(c); break;
                }
            return sb.ToString();
        }
        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? string.Empty;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case '0': sb.Append('\0'); break; case 'a': sb.Append('\a'); break; case 'b': sb.Append('\b'); break;
                    case 't': sb.Append('\t'); break; case 'n': sb.Append('\n'); break; case 'v': sb.Append('\v'); break;
                    case 'f': sb.Append('\f'); break; case 'r': sb.Append('\r'); break; case '\'': sb.Append('\''); break;
                    case '\\': sb.Append('\\'); break; case '"': sb.Append('"'); break; default: sb.Append('\\').Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
