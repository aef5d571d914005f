// Stand-in for KinematicCharacterController: not the real KCC; written for the TobiramaSenju plugin's host example.
using UnityEngine;

namespace KinematicCharacterController
{
    // The motor holds the body capsule; RoR2.CharacterMotor does the moving on top of it.
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule => GetComponent<CapsuleCollider>();
        // Until this time the ground probe is skipped, so a jump or launch leaves the ground.
        public float mustUngroundUntil { get; private set; } = float.NegativeInfinity;
        public bool MustUnground() => Time.fixedTime < mustUngroundUntil;

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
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
