/*
 * While a pregame lobby exists, it watches each local user's body preference every frame. A change
 * stops any playing line, and choosing the Tobirama body arms a 0.18 s delay in unscaled time. If
 * the choice still holds when the delay ends, the loadout decides Japanese or English, and the
 * line plays on a fresh emitter. Leaving the lobby clears all state and stops audio.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace TobiramaSenju {
/// <summary>
/// Plays a local voice line shortly after a local player picks GarvedexTobiramaBody in the lobby.
/// </summary>
public sealed class SelectionVoice : MonoBehaviour {
    /// <summary>
    /// choices keeps the last body seen per user; pending holds one user, so the latest change
    /// wins.
    /// </summary>
    readonly Dictionary<NetworkUser, BodyIndex> choices = new Dictionary<NetworkUser, BodyIndex>(); GameObject emitter; uint playing; NetworkUser pending; float pendingAt;
    public static int Plays; public static uint LastLanguage, LastPlayingID;
    void Update(){
        if(!PreGameController.instance){choices.Clear();pending=null;Stop();return;}
        foreach(var user in NetworkUser.readOnlyInstancesList){if(user&&user.isLocalPlayer){
            BodyIndex index=user.bodyIndexPreference;BodyIndex old; if(!choices.TryGetValue(user,out old)||old!=index){choices[user]=index;Stop();pending=null;
            if(index==BodyCatalog.FindBodyIndex("GarvedexTobiramaBody")){pending=user;pendingAt=Time.unscaledTime+.18f;}
            }
        }}
        if(pending&&Time.unscaledTime>=pendingAt){var u=pending;pending=null;
            // The preference is checked again because it may have changed during the delay.
            if(u.bodyIndexPreference!=BodyCatalog.FindBodyIndex("GarvedexTobiramaBody"))return;
            Loadout l=new Loadout();u.networkLoadout.CopyLoadout(l);uint skin=l.bodyLoadoutManager.GetSkinIndex(u.bodyIndexPreference);bool jp=VoiceLoadout.Get(l,u.bodyIndexPreference)==VoiceLoadout.Lang.Japanese;
            Stop();
            // Volume is clamped to 0–2, and the emitter destroys itself after 8 s even if Stop is
            // never called.
            emitter=new GameObject("Tobirama selection-only voice");emitter.AddComponent<AkGameObj>();AkSoundEngine.SetGameObjectOutputBusVolume(emitter,null,Mathf.Clamp(TobiAudio.VoiceLevel.Value,0f,2f));
            playing=AkSoundEngine.PostEvent(jp?"Play_TBI01_jp_selection_local":"Play_TBI01_en_selection_local",emitter);LastPlayingID=playing;LastLanguage=(uint)(jp?1:0);Plays++;UnityEngine.Object.Destroy(emitter,8f);
            Kit.Log("SELECTION_VOICE skin="+skin+" voice="+(jp?"JP":"EN")+" id="+playing+" count="+Plays);
        }
    }
    /// <summary>
    /// Stops with a 70 ms transition and destroys the emitter 0.08 s later, after that transition.
    /// </summary>
    void Stop(){if(playing!=0)AkSoundEngine.StopPlayingID(playing,70);playing=0;if(emitter)UnityEngine.Object.Destroy(emitter,.08f);emitter=null;}
    void OnDestroy(){Stop();}
}}
