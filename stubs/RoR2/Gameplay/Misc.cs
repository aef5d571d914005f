// Stand-in for RoR2 gameplay helpers (Util, TeleportHelper, ModelLocator, ChildLocator, ...): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) => string.IsNullOrEmpty(soundString) ? 0u : AkSoundEngine.PostEvent(soundString, gameObject);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) => forward.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;
        // One process is the server and the local client: every live object is under this machine's authority.
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject;
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) => networkIdentity;
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) => NetworkServer.active ? NetworkServer.FindLocalObject(networkInstanceId) : ClientScene.FindLocalObject(networkInstanceId);
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            if (percentChance >= 100f) return true;
            float roll = UnityEngine.Random.Range(0f, 100f);
            for (int i = 0; i < (int)Mathf.Abs(luck); i++) { float r = UnityEngine.Random.Range(0f, 100f); roll = luck > 0f ? Mathf.Min(roll, r) : Mathf.Max(roll, r); }
            return roll < percentChance;
        }
        public static bool CheckRoll(float percentChance, CharacterMaster master) => CheckRoll(percentChance, 0f, master);
        public static Vector3 GetCorePosition(GameObject bodyObject) { var b = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null; return b ? b.corePosition : bodyObject ? bodyObject.transform.position : Vector3.zero; }
        public static Vector3 GetCorePosition(CharacterBody body) => body ? body.corePosition : Vector3.zero;
        public static string GetBestBodyName(GameObject bodyObject) { var b = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null; return b ? b.GetDisplayName() : bodyObject ? bodyObject.name : "???"; }
        public static float ConvertAmplificationPercentageIntoReductionPercentage(float a) => (1f - 100f / (100f + a)) * 100f;
        public static float Remap(float value, float inMin, float inMax, float outMin, float outMax) => outMin + (value - inMin) / (inMax - inMin) * (outMax - outMin);
    }

    public static partial class TeleportHelper
    {
        // Moves the body's transform (Motor.SetPosition) to the given point and stops it. The plugin's callers pass the pivot
        // position (they add the transform-to-feet offset themselves), so the point is taken as the new transform position,
        // despite the parameter's name.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            if (!body) return;
            TeleportGameObject(body.gameObject, targetFootPosition);
        }
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            if (!gameObject) return;
            var motor = gameObject.GetComponent<CharacterMotor>();
            if (motor && motor.Motor) motor.Motor.SetPosition(newPosition, true); else gameObject.transform.position = newPosition;
            gameObject.transform.position = newPosition;
            if (motor) { motor.velocity = Vector3.zero; motor.rootMotion = Vector3.zero; }
            var rb = gameObject.GetComponent<Rigidbody>(); if (rb && !rb.isKinematic) rb.velocity = Vector3.zero;
        }
    }

    // The model stays parented under the body (no detaching); modelTransform and modelBaseTransform are plain references.
    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
        public bool autoUpdateModelTransform = true, dontDetatchFromParent = true, noCorpse, dontReleaseModelOnDeath, preserveModel, normalizeToFloor;
        public event Action<Transform> onModelChanged;
        public void SetModelTransform(Transform t) { modelTransform = t; onModelChanged?.Invoke(t); }
    }

    public enum MapNodeGroupType { Ground, Air, Rail }

    public partial class MapZone : MonoBehaviour
    {
        public enum ZoneType { OutOfBounds, KickOutPlayers }
        public enum TriggerType { TriggerExit, TriggerEnter }
        public ZoneType zoneType; public TriggerType triggerType;
    }

    public partial class VehicleSeat : NetworkBehaviour
    {
        public Transform seatPosition, exitPosition;
        [NonSerialized] CharacterBody passenger;
        public CharacterBody currentPassengerBody => passenger;
        public bool hasPassenger => passenger;
        public void AssignPassenger(GameObject bodyObject) { passenger = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null; }
        public void EjectPassenger() { var p = passenger; passenger = null; if (p && exitPosition) TeleportHelper.TeleportBody(p, exitPosition.position); }
        public void EjectPassenger(GameObject bodyObject) { if (passenger && passenger.gameObject == bodyObject) EjectPassenger(); }
    }

    // Equipment use is not simulated beyond the call: it reports whether the body has equipment to use.
    public partial class EquipmentSlot : NetworkBehaviour
    {
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EquipmentIndex equipmentIndex { get { var b = characterBody; return b && b.inventory ? b.inventory.GetEquipmentIndex() : EquipmentIndex.None; } }
        public int stock = 1;
        public bool PerformEquipmentAction(EquipmentDef equipmentDef) => equipmentDef && equipmentDef.equipmentIndex == equipmentIndex;
    }
}

namespace RoR2.CharacterAI
{
    // AI is not simulated: monsters stand still unless the host moves them.
    public partial class BaseAI : MonoBehaviour
    {
        public float fullVision = 100f;
        public bool neverRetaliateFriendlies, scanState;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;
    }
}

public partial class ChildLocator : UnityEngine.MonoBehaviour
{
    [Serializable] public struct NameTransformPair { public string name; public UnityEngine.Transform transform; }
    public NameTransformPair[] transformPairs = new NameTransformPair[0];
    public int Count => transformPairs.Length;
    public int FindChildIndex(string childName) { for (int i = 0; i < transformPairs.Length; i++) if (transformPairs[i].name == childName) return i; return -1; }
    public int FindChildIndex(UnityEngine.Transform childTransform) { for (int i = 0; i < transformPairs.Length; i++) if (transformPairs[i].transform == childTransform) return i; return -1; }
    public UnityEngine.Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
    public UnityEngine.Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
    public UnityEngine.GameObject FindChildGameObject(string childName) { var t = FindChild(childName); return t ? t.gameObject : null; }
    public string FindChildName(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].name : null;
}
