/*
 * Drives one character through the kit as a coroutine: it writes inputs into an AnimationProbe,
 * records each scenario with PreviewTest.Record, and logs stocks, positions, anchors and tag
 * counts through Kit.Log. Most scenarios begin with Ready, which clears probe inputs and refills
 * stocks, and Place, which resets the caster and targets, so no scenario inherits another's inputs
 * or charges. Walls from Wall are destroyed after their scenario, and attack speed changes are
 * undone with RecalculateStats before later steps.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju{
 public static class KitPlaytest{
  /// <summary>
  /// Returns an invisible cube collider on the world layer. A visible copy with no collider sits on
  /// layer 31 as its child, so destroying the returned object removes both.
  /// </summary>
  static GameObject Wall(Vector3 p,Vector3 size){var v=GameObject.CreatePrimitive(PrimitiveType.Cube);v.name="Isolated kit test wall";v.layer=LayerIndex.world.intVal;v.transform.position=p;v.transform.localScale=size;v.GetComponent<Renderer>().enabled=false;var r=Object.Instantiate(v);Object.Destroy(r.GetComponent<Collider>());r.layer=31;r.GetComponent<Renderer>().enabled=true;r.transform.SetParent(v.transform,true);return v;}
  /// <summary>
  /// Target i goes to x=(i-1)*1.3 at depth z, except the fourth, which goes 4 m behind: i=0 gives
  /// x=-1.3, and i=3 gives x=2.6, z=-4. Target health is refilled to 10000 every time.
  /// </summary>
  static void Place(CharacterBody b,List<CharacterBody> targets,Vector3 origin,float z){
   PreviewTest.SetFoot(b,origin);b.characterMotor.velocity=Vector3.zero;
   for(int i=0;i<targets.Count;i++){PreviewTest.SetFoot(targets[i],origin+new Vector3((i-1)*1.3f,0,i==3?-4:z));targets[i].characterMotor.velocity=Vector3.zero;targets[i].healthComponent.health=10000;}
   // Applies the moved transforms to physics at once, so the next physics queries see the new
   // positions.
   Physics.SyncTransforms();
  }
  /// <summary>
  /// Resets every scripted input except move, which callers zero themselves. It then refills
  /// stocks: utility is restocked until full, while secondary and special are restocked once each.
  /// </summary>
  static void Ready(CharacterBody b,AnimationProbe target){
   target.special=target.attack=target.secondary=target.utility=false;target.utilityStart=-1;target.recastAt=-1;target.aim=Vector3.forward;
   b.skillLocator.secondary.RestockSteplike();while(b.skillLocator.utility.stock<b.skillLocator.utility.maxStock)b.skillLocator.utility.RestockSteplike();b.skillLocator.special.RestockSteplike();
  }
  public static IEnumerator Run(CharacterBody b,Visual v,AnimationProbe target,List<CharacterBody> targets,Vector3 origin){
   Ready(b,target);Place(b,targets,origin,12);yield return new WaitForSeconds(.5f);
   // Each evasion holds a 0.6 move input for 1.2 s.
   target.move=Vector3.back*.6f;yield return PreviewTest.Record("Kit-Evasion-Back",1.2f,b,v,true);
   target.move=Vector3.left*.6f;yield return PreviewTest.Record("Kit-Evasion-Left",1.2f,b,v,false);
   target.move=Vector3.right*.6f;yield return PreviewTest.Record("Kit-Evasion-Right",1.2f,b,v,false);
   target.move=Vector3.zero;yield return new WaitForSeconds(.3f);
   // baseAttackSpeed only takes effect after RecalculateStats; the casts run at 1 and then 2.
   foreach(float speed in new[]{1f,2f}){
    Ready(b,target);Place(b,targets,origin,12);b.baseAttackSpeed=speed;b.RecalculateStats();
    yield return new WaitForSeconds(.2f);target.secondary=true;yield return PreviewTest.Record("Kit-Water-"+speed,2.3f,b,v,false);target.secondary=false;
    yield return new WaitForSeconds(.3f);
   }
   b.baseAttackSpeed=1f;b.RecalculateStats();Ready(b,target);Place(b,targets,origin,12);
   // An 8 m wide wall 5 m ahead puts terrain between the caster and targets at z=12.
   var wall=Wall(origin+new Vector3(0,1.5f,5),new Vector3(8,4,.4f));
   yield return new WaitForSeconds(.2f);target.secondary=true;yield return PreviewTest.Record("Kit-Water-Wall",2,b,v,false);target.secondary=false;Object.Destroy(wall);
   yield return new WaitForSeconds(.3f);
   // This wall is only 0.45 m in front of the core, so the cast starts against terrain.
   Ready(b,target);Place(b,targets,origin,12);wall=Wall(b.corePosition+Vector3.forward*.45f,new Vector3(5,4,.2f));
   yield return new WaitForSeconds(.2f);target.secondary=true;yield return PreviewTest.Record("Kit-Water-CloseWall",1.5f,b,v,false);target.secondary=false;Object.Destroy(wall);
   yield return new WaitForSeconds(.3f);
   Ready(b,target);Place(b,targets,origin,12);b.baseAttackSpeed=2;b.RecalculateStats();yield return new WaitForSeconds(.3f);
   target.utility=true;yield return PreviewTest.Record("Raijin-DoubleSpeed",1.2f,b,v,false);target.utility=false;
   b.baseAttackSpeed=1;b.RecalculateStats();yield return new WaitForSeconds(.3f);
   Ready(b,target);Place(b,targets,origin,12);yield return new WaitForSeconds(.3f);
   target.utility=true;yield return PreviewTest.Record("Raijin-Swipe-Auto-Held",2,b,v,false);target.utility=false;
   Kit.Log("TEST auto held position="+(b.footPosition-origin)+" stock="+b.skillLocator.utility.stock);
   yield return new WaitForSeconds(.4f);
   // Timed recasts set utilityStart to now and recastAt to 0.35, then 0.75, with targets moved out
   // to z=45 and then z=60.
   Ready(b,target);Place(b,targets,origin,45);yield return new WaitForSeconds(.3f);
   target.utilityStart=Time.time;target.recastAt=.35f;yield return PreviewTest.Record("Kit-Raijin-Early",1.7f,b,v,false);target.utilityStart=-1;target.utility=false;
   Kit.Log("TEST early position="+(b.footPosition-origin)+" stock="+b.skillLocator.utility.stock);
   yield return new WaitForSeconds(.4f);
   Ready(b,target);Place(b,targets,origin,60);yield return new WaitForSeconds(.3f);
   target.utilityStart=Time.time;target.recastAt=.75f;yield return PreviewTest.Record("Kit-Raijin-Late-Recast",1.8f,b,v,false);target.utilityStart=-1;target.utility=false;
   Kit.Log("TEST late recast position="+(b.footPosition-origin)+" stock="+b.skillLocator.utility.stock);
   yield return new WaitForSeconds(.4f);
   // Starts 5 m up, with aim tilted slightly upward and a recastAt of 0.24.
   Ready(b,target);Place(b,targets,origin,45);PreviewTest.SetFoot(b,origin+Vector3.up*5);
   yield return new WaitForSeconds(.1f);target.aim=new Vector3(0,.2f,1).normalized;target.utilityStart=Time.time;target.recastAt=.24f;yield return PreviewTest.Record("Kit-Raijin-Buffered-Air",1.7f,b,v,false);target.utilityStart=-1;target.utility=false;
   yield return new WaitForSeconds(.4f);
   // A 30 m by 12 m wall 4 m ahead sits between origin and the teleport point 8 m ahead. Teleport
   // is called directly and its return value is logged.
   Ready(b,target);Place(b,targets,origin,12);wall=Wall(origin+new Vector3(0,2,4),new Vector3(30,12,1));yield return new WaitForSeconds(.2f);
   var invalid=Kit.Runtime(b).Teleport(origin+Vector3.forward*8,Vector3.forward);Kit.Log("TEST forbidden wall arrival accepted="+invalid);Object.Destroy(wall);
   yield return new WaitForSeconds(.3f);
   // Holding utility for 4.1 s runs past the default 3 s AnchorLife, and the log shows whether an
   // anchor remains.
   Ready(b,target);Place(b,targets,origin,45);target.aim=new Vector3(0,.8f,1).normalized;target.utility=true;yield return PreviewTest.Record("Kit-Raijin-Expiry",4.1f,b,v,false);target.utility=false;
   Kit.Log("TEST expiry anchor="+(Kit.Runtime(b).anchor!=null));
   yield return new WaitForSeconds(.4f);
   Ready(b,target);Place(b,targets,origin,65);yield return new WaitForSeconds(.4f);
   // The screenshot is taken right after Ready refilled utility to maxStock.
   Kit.Log("CHARGE_TEST begin stock="+b.skillLocator.utility.stock+" max="+b.skillLocator.utility.maxStock);ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Visual.Assets,"HUD-TwoCharges.png"));
   target.aim=new Vector3(0,.25f,1).normalized;target.utilityStart=Time.time;target.recastAt=.7f;yield return PreviewTest.Record("Kit-Charges-First-Recast",1.6f,b,v,false);target.utilityStart=-1;target.utility=false;
   Kit.Log("CHARGE_TEST after_recast stock="+b.skillLocator.utility.stock);yield return new WaitForSeconds(.3f);
   // The second charge is spent without Ready, from 5 m up, so the logged stock reflects both
   // uses.
   PreviewTest.SetFoot(b,b.footPosition+Vector3.up*5);b.characterMotor.velocity=Vector3.zero;
   target.utilityStart=Time.time;target.recastAt=.65f;yield return PreviewTest.Record("Kit-Charges-Second-Air",1.5f,b,v,false);target.utilityStart=-1;target.utility=false;
   Kit.Log("CHARGE_TEST second_air stock="+b.skillLocator.utility.stock+" anchor="+(Kit.Runtime(b).anchor!=null));ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Visual.Assets,"HUD-ZeroCharges.png"));
   // 19 s covers two sequential recharges at the default 9 s RaijinCooldown, which take 18 s.
   yield return PreviewTest.Record("Kit-Charges-Recharge",19,b,v,false);Kit.Log("CHARGE_TEST recharged stock="+b.skillLocator.utility.stock);
   b.inventory.GiveItem(RoR2Content.Items.UtilitySkillMagazine,1);b.RecalculateStats();yield return new WaitForSeconds(.3f);Kit.Log("CHARGE_ITEM max="+b.skillLocator.utility.maxStock+" interval="+b.skillLocator.utility.finalRechargeInterval);
   b.inventory.RemoveItem(RoR2Content.Items.UtilitySkillMagazine.itemIndex,1);b.RecalculateStats();yield return new WaitForSeconds(.3f);
   foreach(float speed in new[]{1f,2f}){
    Ready(b,target);Place(b,targets,origin,14);b.baseAttackSpeed=speed;b.RecalculateStats();target.aim=(origin+Vector3.forward*14-b.inputBank.aimOrigin).normalized;
    // 8.7 s spans the default schedule at speed 1: release at 0.6 s, the first pulse 1 s later, 20
    // more pulses 0.3 s apart, then cleanup 0.85 s after, for about 8.45 s in all.
    yield return new WaitForSeconds(.3f);target.special=true;yield return PreviewTest.Record("Kit-Tags-"+speed,8.7f,b,v,false);target.special=false;
    Kit.Log($"TEST tags active={Kit.Runtime(b).tags.Count} stock={b.skillLocator.special.stock}");yield return new WaitForSeconds(.4f);
   }
   b.baseAttackSpeed=1;b.RecalculateStats();Ready(b,target);Place(b,targets,origin,14);
   // At speed 1 the tags release at 0.6 s, so interrupting at 0.85 s falls before the 1.3 s
   // completion. There TandemCast.OnExit cancels the released field.
   target.aim=(origin+Vector3.forward*14-b.inputBank.aimOrigin).normalized;target.special=true;yield return new WaitForSeconds(.85f);
   // First throws if no state machine is named Weapon.
   var body=b.GetComponents<EntityStateMachine>().First(x=>x.customName=="Weapon");body.SetNextStateToMain();target.special=false;yield return new WaitForSeconds(.3f);
   Kit.Log("TEST tag interruption active="+Kit.Runtime(b).tags.Count);
   Ready(b,target);Place(b,targets,origin,45);target.utility=true;yield return new WaitForSeconds(.08f);body=b.GetComponents<EntityStateMachine>().First(x=>x.customName=="Weapon");body.SetNextStateToMain();target.utility=false;yield return new WaitForSeconds(.3f);Kit.Log("TEST anchor interruption anchor="+(Kit.Runtime(b).anchor!=null));
   Ready(b,target);target.utility=true;yield return new WaitForSeconds(.36f);
   // A TagSequence is added directly and the body is then killed. On its next server tick the
   // sequence cancels itself because its owner is not alive, and the log counts what remains.
   var field=b.gameObject.AddComponent<TagSequence>();field.Init(b,origin+Vector3.forward*14);b.healthComponent.Suicide(null,null,default);
   yield return new WaitForSeconds(.5f);Kit.Log("TEST death fields="+TobiEffect.ActiveFields+" flights="+NetworkServer.objects.Values.Count(x=>x&&x.GetComponent<TobiFlight>())+" tags="+b.GetComponents<TagSequence>().Length);
   yield return PreviewTest.Record("Kit-Death-Cleanup",1,b,v,false);
   Kit.Log("EFFECT_BUDGET peakExplosionInstances="+TobiEffect.PeakBursts);
   Kit.Log("TEST COMPLETE SOLO_HOST_ONLY");
  }
 }
}
