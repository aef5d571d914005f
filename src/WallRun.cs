using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    /// <summary>
    /// Passive wall run. Holding Jump while moving into a steep world surface attaches: input into
    /// the wall climbs, sideways input runs along it, no input holds still. Gravity is switched off
    /// by one anti-gravity grant for as long as the run lasts. Releasing Jump, losing the wall, death
    /// or a teleport detach. Simulated on the body's authority; TobiramaMain keeps the held Jump
    /// from being spent as a normal jump and leaves the steering to this component.
    /// </summary>
    public class WallRun : MonoBehaviour
    {
        /// <summary>Layers a wall run can use: the stage geometry only.</summary>
        public static int WallMask;
        const float ProbeRadius = .25f, Reach = .35f, Gap = .03f, MaxNormalY = .5f, MinInto = .3f;

        public bool ViewRunning, ViewStanding;
        public Vector3 ViewTravel = Vector3.up, ViewNormal = Vector3.back, ViewContact;
        CharacterBody body;
        bool granted, armed = true;

        public static void Install()
        {
            WallMask = LayerIndex.world.mask;
            Plugin.instance.Log.LogInfo("WALLRUN ready mask=" + WallMask);
        }

        void Awake() { body = GetComponent<CharacterBody>(); if (WallMask == 0) WallMask = LayerIndex.world.mask; }

        bool Authority => body && body.characterMotor && body.inputBank && Util.HasEffectiveAuthority(gameObject);
        float Radius => body.characterMotor.Motor.Capsule.radius;
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// True while attached, and on the tick a Jump would attach (moving into a wall in reach):
        /// that Jump belongs to the wall run, not to a normal jump.
        /// </summary>
        public bool HoldsJump => ViewRunning || (armed && Authority && Candidate(out _));

        bool Probe(Vector3 direction, out RaycastHit hit) =>
            Physics.SphereCast(body.corePosition, ProbeRadius, direction, out hit, Radius - ProbeRadius + Reach, WallMask, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.normal.y) < MaxNormalY;

        bool Candidate(out RaycastHit hit)
        {
            hit = default;
            var move = Flat(body.inputBank.moveVector);
            return move.sqrMagnitude > .01f && body.healthComponent && body.healthComponent.alive && Probe(move.normalized, out hit) && Vector3.Dot(move.normalized, -hit.normal) > MinInto;
        }

        void FixedUpdate()
        {
            if (!Authority) return;
            bool jump = body.inputBank.jump.down, alive = body.healthComponent && body.healthComponent.alive;
            // A fresh press is needed after any detach other than letting go.
            if (!jump) armed = true;
            if (ViewRunning) { if (!jump || !alive) Detach(); else Run(); }
            else if (jump && armed && Candidate(out var hit)) Attach(hit);
        }

        void Attach(RaycastHit hit)
        {
            ViewRunning = true; ViewNormal = hit.normal; ViewContact = hit.point;
            ViewTravel = Vector3.ProjectOnPlane(Vector3.up, hit.normal).normalized;
            Grant(true);
            Kit.Log("WALLRUN attach normal=" + hit.normal + " at=" + hit.point);
            Run();
        }

        void Run()
        {
            // The probe goes back along the last normal, so the run follows a curved wall.
            if (!Probe(-ViewNormal, out var hit)) { Detach(); armed = false; return; }
            var n = ViewNormal = hit.normal; ViewContact = hit.point;
            var up = Vector3.ProjectOnPlane(Vector3.up, n).normalized; var side = Vector3.Cross(n, up);
            var move = Flat(body.inputBank.moveVector);
            ViewStanding = move.sqrMagnitude < .01f;
            // Input into the wall climbs, input along it runs; the length is the move speed.
            var run = up * Vector3.Dot(move, -n) + side * Vector3.Dot(move, side);
            if (run.sqrMagnitude > 1f) run.Normalize();
            // A small spring keeps the capsule Gap off the surface, so a curve does not run off.
            float gap = hit.distance + ProbeRadius - Radius;
            var velocity = run * body.moveSpeed - n * Mathf.Clamp((gap - Gap) * 8f, -2f, 6f);
            // The motor's own steering aims at the same horizontal speed, so the two never pull apart.
            body.characterMotor.velocity = velocity; body.characterMotor.moveDirection = Flat(velocity) / Mathf.Max(1f, body.moveSpeed);
            var travel = Vector3.ProjectOnPlane(ViewStanding ? ViewTravel : run, n);
            ViewTravel = travel.sqrMagnitude > 1e-4f ? travel.normalized : up;
        }

        void Detach()
        {
            if (ViewRunning) Kit.Log("WALLRUN detach");
            ViewRunning = ViewStanding = false;
            Grant(false);
        }

        /// <summary>
        /// Ends the run before a teleport or at death and gives the anti-gravity grant back. Does
        /// nothing when not attached, so any peer may call it.
        /// </summary>
        public void DetachForTeleport() { if (!ViewRunning && !granted) return; Detach(); armed = false; }

        void Grant(bool on)
        {
            if (granted == on || !body || !body.characterMotor) return;
            granted = on;
            var g = body.characterMotor.gravityParameters; g.channeledAntiGravityGranterCount += on ? 1 : -1; body.characterMotor.gravityParameters = g;
        }

        void OnDisable() => Detach();
    }
}
