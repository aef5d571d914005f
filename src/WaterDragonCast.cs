/*
 * A water projectile cast. On its first tick the server shows an emerge effect at a source point
 * behind and to the right of the caster's feet. At Release/speed it fires the water projectile
 * from the body core and passes the same damage and crit roll to the caster's RelayOwner, aimed at
 * WaterRelay.Target. OnEnter begins the relay, and OnExit cancels it if the release point was
 * never reached. The animation follows changes between grounded and airborne during the cast, and
 * the state returns to main at Duration/speed.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    public class WaterDragonCast : TobiCast
    {
        public const float Surge = 0.24f, Release = 0.4f, Duration = 0.93f;
        public static float SourceBack = 2.4f;
        public static float SourceRight = 1.1f;
        public static Vector3 SourcePoint(Vector3 core, Vector3 foot, Vector3 flat)
        {
            // up × flat gives the right-hand side. Facing +Z, right is +X, so p = foot + (1.1, 0,
            // -2.4).
            Vector3 right = Vector3.Cross(Vector3.up, flat);
            Vector3 p = foot - flat * SourceBack + right * SourceRight;
            // If a wall lies between the core and a point 1 m above p, the source is pulled to 0.3
            // m off that wall, then 1 m down. Otherwise it snaps to ground found within 4 m below
            // a point 1.5 m above p.
            if (Physics.Linecast(core, p + Vector3.up, out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                p = hit.point + hit.normal * 0.3f - Vector3.up;
            else if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out hit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                p = hit.point;
            return p;
        }
        public static void Source(CharacterBody b, Vector3 aim, float scale, float release)
        {
            Vector3 flat = Vector3.ProjectOnPlane(aim, Vector3.up);
            // Aim within about 6° of vertical has too little horizontal part to trust, so this
            // falls back to facing, then to world forward.
            if (flat.sqrMagnitude < .01f) flat = b.characterDirection ? b.characterDirection.forward : Vector3.forward;
            flat.Normalize();
            Vector3 foot = b.footPosition;
            // The foot height comes from ground found within 4 m below a point half a metre above
            // the core, when there is any.
            if (Physics.Raycast(b.corePosition + Vector3.up * .5f, Vector3.down, out RaycastHit hit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                foot = hit.point;
            Vector3 p = SourcePoint(b.corePosition, foot, flat);
            // The release time in seconds goes to the effect through the generic argument.
            KitVfx.Emit(KitVfx.emerge, p, scale, rotation: Util.QuaternionSafeLookRotation(flat), generic: release);
        }
        uint relayCast;
        bool released, surged, castGround;
        public override void OnEnter()
        {
            base.OnEnter();
            castGround = characterMotor.isGrounded;
            Play(castGround ? "Water_Dragon" : "Water_Dragon_Air", 0f);
            // The clip starts 0.04 s in at speed 1, scaled by speed.
            if (v && v.player[v.current]) v.player[v.current].time = 0.040f * speed;
            TobiAudio.Send(characterBody, 0);
            relayCast = characterBody.GetComponent<RelayOwner>().Begin(speed);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // On a change between grounded and airborne, the matching clip is cross-faded in and
            // set to the elapsed scaled time, so the pose keeps pace with the cast.
            if (v && castGround != characterMotor.isGrounded)
            {
                castGround = characterMotor.isGrounded;
                v.Play(castGround ? "Water_Dragon" : "Water_Dragon_Air", speed, 0, true, .1f);
                v.player[v.current].time = fixedAge * speed;
            }
            // Runs on the first tick only.
            if (!surged)
            { // The dragon rises before the throw.
                surged = true;
                if (NetworkServer.active) Source(characterBody, GetAimRay().direction, 1f, Release / speed);
            }
            if (!released && fixedAge >= Release / speed)
            {
                released = true;
                if (NetworkServer.active)
                {
                    Ray aim = GetAimRay();
                    Vector3 origin = characterBody.corePosition;
                    float damage = characterBody.damage * KitTuning.WaterDamage.Value;
                    bool crit = characterBody.RollCrit();
                    ProjectileManager.instance.FireProjectile(Kit.water, origin, Util.QuaternionSafeLookRotation(aim.direction),
                        gameObject, damage, 0f, crit);
                    // The relay gets the same damage and crit roll as the projectile fired just
                    // above.
                    GetComponent<RelayOwner>().Release(relayCast, WaterRelay.Target(characterBody, aim), damage, crit);
                    Kit.WaterReleased?.Invoke(characterBody, origin);
                    Kit.Log("WATER_RELEASE " + origin + " age=" + fixedAge);
                    if (v)
                    {
                        var spine = System.Linq.Enumerable.FirstOrDefault(v.bones, x => x.name == "spine");
                        Kit.Log("CAST_POSE clip=" + v.current
                            + " time=" + (v.player[v.current] ? v.player[v.current].time : 0).ToString("0.000")
                            + " weight=" + (v.player[v.current] ? v.player[v.current].weight : 0).ToString("0.00")
                            + " hipsAboveFoot=" + (spine ? (spine.position.y - characterBody.footPosition.y).ToString("0.000") : "?")
                            + " modelScale=" + v.transform.lossyScale.y.ToString("0.00"));
                    }
                }
            }
            if (isAuthority && fixedAge >= Duration / speed)
            {
                completed = true;
                outer.SetNextStateToMain();
            }
        }
        public override void OnExit()
        {
            // Leaving before the release point cancels the relay begun in OnEnter.
            if (!released) GetComponent<RelayOwner>().Cancel(relayCast);
            base.OnExit();
        }
    }
}
