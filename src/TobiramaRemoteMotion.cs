using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    /// <summary>
    /// Motion that every peer can read. Only the body's authority simulates the motor, so there
    /// the motor's velocity and jump count pass through; other peers derive them from position
    /// changes.
    /// </summary>
    public class TobiramaRemoteMotion : MonoBehaviour
    {
        CharacterBody body;
        Vector3 last, velocity;
        int jumps;
        bool sampled;

        public static TobiramaRemoteMotion For(CharacterBody b) => b.GetComponent<TobiramaRemoteMotion>() ?? b.gameObject.AddComponent<TobiramaRemoteMotion>();

        bool Authority => body && body.characterMotor && Util.HasEffectiveAuthority(gameObject);
        public Vector3 Velocity => Authority ? body.characterMotor.velocity : velocity;
        public int Jumps => Authority ? body.characterMotor.jumpCount : jumps;

        void Awake() { body = GetComponent<CharacterBody>(); last = transform.position; }

        void FixedUpdate()
        {
            var p = transform.position; var step = p - last; last = p;
            if (!body || Authority) { sampled = false; return; }
            // A jump of more than 3 m in one tick is a teleport, not motion: skipped.
            if (step.magnitude > 3f) return;
            var v = step / Time.fixedDeltaTime;
            bool grounded = body.characterMotor && body.characterMotor.isGrounded;
            // An upward kick of more than 4 m/s in one tick counts as a jump; landing resets.
            if (sampled && v.y - velocity.y > 4f) jumps++;
            else if (grounded && v.y <= .5f) jumps = 0;
            velocity = v; sampled = true;
        }
    }
}
