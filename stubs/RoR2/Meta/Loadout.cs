// Stand-in for RoR2.Loadout (per-body skin and skill variant choices, saved as XML): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RoR2
{
    public partial class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public partial class BodyLoadoutManager
        {
            internal sealed class Body { public uint skin; public readonly Dictionary<int, uint> variants = new Dictionary<int, uint>(); }
            internal readonly Dictionary<BodyIndex, Body> bodies = new Dictionary<BodyIndex, Body>();
            Body Get(BodyIndex b, bool make) { if (!bodies.TryGetValue(b, out var x) && make) bodies[b] = x = new Body(); return x; }

            // An unset slot reads as its family's default variant.
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
            {
                var x = Get(bodyIndex, false);
                if (x != null && x.variants.TryGetValue(skillSlot, out var v)) return v;
                var slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
                return skillSlot >= 0 && skillSlot < slots.Length && slots[skillSlot].skillFamily ? slots[skillSlot].skillFamily.defaultVariantIndex : 0u;
            }
            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant) { if (bodyIndex != BodyIndex.None && skillSlot >= 0) Get(bodyIndex, true).variants[skillSlot] = skillVariant; }
            public uint GetSkinIndex(BodyIndex bodyIndex) { var x = Get(bodyIndex, false); return x != null ? x.skin : 0u; }
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) { if (bodyIndex != BodyIndex.None) Get(bodyIndex, true).skin = skinIndex; }
            public void Copy(BodyLoadoutManager dest)
            {
                dest.bodies.Clear();
                foreach (var kv in bodies) { var b = new Body { skin = kv.Value.skin }; foreach (var v in kv.Value.variants) b.variants[v.Key] = v.Value; dest.bodies[kv.Key] = b; }
            }
            public bool ValueEquals(BodyLoadoutManager o) =>
                bodies.Count == o.bodies.Count && bodies.All(kv => o.bodies.TryGetValue(kv.Key, out var b) && b.skin == kv.Value.skin && b.variants.Count == kv.Value.variants.Count && kv.Value.variants.All(v => b.variants.TryGetValue(v.Key, out var w) && w == v.Value));
        }

        public void Copy(Loadout dest) => bodyLoadoutManager.Copy(dest.bodyLoadoutManager);
        public bool ValueEquals(Loadout o) => o != null && bodyLoadoutManager.ValueEquals(o.bodyLoadoutManager);

        // <Loadout><BodyLoadouts><BodyLoadout bodyName="X"><Skin>n</Skin><SkillPreference skillFamily="F" variantName="V"/>...</BodyLoadout></BodyLoadouts></Loadout>
        internal XElement ToXml()
        {
            var bodies = new XElement("BodyLoadouts");
            foreach (var kv in bodyLoadoutManager.bodies.OrderBy(k => (int)k.Key))
            {
                var name = BodyCatalog.GetBodyName(kv.Key); if (name == null) continue;
                var e = new XElement("BodyLoadout", new XAttribute("bodyName", name), new XElement("Skin", kv.Value.skin));
                var slots = BodyCatalog.GetBodyPrefabSkillSlots(kv.Key);
                for (int i = 0; i < slots.Length; i++)
                {
                    var fam = slots[i].skillFamily; if (!fam) continue;
                    uint v = bodyLoadoutManager.GetSkillVariant(kv.Key, i);
                    var def = v < fam.variants.Length ? fam.variants[v].skillDef : null;
                    e.Add(new XElement("SkillPreference", new XAttribute("skillFamily", fam.name), new XAttribute("variantName", def ? (string.IsNullOrEmpty(def.skillName) ? def.name : def.skillName) : v.ToString())));
                }
                bodies.Add(e);
            }
            return new XElement("Loadout", bodies);
        }

        static uint SkinCount(BodyIndex i)
        {
            var g = BodyCatalog.GetBodyPrefab(i); var ml = g ? g.GetComponent<ModelLocator>() : null;
            var msc = ml && ml.modelTransform ? ml.modelTransform.GetComponent<ModelSkinController>() : null;
            return msc && msc.skins != null ? (uint)msc.skins.Length : 1u;
        }

        internal void FromXml(XElement e)
        {
            bodyLoadoutManager.bodies.Clear();
            if (e == null) return;
            foreach (var b in e.Descendants("BodyLoadout"))
            {
                var index = BodyCatalog.FindBodyIndex((string)b.Attribute("bodyName") ?? "");
                if (index == BodyIndex.None) continue;
                // A skin index the body no longer has (beyond its model's skins) loads as the default skin.
                if (uint.TryParse((string)b.Element("Skin") ?? "0", out var skin)) bodyLoadoutManager.SetSkinIndex(index, skin < SkinCount(index) ? skin : 0u);
                var slots = BodyCatalog.GetBodyPrefabSkillSlots(index);
                foreach (var p in b.Elements("SkillPreference"))
                {
                    int slot = System.Array.FindIndex(slots, s => s.skillFamily && s.skillFamily.name == (string)p.Attribute("skillFamily"));
                    if (slot < 0) continue;
                    var variants = slots[slot].skillFamily.variants; var vn = (string)p.Attribute("variantName");
                    int v = System.Array.FindIndex(variants, x => x.skillDef && (x.skillDef.skillName == vn || x.skillDef.name == vn));
                    if (v < 0 && uint.TryParse(vn, out var n) && n < variants.Length) v = (int)n;
                    if (v >= 0) bodyLoadoutManager.SetSkillVariant(index, slot, (uint)v);
                }
            }
        }
    }
}
