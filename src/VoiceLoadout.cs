using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace TobiramaSenju
{
    /// <summary>
    /// The loadout-only "Voices" row: a GenericSkill that no SkillLocator slot points at, so it has
    /// no button or HUD icon and is only chosen in the lobby. Variant 0 is Japanese, 1 English.
    /// </summary>
    public static class VoiceLoadout
    {
        public enum Lang { Japanese, English }
        static readonly List<SkillFamily> families = new List<SkillFamily>();

        public static GenericSkill Register(GameObject body, string tokenPrefix, Sprite japaneseIcon, Sprite englishIcon, Action<SkillFamily> addFamily, Action<SkillDef> addDef)
        {
            var slot = body.AddComponent<GenericSkill>(); slot.skillName = "Voices";
            var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = body.name + "VoiceLoadoutFamily";
            var variants = new SkillFamily.Variant[2];
            foreach (Lang lang in new[] { Lang.Japanese, Lang.English })
            {
                // Never executes: no stock, and PreviewNoSkill returns to main at once anyway.
                string token = tokenPrefix + (lang == Lang.Japanese ? "_VOICE_JP" : "_VOICE_EN");
                var d = ScriptableObject.CreateInstance<SkillDef>(); d.name = body.name + "Voice" + lang; d.skillName = d.name; d.skillNameToken = token + "_NAME"; d.skillDescriptionToken = token + "_DESC"; d.icon = lang == Lang.Japanese ? japaneseIcon : englishIcon;
                d.activationState = new SerializableEntityStateType(typeof(PreviewNoSkill)); d.activationStateMachineName = "Weapon"; d.baseMaxStock = 0; d.rechargeStock = 0; d.requiredStock = 1; d.stockToConsume = 0; d.baseRechargeInterval = 0f; d.isCombatSkill = false; d.mustKeyPress = true; d.cancelSprintingOnActivation = false; d.canceledFromSprinting = false;
                LanguageAPI.Add(d.skillNameToken, lang == Lang.Japanese ? "Japanese Voice" : "English Voice");
                LanguageAPI.Add(d.skillDescriptionToken, "Tobirama speaks his skill lines in " + (lang == Lang.Japanese ? "Japanese." : "English."));
                variants[(int)lang] = new SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.name, false, null) };
                addDef(d);
            }
            family.variants = variants;
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).SetValue(slot, family);
            families.Add(family); addFamily(family);
            return slot;
        }

        static bool IsVoice(GenericSkill s) => s && s.skillFamily && families.Contains(s.skillFamily);

        /// <summary>
        /// The slot index the loadout uses for the Voices row: its place among the body prefab's
        /// GenericSkills. -1 when the body or its row is unknown.
        /// </summary>
        public static int SlotIndex(BodyIndex index)
        {
            var prefab = BodyCatalog.GetBodyPrefab(index);
            if (!prefab) return -1;
            var skills = prefab.GetComponents<GenericSkill>();
            for (int i = 0; i < skills.Length; i++) if (IsVoice(skills[i])) return i;
            return -1;
        }

        public static Lang Get(Loadout loadout, BodyIndex index)
        {
            int slot = SlotIndex(index);
            if (loadout == null || slot < 0) return Lang.English;
            return loadout.bodyLoadoutManager.GetSkillVariant(index, slot) == (uint)Lang.Japanese ? Lang.Japanese : Lang.English;
        }

        /// <summary>
        /// Server side: the master's loadout decides; a body without one reads its own Voices slot.
        /// </summary>
        public static Lang Get(CharacterBody body)
        {
            if (!body) return Lang.English;
            if (body.master && body.master.loadout != null && SlotIndex(body.bodyIndex) >= 0) return Get(body.master.loadout, body.bodyIndex);
            foreach (var s in body.GetComponents<GenericSkill>())
                if (IsVoice(s) && s.skillDef) return Array.FindIndex(s.skillFamily.variants, v => v.skillDef == s.skillDef) == (int)Lang.Japanese ? Lang.Japanese : Lang.English;
            return Lang.English;
        }
    }
}
