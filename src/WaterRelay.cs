/*
 * Adds a placeable water clone skill in an extra skill slot. Settings and the networked clone
 * prefab are built once at load. Placement is checked before the skill runs and checked again on
 * the server, so a bad spot does nothing. A successful deployment spawns one clone, ends any
 * earlier one and only then spends the stock. RelayOwner on the body keeps the current clone, a
 * deployment generation and a cast counter, and forwards the owner's Water Dragon casts to the
 * clone with a cast id and a target from Target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using ExtraSkillSlots;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
public static class WaterRelay
{
 public static ConfigEntry<float> Range,Life,Cooldown,Damage,Proc,MeleeDamage,MeleeProc; public static GameObject prefab,dragon; public static SkillDef skill; public static SkillFamily family;
 public static void Init(ConfigFile c,float scale){
 RelayKeys.Install(); MeleeDamage=c.Bind("Water Clone Relay","MeleeDamageFraction",.7f,"Owner primary strike damage fraction; applied once."); MeleeProc=c.Bind("Water Clone Relay","MeleeProcFraction",.7f,"Owner primary proc fraction; no duplicated inventory.");
 Range=c.Bind("Water Clone Relay","PlacementRange",20f,"Maximum distance from owner to selected surface.");Life=c.Bind("Water Clone Relay","Lifetime",14f,"Seconds from successful deployment.");Cooldown=c.Bind("Water Clone Relay","Cooldown",18f,"Recharge starts on successful deployment.");Damage=c.Bind("Water Clone Relay","DamageFraction",.7f,"Fraction of the player's captured Water Dragon damage.");Proc=c.Bind("Water Clone Relay","ProcFraction",.7f,"Fraction of normal Water Dragon proc coefficient.");
 // The relay dragon's proc coefficient is the normal Water Dragon proc times ProcFraction; with a
 // normal proc of 1 and the default 0.7, it is 0.7.
 dragon=PrefabAPI.InstantiateClone(Kit.water,"TobiramaRelayDragon");dragon.GetComponent<ProjectileController>().procCoefficient=KitTuning.WaterProc.Value*Proc.Value;Kit.projectiles.Add(dragon);
 // The template is kept inactive so the components added to it do not run. Only the networked
 // clone made from it is kept, and the template is destroyed right after.
 GameObject h=new GameObject("TobiramaRelayTemplate");h.SetActive(false);h.AddComponent<NetworkIdentity>();h.AddComponent<RelayClone>();var m=new GameObject("RelayModel");m.transform.SetParent(h.transform,false);Visual.Build(m,scale).reviewOverride=true;
 prefab=PrefabAPI.InstantiateClone(h,"TobiramaWaterRelayClone",true);UnityEngine.Object.DestroyImmediate(h);RelaySmoke.Prepare();
}
 public static void AddSkill(GameObject body,List<SkillDef> defs,List<SkillFamily> families){
 body.AddComponent<RelayOwner>();var slot=body.AddComponent<GenericSkill>();body.AddComponent<ExtraSkillLocator>().extraFirst=slot;
 skill=ScriptableObject.CreateInstance<RelaySkillDef>();skill.name="TobiramaWaterCloneRelay";
 skill.skillName="TobiramaWaterCloneRelay";skill.skillNameToken="TOBI_RELAY_NAME";skill.skillDescriptionToken="TOBI_RELAY_DESC";skill.icon=RelaySmoke.Icon();
 // stockToConsume is 0, so the base skill never spends stock. RelayOwner.Pay takes the charge only
 // after a deployment succeeds, which is why a rejected placement costs nothing.
 skill.activationState=new SerializableEntityStateType(typeof(RelayDeploy));skill.activationStateMachineName="Weapon";skill.baseMaxStock=1;skill.rechargeStock=1;skill.requiredStock=1;skill.stockToConsume=0;
 skill.baseRechargeInterval=Cooldown.Value;skill.beginSkillCooldownOnSkillEnd=false;skill.mustKeyPress=true;skill.isCombatSkill=true;skill.interruptPriority=InterruptPriority.Skill;skill.cancelSprintingOnActivation=false;
 LanguageAPI.Add(skill.skillNameToken,"Shadow Clone Relay");LanguageAPI.Add(skill.skillDescriptionToken,$"Place a shadow clone on clear terrain within {Range.Value:0}m for {Life.Value:0}s. Stationary taijutsu deals {MeleeDamage.Value*100f:0}% of your strike damage. Water Dragon takes priority. Each Water Dragon is mirrored toward your target for {Damage.Value*100f:0}% damage. One clone; invalid placement costs nothing. {Cooldown.Value:0}s recharge.");
 // The slot's family field is non-public, so it is set through reflection before the slot is used.
 family=ScriptableObject.CreateInstance<SkillFamily>();family.name="TobiramaWaterCloneRelayFamily";family.variants=new[]{new SkillFamily.Variant{skillDef=skill,viewableNode=new ViewablesCatalog.Node(skill.skillName,false)}};typeof(GenericSkill).GetField("_skillFamily",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(slot,family);defs.Add(skill);families.Add(family);}
 public static bool Placement(CharacterBody b,out Vector3 foot,out string reason){
  foot=Vector3.zero;reason="no surface";if(!b||!b.inputBank)return false;
  Ray aim=new Ray(b.inputBank.aimOrigin,b.inputBank.aimDirection);
  int mask=LayerIndex.world.mask;
  // The ray reaches 2 m past the range, so a surface just beyond it gives "out of range" from the
  // distance check rather than "no surface".
  if(!Physics.Raycast(aim,out RaycastHit h,Range.Value+2,mask,QueryTriggerInteraction.Ignore))return false;
  if(Vector3.Distance(b.corePosition,h.point)>Range.Value){reason="out of range";return false;}
  // A normal with y below 0.70 means a slope steeper than about 45.6 degrees.
  if(h.normal.y<.70f){reason="steep surface";return false;}
  foot=h.point+Vector3.up*.08f;float r=b.characterMotor?b.characterMotor.Motor.Capsule.radius:.5f,height=b.characterMotor?b.characterMotor.Motor.Capsule.height:2f;
  // The clearance capsule matches the body's own capsule. With the fallback radius 0.5 and height
  // 2, its sphere centres sit 0.58 m and 1.5 m above the raised foot point.
  if(Physics.CheckCapsule(foot+Vector3.up*(r+.08f),foot+Vector3.up*Mathf.Max(r+.08f,height-r),r,mask,QueryTriggerInteraction.Ignore)){reason="clearance";return false;}
  // Trigger colliders are included here, so any HurtBox in the body's volume marks the spot as
  // occupied.
  if(Physics.OverlapCapsule(foot+Vector3.up*r,foot+Vector3.up*Mathf.Max(r,height-r),r,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).Any(c=>c.GetComponent<HurtBox>())){reason="occupied";return false;}
  // The line stops 0.05 m off the surface, so the surface that was hit does not block its own
  // check. Only world geometry between the aim origin and the spot rejects it.
  if(Physics.Linecast(aim.origin,h.point+h.normal*.05f,mask,QueryTriggerInteraction.Ignore)){reason="obstruction";return false;}
  reason="valid";return true;
 }
 public static Vector3 Target(CharacterBody b,Ray aim){
  // Hits are taken nearest first. Colliders inside the owner's own hierarchy are skipped, so the
  // first world surface or attackable hurtbox is returned.
  foreach(var h in Physics.RaycastAll(aim,150f,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).OrderBy(x=>x.distance))
   if(!h.collider.transform.IsChildOf(b.transform)&&((LayerIndex.world.mask&(1<<h.collider.gameObject.layer))!=0||Kit.AttackTarget(b,h.collider.GetComponent<HurtBox>())))return h.point;
  // With no hit, the target is a point along the aim at the Water Dragon's travel distance (speed
  // times lifetime), but no closer than 30 m. For example, speed 40 and lifetime 2 give 80 m.
  return aim.GetPoint(Mathf.Max(30f,KitTuning.WaterSpeed.Value*KitTuning.WaterLife.Value));
 }
}
public class RelaySkillDef:SkillDef
{
 public override bool CanExecute(GenericSkill s){return base.CanExecute(s);}
 public override void OnExecute(GenericSkill s){
  // The error sound plays at most once per 0.7 s of unscaled time for each body, since this def is
  // shared. Returning before base.OnExecute leaves state and stock untouched.
  if(!WaterRelay.Placement(s.characterBody,out _,out string reason)){var o=s.characterBody.GetComponent<RelayOwner>();if(Time.unscaledTime>o.nextFeedback){o.nextFeedback=Time.unscaledTime+.7f;Util.PlaySound("Play_UI_error",s.gameObject);}Kit.Log("RELAY_REJECT "+reason);return;}
  base.OnExecute(s);
 }
}
public class RelayDeploy:TobiCast
{
 /// <summary>
 /// Only the server deploys; on clients this state just plays the cast animation.
 /// </summary>
 public override void OnEnter(){base.OnEnter();Play(characterMotor.isGrounded?"Water_Dragon":"Water_Dragon_Air",1.7f);if(NetworkServer.active)characterBody.GetComponent<RelayOwner>().Deploy();}
 /// <summary>
 /// Only the authority returns the machine to its main state, 0.28 s after entry.
 /// </summary>
 public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&fixedAge>=.28f){completed=true;outer.SetNextStateToMain();}}
 public override void OnExit(){completed=true;base.OnExit();}
}
public class RelayOwner:MonoBehaviour
{
 public RelayClone clone;public uint generation,castId,paidGeneration;public float nextFeedback;CharacterBody body;
 void Awake(){body=GetComponent<CharacterBody>();}
 public GenericSkill Slot=>GetComponent<ExtraSkillLocator>().extraFirst;
 /// <summary>
 /// Ids at or below the last paid generation are ignored, so each deployment is charged at most
 /// once. Resetting the stopwatch makes the recharge start at deployment.
 /// </summary>
 public void Pay(uint id){if(id<=paidGeneration)return;paidGeneration=id;Slot.stock=Mathf.Max(0,Slot.stock-1);Slot.rechargeStopwatch=0f;}
 public bool Deploy(){
  // Stock and placement are checked again on the server, because the body may have moved since
  // OnExecute ran.
  if(!NetworkServer.active||!body.healthComponent.alive||Slot.stock<1||!WaterRelay.Placement(body,out Vector3 foot,out _))return false;
  // The clone's owner, generation, expiry and target are all set while the object is still
  // inactive, before it is spawned.
  var o=Instantiate(WaterRelay.prefab,foot,Quaternion.identity);var c=o.GetComponent<RelayClone>();c.ownerId=body.netId;c.owner=body;c.generation=++generation;c.expires=Run.FixedTimeStamp.now.t+WaterRelay.Life.Value;c.target=WaterRelay.Target(body,new Ray(body.inputBank.aimOrigin,body.inputBank.aimDirection));
  // The new clone is stored before the old one is ended, so at most one clone stays registered.
  o.SetActive(true);NetworkServer.Spawn(o);var old=clone;clone=c;Pay(generation);if(old)old.End(true);RelaySmoke.Emit(foot);Kit.Log("RELAY_DEPLOY generation="+generation+" foot="+foot+" expiry="+c.expires);return true;
 }
 /// <summary>
 /// castId grows on every cast, even with no clone, so ids passed to Release and Cancel stay unique
 /// per cast.
 /// </summary>
 public uint Begin(float speed){uint id=++castId;if(NetworkServer.active&&clone)clone.Begin(id,speed,WaterRelay.Target(body,new Ray(body.inputBank.aimOrigin,body.inputBank.aimDirection)));return id;}
 public void Release(uint id,Vector3 target,float damage,bool crit){if(NetworkServer.active&&clone)clone.Release(id,target,damage,crit);}
 /// <summary>
 /// A cancel only applies when it matches the clone's current cast, so a late cancel cannot stop a
 /// newer cast.
 /// </summary>
 public void Cancel(uint id){if(NetworkServer.active&&clone&&clone.cast==id)clone.CancelCast();}
 /// <summary>
 /// Ends the clone on the server once the owner is gone, dead, or no run is active.
 /// </summary>
 void FixedUpdate(){if(NetworkServer.active&&clone&&(!body||!body.healthComponent.alive||!Run.instance))clone.End(false);}
 void OnDestroy(){if(NetworkServer.active&&clone)clone.End(false);}
}
}
