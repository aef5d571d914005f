// Stand-in for RoR2.CharacterMotor, CharacterDirection and InputBankTest: not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterMotor : BaseCharacterController
    {
        public struct GravityParameters
        {
            public int environmentalAntiGravityGranterCount, antiGravityNeutralizerCount, channeledAntiGravityGranterCount;
            // Gravity is off while the granters outnumber the neutralizers.
            public bool CheckShouldUseGravity() => environmentalAntiGravityGranterCount + channeledAntiGravityGranterCount <= antiGravityNeutralizerCount;
        }

        public const float Gravity = -30f;           // the game's gravity for bodies
        public const float Skin = 0.01f;             // gap kept between the capsule and the world
        public const float GroundNormalY = 0.57f;    // walkable up to about 55 degrees
        // Fall damage (stand-in rule): landing faster than FallSafeSpeed deals fullHealth * (speed - FallSafeSpeed) / FallLethalSpan,
        // capped at full health, as FallDamage | NonLethal.
        public const float FallSafeSpeed = 38f, FallLethalSpan = 60f;

        public Vector3 velocity, rootMotion;
        public float mass = 100f, airControl = 0.25f, gravityScale = 1f;
        public int jumpCount;
        public bool disableAirControlUntilCollision;
        public Vector3 moveDirection { get; set; }
        public bool isFlying { get; set; }
        public bool isGrounded { get; private set; }
        public bool useGravity => gravityParameters.CheckShouldUseGravity();
        public GravityParameters gravityParameters { get; set; }

        [NonSerialized] CharacterBody _body;
        CharacterBody body { get { if (!_body) _body = GetComponent<CharacterBody>(); return _body; } }
        static int WorldMask => LayerIndex.world.mask;

        internal void Unground() => isGrounded = false;

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            var dv = force / mass;
            velocity += dv;
            if (dv.y > 0f && Motor) Motor.ForceUnground(0.1f);
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        // Jump: vertical speed = jumpPower * verticalMultiplier; horizontal speed follows the move direction.
        public void Jump(float horizontalMultiplier = 1f, float verticalMultiplier = 1f, bool vault = false)
        {
            var b = body;
            velocity.y = (b ? b.jumpPower : 15f) * verticalMultiplier;
            var m = Vector3.ProjectOnPlane(moveDirection, Vector3.up);
            if (m.sqrMagnitude > 1e-4f) { var h = m * (b ? b.moveSpeed : 7f) * horizontalMultiplier; velocity.x = h.x; velocity.z = h.z; }
            jumpCount++;
            if (Motor) Motor.ForceUnground(0.1f); else isGrounded = false;
        }

        void Capsule(out Vector3 bottom, out Vector3 top, out float r)
        {
            var c = Motor ? Motor.Capsule : null;
            if (!c) { bottom = top = transform.position; r = 0.5f; return; }
            var t = c.transform; var s = t.lossyScale;
            r = c.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            float half = Mathf.Max(r, c.height * 0.5f * Mathf.Abs(s.y));
            var center = t.TransformPoint(c.center);
            bottom = center + Vector3.down * (half - r); top = center + Vector3.up * (half - r);
        }

        // A capsule that starts inside the world (placed or spawned into the floor, or set into a wall) is pushed out the shortest
        // way: up onto the surface above it or sideways out of a wall (as KCC resolves overlaps); velocity into the surface goes.
        static readonly Vector3[] Outs = { Vector3.up, Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
        void Depenetrate()
        {
            Capsule(out var bottom, out var top, out float r);
            if (!Physics.CheckCapsule(bottom, top, r - Skin * 0.5f, WorldMask, QueryTriggerInteraction.Ignore)) return;
            float lift = (top - bottom).magnitude + 2f * r + 0.5f, best = float.PositiveInfinity; var way = Vector3.zero;
            foreach (var d in Outs)
                if (!Physics.CheckCapsule(bottom + d * lift, top + d * lift, r, WorldMask, QueryTriggerInteraction.Ignore)
                    && Physics.CapsuleCast(bottom + d * lift, top + d * lift, r, -d, out var hit, lift, WorldMask, QueryTriggerInteraction.Ignore) && hit.distance > 0f && lift - hit.distance < best)
                { best = lift - hit.distance; way = d; }
            if (way == Vector3.zero) return;
            transform.position += way * (best + Skin);
            float into = Vector3.Dot(velocity, way); if (into < 0f) velocity -= way * into;
        }

        // Each fixed step: accelerate toward moveDirection * moveSpeed (air control in the air), gravity while airborne, then move
        // the capsule with sweeps against the world layer (sliding along what it hits), then probe for ground.
        protected virtual void FixedUpdate()
        {
            // The real CharacterMotor hands movement, overlap resolution and ground probing to its
            // KinematicCharacterMotor, which calls back into the controller for velocity. This
            // stub does its own capsule casts and moves the transform directly each fixed step. It
            // uses Motor only for its capsule and grounding calls.
            float dt = Time.fixedDeltaTime;
            Depenetrate();
            var b = body;
            bool alive = !b || !b.healthComponent || b.healthComponent.alive;
            float speed = b ? b.moveSpeed : 7f, accel = b ? b.acceleration : 80f;
            var target = alive ? moveDirection * speed : Vector3.zero;
            if (!isGrounded) accel *= disableAirControlUntilCollision ? 0f : airControl;
            if (isFlying) velocity = Vector3.MoveTowards(velocity, target, accel * dt);
            else
            {
                var h = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(target.x, 0f, target.z), accel * dt);
                velocity.x = h.x; velocity.z = h.z;
                if (!isGrounded && useGravity) velocity.y += Gravity * gravityScale * dt;
            }
            if (isGrounded && velocity.y < 0f) velocity.y = 0f;
            float impactSpeed = -velocity.y;

            var delta = velocity * dt + rootMotion; rootMotion = Vector3.zero;
            bool hitSomething = false;
            for (int i = 0; i < 4 && delta.sqrMagnitude > 1e-10f; i++)
            {
                Capsule(out var bottom, out var top, out float r);
                float dist = delta.magnitude; var dir = delta / dist;
                if (!Physics.CapsuleCast(bottom, top, r, dir, out var hit, dist + Skin, WorldMask, QueryTriggerInteraction.Ignore))
                { transform.position += delta; break; }
                float move = Mathf.Max(0f, hit.distance - Skin);
                transform.position += dir * move;
                hitSomething = true;
                var rest = dir * (dist - move);
                rest -= hit.normal * Vector3.Dot(rest, hit.normal);
                float into = Vector3.Dot(velocity, hit.normal);
                if (into < 0f) velocity -= hit.normal * into;
                delta = rest;
            }
            if (hitSomething) disableAirControlUntilCollision = false;

            bool was = isGrounded, grounded = false;
            if (!isFlying && velocity.y <= 0.01f && !(Motor && Motor.MustUnground()))
            {
                Capsule(out var bottom, out var top, out float r);
                const float lift = 0.3f; float probe = was ? 0.3f : Skin * 3f;
                if (Physics.CapsuleCast(bottom + Vector3.up * lift, top + Vector3.up * lift, r, Vector3.down, out var g, lift + probe, WorldMask, QueryTriggerInteraction.Ignore)
                    && g.normal.y > GroundNormalY)
                {
                    grounded = true;
                    transform.position += Vector3.down * (g.distance - lift - Skin);
                    if (velocity.y < 0f) velocity.y = 0f;
                }
            }
            isGrounded = grounded;
            if (grounded && !was) Land(impactSpeed);
        }

        void Land(float speed)
        {
            jumpCount = 0;
            disableAirControlUntilCollision = false;
            var b = body; var h = b ? b.healthComponent : null;
            if (speed <= FallSafeSpeed || !h || !h.alive || (b.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0) return;
            float amount = h.fullHealth * Mathf.Min(1f, (speed - FallSafeSpeed) / FallLethalSpan);
            h.TakeDamage(new DamageInfo { damage = amount, position = b.footPosition, procCoefficient = 0f, crit = false,
                damageType = DamageType.FallDamage | DamageType.NonLethal });
        }
    }

    // The body's facing: forward turns toward moveVector at turnSpeed degrees per second and is applied to the target transform
    // (the model base by default).
    public partial class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public float turnSpeed = 720f;
        [SerializeField] float _yaw; [NonSerialized] bool init;
        public float yaw { get { Init(); return _yaw; } set { init = true; _yaw = value; Apply(); } }
        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set { var f = Vector3.ProjectOnPlane(value, Vector3.up); if (f.sqrMagnitude > 1e-6f) yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg; }
        }
        Transform Target
        {
            get
            {
                if (targetTransform) return targetTransform;
                var m = GetComponent<ModelLocator>();
                if (m && m.modelBaseTransform) return m.modelBaseTransform;
                if (m && m.modelTransform) return m.modelTransform;
                return transform;
            }
        }
        void Init() { if (init) return; init = true; var f = Vector3.ProjectOnPlane(Target.forward, Vector3.up); _yaw = f.sqrMagnitude > 1e-6f ? Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg : 0f; }
        void Apply() { var t = Target; if (t) t.rotation = Quaternion.Euler(0f, _yaw, 0f); }
        void Start() { Init(); Apply(); }
        void FixedUpdate()
        {
            Init();
            var f = Vector3.ProjectOnPlane(moveVector, Vector3.up);
            if (f.sqrMagnitude > 1e-6f) { float want = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg; _yaw = Mathf.MoveTowardsAngle(_yaw, want, turnSpeed * Time.fixedDeltaTime); }
            Apply();
        }
    }

    public partial class InputBankTest : MonoBehaviour
    {
        public partial struct ButtonState
        {
            public bool down, wasDown, hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { hasPressBeenClaimed &= newState; wasDown = down; down = newState; }
        }
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        [SerializeField] Vector3 _aimDirection;
        public Vector3 aimDirection
        {
            get { if (_aimDirection.sqrMagnitude > 1e-8f) return _aimDirection; var d = GetComponent<CharacterDirection>(); return d ? d.forward : transform.forward; }
            set => _aimDirection = value.normalized;
        }
        public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; } }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
}
