/*
 * Registers three projectile prefabs and the runtime that drives them. Each prefab is cloned from
 * a grenade prefab, stripped of its stock impact and motion components, given a kind-specific
 * ghost, and fitted with a custom flight component. TobiFlight moves the kind 1 and kind 2
 * projectiles by sphere sweeps on the server, and on a hit it either damages through Kit.Damage or
 * teleports its owner through TobiBody.Teleport. TobiBody is per-character state added on demand
 * by Kit.Runtime: it holds the live anchor and turns a fresh utility press into a Raijin state.
 * TobiCast is the base for skill states that take over the Visual animator. Prepare must run
 * before Fire is given any of these prefabs.
 */
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public static class Kit
    {
        /// <summary>
        /// Each Projectile call adds its prefab here, so every Prepare call appends three entries.
        /// </summary>
        public static readonly List<GameObject> projectiles = new List<GameObject>();
        public static System.Action<CharacterBody, Vector3> WaterReleased;
        public static System.Action<CharacterBody, Vector3> WaterImpacted;
        public static GameObject water, kunai, anchor;

        public static void Prepare()
        {
            // KitVfx.Prepare runs first because Projectile reads KitVfx.Ghost for each kind.
            KitVfx.Prepare();
            water = Projectile("TobiramaWaterDragon", 0);
            kunai = Projectile("TobiramaKunai", 1);
            anchor = Projectile("TobiramaRaijinAnchor", 2);
        }

        static GameObject Projectile(string name, int kind)
        {
            var g = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/CommandoGrenadeProjectile"), name);
            // Blank the cloned procedure; controllers own motion, collision and damage.
            foreach (var c in g.GetComponents<Component>())
                if (c is ProjectileImpactExplosion || c is ProjectileSingleTargetImpact || c is ProjectileSimple || c is ProjectileOverlapAttack)
                    Object.DestroyImmediate(c);
            // Renderers, including inactive ones, and active colliders on the clone are switched
            // off, so the server object neither shows nor collides. Only the ghost is seen.
            foreach (var r in g.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in g.GetComponentsInChildren<Collider>()) c.enabled = false;
            var rb = g.GetComponent<Rigidbody>();
            // A kinematic body with no gravity leaves all motion to the flight component.
            rb.useGravity = false; rb.isKinematic = true;
            var ctrl = g.GetComponent<ProjectileController>();
            ctrl.ghostPrefab = KitVfx.Ghost(kind);
            // The ?. skips this step when the field does not exist; otherwise the field is cleared
            // on this controller.
            typeof(ProjectileController).GetField("ghostPrefabAddress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.SetValue(ctrl, null);
            // Only the water prefab uses WaterProc, while kunai and anchor both use KunaiProc.
            ctrl.procCoefficient = kind == 0 ? KitTuning.WaterProc.Value : KitTuning.KunaiProc.Value;
            ctrl.allowPrediction = false;
            if (kind == 0) g.AddComponent<ReliableWaterFlight>();
            else g.AddComponent<TobiFlight>().kind = kind;
            projectiles.Add(g);
            return g;
        }

        public static TobiBody Runtime(CharacterBody b) => b.GetComponent<TobiBody>() ?? b.gameObject.AddComponent<TobiBody>();

        public static void Log(string s) { if (KitTuning.Verbose != null && KitTuning.Verbose.Value) Plugin.instance.Log.LogInfo("KIT " + s); }

        /// <summary>
        /// This is true only for a living health component that is not the owner's own and that
        /// sits on a different team. A missing owner, team component or hurtbox gives false.
        /// </summary>
        public static bool AttackTarget(CharacterBody owner, HurtBox h) =>
            owner && owner.teamComponent && h && h.healthComponent && h.healthComponent.alive && h.healthComponent != owner.healthComponent && h.teamIndex != owner.teamComponent.teamIndex;
        public static bool Enemy(CharacterBody owner, HurtBox h) => AttackTarget(owner, h);
        /// <summary>
        /// Same as AttackTarget, but Neutral-team targets are also excluded.
        /// </summary>
        public static bool Combatant(CharacterBody owner, HurtBox h) => AttackTarget(owner, h) && h.teamIndex != TeamIndex.Neutral;

        // The only direct Kit damage path.
        public static void Damage(CharacterBody owner, HealthComponent h, float damage, float proc, Vector3 point,
            bool crit, string label, Vector3 force = default, DamageType type = DamageType.Generic, DamageSource source = DamageSource.NoneSpecified)
        {
            // Damage is applied only on the server; on clients the call does nothing. The health
            // value is read beforehand so the log can report the actual loss.
            if (!NetworkServer.active || !owner || !h) return;
            var before = h.health;
            var info = new DamageInfo { attacker = owner.gameObject, inflictor = owner.gameObject, damage = damage,
                procCoefficient = proc, position = point, crit = crit, force = force, damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, source) };
            h.TakeDamage(info);
            // On-hit events fire only when the damage was not rejected.
            if (!info.rejected) { GlobalEventManager.instance.OnHitEnemy(info, h.gameObject); GlobalEventManager.instance.OnHitAll(info, h.gameObject); }
            Log("HIT " + label + " victim=" + (h.body ? h.body.name : h.name) + "#" + h.GetInstanceID() + " loss=" + (before - h.health).ToString("0.#") + " damage=" + damage.ToString("0.#") + " t=" + RoR2.Run.FixedTimeStamp.now.t.ToString("0.000"));
        }

        /// <summary>
        /// Runs on the server only. Damage is the body's damage times the coefficient, with zero
        /// force and one crit roll per shot.
        /// </summary>
        public static void Fire(CharacterBody b, GameObject prefab, Vector3 origin, Vector3 aim, float coefficient)
        {
            if (!NetworkServer.active) return;
            ProjectileManager.instance.FireProjectile(prefab, origin, Util.QuaternionSafeLookRotation(aim),
                b.gameObject, b.damage * coefficient, 0f, b.RollCrit(), DamageColorIndex.Default, null, -1f);
        }

        /// <summary>
        /// Returns true only when the whole path and the end point are clear, but pos is set in
        /// every case. A blocked core sphere gives the start position. A wall hit gives the hit
        /// point pushed 0.23 off the surface along its normal; for example, a 10-unit cast meeting
        /// a wall at 6 units ends just in front of that wall and returns false. The sweep starts at
        /// corePosition, not at aim.origin.
        /// </summary>
        public static bool SpawnPoint(CharacterBody b, Ray aim, float distance, out Vector3 pos, float radius = .2f)
        {
            var start = b.corePosition;
            if (Physics.CheckSphere(start, radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { pos = start; return false; }
            var raw = start + aim.direction * distance;
            if (Physics.SphereCast(start, radius, (raw - start).normalized, out var hit, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { pos = hit.point + hit.normal * .23f; return false; }
            pos = raw;
            return !Physics.CheckSphere(pos, radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }

    /// <summary>
    /// Runtime state kept on each character that uses the kit. It tracks the current anchor flight,
    /// the tag sequences to cancel, and the recast input latch.
    /// </summary>
    public class TobiBody : MonoBehaviour
    {
        public readonly List<TagSequence> tags = new List<TagSequence>();
        public TobiFlight anchor;
        public uint tagId;
        public bool arrival;
        public bool recastArmed;
        public bool utilityPressConsumed;
        /// <summary>
        /// arrival and arrivalPoint are set by a successful Teleport.
        /// </summary>
        public Vector3 arrivalPoint;
        CharacterBody body;

        void Awake() => body = GetComponent<CharacterBody>();
        void FixedUpdate()
        {
            // Input is handled only by the client or server with authority over a living body.
            if (!body || !body.healthComponent || !body.healthComponent.alive || !Util.HasEffectiveAuthority(gameObject)) return;
            // Letting go of the utility key re-arms the recast, so one held press can trigger at
            // most one recast.
            if (!body.inputBank.skill3.down) { recastArmed = true; utilityPressConsumed = false; }
            var w = GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon");
            // No recast while a RaijinBurst or RaijinResolve already runs on the Weapon machine,
            // or when that machine is missing.
            if (!w || w.state is RaijinBurst || w.state is RaijinResolve) return;
            // A recast needs a live anchor, an armed latch and a press on this frame. With an
            // aimed enemy it slashes toward that enemy; otherwise it resolves.
            if (anchor && recastArmed && body.inputBank.skill3.justPressed)
            {
                recastArmed = false;
                utilityPressConsumed = true;
                var enemy = Marks.AimTarget(body, body.inputBank.GetAimRay());
                if (enemy) w.SetNextState(new RaijinSlash { target = enemy.gameObject });
                else w.SetNextState(new RaijinResolve());
            }
        }
        void Update() { if (!body || !body.healthComponent || !body.healthComponent.alive) Clear(); }
        /// <summary>
        /// On the server, the anchor is consumed without teleporting and every tag is cancelled,
        /// iterating a copy so the list can change during the loop. The anchor reference is dropped
        /// on every peer.
        /// </summary>
        public void Clear()
        {
            if (NetworkServer.active)
            {
                if (anchor) anchor.Consume(false);
                foreach (var t in tags.ToArray()) if (t) t.Cancel();
            }
            anchor = null;
        }
        void OnDestroy() => Clear();

        // Finds a clear landing spot near the point and moves the body there, rejecting
        // before anything moves or presents.
        public bool Teleport(Vector3 point, Vector3 direction, HealthComponent enemy)
        {
            // Teleport only runs on the server for a living body, and it returns false otherwise.
            if (!NetworkServer.active || !body || !body.healthComponent.alive) return false;
            var start = body.footPosition;
            // The capsule radius is padded by 0.08 so the landing spot keeps a small gap from
            // walls.
            var r = body.characterMotor.Motor.Capsule.radius + .08f;
            var height = body.characterMotor.Motor.Capsule.height;
            var incoming = -direction.normalized;
            // The aim point is pulled back toward the caster by 1.2 near an enemy, otherwise by
            // 0.65.
            var biased = point + incoming * (enemy ? 1.2f : .65f);
            Vector3 landing = Vector3.zero; bool ok = false;
            // Three height offsets (0, 0.5, 1) are each tried with nine candidates around the aim
            // point. Once a spot is found, the !ok test skips every remaining candidate.
            foreach (float bias in new[] { 0f, .5f, 1f })
                for (int i = 0; i < 9 && !ok; i++)
                {
                    // Angles alternate sides in 30-degree rings: i = 0 to 8 gives 0, 30, -30, 60,
                    // -60, 90, -90, 120 and -120 degrees.
                    var angle = (i == 0 ? 0 : ((i + 1) / 2) * ((i % 2 == 0 ? -1 : 1) * 30f)) * Mathf.Deg2Rad;
                    var dir = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, Vector3.up) * incoming;
                    // Ring k = (i+1)/2 sits 0.6 + 0.4k from the aim point (1.0, 1.4, 1.8 or 2.2),
                    // capped by ArrivalRadius. The centre candidate i = 0 has no offset.
                    var candidate = biased + dir * (i == 0 ? 0f : Mathf.Min(KitTuning.ArrivalRadius.Value, .6f + ((i + 1) / 2) * .4f)) + Vector3.up * bias;
                    var lo = candidate + Vector3.up * r;
                    var hi = candidate + Vector3.up * Mathf.Max(r, height - r);
                    // A candidate must clear three tests. Its capsule must not hit world geometry.
                    // A line at 0.8 height from the current feet must reach it. No hurtbox of
                    // another body may overlap it, while the body's own hurtboxes are allowed.
                    if (!Physics.CheckCapsule(lo, hi, r, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && !Physics.Linecast(start + Vector3.up * .8f, candidate + Vector3.up * .8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && !Physics.OverlapCapsule(lo, hi, r, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).Any(c =>
                        { var h = c.GetComponent<HurtBox>(); return h && h.healthComponent && h.healthComponent.body != body; }))
                    { landing = candidate; ok = true; }
                }
            if (!ok) { Kit.Log("RAIJIN_REJECT clearance_or_wall"); return false; }
            // Detach from any wall run before moving.
            body.GetComponent<WallRun>()?.DetachForTeleport();
            // Departure flash + afterimage stay at the cast-start point; the landing flash
            // and animation emit only after the move.
            Marks.Flash(body.corePosition, 1f);
            Afterimage.Spawn(body.modelLocator.modelTransform.GetComponentInChildren<Visual>());
            // landing is a foot position, so the transform-to-foot offset is added so the feet end
            // up on it.
            OwnerMove10.Move(body, landing + (body.transform.position - body.footPosition), true);
            arrival = true;
            arrivalPoint = landing;
            var v = body.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            // The landing clip plays only when no skill currently controls the animation. It then
            // holds the animation for 0.25 seconds.
            if (v && !v.skillOverride) { v.Play(body.characterMotor.isGrounded ? "Land_Heavy" : "Air_Apex", 1.2f, 0f, true, .03f); v.lockUntil = Time.time + .25f; }
            Marks.Flash(landing + Vector3.up, 1f);
            TobiAudio.Send(body, 3, landing + Vector3.up);
            Kit.Log("RAIJIN_TELEPORT " + landing);
            return true;
        }
    }

    /// <summary>
    /// Moves the kunai (kind 1) and anchor (kind 2) in a straight line along their spawn direction.
    /// Hits are resolved on the server.
    /// </summary>
    public class TobiFlight : MonoBehaviour
    {
        public int kind;
        ProjectileController pc;
        ProjectileDamage damage;
        CharacterBody owner;
        float age;
        bool consumed;
        Vector3 direction;

        void Start() { pc = GetComponent<ProjectileController>(); damage = GetComponent<ProjectileDamage>(); direction = transform.forward; Bind(); }
        /// <summary>
        /// For kind 2, binding makes this flight the owner's anchor and replaces any earlier
        /// reference without consuming that earlier anchor.
        /// </summary>
        void Bind() { if (pc && pc.owner) { owner = pc.owner.GetComponent<CharacterBody>(); if (owner && kind == 2) Kit.Runtime(owner).anchor = this; } }

        void FixedUpdate()
        {
            // Binding is retried every tick, before the server check, so clients also register the
            // anchor that TobiBody reads for recasts.
            if (!owner) Bind();
            if (!NetworkServer.active || consumed) return;
            if (!owner || !owner.healthComponent.alive) { Consume(false); return; }
            age += Time.fixedDeltaTime;
            // Kinds 1 and 2 both expire after AnchorLife and move at KunaiSpeed.
            float life = kind == 0 ? KitTuning.WaterLife.Value : KitTuning.AnchorLife.Value;
            if (age > life) { Kit.Log("FLIGHT_EXPIRE kind=" + kind + " pos=" + transform.position + " age=" + age.ToString("0.00")); Consume(false); return; }
            float step = (kind == 0 ? KitTuning.WaterSpeed.Value : KitTuning.KunaiSpeed.Value) * Time.fixedDeltaTime;
            var radius = kind == 0 ? .45f : .11f;
            // The sweep covers world and hurtbox layers, triggers included, and is sorted nearest
            // first. The first world hit or valid target ends the flight, while hits on the owner
            // or allies are passed over.
            foreach (var h in Physics.SphereCastAll(transform.position, radius, direction, step, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                var hb = h.collider.GetComponent<HurtBox>();
                bool world = (LayerIndex.world.mask & (1 << h.collider.gameObject.layer)) != 0;
                if (world || Kit.AttackTarget(owner, hb))
                {
                    // The point is nudged 0.06 off the surface so a teleport does not start inside
                    // it. A sweep that starts inside a collider reports no point (distance 0), so
                    // the flight's own position stands in.
                    var point = h.distance > 0f ? h.point + h.normal * .06f : transform.position;
                    Kit.Log("IMPACT kind=" + kind + " world=" + world);
                    // A kunai damages and marks only valid targets but shows its effect on any
                    // hit. Other kinds teleport the owner to the point and pass the enemy's health
                    // when a hurtbox was hit.
                    if (kind == 1)
                    {
                        if (Kit.AttackTarget(owner, hb))
                        {
                            Kit.Damage(owner, hb.healthComponent, damage.damage, KitTuning.KunaiProc.Value, point, damage.crit, "KUNAI_DAMAGE", default, DamageType.Generic, DamageSource.Utility);
                            Marks.Apply(hb.healthComponent);
                        }
                        KitVfx.Emit(KitVfx.teleport, point, .25f);
                    }
                    else Kit.Runtime(owner).Teleport(point, direction, hb ? hb.healthComponent : null);
                    Consume(false); return;
                }
            }
            // Only when nothing stopped the sweep does the flight advance by the full step.
            transform.position += direction * step;
        }

        /// <summary>
        /// Consume can run only once per flight. On the server it may teleport the owner to the
        /// flight's current position, clears the owner's anchor if it is this flight, and destroys
        /// the object. On clients it only clears the anchor and sets the consumed flag.
        /// </summary>
        public void Consume(bool teleport)
        {
            if (consumed) return;
            consumed = true;
            if (teleport && owner) Kit.Runtime(owner).Teleport(transform.position, direction, null);
            if (owner && Kit.Runtime(owner).anchor == this) Kit.Runtime(owner).anchor = null;
            if (NetworkServer.active) NetworkServer.Destroy(gameObject);
        }
        /// <summary>
        /// If the object goes away by another route, the owner is still left without a reference to
        /// this destroyed anchor.
        /// </summary>
        void OnDestroy() { if (owner && owner.GetComponent<TobiBody>() && owner.GetComponent<TobiBody>().anchor == this) owner.GetComponent<TobiBody>().anchor = null; }
    }

    /// <summary>
    /// Base state for kit skills. On entry it records attack speed (at least 0.1), takes over the
    /// Visual animator, and keeps the body in combat and aiming for 3 seconds.
    /// </summary>
    public abstract class TobiCast : EntityStates.BaseSkillState
    {
        protected Visual v;
        protected float speed;
        protected bool completed;

        public override void OnEnter()
        {
            base.OnEnter();
            speed = Mathf.Max(.1f, attackSpeedStat);
            v = base.characterBody.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            if (v) { v.skillOverride = true; v.combatUntil = Time.time + 3f; }
            base.characterBody.SetAimTimer(3f);
        }
        /// <summary>
        /// A rate of 0 means the clip plays at the attack-speed rate.
        /// </summary>
        protected void Play(string clip, float rate = 0f) { if (v) v.Play(clip, rate == 0f ? speed : rate, 0f, true, .06f); }
        public override void OnExit()
        {
            // Subclasses must set completed to true, or leaving the state on the authority sends
            // audio cue 7. The animation override and lock are released in either case.
            if (!completed && base.isAuthority) TobiAudio.Send(base.characterBody, 7);
            if (v) { v.skillOverride = false; v.lockUntil = 0f; }
            base.OnExit();
        }
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
    }
}
