// Stand-in for RoR2's catalogs (bodies, survivors, viewables): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    // Fills every catalog from the loaded content packs.
    internal static class Catalogs
    {
        internal static void Add(ContentPack p)
        {
            foreach (var b in p.bodyPrefabs)
                if (b && !BodyCatalog.bodies.Contains(b)) { var cb = b.GetComponent<CharacterBody>(); if (cb) cb.bodyIndex = (BodyIndex)BodyCatalog.bodies.Count; BodyCatalog.bodies.Add(b); }
            foreach (var s in p.survivorDefs) if (!SurvivorCatalog.defs.Contains(s)) SurvivorCatalog.defs.Add(s);
            foreach (var i in p.itemDefs) ItemCatalog.Register(i);
            foreach (var e in p.equipmentDefs) EquipmentCatalog.Register(e);
        }
        internal static void Finish()
        {
            SurvivorCatalog.defs.Sort((a, b) => a.desiredSortPosition.CompareTo(b.desiredSortPosition));
        }
    }

    public static partial class BodyCatalog
    {
        internal static readonly List<GameObject> bodies = new List<GameObject>();
        public static BodyIndex FindBodyIndex(string bodyName) { int i = bodies.FindIndex(b => b && b.name == bodyName); return i < 0 ? BodyIndex.None : (BodyIndex)i; }
        // An instance of a body (a clone) counts as its prefab: the name without "(Clone)".
        public static BodyIndex FindBodyIndex(GameObject body) => body ? FindBodyIndex(body.name.Replace("(Clone)", "").Trim()) : BodyIndex.None;
        public static BodyIndex FindBodyIndexCaseInsensitive(string bodyName) { int i = bodies.FindIndex(b => b && string.Equals(b.name, bodyName, StringComparison.OrdinalIgnoreCase)); return i < 0 ? BodyIndex.None : (BodyIndex)i; }
        public static GameObject GetBodyPrefab(BodyIndex i) => (int)i >= 0 && (int)i < bodies.Count ? bodies[(int)i] : null;
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
        public static string GetBodyName(BodyIndex i) { var g = GetBodyPrefab(i); return g ? g.name : null; }
        // The body's loadout slots: its GenericSkills in component order.
        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex i) { var g = GetBodyPrefab(i); return g ? g.GetComponents<GenericSkill>() : new GenericSkill[0]; }
    }

    public static partial class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> defs = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) { var i = BodyCatalog.FindBodyIndex(body); return defs.FirstOrDefault(d => d.bodyPrefab && BodyCatalog.FindBodyIndex(d.bodyPrefab) == i && i != BodyIndex.None); }
    }

    public partial class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public UnlockableDef unlockableDef;
        public Color primaryColor;
        public string displayNameToken, descriptionToken;
        public float desiredSortPosition;
        public string cachedName { get; set; }
    }

    public partial class UnlockableDef : ScriptableObject { }

    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            /// <summary>
            /// Empty in this stub: the name, folder flag and parent are dropped and no tree is
            /// built, while RoR2's node keeps them and joins its parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null) { }
        }
    }
}
