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

    public partial class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
    }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None;
    }

    public static partial class ItemCatalog
    {
        static readonly List<ItemDef> defs = new List<ItemDef>();
        public static int itemCount => defs.Count;
        public static IReadOnlyList<ItemDef> allItemDefs => defs;
        internal static void Register(ItemDef d) { if (!d || defs.Contains(d)) return; d.itemIndex = (ItemIndex)defs.Count; defs.Add(d); }
        public static ItemIndex FindItemIndex(string name) { var d = defs.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)); return d ? d.itemIndex : ItemIndex.None; }
    }

    public static partial class EquipmentCatalog
    {
        static readonly List<EquipmentDef> defs = new List<EquipmentDef>();
        internal static void Register(EquipmentDef d) { if (!d || defs.Contains(d)) return; d.equipmentIndex = (EquipmentIndex)defs.Count; defs.Add(d); }
    }

    public static partial class RoR2Content
    {
        // The few vanilla items the plugin and the host use; indices come when they are registered (at once, so they are usable before content load).
        public static partial class Items
        {
            public static readonly ItemDef Hoof = Make("Hoof"), Syringe = Make("Syringe"), UtilitySkillMagazine = Make("UtilitySkillMagazine");
            internal static ItemDef[] all => new[] { Hoof, Syringe, UtilitySkillMagazine };
            static ItemDef Make(string name) { var d = ScriptableObject.CreateInstance<ItemDef>(); d.name = name; ItemCatalog.Register(d); return d; }
        }
        public static partial class Equipment
        {
            public static readonly EquipmentDef Fruit = Make("Fruit");
            internal static EquipmentDef[] all => new[] { Fruit };
            static EquipmentDef Make(string name) { var d = ScriptableObject.CreateInstance<EquipmentDef>(); d.name = name; EquipmentCatalog.Register(d); return d; }
        }
    }

    // A master's items and equipment. Changes recalculate the master's body.
    public partial class Inventory : NetworkBehaviour
    {
        int[] stacks = new int[0];
        public List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public int GetItemCount(ItemIndex i) => (int)i >= 0 && (int)i < stacks.Length ? stacks[(int)i] : 0;
        public int GetItemCount(ItemDef d) => d ? GetItemCount(d.itemIndex) : 0;
        public void GiveItem(ItemIndex i, int count = 1)
        {
            if ((int)i < 0 || count <= 0) return;
            if (stacks.Length <= (int)i) Array.Resize(ref stacks, Math.Max(ItemCatalog.itemCount, (int)i + 1));
            if (stacks[(int)i] == 0) itemAcquisitionOrder.Add(i);
            stacks[(int)i] += count; Changed();
        }
        public void RemoveItem(ItemIndex i, int count = 1)
        {
            if (GetItemCount(i) <= 0 || count <= 0) return;
            stacks[(int)i] = Math.Max(0, stacks[(int)i] - count);
            if (stacks[(int)i] == 0) itemAcquisitionOrder.Remove(i);
            Changed();
        }
        public void SetEquipmentIndex(EquipmentIndex i) { currentEquipmentIndex = i; Changed(); }
        void Changed()
        {
            var master = GetComponent<CharacterMaster>(); var body = master ? master.GetBody() : null;
            if (body) body.RecalculateStats();
        }
    }
}
