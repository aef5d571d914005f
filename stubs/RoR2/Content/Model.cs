// Stand-in for RoR2's character model side (CharacterModel, skins, item displays, footsteps, the lobby preview): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace RoR2
{
    public partial class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
        [NonSerialized] readonly Dictionary<ItemIndex, List<GameObject>> itemDisplays = new Dictionary<ItemIndex, List<GameObject>>();
        [NonSerialized] readonly List<GameObject> equipmentDisplays = new List<GameObject>();
        [NonSerialized] EquipmentIndex currentEquipmentDisplayIndex = EquipmentIndex.None;


        // Item displays follow the body's inventory: an item gained shows the rule set's displays (if there is a rule set then); an item gone loses them.
        void Update()
        {
            var inventory = body ? body.inventory : null;
            if (!inventory) return;
            foreach (var i in itemDisplays.Keys.ToArray()) if (inventory.GetItemCount(i) <= 0) DisableItemDisplay(i);
            foreach (var i in inventory.itemAcquisitionOrder) if (inventory.GetItemCount(i) > 0 && !itemDisplays.ContainsKey(i) && itemDisplayRuleSet) EnableItemDisplay(i);
            var eq = inventory.currentEquipmentIndex;
            if (eq != currentEquipmentDisplayIndex) SetEquipmentDisplay(eq);
        }

        void EnableItemDisplay(ItemIndex i)
        {
            var list = new List<GameObject>();
            foreach (var rule in itemDisplayRuleSet.GetItemRules(i)) { var g = InstantiateDisplay(rule); if (g) { g.GetComponent<ItemDisplay>().itemIndex = i; list.Add(g); } }
            itemDisplays[i] = list;
        }

        void DisableItemDisplay(ItemIndex i)
        {
            if (itemDisplays.TryGetValue(i, out var list)) foreach (var g in list) if (g) Destroy(g);
            itemDisplays.Remove(i);
        }

        GameObject InstantiateDisplay(ItemDisplayRuleSet.Rule rule)
        {
            var locator = GetComponent<ChildLocator>();
            Transform parent = null;
            if (locator && !string.IsNullOrEmpty(rule.childName)) foreach (var p in locator.transformPairs ?? new ChildLocator.NameTransformPair[0]) if (p.name == rule.childName) parent = p.transform;
            if (!parent) parent = transform;
            GameObject g = rule.followerPrefab ? Instantiate(rule.followerPrefab) : new GameObject("Display" + rule.childName);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = rule.localPos; g.transform.localRotation = Quaternion.Euler(rule.localAngles);
            g.transform.localScale = rule.localScale == Vector3.zero ? Vector3.one : rule.localScale;
            if (!g.GetComponent<ItemDisplay>()) g.AddComponent<ItemDisplay>();
            return g;
        }

        void DisableAllItemDisplays() { foreach (var i in itemDisplays.Keys.ToArray()) DisableItemDisplay(i); }

        void SetEquipmentDisplay(EquipmentIndex newEquipmentIndex)
        {
            foreach (var g in equipmentDisplays) if (g) Destroy(g);
            equipmentDisplays.Clear();
            currentEquipmentDisplayIndex = newEquipmentIndex;
            if (newEquipmentIndex == EquipmentIndex.None || !itemDisplayRuleSet) return;
            foreach (var rule in itemDisplayRuleSet.GetEquipmentRules(newEquipmentIndex)) { var g = InstantiateDisplay(rule); if (g) { g.GetComponent<ItemDisplay>().equipmentIndex = newEquipmentIndex; equipmentDisplays.Add(g); } }
        }
    }

    // Where each item's display goes on a model: rules keyed by item or equipment.
    public partial class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public partial struct Rule
        {
            public ItemIndex item; public EquipmentIndex equipment;
            public GameObject followerPrefab; public string childName;
            public Vector3 localPos, localAngles, localScale;
        }
        public Rule[] rules = new Rule[0];
        public IEnumerable<Rule> GetItemRules(ItemIndex i) => rules.Where(r => r.item == i && i != ItemIndex.None);
        public IEnumerable<Rule> GetEquipmentRules(EquipmentIndex i) => rules.Where(r => r.equipment == i && i != EquipmentIndex.None);
    }

    public partial class ItemDisplay : MonoBehaviour
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public partial class SkinDef : ScriptableObject
    {
        [Serializable] public partial struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        [Serializable] public partial struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        [Serializable] public partial struct MinionSkinReplacement { }
        [Serializable] public partial struct ProjectileGhostReplacement { }

        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
        public SkinDefParams skinDefParams;

        // Finds in `model` the object at the same path below it as `o` is below rootObject (o itself if it is already under model).
        Transform Resolve(Transform model, Transform o)
        {
            if (!o) return null;
            for (var t = o; t; t = t.parent) if (t == model) return o;
            var root = rootObject ? rootObject.transform : null;
            var path = new List<string>();
            for (var t = o; t && t != root; t = t.parent) path.Insert(0, t.name);
            if (root && !(o == root || IsUnder(o, root))) return null;
            var cur = model;
            foreach (var n in path) { cur = cur.Find(n); if (!cur) return null; }
            return cur;
        }
        static bool IsUnder(Transform o, Transform root) { for (var t = o.parent; t; t = t.parent) if (t == root) return true; return false; }

        // Applies the base skins, then this skin's renderer infos, mesh replacements and object activations to a model.
        public void Apply(GameObject modelObject)
        {
            foreach (var b in baseSkins ?? new SkinDef[0]) if (b && b != this) b.Apply(modelObject);
            var p = skinDefParams;
            var infos = p ? p.rendererInfos : rendererInfos;
            var meshes = p ? p.meshReplacements : meshReplacements;
            var acts = p ? p.gameObjectActivations : gameObjectActivations;
            var model = modelObject.transform;
            if (infos != null && infos.Length > 0)
            {
                var resolved = new List<CharacterModel.RendererInfo>();
                foreach (var info in infos)
                {
                    var t = info.renderer ? Resolve(model, info.renderer.transform) : null;
                    var r = t ? (Renderer)t.GetComponent(info.renderer.GetType()) : null;
                    if (!r) continue;
                    var copy = info; copy.renderer = r;
                    if (info.defaultMaterial) r.sharedMaterial = info.defaultMaterial;
                    resolved.Add(copy);
                }
                var cm = modelObject.GetComponent<CharacterModel>();
                if (cm) cm.baseRendererInfos = resolved.ToArray();
            }
            foreach (var m in meshes ?? new MeshReplacement[0])
            {
                var t = m.renderer ? Resolve(model, m.renderer.transform) : null;
                if (!t) continue;
                var smr = t.GetComponent<SkinnedMeshRenderer>(); if (smr) smr.sharedMesh = m.mesh;
                var mf = t.GetComponent<MeshFilter>(); if (mf) mf.sharedMesh = m.mesh;
            }
            foreach (var a in acts ?? new GameObjectActivation[0])
            {
                var t = a.gameObject ? Resolve(model, a.gameObject.transform) : null;
                if (t) t.gameObject.SetActive(a.shouldActivate);
            }
        }
    }

    // The skin's contents as a separate asset (what SkinDef.skinDefParams holds).
    public partial class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public SkinDef.MeshReplacement[] meshReplacements = new SkinDef.MeshReplacement[0];
        public SkinDef.GameObjectActivation[] gameObjectActivations = new SkinDef.GameObjectActivation[0];
        public static SkinDefParams FromSkinDef(SkinDef skin)
        {
            var p = CreateInstance<SkinDefParams>(); p.name = skin.name + "Params";
            p.rendererInfos = skin.rendererInfos; p.meshReplacements = skin.meshReplacements; p.gameObjectActivations = skin.gameObjectActivations;
            return p;
        }
    }

    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex { get; private set; } = -1;
        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    public partial class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString = "Play_player_footstep";
        public void Footstep(string childName, GameObject footstepEffect)
        {
            if (!string.IsNullOrEmpty(baseFootstepString)) AkSoundEngine.PostEvent(baseFootstepString, gameObject);
        }
    }

    // The lobby preview: plays responses when the shown skin or skill changes.
    public partial class CharacterSelectSurvivorPreviewDisplayController : MonoBehaviour
    {
        [Serializable] public partial class SkillChangeResponse { public SkillDef triggerSkill; public UnityEvent response; }
        [Serializable] public partial class SkinChangeResponse { public SkinDef triggerSkin; public UnityEvent response; }
        public SkillChangeResponse[] skillChangeResponses = new SkillChangeResponse[0];
        public SkinChangeResponse[] skinChangeResponses = new SkinChangeResponse[0];
        internal void OnSkinChanged(SkinDef skin) { foreach (var r in skinChangeResponses ?? new SkinChangeResponse[0]) if (r != null && r.triggerSkin == skin) r.response?.Invoke(); }
        internal void OnSkillChanged(SkillDef def) { foreach (var r in skillChangeResponses ?? new SkillChangeResponse[0]) if (r != null && r.triggerSkill == def) r.response?.Invoke(); }
    }
}
