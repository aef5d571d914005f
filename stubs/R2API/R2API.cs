// Stand-in for R2API (PrefabAPI, LanguageAPI, SoundAPI, R2API.Utils): not the real R2API; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class PrefabAPI
    {
        internal static readonly List<GameObject> networkPrefabs = new List<GameObject>();
        // A prefab copy of g (no lifecycle, not in the scene). registerNetwork gives it a NetworkIdentity if it has none and
        // registers it for network spawning.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!g) throw new ArgumentNullException(nameof(g));
            var prefab = UnityEngine.Object.Clone(g, true);
            prefab.name = nameToSet;
            if (registerNetwork) RegisterNetworkPrefab(prefab);
            return prefab;
        }
        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!prefab.GetComponent<NetworkIdentity>()) prefab.AddComponent<NetworkIdentity>();
            if (!networkPrefabs.Contains(prefab)) networkPrefabs.Add(prefab);
        }
        public static bool IsPrefabHashed(GameObject prefab) => networkPrefabs.Contains(prefab);
    }

    public static partial class LanguageAPI
    {
        // Tokens go into the game's Language as overlays, so Language.GetString(token) returns the text.
        public static void Add(string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            RoR2.Language.SetOverlay(key, value);
        }
        public static void Add(Dictionary<string, string> tokenDictionary) { foreach (var kv in tokenDictionary) Add(kv.Key, kv.Value); }
    }

    public static partial class SoundAPI
    {
        public static partial class SoundBanks
        {
            // No sound engine: the bank is only recorded. The id is the bank id from its BKHD header when the bytes hold one,
            // otherwise a made-up increasing id.
            internal static readonly Dictionary<uint, byte[]> loaded = new Dictionary<uint, byte[]>();
            private static uint nextId = 1000;
            public static uint Add(byte[] bank)
            {
                if (bank == null) throw new ArgumentNullException(nameof(bank));
                uint id = bank.Length >= 16 && bank[0] == 'B' && bank[1] == 'K' && bank[2] == 'H' && bank[3] == 'D' ? BitConverter.ToUInt32(bank, 12) : ++nextId;
                loaded[id] = bank;
                return id;
            }
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public partial class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk)
        { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}
