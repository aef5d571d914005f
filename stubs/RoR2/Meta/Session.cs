// Stand-in for RoR2's session side (Run, FixedTimeStamp, PreGameController, lobby mannequins, camera rig, UI bits): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        [NonSerialized] float startFixedTime;
        public float fixedTime => Time.fixedTime - startFixedTime;

        void Awake() { instance = this; startFixedTime = Time.fixedTime; }
        void OnDestroy() { if (instance == this) instance = null; }

        // A moment on the run's fixed clock (seconds since the run began, advancing in fixed steps).
        public partial struct FixedTimeStamp
        {
            public readonly float t;
            public FixedTimeStamp(float t) { this.t = t; }
            static float tNow => instance ? instance.fixedTime : Time.fixedTime;
            public static FixedTimeStamp now => new FixedTimeStamp(tNow);
        }
    }

    // The lobby: exists until the run starts; holds the mannequin slots.
    public partial class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; private set; }
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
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
            // The rig only places and aims the camera. RoR2's camera rig also runs camera states,
            // uses the body's camera parameters and handles the crosshair and HUD, and this stub
            // does none of these.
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
    }
}

namespace RoR2.UI
{
    // Kept (empty) so the namespace exists: the plugin has `using RoR2.UI;`.
    public partial class TooltipProvider : MonoBehaviour { }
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
