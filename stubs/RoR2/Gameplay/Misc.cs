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
        // One process is the server and the local client: every live object is under this machine's authority.
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject;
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
    }
}

public partial class ChildLocator : UnityEngine.MonoBehaviour
{
    [Serializable] public struct NameTransformPair { public string name; public UnityEngine.Transform transform; }
    public NameTransformPair[] transformPairs = new NameTransformPair[0];
    public UnityEngine.Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
}
