// Stand-in for RoR2 health, hurtboxes, teams and death: not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class HealthComponent : NetworkBehaviour
    {
        public CharacterBody body;
        public float health, shield, barrier;
        public bool godMode;
        [NonSerialized] internal bool deathHandled;
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : health;
        public float combinedHealth => health + shield + barrier;

        void Awake() { if (!body) body = GetComponent<CharacterBody>(); }

        // Runs the On.RoR2.HealthComponent.TakeDamage hook chain; the innermost call is the stand-in's own damage rule.
        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.RunTakeDamage(this, damageInfo);

        // Rules: a dead or god-mode body or a rejected hit takes nothing; crit doubles; armor scales by 100/(100+armor)
        // (negative armor: 2-100/(100-armor)) unless BypassArmor; shield then health absorb it; NonLethal keeps 1 health;
        // the force pushes the body; at 0 health the body dies through its CharacterDeathBehavior.
        internal void TakeDamageCore(DamageInfo info)
        {
            if (info == null || !alive || godMode || info.rejected) { if (info != null && godMode) info.rejected = true; return; }
            float amount = info.damage;
            if (info.crit) amount *= 2f;
            float armor = body ? body.armor : 0f;
            if ((info.damageType.damageType & DamageType.BypassArmor) == 0 && armor != 0f)
                amount *= armor > 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            amount = Mathf.Max(0f, amount);
            float left = amount;
            float fromBarrier = Mathf.Min(barrier, left); barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left); shield -= fromShield; left -= fromShield;
            health -= left;
            if ((info.damageType.damageType & DamageType.NonLethal) != 0 && health < 1f) health = 1f;
            if (info.force != Vector3.zero && body)
            {
                if (body.characterMotor) body.characterMotor.ApplyForce(info.force, false, false);
                else if (body.rigidbody && !body.rigidbody.isKinematic) body.rigidbody.velocity += info.force / Mathf.Max(1f, body.rigidbody.mass);
            }
            if (health <= 0f) { health = 0f; }
            var report = new DamageReport(info, this);
            if (body) foreach (var s in body.GetComponents<SetStateOnHurt>()) s.OnTakeDamageServer(report);
            if (health <= 0f) Die();
        }

        internal void Die()
        {
            if (deathHandled) return;
            deathHandled = true; health = 0f; shield = 0f; barrier = 0f;
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
        }

        // A health set to zero from outside TakeDamage still kills.
        void FixedUpdate()
        {
            if (!alive) { if (!deathHandled) Die(); return; }
            if (body && body.regen > 0f && health < fullHealth) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }
    }

    public partial class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        // Follows the owning body's TeamComponent when there is one.
        public TeamIndex teamIndex
        {
            get { var b = healthComponent ? healthComponent.body : null; var t = b ? b.teamComponent : null; return t ? t.teamIndex : _teamIndex; }
            set => _teamIndex = value;
        }
        public Collider collider => GetComponent<Collider>();
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        [NonSerialized] int deactivators;
        public int hurtBoxesDeactivatorCounter
        {
            get => deactivators;
            set { deactivators = value; foreach (var h in hurtBoxes) { var c = h ? h.collider : null; if (c) c.enabled = value <= 0; } }
        }
    }

    public partial class TeamComponent : NetworkBehaviour
    {
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value) return;
                _teamIndex = value;
                foreach (var h in GetComponentsInChildren<HurtBox>(true)) h.teamIndex = value;
                var b = GetComponent<CharacterBody>(); if (b && b.healthComponent) b.RecalculateStats();
            }
        }
    }

    public partial class TeamManager : MonoBehaviour
    {
        static readonly uint[] levels = { 1, 1, 1, 1, 1 };
        internal static float LevelOf(TeamIndex t) => t >= 0 && (int)t < levels.Length ? levels[(int)t] : 1f;
    }

    // Items' on-hit and on-kill effects are not simulated: the hooks exist so the plugin's calls run, and the events let a host watch.
    public partial class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager _instance;
        public static GlobalEventManager instance
        {
            get { if (!_instance) _instance = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>(); return _instance; }
        }
        public static event Action<DamageInfo, GameObject> onHitEnemy;
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => onHitEnemy?.Invoke(damageInfo, victim);
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public partial class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        // The death state replaces the "Body" machine's state; the other machines go idle.
        public void OnDeath()
        {
            var machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            foreach (var m in idleStateMachine) if (m && m != machine) m.SetNextState(new Idle());
            foreach (var m in GetComponents<EntityStateMachine>()) if (m != machine && Array.IndexOf(idleStateMachine, m) < 0) m.SetNextState(new Idle());
            var type = deathState.stateType ?? typeof(GenericCharacterDeath);
            if (machine) machine.SetNextState(EntityStateCatalogInstantiate(type));
            else Destroy(gameObject, 2f);
        }
        static EntityState EntityStateCatalogInstantiate(Type t) => (EntityState)Activator.CreateInstance(t);
    }

    // Stun1s on a hit puts the target machine into StunState for a second, when the body can be stunned.
    public partial class SetStateOnHurt : NetworkBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned = true;
        public void OnTakeDamageServer(DamageReport report)
        {
            if (!report.victim || !report.victim.alive || report.damageInfo == null) return;
            if (canBeStunned && (report.damageInfo.damageType.damageType & DamageType.Stun1s) != 0) SetStun(1f);
        }
        public void SetStun(float duration)
        {
            var m = targetStateMachine ? targetStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!m) return;
            m.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
            foreach (var i in idleStateMachine) if (i) i.SetNextState(new Idle());
        }
    }
}
