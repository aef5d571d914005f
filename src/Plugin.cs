/*
 * Registers a playable survivor with the game by cloning the existing Commando body prefab and
 * reshaping it into this character: stats, entity states, model, skills, a character-select
 * display and a SurvivorDef. Awake reads configuration, initializes the helper systems and calls
 * Build, which stores everything it creates in static fields. Only after that does Awake subscribe
 * a content pack provider, which reads those static fields when the game loads content. Each of
 * the four skill slots gets its own one-variant family, and the selection display is stripped of
 * animation and sound before it is registered.
 */
using BepInEx;
using KinematicCharacterController;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Projectile;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using System;
using System.Collections;
using EntityStates;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using System.Reflection;
using RoR2.Skills;
using Collider = UnityEngine.Collider;
using Random = UnityEngine.Random;

namespace TobiramaSenju
{
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.KingEnderBrine.ExtraSkillSlots", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.sound", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(Id, "Tobirama Senju", "0.25.2")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "garvedex.TobiramaSenju";
        /// <summary>
        /// Exposes BaseUnityPlugin's protected Logger so other classes can log through the static
        /// instance.
        /// </summary>
        public static Plugin instance; public BepInEx.Logging.ManualLogSource Log {get{return Logger;}}
        /// <summary>
        /// Two config thresholds with defaults of -8 and -5 m/s. The exit value is less negative
        /// than the enter value, which their descriptions call hysteresis.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> FallEnter; public static BepInEx.Configuration.ConfigEntry<float> FallExit;
        public static GameObject body;
        /// <summary>
        /// Every SkillDef and SkillFamily built during Build ends up in these lists, including ones
        /// appended by WaterRelay.AddSkill and by the VoiceLoadout callbacks. The Provider
        /// registers them as arrays.
        /// </summary>
        static List<SkillDef> defs = new List<SkillDef>(); static List<SkillFamily> families = new List<SkillFamily>(); public static GameObject display; public static SurvivorDef survivor;
        /// <summary>
        /// MeleeTuning and KitTuning are initialized before Build because Build reads their config
        /// values for cooldowns and description text. The model scale is read once and passed to
        /// both WaterRelay and Build.
        /// </summary>
        void Awake() { instance = this; FallEnter = Config.Bind("Animation","FastFallEnter",-8f,"Vertical m/s threshold entering fast fall."); FallExit = Config.Bind("Animation","FastFallExit",-5f,"Vertical m/s exit threshold; hysteresis."); float scale = Config.Bind("Presentation","ModelScale",0.72f,"Character model scale.").Value; MeleeTuning.Init(Config); KitTuning.Init(Config); OwnerMove10.Init(); Kit.Prepare(); WaterRelay.Init(Config, scale); TobiAudio.Init(Config); WallRun.Install(); Build(scale); SkinVoiceMigration.Install(); gameObject.AddComponent<SelectionVoice>(); ShinobiLanding.Init();
            // Each time the content manager collects providers, a new Provider is added. It reads
            // the statics that Build has already filled.
            ContentManager.collectContentPackProviders += add => add(new Provider());
        }
        class Provider : IContentPackProvider
        {
            /// <summary>
            /// The pack is filled in LoadStaticContentAsync and then copied out in
            /// GenerateContentPackAsync, so those two calls must run in that order.
            /// </summary>
            ContentPack pack = new ContentPack(); public string identifier { get { return Id; } }
            /// <summary>
            /// ContentPack's identifier setter is non-public, so it is set through reflection.
            /// Every collection is filled synchronously and full progress is reported without
            /// yielding. The listed entity state types are the ones the kit's skills and body
            /// machines can enter.
            /// </summary>
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack, new object[]{Id}); pack.bodyPrefabs.Add(new[] { body }); pack.survivorDefs.Add(new[] { survivor }); pack.skillDefs.Add(defs.ToArray()); pack.skillFamilies.Add(families.ToArray()); pack.projectilePrefabs.Add(Kit.projectiles.ToArray()); pack.networkedObjectPrefabs.Add(new[] { WaterRelay.prefab }); pack.effectDefs.Add(KitVfx.effects.ToArray()); pack.entityStateTypes.Add(new[] { typeof(RelayDeploy), typeof(TobiramaMain), typeof(PreviewNoSkill), typeof(TobiramaDeath), typeof(Taijutsu), typeof(ComboExit), typeof(WaterDragonCast), typeof(RaijinBurst), typeof(RaijinResolve), typeof(RaijinArrival), typeof(TandemCast), typeof(RaijinSlash), typeof(RaijinSwap) }); args.ReportProgress(1f); yield break; }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
        }
        static void Build(float scale)
        {
            LanguageAPI.Add("GARVEDEX_TOBIRAMA_NAME", "Tobirama Senju"); LanguageAPI.Add("GARVEDEX_TOBIRAMA_DESC", "Second Hokage, inventor of the Flying Thunder God. Brand enemies with kunai, cut through them with Flying Raijin Slash, crush lines of foes with the Water Dragon and level the field with a chain of Tandem paper bombs. Hold Jump against a wall to run along it."); LanguageAPI.Add("GARVEDEX_TOBIRAMA_SUBTITLE", "Second Hokage");
            // The portrait is a placeholder 2x2 texture that LoadImage resizes to the PNG's
            // dimensions. File.ReadAllBytes throws if Portrait.png is absent, which stops Build
            // before any content exists.
            body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), "GarvedexTobiramaBody"); var cb = body.GetComponent<CharacterBody>(); var t = new Texture2D(2, 2); ImageConversion.LoadImage(t, File.ReadAllBytes(Path.Combine(Visual.Assets, "Portrait.png"))); cb.portraitIcon = t; cb.baseNameToken = "GARVEDEX_TOBIRAMA_NAME"; cb.subtitleNameToken = "GARVEDEX_TOBIRAMA_SUBTITLE";
            // Stat values replace the ones cloned from Commando. The added components travel with
            // the prefab into every spawned instance.
            cb.baseMoveSpeed = 7f; cb.baseMaxHealth = 120f; cb.levelMaxHealth = 36f; cb.baseDamage = 12f; cb.bodyColor = new Color(0.15f, 0.40f, 0.70f); cb.preferredPodPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod"); body.AddComponent<TobiBody>(); body.AddComponent<WallRun>(); body.AddComponent<TobiramaRemoteMotion>();
            // Only the state machine named "Body" gets the custom main state. Other machines, such
            // as "Weapon", keep their cloned main states.
            foreach (var m in body.GetComponents<EntityStateMachine>()) if (m.customName == "Body") m.mainStateType = new SerializableEntityStateType(typeof(TobiramaMain));
            // The death state is replaced only when a CharacterDeathBehavior is present.
            var death = body.GetComponent<CharacterDeathBehavior>(); if (death) death.deathState = new SerializableEntityStateType(typeof(TobiramaDeath));
            var model = body.GetComponent<ModelLocator>().modelTransform.gameObject; Visual.Build(model, scale); DefaultAppearance.Build(model); TobiItemDisplays.Install(model);
            var skills = body.GetComponent<SkillLocator>(); skills.passiveSkill.enabled=true; skills.passiveSkill.icon=TobiIcons.LoadNamed("Passive"); skills.passiveSkill.skillNameToken="GARVEDEX_TOBIRAMA_PASSIVE_NAME"; skills.passiveSkill.skillDescriptionToken="GARVEDEX_TOBIRAMA_PASSIVE_DESC"; skills.passiveSkill.keywordToken="";
            LanguageAPI.Add("GARVEDEX_TOBIRAMA_PASSIVE_NAME","Flying Thunder God Formula");
            // The text is formatted once at build time from config values, so later config edits
            // do not change it. For example, a MarkBonus of 0.5 is printed as "+50%".
            LanguageAPI.Add("GARVEDEX_TOBIRAMA_PASSIVE_DESC",string.Format("Kunai and Flying Raijin Slash brand enemies with the formula for {0:0}s. Branded enemies can be struck with <style=cIsUtility>Flying Raijin Slash</style> and take <style=cIsDamage>+{1:0}%</style> from your next Water Dragon burst or Tandem final blast. Hokage Landing halves fall damage; hold Jump against a wall to run along it.",KitTuning.MarkDuration.Value,KitTuning.MarkBonus.Value*100));
            // Both arrays are indexed by the loop counter: 0 is primary, 1 secondary, 2 utility
            // and 3 special.
            var slots=new[]{skills.primary,skills.secondary,skills.utility,skills.special}; var naming=new[]{"Taijutsu Combo","Water Style: Water Dragon Jutsu","Flying Raijin","Tandem Paper Bombs"};
            for(int i=0;i<4;i++)
            {
                // Every slot first gets inert defaults: the PreviewNoSkill state and zero max
                // stock. The two branches below overwrite them. Slot 2 is created as a
                // RaijinSkillDef; the rest are plain SkillDefs.
                SkillDef d = i == 2 ? ScriptableObject.CreateInstance<RaijinSkillDef>() : ScriptableObject.CreateInstance<SkillDef>(); d.name = "GarvedexTobiramaPreviewSkill" + i; d.skillName = d.name; d.skillNameToken = "GARVEDEX_TOBIRAMA_SKILL_" + i; d.skillDescriptionToken = d.skillNameToken + "_DESC"; d.icon = TobiIcons.Load(i); d.activationState = new SerializableEntityStateType(typeof(PreviewNoSkill)); d.activationStateMachineName = "Weapon"; d.baseMaxStock=0; d.requiredStock=1; d.stockToConsume=1; d.baseRechargeInterval=0f; d.isCombatSkill=false; d.mustKeyPress=true; LanguageAPI.Add(d.skillNameToken,naming[i]);
                // The primary keeps one stock but consumes none, so with requiredStock 1 it is
                // never exhausted and needs no cooldown. It accepts interruption by anything and
                // cancels sprinting.
                if(i==0){d.activationState=new SerializableEntityStateType(typeof(Taijutsu));d.baseMaxStock=1;d.rechargeStock=1;d.stockToConsume=0;d.isCombatSkill=true;d.mustKeyPress=false;d.interruptPriority=InterruptPriority.Any;d.cancelSprintingOnActivation=true;d.canceledFromSprinting=false;LanguageAPI.Add(d.skillDescriptionToken,string.Format("Chain a blade-hand slash ({0:0.#}%), a sweeping kick ({1:0.#}%) and a lunging finishing strike ({2:0.#}%) that knocks enemies back.",MeleeTuning.Damage[0].Value*100f,MeleeTuning.Damage[1].Value*100f,MeleeTuning.Damage[2].Value*100f));}
                // Slot 2 maps to RaijinBurst with two charges and RaijinCooldown, slot 1 to
                // WaterDragonCast with WaterCooldown, and slot 3 to TandemCast with TagCooldown.
                // Cooldowns start when the skill ends. Only the Raijin slot leaves sprinting
                // active.
                if(i>0){d.activationState=new SerializableEntityStateType(i==2?typeof(RaijinBurst):(i==1?typeof(WaterDragonCast):typeof(TandemCast)));d.baseMaxStock=i==2?2:1;d.rechargeStock=1;d.requiredStock=1;d.stockToConsume=1;d.baseRechargeInterval=i==2?KitTuning.RaijinCooldown.Value:(i==1?KitTuning.WaterCooldown.Value:KitTuning.TagCooldown.Value);d.beginSkillCooldownOnSkillEnd=true;d.isCombatSkill=true;d.interruptPriority=InterruptPriority.Skill;d.cancelSprintingOnActivation=i!=2;d.canceledFromSprinting=false;
                    LanguageAPI.Add(d.skillDescriptionToken,i==2?string.Format("Two charges. Sling three kunai in one swipe: two deal {0:0}% and brand enemies, the third is a formula anchor you teleport to on impact (press again to go early). Aim at a branded enemy and press to <style=cIsDamage>Flying Raijin Slash</style> behind it for {1:0}%. Aim at your shadow clone to swap places.",KitTuning.KunaiDamage.Value*100f,KitTuning.SlashDamage.Value*100f):(i==1?string.Format("Release a giant water dragon that plows through enemies for {0:0}% damage each, carrying small foes, then bursts into a {1:0.#}m geyser for {2:0}% damage.",KitTuning.WaterPathDamage.Value*100f,KitTuning.WaterRadius.Value,KitTuning.WaterDamage.Value*100f):string.Format("Throw an explosive tag within {0:0}m. It sticks and detonates, scattering more tags that stick to enemies and the ground and detonate in turn: {1} spreading generations for {2:0}% damage (+{3:0}% per generation to tagged enemies), then a final blast for {4:0}% damage.",KitTuning.TagRange.Value,KitTuning.Waves,KitTuning.TagDamage.Value*100f,KitTuning.TagBonusDamage.Value*100f,KitTuning.TagFinalDamage.Value*100f)));}
                // GenericSkill's family field is non-public, so reflection writes the new family
                // into the cloned slot. That replaces Commando's family for that slot on the
                // prefab.
                SkillFamily f=ScriptableObject.CreateInstance<SkillFamily>();f.name="GarvedexTobiramaFamily"+i;f.variants=new[]{new SkillFamily.Variant{skillDef=d,viewableNode=new ViewablesCatalog.Node(d.name,false,null)}};typeof(GenericSkill).GetField("_skillFamily",BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Public).SetValue(slots[i],f);defs.Add(d);families.Add(f);
            }
            // Runs after the four base slots so its extra skill is appended to the same defs and
            // families lists.
            WaterRelay.AddSkill(body, defs, families);
            // The callbacks route the voice loadout's family and defs into the lists that the
            // Provider registers. The default is set to the variant at index 1.
            VoiceLoadout.Register(body,"GARVEDEX_TOBIRAMA",TobiIcons.LoadNamed("Voice-JP"),TobiIcons.LoadNamed("Voice-EN"),f=>families.Add(f),d=>defs.Add(d)).skillFamily.defaultVariantIndex=1u;

            // The display is cloned without network registration because it only exists on the
            // selection screen. It gets the same scaled visuals as the body.
            display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "GarvedexTobiramaDisplay", false); Visual.Build(display, scale); SilenceSelection(display); DefaultAppearance.BuildDisplay(display, body);
            // With no unlockableDef assigned, the survivor has no unlock requirement.
            survivor = ScriptableObject.CreateInstance<SurvivorDef>(); survivor.name = "GarvedexTobiramaSurvivor"; survivor.cachedName = "GarvedexTobirama"; survivor.bodyPrefab = body; survivor.displayPrefab = display; survivor.displayNameToken = "GARVEDEX_TOBIRAMA_NAME"; survivor.descriptionToken = "GARVEDEX_TOBIRAMA_DESC"; survivor.primaryColor = cb.bodyColor; survivor.desiredSortPosition = 105f; survivor.unlockableDef = null;
        }

        /// <summary>
        /// Makes the selection preview inert. It disables every animator and clears its controller,
        /// deletes sound components, and empties the preview's response arrays.
        /// </summary>
        static void SilenceSelection(GameObject root)
        {
            foreach (var animator in root.GetComponentsInChildren<Animator>(true)) { animator.enabled = false; animator.runtimeAnimatorController = null; }
            // Inactive children are included so hidden parts of the display are silenced too.
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                // Skips entries that Unity reports as destroyed.
                if (!component) continue;
                // Matching by type name removes the Wwise and sound components without referencing
                // their types.
                var name = component.GetType().Name;
                if (name == "AkEvent" || name == "AkAmbient" || name == "PlaySoundOnEvent") UnityEngine.Object.DestroyImmediate(component);
            }
            var display = root.GetComponent<CharacterSelectSurvivorPreviewDisplayController>();
            if (display)
                foreach (var name in new[] { "skillChangeResponses", "skinChangeResponses" })
                {
                    var field = display.GetType().GetField(name);
                    // A zero-length array of the field's element type replaces the responses, so
                    // skill or skin changes on the select screen trigger nothing. Fields that are
                    // missing or not arrays are left untouched.
                    if (field != null && field.FieldType.IsArray) field.SetValue(display, Array.CreateInstance(field.FieldType.GetElementType(), 0));
                }
        }
    }
    /// <summary>
    /// Placeholder activation state: on the authoritative instance it returns to the machine's main
    /// state right away, so the skill does nothing.
    /// </summary>
    public class PreviewNoSkill : BaseSkillState { public override void OnEnter(){ base.OnEnter(); if(isAuthority) outer.SetNextStateToMain(); } }
}
