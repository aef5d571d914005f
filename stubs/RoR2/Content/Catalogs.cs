// Stand-in for RoR2's catalogs (bodies, survivors, skills, effects, entity states, items): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }

    // Fills every catalog from the loaded content packs.
    internal static class Catalogs
    {
        internal static void Add(ContentPack p)
        {
            foreach (var b in p.bodyPrefabs)
                if (b && !BodyCatalog.bodies.Contains(b)) { var cb = b.GetComponent<CharacterBody>(); if (cb) cb.bodyIndex = (BodyIndex)BodyCatalog.bodies.Count; BodyCatalog.bodies.Add(b); }
            foreach (var m in p.masterPrefabs) if (!MasterCatalog.masters.Contains(m)) MasterCatalog.masters.Add(m);
            foreach (var s in p.survivorDefs) if (!SurvivorCatalog.defs.Contains(s)) SurvivorCatalog.defs.Add(s);
            foreach (var s in p.skillDefs) if (s && !SkillCatalog.skillDefs.Contains(s)) { s.skillIndex = SkillCatalog.skillDefs.Count; SkillCatalog.skillDefs.Add(s); }
            foreach (var s in p.skillFamilies) if (s && !SkillCatalog.skillFamilies.Contains(s)) { s.catalogIndex = SkillCatalog.skillFamilies.Count; SkillCatalog.skillFamilies.Add(s); }
            foreach (var t in p.entityStateTypes) if (!EntityStateCatalog.types.Contains(t)) EntityStateCatalog.types.Add(t);
            foreach (var e in p.effectDefs) if (e != null && !EffectCatalog.defs.Contains(e)) { e.index = (EffectIndex)EffectCatalog.defs.Count; EffectCatalog.defs.Add(e); }
            foreach (var g in p.projectilePrefabs) if (!ContentPrefabs.projectiles.Contains(g)) ContentPrefabs.projectiles.Add(g);
            foreach (var g in p.networkedObjectPrefabs) if (!ContentPrefabs.networkedObjects.Contains(g)) ContentPrefabs.networkedObjects.Add(g);
            foreach (var i in p.itemDefs) ItemCatalog.Register(i);
            foreach (var e in p.equipmentDefs) EquipmentCatalog.Register(e);
        }
        internal static void Finish()
        {
            for (int i = 0; i < SurvivorCatalog.defs.Count; i++) SurvivorCatalog.defs[i].survivorIndex = (SurvivorIndex)i;
            SurvivorCatalog.defs.Sort((a, b) => a.desiredSortPosition.CompareTo(b.desiredSortPosition));
        }
    }

    internal static class ContentPrefabs
    {
        internal static readonly List<GameObject> projectiles = new List<GameObject>(), networkedObjects = new List<GameObject>();
    }

    public static partial class BodyCatalog
    {
        internal static readonly List<GameObject> bodies = new List<GameObject>();
        public static int bodyCount => bodies.Count;
        public static IEnumerable<GameObject> allBodyPrefabs => bodies;
        public static IEnumerable<CharacterBody> allBodyPrefabBodyBodyComponents => bodies.Select(b => b.GetComponent<CharacterBody>());
        public static BodyIndex FindBodyIndex(string bodyName) { int i = bodies.FindIndex(b => b && b.name == bodyName); return i < 0 ? BodyIndex.None : (BodyIndex)i; }
        // An instance of a body (a clone) counts as its prefab: the name without "(Clone)".
        public static BodyIndex FindBodyIndex(GameObject body) => body ? FindBodyIndex(body.name.Replace("(Clone)", "").Trim()) : BodyIndex.None;
        public static BodyIndex FindBodyIndexCaseInsensitive(string bodyName) { int i = bodies.FindIndex(b => b && string.Equals(b.name, bodyName, StringComparison.OrdinalIgnoreCase)); return i < 0 ? BodyIndex.None : (BodyIndex)i; }
        public static GameObject GetBodyPrefab(BodyIndex i) => (int)i >= 0 && (int)i < bodies.Count ? bodies[(int)i] : null;
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex i) { var g = GetBodyPrefab(i); return g ? g.GetComponent<CharacterBody>() : null; }
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
        public static string GetBodyName(BodyIndex i) { var g = GetBodyPrefab(i); return g ? g.name : null; }
        // The body's loadout slots: its GenericSkills in component order.
        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex i) { var g = GetBodyPrefab(i); return g ? g.GetComponents<GenericSkill>() : new GenericSkill[0]; }
    }

    public static partial class MasterCatalog
    {
        internal static readonly List<GameObject> masters = new List<GameObject>();
        public static GameObject FindMasterPrefab(string name) => masters.FirstOrDefault(m => m && m.name == name);
    }

    public static partial class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> defs = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => defs;
        public static int survivorCount => defs.Count;
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) { var i = BodyCatalog.FindBodyIndex(body); return defs.FirstOrDefault(d => d.bodyPrefab && BodyCatalog.FindBodyIndex(d.bodyPrefab) == i && i != BodyIndex.None); }
        public static SurvivorDef GetSurvivorDef(SurvivorIndex i) => defs.FirstOrDefault(d => d.survivorIndex == i);
        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex i) { var d = defs.FirstOrDefault(x => BodyCatalog.FindBodyIndex(x.bodyPrefab) == i); return d ? d.survivorIndex : SurvivorIndex.None; }
    }

    public static partial class SkillCatalog
    {
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public static IEnumerable<SkillDef> allSkillDefs => skillDefs;
        public static IEnumerable<SkillFamily> allSkillFamilies => skillFamilies;
        public static SkillDef FindSkillDef(string name) => skillDefs.FirstOrDefault(d => d && (d.name == name || d.skillName == name));
        public static SkillFamily FindSkillFamily(string name) => skillFamilies.FirstOrDefault(f => f && f.name == name);
    }

    public static partial class EntityStateCatalog
    {
        internal static readonly List<Type> types = new List<Type>();
        public static IReadOnlyList<Type> stateTypes => types;
        public static bool IsRegistered(Type t) => types.Contains(t);
    }

    public static partial class EffectCatalog
    {
        internal static readonly List<EffectDef> defs = new List<EffectDef>();
        public static int effectCount => defs.Count;
        public static IReadOnlyList<EffectDef> entries => defs;
        public static EffectDef FindEffectDef(GameObject prefab) => defs.FirstOrDefault(d => d != null && d.prefab == prefab);
    }

    public partial class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public UnlockableDef unlockableDef;
        public Color primaryColor;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
        public bool hidden;
        public string cachedName { get; set; }
        public SurvivorIndex survivorIndex { get; internal set; } = SurvivorIndex.None;
    }

    public partial class UnlockableDef : ScriptableObject
    {
        public string nameToken;
        public string cachedName { get; set; }
    }

    public partial class SceneDef : ScriptableObject
    {
        public string baseSceneNameOverride, nameToken;
        public string cachedName { get; set; }
        public string baseSceneName => string.IsNullOrEmpty(baseSceneNameOverride) ? cachedName : baseSceneNameOverride;
    }

    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            public readonly string name; public readonly bool isFolder; public Node parent;
            readonly List<Node> children = new List<Node>();
            public IReadOnlyList<Node> childNodes => children;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; SetParent(parent); }
            public void SetParent(Node p) { parent?.children.Remove(this); parent = p; p?.children.Add(this); }
            public string fullName => (parent == null ? "/" : parent.fullName) + name + (isFolder ? "/" : "");
        }
        static readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        public static void AddNodeToRoot(Node n) { nodes[n.fullName] = n; }
        public static Node FindNode(string fullName) => nodes.TryGetValue(fullName, out var n) ? n : null;
    }
}
