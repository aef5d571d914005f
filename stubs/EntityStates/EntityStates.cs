// Stand-in for EntityStates (the game's entity-state classes): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Stun, Frozen, Death }

    [Serializable]
    public partial struct SerializableEntityStateType
    {
        [SerializeField] Type _stateType;
        public SerializableEntityStateType(Type stateType) { _stateType = stateType; }
        public Type stateType { get => _stateType != null && typeof(EntityState).IsAssignableFrom(_stateType) ? _stateType : null; set => _stateType = value; }
        public string typeName { get => _stateType?.FullName ?? ""; set => _stateType = string.IsNullOrEmpty(value) ? null : Type.GetType(value); }
        public override string ToString() => typeName;
    }

    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; set; }
        public float age { get; set; }
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public CharacterBody characterBody => outer ? outer.commonComponents.characterBody : null;
        public CharacterMotor characterMotor => outer ? outer.commonComponents.characterMotor : null;
        public CharacterDirection characterDirection => outer ? outer.commonComponents.characterDirection : null;
        public InputBankTest inputBank => outer ? outer.commonComponents.inputBank : null;
        public SkillLocator skillLocator => outer ? outer.commonComponents.skillLocator : null;
        /// <summary>
        /// Every state counts as authority in this stub, unlike RoR2, which asks the object's
        /// network identity; so movement, sprint, jump and skill input always run here.
        /// </summary>
        public bool isAuthority => true;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        public static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    public partial class Idle : EntityState { }

    public partial class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        /// <summary>
        /// RoR2's BaseState also copies the body's damage, crit and move speed into its own stat
        /// fields on entry; this stub copies attack speed alone.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            var b = characterBody;
            if (b) attackSpeedStat = b.attackSpeed;
        }
        public Ray GetAimRay()
        {
            var i = inputBank;
            if (i) return new Ray(i.aimOrigin, i.aimDirection);
            var t = transform; return t ? new Ray(t.position, t.forward) : new Ray(Vector3.zero, Vector3.forward);
        }
    }

    public partial class BaseSkillState : BaseState { }

    // The body's main state: movement, facing, sprint and jump from the InputBankTest, and the skill slots from their buttons.
    public partial class GenericCharacterMain : BaseState
    {
        protected Vector3 moveVector, aimDirection;
        protected bool jumpInputReceived, sprintInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }
        public override void OnExit()
        {
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            base.OnExit();
        }

        protected virtual void GatherInputs()
        {
            if (!inputBank) return;
            moveVector = inputBank.moveVector;
            aimDirection = inputBank.aimDirection;
            jumpInputReceived = inputBank.jump.justPressed;
            sprintInputReceived = inputBank.sprint.justPressed || inputBank.sprint.down;
        }

        protected virtual void HandleMovements()
        {
            var flatMove = Vector3.ProjectOnPlane(moveVector, Vector3.up);
            if (flatMove.sqrMagnitude > 1f) flatMove.Normalize();
            if (characterMotor) characterMotor.moveDirection = flatMove;
            if (characterDirection)
            {
                var flatAim = Vector3.ProjectOnPlane(aimDirection, Vector3.up);
                bool aiming = characterBody && characterBody.aimTimer > 0f && flatAim.sqrMagnitude > 1e-4f;
                characterDirection.moveVector = aiming ? flatAim.normalized : flatMove;
            }
            UpdateSprint(flatMove);
            ProcessJump();
        }

        // Sprint starts on the sprint button while moving forward (any direction with SprintAnyDirection) and no other machine runs a skill;
        // it stops when the body stops moving that way.
        protected virtual void UpdateSprint(Vector3 flatMove)
        {
            var b = characterBody; if (!b) return;
            var forward = characterDirection ? characterDirection.forward : transform.forward;
            var flatAim = Vector3.ProjectOnPlane(aimDirection, Vector3.up);
            if (flatAim.sqrMagnitude > 1e-4f) forward = flatAim.normalized;
            bool any = (b.bodyFlags & CharacterBody.BodyFlags.SprintAnyDirection) != 0;
            bool moving = flatMove.sqrMagnitude > 0.25f && (any || Vector3.Dot(flatMove.normalized, forward) > 0.5f);
            if (!moving) { if (b.isSprinting) b.isSprinting = false; return; }
            if (!b.isSprinting && sprintInputReceived && (inputBank.sprint.justPressed || OtherMachinesIdle())) b.isSprinting = true;
        }
        bool OtherMachinesIdle()
        {
            foreach (var m in gameObject.GetComponents<EntityStateMachine>()) if (m != outer && !m.IsInMainState()) return false;
            return true;
        }

        // A jump needs jump.justPressed and jumpCount below the body's maxJumpCount.
        protected virtual void ProcessJump()
        {
            if (!jumpInputReceived || !characterMotor || !characterBody) return;
            jumpInputReceived = false;
            if (characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            characterMotor.Jump(1f, 1f);
        }

        protected virtual void PerformInputs()
        {
            if (!isAuthority || !inputBank) return;
            var l = skillLocator;
            if (l)
            {
                HandleSkill(inputBank.skill1, l.primary);
                HandleSkill(inputBank.skill2, l.secondary);
                HandleSkill(inputBank.skill3, l.utility);
                HandleSkill(inputBank.skill4, l.special);
            }
            var extra = GetComponent<ExtraSkillSlots.ExtraSkillLocator>(); var ei = GetComponent<ExtraSkillSlots.ExtraInputBankTest>();
            if (extra && ei)
            {
                HandleSkill(ei.extraSkill1, extra.extraFirst);
                HandleSkill(ei.extraSkill2, extra.extraSecond);
                HandleSkill(ei.extraSkill3, extra.extraThird);
                HandleSkill(ei.extraSkill4, extra.extraFourth);
            }
        }
        protected static void HandleSkill(InputBankTest.ButtonState button, GenericSkill slot)
        {
            if (button.down && slot && (!slot.mustKeyPress || button.justPressed)) slot.ExecuteIfReady();
        }
    }

    // Death: stops movement, plays the death animation (a hook for subclasses), turns the hurtboxes off, and destroys the body
    // object two seconds in (or later) once shouldAutoDestroy is true.
    public partial class GenericCharacterDeath : BaseState
    {
        public virtual bool shouldAutoDestroy => true;
        public const float DestroyDelay = 2f;
        bool destroyed;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
            var g = characterBody ? characterBody.hurtBoxGroup : null;
            if (g) g.hurtBoxesDeactivatorCounter++;
            PlayDeathSound();
            PlayDeathAnimation();
        }
        public virtual void PlayDeathSound() { }
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!destroyed && fixedAge >= DestroyDelay && shouldAutoDestroy) { destroyed = true; Destroy(gameObject); }
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // Stun: no movement or skills until the duration ends.
    public partial class StunState : BaseState
    {
        public float stunDuration = 1f;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
        }
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= stunDuration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}
