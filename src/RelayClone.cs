/*
 * Runs a networked clone that casts a projectile on the owner's command and, between casts, finds
 * nearby targets and plays a three-step melee combo. The server changes the public fields, then
 * calls SetDirtyBit(1u) so OnSerialize sends the whole state, and clients rebuild it in
 * OnDeserialize. Update uses those fields to turn the clone and pick animations. phase sets the
 * mode: Begin sets 1, Release sets 2, StartMelee sets 3, and 0 plays the idle animation. Release
 * only fires for the id given by the latest Begin, and End clears the owner's RelayOwner.clone
 * link and, on the server, destroys the object.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public class RelayClone : NetworkBehaviour
    {
        /// <summary>
        /// Bind resolves ownerId into owner. Clients compare generation to keep the newest clone
        /// linked to its owner. speed divides cast time and multiplies melee and animation time, so
        /// it must stay positive.
        /// </summary>
        public NetworkInstanceId ownerId; public CharacterBody owner; public uint generation; public float speed = 1f;
        /// <summary>
        /// expires and started are run timestamps from Run.FixedTimeStamp; target is the point the
        /// clone turns toward and aims at.
        /// </summary>
        public uint cast; public float expires, started; public Vector3 target; public byte phase;
        /// <summary>
        /// displayedCast and displayedSwing make Update start each cast or swing animation only
        /// once. lastReleased blocks a second Release for the same cast. ready is set at the end of
        /// Start and gates both update loops.
        /// </summary>
        private Visual visual; private uint displayedCast, lastReleased; private bool ending, ready;
        /// <summary>
        /// Passed to MeleeContact.ResolveAt on each hit tick and cleared when a swing starts or
        /// melee stops.
        /// </summary>
        private readonly HashSet<HealthComponent> meleeVictims = new HashSet<HealthComponent>();
        private int meleeStep;
        private uint swing, displayedSwing; private float meleeStarted, nextScan;
        private bool meleeCrit;
        private Vector3 meleeForward;
        public int MeleeStep { get { return meleeStep; } }
        public uint Swing { get { return swing; } }
        /// <summary>
        /// Must write fields in exactly the order ReadMelee reads them; meleeCrit and meleeVictims
        /// stay on the server.
        /// </summary>
        private void WriteMelee(NetworkWriter w) { w.Write(meleeStep); w.Write(swing); w.Write(meleeStarted); w.Write(meleeForward); }
        private void ReadMelee(NetworkReader r) { meleeStep = r.ReadInt32(); swing = r.ReadUInt32(); meleeStarted = r.ReadSingle(); meleeForward = r.ReadVector3(); }
        /// <summary>
        /// Leaves phase untouched; callers set it themselves.
        /// </summary>
        private void StopMelee() { meleeVictims.Clear(); meleeStep = 0; nextScan = 0f; }
        /// <summary>
        /// Returns the closest usable hurtbox near the clone, with hostile boxes always ranked
        /// above non-hostile ones. A box is skipped if it is outside the vertical band, if the
        /// origin is inside world geometry, or if world geometry blocks the line to its nearest
        /// surface or its core. Returns null when nothing qualifies.
        /// </summary>
        private HurtBox Nearby(int step)
        {
            Vector3 From = transform.position + Vector3.up * MeleeTuning.OriginHeight[step].Value;
            HurtBox Best = null; float SqrDistance = float.PositiveInfinity;
            bool Hostile = false;
            // Includes trigger colliders on the precise entity layer; the origin height and reach
            // depend on the combo step.
            foreach (Collider Hit in Physics.OverlapSphere(From, MeleeTuning.Reach[step].Value, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox Box = Hit.GetComponent<HurtBox>();
                if (!Kit.AttackTarget(owner, Box)) continue; bool IsHostile = Kit.Combatant(owner, Box);
                if (Hostile && !IsHostile) continue;
                Vector3 Surface = Hit.ClosestPoint(From); Vector3 Offset = Surface - From; Vector3 Core = Box.healthComponent.body ? Box.healthComponent.body.corePosition : Box.transform.position;
                if (Mathf.Abs(Offset.y) > MeleeTuning.Height.Value) continue;
                if (Physics.CheckSphere(From, 0.035f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || Physics.Linecast(From, Surface, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || Physics.Linecast(From, Core, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // A first hostile box replaces a closer non-hostile best. Example: a non-hostile
                // box at 1m, then a hostile one at 4m, gives the 4m box; after that, a hostile box
                // at 2m replaces it because it is closer.
                if ((IsHostile && !Hostile) || Offset.sqrMagnitude < SqrDistance) { SqrDistance = Offset.sqrMagnitude; Best = Box; Hostile = IsHostile; }
            }
            return Best;
        }
        /// <summary>
        /// Does nothing when the box is almost straight above or below, with a flat offset under
        /// about 0.03 units (the square root of 0.001). Otherwise it faces the box and puts target
        /// 3 units ahead so Update keeps that facing.
        /// </summary>
        private void StartMelee(HurtBox Box)
        {
            Vector3 Offset = Vector3.ProjectOnPlane(Box.transform.position - transform.position, Vector3.up);
            if (Offset.sqrMagnitude < 0.001f) return;
            meleeForward = Offset.normalized;
            target = transform.position + meleeForward * 3f;
            transform.rotation = Util.QuaternionSafeLookRotation(meleeForward);
            // The 0.1 floor keeps speed positive for the divisions and scalings in FixedUpdate.
            speed = Mathf.Max(0.1f, owner.attackSpeed);
            meleeStarted = Run.FixedTimeStamp.now.t;
            meleeVictims.Clear();
            meleeCrit = owner.RollCrit();
            phase = 3;
            // The new swing number tells clients, through DisplayMelee, to restart the animation.
            swing++;
            SetDirtyBit(1u);
        }
        private void FixedUpdate()
        {
            // Server only; Bind is retried each tick until the owner is found.
            if (!NetworkServer.active || !ready || ending) return; Bind();
            // The clone dissolves only if the owner is still alive at the end.
            if (!owner || !owner.healthComponent.alive || !Run.instance || Run.FixedTimeStamp.now.t >= expires) { End(owner && owner.healthComponent.alive); return; }
            float now = Run.FixedTimeStamp.now.t;
            if (phase == 1 || phase == 2)
            {
                // The cast holds for 1.2 seconds scaled by speed; at speed 2, phase goes back to 0
                // after 0.6 seconds and scanning follows in the same tick.
                if (now - started < 1.2f / speed) return;
                phase = 0;
                SetDirtyBit(1u);
            }
            if (phase == 3)
            {
                // elapsed is measured in animation seconds. Subtracting one scaled tick lets the
                // first tick past the window still hit: with to 0.5, speed 1 and a 0.02 step,
                // elapsed 0.51 gives 0.49, so it resolves.
                float elapsed = (now - meleeStarted) * speed;
                float from = MeleeTuning.Start[meleeStep].Value, to = MeleeTuning.End[meleeStep].Value;
                if (elapsed >= from && elapsed - Time.fixedDeltaTime * speed <= to)
                    MeleeContact.ResolveAt(owner, transform.position, meleeForward, meleeStep, meleeVictims, meleeCrit, WaterRelay.MeleeDamage.Value, WaterRelay.MeleeProc.Value, gameObject, true, DamageSource.Special);
                if (elapsed < MeleeTuning.Durations[meleeStep]) return;
                // The combo cycles through steps 0, 1, 2, 0. Setting phase to 0 lets the scan
                // below start the next step in this same tick.
                meleeStep = (meleeStep + 1) % 3; phase = 0; SetDirtyBit(1u);
            }
            // Scans at most every 0.1 seconds; when no target is found, the combo goes back to its
            // first step.
            if (now < nextScan) return;
            nextScan = now + 0.1f;
            HurtBox Box = Nearby(meleeStep);
            if (Box) StartMelee(Box); else meleeStep = 0;
        }
        private void DisplayMelee()
        {
            if (displayedSwing == swing) return; displayedSwing = swing;
            string Name = meleeStep == 0 ? "Primary_01_Slash" : meleeStep == 1 ? "Primary_02_Kick" : "Primary_03_Heavy";
            visual.Play(Name, speed, 0, true, .035f);
            // Seeks to the time already played, so a client that gets the update late joins
            // mid-swing.
            visual.player[Name].time = Mathf.Max(0, Run.FixedTimeStamp.now.t - meleeStarted) * speed;
        }
        /// <summary>
        /// Sends the full state every time, whether initial or not; the order must match
        /// OnDeserialize field by field.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial)
        { w.Write(ownerId); w.Write(generation); w.Write(expires); w.Write(transform.position); w.Write(target); w.Write(cast); w.Write(started); w.Write(speed); w.Write(phase); WriteMelee(w); return true; }
        public override void OnDeserialize(NetworkReader r, bool initial)
        { ownerId = r.ReadNetworkId(); generation = r.ReadUInt32(); expires = r.ReadSingle(); transform.position = r.ReadVector3(); target = r.ReadVector3(); cast = r.ReadUInt32(); started = r.ReadSingle(); speed = r.ReadSingle(); phase = r.ReadByte(); ReadMelee(r); }
        /// <summary>
        /// Copies every clip from the player body's model Visual so names such as Water_Dragon and
        /// the melee clips exist on the clone. ready is set only after that.
        /// </summary>
        private void Start() { visual = GetComponentInChildren<Visual>(); visual.reviewOverride = true; foreach (AnimationState state in Plugin.body.GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<Visual>().player) visual.player.AddClip(state.clip, state.name); visual.Play("Combat_Idle", 1f, 0, false, .1f); ready = true; Bind(); }
        private void Bind()
        {
            // The server looks up ownerId in its own object table and clients look it up in the
            // client scene.
            if (owner) return; GameObject found = NetworkServer.active ? NetworkServer.FindLocalObject(ownerId) : ClientScene.FindLocalObject(ownerId);
            // The client that owns the character calls Pay with this clone's generation. On
            // clients, RelayOwner.clone is then set to the highest-generation clone seen.
            if (found) { owner = found.GetComponent<CharacterBody>(); if (!NetworkServer.active && Util.HasEffectiveAuthority(found)) owner.GetComponent<RelayOwner>()?.Pay(generation);
                if (!NetworkServer.active) { RelayOwner relay = owner.GetComponent<RelayOwner>(); if (relay && (!relay.clone || relay.clone.generation < generation)) relay.clone = this; } }
        }
        /// <summary>
        /// Ignored once ending has started; any melee in progress is dropped and the cast starts at
        /// phase 1.
        /// </summary>
        public void Begin(uint id, float rate, Vector3 aim) { if (ending) return; StopMelee(); cast = id; speed = rate; started = Run.FixedTimeStamp.now.t; target = aim; phase = 1; SetDirtyBit(1u); }
        public void CancelCast() { phase = 0; SetDirtyBit(1u); }
        public void MoveTo(Vector3 foot) { transform.position = foot; SetDirtyBit(1u); }
        public void Release(uint id, Vector3 aim, float damage, bool crit)
        {
            // Fires only for the current cast id, at most once, and only while the clone and its
            // owner are active.
            if (ending || !owner || !owner.healthComponent.alive || Run.FixedTimeStamp.now.t >= expires || cast != id || lastReleased == id) return;
            lastReleased = id; target = aim; phase = 2; SetDirtyBit(1u);
            Vector3 start = transform.position + Vector3.up * 1.2f;
            // A target too close or behind the aim falls back to the owner's aim direction.
            Vector3 direction = (target - start).normalized, own = owner.inputBank ? owner.inputBank.aimDirection : transform.forward;
            // Example: a target 4m away, or one at more than about 78 degrees from the owner's aim
            // (dot product below .2), uses the aim instead, with a target 30m ahead.
            if ((target - start).magnitude < 6f || Vector3.Dot(direction, own) < .2f) { direction = own; target = start + own * 30f; }
            ProjectileManager.instance.FireProjectile(WaterRelay.dragon, start, Util.QuaternionSafeLookRotation(direction),
                owner.gameObject, damage * WaterRelay.Damage.Value, 0f, crit, DamageColorIndex.Default, null, -1, null);
            // These static values are shared by all clones for the whole process.
            Mirrored++; LastOrigin = start; LastTarget = target;
            // Flattened direction used to place and turn the visual effect; a near-vertical shot
            // falls back to world forward.
            Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (flat.sqrMagnitude < .01f) flat = Vector3.forward;
            flat.Normalize();
            KitVfx.Emit(KitVfx.emerge, WaterDragonCast.SourcePoint(start, transform.position, flat), .75f, null, null, Util.QuaternionSafeLookRotation(flat));
            TobiAudio.Send(owner, 4, start);
            Kit.Log("RELAY_RELEASE cast=" + id + " origin=" + start + " target=" + target + " damage=" + (damage * WaterRelay.Damage.Value));
        }
        /// <summary>
        /// Runs on server and clients. On the server it also checks for expiry, and the ending flag
        /// makes any second End call do nothing.
        /// </summary>
        private void Update() { if (!ready) return; Bind(); if (NetworkServer.active && (!owner || !owner.healthComponent.alive || !Run.instance || Run.FixedTimeStamp.now.t >= expires)) { End(owner && owner.healthComponent.alive); return; }
            Vector3 turn = Vector3.ProjectOnPlane(target - transform.position, Vector3.up);
            // Turning does not depend on frame rate: at 60 fps each frame covers 1-exp(-14/60),
            // about 21%, of the remaining turn.
            if (turn.sqrMagnitude > .01f) transform.rotation = Quaternion.Slerp(transform.rotation, Util.QuaternionSafeLookRotation(turn), 1f - Mathf.Exp(-Time.deltaTime * 14f));
            // Cast and release share one Water_Dragon animation per cast id, started from the time
            // elapsed since started.
            if (phase > 0 && phase < 3 && displayedCast != cast) { displayedCast = cast; visual.Play("Water_Dragon", speed, 0, true, .06f);
                visual.player["Water_Dragon"].time = Mathf.Max(0, Run.FixedTimeStamp.now.t - started) * speed; }
            if (phase == 3) DisplayMelee();
            else if (phase == 0) visual.Play("Combat_Idle", 1f, 0, false, .1f);
        }
        public static int Mirrored;
        public static Vector3 LastOrigin, LastTarget;
        /// <summary>
        /// Can be called more than once with the same result. Clients only unlink the clone from
        /// its owner; the server also destroys the object, which removes it everywhere.
        /// </summary>
        public void End(bool dissolve)
        {
            if (ending) return; StopMelee(); ending = true; if (dissolve && NetworkServer.active) RelaySmoke.Emit(transform.position);
            if (owner && owner.GetComponent<RelayOwner>() && owner.GetComponent<RelayOwner>().clone == this) owner.GetComponent<RelayOwner>().clone = null;
            if (NetworkServer.active) NetworkServer.Destroy(gameObject);
        }
    }
}
