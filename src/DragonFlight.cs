/*
 * Keeps a DragonBody following this object: it is created on first enable, fed position and
 * forward every LateUpdate, and crashed where this object stands on disable.
 */
using RoR2;
using UnityEngine;

namespace TobiramaSenju
{
    /// <summary>
    /// Drives a living water body (DragonBody) along this object's flight.
    /// </summary>
    public class DragonFlight : MonoBehaviour
    {
        DragonBody body;
        public static int Built;
        void OnEnable()
        {
            if (!body)
            {
                body = new GameObject("TobiramaDragonBody").AddComponent<DragonBody>();
                Built++;
            }
            body.Feed(transform.position, transform.forward);
        }
        void LateUpdate() { if (body) body.Feed(transform.position, transform.forward); }
        /// <summary>
        /// Clearing body after Crash makes the next enable build a fresh body, and Built counts
        /// every such creation.
        /// </summary>
        void OnDisable() { if (body) { body.Crash(transform.position); body = null; } }
    }
}
