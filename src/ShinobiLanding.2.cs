using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TobiramaSenju
{
    // Halves fall damage taken by the character on the server and logs the resulting health loss.
    public static class ShinobiLanding
    {
        public static bool TestBypass; public static float LastInput, LastApplied, LastLoss;
        public static int Hits;
        public static void Init() { On.RoR2.HealthComponent.TakeDamage += Reduce; }
        private static void Reduce(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo info)
        {
            // The test bypass only applies while a preview test is active.
            bool fall = NetworkServer.active && self.body && self.body.GetComponent<TobiBody>() && (DamageType)(info.damageType & DamageType.FallDamage) != 0;
            float before = info.damage, hp = self.health;
            if (fall)
            {
                // Input 40 becomes 20; with the bypass set during an active preview test the full
                // damage goes through.
                LastInput = before; if (!PreviewTest.Active || !TestBypass) info.damage *= .5f; LastApplied = info.damage; Hits++;
            }
            try { orig(self, info); }
            finally { if (fall) { LastLoss = hp - self.health; Kit.Log("FALL_DAMAGE input=" + before + " applied=" + LastApplied + " loss=" + LastLoss + " bypass=" + TestBypass); info.damage = before; } }
        }
    }
}
