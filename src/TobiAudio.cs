/*
 * Plays the character's voice and effect sounds on every client through networked effects. Init
 * binds three gain settings, loads the sound banks and builds the cue prefab, and it must run
 * before Send. On the server, Send spawns a cue carrying a kind code, a skin flag and a rising
 * serial. On each client, the cue hands that data to a TobiVoice on the owner and then destroys
 * itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using RoR2;
namespace TobiramaSenju {
    public static class TobiAudio {
        public static GameObject cue;
        public static ConfigEntry<float> VoiceLevel,PrepLevel,EffectLevel;
        /// <summary>
        /// Incremented before each send, so the first serial is 1 and receivers, whose last starts
        /// at 0, accept it.
        /// </summary>
        static uint serial;
        public static void Init(ConfigFile c) {
            VoiceLevel=c.Bind("Audio","VoiceVolume",1f,"Voice gain, 0..2. Pitch and playback speed are unchanged.");
            PrepLevel=c.Bind("Audio","PreparationVolume",.72f,"Independent preparation gain, 0..2.");
            EffectLevel=c.Bind("Audio","EffectsVolume",.8f,"Shared kunai and teleport effect gain, 0..2.");
            SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Visual.Assets,"Audio","TobiramaFinal01.bnk")));
            foreach(string bank in new[]{"char_treeBot","char_Huntress"})SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Application.streamingAssetsPath,"Audio/GeneratedSoundBanks/Windows",bank+".bnk")));
            // DoNotPool is set on the template, so each spawned cue is its own instance.
            GameObject obj=new GameObject("TobiramaAudioCue");obj.AddComponent<EffectComponent>();obj.AddComponent<VFXAttributes>().DoNotPool=true;obj.AddComponent<TobiAudioCue>();
            cue=PrefabAPI.InstantiateClone(obj,"TobiramaAudioCue",false);UnityEngine.Object.DestroyImmediate(obj);KitVfx.effects.Add(new EffectDef(cue));
            Kit.WaterReleased+=(b,p)=>Send(b,4,p);Kit.WaterImpacted+=(b,p)=>Send(b,5,p);
        }
        public static void Send(CharacterBody b,int kind,Vector3? point=null) {
            if(!NetworkServer.active||!b)return;
            // Skin 1 adds 16: kind 3 sent on skin 1 packs 19, which Receive splits into kind 3
            // with the Japanese flag.
            EffectData d=new EffectData{origin=point??b.corePosition,genericUInt=++serial,genericFloat=kind+(b.skinIndex==1 ? 16 : 0)};d.SetNetworkedObjectReference(b.gameObject);
            EffectManager.SpawnEffect(cue,d,true);Kit.Log("AUDIO_SEND kind="+kind+" skin="+b.skinIndex+" serial="+serial+" time="+Time.time);
        }
    }
    public class TobiAudioCue:MonoBehaviour {
        IEnumerator Start(){
            EffectData d=GetComponent<EffectComponent>().effectData;GameObject owner=null;
            // The reference may not resolve at once, so it retries for up to 10 frames; the cue is
            // destroyed whether or not an owner appears.
            for(int i=0;i<10&&!owner;i++){owner=d.ResolveNetworkedObjectReference();if(!owner)yield return null;}
            if(owner){
                TobiVoice voice=owner.GetComponent<TobiVoice>()??owner.AddComponent<TobiVoice>();
                voice.Receive((int)d.genericFloat,d.genericUInt,d.origin);
            }
            UnityEngine.Object.Destroy(gameObject);
        }
    }
    public class TobiVoice:MonoBehaviour {
        /// <summary>
        /// voice and prep hold playing IDs, with 0 meaning none; a speechAt of -1 means no line is
        /// queued.
        /// </summary>
        CharacterBody body;uint last,voice,prep;float voiceUntil;string pending;bool pendingJapanese,local,lastRaijin;GameObject voiceEmitter,prepEmitter;float speechAt=-1f;
        void Awake(){body=GetComponent<CharacterBody>();local=body&&body.isPlayerControlled&&Util.HasEffectiveAuthority(gameObject);voiceEmitter=Emitter("Voice");prepEmitter=Emitter("Preparation");}
        GameObject Emitter(string label){GameObject x=new GameObject("Tobirama "+label);x.transform.SetParent(transform,false);x.AddComponent<AkGameObj>();return x;}
        static void Stop(ref uint id,int fade=60){if(id!=0)AkSoundEngine.StopPlayingID(id,fade);id=0;}
        /// <summary>
        /// Level is clamped to 0..2; the authoritative player gets the _local variant, so jp_raijin
        /// posts Play_TBF01_jp_raijin_local.
        /// </summary>
        uint Play(string name,GameObject emitter,float level){AkSoundEngine.SetGameObjectOutputBusVolume(emitter,null,Mathf.Clamp(level,0,2));uint id=AkSoundEngine.PostEvent("Play_TBF01_"+name+(local?"_local":""),emitter);Kit.Log("AUDIO_PLAY "+name+" id="+id+" time="+Time.time);return id;}
        public void Receive(int packed,uint sequence,Vector3 point){
            // Sequences not above the last one seen are dropped as stale or duplicate.
            if(sequence<=last)return;last=sequence;bool jp=packed>=16;int kind=packed%16;
            // Preparation starts now and the water or tags line is queued 0.1 s later for Update,
            // so packed 16 queues jp_water.
            if(kind==0||kind==1){lastRaijin=false;Stop(ref prep);Stop(ref voice);prep=Play("prep",prepEmitter,TobiAudio.PrepLevel.Value);pending=(jp?"jp_":"en_")+(kind==0?"water":"tags");pendingJapanese=jp;speechAt=Time.time+.1f;return;}
            if(kind==2){OneShot("whoosh",point,true);return;}
            // A repeat teleport while the raijin line is still within voiceUntil keeps only the
            // effect sound; otherwise any queued line is cancelled and raijin restarts.
            if(kind==3){OneShot("Play_huntress_shift_start",point,false);if(!lastRaijin||Time.time>=voiceUntil){lastRaijin=true;Stop(ref voice);speechAt=-1;voice=Play(jp?"jp_raijin":"en_raijin",voiceEmitter,TobiAudio.VoiceLevel.Value);voiceUntil=Time.time+(jp?2.55f:2.841f);}else Kit.Log("AUDIO_RAIJIN_COALESCED second successful teleport; effect retained");return;}
            // Kinds 4 to 6 post stock game events; kind 7 cancels queued speech and stops both
            // voices.
            if(kind==4)OneShot("Play_treeBot_m2_launch",point,false);else if(kind==5)OneShot("Play_treeBot_m2_impact",point,false);
            else if(kind==6)OneShot("Play_lemurianBruiser_m1_explode",point,false);else if(kind==7){speechAt=-1;Stop(ref prep);Stop(ref voice);voiceUntil=0;}
        }
        /// <summary>
        /// Each one-shot gets a detached emitter at the point, destroyed after 3 seconds; names
        /// containing explode play at 40% of effect gain.
        /// </summary>
        void OneShot(string name,Vector3 p,bool supplied){GameObject e=Emitter("Shared effect");e.transform.SetParent(null);e.transform.position=p;uint id;if(supplied)id=Play(name,e,TobiAudio.EffectLevel.Value);else{AkSoundEngine.SetGameObjectOutputBusVolume(e,null,Mathf.Clamp(TobiAudio.EffectLevel.Value*(name.Contains("explode")?.40f:1f),0,2));id=AkSoundEngine.PostEvent(name,e);Kit.Log("AUDIO_SFX "+name+" id="+id+" time="+Time.time);}UnityEngine.Object.Destroy(e,3);}
        /// <summary>
        /// Death or a missing health component stops everything; otherwise a due queued line plays
        /// and voiceUntil is set from its length, so en_water gives 3.20 s.
        /// </summary>
        void Update(){if(!body||!body.healthComponent||!body.healthComponent.alive){speechAt=-1;Stop(ref voice);Stop(ref prep);}else if(speechAt>=0&&Time.time>=speechAt){speechAt=-1;voice=Play(pending,voiceEmitter,TobiAudio.VoiceLevel.Value);voiceUntil=Time.time+(pending.EndsWith("water") ? (pendingJapanese ? 3.96f : 3.20f) : (pendingJapanese ? 2.76f : 2.43f));}}
        void OnDisable(){speechAt=-1;Stop(ref voice);Stop(ref prep);}        
    }
}
