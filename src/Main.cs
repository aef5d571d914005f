/*
 * Replaces a RoR2 character model's renderers with skinned meshes, bones and legacy animation
 * clips read from a JSON file in the plugin's Assets folder, then picks clips each frame from the
 * character motor's state. Visual.Build parses the model data once into a static cache, builds the
 * bone tree, meshes, materials and curves, and hands the new renderers to the CharacterModel.
 * Start links the body, disables any inherited Animator and adds foot transforms to the
 * ChildLocator for footsteps. Update chooses death, jump, landing, air and gait clips through
 * Play, whose hold time keeps short clips from being cut off. TobiramaDeath passes death to the
 * Visual.
 */
namespace TobiramaSenju
{
 using System;using System.IO;using System.Linq;using System.Reflection;using System.Runtime.Serialization.Json;using System.Diagnostics;using System.Collections.Generic;
 using BepInEx;using BepInEx.Configuration;using Path = System.IO.Path;using MonoBehaviour = UnityEngine.MonoBehaviour;
 using EntityStates;using RoR2;using RoR2.Skills;
 using R2API;using R2API.Utils;using UnityEngine;using UnityEngine.Networking;
 using AnimationClip=UnityEngine.AnimationClip;
 using Random=UnityEngine.Random;
 public class Visual:MonoBehaviour{
  /// <summary>
  /// lockUntil is the Time.time before which Update leaves the current clip alone.
  /// </summary>
  public Animation player;public string current;CharacterBody body;public Transform[] bones;public float lockUntil;
  public bool reviewOverride,skillOverride;
  /// <summary>
  /// While Time.time is before combatUntil, standing still plays Combat_Idle instead of
  /// Relaxed_Idle.
  /// </summary>
  public float combatUntil;bool fastFall,dead,deathLanded;
  int oldJumps;float lastVy,airMin;string lastGait;FootstepHandler footsteps;Animator inheritedAnimator;bool groundedBefore=true;
  /// <summary>
  /// Static, so the JSON is parsed only on the first Build and then shared by every instance.
  /// </summary>
  static ModelData data;
  public static string Assets=>Path.Combine(Path.GetDirectoryName(Plugin.instance.Info.Location),"Assets");
  static Vector3 V(float[]a)=>new Vector3(a[0],a[1],a[2]);
  static Quaternion Q(float[]a)=>new Quaternion(a[0],a[1],a[2],a[3]);
  public static Visual Build(GameObject model,float scale){
   var sw=Stopwatch.StartNew();
   if(data==null)using(var s=File.OpenRead(Path.Combine(Assets,"Tobirama.json")))data=(ModelData)new DataContractJsonSerializer(typeof(ModelData)).ReadObject(s);
   // Passing true also catches inactive renderers, so none of the original model stays visible.
   foreach(var r in model.GetComponentsInChildren<Renderer>(true))UnityEngine.Object.DestroyImmediate(r);
   var root=new GameObject("TobiramaPurchasedModel");root.transform.SetParent(model.transform,false);root.transform.localScale=Vector3.one*scale;
   root.transform.localPosition=new Vector3(0,0.2283651f*scale,0);var self=root.AddComponent<Visual>();
   self.player=root.AddComponent<Animation>();self.player.cullingType=AnimationCullingType.AlwaysAnimate;
   self.bones=new Transform[data.bones.Length];
   // Bones are all created before any is parented, so a parent index may point to a bone that
   // comes later in the array; a negative parent means the root.
   for(int i=0;i<self.bones.Length;i++)self.bones[i]=new GameObject(data.bones[i].name).transform;
   for(int i=0;i<self.bones.Length;i++){var b=data.bones[i];var t=self.bones[i];t.SetParent(b.parent<0?root.transform:self.bones[b.parent],false);t.localPosition=V(b.rest.p);t.localRotation=Q(b.rest.q);t.localScale=V(b.rest.s);}
   var infos=new List<CharacterModel.RendererInfo>();
   foreach(var m in data.meshes){
    var o=new GameObject(m.name);o.transform.SetParent(root.transform,false);var r=o.AddComponent<SkinnedMeshRenderer>();
    // 32-bit indices let a mesh go past 65535 vertices.
    var mesh=new Mesh();mesh.name="Tobirama_"+m.name;mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
    // Data is packed per vertex: 3 floats for position and normal, 2 for uv, 4 bone indices and 4
    // weights; vertex 5 reads v[15..17], uv[10..11] and bi[20..23].
    int n=m.v.Length/3;var v=new Vector3[n];var nn=new Vector3[n];var uv=new Vector2[n];var w=new BoneWeight[n];
    for(int i=0;i<n;i++){v[i]=new Vector3(m.v[i*3],m.v[i*3+1],m.v[i*3+2]);nn[i]=new Vector3(m.n[i*3],m.n[i*3+1],m.n[i*3+2]);uv[i]=new Vector2(m.uv[i*2],m.uv[i*2+1]);
     w[i]=new BoneWeight{boneIndex0=m.bi[i*4],boneIndex1=m.bi[i*4+1],boneIndex2=m.bi[i*4+2],boneIndex3=m.bi[i*4+3],weight0=m.bw[i*4],weight1=m.bw[i*4+1],weight2=m.bw[i*4+2],weight3=m.bw[i*4+3]};}
    mesh.vertices=v;mesh.normals=nn;mesh.uv=uv;mesh.triangles=m.tri;mesh.boneWeights=w;
    // Bind poses come from the bones' rest pose relative to the root, so the mesh matches that
    // pose before any clip plays.
    mesh.bindposes=self.bones.Select(b=>b.worldToLocalMatrix*root.transform.localToWorldMatrix).ToArray();mesh.RecalculateBounds();
    // Fixed bounds plus updateWhenOffscreen stop the mesh from being culled when animation moves
    // bones past the computed bounds.
    r.sharedMesh=mesh;r.bones=self.bones;r.rootBone=self.bones[0];r.localBounds=new Bounds(new Vector3(0,1.3f,0),new Vector3(5,5,5));r.updateWhenOffscreen=true;
    var mat=new Material(Shader.Find("Hopoo Games/Deferred/Standard")??Shader.Find("Standard"));mat.name="Tobirama_"+m.name;
    mat.color=new Color(m.color[0],m.color[1],m.color[2],1).gamma;if(mat.HasProperty("_SpecularStrength"))mat.SetFloat("_SpecularStrength",.1f);
    if(mat.HasProperty("_Cull"))mat.SetInt("_Cull",0);
    // Textured meshes use alpha cutout at 0.45 and render queue 2450, the alpha-test range.
    if(!string.IsNullOrEmpty(m.texture)){var t=new Texture2D(2,2);t.LoadImage(File.ReadAllBytes(Path.Combine(Assets,m.texture)));mat.mainTexture=t;mat.EnableKeyword("CUTOUT");mat.EnableKeyword("_ALPHATEST_ON");if(mat.HasProperty("_Cutoff"))mat.SetFloat("_Cutoff",.45f);mat.renderQueue=2450;}
    r.sharedMaterial=mat;
    infos.Add(new CharacterModel.RendererInfo{renderer=r,defaultMaterial=mat,defaultShadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On,ignoreOverlays=false});
   }
   // The CharacterModel's renderer list is replaced so its material and overlay handling covers
   // the new meshes.
   var cm=model.GetComponent<CharacterModel>();if(cm)cm.baseRendererInfos=infos.ToArray();
   foreach(var c in data.clips){
    var clip=new AnimationClip{legacy=true,frameRate=30f,wrapMode=c.loop?WrapMode.Loop:WrapMode.ClampForever};
    for(int bi=0;bi<self.bones.Length;bi++){
     // The curve path walks up the parent chain, so a bone at index 2 with parents 1 and 0 becomes
     // "name0/name1/name2", relative to the root holding the Animation.
     var path=self.bones[bi].name;int p=data.bones[bi].parent;while(p>=0){path=data.bones[p].name+"/"+path;p=data.bones[p].parent;}
     // Ten curves per bone: 0-2 position xyz, 3-6 rotation xyzw, 7-9 scale xyz, so comp 5 is
     // localRotation.z.
     for(int comp=0;comp<10;comp++){
      string prop=comp<3?"localPosition."+"xyz"[comp]:comp<7?"localRotation."+"xyzw"[comp-3]:"localScale."+"xyz"[comp-7];
      var keys=new Keyframe[c.frames.Length];
      for(int f=0;f<keys.Length;f++){
       var pose=c.frames[f].bones[bi];float val=comp<3?pose.p[comp]:comp<7?pose.q[comp-3]:pose.s[comp-7];
       keys[f]=new Keyframe(f/30f,val);
      }
      // For the listed clips, tangents become finite-difference slopes per second, giving
      // straight-line motion between keys; values 0 then 0.1 give a slope of 3. Other clips keep
      // the zero tangents from Keyframe(time,value).
      if(c.name.StartsWith("Primary_")||new[]{"Ninja_Sprint","Raijin_Three_Throws","Walk","Run","Backward","Strafe_Left","Strafe_Right","Jump_Takeoff","Air_Rise","Air_Apex","Fast_Fall","Additional_Jump","Move_Start","Move_Stop","Land_Soft","Land_Heavy","Relaxed_Idle","Selection_Idle","Water_Dragon_Air"}.Contains(c.name))
       for(int k=0;k<keys.Length;k++){var q=keys[k];q.inTangent=k>0?(keys[k].value-keys[k-1].value)*30:0;q.outTangent=k+1<keys.Length?(keys[k+1].value-keys[k].value)*30:0;keys[k]=q;}
      clip.SetCurve(path,typeof(Transform),prop,new AnimationCurve(keys));
     }
    }
    // Flips quaternion keys where needed so rotations do not take the long way between frames.
    clip.EnsureQuaternionContinuity();self.player.AddClip(clip,c.name);
   }
   self.Play("Combat_Idle");sw.Stop();Plugin.instance.Log.LogInfo("TOBIRAMA_BUILD_MS="+sw.ElapsedMilliseconds+" triangles="+data.meshes.Sum(m=>m.tri.Length/3)+" renderers="+infos.Count);
   return self;
  }
  void Start(){
   player=GetComponent<Animation>();
   // current is cleared so Play always starts the idle; with no body, Combat_Idle is used.
   var m=GetComponentInParent<CharacterModel>();body=m?m.body:null;current=null;Play(body?"Relaxed_Idle":"Combat_Idle");
   // The Animator is disabled here and again every LateUpdate so it cannot override the
   // Animation's bone poses.
   inheritedAnimator=GetComponentInParent<Animator>();if(inheritedAnimator)inheritedAnimator.enabled=false;
   footsteps=GetComponentInParent<FootstepHandler>();
   var locator=GetComponentInParent<ChildLocator>();
   // The bone names foot.L and foot.R are registered as TobiramaFootL and TobiramaFootR, the names
   // Update passes to Footstep.
   if(locator){var pairs=locator.transformPairs.ToList();foreach(var side in new[]{"L","R"}){var f=GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name=="foot."+side);if(f)pairs.Add(new ChildLocator.NameTransformPair{name="TobiramaFoot"+side,transform=f});}locator.transformPairs=pairs.ToArray();}
  }

