/*
 * Drives the kit's visuals and a scripted playtest. WaterWake pools trail renderers, and
 * TobiEffect animates networked effect prefabs according to their `kind`. Effects share static
 * state: a counter caps concurrent bursts, and a dictionary keyed by owner and `genericUInt` lets
 * a kind-5 effect end the matching kind-4 field. PolishPlaytest is a coroutine that records
 * movement clips, then measures frame times and damage against a pinned enemy. ArmLoopProbe writes
 * arm rotation deltas to CSV, and PolishPerf logs frame-time percentiles from an offscreen camera
 * that renders only layer 31.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using BepInEx;
using RoR2;
using R2API;
using RoR2.Networking;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
namespace TobiramaSenju {
/// <summary>
/// Rent hands out an active wake, Follow moves it and turns emission on, and Release stops
/// emission. A quarter second later, Update clears the trail, deactivates the wake and returns it
/// to the pool.
/// </summary>
public class WaterWake:MonoBehaviour {
 static readonly Queue<WaterWake> pool=new Queue<WaterWake>();
 static int live; TrailRenderer trail;float until;bool following;
 /// <summary>
 /// Unity's overloaded `!w` treats destroyed objects as null, so pooled entries destroyed since
 /// release are skipped.
 /// </summary>
 public static WaterWake Rent(){WaterWake w=null;while(pool.Count>0&&!w)w=pool.Dequeue();
   // `live` counts every created wake, pooled or in use, and drops only in OnDestroy. Once 16
   // exist and the pool is empty, Rent returns null.
   if(!w){ if(live>=16)return null;var g=new GameObject("Tobirama pooled water wake");w=g.AddComponent<WaterWake>();w.trail=g.AddComponent<TrailRenderer>();w.trail.sharedMaterial=KitVfx.glow;w.trail.time=.22f;w.trail.widthCurve=new AnimationCurve(new Keyframe(0,1.275f),new Keyframe(.45f,.72f),new Keyframe(1,0));w.trail.startColor=new Color(.35f,.82f,.94f,.5f);w.trail.endColor=Color.clear;w.trail.minVertexDistance=.12f;live++;}
   // Layer 31 during preview puts the trail in view of cameras that cull to that layer only, such
   // as PolishPerf's.
   w.gameObject.layer=PreviewTest.Active?31:0;w.gameObject.SetActive(true);w.trail.Clear();w.trail.emitting=false;w.following=true;return w;}
 public void Follow(Vector3 p){transform.position=p;trail.emitting=true;}
 /// <summary>
 /// The 0.25 s delay outlasts the 0.22 s trail time, so the tail fades before it is cleared.
 /// </summary>
 public void Release(){following=false;trail.emitting=false;until=Time.time+.25f;}
 /// <summary>
 /// Deactivating stops Update, so a released wake is enqueued only once per release.
 /// </summary>
 void Update(){if(!following&&Time.time>=until){trail.Clear();gameObject.SetActive(false);pool.Enqueue(this);}}
 void OnDestroy(){live--;}
}
public class TobiEffect:MonoBehaviour {
 public int kind; bool initialized,counted;
 public static int PeakBursts;
 static int activeBursts;
 static readonly Dictionary<string,TobiEffect> fields=new Dictionary<string,TobiEffect>();
 public static int ActiveFields=>fields.Count;
 /// <summary>
 /// OnEnable resets the per-use state, so a pooled instance re-reads its EffectData on the next
 /// Update.
 /// </summary>
 void OnEnable(){if(PreviewTest.Active)foreach(var d in GetComponentsInChildren<Renderer>(true))d.gameObject.layer=31;initialized=false;born=Time.time;decor=0;nextBurst=0;}
 /// <summary>
 /// The entry is removed only if it still points to this instance, so an older field never
 /// unregisters a newer one with the same key.
 /// </summary>
 void OnDisable(){ if(counted){activeBursts--;counted=false;}if(key!=null&&fields.ContainsKey(key)&&fields[key]==this)fields.Remove(key);key=null;}
 void End(){foreach(var q in GetComponentsInChildren<ParticleSystem>(true))q.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var h=GetComponent<EffectManagerHelper>();if(h&&h.OwningPool!=null)h.ReturnToPool();else Destroy(gameObject);} float born,scale,nextBurst;EffectData data;CharacterBody owner;string key;int decor;
 void Update(){if(!initialized){var c=GetComponent<EffectComponent>();if(!c||c.effectData==null)return;
   // For example, owner instance ID 1234 and genericUInt 7 give key "1234:7", and with no owner
   // the key is "0:7". Kind 1 is refused once 40 bursts are active. Kind 5 ends the field with its
   // key and then itself.
   if(kind==1){ if(activeBursts>=40){End();return;}counted=true;activeBursts++;PeakBursts=Mathf.Max(PeakBursts,activeBursts);}   data=c.effectData;scale=data.scale;var g=data.ResolveNetworkedObjectReference();owner=g?g.GetComponent<CharacterBody>():null;key=(owner?owner.GetInstanceID():0).ToString()+":"+data.genericUInt;initialized=true;born=Time.time;if(kind==4)fields[key]=this;if(kind==5){if(fields.TryGetValue(key,out var f))f.End();End();return;}if(kind!=4)PolishEffects.Burst(gameObject,kind,kind==3?2.1f:scale);Kit.Log("FX_INIT kind="+kind+" at="+transform.position);}
  float t=Time.time-born;
  // Field age is measured from `genericFloat` on the run's fixed clock, not from local spawn time.
  // The first 128 children are shown: 3 before 0.5 s, then 12 plus 30 per second (t=1 gives 27).
  // They lie on a golden-angle spiral whose square-root radius fills the disc evenly, and during
  // the first half second they slide in from `data.start`.
  if(kind==4){t=Mathf.Max(0,Run.FixedTimeStamp.now.t-data.genericFloat);if(!owner||!owner.healthComponent.alive){End();return;}float warn,burst;PolishEffects.Timing(data.color,out warn,out burst);float p=Mathf.Clamp01((t-warn)/Mathf.Max(.1f,burst));int l=t<.5f?3:Mathf.Clamp(12+Mathf.FloorToInt((t-.5f)*30f),3,128);for(int i=0;i<128;i++){var s=transform.GetChild(i);s.gameObject.SetActive(i<l);float a=i*2.399963f;float rad=scale*.86f*Mathf.Sqrt((i+.5f)/128f);Vector3 q=new Vector3(Mathf.Cos(a)*rad,.45f+i*17%11*.96f+Mathf.Sin(t*6+i)*.22f,Mathf.Sin(a)*rad);if(t<.5f)q=Vector3.Lerp(data.start-transform.position,q,t/.5f);s.localPosition=q;s.localRotation=Quaternion.Euler(65+Mathf.Sin(t*8+i)*35,a*Mathf.Rad2Deg+t*160,i*37);}
    // During the burst window, explosions spawn at intervals shrinking from 0.1 s to 0.045 s as p
    // goes from 0 to 1, up to 96 of them. Heights step through four levels (decor%4), and every
    // even step adds a smaller explosion rotated by 1.65 rad.
    if(t>=warn&&t<warn+burst&&t>=nextBurst&&decor<96){float a=decor*2.399963f;float rr=scale*Mathf.Lerp(.35f,.65f,p);float py=.6f+decor%4*2.5333333f*Mathf.Lerp(.65f,1f,p);Vector3 o=transform.position+new Vector3(Mathf.Cos(a)*rr,py,Mathf.Sin(a)*rr);EffectManager.SpawnEffect(KitVfx.explosion,new EffectData{origin=o,scale=scale*Mathf.Lerp(.26f,.36f,p)*(1+.15f*Mathf.Sin(decor*3.7f))},false);if((decor&1)==0){float a2=a+1.65f;float py2=.6f+(decor+2)%4*2.5333333f*Mathf.Lerp(.65f,1f,p);EffectManager.SpawnEffect(KitVfx.explosion,new EffectData{origin=transform.position+new Vector3(Mathf.Cos(a2)*rr,py2,Mathf.Sin(a2)*rr),scale=scale*Mathf.Lerp(.16f,.23f,p)},false);}decor++;nextBurst=t+Mathf.Lerp(.1f,.045f,p);}
    // The field ends 0.95 s after its burst window, or at 60 s regardless.
    if(t>warn+burst+.95f||t>60)End();return;}
  // Mass sheets reach full width at 0.23 s. Their height shrinks between 0.18 s and 0.73 s, and
  // they hide at 0.73 s.
  if(kind==0){float bloom=Mathf.Clamp01(t/.23f),detach=1-Mathf.Clamp01((t-.18f)/.55f);for(int m=0;m<8;m++){var s=transform.Find("MassSheet"+m);s.gameObject.SetActive(t<.73f);s.localScale=new Vector3(scale*bloom*(.88f+.08f*Mathf.Sin(m)),scale*(.38f+.62f*bloom)*detach,scale*bloom);}}
  // Each sheet is a 12-point arc whose length grows to the radius by 0.44 s and whose height
  // flattens by 1.1 s. Kind 0 uses 12 sheets at `scale`, kind 3 uses 7 at radius 2. The ring stays
  // at full scale for kind 6; for other kinds it grows from 0.1 over 0.4 s and hides at 0.5 s.
  if(kind==0||kind==3){float radius=kind==0?scale:2f;int sheets=kind==0?12:7;for(int i=0;i<sheets;i++){var c=transform.Find("Sheet"+i);var l=c.GetComponent<LineRenderer>();float a=i*Mathf.PI*2/sheets,m=radius*Mathf.Clamp01(t/.44f),f=1-Mathf.Clamp01((t-.2f)/.55f);l.widthMultiplier=(kind==0?.06f:.1f)*radius*f;c.gameObject.SetActive(t<.76f);for(int k=0;k<12;k++){float s=k/11f,h=m*s;l.SetPosition(k,new Vector3(Mathf.Cos(a)*h,Mathf.Sin(s*Mathf.PI)*radius*(.22f+.08f*(i%3))*(1-Mathf.Clamp01(t/1.1f)),Mathf.Sin(a)*h));}}}   var ring=transform.Find("Ring");if(ring){ring.gameObject.SetActive(kind==6||t<.5f);   ring.localScale=Vector3.one*(kind==6?scale:Mathf.Lerp(.1f,kind==3?2f:scale,Mathf.Clamp01(t/.4f)));var l=ring.GetComponent<LineRenderer>();l.widthMultiplier=(kind==0?.24f:.1f)*(1-Mathf.Clamp01(t/.6f));}
  if(t>(kind==6?.65f:1.2f))End();}
}
/// <summary>
/// A marker file POLISH_BEFORE selects the "Before" pass, and FX_ONLY skips the motion recordings.
/// The coroutine ends by quitting the application.
/// </summary>
public static class PolishPlaytest {
 /// <summary>
 /// Clears all probe input and puts the body at `p` with zero velocity, so every recording starts
 /// from the same state.
 /// </summary>
 static void Reset(CharacterBody b,AnimationProbe d,Vector3 p){d.move=Vector3.zero;d.jump=d.secondary=d.attack=d.sprint=false;d.jumpSequenceStart=-1;d.sprintSequenceStart=-1;d.aim=Vector3.forward;PreviewTest.SetFoot(b,p);b.characterMotor.velocity=Vector3.zero;}
 public static IEnumerator Run(CharacterBody b,Visual v,AnimationProbe d,Vector3 origin){
   bool before=File.Exists(Path.Combine(Visual.Assets,"POLISH_BEFORE"));string name=before?"Before":"After";
   // With zero crit chance, the measured damage is not randomised by crits.
   b.baseCrit=0;b.RecalculateStats();
   var arms=((Component)b).gameObject.AddComponent<ArmLoopProbe>();arms.visual=v;
   var motions=File.Exists(Path.Combine(Visual.Assets,"FX_ONLY"))?new string[0]:new[]{"Walk","Run","Sprint"};
   for(int m=0;m<motions.Length;m++){var motion=motions[m];
     Reset(b,d,origin);
     yield return new WaitForSeconds(.4f);
     d.move=Vector3.forward*(motion=="Walk"?.16f:1);d.sprint=motion=="Sprint";
     yield return PreviewTest.Record("Polish-"+name+"-"+motion+"-Side",before?3.2f:5.2f,b,v,true);
     Reset(b,d,origin);yield return new WaitForSeconds(.3f);
   }
   // Only the "After" pass records the transitions, the backward and sideways moves, the jump and
   // the combo.
   if(!before&&!File.Exists(Path.Combine(Visual.Assets,"FX_ONLY"))){Reset(b,d,origin);d.move=Vector3.forward;d.sprintSequenceStart=Time.time;yield return PreviewTest.Record("Polish-After-Transitions-Gameplay",4.3f,b,v,false);d.sprintSequenceStart=-1;
   foreach(var direction in new[]{"Backward","Left","Right"}){Reset(b,d,origin);d.move=direction=="Left"?Vector3.left:direction=="Right"?Vector3.right:Vector3.back;yield return PreviewTest.Record("Polish-After-"+direction,1.8f,b,v,true);}
   Reset(b,d,origin);yield return new WaitForSeconds(.3f);d.jumpSequenceStart=Time.time;yield return PreviewTest.Record("Polish-After-Jump-Fall",2.4f,b,v,true);
   Reset(b,d,origin);yield return new WaitForSeconds(.3f);
   d.attack=true;d.stopAfter=3;yield return PreviewTest.Record("Polish-After-Combo",1.8f,b,v,false);}
   Reset(b,d,origin);yield return new WaitForSeconds(.6f);
   // Arm rows are flushed before the probe is removed, and the idle frame-time mark covers 2 s.
   arms.Flush(name);UnityEngine.Object.Destroy(arms);var perf=((Component)b).gameObject.AddComponent<PolishPerf>();perf.Setup(origin);yield return new WaitForSeconds(2);perf.Mark(name+"-Idle");
   var summon=new MasterSummon{masterPrefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),position=origin+Vector3.forward*14,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();yield return new WaitForSeconds(.3f);
   // With AI disabled, 10000 health, no regen and a pin, the enemy's health loss measures the
   // tandem damage directly.
   var e=summon.GetBody();foreach(var a in ((Component)summon).GetComponents<RoR2.CharacterAI.BaseAI>())a.enabled=false;e.baseMaxHealth=10000;e.baseRegen=0;e.RecalculateStats();e.healthComponent.health=1e4f;PreviewTest.SetFoot(e,origin+Vector3.forward*14);e.characterMotor.velocity=Vector3.zero;((Component)e).gameObject.AddComponent<EnemyPin>();
   // The enemy's renderers go to layer 31 so the perf camera draws them. Clearing the samples
   // first makes the Tandem mark cover only the 8.8 s of the TagSequence.
   foreach(var r in ((Component)e.modelLocator.modelTransform).GetComponentsInChildren<Renderer>())r.gameObject.layer=31;var start=e.healthComponent.health;perf.Clear();var seq=((Component)b).gameObject.AddComponent<TagSequence>();seq.Init(b,origin+Vector3.forward*14);yield return new WaitForSeconds(8.8f);perf.Mark(name+"-Tandem");Kit.Log("POLISH_TANDEM "+name+" damage="+(start-e.healthComponent.health)+" coefficient="+KitTuning.TagDamage.Value+" pulses="+KitTuning.TagPulses.Value+" interval="+KitTuning.TagInterval.Value+" radius="+KitTuning.TagRadius.Value+" proc="+KitTuning.TagProc.Value+" activeFields="+TobiEffect.ActiveFields+" peakBursts="+TobiEffect.PeakBursts);UnityEngine.Object.Destroy(perf);
   // The cast goes through the state machine named "Weapon"; `First` throws if there is none.
   yield return new WaitForSeconds(1.5f);d.aim=new Vector3(0,-.1f,1).normalized;var weapon=((Component)b).GetComponents<EntityStateMachine>().First(x=>x.customName=="Weapon");weapon.SetNextState(new TandemCast());yield return PreviewTest.Record("Kit-Polish-"+name+"-Tandem",9.8f,b,v,false);
   yield return new WaitForSeconds(1.5f);Kit.Log("POLISH_DONE "+name+" fields="+TobiEffect.ActiveFields+" sequences="+((Component)b).GetComponents<TagSequence>().Length);UnityEngine.Object.Destroy(d);Application.Quit();
 }
}
/// <summary>
/// Logs one row per frame: clip, clip time, and how far upper_arm.R and shoulder.R rotated since
/// the previous frame. Both deltas are 0 on a frame where the clip changes.
/// </summary>
public class ArmLoopProbe:MonoBehaviour {
 public Visual visual;readonly List<string> rows=new List<string>{"time,clip,cliptime,upperArmDegrees,clavicleDegrees,dt"};
 Quaternion previous,shoulder;string last;float entered;
 void LateUpdate(){if(!visual)return;var u=visual.bones.First(x=>x.name=="upper_arm.R");var c=visual.bones.First(x=>x.name=="shoulder.R");
  bool same=last==visual.current;if(!same)entered=Time.time;rows.Add(Time.time+","+visual.current+","+visual.player[visual.current].time+","+(same?Quaternion.Angle(previous,u.rotation):0)+","+(same?Quaternion.Angle(shoulder,c.rotation):0)+","+Time.deltaTime);previous=u.rotation;shoulder=c.rotation;last=visual.current;}
 /// <summary>
 /// Writes the header and every collected row to ArmLoops-&lt;label&gt;.csv under Visual.Assets.
 /// </summary>
 public void Flush(string label){File.WriteAllLines(Path.Combine(Visual.Assets,"ArmLoops-"+label+".csv"),rows);}
}
/// <summary>
/// Collects unscaled frame times in milliseconds while an extra 1280x720 deferred camera renders
/// layer 31, adding field-effect rendering cost to the measured frames.
/// </summary>
public class PolishPerf:MonoBehaviour {
 List<float> times=new List<float>();Camera camera;RenderTexture rt;
 /// <summary>
 /// Mask 0x80000000 is bit 31, so the camera draws only objects on layer 31.
 /// </summary>
 public void Setup(Vector3 origin){var o=new GameObject("Polish performance field camera");camera=o.AddComponent<Camera>();rt=new RenderTexture(1280,720,24);camera.targetTexture=rt;camera.cullingMask=unchecked((int)0x80000000);camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=new Color(.16f,.2f,.24f);camera.fieldOfView=40;camera.renderingPath=RenderingPath.DeferredShading;camera.transform.position=origin+new Vector3(28,14,-6);camera.transform.LookAt(origin+new Vector3(0,6,8));}
 void OnDestroy(){if(camera)Destroy(camera.gameObject);if(rt)Destroy(rt);}
 void Update(){times.Add(Time.unscaledDeltaTime*1000);}public void Clear(){times.Clear();}
 /// <summary>
 /// Percentiles are read by index from the sorted samples: with 100 frames, the median is index 50
 /// and p95 is index 95. Samples are cleared after each mark.
 /// </summary>
 public void Mark(string label){var values=times.OrderBy(x=>x).ToArray();Kit.Log("POLISH_PERF "+label+" frames="+values.Length+" medianMs="+values[values.Length/2]+" p95Ms="+values[(int)(values.Length*.95f)]+" maxMs="+values.Last());Clear();}
}
}
