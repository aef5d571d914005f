// Stand-in for RoR2 skills (GenericSkill, SkillLocator, SkillDef, SkillFamily): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    // A skill slot: the family (private _skillFamily, set by reflection), the active SkillDef (a loadout's choice or the family's
    // default variant), stock and recharge.
    public partial class GenericSkill : MonoBehaviour
    {
        [SerializeField] SkillFamily _skillFamily;
        public string skillName;
        [SerializeField] SkillDef _baseSkill;
        [NonSerialized] SkillDef _override, _assigned;
        [NonSerialized] int _stock;
        [NonSerialized] float _stopwatch;
        [SerializeField] int _bonusStock;
        // Extra charges from the body (items); a raised bonus adds the new charges at once.
        public int bonusStockFromBody { get => _bonusStock; set { Sync(); int d = value - _bonusStock; _bonusStock = value; _stock = d > 0 ? _stock + d : Mathf.Min(_stock, maxStock); } }
        public float cooldownScale = 1f, flatCooldownReduction;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public SkillDef baseSkill => _baseSkill ? _baseSkill : defaultSkillDef;
        public SkillDef skillDef => _override ? _override : baseSkill;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine { get { var d = skillDef; return d ? EntityStateMachine.FindByCustomName(gameObject, d.activationStateMachineName) : null; } }
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public int maxStock => skillDef ? skillDef.baseMaxStock + bonusStockFromBody : 0;
        public int stock { get { Sync(); return _stock; } set { Sync(); _stock = value; } }
        public float rechargeStopwatch { get { Sync(); return _stopwatch; } set { Sync(); _stopwatch = value; } }
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float finalRechargeInterval => Mathf.Max(0f, baseRechargeInterval * cooldownScale - flatCooldownReduction);

        // When the active SkillDef changes, the slot is reassigned: full stock when the def asks for it.
        void Sync()
        {
            var d = skillDef;
            if (d == _assigned) return;
            _assigned = d;
            _stopwatch = 0f;
            _stock = !d ? 0 : d.fullRestockOnAssign ? maxStock : Mathf.Min(_stock, maxStock);
        }
        void Awake() => Sync();

        public void SetBaseSkill(SkillDef newSkillDef) { _baseSkill = newSkillDef; Sync(); }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public bool ExecuteIfReady() { if (!CanExecute()) return false; OnExecute(); return true; }
        public void OnExecute() { if (skillDef) skillDef.OnExecute(this); }
        public void AddOneStock() { stock = stock + 1; }

        // Recharge: with beginSkillCooldownOnSkillEnd the stopwatch is held while the skill's state runs (or is pending) on its machine.
        public void RunRecharge(float dt)
        {
            var d = skillDef; if (!d) return;
            if (stock >= maxStock) { rechargeStopwatch = 0f; return; }
            if (d.beginSkillCooldownOnSkillEnd)
            {
                var m = stateMachine; var t = d.activationState.stateType;
                if (m && t != null && ((m.state != null && m.state.GetType() == t) || (m.nextState != null && m.nextState.GetType() == t))) return;
            }
            rechargeStopwatch += dt;
            float interval = finalRechargeInterval;
            if (rechargeStopwatch >= interval)
            {
                stock = Mathf.Min(maxStock, stock + d.rechargeStock);
                rechargeStopwatch = interval > 0f ? rechargeStopwatch - interval : 0f;
                if (stock >= maxStock) rechargeStopwatch = 0f;
            }
        }
        void FixedUpdate() => RunRecharge(Time.fixedDeltaTime);
    }

    public partial class SkillLocator : MonoBehaviour
    {
        [Serializable] public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken, keywordToken; public Sprite icon; }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }
}

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool fullRestockOnAssign = true, resetCooldownTimerOnUse, beginSkillCooldownOnSkillEnd,
            cancelSprintingOnActivation = true, canceledFromSprinting, isCombatSkill = true, mustKeyPress;

        // Ready when the slot has the required stock and its machine has no pending state and can be interrupted at this priority.
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            if (!skillSlot || skillSlot.stock < requiredStock) return false;
            var m = skillSlot.stateMachine;
            return m && !m.HasPendingState() && m.CanInterruptState(interruptPriority);
        }

        // Puts the activation state on the machine (interrupt at this priority), deducts stockToConsume, cancels sprinting if asked.
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var m = skillSlot.stateMachine;
            var state = InstantiateNextState(skillSlot);
            if (m && state != null) m.SetInterruptState(state, interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }
        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var t = activationState.stateType;
            if (t == null || t.IsAbstract) return null;
            return (EntityState)Activator.CreateInstance(t);
        }
    }

    public partial class SkillFamily : ScriptableObject
    {
        [Serializable] public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants != null && variants.Length > 0 ? variants[defaultVariantIndex < variants.Length ? defaultVariantIndex : 0].skillDef : null;
    }
}
