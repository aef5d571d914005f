// Stand-in for R2API (PrefabAPI, LanguageAPI, SoundAPI, R2API.Utils): not the real R2API; written for the TobiramaSenju plugin's host example.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class PrefabAPI
    {
        // A prefab copy of g (no lifecycle, not in the scene). registerNetwork gives it a NetworkIdentity if it has none.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!g) throw new ArgumentNullException(nameof(g));
            var prefab = UnityEngine.Object.Clone(g, true);
            prefab.name = nameToSet;
            if (registerNetwork && !prefab.GetComponent<NetworkIdentity>()) prefab.AddComponent<NetworkIdentity>();
            return prefab;
        }
    }

    public static partial class LanguageAPI
    {
        // Tokens go into the game's Language as overlays, so Language.GetString(token) returns the text.
        public static void Add(string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            RoR2.Language.SetOverlay(key, value);
        }
    }

    public static partial class SoundAPI
    {
        public static partial class SoundBanks
        {
            // No sound engine: the bank is only given an id. The id is the bank id from its BKHD header when the bytes hold one,
            // otherwise a made-up increasing id.
            private static uint nextId = 1000;
            public static uint Add(byte[] bank)
            {
                if (bank == null) throw new ArgumentNullException(nameof(bank));
                uint id = bank.Length >= 16 && bank[0] == 'B' && bank[1] == 'K' && bank[2] == 'H' && bank[3] == 'D' ? BitConverter.ToUInt32(bank, 12) : ++nextId;
                return id;
            }
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }
    public enum VersionStrictness { EveryoneNeedSameModVersion = 1 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public partial class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}
