// Stand-in for RoR2's session side (Run, FixedTimeStamp, SceneDef/SceneInfo, PreGameController, lobby mannequins, camera rig, UI bits): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum DifficultyIndex { Invalid = -1, Easy = 0, Normal = 1, Hard = 2 }

    public partial class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public int stageClearCount;
        public SceneDef nextStageScene;
        public DifficultyIndex selectedDifficulty { get; set; } = DifficultyIndex.Normal;
        [NonSerialized] float startTime, startFixedTime, stopwatchOffset;
        public float time => Time.time - startTime;
        public float fixedTime => Time.fixedTime - startFixedTime;
        public float GetRunStopwatch() => fixedTime + stopwatchOffset;
        public void SetRunStopwatch(float t) { stopwatchOffset = t - fixedTime; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;

        void Awake() { instance = this; startTime = Time.time; startFixedTime = Time.fixedTime; }
        void Start() { onRunStartGlobal?.Invoke(this); }
        void OnDestroy() { if (instance == this) instance = null; onRunDestroyGlobal?.Invoke(this); }
        public void AdvanceStage(SceneDef nextScene) { stageClearCount++; if (SceneInfo.instance) SceneInfo.instance.sceneDef = nextScene; }
        public void PickNextStageSceneFromCurrentSceneDestinations() { nextStageScene = SceneInfo.instance ? SceneInfo.instance.sceneDef : null; }

        // A moment on the run's fixed clock (seconds since the run began, advancing in fixed steps).
        public partial struct FixedTimeStamp : IEquatable<FixedTimeStamp>, IComparable<FixedTimeStamp>
        {
            public readonly float t;
            public FixedTimeStamp(float t) { this.t = t; }
            static float tNow => instance ? instance.fixedTime : Time.fixedTime;
            public static FixedTimeStamp now => new FixedTimeStamp(tNow);
            public static readonly FixedTimeStamp zero = new FixedTimeStamp(0), positiveInfinity = new FixedTimeStamp(float.PositiveInfinity), negativeInfinity = new FixedTimeStamp(float.NegativeInfinity);
            public float timeUntil => t - tNow;
            public float timeSince => tNow - t;
            public float timeUntilClamped => Mathf.Max(timeUntil, 0);
            public float timeSinceClamped => Mathf.Max(timeSince, 0);
            public bool hasPassed => t <= tNow;
            public bool isInfinity => float.IsInfinity(t);
            public bool isPositiveInfinity => float.IsPositiveInfinity(t);
            public bool isNegativeInfinity => float.IsNegativeInfinity(t);
            public static FixedTimeStamp operator +(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t + b);
            public static FixedTimeStamp operator -(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t - b);
            public static float operator -(FixedTimeStamp a, FixedTimeStamp b) => a.t - b.t;
            public static bool operator <(FixedTimeStamp a, FixedTimeStamp b) => a.t < b.t;
            public static bool operator >(FixedTimeStamp a, FixedTimeStamp b) => a.t > b.t;
            public static bool operator <=(FixedTimeStamp a, FixedTimeStamp b) => a.t <= b.t;
            public static bool operator >=(FixedTimeStamp a, FixedTimeStamp b) => a.t >= b.t;
            public static bool operator ==(FixedTimeStamp a, FixedTimeStamp b) => a.t == b.t;
            public static bool operator !=(FixedTimeStamp a, FixedTimeStamp b) => a.t != b.t;
            public bool Equals(FixedTimeStamp o) => t == o.t;
            public override bool Equals(object o) => o is FixedTimeStamp f && Equals(f);
            public override int GetHashCode() => t.GetHashCode();
            public int CompareTo(FixedTimeStamp o) => t.CompareTo(o.t);
            public override string ToString() => "FixedTimeStamp{ t=" + t + " }";
        }
    }

    public partial class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef { get; set; }
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    // The lobby: exists until the run starts; holds the mannequin slots.
    public partial class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; private set; }
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
        public void StartRun() => StandIn.Game.StartRun();
    }

    public partial class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();
        public Camera sceneCam;
        public GameObject target;
        public LocalUser localUserViewer { get; set; }
        public TeamIndex targetTeamIndex { get; private set; } = TeamIndex.None;
        public CharacterBody targetBody => target ? target.GetComponent<CharacterBody>() : null;
        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
        // Follows the target from behind along its aim, 6 m back and 2 m up.
        void LateUpdate()
        {
            if (!target) return;
            var body = targetBody;
            var tc = target.GetComponent<TeamComponent>(); targetTeamIndex = tc ? tc.teamIndex : TeamIndex.None;
            var aim = body && body.inputBank ? body.inputBank.aimDirection : target.transform.forward;
            var pivot = body ? body.corePosition : target.transform.position;
            if (sceneCam) { sceneCam.transform.position = pivot - aim.normalized * 6f + Vector3.up * 2f; sceneCam.transform.rotation = Quaternion.LookRotation(pivot - sceneCam.transform.position); }
        }
    }

    // Key binding UI: raised when bindings change.
    public partial class InputBindingDisplayController : MonoBehaviour
    {
        public static Action onBindingsChanged;
        public int actionId;
        public string currentBindingText { get; private set; }
    }
}

