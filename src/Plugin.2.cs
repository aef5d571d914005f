/*
 * Registers a playable survivor when the plugin loads. Awake binds config values, runs the tuning
 * and asset setup calls, then calls Build. Build clones an existing character body and a
 * selection-screen display. It fills in stats and localized text, and builds four skill families
 * with one variant each, storing everything in static fields. The nested content-pack provider is
 * registered last in Awake and later copies those static lists and prefabs into its pack.
 * SilenceSelection strips animators, named sound components and preview response arrays from the
 * display clone.
 */
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    /// <summary>
    /// The network compatibility attribute makes every player need this mod at the exact same
    /// version before they can play together.
    /// </summary>
    [BepInPlugin(Id, "Tobirama Senju Preview", "0.14.0")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.sound")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,
        VersionStrictness.EveryoneNeedSameModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same constant is the plugin GUID and the content pack identifier set through
        /// reflection in the provider.
        /// </summary>
        public const string Id = "henry.TobiramaSenju";
        public static Plugin instance;
        /// <summary>
        /// Public so other code can read them; the defaults of -8 and -5 leave a 3 m/s band between
        /// the enter and exit thresholds, matching the hysteresis the exit description names.
        /// </summary>
        public static ConfigEntry<float> FallEnter;
        public static ConfigEntry<float> FallExit;
        /// <summary>
        /// Filled by Build in slot order (primary, secondary, utility, special) and read only when
        /// the provider fills its pack.
        /// </summary>
        private static System.Collections.Generic.List<SkillDef> defs = new System.Collections.Generic.List<SkillDef>();
        private static System.Collections.Generic.List<SkillFamily> families = new System.Collections.Generic.List<SkillFamily>();
        /// <summary>
        /// Set once by Build and later added to the content pack by the provider.
        /// </summary>
        public static GameObject body;
        public static GameObject display;
        public static SurvivorDef survivor;

        /// <summary>
        /// Exposes the base class's protected Logger to other code through the static instance.
        /// </summary>
        public BepInEx.Logging.ManualLogSource Log { get { return Logger; } }

        /// <summary>
        /// Supplies the game's content system with everything Build created, through the three-step
        /// async provider contract.
        /// </summary>
        class Provider : IContentPackProvider
        {
            /// <summary>
            /// The pack is filled once in LoadStaticContentAsync and copied into the caller's
            /// output in GenerateContentPackAsync.
            /// </summary>
            ContentPack pack = new ContentPack();
            public string identifier { get { return Id; } }
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                // ContentPack's identifier setter is not public, so reflection fetches the
                // non-public setter and writes Id into it.
                typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack, new object[] { Id });
                pack.bodyPrefabs.Add(new GameObject[] { body });
                pack.survivorDefs.Add(new SurvivorDef[] { survivor });
                pack.skillDefs.Add(defs.ToArray());
                pack.skillFamilies.Add(families.ToArray());
                pack.projectilePrefabs.Add(Kit.projectiles.ToArray());
                pack.effectDefs.Add(KitVfx.effects.ToArray());
                // Entity state types used by skills and the death behavior are listed so
                // serialized state references to them resolve.
                pack.entityStateTypes.Add(new System.Type[]
                {
                    typeof(PreviewNoSkill), typeof(TobiramaDeath), typeof(Taijutsu),
                    typeof(ComboExit), typeof(WaterDragonCast), typeof(RaijinBurst),
                    typeof(RaijinResolve), typeof(RaijinArrival), typeof(TandemCast)
                });
                // All loading is synchronous, so each step reports full progress and ends the
                // enumeration in one pass.
                args.ReportProgress(1f);
                yield break;
            }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                ContentPack.Copy(pack, args.output);
                args.ReportProgress(1f);
                yield break;
            }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
        }

        /// <summary>
        /// Order matters: the tuning Init calls must run before Build, because Build reads
        /// MeleeTuning.Damage and KitTuning values for descriptions and cooldowns.
        /// </summary>
        private void Awake()
        {
            instance = this;
            FallEnter = Config.Bind("Animation", "FastFallEnter", -8f, "Vertical m/s threshold entering fast fall.");
            FallExit = Config.Bind("Animation", "FastFallExit", -5f, "Vertical m/s exit threshold; hysteresis.");
            // Read once here and passed to Build; later config changes do not rescale the already
            // built prefabs.
            float scale = Config.Bind("Presentation", "ModelScale", 0.72f,
                "Preview world scale; preserves purchased adult proportions.").Value;
            MeleeTuning.Init(Config);
            KitTuning.Init(Config);
            Kit.Prepare();
            TobiAudio.Init(Config);
            Build(scale);
            ShinobiLanding.Init();
            // Each time content packs are collected, a new Provider is added; it reads the statics
            // Build has already filled.
            ContentManager.collectContentPackProviders += add => add(new Provider());
            PreviewTest.Init();
        }

        /// <summary>
        /// Runs once from Awake, producing the body, display, survivor and the four skill defs and
        /// families, all held in static fields.
        /// </summary>
        private static void Build(float scale)
        {
            LanguageAPI.Add("HENRY_TOBIRAMA_NAME", "Tobirama Senju");
            LanguageAPI.Add("HENRY_TOBIRAMA_DESC",
                "Second Hokage. Flow from decisive taijutsu into Water Dragon, Flying Raijin and Tandem Tag Explosion.");
            LanguageAPI.Add("HENRY_TOBIRAMA_SUBTITLE", "Second Hokage");

            // Clones an existing body prefab so its components, skill slots and model come along
            // and only need overriding.
            body = PrefabAPI.InstantiateClone(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"),
                "HenryTobiramaBody");
            var cb = body.GetComponent<CharacterBody>();
            // LoadImage resizes the 2x2 placeholder to the PNG's real size; if the file is
            // missing, ReadAllBytes throws and Build stops here.
            var portrait = new Texture2D(2, 2);
            ImageConversion.LoadImage(portrait, System.IO.File.ReadAllBytes(
                System.IO.Path.Combine(Visual.Assets, "Portrait.png")));
            cb.portraitIcon = portrait;
            cb.baseNameToken = "HENRY_TOBIRAMA_NAME";
            cb.subtitleNameToken = "HENRY_TOBIRAMA_SUBTITLE";
            cb.baseMoveSpeed = 7f;
            cb.baseMaxHealth = 120f;
            cb.levelMaxHealth = 36f;
            cb.baseDamage = 12f;
            cb.bodyColor = new Color(0.15f, 0.4f, 0.7f);
            cb.preferredPodPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod");
            body.AddComponent<TobiBody>();
            var death = body.GetComponent<CharacterDeathBehavior>();
            // The death state is only replaced when the clone has a death behavior component.
            if (death) death.deathState = new SerializableEntityStateType(typeof(TobiramaDeath));

            var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            Visual.Build(model, scale);
            DefaultAppearance.Build(model);
            TobiItemDisplays.Install(model);
            var sl = body.GetComponent<SkillLocator>();
            // The inherited passive is switched off and blanked so no passive entry shows for this
            // survivor.
            sl.passiveSkill.enabled = false;
            sl.passiveSkill.icon = null;
            sl.passiveSkill.skillNameToken = "";
            sl.passiveSkill.skillDescriptionToken = "";

            // Slot order matches titles and loop index i, so index 2 is always the utility slot
            // and gets the subclassed def.
            var slots = new GenericSkill[] { sl.primary, sl.secondary, sl.utility, sl.special };
            var titles = new string[] {
                "Taijutsu Combo", "Water Style: Water Dragon Jutsu", "Flying Raijin", "Tandem Tag Explosion"
            };
            for (int i = 0; i < 4; i++)
            {
                // Only the utility slot uses RaijinSkillDef; the other three use plain SkillDef.
                var def = i == 2 ? ScriptableObject.CreateInstance<RaijinSkillDef>() : ScriptableObject.CreateInstance<SkillDef>();
                def.name = "HenryTobiramaPreviewSkill" + i;
                def.skillName = def.name;
                def.skillNameToken = "HENRY_TOBIRAMA_SKILL_" + i;
                def.skillDescriptionToken = def.skillNameToken + "_DESC";
                def.icon = TobiIcons.Load(i);
                // Inert defaults; the i == 0 and i > 0 branches below together cover every index
                // and overwrite the activation state and stocks.
                def.activationState = new SerializableEntityStateType(typeof(PreviewNoSkill));
                def.activationStateMachineName = "Weapon";
                def.baseMaxStock = 0;
                def.requiredStock = 1;
                def.stockToConsume = 1;
                def.baseRechargeInterval = 0f;
                def.isCombatSkill = false;
                def.mustKeyPress = true;
                LanguageAPI.Add(def.skillNameToken, titles[i]);
                // The primary keeps 1 stock but consumes 0 with no recharge interval and no
                // key-press requirement, so holding the button keeps re-entering Taijutsu; damage
                // multipliers print as percentages, e.g. 1.25 shows as "125%".
                if (i == 0)
                {
                    def.activationState = new SerializableEntityStateType(typeof(Taijutsu));
                    def.baseMaxStock = 1;
                    def.rechargeStock = 1;
                    def.stockToConsume = 0;
                    def.isCombatSkill = true;
                    def.mustKeyPress = false;
                    def.interruptPriority = InterruptPriority.Skill;
                    def.cancelSprintingOnActivation = true;
                    def.canceledFromSprinting = false;
                    LanguageAPI.Add(def.skillDescriptionToken,
                        string.Format("Chain a blade-hand slash ({0:0.#}%), right sweeping kick ({1:0.#}%) and left jumping spin kick ({2:0.#}%). Each strike hits nearby enemies in front once.",
                            MeleeTuning.Damage[0].Value * 100f, MeleeTuning.Damage[1].Value * 100f, MeleeTuning.Damage[2].Value * 100f));
                }
                if (i > 0)
                {
                    def.activationState = new SerializableEntityStateType(i == 1 ? typeof(WaterDragonCast) : i == 2 ? typeof(RaijinBurst) : typeof(TandemCast));
                    // Only the utility stores 2 charges; rechargeStock 1 restores them one at a
                    // time.
                    def.baseMaxStock = i == 2 ? 2 : 1;
                    def.rechargeStock = 1;
                    def.requiredStock = 1;
                    def.stockToConsume = 1;
                    // Cooldowns come from config, and beginSkillCooldownOnSkillEnd delays the
                    // timer until the skill's state finishes.
                    def.baseRechargeInterval = i == 1 ? KitTuning.WaterCooldown.Value : i == 2 ? KitTuning.RaijinCooldown.Value : KitTuning.TagCooldown.Value;
                    def.beginSkillCooldownOnSkillEnd = true;
                    def.isCombatSkill = true;
                    def.interruptPriority = InterruptPriority.Skill;
                    // Only the utility skill leaves sprinting running when activated.
                    def.cancelSprintingOnActivation = i != 2;
                    def.canceledFromSprinting = false;
                    // Pulses are clamped to 1–32 for the text; with TagDamage 0.5 and TagPulses 4
                    // it shows "50% per pulse (200% total)", and a configured 40 would print 32.
                    LanguageAPI.Add(def.skillDescriptionToken, i == 1
                        ? string.Format("Form hand signs and release a water dragon for {0:0}% damage in a {1:0.#}m splash.", KitTuning.WaterDamage.Value * 100f, KitTuning.WaterRadius.Value)
                        : i == 2
                        ? string.Format("Store two charges. Flick three kunai per charge. The first two deal {0:0}% damage each. Teleport to the third on impact, or release and press Utility again to teleport early. Invalid arrivals fail safely. Recasting is free. Charges replenish one at a time. The quick throw recovers while the anchor flies.", KitTuning.KunaiDamage.Value * 100f)
                        : string.Format("Throw multiplying explosive tags at a surface within {0:0}m. Detonate {1} times for {2:0.##}% damage per pulse ({3:0.##}% total), expanding to {4:0.#}m.",
                        KitTuning.TagRange.Value, Mathf.Clamp(KitTuning.TagPulses.Value, 1, 32), KitTuning.TagDamage.Value * 100f, KitTuning.TagDamage.Value * Mathf.Clamp(KitTuning.TagPulses.Value, 1, 32) * 100f, KitTuning.TagRadius.Value));
                }
                // Each slot gets its own one-variant family, so no alternate skills are offered.
                var family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = "HenryTobiramaFamily" + i;
                family.variants = new SkillFamily.Variant[] { new SkillFamily.Variant
                    { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.name, false, null) } };
                // GenericSkill keeps its family in a non-public field, so reflection assigns the
                // new family to the slot directly.
                typeof(GenericSkill).GetField("_skillFamily",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Public).SetValue(slots[i], family);
                defs.Add(def);
                families.Add(family);
            }

            // The display clone is made without network registration, since it only appears on the
            // selection screen.
            var locked = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay");
            display = PrefabAPI.InstantiateClone(locked, "HenryTobiramaDisplay", false);
            Visual.Build(display, scale);
            SilenceSelection(display);
            var skins = display.GetComponent<ModelSkinController>();
            // DestroyImmediate removes the skin controller at once, since the clone is a prefab
            // and not a live scene object.
            if (skins) Object.DestroyImmediate(skins);

            survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "HenryTobiramaSurvivor";
            survivor.cachedName = "HenryTobirama";
            survivor.bodyPrefab = body;
            survivor.displayPrefab = display;
            survivor.displayNameToken = "HENRY_TOBIRAMA_NAME";
            survivor.descriptionToken = "HENRY_TOBIRAMA_DESC";
            survivor.primaryColor = cb.bodyColor;
            // Sort position decides where the survivor appears in the selection list.
            survivor.desiredSortPosition = 105f;
            // With no unlockable the survivor is available from the start.
            survivor.unlockableDef = null;
        }



        /// <summary>
        /// Strips behavior from the selection display so it stays still and makes no sound when
        /// shown or when skills and skins change.
        /// </summary>
        private static void SilenceSelection(GameObject root)
        {
            // The true argument includes inactive children, so hidden animators are disabled too.
            foreach (var a in root.GetComponentsInChildren<Animator>(true))
            { a.enabled = false; a.runtimeAnimatorController = null; }
            var components = root.GetComponentsInChildren<Component>(true);
            foreach (var c in components)
            {
                // Skips components already destroyed, which Unity's overloaded null check reports
                // as false.
                if (!c) continue;
                var t = c.GetType();
                // Matching by type name removes these sound components without a compile-time
                // reference to their types.
                if (t.Name == "AkEvent" || t.Name == "AkAmbient" || t.Name == "PlaySoundOnEvent")
                    Object.DestroyImmediate(c);
            }
            var controller = root.GetComponent<CharacterSelectSurvivorPreviewDisplayController>();
            if (controller)
            {
                // Each named public field, if present and an array, is replaced by an empty array
                // of the same element type; missing or non-array fields are left alone.
                foreach (var name in new[] { "skillChangeResponses", "skinChangeResponses" })
                {
                    var field = controller.GetType().GetField(name);
                    if (field != null && field.FieldType.IsArray)
                        field.SetValue(controller, System.Array.CreateInstance(field.FieldType.GetElementType(), 0));
                }
            }
        }
    }

    /// <summary>
    /// Placeholder activation state: on the authority it immediately returns its machine to the
    /// main state, so it does nothing.
    /// </summary>
    public class PreviewNoSkill : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) outer.SetNextStateToMain();
        }
    }
}
