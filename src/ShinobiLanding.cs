/*
 * Init hooks HealthComponent.TakeDamage; Reduce changes only server-side fall-damage hits on
 * bodies with TobiBody, calls the original, and then restores info.damage.
 */
using RoR2;
using UnityEngine.Networking;
namespace TobiramaSenju {
// Halves fall damage taken by the character on the server and logs the resulting health loss.
public static class ShinobiLanding {
    public static float LastInput,LastApplied,LastLoss;public static int Hits;
    public static void Init(){On.RoR2.HealthComponent.TakeDamage+=Reduce;}
    static void Reduce(On.RoR2.HealthComponent.orig_TakeDamage orig,HealthComponent self,DamageInfo info){
        bool mine=NetworkServer.active&&self.body&&self.body.GetComponent<TobiBody>()&&((DamageType)(info.damageType&DamageType.FallDamage))!=0;
        float input=info.damage;float before=self.health;
        if(mine){LastInput=input;info.damage=input*.5f;LastApplied=info.damage;Hits++;}
        // The finally block restores the original damage even if orig throws. Loss is measured
        // from health alone.
        try{orig(self,info);}finally{if(mine){LastLoss=before-self.health;Kit.Log("FALL_DAMAGE input="+input+" applied="+LastApplied+" loss="+LastLoss);info.damage=input;}}
    }
}}
