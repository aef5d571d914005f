/*
 * Server-side water projectile that moves itself each physics tick by setting its position
 * directly, one swept step at a time. Every FixedUpdate casts the next segment against world
 * geometry, slides along walkable slopes, and may follow the terrain at skim height when fired
 * low. It then damages enemies along the path, each at most once, and drags light bodies along
 * through Carry. The flight ends in Detonate on hitting a large body, a wall, or its lifetime, and
 * a missing or dead owner cancels it instead. Detonate applies an area burst, emits a splash, and
 * writes the slam into a static ring that RecentSlam reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
namespace TobiramaSenju {
public class ReliableWaterFlight : MonoBehaviour {
    /// <summary>
    /// PathRadius widens the path-hit capsule, WorldRadius is the sphere swept against world
    /// geometry, bodies at or above CarryMass count as heavy, CarrySeconds is how long a body stays
    /// carried, and RangeDrop is how far down the range-expiry burst may snap to ground.
    /// </summary>
    public const float PathRadius = 1.70f, WorldRadius = 0.45f, CarryMass = 260f, CarrySeconds = .45f, RangeDrop = 40f;
    /// <summary>
    /// The offset is kept perpendicular to the flight direction and clamped to SkimHeight; until is
    /// the projectile age at which the body is released.
    /// </summary>
    struct Carried { public CharacterBody body; public Vector3 offset; public float until; }
    ProjectileController controller; ProjectileDamage payload; CharacterBody owner;
    /// <summary>
    /// The hit set limits path damage to once per HealthComponent per projectile; slides counts
    /// slope redirections, which stop after 120.
    /// </summary>
    Vector3 direction, start; float age; bool resolved, started; int slides; readonly HashSet<HealthComponent> hit=new HashSet<HealthComponent>();
    /// <summary>
    /// The buffer is shared by the capsule overlap and the manual append loop, which stops adding
    /// at 64 so the index never overruns.
    /// </summary>
    readonly List<Carried> carried=new List<Carried>(); readonly Collider[] buffer=new Collider[64];
    public static int Spawned, Detonated, Cancelled;
    /// <summary>
    /// A forward y below FollowMaxAimUp allows terrain following; FollowDepth is the ground probe
    /// length, FollowRate the easing speed, and ClimbRate and DescentRate cap vertical movement in
    /// units per second.
    /// </summary>
    public const float FollowMaxAimUp = .21f, SkimHeight = 1.1f, FollowDepth = 45f, FollowRate = 14f, ClimbRate = 35f, DescentRate = 28f, LookAhead = 4f;
    bool aimLow, follow; Vector3 flatDir; float nextFlightLog; CharacterBody slamTarget;
    /// <summary>
    /// A near-vertical shot, whose horizontal component is under 0.1, has no usable heading, so it
    /// never follows terrain; Spawned counts only on the server.
    /// </summary>
    void Start(){controller=GetComponent<ProjectileController>();payload=GetComponent<ProjectileDamage>();direction=transform.forward;aimLow=direction.y<FollowMaxAimUp;flatDir=Vector3.ProjectOnPlane(direction,Vector3.up);if(flatDir.sqrMagnitude<.01f)aimLow=false;else flatDir.Normalize();if(NetworkServer.active)Spawned++;}
    public struct SlamRecord { public Vector3 point,center,dir; public float time; public string reason; }
    /// <summary>
    /// Six-slot ring of recent detonations; Detonate overwrites the oldest slot by advancing
    /// slamNext modulo the length.
    /// </summary>
    public static readonly SlamRecord[] Slams=new SlamRecord[6]; static int slamNext;
    /// <summary>
    /// Returns the record whose center is nearest to near, within maxDist and no older than 0.30 s;
    /// empty slots have a null reason and are skipped. Squared distances are compared, so maxDist 5
    /// gives a limit of 25.
    /// </summary>
    public static bool RecentSlam(Vector3 near,float maxDist,out SlamRecord r) {
        r=default(SlamRecord); float best=maxDist*maxDist; bool found=false;
        foreach(var s in Slams) if(s.reason!=null && Time.time-s.time<=.30f){ float d=(s.center-near).sqrMagnitude; if(d<best){best=d;r=s;found=true;} }
        return found;
    }
    /// <summary>
    /// Probes the ground below and LookAhead units ahead and keeps the higher hit, so a rising
    /// slope lifts the projectile early. It then eases toward ground plus SkimHeight: with dt 0.02
    /// the fraction is 1-exp(-0.28), about 0.24. The step is capped at 0.7 up and 0.56 down.
    /// Returns the height above the ground directly below, or -1 when there is none.
    /// </summary>
    float Follow(ref Vector3 to,float dt) {
        RaycastHit h; float ground=float.NegativeInfinity;
        if(Physics.Raycast(to+Vector3.up*2.5f,Vector3.down,out h,FollowDepth+2.5f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)) ground=h.point.y;
        float under=ground; Vector3 ahead=to+flatDir*LookAhead;
        if(Physics.Raycast(ahead+Vector3.up*2.5f,Vector3.down,out h,FollowDepth+2.5f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore) && h.point.y>ground) ground=h.point.y;
        // With no ground in either probe, the projectile sinks at FollowRate per second.
        if(float.IsNegativeInfinity(ground)) { to.y-=FollowRate*dt; return -1f; }
        float target=ground+SkimHeight;
        float eased=Mathf.Lerp(to.y,target,1f-Mathf.Exp(-dt*FollowRate));
        eased=to.y+Mathf.Clamp(eased-to.y,-DescentRate*dt,ClimbRate*dt);
        // Keeps at least 0.6 above the ground directly beneath, even when the climb cap would
        // leave it lower.
        if(!float.IsNegativeInfinity(under)) eased=Mathf.Max(eased,under+.6f);
        to.y=eased;
        return float.IsNegativeInfinity(under)?-1f:to.y-under;
    }
    bool World(Collider c) { return ((LayerIndex.world.mask>>c.gameObject.layer)&1)!=0; }
    /// <summary>
    /// Scales payload.damage into path damage; for example, path 2 over burst 6 gives 0.333. It is
    /// zero when WaterDamage is not positive, which avoids a division by zero.
    /// </summary>
    float PathCoefficient { get { return KitTuning.WaterDamage.Value>0f?KitTuning.WaterPathDamage.Value/KitTuning.WaterDamage.Value:0f; } }
    public const float LargeMassFallback = 900f;
    /// <summary>
    /// Bodies without a master are treated as objects and are never large. Champions, Golem and
    /// BeetleQueen hulls, and masses from 900 up to just under the 9999 sentinel that Mass returns
    /// for motorless bodies all count as large; why names the rule that decided.
    /// </summary>
    public static bool IsLarge(CharacterBody b,out string why) {
        why="small"; if(!b){why="nobody";return false;} if(!b.master){why="object";return false;}
        if(b.isChampion){why="champion";return true;}
        if(b.hullClassification==HullClassification.Golem||b.hullClassification==HullClassification.BeetleQueen){why="hull_"+b.hullClassification;return true;}
        if(Mass(b)>=LargeMassFallback&&Mass(b)<9999f){why="mass";return true;}
        why="hull_"+b.hullClassification;return false;
    }
    void FixedUpdate() {
        // Runs only on the server and stops once the projectile has detonated or been cancelled.
        if(!NetworkServer.active||resolved) return; float dt=Time.fixedDeltaTime; age+=dt;
        if(!started){started=true;start=transform.position;}
        if(!owner && controller && controller.owner) owner=controller.owner.GetComponent<CharacterBody>();
        // The owner gets a 0.25 s grace period to resolve; the projectile is cancelled if it is
        // still missing after that, or if the owner is dead.
        if(!owner){ if(age>.25f)Cancel(); return; } if(!owner.healthComponent.alive){Cancel();return;}
        Vector3 from=transform.position;
        if(aimLow) {
            RaycastHit under; bool terrain=Physics.Raycast(from+Vector3.up*.5f,Vector3.down,out under,FollowDepth+.5f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
            // Following latches on and never turns off. It needs terrain below and either a flight
            // that is not descending steeper than y -0.05 or a position within 1.6 of the ground.
            if(!follow && terrain && (direction.y>=-.05f || from.y-under.point.y<=1.6f)) follow=true;
            // Once following, the heading is flattened, and Follow alone controls height.
            if(follow && (direction-flatDir).sqrMagnitude>1e-6f){direction=flatDir;transform.rotation=Util.QuaternionSafeLookRotation(direction);}
        }
        // age already includes this tick, so remain is the time left at the tick's start. For
        // example, with life 1, age 1.01 and dt 0.02, remain is 0.01 and the last step covers only
        // that.
        float life=Mathf.Max(.05f,KitTuning.WaterLife.Value), remain=Mathf.Max(0f,life-age+dt);
        float distance=Mathf.Max(0f,KitTuning.WaterSpeed.Value)*Mathf.Min(dt,remain);
        RaycastHit wall; bool blocked=Physics.SphereCast(from,WorldRadius,direction,out wall,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
        // A walkable hit, with normal y above 0.55, redirects the flight along the surface instead
        // of detonating. The retry starts SkimHeight above the ground, and only a steep hit counts
        // as blocked.
        if(blocked && wall.normal.y>.55f && slides<120) {
            Vector3 flat=Vector3.ProjectOnPlane(direction,wall.normal);
            // A projection shorter than 0.2 means the surface is nearly head-on, so no slide is
            // attempted.
            if(flat.sqrMagnitude>.04f) {
                slides++; direction=flat.normalized; transform.rotation=Util.QuaternionSafeLookRotation(direction);
                Vector3 slideFrom=from; RaycastHit g;
                if(Physics.Raycast(from+Vector3.up*1.5f,Vector3.down,out g,6f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)) slideFrom=g.point+Vector3.up*SkimHeight;
                blocked=Physics.SphereCast(slideFrom,WorldRadius,direction,out wall,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&wall.normal.y<=.55f;
                from=slideFrom;
            }
        }
        // Stopping 0.05 short keeps the sphere from sitting inside the wall.
        float travel=blocked?Mathf.Max(0f,wall.distance-.05f):distance; Vector3 to=from+direction*travel;
        if(follow && !blocked) {
            float height=Follow(ref to,dt);
            if(KitTuning.Verbose!=null && KitTuning.Verbose.Value && age>=nextFlightLog) {
                nextFlightLog=age+.10f;
                Kit.Log("WATER_FLIGHT age="+age.ToString("0.00")+" follow=1 height="+height.ToString("0.00")+" y="+to.y.ToString("0.0")+" slides="+slides);
            }
        }
        // The capsule is lowered 0.7 and includes triggers so hurtbox colliders are found.
        int n=Physics.OverlapCapsuleNonAlloc(from-Vector3.up*.7f,to-Vector3.up*.7f,PathRadius,buffer,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
        CharacterBody impactedLarge=null;string impactedWhy="";
        // Backs up the overlap by measuring every body's core against the segment. The core must
        // be within PathRadius plus the body radius horizontally, and its vertical gap must lie
        // between -3.5 and 2.5. Its main hurtbox collider is appended if it is not already
        // present.
        foreach(CharacterBody h in CharacterBody.readOnlyInstancesList) {
            if(n>=buffer.Length)break;
            if(h && h.mainHurtBox && h.healthComponent && !hit.Contains(h.healthComponent)){
                Vector3 seg=to-from;
                // From (0,0,0) to (10,0,0) with core (4,1,1): frac is 0.4, the closest point is
                // (4,0,0), verticalGap is 1, and the horizontal distance is 1.
                float frac=seg.sqrMagnitude>.0001f?Mathf.Clamp01(Vector3.Dot(h.corePosition-from,seg)/seg.sqrMagnitude):0f;
                Vector3 lateral=h.corePosition-(from+seg*frac);float verticalGap=lateral.y;lateral.y=0f;
                if(lateral.magnitude<=PathRadius+h.radius&&verticalGap>-3.5f&&verticalGap<2.5f){
                    Collider c=h.mainHurtBox.GetComponent<Collider>();
                    if(c&&Array.IndexOf(buffer,c,0,n)<0)buffer[n++]=c;
                }
            }
        }
        for(int i=0;i<n;i++) {
            HurtBox hb=buffer[i].GetComponent<HurtBox>();
            if(Kit.AttackTarget(owner,hb)&&!hit.Contains(hb.healthComponent)){
                CharacterBody body=hb.healthComponent.body; Vector3 aim=body?body.corePosition:buffer[i].bounds.center;
                aim = Surface(aim);
                // The target counts if any one of three lines is clear of world geometry: from the
                // segment start, from its end, or from 1.5 above the raised aim point.
                if(!Physics.Linecast(from,aim,LayerIndex.world.mask,QueryTriggerInteraction.Ignore) || !Physics.Linecast(to,aim,LayerIndex.world.mask,QueryTriggerInteraction.Ignore) || !Physics.Linecast(aim+Vector3.up*1.5f,aim,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)) {
                    hit.Add(hb.healthComponent);
                // Bodies flagged heavy, meaning large or at least CarryMass, get the harder
                // forward launch and are never carried.
                string why; bool large=IsLarge(body,out why); float mass=Mass(body); bool heavy=body&&(large||mass>=CarryMass);
                // Heavy bodies get a push of 2600 forward and 300 up, light ones 1600 forward and
                // 500 up.
                Vector3 launch=direction*(heavy?2600:1600)+Vector3.up*(heavy?300:500);
                float before=hb.healthComponent.combinedHealth;
                // Stuns for one second; the damage source depends on the object's name prefix.
                Kit.Damage(owner,hb.healthComponent,payload.damage*PathCoefficient,controller.procCoefficient,buffer[i].ClosestPoint(from),payload.crit,"WATER_PATH",launch,DamageType.Stun1s,name.StartsWith("TobiramaRelayDragon") ? DamageSource.Special : DamageSource.Secondary);
                Kit.Log("DRAGON_TOUCH body="+(body?body.name.Replace("(Clone)",""):hb.healthComponent.name)+" class="+(large?"large":"small")+" why="+why+" hull="+(body?body.hullClassification.ToString():"?")+" mass="+mass.ToString("0")+" champion="+(body&&body.isChampion)+" team="+hb.teamIndex+" damage="+(payload.damage*PathCoefficient).ToString("0.#")+" loss="+(before-(hb.healthComponent?hb.healthComponent.combinedHealth:0f)).ToString("0.#")+" dist="+Vector3.Distance(start,to).ToString("0.0"));
                // Only the first large body struck this tick triggers the detonation. Light bodies
                // this machine has authority over, with a motor or rigidbody, are carried. Heavy
                // bodies that are not large are only damaged.
                if(large){if(!impactedLarge){impactedLarge=body;impactedWhy=why;}}
                else if(body&&!heavy&&Util.HasEffectiveAuthority(body.gameObject)){
                    if(body.characterMotor||body.rigidbody){
                        Vector3 off=body.transform.position-to; off=Vector3.ProjectOnPlane(off,direction); off=Vector3.ClampMagnitude(off,SkimHeight);
                        carried.Add(new Carried{body=body,offset=off,until=age+CarrySeconds});
                    }
                }
                }
            }
        }
        // The position is updated before Carry so carried bodies are placed relative to the new
        // point.
        transform.position=to;
        Carry(to);
        // The end checks run in order: large impact, then wall, then range. A large impact bursts
        // at the body's core, facing back along the flight.
        if(impactedLarge){Vector3 p=impactedLarge.corePosition;transform.position=p;slamTarget=impactedLarge;Detonate(p,p,-direction,"large:"+impactedWhy);return;}
        if(blocked){Detonate(to,wall.point,wall.normal,"wall");return;}
        if(age>=life){
            Vector3 p=to; RaycastHit ground;
            // At range expiry the burst snaps to ground within RangeDrop below, 0.5 above it, or
            // stays in the air.
            if(Physics.Raycast(to+Vector3.up*.5f,Vector3.down,out ground,RangeDrop,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)) p=ground.point+Vector3.up*.5f;
            transform.position=p; Detonate(p,p,Vector3.up,"range");
        }
    }
    /// <summary>
    /// Raises a point onto the floor top plus 0.5 when a floor is found between 3 above and 0.05
    /// below it; otherwise returns the point unchanged.
    /// </summary>
    static Vector3 Surface(Vector3 c) {
        RaycastHit h;
        if(Physics.Raycast(c+Vector3.up*3f,Vector3.down,out h,3.2f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore) && h.point.y>c.y-.05f) return h.point+Vector3.up*.5f;
        return c;
    }
    /// <summary>
    /// 9999 marks bodies with no mass source, and IsLarge excludes it.
    /// </summary>
    static float Mass(CharacterBody b) { if(!b)return 9999f; if(b.characterMotor)return b.characterMotor.mass; if(b.rigidbody)return b.rigidbody.mass; return 9999f; }
    void Carry(Vector3 at) {
        // Iterates backward so RemoveAt does not skip entries. Expired or dead entries are
        // released with a small push of 8 forward and 4 up.
        for(int i=carried.Count-1;i>=0;i--) {
            Carried c=carried[i];
            if(!c.body||!c.body.healthComponent||!c.body.healthComponent.alive||age>c.until) {
                if(c.body&&c.body.characterMotor)c.body.characterMotor.velocity=direction*8f+Vector3.up*4f; carried.RemoveAt(i); continue;
            }
            Vector3 p=at+c.offset; Vector3 velocity=direction*KitTuning.WaterSpeed.Value;
            // Converts the core target to a motor position. The move is skipped when a small
            // sphere there touches world geometry, but the velocity is still set. Kinematic
            // rigidbodies are left alone.
            if(c.body.characterMotor){ CharacterMotor m=c.body.characterMotor; Vector3 motorPos=p-(c.body.corePosition-c.body.transform.position); if(!Physics.CheckSphere(motorPos+Vector3.up*.6f,.3f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)) m.Motor.SetPosition(motorPos); m.velocity=velocity; }
            else if(c.body.rigidbody&&!c.body.rigidbody.isKinematic){ c.body.rigidbody.MovePosition(p); c.body.rigidbody.velocity=velocity; }
        }
    }
    /// <summary>
    /// The resolved flag makes repeat calls do nothing.
    /// </summary>
    public void Cancel(){ if(resolved)return;resolved=true;Cancelled++;if(NetworkServer.active)NetworkServer.Destroy(gameObject);}
    void Detonate(Vector3 center,Vector3 visualPoint,Vector3 normal,string reason){
        // Runs once; carried bodies are dropped from the list without the release push.
        if(resolved||!NetworkServer.active)return;resolved=true;Detonated++;carried.Clear();
        // The burst center sits 0.30 off the surface along the normal.
        var burst=new HashSet<HealthComponent>();float r=KitTuning.WaterRadius.Value;Vector3 c=center+normal*.30f;
        foreach(Collider x in Physics.OverlapSphere(c,r,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){
            if(!x)continue;HurtBox h=x.GetComponent<HurtBox>();
            if(Kit.AttackTarget(owner,h)&&!burst.Contains(h.healthComponent)){Vector3 p=x.ClosestPoint(c),aim=h.healthComponent.body?h.healthComponent.body.corePosition:x.bounds.center;
                // A target counts if the line to either its closest point or its core is clear.
                // Damage is payload.damage times the value returned by Marks.Consume. The launch
                // is 700 horizontally away from the center plus 1700 up.
                if(!Physics.Linecast(c,p,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||!Physics.Linecast(c,aim,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){
                    burst.Add(h.healthComponent);Vector3 f=Vector3.ProjectOnPlane(aim-c,Vector3.up);Vector3 launch=f.normalized*700f+Vector3.up*1700f;
                    float mark=Marks.Consume(h.healthComponent,"water");
                    Kit.Damage(owner,h.healthComponent,payload.damage*mark,controller.procCoefficient,p,payload.crit,"WATER_BURST"+(mark>1f?"_MARKED":""),launch,DamageType.Generic,name.StartsWith("TobiramaRelayDragon") ? DamageSource.Special : DamageSource.Secondary);
                }
            }
        }
        // The splash point starts at visualPoint. It moves to the floor found within 16 below the
        // center for large impacts, or within 4 otherwise. With a slam target, it moves instead to
        // the ground within 4 under that target's feet.
        Vector3 slamPoint=visualPoint;
        {RaycastHit floor;float drop=reason.StartsWith("large")?16f:4f;if(Physics.Raycast(center+Vector3.up*.5f,Vector3.down,out floor,drop,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))slamPoint=floor.point;
         if(slamTarget){Vector3 q=slamTarget.footPosition;RaycastHit g;slamPoint=Physics.Raycast(q+Vector3.up*1.5f,Vector3.down,out g,4f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)?g.point:q;}
         Vector3 flat=Vector3.ProjectOnPlane(direction,Vector3.up);
         KitVfx.Emit(KitVfx.splash,slamPoint,r,null,null,Util.QuaternionSafeLookRotation(flat.sqrMagnitude>.01f?flat:Vector3.forward),0f);
         Kit.WaterImpacted?.Invoke(owner,slamPoint);
         // Stores the flattened heading and time so RecentSlam can match this burst within 0.30 s.
         Slams[slamNext]=new SlamRecord{point=slamPoint,center=center,dir=Vector3.ProjectOnPlane(direction,Vector3.up),time=Time.time,reason=reason};slamNext=(slamNext+1)%Slams.Length;}
        string targetDiag="";
        // Builds diagnostic text only; it does not affect gameplay.
        if(slamTarget){HealthComponent th=slamTarget.healthComponent;Vector3 foot=slamTarget.footPosition;Vector3 d=slamPoint-foot;d.y=0;
            targetDiag=" target="+slamTarget.name.Replace("(Clone)","")+" targetBurstHit="+(th&&burst.Contains(th))+" fxToTargetFeet="+d.magnitude.ToString("0.00")+" coreToBurst="+Vector3.Distance(slamTarget.corePosition,c).ToString("0.00")+" radius="+r.ToString("0.0");}
        Vector3 path=center-start;path.y=0;
        Kit.Log("WATER_DETONATE reason="+reason+targetDiag+" fx="+slamPoint.ToString("F1")+" follow="+(follow?1:0)+" range="+Vector3.Distance(start,center).ToString("0.0")+" flatRange="+path.magnitude.ToString("0.0")+" age="+age.ToString("0.00")+" speed="+KitTuning.WaterSpeed.Value+" life="+KitTuning.WaterLife.Value+" pathHits="+hit.Count+" burstHits="+burst.Count+" burst="+payload.damage.ToString()+" path="+(payload.damage*PathCoefficient).ToString()+" at="+center.ToString());
        NetworkServer.Destroy(gameObject);}
}
}
