/*
 * Plays this character's sounds and visual follow-ups on every client, and also builds icon
 * sprites, suppresses item displays and spawns limited-lifetime ragdolls. The server calls
 * TobiAudio.Send, which packs a sound kind and a language flag into a networked effect together
 * with a rising serial. TobiAudioCue resolves the owning body on each client and hands the packet
 * to that body's TobiVoice. TobiVoice drops stale serials, runs immediate effects, and defers
 * queued speech to its Update loop. TobiAudio.Init must run before any Send, because it creates
 * the cue prefab and the volume settings that playback reads.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Playables;
namespace TobiramaSenju {
public static class TeleportMirror {
 /// <summary>
 /// Runs only where NetworkServer.active is false, so a host does not mirror its own teleport. It
 /// also returns early when the body has no model transform or that model has no Visual.
 /// </summary>
 public static void Arrive(CharacterBody body){
  if(NetworkServer.active||!body||!body.modelLocator||!body.modelLocator.modelTransform)return;
  var visual=body.modelLocator.modelTransform.GetComponentInChildren<Visual>();
  if(!visual)return;
  Afterimage.Spawn(visual);
  // A grounded arrival plays Land_Heavy and an airborne one plays Air_Apex. The Visual is locked
  // for 0.25 s so other animation requests do not replace the pose at once, unless a skill
  // override already owns the animation.
  if(!visual.skillOverride){visual.Play(body.characterMotor&&body.characterMotor.isGrounded?"Land_Heavy":"Air_Apex",1.2f,0,true,.03f);visual.lockUntil=Time.time+.25f;}
 }
}
public static class TobiAudio {
 public static GameObject cue;
 /// <summary>
 /// Pre-incremented before each send, so the first cue carries 1. The receiver's last field starts
 /// at 0 and accepts it.
 /// </summary>
 static uint serial;
 public static ConfigEntry<float> VoiceLevel,PrepLevel,EffectLevel;
 public static void Init(ConfigFile c){
  SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Visual.Assets,"Audio","TobiramaShadow0161.bnk")));
  VoiceLevel=c.Bind("Audio","VoiceVolume",1f,"Voice gain, 0..2. Pitch and playback speed are unchanged.");
  PrepLevel=c.Bind("Audio","PreparationVolume",.72f,"Independent preparation gain, 0..2.");
  EffectLevel=c.Bind("Audio","EffectsVolume",.8f,"Shared kunai and teleport effect gain, 0..2.");
  SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Visual.Assets,"Audio","TobiramaFinal01.bnk")));
  SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Visual.Assets,"Audio","TobiramaSelection015.bnk")));
  SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Visual.Assets,"Audio","TobiramaMelee04.bnk")));
  SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Visual.Assets,"Audio","TobiramaHit10.bnk")));
  // Vanilla Huntress and treeBot banks are loaded from the game's streaming assets, so their stock
  // events used by OneShot resolve.
  foreach(string bank in new[]{"char_treeBot","char_Huntress"})
   SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Application.streamingAssetsPath,"Audio/GeneratedSoundBanks/Windows",bank+".bnk")));
  // Builds a throwaway template, clones it into a non-networked prefab, destroys the template and
  // registers the clone as an effect. DoNotPool gives every spawn a fresh instance, so
  // TobiAudioCue.Start runs for each cue.
  var p=new GameObject("TobiramaAudioCue");p.AddComponent<EffectComponent>();p.AddComponent<VFXAttributes>().DoNotPool=true;p.AddComponent<TobiAudioCue>();
  cue=PrefabAPI.InstantiateClone(p,"TobiramaAudioCue",false);UnityEngine.Object.DestroyImmediate(p);KitVfx.effects.Add(new EffectDef(cue));
  // Water release and impact are sent as kinds 4 and 5 at the reported point instead of the body's
  // core position.
  Kit.WaterReleased+=(b,pt)=>Send(b,4,pt);Kit.WaterImpacted+=(b,pt)=>Send(b,5,pt);
 }
 public static void Send(CharacterBody b,int kind,Vector3? point=null){
  // Japanese adds 16 to the kind in genericFloat. For example, kind 3 in Japanese is sent as 19,
  // and Receive decodes it with >=16 and %16. This packing only works while kinds stay below 16.
  if(!NetworkServer.active||!b)return;bool ja=VoiceLoadout.Get(b)==VoiceLoadout.Lang.Japanese;var data=new EffectData{origin=point??b.corePosition,genericUInt=++serial,genericFloat=kind+(ja?16:0)};data.SetNetworkedObjectReference(b.gameObject);
  EffectManager.SpawnEffect(cue,data,true);Kit.Log("AUDIO_SEND kind="+kind+" skin="+b.skinIndex+" voice="+(ja?"JP":"EN")+" serial="+serial+" time="+Time.time);
 }
}
/// <summary>
/// The owner reference may not resolve on the first frame, so it is retried for up to 10 frames. If
/// it never resolves, the cue is dropped. TobiVoice is added to the owner on first use, and the cue
/// object destroys itself in every case.
/// </summary>
public class TobiAudioCue:MonoBehaviour {System.Collections.IEnumerator Start(){var d=GetComponent<EffectComponent>().effectData;GameObject owner=null;for(int i=0;i<10&&!owner;i++){owner=d.ResolveNetworkedObjectReference();if(!owner)yield return null;}if(owner)(owner.GetComponent<TobiVoice>()??owner.AddComponent<TobiVoice>()).Receive((int)d.genericFloat,d.genericUInt,d.origin);Destroy(gameObject);}}
public class TobiVoice:MonoBehaviour {
 /// <summary>
 /// voice and prep hold Wwise playing IDs, with 0 meaning none. speechAt of -1 means no queued
 /// speech. lastRaijin and voiceUntil decide whether a teleport may speak again.
 /// </summary>
 CharacterBody body;uint last,voice,prep;float voiceUntil,speechAt=-1;string pending;bool pendingJapanese,local;GameObject voiceEmitter,prepEmitter;bool lastRaijin;
 /// <summary>
 /// local is true only for a player-controlled body this peer has authority over. Play uses it to
 /// choose the _local event variants.
 /// </summary>
 void Awake(){body=GetComponent<CharacterBody>();local=body&&body.isPlayerControlled&&Util.HasEffectiveAuthority(gameObject);voiceEmitter=Emitter("Voice");prepEmitter=Emitter("Preparation");}
 GameObject Emitter(string label){var g=new GameObject("Tobirama "+label);g.transform.SetParent(transform,false);g.AddComponent<AkGameObj>();return g;}
 /// <summary>
 /// Clearing the ID makes repeated stops harmless. The fade is passed to Wwise as a 60 ms
 /// transition.
 /// </summary>
 void Stop(ref uint id,int fade=60){if(id!=0)AkSoundEngine.StopPlayingID(id,fade);id=0;}
 /// <summary>
 /// The gain is applied to the emitter's output bus and clamped to 0..2, so a config value of 3
 /// plays at 2.
 /// </summary>
 uint Play(string name,GameObject emitter,float level){AkSoundEngine.SetGameObjectOutputBusVolume(emitter,null,Mathf.Clamp(level,0,2));uint id=AkSoundEngine.PostEvent("Play_TBF01_"+name+(local?"_local":""),emitter);Kit.Log("AUDIO_PLAY "+name+" id="+id+" time="+Time.time);return id;}
 public void Receive(int packed,uint sequence,Vector3 point){
  // Sequences at or below the last one seen are ignored, which discards duplicate and out-of-order
  // cues. For example, packed 19 gives ja true and kind 3.
  if(sequence<=last)return;last=sequence;bool ja=packed>=16;int kind=packed%16;
  if(kind==0||kind==1){lastRaijin=false;Stop(ref prep);Stop(ref voice);prep=Play("prep",prepEmitter,TobiAudio.PrepLevel.Value);pending=(ja?"jp_":"en_")+(kind==0?"water":"tags");pendingJapanese=ja;speechAt=Time.time+.1f;}
  else if(kind==2)OneShot("whoosh",point,true);
  else if(kind==3){TeleportMirror.Arrive(body);OneShot("Play_huntress_shift_start",point,false);
   // One spoken request per play window; the teleport effect itself is never suppressed.
   if(!lastRaijin||Time.time>=voiceUntil){lastRaijin=true;Stop(ref voice);speechAt=-1;voice=Play(ja?"jp_raijin":"en_raijin",voiceEmitter,TobiAudio.VoiceLevel.Value);voiceUntil=Time.time+(ja?2.55f:2.841f);}else Kit.Log("AUDIO_RAIJIN_COALESCED second successful teleport; effect retained");}
  else if(kind==4)OneShot("Play_treeBot_m2_launch",point,false);
  else if(kind==5)OneShot("Play_treeBot_m2_impact",point,false);
  else if(kind==6)OneShot("Play_lemurianBruiser_m1_explode",point,false);
  else if(kind==8)OneShot("Play_TBM04_swing1",point,false);
  else if(kind==11)OneShot("Play_TBM04_swing2",point,false);
  else if(kind==12)OneShot("Play_TBM04_swing3",point,false);
  else if(kind==9)OneShot("Play_TBM04_hit1",point,false);
  else if(kind==13)OneShot("Play_TBM04_hit2",point,false);
  else if(kind==10)OneShot("Play_TBM04_hit3",point,false);
  else if(kind==14){OneShot("Play_TBM04_hit3",point,false);OneShot("Play_TBM04_hit1",point,false);}
  else if(kind==7){speechAt=-1;Stop(ref prep);Stop(ref voice);voiceUntil=0;}
 }
 /// <summary>
 /// Each one-shot gets its own world-space emitter, detached from the body so the sound stays at
 /// the point, and destroyed after 3 s. A supplied name goes through Play with the mod prefix. Any
 /// other name is posted as is, with explode sounds scaled to 0.4: an EffectsVolume of 0.8 gives
 /// 0.32.
 /// </summary>
 void OneShot(string name,Vector3 p,bool supplied){var g=Emitter("Shared effect");g.transform.SetParent(null);g.transform.position=p;uint id;
  if(supplied)id=Play(name,g,TobiAudio.EffectLevel.Value);else{AkSoundEngine.SetGameObjectOutputBusVolume(g,null,Mathf.Clamp(TobiAudio.EffectLevel.Value*(name.Contains("explode")?.4f:1),0,2));id=VerboseMedia&&name.StartsWith("Play_TBM04_")?AkSoundEngine.PostEvent(name,g,(uint)AkCallbackType.AK_Duration,MediaLog,name):AkSoundEngine.PostEvent(name,g);Kit.Log("AUDIO_SFX "+name+" id="+id+" time="+Time.time);}Destroy(g,3f);
 }
 static bool VerboseMedia=>KitTuning.Verbose!=null&&KitTuning.Verbose.Value;
 /// <summary>
 /// Attached only to TBM04 events while verbose tuning is on. It logs the media duration that Wwise
 /// reports.
 /// </summary>
 static void MediaLog(object cookie,AkCallbackType type,AkCallbackInfo info){if(info is AkDurationCallbackInfo d)Kit.Log("AUDIO_MEDIA "+cookie+" duration="+d.fDuration.ToString("0")+"ms mediaId="+d.mediaID);}
 /// <summary>
 /// A missing or dead body cancels queued speech and stops both sounds every frame. When queued
 /// speech comes due, voiceUntil is set from the clip kind and language; for example, Japanese
 /// water holds for 3.96 s and English tags for 2.43 s.
 /// </summary>
 void Update(){if(!body||!body.healthComponent||!body.healthComponent.alive){speechAt=-1;Stop(ref voice);Stop(ref prep);return;}if(speechAt>=0&&Time.time>=speechAt){speechAt=-1;voice=Play(pending,voiceEmitter,TobiAudio.VoiceLevel.Value);voiceUntil=Time.time+(pending.EndsWith("water")?(pendingJapanese?3.96f:3.2f):(pendingJapanese?2.76f:2.43f));}}
 void OnDisable(){speechAt=-1;Stop(ref voice);Stop(ref prep);}
}
public static class TobiIcons {
 /// <summary>
 /// The 2x2 texture is only a starting size; LoadImage replaces it with the PNG's real size. The
 /// sprite covers the whole image, with a centred pivot at 100 pixels per unit.
 /// </summary>
 public static Sprite LoadNamed(string name){var t=new Texture2D(2,2,TextureFormat.RGBA32,false);ImageConversion.LoadImage(t,File.ReadAllBytes(Path.Combine(Visual.Assets,"Icons",name+".png")));t.wrapMode=TextureWrapMode.Clamp;t.filterMode=FilterMode.Bilinear;return Sprite.Create(t,new Rect(0,0,t.width,t.height),new Vector2(.5f,.5f),100);}
 /// <summary>
 /// The index maps 0..3 to the four skill icon files. Any other index throws when reading the names
 /// array.
 /// </summary>
 public static Sprite Load(int index){string[] names={"Primary","WaterDragon","FlyingRaijin","TandemBombs"};var t=new Texture2D(2,2,TextureFormat.RGBA32,false);ImageConversion.LoadImage(t,File.ReadAllBytes(Path.Combine(Visual.Assets,"Icons",names[index]+".png")));t.wrapMode=TextureWrapMode.Clamp;t.filterMode=FilterMode.Bilinear;return Sprite.Create(t,new Rect(0,0,t.width,t.height),new Vector2(.5f,.5f),100);} }

/// <summary>
/// Install saves the model's rule set before nulling it, so originalRules keeps the set that was in
/// place. It does nothing on a root without a CharacterModel.
/// </summary>
public class TobiItemDisplays:MonoBehaviour{public ItemDisplayRuleSet originalRules;CharacterModel model;float until;public static void Install(GameObject root){var m=root.GetComponent<CharacterModel>();if(!m)return;(root.GetComponent<TobiItemDisplays>()??root.AddComponent<TobiItemDisplays>()).originalRules=m.itemDisplayRuleSet;m.itemDisplayRuleSet=null;}
 /// <summary>
 /// If Install did not run first, Start saves the rule set itself. The clearing methods are found
 /// by reflection and skipped when absent. The equipment display is reset only when the body has an
 /// inventory.
 /// </summary>
 void Start(){model=GetComponent<CharacterModel>();if(!originalRules)originalRules=model.itemDisplayRuleSet;model.itemDisplayRuleSet=null;until=Time.time+2;var f=BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public;typeof(CharacterModel).GetMethod("DisableAllItemDisplays",f)?.Invoke(model,null);if(model.body&&model.body.inventory)typeof(CharacterModel).GetMethod("SetEquipmentDisplay",f)?.Invoke(model,new object[]{EquipmentIndex.None});RemoveExisting();}
 void RemoveExisting(){foreach(var d in GetComponentsInChildren<ItemDisplay>(true))if(d.gameObject!=gameObject){d.gameObject.SetActive(false);Destroy(d.gameObject);}}
 /// <summary>
 /// The rule set is nulled again every frame. Displays that appear during the first 2 s after Start
 /// are also removed.
 /// </summary>
 void LateUpdate(){if(model)model.itemDisplayRuleSet=null;if(Time.time<until)RemoveExisting();}
}
/// <summary>
/// live holds ragdolls in creation order. Spawn keeps at most 4 and destroys the oldest beyond
/// that.
/// </summary>
public class TobiRagdoll:MonoBehaviour{public Rigidbody[] pieces;float born,still;bool frozen;static readonly Queue<TobiRagdoll> live=new Queue<TobiRagdoll>();
 public static void Spawn(CharacterBody body,Visual visual){if(!body||!visual||!visual.player||visual.GetComponent<TobiRagdoll>())return;
  // The inherited velocity is capped at 9 units per second. A body without remote motion data
  // drops with none.
  var motion=TobiramaRemoteMotion.For(body);Vector3 velocity=motion?Vector3.ClampMagnitude(motion.Velocity,9):Vector3.zero;
  // The copy has no parent, so lossyScale is used as its local scale to keep its world size.
  visual.player.Stop();var go=UnityEngine.Object.Instantiate(visual.gameObject,visual.transform.position,visual.transform.rotation);go.name="Tobirama ragdoll";go.transform.localScale=visual.transform.lossyScale;
  // The copied model's colliders are disabled, so the only enabled colliders later are the
  // ragdoll's own.
  var vis=go.GetComponent<Visual>();vis.enabled=false;var anim=go.GetComponent<Animation>();if(anim){anim.Stop();anim.enabled=false;}foreach(var c in go.GetComponentsInChildren<Collider>(true))c.enabled=false;
  var ragdoll=go.AddComponent<TobiRagdoll>();ragdoll.born=Time.time;go.SetActive(true);foreach(var r in go.GetComponentsInChildren<Renderer>(true)){r.enabled=true;r.forceRenderingOff=false;}
  // Bones are indexed by name, and the first bone wins when names repeat.
  var nodes=new Dictionary<string,Transform>();foreach(var t in vis.bones)if(t&&!nodes.ContainsKey(t.name))nodes[t.name]=t;
  string[] names={"spine","spine.002","spine.006","upper_arm.L","forearm.L","upper_arm.R","forearm.R","thigh.L","shin.L","thigh.R","shin.R"};
  // All eleven bones are required; if any is missing, the copy is destroyed and no ragdoll is
  // made.
  if(names.Any(n=>!nodes.ContainsKey(n))){UnityEngine.Object.Destroy(go);Kit.Log("RAGDOLL skipped: missing bones");return;}var bodies=new Dictionary<string,Rigidbody>();
  // next names the child bone that sets where a capsule ends, such as upper_arm.L to forearm.L or
  // shin.R to foot.R. spine.006 has none and gets a sphere.
  foreach(var name in names){var t=nodes[name];t.gameObject.layer=LayerIndex.debris.intVal;var rb=t.gameObject.AddComponent<Rigidbody>();var next=name.StartsWith("upper_arm")?name.Replace("upper_arm","forearm"):name.StartsWith("forearm")?name.Replace("forearm","hand"):name.StartsWith("thigh")?name.Replace("thigh","shin"):name.StartsWith("shin")?name.Replace("shin","foot"):name=="spine"?"spine.002":name=="spine.002"?"spine.004":null;
   // Torso pieces weigh 10, spine.006 and thighs 4, and the remaining limbs 2.
   rb.mass=name=="spine"||name=="spine.002"?10:name=="spine.006"?4:name.StartsWith("thigh")?4:2;rb.drag=.20f;rb.angularDrag=1.5f;rb.maxAngularVelocity=9;rb.maxDepenetrationVelocity=3;rb.interpolation=RigidbodyInterpolation.Interpolate;rb.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;rb.solverIterations=12;rb.solverVelocityIterations=4;rb.sleepThreshold=.08f;bodies[name]=rb;
   // Radii are world sizes divided by the bone's scale, because colliders sit in bone space. For
   // example, 0.15 on a bone scaled 0.01 becomes 15 local units.
   float boneScale=Mathf.Max(.0001f,t.lossyScale.x);float radius=(name=="spine.006"?.14f:name=="spine.002"?.17f:name=="spine"?.15f:name.StartsWith("thigh")?.09f:name.StartsWith("shin")?.07f:.06f)/boneScale;var colObj=new GameObject("Ragdoll collider");colObj.layer=LayerIndex.debris.intVal;colObj.transform.SetParent(t,false);
   // The capsule sits halfway to the next bone and points at it. Its height is 94% of that
   // distance, but never below one diameter.
   if(next!=null&&nodes.ContainsKey(next)){var to=t.InverseTransformPoint(nodes[next].position);colObj.transform.localPosition=to*.5f;colObj.transform.localRotation=Quaternion.FromToRotation(Vector3.up,to.normalized);var cap=colObj.AddComponent<CapsuleCollider>();cap.direction=1;cap.radius=radius;cap.height=Mathf.Max(radius*2,to.magnitude*.94f);}
   else {colObj.transform.localPosition=t.InverseTransformDirection(Vector3.up)*(0.11f/boneScale);colObj.AddComponent<SphereCollider>().radius=radius;}}
  // Each joint connects to the nearest ancestor with a rigidbody, falling back to spine. Forearms
  // and shins get a twist of ±5 degrees against ±30 elsewhere.
  foreach(var kv in bodies) if(kv.Key!="spine"){var name=kv.Key;var parent=kv.Value.transform.parent;while(parent&&!bodies.Values.Any(rb=>rb.transform==parent))parent=parent.parent;if(!parent)parent=nodes["spine"];bool limb=name.StartsWith("shin")||name.StartsWith("forearm");var j=kv.Value.gameObject.AddComponent<CharacterJoint>();j.connectedBody=parent.GetComponent<Rigidbody>();j.anchor=Vector3.zero;j.autoConfigureConnectedAnchor=true;j.enableCollision=false;j.enablePreprocessing=false;j.enableProjection=true;j.projectionDistance=.03f;j.projectionAngle=8;j.axis=Vector3.right;j.swingAxis=Vector3.forward;j.lowTwistLimit=new SoftJointLimit{limit=limb?-5:-30};j.highTwistLimit=new SoftJointLimit{limit=limb?5:30};j.swing1Limit=new SoftJointLimit{limit=limb?70:(name=="spine.006"?35:45)};j.swing2Limit=new SoftJointLimit{limit=limb?8:(name=="spine.006"?25:30)};}
  // Collisions between the ragdoll's own colliders are ignored so neighbouring capsules do not
  // push each other apart.
  var cols=go.GetComponentsInChildren<Collider>().Where(c=>c.enabled).ToArray();foreach(var first in cols)foreach(var second in cols)if(first!=second)Physics.IgnoreCollision(first,second,true);
  // Collisions are ignored only with characters that exist at this moment; bodies spawned later
  // can still touch it.
  foreach(var actor in CharacterBody.readOnlyInstancesList)if(actor)foreach(var c in actor.GetComponentsInChildren<Collider>())foreach(var first in cols)Physics.IgnoreCollision(first,c,true);
  ragdoll.pieces=bodies.Values.ToArray();
  // Every piece starts with the body's velocity. The push points opposite the facing, so the upper
  // torso tips backward.
  var push=-(body.characterDirection?body.characterDirection.forward:visual.transform.forward);foreach(var rb in ragdoll.pieces)rb.velocity=velocity;
  bodies["spine.002"].AddForce(push*1.6f+Vector3.up*.4f,ForceMode.VelocityChange);bodies["spine.006"].AddForce(push*2.2f,ForceMode.VelocityChange);
  visual.gameObject.SetActive(false);live.Enqueue(ragdoll);while(live.Count>4){var old=live.Dequeue();if(old)UnityEngine.Object.Destroy(old.gameObject);}
  Kit.Log("RAGDOLL created bodies="+ragdoll.pieces.Length+" at="+visual.transform.position+" velocity="+velocity);
 }
 /// <summary>
 /// Freezing is checked only after 1.5 s. A piece counts as still below 0.2 speed and 0.5 angular
 /// speed. Once all pieces stay still for 0.4 s, or after 6 s, every piece is stopped and made
 /// kinematic.
 /// </summary>
 void FixedUpdate(){if(frozen||pieces==null)return;float age=Time.time-born;if(age<1.5f)return;bool quiet=true;foreach(var rb in pieces)if(rb&&(rb.velocity.sqrMagnitude>.04f||rb.angularVelocity.sqrMagnitude>.25f)){quiet=false;break;}still=quiet?still+Time.fixedDeltaTime:0;if(still>.4f||age>6){frozen=true;foreach(var rb in pieces)if(rb){rb.velocity=Vector3.zero;rb.angularVelocity=Vector3.zero;rb.isKinematic=true;}Kit.Log("RAGDOLL settled age="+age.ToString("0.00")+" pelvis="+(pieces[0]?pieces[0].position.ToString("F2"):"?"));}}
 /// <summary>
 /// Each ragdoll is destroyed 12 s after it was made, whether or not it has frozen.
 /// </summary>
 void Update(){if(Time.time-born>12f)Destroy(gameObject);}
}
}
