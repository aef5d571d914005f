/*
 * Builds the projectile prefabs, server-side damage and teleport helpers, and skill states for a
 * Risk of Rain 2 character kit. Prepare clones a stock grenade projectile three times. It strips
 * the clone's built-in hit and movement components and hides its renderers and colliders, so
 * attached flight scripts move each prefab by hand and resolve hits on the server. Kunai flights
 * deal single-target damage, while the anchor flight ends by teleporting its owner through a
 * per-body TobiBody. TobiBody also watches the utility button for a recast. The skill states fire
 * these prefabs on timers divided by attack speed and chain RaijinBurst, RaijinResolve and
 * RaijinArrival through the Weapon state machine.
 */
using BepInEx.Configuration;
using EntityStates;
using R2API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2; using RoR2.Networking; using UnityEngine; using UnityEngine.Networking;
using RoR2.Projectile;
namespace TobiramaSenju {
 public static class Kit {
  /// <summary>
  /// Every prefab made by Projectile is added here in creation order.
  /// </summary>
  public static readonly List<GameObject> projectiles=new();
  /// <summary>
  /// WaterReleased is raised on the server by WaterDragonCast with the caster and the muzzle
  /// origin.
  /// </summary>
  public static Action<CharacterBody,Vector3> WaterReleased,WaterImpacted;
  public static GameObject water,kunai,anchor;
  /// <summary>
  /// Must run before any Fire call that uses these fields. KitVfx.Prepare comes first because
  /// Projectile asks KitVfx.Ghost for each kind. Kind 0 is water, 1 is kunai and 2 is anchor.
  /// </summary>
  public static void Prepare(){KitVfx.Prepare();water=Projectile("TobiramaWaterDragon",0);kunai=Projectile("TobiramaKunai",1);anchor=Projectile("TobiramaRaijinAnchor",2);}
  /// <summary>
  /// Kind picks the ghost, the proc coefficient (WaterProc for 0, KunaiProc otherwise) and the
  /// flight script. The rigidbody is made kinematic with gravity off, so only the flight script
  /// changes position. ghostPrefabAddress is looked up by reflection and cleared only when the
  /// field exists.
  /// </summary>
  static GameObject Projectile(string name,int kind){GameObject p=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/CommandoGrenadeProjectile"),name);foreach(var c in p.GetComponents<Component>())if(c is ProjectileImpactExplosion or ProjectileSingleTargetImpact or ProjectileSimple or ProjectileOverlapAttack)UnityEngine.Object.DestroyImmediate(c);foreach(var r in p.GetComponentsInChildren<Renderer>(true))r.enabled=false;foreach(var c in p.GetComponentsInChildren<Collider>())c.enabled=false;var rb=p.GetComponent<Rigidbody>();rb.useGravity=false;rb.isKinematic=true;var pc=p.GetComponent<ProjectileController>();pc.ghostPrefab=KitVfx.Ghost(kind);typeof(ProjectileController).GetField("ghostPrefabAddress",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)?.SetValue(pc,null);pc.procCoefficient=kind==0?KitTuning.WaterProc.Value:KitTuning.KunaiProc.Value;pc.allowPrediction=false; if(kind==0)p.AddComponent<ReliableWaterFlight>();else p.AddComponent<TobiFlight>().kind=kind;projectiles.Add(p);return p;}
  /// <summary>
  /// Returns the existing TobiBody or adds one, so all callers share a single instance per body.
  /// </summary>
  public static TobiBody Runtime(CharacterBody b)=>b.GetComponent<TobiBody>()??b.gameObject.AddComponent<TobiBody>();
  /// <summary>
  /// Writes only while PreviewTest.Active is set.
  /// </summary>
  public static void Log(string s){if(PreviewTest.Active)Plugin.instance.Log.LogInfo("KIT "+s);}
  /// <summary>
  /// A hurtbox counts as an enemy only if it is alive, does not belong to the owner, and is on a
  /// different, non-Neutral team.
  /// </summary>
  public static bool Enemy(CharacterBody owner,HurtBox h)=>h&&h.healthComponent&&h.healthComponent.alive&&h.healthComponent.body!=owner&&h.teamIndex!=owner.teamComponent.teamIndex&&h.teamIndex!=TeamIndex.Neutral;
  /// <summary>
  /// Server only. Health is read before and after the hit so the loss can be reported; for example,
  /// 100 falling to 70 logs a loss of 30. OnHitEnemy and OnHitAll are called after TakeDamage, with
  /// zero force and Generic damage type.
  /// </summary>
  public static void Damage(CharacterBody owner,HealthComponent h,float damage,float proc,Vector3 point,bool crit,string label){if(!NetworkServer.active||!owner||!h)return;float before=h.health;var info=new DamageInfo{attacker=owner.gameObject,inflictor=owner.gameObject,damage=damage,procCoefficient=proc,position=point,crit=crit,force=Vector3.zero,damageType=DamageType.Generic};h.TakeDamage(info);GlobalEventManager.instance.OnHitEnemy(info,h.gameObject);GlobalEventManager.instance.OnHitAll(info,h.gameObject);if(PreviewTest.Active)BalancePlaytest.Observe(h,before-h.health,label);Log(label+" victim="+h.GetInstanceID()+" loss="+(before-h.health));}
  /// <summary>
  /// The seen set ensures a body with several hurtboxes is damaged once. A target is skipped when
  /// world geometry blocks the line from the blast centre to its core. The damage point is the
  /// collider's closest point to the centre.
  /// </summary>
  public static void Blast(CharacterBody owner,Vector3 point,float radius,float damage,float proc,bool crit,string label){if(!NetworkServer.active||!owner)return;var seen=new HashSet<HealthComponent>();foreach(var c in Physics.OverlapSphere(point,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){var h=c.GetComponent<HurtBox>();if(!Enemy(owner,h)||seen.Contains(h.healthComponent))continue;Vector3 target=h.healthComponent.body.corePosition;if(Physics.Linecast(point,target,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;seen.Add(h.healthComponent);Damage(owner,h.healthComponent,damage,proc,c.ClosestPoint(point),crit,label);}}
  /// <summary>
  /// Overlaps a vertical capsule rising TagHeight (floored at 0) from the target. Line of sight is
  /// tested from the column point level with the victim's core, clamped into the column: with
  /// height 4 and target y 10, a core at y 12 tests from y 12 and a core at y 16 tests from y 14. A
  /// victim is skipped only if both the closest-point line and the core line are blocked.
  /// </summary>
  public static void TagBlast(CharacterBody owner,Vector3 target,float radius,float damage,bool crit,string label){if(!NetworkServer.active||!owner)return;var seen=new HashSet<HealthComponent>();float height=Mathf.Max(0f,KitTuning.TagHeight.Value);foreach(var collider in Physics.OverlapCapsule(target,target+Vector3.up*height,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){var h=collider.GetComponent<HurtBox>();if(!Enemy(owner,h)||seen.Contains(h.healthComponent))continue;Vector3 body=h.healthComponent.body.corePosition;Vector3 from=target+Vector3.up*Mathf.Clamp(body.y-target.y,0f,height);Vector3 point=collider.ClosestPoint(from);if(Physics.Linecast(from,point,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&Physics.Linecast(from,body,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;seen.Add(h.healthComponent);Damage(owner,h.healthComponent,damage,KitTuning.TagProc.Value,point,crit,label);}}
  /// <summary>
  /// Server only. Damage is the body's damage times the coefficient, and crit is rolled once per
  /// projectile; the anchor is fired with coefficient 0.
  /// </summary>
  public static void Fire(CharacterBody b,GameObject prefab,Vector3 origin,Vector3 aim,float coefficient){if(!NetworkServer.active)return;ProjectileManager.instance.FireProjectile(prefab,origin,Util.QuaternionSafeLookRotation(aim),b.gameObject,b.damage*coefficient,0,b.RollCrit());}
  /// <summary>
  /// pos is always assigned. If the core is already inside world geometry, pos is the core and the
  /// result is false. If a sphere cast toward the desired point hits world, pos sits 0.23 off the
  /// surface and the result is false. Otherwise pos is the desired point, and the result is true
  /// only if that spot is clear.
  /// </summary>
  public static bool SpawnPoint(CharacterBody b,Ray aim,float distance,out Vector3 pos,float radius=.2f){var body=b.corePosition;if(Physics.CheckSphere(body,radius,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){pos=body;return false;}var desired=body+aim.direction*distance;if(Physics.SphereCast(body,radius,(desired-body).normalized,out var hit,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){pos=hit.point+hit.normal*.23f;return false;}pos=desired;return !Physics.CheckSphere(pos,radius,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);}
 }
 /// <summary>
 /// Input handling runs only on the authority for a live body. Letting go of the utility button
 /// re-arms the recast, so the press that started the burst cannot also resolve it. A fresh press
 /// while an anchor exists and the Weapon machine is in neither RaijinBurst nor RaijinResolve
 /// switches to RaijinResolve.
 /// </summary>
 public class TobiBody:MonoBehaviour{public TobiFlight anchor;public uint tagId;public bool arrival,recastArmed,utilityPressConsumed;public Vector3 arrivalPoint;public readonly List<TagSequence> tags=new();CharacterBody body;void Awake(){body=GetComponent<CharacterBody>();}void FixedUpdate(){if(!body||!body.healthComponent||!body.healthComponent.alive||!Util.HasEffectiveAuthority(gameObject))return;if(!body.inputBank.skill3.down){recastArmed=true;utilityPressConsumed=false;}var w=GetComponents<EntityStateMachine>().FirstOrDefault(x=>x.customName=="Weapon");if(w&&!(w.state is RaijinBurst)&&!(w.state is RaijinResolve)&&anchor&&recastArmed&&body.inputBank.skill3.justPressed){recastArmed=false;utilityPressConsumed=true;w.SetNextState(new RaijinResolve());}}
  /// <summary>
  /// Checked every frame, so death clears the anchor and tags promptly.
  /// </summary>
  void Update(){if(!body||!body.healthComponent||!body.healthComponent.alive)Clear();}
  /// <summary>
  /// The server consumes the anchor without teleporting and cancels tag sequences, iterating a
  /// snapshot of the list. The anchor reference is dropped on every peer.
  /// </summary>
  public void Clear(){if(NetworkServer.active){if(anchor)anchor.Consume(false);foreach(var s in tags.ToArray())if(s)s.Cancel();}anchor=null;}void OnDestroy(){Clear();}
  /// <summary>
  /// Server only. The search centre is backed off from the impact, against the travel direction, by
  /// 1.2 next to an enemy or 0.65 otherwise. Heights 0, 0.5 and 1 are tried in turn, each with up
  /// to 9 attempts. Attempt 0 uses the centre itself. Later attempts alternate sides in 30-degree
  /// steps (30, -30, 60, -60 up to -120) at distance min(ArrivalRadius, 0.6 + 0.4k), for example
  /// 1.0 then 1.4. A candidate is rejected if the body capsule hits world geometry, if there is no
  /// line of sight from 0.8 above the start, or if the capsule overlaps another body's hurtbox.
  /// </summary>
  public bool Teleport(Vector3 point,Vector3 direction,HealthComponent enemy){if(!NetworkServer.active||!body||!body.healthComponent.alive)return false;Vector3 before=body.footPosition;float radius=body.characterMotor.Motor.Capsule.radius+.08f,bodyHeight=body.characterMotor.Motor.Capsule.height;Vector3 awayDirection=-direction.normalized,focus=point+awayDirection*(enemy?1.2f:.65f);Vector3 arrival=Vector3.zero;bool found=false;foreach(float height in new[]{0f,.5f,1f}){for(int attempt=0;attempt<9&&!found;attempt++){float angle=(attempt==0?0:(attempt+1)/2*(attempt%2==0?-1:1)*30)*Mathf.Deg2Rad;Vector3 flat=Quaternion.AngleAxis(angle*Mathf.Rad2Deg,Vector3.up)*awayDirection;Vector3 candidate=focus+flat*(attempt==0?0f:Mathf.Min(KitTuning.ArrivalRadius.Value,.6f+(attempt+1)/2*.4f))+Vector3.up*height;Vector3 lower=candidate+Vector3.up*radius,upper=candidate+Vector3.up*Mathf.Max(radius,bodyHeight-radius);if(Physics.CheckCapsule(lower,upper,radius,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;if(Physics.Linecast(before+Vector3.up*.8f,candidate+Vector3.up*.8f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;if(Physics.OverlapCapsule(lower,upper,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).Any(c=>{var h=c.GetComponent<HurtBox>();return h&&h.healthComponent&&h.healthComponent.body!=body;}))continue;arrival=candidate;found=true;}if(found)break;}
   // On failure nothing moves and false is returned. On success the transform-to-feet offset is
   // kept, velocity is zeroed, and the arrival flag is set; RaijinBurst reads that flag to enter
   // RaijinArrival. The arrival clip plays only when no skill has taken over the animator.
   if(!found){Kit.Log("RAIJIN_REJECT clearance_or_wall");return false;}KitVfx.Emit(KitVfx.teleport,body.corePosition,1);TeleportHelper.TeleportBody(body,arrival+(body.transform.position-body.footPosition));body.characterMotor.velocity=Vector3.zero;this.arrival=true;arrivalPoint=arrival;var v=body.modelLocator.modelTransform.GetComponentInChildren<Visual>();if(v&&!v.skillOverride){v.Play(body.characterMotor.isGrounded?"Raijin_Arrive_Ground":"Raijin_Arrive_Air",1f,0,true,.04f);v.lockUntil=Time.time+.12f;}KitVfx.Emit(KitVfx.teleport,arrival+Vector3.up,1);TobiAudio.Send(body,3,arrival+Vector3.up);Kit.Log("RAIJIN_TELEPORT "+arrival);return true;}
 }
 /// <summary>
 /// Moves a kinematic projectile by hand along the direction it faced at Start.
 /// </summary>
 public class TobiFlight:MonoBehaviour{public int kind;ProjectileController pc;ProjectileDamage damage;CharacterBody owner;float age;bool consumed;Vector3 direction;
  /// <summary>
  /// The owner may not be set yet at Start, so FixedUpdate retries Bind. Kind 2 registers itself as
  /// the owner's anchor, replacing any earlier reference.
  /// </summary>
  void Start(){pc=GetComponent<ProjectileController>();damage=GetComponent<ProjectileDamage>();direction=transform.forward;Bind();}void Bind(){if(pc&&pc.owner){owner=pc.owner.GetComponent<CharacterBody>();if(owner&&kind==2)Kit.Runtime(owner).anchor=this;}}
  /// <summary>
  /// Binding runs on every peer; movement and hits run only on the server. The kunai also uses
  /// AnchorLife. Each step sweeps speed times the fixed delta (100 at 0.02 gives 2 units) with
  /// radius 0.45 for kind 0 or 0.11 otherwise, and the nearest world surface or enemy ends the
  /// flight. A hit found at distance 0 (already overlapping) uses the current position. A kunai
  /// deals damage only when the hit carries a hurtbox; other kinds teleport the owner toward the
  /// point.
  /// </summary>
  void FixedUpdate(){if(!owner)Bind();if(!NetworkServer.active||consumed)return;if(!owner||!owner.healthComponent.alive){Consume(false);return;}age+=Time.fixedDeltaTime;float life=kind==0?KitTuning.WaterLife.Value:KitTuning.AnchorLife.Value;if(age>life){Kit.Log("FLIGHT_EXPIRE kind="+kind);Consume(false);return;}float speed=kind==0?KitTuning.WaterSpeed.Value:KitTuning.KunaiSpeed.Value;float distance=speed*Time.fixedDeltaTime;float castRadius=kind==0?.45f:.11f;var hits=Physics.SphereCastAll(transform.position,castRadius,direction,distance,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance);foreach(var hit in hits){var h=hit.collider.GetComponent<HurtBox>();bool world=(LayerIndex.world.mask&(1<<hit.collider.gameObject.layer))!=0;if(!world&&!Kit.Enemy(owner,h))continue;Vector3 point=hit.distance>0f?hit.point+hit.normal*.06f:transform.position;Kit.Log("IMPACT kind="+kind+" world="+world);if(kind==1){if(h)Kit.Damage(owner,h.healthComponent,damage.damage,KitTuning.KunaiProc.Value,point,damage.crit,"KUNAI_DAMAGE");KitVfx.Emit(KitVfx.teleport,point,.25f);}else Kit.Runtime(owner).Teleport(point,direction,h?h.healthComponent:null);Consume(false);return;}transform.position+=direction*distance;}
  /// <summary>
  /// The consumed flag makes this idempotent. Passing true teleports the owner to the current
  /// position. The owner's anchor is cleared only if it still points here.
  /// </summary>
  public void Consume(bool teleport){if(consumed)return;consumed=true;if(teleport&&owner)Kit.Runtime(owner).Teleport(transform.position,direction,null);if(owner&&Kit.Runtime(owner).anchor==this)Kit.Runtime(owner).anchor=null;if(NetworkServer.active)NetworkServer.Destroy(gameObject);}
  /// <summary>
  /// Clears a lingering anchor reference on peers where Consume did not run.
  /// </summary>
  void OnDestroy(){if(owner&&owner.GetComponent<TobiBody>()&&owner.GetComponent<TobiBody>().anchor==this)owner.GetComponent<TobiBody>().anchor=null;}
 }
 /// <summary>
 /// speed is attack speed floored at 0.1 and divides every subclass timing, so attack speed 2
 /// halves each threshold. Exiting without completed set sends audio cue 7 and always releases the
 /// animator override.
 /// </summary>
 public abstract class TobiCast:BaseSkillState{protected Visual v;protected float speed;protected bool completed;public override void OnEnter(){base.OnEnter();speed=Mathf.Max(.1f,attackSpeedStat);v=characterBody.modelLocator.modelTransform.GetComponentInChildren<Visual>();if(v){v.skillOverride=true;v.combatUntil=Time.time+3;}characterBody.SetAimTimer(3);}protected void Play(string clip,float rate=0){if(v)v.Play(clip,rate==0?speed:rate,0,true,.06f);}public override void OnExit(){if(!completed)TobiAudio.Send(characterBody,7);if(v){v.skillOverride=false;v.lockUntil=0;}base.OnExit();}public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;}
 /// <summary>
 /// At 0.48/speed an effect appears 2.7 behind the caster, pulled 0.3 in front of any wall in
 /// between. The projectile is released at 0.60/speed and the state ends at 1.20/speed. A
 /// ground/air change mid-cast swaps the clip and resyncs its time to fixedAge times speed.
 /// </summary>
 public class WaterDragonCast:TobiCast{bool released,surged;bool castGround;public override void OnEnter(){base.OnEnter();castGround=characterMotor.isGrounded;Play(castGround?"Water_Dragon":"Water_Dragon_Air",0);TobiAudio.Send(characterBody,0);}public override void FixedUpdate(){base.FixedUpdate();if(v&&castGround!=characterMotor.isGrounded){castGround=characterMotor.isGrounded;v.Play(castGround?"Water_Dragon":"Water_Dragon_Air",speed,0,true,.1f);v.player[v.current].time=fixedAge*speed;}if(!surged&&fixedAge>=.48f/speed){surged=true;if(NetworkServer.active){var aim=GetAimRay();Vector3 pos=characterBody.corePosition-aim.direction*2.7f;if(Physics.Linecast(characterBody.corePosition,pos,out var hit,LayerIndex.world.mask))pos=hit.point+hit.normal*.3f;KitVfx.Emit(KitVfx.emerge,pos);}}if(!released&&fixedAge>=.60f/speed){released=true;if(NetworkServer.active){var aim=GetAimRay();var origin=characterBody.corePosition;Kit.Fire(characterBody,Kit.water,origin,aim.direction,KitTuning.WaterDamage.Value);Kit.WaterReleased?.Invoke(characterBody,origin);Kit.Log("WATER_RELEASE "+origin);}}if(isAuthority&&fixedAge>=1.20f/speed){completed=true;outer.SetNextStateToMain();}}}
 /// <summary>
 /// Any old anchor is consumed and the recast flags are reset before throwing, so a held button
 /// cannot resolve the new anchor. Throws happen at 0, 0.06 and 0.12 divided by speed, the first
 /// one inside OnEnter; the third is the zero-damage anchor. The right wrist is used as the origin
 /// only if the spawn point is free and the path to the wrist is clear. A re-press made after
 /// release that is still under 0.35s old once all three have flown goes to RaijinResolve.
 /// Otherwise, at 0.3667/speed the state enters RaijinArrival if the anchor has already teleported,
 /// or returns to main. An interrupted burst consumes its anchor.
 /// </summary>
 public class RaijinBurst:TobiCast{int fired;bool releasedButton,buffered;float bufferTime;TobiBody runtime;public override void OnEnter(){base.OnEnter();runtime=Kit.Runtime(characterBody);if(NetworkServer.active&&runtime.anchor)runtime.anchor.Consume(false);runtime.arrival=false;runtime.recastArmed=false;runtime.utilityPressConsumed=true;if(v){v.Play("Raijin_Three_Throws",speed,0,true,0);v.player.Sample();}TobiAudio.Send(characterBody,2);Release();}void Release(){int index=fired++;if(!NetworkServer.active)return;var aim=GetAimRay();bool free=Kit.SpawnPoint(characterBody,aim,.65f,out var origin,.2f);if(free){var hand=v?v.bones.FirstOrDefault(t=>t.name=="hand.R"):null;if(hand){var wrist=hand.position+aim.direction*.12f;var from=wrist-characterBody.corePosition;if(!Physics.SphereCast(characterBody.corePosition,.11f,from.normalized,out var hit,from.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&!Physics.CheckSphere(wrist,.11f,LayerIndex.world.mask))origin=wrist;}Kit.Fire(characterBody,index==2?Kit.anchor:Kit.kunai,origin,aim.direction,index==2?0:KitTuning.KunaiDamage.Value);Kit.Log("RAIJIN_RELEASE "+(index+1)+" age="+fixedAge+" time="+Run.FixedTimeStamp.now.t+" origin="+origin);}else Kit.Log("RAIJIN_BLOCKED "+(index+1));}public override void FixedUpdate(){base.FixedUpdate();if(!inputBank.skill3.down)releasedButton=true;if(releasedButton&&inputBank.skill3.justPressed){buffered=true;bufferTime=fixedAge;}while(fired<3&&fixedAge>=fired*.06f/speed)Release();if(isAuthority&&buffered&&fired==3&&runtime.anchor&&fixedAge-bufferTime<.35f){runtime.utilityPressConsumed=true;completed=true;outer.SetNextState(new RaijinResolve());}else if(isAuthority&&fixedAge>=.3666667f/speed){completed=true;if(runtime.arrival)outer.SetNextState(new RaijinArrival());else outer.SetNextStateToMain();}}public override void OnExit(){if(!completed&&NetworkServer.active&&runtime!=null&&runtime.anchor)runtime.anchor.Consume(false);base.OnExit();}}
 /// <summary>
 /// The server teleports the caster to the anchor's current position, then RaijinArrival follows
 /// after 0.1s.
 /// </summary>
 public class RaijinResolve:TobiCast{public override void OnEnter(){base.OnEnter();Play("Raijin_Depart",1);if(NetworkServer.active){var b=Kit.Runtime(characterBody);if(b.anchor)b.anchor.Consume(true);Kit.Log("RAIJIN_EARLY_RECAST");}}public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&fixedAge>.1f){completed=true;outer.SetNextState(new RaijinArrival());}}}
 /// <summary>
 /// Holds for 0.18s; interrupt priority Any lets any other state cut it short.
 /// </summary>
 public class RaijinArrival:TobiCast{public override void OnEnter(){base.OnEnter();Play(characterMotor.isGrounded?"Raijin_Arrive_Ground":"Raijin_Arrive_Air",1);}public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&fixedAge>.18f){completed=true;outer.SetNextStateToMain();}}public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.Any;}
}
