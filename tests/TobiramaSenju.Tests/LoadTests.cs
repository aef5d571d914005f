/*
 * Boots the plugin and checks what loading leaves behind. That covers the survivor and its skill
 * families in the catalogs, the extra relay slot and the Voices slot, the projectile and effect
 * lists, and the boot log lines. It also covers the config file and how an old file's values are
 * migrated. The migration test points KitTuning at a scratch file and re-inits it from the
 * plugin's own config in finally, so later tests see the real values.
 */
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Skills;
using Xunit;

namespace TobiramaSenju.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingRegistersTheSurvivorWithItsSkillsSlotsAndContent()
        {
            Loaded.Boot();
            var body = BodyCatalog.FindBodyPrefab("GarvedexTobiramaBody");
            Assert.NotNull(body);
            var survivor = SurvivorCatalog.FindSurvivorDefFromBody(body);
            Assert.NotNull(survivor.displayPrefab);
            var skills = body.GetComponent<SkillLocator>();
            // Names are read through their language tokens, so the token strings are checked along
            // with the slot order: primary, secondary, utility, special.
            Assert.Equal(new[] { "Taijutsu Combo", "Water Style: Water Dragon Jutsu", "Flying Raijin", "Tandem Paper Bombs" },
                new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(s => Language.GetString(s.skillFamily.defaultSkillDef.skillNameToken)));
            Assert.Equal(2, skills.utility.skillFamily.defaultSkillDef.baseMaxStock);
            Assert.IsType<RelaySkillDef>(body.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraFirst.skillFamily.defaultSkillDef);
            // The Voices slot is the body's GenericSkill component at the index VoiceLoadout
            // reports. Its default variant is 1, the English one.
            var voices = body.GetComponents<GenericSkill>()[VoiceLoadout.SlotIndex(BodyCatalog.FindBodyIndex(body))];
            Assert.Equal(1u, voices.skillFamily.defaultVariantIndex);
            Assert.True(skills.passiveSkill.enabled);
            Assert.NotEmpty(Kit.projectiles);
            Assert.NotEmpty(KitVfx.effects);
            Assert.Contains(Loaded.BootLines, l => l.EndsWith("Awake completed"));
            Assert.Contains(Loaded.BootLines, l => l.Contains("Content pack " + Plugin.Id + " loaded"));
        }

        [Fact]
        public void ConfigHoldsDefaultsAndAnEditedValueShowsInTheDescription()
        {
            Loaded.Boot();
            string cfg = File.ReadAllText(Loaded.ConfigFile);
            Assert.Contains("Damage = 16", cfg);
            Assert.Contains("# Default value: 6", cfg);
            Assert.Contains("PathDamage = 5", cfg);
            // The description reads 500% while WaterPathDamage holds 5, the value written in the
            // file, so the text follows the configured value.
            Assert.Contains("for 500% damage each", Language.GetString("GARVEDEX_TOBIRAMA_SKILL_1_DESC"));
            Assert.Equal(5f, KitTuning.WaterPathDamage.Value);
        }

        [Fact]
        public void AnOldConfigIsMigratedStepByStepOnceAndCustomValuesStay()
        {
            Loaded.Boot();
            string path = Path.Combine(Loaded.Root, "old.cfg");
            // An old file in the previous layout. After Init, Damage 20 stays as a custom value,
            // while KunaiDamage 4, Speed 38 and Lifetime 4 become 8, 52 and 3.
            File.WriteAllText(path, "[Flying Raijin]\nKunaiDamage = 4\n[Water Dragon]\nDamage = 20\nSpeed = 38\nLifetime = 4\n");
            try
            {
                var old = new BepInEx.Configuration.ConfigFile(path, false, null);
                KitTuning.Init(old);
                Assert.Equal(new[] { 8f, 20f, 52f, 3f }, new[] { KitTuning.KunaiDamage.Value, KitTuning.WaterDamage.Value, KitTuning.WaterSpeed.Value, KitTuning.WaterLife.Value });
                // After the migration, 4 is written back by hand. Re-initing from the same file
                // keeps it, because that file is migrated only once.
                KitTuning.KunaiDamage.Value = 4f;
                KitTuning.Init(new BepInEx.Configuration.ConfigFile(path, false, null));
                Assert.Equal(4f, KitTuning.KunaiDamage.Value);
            }
            finally { KitTuning.Init(Plugin.instance.Config); }
        }
    }
}
