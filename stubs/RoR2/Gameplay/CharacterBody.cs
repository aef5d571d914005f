// Stand-in for RoR2.CharacterBody: not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody : NetworkBehaviour
    {
        [Flags] public enum BodyFlags : uint { IgnoreFallDamage = 1, SprintAnyDirection = 32 }

        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public GameObject preferredPodPrefab;
        public HullClassification hullClassification;
        public bool isChampion;
        public BodyFlags bodyFlags;
        public Transform aimOriginTransform, coreTransform;

        // Base values at level 1 and the growth per level above 1.
        public float baseMaxHealth = 100f, baseRegen = 1f, baseMaxShield, baseMoveSpeed = 7f, baseAcceleration = 80f, baseJumpPower = 15f,
            baseDamage = 12f, baseAttackSpeed = 1f, baseCrit = 1f, baseArmor;
        public int baseJumpCount = 1;
        public float levelMaxHealth = 30f, levelRegen = 0.2f, levelMaxShield, levelMoveSpeed, levelJumpPower, levelDamage = 2.4f,
            levelAttackSpeed, levelCrit, levelArmor;
        public float sprintingSpeedMultiplier = 1.45f;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public float level { get; private set; } = 1f;
        public float aimTimer { get; private set; }
        public uint skinIndex { get; set; }
        public BodyIndex bodyIndex { get; set; } = BodyIndex.None;
        public CharacterMaster master { get; set; }
        public Inventory inventory { get; set; }

        [NonSerialized] bool sprinting, statsDone;
        public bool isSprinting { get => sprinting; set { if (sprinting == value) return; sprinting = value; RecalculateStats(); } }
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();

        T Get<T>(ref T cache) where T : Component { if (!cache) cache = GetComponent<T>(); return cache; }
        [NonSerialized] CharacterMotor _motor; [NonSerialized] CharacterDirection _direction; [NonSerialized] HealthComponent _health;
        [NonSerialized] InputBankTest _input; [NonSerialized] SkillLocator _skills; [NonSerialized] ModelLocator _model; [NonSerialized] TeamComponent _team;
        [NonSerialized] Rigidbody _rigidbody;
        public CharacterMotor characterMotor => Get(ref _motor);
        public CharacterDirection characterDirection => Get(ref _direction);
        public HealthComponent healthComponent => Get(ref _health);
        public InputBankTest inputBank => Get(ref _input);
        public SkillLocator skillLocator => Get(ref _skills);
        public ModelLocator modelLocator => Get(ref _model);
        public TeamComponent teamComponent => Get(ref _team);
        public new Rigidbody rigidbody => Get(ref _rigidbody);
        public HurtBoxGroup hurtBoxGroup
        {
            get
            {
                var m = modelLocator ? modelLocator.modelTransform : null;
                return m ? m.GetComponentInChildren<HurtBoxGroup>(true) : GetComponentInChildren<HurtBoxGroup>(true);
            }
        }
        public HurtBox mainHurtBox
        {
            get
            {
                var g = hurtBoxGroup;
                if (g && g.mainHurtBox) return g.mainHurtBox;
                foreach (var h in GetComponentsInChildren<HurtBox>(true)) if (h.healthComponent == healthComponent) return h;
                return null;
            }
        }

        // Geometry from the body capsule (KinematicCharacterMotor.Capsule, else a CapsuleCollider on the root).
        CapsuleCollider Capsule { get { var m = characterMotor; var c = m && m.Motor ? m.Motor.Capsule : null; return c ? c : GetComponent<CapsuleCollider>(); } }
        public Vector3 corePosition
        {
            get
            {
                if (coreTransform) return coreTransform.position;
                var c = Capsule; return c ? c.transform.TransformPoint(c.center) : transform.position;
            }
        }
        public Vector3 footPosition
        {
            get
            {
                var c = Capsule; if (!c) return transform.position;
                return c.transform.TransformPoint(c.center) + Vector3.down * (c.height * 0.5f * Mathf.Abs(c.transform.lossyScale.y));
            }
        }
        public float radius { get { var c = Capsule; return c ? c.radius * Mathf.Abs(c.transform.lossyScale.x) : 1f; } }
        public Vector3 aimOrigin
        {
            get
            {
                if (aimOriginTransform) return aimOriginTransform.position;
                var c = Capsule; // a point at head height: a quarter of the capsule above the core
                return corePosition + Vector3.up * (c ? c.height * 0.25f * Mathf.Abs(c.transform.lossyScale.y) : 0.5f);
            }
        }

        protected virtual void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        protected virtual void OnDisable() { instances.Remove(this); }
        protected virtual void Start() { RecalculateStats(); }
        protected virtual void FixedUpdate() { if (aimTimer > 0f) aimTimer = Mathf.Max(0f, aimTimer - Time.fixedDeltaTime); }

        public void SetAimTimer(float duration) { aimTimer = Mathf.Max(aimTimer, duration); if (duration <= 0f) aimTimer = 0f; }
        public bool RollCrit() => Util.CheckRoll(crit, master);

        // Stats: base + growth * (level - 1); sprinting multiplies the move speed.
        public void RecalculateStats()
        {
            level = TeamManager.LevelOf(teamComponent ? teamComponent.teamIndex : TeamIndex.None);
            float l = level - 1f;
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * l;
            maxShield = baseMaxShield + levelMaxShield * l;
            regen = baseRegen + levelRegen * l;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * l) * (sprinting ? sprintingSpeedMultiplier : 1f);
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * l;
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * l;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * l;
            crit = baseCrit + levelCrit * l;
            armor = baseArmor + levelArmor * l;
            // Items (plain rules): Hoof +14% move speed, Syringe +15% attack speed, UtilitySkillMagazine +2 utility charges and
            // utility cooldown x2/3, each per stack.
            var inv = inventory;
            // Only the three items below are read here. The real RecalculateStats also applies
            // many other items and every buff, for example to armor, crit and jump count. In this
            // stub all other items and buffs leave the stats unchanged.
            if (inv)
            {
                moveSpeed *= 1f + 0.14f * inv.GetItemCount(RoR2Content.Items.Hoof);
                attackSpeed *= 1f + 0.15f * inv.GetItemCount(RoR2Content.Items.Syringe);
                int mags = inv.GetItemCount(RoR2Content.Items.UtilitySkillMagazine);
                var u = skillLocator ? skillLocator.utility : null;
                if (u) { u.bonusStockFromBody = 2 * mags; u.cooldownScale = Mathf.Pow(2f / 3f, mags); }
            }
            var h = healthComponent;
            if (h)
            {
                // The first pass fills health; later passes add a raised maximum to the current health.
                if (!statsDone) { h.health = maxHealth; h.shield = maxShield; }
                else if (maxHealth > oldMax && h.alive) h.health += maxHealth - oldMax;
                h.health = Mathf.Min(h.health, maxHealth);
            }
            statsDone = true;
        }
    }
}
