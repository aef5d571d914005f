// Stand-in for RoR2 effects (EffectManager, EffectData, EffectComponent, EffectDef, ...): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        public uint genericUInt;
        public Color32 color = new Color32(255, 255, 255, 255);
        public short modelChildIndex = -1;
        NetworkInstanceId rootId;
        GameObject rootRef;

        // The reference travels as a network id; a host resolves it through NetworkServer.FindLocalObject (an object without a
        // network id is kept as a direct reference).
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
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public partial class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool positionAtReferencedTransform, parentToReferencedTransform, applyScale;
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
        public bool DoNotPool;
    }

    public static partial class EffectManager
    {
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
        }
    }

    [Serializable] public partial struct Wave
    {
        public float amplitude, frequency, cycleOffset;
    }

    // Camera shake is not simulated; the emitter keeps its settings and the time since it started shaking.
    public partial class ShakeEmitter : MonoBehaviour
    {
        public bool shakeOnStart = true, shakeOnEnable, amplitudeTimeDecay = true;
        public float duration = 1f, radius = 10f;
        public Wave wave;
        [NonSerialized] float stopwatch = float.PositiveInfinity;
        void Start() { if (shakeOnStart) StartShake(); }
        void OnEnable() { if (shakeOnEnable) StartShake(); }
        public void StartShake() { stopwatch = 0f; }
        void Update() { if (stopwatch < duration) stopwatch += Time.deltaTime; }
    }
}
