/*
 * Casts the tag skill. On entry it finds a ground point along the aim. At 0.6/speed seconds the
 * server attaches a TagSequence there, or the authority refunds the stock if no point was found,
 * and at 1.3/speed seconds the state ends. TagSequence then fires damage pulses on a server-side
 * schedule and evicts its owner's oldest sequence when three are live. It removes itself once its
 * pulses finish, its owner dies, or the cast is interrupted before completion.
 */
using System.Linq;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
namespace TobiramaSenju{
 public class TandemCast:TobiCast{
  bool released,valid;Vector3 target;TagSequence field;
  public override void OnEnter(){base.OnEnter();Play("Tandem_Paper_Bombs");TobiAudio.Send(characterBody,TobiAudio.Cast);
   Ray ray=GetAimRay();
   valid=Physics.Raycast(ray,out var hit,KitTuning.TagRange.Value,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
   // When the aim misses, this probes straight down from 4 m above the point min(25, range) along
   // the aim. The hit is accepted only if it lies within range of the aim origin.
   if(!valid){Vector3 far=ray.GetPoint(Mathf.Min(25,KitTuning.TagRange.Value));valid=Physics.Raycast(far+Vector3.up*4,Vector3.down,out hit,30,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&Vector3.Distance(ray.origin,hit.point)<=KitTuning.TagRange.Value;}
   target=hit.point+hit.normal*.1f;
   if(valid&&NetworkServer.active)KitVfx.Emit(KitVfx.indicator,target,KitTuning.TagRadius.Value);}
  public override void FixedUpdate(){base.FixedUpdate();
   // At speed 2 the release comes at 0.3 s and the state ends at 0.65 s.
   if(!released&&fixedAge>=.6f/speed){
    released=true;
    if(NetworkServer.active&&valid){field=gameObject.AddComponent<TagSequence>();field.Init(characterBody,target);Kit.Log("TAGS_RELEASE "+target);}
    else if(isAuthority&&!valid){skillLocator.special.AddOneStock();Kit.Log("TAGS_INVALID_SURFACE");}
   }
   if(isAuthority&&fixedAge>=1.3f/speed){completed=true;outer.SetNextStateToMain();}
  }
  /// <summary>
  /// An interruption before completion cancels the field that was already released.
  /// </summary>
  public override void OnExit(){if(!completed&&field)field.Cancel();base.OnExit();}
  /// <summary>
  /// The write order must match OnDeserialize.
  /// </summary>
  public override void OnSerialize(NetworkWriter w){base.OnSerialize(w);w.Write(valid);w.Write(target);}
  public override void OnDeserialize(NetworkReader r){base.OnDeserialize(r);valid=r.ReadBoolean();target=r.ReadVector3();}
 }
 public class TagSequence:MonoBehaviour{
  CharacterBody owner;Vector3 target;float start;int pulse;uint id;bool active;
  /// <summary>
  /// Each Cancel removes the oldest sequence from the list, so this loop ends once fewer than three
  /// remain.
  /// </summary>
  public void Init(CharacterBody b,Vector3 p){owner=b;target=p;start=Run.FixedTimeStamp.now.t;id=++Kit.Runtime(b).tagId;while(Kit.Runtime(b).tags.Count>=3)Kit.Runtime(b).tags[0].Cancel();Kit.Runtime(b).tags.Add(this);active=true;
   KitVfx.Field(b,target,id,start);}
  void FixedUpdate(){if(!NetworkServer.active||!active)return;
   if(!owner||!owner.healthComponent.alive){Cancel();return;}
   float age=Run.FixedTimeStamp.now.t-start;
   int total=Mathf.Clamp(KitTuning.TagPulses.Value,1,32);
   float interval=Mathf.Max(.1f,KitTuning.TagInterval.Value);
   // Catches up on every pulse whose time has passed, so one tick can fire several pulses.
   while(pulse<total&&age>=KitTuning.TagDelay.Value+pulse*interval){
    // The radius grows from 7.5 m on pulse 0, since 11.25 × (0.65 + 0.35/21) = 7.5, to the full
    // 11.25 m on the last pulse.
    float radius=KitTuning.TagRadius.Value*Mathf.Lerp(.65f,1,(pulse+1f)/total);
    Kit.TagBlast(owner,target,radius,owner.damage*KitTuning.TagDamage.Value,owner.RollCrit(),"TAG_PULSE_"+pulse);
    // Burst height cycles through 0.6, 4.2 and 7.8 m.
    float burstY=.6f+pulse%3*3.6f;
    KitVfx.Emit(KitVfx.explosion,target+Vector3.up*burstY,radius*(pulse==total-1?1:.68f));
    TobiAudio.Send(owner,TobiAudio.MarkDamage,target+Vector3.up*burstY);
    Kit.Log("TAG_PULSE "+pulse+" age="+age+" totalCoefficient="+total*KitTuning.TagDamage.Value);pulse++;}
   // Ends 0.85 s after the scheduled time of the last pulse.
   if(pulse>=total&&age>KitTuning.TagDelay.Value+(total-1)*interval+.85f)Cancel();
  }
  public void Cancel(){
   // The active flag turns repeat calls into no-ops.
   if(!active)return;
   active=false;
   if(owner){KitVfx.StopField(owner,id);Kit.Runtime(owner).tags.Remove(this);}
   UnityEngine.Object.Destroy(this);
   Kit.Log("TAG_CLEANUP");
  }
 }
}