namespace RoR2.UI
{
    public partial class TooltipProvider : MonoBehaviour
    {
        public string titleToken, bodyToken, overrideTitleText, overrideBodyText;
        public Color titleColor = Color.white, bodyColor = Color.white;
        public string titleText => string.IsNullOrEmpty(overrideTitleText) ? Language.GetString(titleToken) : overrideTitleText;
        public string bodyText => string.IsNullOrEmpty(overrideBodyText) ? Language.GetString(bodyToken) : overrideBodyText;
    }
}

namespace RoR2.SurvivorMannequins
{
    // A lobby slot: shows the network user's chosen survivor (its display prefab) in the user's current loadout.
    public partial class SurvivorMannequinSlotController : MonoBehaviour
    {
        public NetworkUser networkUser;
        [NonSerialized] Loadout currentLoadout = new Loadout();
        [NonSerialized] SurvivorDef currentSurvivorDef;
        [NonSerialized] GameObject mannequinInstance;
        [NonSerialized] bool loadoutDirty = true;
        public SurvivorDef survivorDef => currentSurvivorDef;
        public Transform mannequinInstanceTransform => mannequinInstance ? mannequinInstance.transform : null;

        void Update()
        {
            if (!networkUser) return;
            var def = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(d => d.bodyPrefab && BodyCatalog.FindBodyIndex(d.bodyPrefab) == networkUser.bodyIndexPreference);
            if (def != currentSurvivorDef)
            {
                currentSurvivorDef = def;
                if (mannequinInstance) Destroy(mannequinInstance);
                mannequinInstance = def && def.displayPrefab ? Instantiate(def.displayPrefab, transform.position, transform.rotation, transform) : null;
                loadoutDirty = true;
            }
            var l = new Loadout(); networkUser.networkLoadout.CopyLoadout(l);
            if (!l.ValueEquals(currentLoadout)) { l.Copy(currentLoadout); loadoutDirty = true; }
            if (loadoutDirty && mannequinInstance) { loadoutDirty = false; ApplyLoadoutToMannequinInstance(); }
        }

        void ApplyLoadoutToMannequinInstance()
        {
            var index = networkUser.bodyIndexPreference;
            int skin = (int)currentLoadout.bodyLoadoutManager.GetSkinIndex(index);
            var msc = mannequinInstance.GetComponentInChildren<ModelSkinController>(true);
            if (msc) msc.ApplySkin(skin);
            var preview = mannequinInstance.GetComponentInChildren<CharacterSelectSurvivorPreviewDisplayController>(true);
            if (preview)
            {
                preview.networkUser = networkUser;
                if (msc && skin >= 0 && skin < msc.skins.Length) preview.OnSkinChanged(msc.skins[skin]);
                var slots = BodyCatalog.GetBodyPrefabSkillSlots(index);
                for (int i = 0; i < slots.Length; i++)
                {
                    var fam = slots[i].skillFamily; uint v = currentLoadout.bodyLoadoutManager.GetSkillVariant(index, i);
                    if (fam && v < fam.variants.Length) preview.OnSkillChanged(fam.variants[v].skillDef);
                }
            }
        }
    }
}
