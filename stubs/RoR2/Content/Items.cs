// Stand-in for RoR2 items, equipment and inventories: not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }

    public partial class ItemDef : ScriptableObject
    {
        public string nameToken, pickupToken, descriptionToken;
        public ItemTier tier = ItemTier.Tier1;
        public GameObject pickupModelPrefab;
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
    }

    public partial class EquipmentDef : ScriptableObject
    {
        public string nameToken;
        public float cooldown = 45f;
        public GameObject pickupModelPrefab;
        public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None;
    }

    public static partial class ItemCatalog
    {
        static readonly List<ItemDef> defs = new List<ItemDef>();
        public static int itemCount => defs.Count;
        public static IReadOnlyList<ItemDef> allItemDefs => defs;
        internal static void Register(ItemDef d) { if (!d || defs.Contains(d)) return; d.itemIndex = (ItemIndex)defs.Count; defs.Add(d); }
        public static ItemDef GetItemDef(ItemIndex i) => (int)i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
        public static ItemIndex FindItemIndex(string name) { var d = defs.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)); return d ? d.itemIndex : ItemIndex.None; }
    }

    public static partial class EquipmentCatalog
    {
        static readonly List<EquipmentDef> defs = new List<EquipmentDef>();
        public static int equipmentCount => defs.Count;
        internal static void Register(EquipmentDef d) { if (!d || defs.Contains(d)) return; d.equipmentIndex = (EquipmentIndex)defs.Count; defs.Add(d); }
        public static EquipmentDef GetEquipmentDef(EquipmentIndex i) => (int)i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
        public static EquipmentIndex FindEquipmentIndex(string name) { var d = defs.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)); return d ? d.equipmentIndex : EquipmentIndex.None; }
    }

    public static partial class RoR2Content
    {
        // The few vanilla items the plugin and the host use; indices come when they are registered (at once, so they are usable before content load).
        public static partial class Items
        {
            public static readonly ItemDef Hoof = Make("Hoof", ItemTier.Tier1), Syringe = Make("Syringe", ItemTier.Tier1), UtilitySkillMagazine = Make("UtilitySkillMagazine", ItemTier.Tier3),
                Bear = Make("Bear", ItemTier.Tier1), CritGlasses = Make("CritGlasses", ItemTier.Tier1), Medkit = Make("Medkit", ItemTier.Tier1);
            internal static ItemDef[] all => new[] { Hoof, Syringe, UtilitySkillMagazine, Bear, CritGlasses, Medkit };
            static ItemDef Make(string name, ItemTier tier) { var d = ScriptableObject.CreateInstance<ItemDef>(); d.name = name; d.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME"; d.tier = tier; ItemCatalog.Register(d); return d; }
        }
        public static partial class Equipment
        {
            public static readonly EquipmentDef Fruit = Make("Fruit"), CommandMissile = Make("CommandMissile");
            internal static EquipmentDef[] all => new[] { Fruit, CommandMissile };
            static EquipmentDef Make(string name) { var d = ScriptableObject.CreateInstance<EquipmentDef>(); d.name = name; d.nameToken = "EQUIPMENT_" + name.ToUpperInvariant() + "_NAME"; EquipmentCatalog.Register(d); return d; }
        }
    }

    // A master's items and equipment. Changes are raised through onInventoryChanged and recalculate the master's body.
    public partial class Inventory : NetworkBehaviour
    {
        int[] stacks = new int[0];
        public List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public event Action onInventoryChanged;
        public int GetItemCount(ItemIndex i) => (int)i >= 0 && (int)i < stacks.Length ? stacks[(int)i] : 0;
        public int GetItemCount(ItemDef d) => d ? GetItemCount(d.itemIndex) : 0;
        public void GiveItem(ItemIndex i, int count = 1)
        {
            if ((int)i < 0 || count <= 0) return;
            if (stacks.Length <= (int)i) Array.Resize(ref stacks, Math.Max(ItemCatalog.itemCount, (int)i + 1));
            if (stacks[(int)i] == 0) itemAcquisitionOrder.Add(i);
            stacks[(int)i] += count; Changed();
        }
        public void GiveItem(ItemDef d, int count = 1) { if (d) GiveItem(d.itemIndex, count); }
        public void RemoveItem(ItemIndex i, int count = 1)
        {
            if (GetItemCount(i) <= 0 || count <= 0) return;
            stacks[(int)i] = Math.Max(0, stacks[(int)i] - count);
            if (stacks[(int)i] == 0) itemAcquisitionOrder.Remove(i);
            Changed();
        }
        public void RemoveItem(ItemDef d, int count = 1) { if (d) RemoveItem(d.itemIndex, count); }
        public EquipmentIndex GetEquipmentIndex() => currentEquipmentIndex;
        public void SetEquipmentIndex(EquipmentIndex i) { currentEquipmentIndex = i; Changed(); }
        void Changed()
        {
            onInventoryChanged?.Invoke();
            var master = GetComponent<CharacterMaster>(); var body = master ? master.GetBody() : null;
            if (body) body.RecalculateStats();
        }
    }
}
