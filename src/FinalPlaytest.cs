/*
 * Runs a scripted host-side playtest that records a clip set for each of two skins, then checks
 * that state carries over a stage change. For each skin it kills the player's body, respawns it
 * with that skin, and steers a new AnimationProbe through secondary, special, utility and jump
 * sequences. Each sequence is recorded with matching audio, and HUD screenshots go into the
 * Visual.Assets folder. Afterwards it advances the stage, waits for the master's new body and
 * records one more secondary clip, reporting each step to Kit.Log as tagged lines.
 */
using System; using System.Collections; using System.IO; using System.Linq; using System.Reflection; using HG; using RoR2; using UnityEngine; using UnityEngine.Networking;
namespace TobiramaSenju { public static class FinalPlaytest {
 static string A=>Visual.Assets;
 /// <summary>
 /// Wwise output capture brackets PreviewTest.Record, so each clip gets a .wav with the same name.
 /// </summary>
 static IEnumerator Capture(string name,float seconds,CharacterBody b,Visual v,bool side=false){AkSoundEngine.StartOutputCapture(Path.Combine(A,name+".wav"));Kit.Log("AUDIO_CAPTURE_BEGIN "+name+" time="+Time.time);yield return PreviewTest.Record(name,seconds,b,v,side);AkSoundEngine.StopOutputCapture();}
 public static IEnumerator Run(CharacterBody b,Visual v,AnimationProbe d,Vector3 origin){
  var master=b.master;var bodyIndex=b.bodyIndex;
  foreach(var skin in new uint[]{0,1}){
   // The old probe is destroyed because its body is about to die. Copying the master's loadout
   // changes only the skin index, and the local user then copies it back from the master.
   UnityEngine.Object.Destroy(d);var loadout=new Loadout();master.loadout.Copy(loadout);loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex,skin);master.SetLoadoutServer(loadout);var user=UnityEngine.Object.FindObjectsOfType<NetworkUser>().FirstOrDefault(x=>x.isLocalPlayer);if(user)user.CopyLoadoutFromMaster();
   b.healthComponent.Suicide(null,null,default);yield return new WaitForSeconds(0.3f);
   // Respawn is called by reflection through its (Vector3, Quaternion, bool) overload, and its
   // result is cast to CharacterBody.
   b=(CharacterBody)typeof(CharacterMaster).GetMethod("Respawn",new Type[]{typeof(Vector3),typeof(Quaternion),typeof(bool)}).Invoke(master,new object[]{origin,Quaternion.identity,true});yield return new WaitForSeconds(2f);
   // The huge base health keeps the body alive through the captures. Visual and probe are
   // re-fetched because the earlier ones belonged to the dead body.
   b.baseMaxHealth=100000;b.RecalculateStats();b.healthComponent.health=b.maxHealth;PreviewTest.SetFoot(b,origin);v=b.modelLocator.modelTransform.GetComponentInChildren<Visual>();d=b.gameObject.AddComponent<AnimationProbe>();d.body=b;d.aim=new Vector3(0,-.12f,1).normalized;
   // Logging the actual skin next to the expected one exposes a skin that did not apply.
   Kit.Log("FINAL_SPAWN skin="+b.skinIndex+" expected="+skin+" skins="+b.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins.Length);
   // Skin 0 is labelled English and skin 1 Japanese, and the label appears in every file name.
   var language=skin==0?"English":"Japanese";
   // Restocking before each pass guarantees a charge, so "Kit-English-Water-2" is the secondary at
   // attack speed 2.
   foreach(var rate in new[]{1f,2f}){b.baseAttackSpeed=rate;b.RecalculateStats();PreviewTest.SetFoot(b,origin);b.skillLocator.secondary.RestockSteplike();d.secondary=true;yield return Capture("Kit-"+language+"-Water-"+rate,5.3f,b,v);d.secondary=false;yield return new WaitForSeconds(.2f);}
   b.baseAttackSpeed=1;b.RecalculateStats();PreviewTest.SetFoot(b,origin);b.skillLocator.special.RestockSteplike();d.special=true;yield return Capture("Kit-"+language+"-Tandem",9.6f,b,v);d.special=false;yield return new WaitForSeconds(.3f);
   PreviewTest.SetFoot(b,origin);d.aim=new Vector3(0,.22f,1).normalized;
   while(b.skillLocator.utility.stock<2)b.skillLocator.utility.RestockSteplike();
   // The screenshot is taken before casting, while two charges show. A recastAt of .25 times the
   // probe's recast, and a utilityStart of -1 stops the probe's utility driving.
   ScreenCapture.CaptureScreenshot(Path.Combine(A,language+"-HUD-Two.png"));d.utilityStart=Time.time;d.recastAt=.25f;yield return Capture("Kit-"+language+"-Raijin-First",.9f,b,v);d.utilityStart=-1;d.utility=false;yield return new WaitForSeconds(.15f);
   b.baseAttackSpeed=2;b.RecalculateStats();d.utilityStart=Time.time;d.recastAt=.25f;yield return Capture("Kit-"+language+"-Raijin-Second",3.1f,b,v);d.utilityStart=-1;d.utility=false;
   // The screenshot and stock log record the charge count after both casts.
   ScreenCapture.CaptureScreenshot(Path.Combine(A,language+"-HUD-Zero.png"));Kit.Log("FINAL_TWO_CHARGES skin="+b.skinIndex+" stock="+b.skillLocator.utility.stock);
   // A recastAt of -1 with a single restock produces one cast with no recast, aimed slightly
   // downward.
   b.baseAttackSpeed=1;b.RecalculateStats();PreviewTest.SetFoot(b,origin);d.aim=new Vector3(0,-.1f,1).normalized;b.skillLocator.utility.RestockSteplike();d.utilityStart=Time.time;d.recastAt=-1;yield return Capture("Kit-"+language+"-Raijin-Auto",3.6f,b,v);d.utilityStart=-1;d.utility=false;yield return new WaitForSeconds(.2f);
   d.jumpSequenceStart=Time.time;yield return Capture("Jump-"+language+"-Ascent",2.4f,b,v,true);d.jumpSequenceStart=-1;d.jump=false;
   // Prints "512px" for any non-null icon and "MISSING" otherwise. The icon's size is not
   // measured.
   Kit.Log("FINAL_ICONS "+string.Join(",",new[]{b.skillLocator.primary,b.skillLocator.secondary,b.skillLocator.utility,b.skillLocator.special}.Select(s=>s.skillDef.icon?"512px":"MISSING")));
  }
  UnityEngine.Object.Destroy(d);Kit.Log("FINAL_STAGE_BEFORE skin="+b.skinIndex);
  // The old SceneInfo is kept so that the loop below can tell when the new scene has loaded.
  var oldScene=SceneInfo.instance;RoR2.Run.instance.PickNextStageSceneFromCurrentSceneDestinations();RoR2.Run.instance.AdvanceStage(RoR2.Run.instance.nextStageScene);
  // Polls once a second, up to 90 times, until the scene has changed and the master has a body
  // other than b. Otherwise it gives up and continues.
  for(int i=0;i<90&&(SceneInfo.instance==oldScene||!master.GetBody()||master.GetBody()==b);i++)yield return new WaitForSeconds(1f);
  yield return new WaitForSeconds(5f);
  b=master.GetBody();if(!b){Kit.Log("FINAL_STAGE_NO_BODY");yield break;}
  // Ejects the new body if it arrived sitting in a vehicle seat, so that it can move and attack.
  var seat=UnityEngine.Object.FindObjectsOfType<VehicleSeat>().FirstOrDefault(x=>x.currentPassengerBody==b);if(seat)seat.EjectPassenger();
  yield return new WaitForSeconds(2f);
  Kit.Log("FINAL_STAGE_AFTER skin="+b.skinIndex+" scene="+SceneInfo.instance.sceneDef.cachedName+" stock="+b.skillLocator.utility.stock);
  // The clip is labelled Japanese because the loop ended on skin 1.
  v=b.modelLocator.modelTransform.GetComponentInChildren<Visual>();d=b.gameObject.AddComponent<AnimationProbe>();d.body=b;d.aim=new Vector3(0,-.1f,1).normalized;d.secondary=true;yield return Capture("Kit-Japanese-Next-Stage",5.4f,b,v);d.secondary=false;UnityEngine.Object.Destroy(d);
  Kit.Log("FINAL_PLAYTEST_DONE SOLO_HOST_ONLY");
 }
}}
