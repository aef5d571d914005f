// Stand-in for the Wwise Unity integration (AkSoundEngine, AkGameObj, callbacks): not the real Wwise; written for the TobiramaSenju plugin's host example.
// No sound: PostEvent returns an increasing playing id and writes "SOUND <event>" to the log.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT { AK_Success = 1, AK_Fail = 2, AK_InvalidParameter = 31 }

[Flags]
public enum AkCallbackType { AK_Duration = 0x8 }

public partial class AkCallbackInfo { }
public partial class AkDurationCallbackInfo : AkCallbackInfo
{
    public float fDuration { get; internal set; }
    public uint mediaID { get; internal set; }
}

public static partial class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
    private static readonly Queue<Action> pending = new Queue<Action>();
    static AkCallbackManager() { StandIn.World.FixedTick += PostCallbacks; }
    internal static void Enqueue(Action a) { pending.Enqueue(a); }
    // Like the integration's per-frame PostCallbacks: callbacks asked for by PostEvent arrive on a later step, not inside PostEvent.
    public static void PostCallbacks()
    {
        for (int n = pending.Count; n > 0; n--)
        {
            var a = pending.Dequeue();
            try { a(); } catch (Exception e) { Debug.LogError(e.ToString()); }
        }
    }
}

public partial class AkGameObj : MonoBehaviour { }

public static partial class AkSoundEngine
{
    // The stand-in knows no media, so every event reports this plain length (ms) in AK_Duration callbacks.
    public const float StandInDurationMs = 1000f;
    private static uint lastPlayingId;
    internal static readonly Dictionary<uint, string> playing = new Dictionary<uint, string>();

    // Wwise event ids are the FNV-1 32-bit hash of the lower-cased name.
    public static uint GetIDFromString(string name)
    {
        uint h = 2166136261;
        foreach (char c in (name ?? "").ToLowerInvariant()) { h *= 16777619; h ^= (byte)c; }
        return h;
    }

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) => PostEvent(in_pszEventName, in_gameObjectID, 0, null, null);

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
    {
        // An invalid (null or destroyed) game object makes Wwise refuse the event: AK_INVALID_PLAYING_ID.
        if (!in_gameObjectID || string.IsNullOrEmpty(in_pszEventName)) return 0;
        uint id = ++lastPlayingId;
        playing[id] = in_pszEventName;
        StandIn.Log.Write("SOUND " + in_pszEventName);
        if (in_pfnCallback != null && (in_uFlags & (uint)AkCallbackType.AK_Duration) != 0)
        {
            var info = new AkDurationCallbackInfo { fDuration = StandInDurationMs, mediaID = GetIDFromString(in_pszEventName) };
            AkCallbackManager.Enqueue(() => in_pfnCallback(in_pCookie, AkCallbackType.AK_Duration, info));
        }
        return id;
    }

    public static AKRESULT StopPlayingID(uint in_playingID, int in_uTransitionDuration) => playing.Remove(in_playingID) ? AKRESULT.AK_Success : AKRESULT.AK_Fail;
    public static AKRESULT StopPlayingID(uint in_playingID) => StopPlayingID(in_playingID, 0);
    public static AKRESULT SetGameObjectOutputBusVolume(GameObject in_emitterID, GameObject in_listenerID, float in_fControlValue)
        => in_emitterID ? AKRESULT.AK_Success : AKRESULT.AK_InvalidParameter;
}
