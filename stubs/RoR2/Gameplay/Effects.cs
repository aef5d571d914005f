// Stand-in for RoR2 effects (EffectManager, EffectData, EffectComponent, EffectDef, ...): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum EffectIndex { Invalid = -1 }

    public partial class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        public uint genericUInt;
        public bool genericBool;
        public Color32 color = new Color32(255, 255, 255, 255);
        public short modelChildIndex = -1;
        public EffectIndex effectIndex = EffectIndex.Invalid;
        NetworkInstanceId rootId;
        GameObject rootRef;

        // The reference travels as a network id; a host resolves it through NetworkServer.FindLocalObject (an object without a
        // network id is kept as a direct reference).
        public GameObject rootObject { get => ResolveNetworkedObjectReference(); set => SetNetworkedObjectReference(value); }
        public void SetNetworkedObjectReference(GameObject networkedObject)
        {
            rootRef = networkedObject;
            var id = networkedObject ? networkedObject.GetComponent<NetworkIdentity>() : null;
            rootId = id ? id.netId : new NetworkInstanceId(0);
        }
        public GameObject ResolveNetworkedObjectReference()
        {
            if (!rootId.IsEmpty()) { var o = NetworkServer.active ? NetworkServer.FindLocalObject(rootId) : ClientScene.FindLocalObject(rootId); if (o) return o; }
            return rootRef ? rootRef : null;
        }
        public void SetHurtBoxReference(HurtBox hurtBox) { SetNetworkedObjectReference(hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : null); modelChildIndex = hurtBox ? hurtBox.indexInGroup : (short)-1; }
        public void SetHurtBoxReference(GameObject g) => SetNetworkedObjectReference(g);
        public EffectData Clone() => (EffectData)MemberwiseClone();
        public static void Copy(EffectData src, EffectData dest)
        {
            dest.origin = src.origin; dest.start = src.start; dest.rotation = src.rotation; dest.scale = src.scale; dest.genericFloat = src.genericFloat;
            dest.genericUInt = src.genericUInt; dest.genericBool = src.genericBool; dest.color = src.color; dest.modelChildIndex = src.modelChildIndex;
            dest.effectIndex = src.effectIndex; dest.rootId = src.rootId; dest.rootRef = src.rootRef;
        }
        public void Reset() => Copy(new EffectData(), this);
    }

    public partial class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public EffectIndex effectIndex = EffectIndex.Invalid;
        public bool positionAtReferencedTransform, parentToReferencedTransform, applyScale, disregardZScale;
        public string soundName;
        [NonSerialized] bool started;
        // Places the effect on the referenced object when asked, and plays the effect's sound.
        void Start()
        {
            if (started) return; started = true;
            if (effectData != null && (positionAtReferencedTransform || parentToReferencedTransform))
            {
                var root = effectData.ResolveNetworkedObjectReference();
                var t = root ? root.transform : null;
                if (t && effectData.modelChildIndex >= 0)
                {
                    var b = root.GetComponent<CharacterBody>(); var model = b && b.modelLocator ? b.modelLocator.modelTransform : null;
                    var cl = model ? model.GetComponent<ChildLocator>() : null; var c = cl ? cl.FindChild(effectData.modelChildIndex) : null; if (c) t = c;
                }
                if (t)
                {
                    if (positionAtReferencedTransform) { transform.position = t.position; transform.rotation = t.rotation; }
                    if (parentToReferencedTransform) transform.SetParent(t, true);
                }
            }
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
        }
    }

    public partial class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public string prefabName => prefab ? prefab.name : "";
        public EffectComponent prefabEffectComponent => prefab ? prefab.GetComponent<EffectComponent>() : null;
        public VFXAttributes prefabVfxAttributes => prefab ? prefab.GetComponent<VFXAttributes>() : null;
        public string spawnSoundEventName;
        public EffectDef() { }
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    public partial class EffectManagerHelper : MonoBehaviour
    {
        public sealed class EffectPool { }
        // Pooling is not simulated: no effect has an owning pool, so the plugin destroys its effects.
        public EffectPool OwningPool => null;
        public void ReturnToPool() { Destroy(gameObject); }
    }

    public partial class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }
        public bool DoNotPool, DoNotCullPool;
        public VFXPriority vfxPriority = VFXPriority.Always;
        public VFXIntensity vfxIntensity;
        public Light[] optionalLights = new Light[0];
        public ParticleSystem[] secondaryParticleSystem = new ParticleSystem[0];
    }

    public static partial class EffectManager
    {
        public static event Action<GameObject, EffectData, bool> onEffectSpawned;
        // Clones the prefab at data.origin with data.rotation (scaled by data.scale when the prefab's EffectComponent has applyScale)
        // with EffectComponent.effectData set to a copy of the data before the clone's Awake/OnEnable/Start run.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            var pc = effectPrefab.GetComponent<EffectComponent>();
            var data = effectData.Clone();
            var saved = pc ? pc.effectData : null;
            GameObject go;
            if (pc) pc.effectData = data;
            try { go = UnityEngine.Object.Instantiate(effectPrefab, data.origin, data.rotation); }
            finally { if (pc) pc.effectData = saved; }
            var ec = go.GetComponent<EffectComponent>();
            if (ec)
            {
                ec.effectData = data;
                if (ec.applyScale) go.transform.localScale = Vector3.one * data.scale;
            }
            onEffectSpawned?.Invoke(go, data, transmit);
        }
        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!obj) return;
            var b = obj.GetComponent<CharacterBody>(); var model = b && b.modelLocator ? b.modelLocator.modelTransform : null;
            var cl = model ? model.GetComponent<ChildLocator>() : null; var t = cl ? cl.FindChild(muzzleName) : null;
            SpawnEffect(effectPrefab, new EffectData { origin = t ? t.position : obj.transform.position, rotation = t ? t.rotation : obj.transform.rotation }, transmit);
        }
    }

    [Serializable] public partial struct Wave
    {
        public float amplitude, frequency, cycleOffset;
        public float Evaluate(float t) => Mathf.Sin(2f * Mathf.PI * (frequency * t + cycleOffset)) * amplitude;
    }

    // Camera shake is not simulated; the emitter keeps its settings and its current amplitude.
    public partial class ShakeEmitter : MonoBehaviour
    {
        public bool shakeOnStart = true, shakeOnEnable, scaleShakeRadiusWithLocalScale, amplitudeTimeDecay = true;
        public float duration = 1f, radius = 10f;
        public Wave wave;
        [NonSerialized] float stopwatch = float.PositiveInfinity;
        public float CurrentAmplitude => stopwatch < duration ? wave.amplitude * (amplitudeTimeDecay ? 1f - stopwatch / duration : 1f) : 0f;
        void Start() { if (shakeOnStart) StartShake(); }
        void OnEnable() { if (shakeOnEnable) StartShake(); }
        public void StartShake() { stopwatch = 0f; }
        void Update() { if (stopwatch < duration) stopwatch += Time.deltaTime; }
    }
}