  /// <summary>
  /// Half-cycle index of the last footstep; -1 means none yet, so the first counted step makes no
  /// sound.
  /// </summary>
  int lastStep=-1;
  public void Play(string name,float speed=1,float hold=0,bool restart=false,float blend=.1f){
   if(!player||!player[name])return;
   player[name].speed=speed;
   // Calling Play again with the current clip only changes its speed. ClampForever clips are
   // rewound when switched to, and a blend of 0 switches instantly.
   if(current!=name||restart){if(restart||player[name].wrapMode==WrapMode.ClampForever)player[name].time=0;if(blend<=0)player.Play(name);else player.CrossFade(name,blend);current=name;}
   // A hold of 0 leaves any existing lock in place.
   if(hold>0)lockUntil=Time.time+hold;
  }
  public void ClearOverride(){lockUntil=0;reviewOverride=false;skillOverride=false;fastFall=false;transform.localRotation=Quaternion.identity;}
  public void BeginDeath(){ClearOverride();dead=true;deathLanded=false;}
  void LateUpdate(){
   if(inheritedAnimator)inheritedAnimator.enabled=false;
   // Between 0.48 and 0.9 seconds into the clip, the right arm tilts toward 70% of the aim pitch,
   // clamped to -25..30 degrees; aim.y 0.5 gives 30 degrees and a 21-degree turn. Running in
   // LateUpdate applies this after the clip has posed the arm.
   if(body&&(current=="Water_Dragon"||current=="Water_Dragon_Air")&&player[current].time>=.48f&&player[current].time<.9f){var arm=bones.FirstOrDefault(t=>t.name=="upper_arm.R");if(arm){var aim=body.inputBank.aimDirection;float pitch=Mathf.Clamp(Mathf.Asin(Mathf.Clamp(aim.y,-1,1))*Mathf.Rad2Deg,-25,30);arm.rotation=Quaternion.AngleAxis(-pitch*.7f,body.transform.right)*arm.rotation;}}
  }
  void Update(){
   if(!body){var model=GetComponentInParent<CharacterModel>();if(model)body=model.body;}
   // reviewOverride stops all automatic clip choice.
   if(!body||!body.characterMotor||reviewOverride)return;
   var m=body.characterMotor;bool ground=m.isGrounded;float vy=m.velocity.y;
   bool landed=ground&&!groundedBefore,leftGround=!ground&&groundedBefore;groundedBefore=ground;
   // Death_Air plays until the body is grounded, then Death_Ground starts once.
   if(dead||!body.healthComponent.alive){if(!dead)BeginDeath();if(ground&&!deathLanded){deathLanded=true;Play("Death_Ground",1,0,true,.1f);}else if(!deathLanded)Play("Death_Air",1,0,false,.1f);return;}
   // jumpCount stays in sync during skills so a jump made meanwhile is not later read as a double
   // jump.
   if(skillOverride){oldJumps=m.jumpCount;return;}
   bool doubleJump=m.jumpCount>oldJumps&&m.jumpCount>1;oldJumps=m.jumpCount;
   if(doubleJump){Play("Additional_Jump",1,player["Additional_Jump"].length,true,0);lastVy=vy;return;}
   // A landing is heavy when the lowest vertical speed in the air was below -12, and it switches
   // instantly after Additional_Jump.
   if(landed){fastFall=false;lockUntil=0;Play(airMin<-12?"Land_Heavy":"Land_Soft",1,.12f,true,current=="Additional_Jump"?0:.06f);lastVy=0;airMin=0;return;}
   lastVy=vy;if(!ground)airMin=Mathf.Min(airMin,vy);
   // Sprinting on the ground cancels a Move_Start or Move_Stop lock.
   if(Time.time<lockUntil){if(body.isSprinting&&ground&&(current=="Move_Start"||current=="Move_Stop"))lockUntil=0;else return;}
   if(leftGround&&vy>.5f){Play("Jump_Takeoff",1,.23f,true,.06f);return;}
   // Separate enter and exit thresholds from config keep fast fall from flickering near one value.
   if(!ground){if(fastFall){if(vy>Plugin.FallExit.Value)fastFall=false;}else if(vy<Plugin.FallEnter.Value)fastFall=true;Play(fastFall?"Fast_Fall":vy>.7f?"Air_Rise":"Air_Apex");return;}
   float speed=new Vector2(m.velocity.x,m.velocity.z).magnitude;
   // The first still frame after moving plays Move_Stop; only later frames fall through to idle.
   if(speed<.15f){if(lastGait!=null){lastGait=null;Play("Move_Stop",1,.12f,true,.1f);}else{Play(Time.time<combatUntil?"Combat_Idle":"Relaxed_Idle");lastStep=-1;}return;}
   // cal is the speed that plays a gait at rate 1; Run at 10.5 plays at 1.5, and the rate is
   // clamped to 0.35..3.
   var name=body.isSprinting?"Ninja_Sprint":speed<2?"Walk":"Run"; float cal=name=="Ninja_Sprint"?10.15f:name=="Run"?7:1.15f;
   var local=Quaternion.Inverse(Quaternion.LookRotation(body.characterDirection.forward))*m.velocity;
   // Strafing wins when sideways speed exceeds 1.4 times forward speed: x=3, z=2 gives 3 > 2.8, so
   // Strafe_Right.
   if(!body.isSprinting&&Mathf.Abs(local.x)>Mathf.Abs(local.z)*1.4f){name=local.x>0?"Strafe_Right":"Strafe_Left";cal=5.69f;}
   else if(!body.isSprinting&&local.z<-.4f){name="Backward";cal=5.69f;}
   // Starting from a stop plays Move_Start first unless sprinting.
   if(lastGait==null&&!body.isSprinting){lastGait=name;Play("Move_Start",1,.1f,true,.1f);return;}
   lastGait=name;Play(name,Mathf.Clamp(speed/cal,.35f,3),0,false,.1f);
   // Each half of the clip's length counts as one step, and the step's parity picks the left or
   // right foot.
   int step=Mathf.FloorToInt(player[name].time/(player[name].length*.5f));
   if(step!=lastStep){if(lastStep>=0&&footsteps)footsteps.Footstep(step%2==0?"TobiramaFootL":"TobiramaFootR",null);lastStep=step;}
  }
 }
 /// <summary>
 /// The death state is destroyed only after 10 seconds of fixedAge, and the Visual's own death
 /// clips replace the default death animation.
 /// </summary>
 public class TobiramaDeath:EntityStates.GenericCharacterDeath {public override bool shouldAutoDestroy=>fixedAge>10;public override void PlayDeathAnimation(float duration){var v=characterBody.modelLocator.modelTransform.GetComponentInChildren<Visual>();if(v)v.BeginDeath();var s=characterBody.GetComponent<TobiBody>();if(s)s.Clear();}}
}
