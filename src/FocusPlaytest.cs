/*
 * Records focused attack and movement checks with a BalanceFixture attached and crit disabled.
 * When a FOCUS_REVISED marker file exists, it first records walk, direction, sprint and jump
 * clips. It then spawns a Golem in front of the pinned player for each combination of enemy
 * reactions off/on and attack speed 1/2. Each time, the probe makes three attacks, the clip is
 * recorded, and the health the Golem lost is logged. The Golem is destroyed between runs, and the
 * pin, fixture and attack speed are reset at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RoR2;
using HG;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
namespace TobiramaSenju {
public static class FocusPlaytest {
 public static IEnumerator Run(CharacterBody b, Visual v, AnimationProbe d, Vector3 origin) {
  var fixture=b.gameObject.AddComponent<BalanceFixture>();b.baseCrit=0f;b.RecalculateStats();d.aim=Vector3.forward;
  // The marker file also moves the Golem sideways and enables its AI in reaction runs.
  bool revised=File.Exists(Path.Combine(Visual.Assets,"FOCUS_REVISED"));
  if(revised){
   var states=new[]{"Walk-Side","Walk-Gameplay","Direction-Left","Direction-Right","Direction-Backward","Sprint-Wrist-Side","Sprint-Wrist-Rear","Jump-Effort-Side","Jump-Effort-Gameplay"};
   foreach(var state in states){
    // Position and velocity are reset for each state so the clips start identically.
    PreviewTest.SetFoot(b,origin);b.characterMotor.velocity=Vector3.zero;d.sprint=state.StartsWith("Sprint");
    // Direction-Left, Right and Backward map to left, right and back, Jump states stand still, and
    // every other state moves forward.
    d.move=state.StartsWith("Direction")?(state.EndsWith("Left")?Vector3.left:state.EndsWith("Right")?Vector3.right:Vector3.back):(state.StartsWith("Jump")?Vector3.zero:Vector3.forward);
    if(state.StartsWith("Jump"))d.jumpSequenceStart=Time.time;
    // Direction clips last 1.3 s and the others 3 s. Names ending in "Side" use the side camera.
    yield return PreviewTest.Record("Focus-"+state,state.StartsWith("Direction")?1.3f:3f,b,v,state.EndsWith("Side"));
    d.jumpSequenceStart=-1;d.jump=false;
    d.move=Vector3.zero;d.sprint=false;yield return new WaitForSeconds(.35f);
   }
  }
  var pin=b.gameObject.AddComponent<EnemyPin>();PreviewTest.SetFoot(b,origin);
  foreach(var reaction in new[]{false,true})foreach(var speed in new[]{1f,2f}){
   // The Golem spawns 1.15 units forward, plus .65 to the right in revised mode.
   var enemy=new MasterSummon{masterPrefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/GolemMaster"),position=origin+Vector3.forward*1.15f+Vector3.right*(revised?.65f:0),rotation=((Quaternion.identity)),teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();yield return new WaitForSeconds(.5f);
   var body=enemy.GetBody();var model=body.modelLocator.modelTransform;
   // AI runs only in revised reaction runs, and in every other run the Golem is pinned instead.
   foreach(var ai in enemy.GetComponents<RoR2.CharacterAI.BaseAI>())ai.enabled=revised&&reaction;
   if(!revised||!reaction)body.gameObject.AddComponent<EnemyPin>();PreviewTest.SetFoot(body,origin+Vector3.forward*1.15f+Vector3.right*(revised?.65f:0));
   var damage=body.GetComponent<SetStateOnHurt>();if(damage){damage.canBeHitStunned=reaction;damage.canBeStunned=reaction;}
   foreach(var machine in body.GetComponents<EntityStateMachine>())if(machine.customName=="Body")machine.SetNextStateToMain();
   foreach(var rend in model.GetComponentsInChildren<Renderer>())rend.gameObject.layer=31;
   yield return new WaitForSeconds(.6f);b.baseAttackSpeed=speed;b.RecalculateStats();d.attack=true;d.stopAfter=3;
   // Duration shrinks with attack speed: 2.2/1+.3 = 2.5 s at speed 1 and 2.2/2+.3 = 1.4 s at speed
   // 2.
   yield return PreviewTest.Record("Focus-"+(revised?"InVolume":"Repro")+"-"+(reaction?"Reaction":"Stable")+"-"+speed,2.2f/speed+.3f,b,v);
   d.attack=false;yield return new WaitForSeconds(.3f);
   // Loss is max health minus current health, i.e. damage from the three attacks.
   Kit.Log("FOCUS_RESULT revised="+revised+" reactions="+reaction+" attackSpeed="+speed+" movementSpeed="+b.moveSpeed+" playerVelocity="+b.characterMotor.velocity+" loss="+(body.maxHealth-body.healthComponent.health));
   // Model, body and master are all removed so the next Golem starts fresh.
   UnityEngine.Object.Destroy(model.gameObject);NetworkServer.Destroy(body.gameObject);NetworkServer.Destroy(enemy.gameObject);yield return new WaitForSeconds(.3f);
  }
  UnityEngine.Object.Destroy(pin);UnityEngine.Object.Destroy(fixture);b.baseAttackSpeed=1;b.RecalculateStats();Kit.Log("FOCUS_DONE");
 }
}}
