// Stand-in for KinematicCharacterController: not the real KCC; written for the TobiramaSenju plugin's host example.
using UnityEngine;

namespace KinematicCharacterController
{
    // The motor holds the body capsule; RoR2.CharacterMotor does the moving on top of it.
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule => GetComponent<CapsuleCollider>();
        public BaseCharacterController CharacterController => GetComponent<BaseCharacterController>();
        public Vector3 BaseVelocity;
        public Vector3 TransientPosition => transform.position;
        public Quaternion TransientRotation => transform.rotation;
        public Vector3 CharacterUp => transform.up;
        public Vector3 CharacterForward => transform.forward;
        public Vector3 CharacterRight => transform.right;
        public float CapsuleRadius => Capsule ? Capsule.radius : 0.5f;
        public float CapsuleHeight => Capsule ? Capsule.height : 2f;
        public float MaxStableSlopeAngle = 55f;
        // Until this time the ground probe is skipped, so a jump or launch leaves the ground.
        public float mustUngroundUntil { get; private set; } = float.NegativeInfinity;
        public bool MustUnground() => Time.fixedTime < mustUngroundUntil;

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
        public void SetRotation(Quaternion rotation, bool bypassInterpolation = true) => transform.rotation = rotation;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true) { transform.position = position; transform.rotation = rotation; }
        public void MoveCharacter(Vector3 toPosition) => transform.position = toPosition;
        public void ForceUnground(float time = 0.1f)
        {
            mustUngroundUntil = Time.fixedTime + time;
            var m = GetComponent<RoR2.CharacterMotor>(); if (m) m.Unground();
        }
    }

    public abstract partial class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }
}
