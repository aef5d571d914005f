/*
 * Binds the tunable numbers for three skills to a BepInEx config file, keyed by skill section and
 * setting name, and exposes the entries as static fields. Init must run before any code reads an
 * entry, otherwise the fields are still null. The tag code in TandemCast.2.cs reads .Value at each
 * use rather than caching it, so a changed value applies on its next read.
 */
using BepInEx; using BepInEx.Configuration; using RoR2;
using System.Collections.Generic; using System.Linq;
namespace TobiramaSenju {
 public static class KitTuning
 {
  public static ConfigEntry<float>WaterDamage,WaterRadius,WaterSpeed,WaterLife,WaterCooldown,WaterProc
   ,KunaiDamage,KunaiSpeed,AnchorLife,RaijinCooldown,KunaiProc,ArrivalRadius
   ,TagDamage,TagRadius,TagCooldown,TagInterval,TagDelay,TagRange,TagProc,TagHeight;
  /// <summary>
  /// TagSequence clamps this to 1..32, so values outside that range are stored here but not used as
  /// written.
  /// </summary>
  public static ConfigEntry<int>TagPulses;
  /// <summary>
  /// Each Bind is keyed by section and key, so renaming either makes BepInEx create a fresh entry
  /// holding the default.
  /// </summary>
  public static void Init(ConfigFile c){
   WaterDamage=c.Bind("Water Dragon","Damage",18f,"Playtest coefficient, one splash per projectile.");WaterRadius=c.Bind("Water Dragon","Playable03Radius",7.5f,"Splash metres.");
   WaterSpeed=c.Bind("Water Dragon","Speed",38f,"Metres per second.");WaterLife=c.Bind("Water Dragon","Lifetime",4f,"Seconds, long range capped by lifetime.");
   WaterCooldown=c.Bind("Water Dragon","Cooldown",7f,"Seconds; starts on cast completion/interruption.");WaterProc=c.Bind("Water Dragon","Proc",1f,"Per target splash coefficient.");
   KunaiDamage=c.Bind("Flying Raijin","KunaiDamage",4f,"Each of the first two projectiles.");KunaiSpeed=c.Bind("Flying Raijin","Speed",48f,"Projectile m/s.");
   AnchorLife=c.Bind("Flying Raijin","AnchorLifetime",3f,"Expires without teleport.");RaijinCooldown=c.Bind("Flying Raijin","Cooldown",9f,"Two base charges. One consumed per burst; free recast. Sequential recharge begins on state end.");
   KunaiProc=c.Bind("Flying Raijin","Proc",.8f,"First two kunai.");ArrivalRadius=c.Bind("Flying Raijin","ArrivalSearchRadius",3f,"Maximum clearance search around impact, never through a wall.");
   // TagRange bounds the aimed raycast; the fallback downward probe starts no more than 25 m along
   // the aim.
   TagHeight=c.Bind("Tandem Tags","FinalPlaytestVerticalSpan",7f,"Vertical center segment of the damage capsule; horizontal radius is unchanged.");
   // With the defaults, 21 pulses of 4.457143 add up to a total coefficient of about 93.6, and 21
   // pulses of 0.0667 proc sum to about 1.4.
   TagDamage=c.Bind("Tandem Tags","FinalPlaytestDamagePerPulse",4.457143f,"Coefficient per pulse; repeated pulses intentional.");TagRadius=c.Bind("Tandem Tags","Playable03Radius",11.25f,"Final area radius.");
   TagCooldown=c.Bind("Tandem Tags","Cooldown",28f,"Seconds.");TagPulses=c.Bind("Tandem Tags","Playable03Pulses",21,"Bounded to 1..32 authoritative damage pulses.");
   // TagSequence floors the interval at 0.1 s. With the defaults, pulses fire at 1.0, 1.3 and so
   // on up to 7.0 s after release.
   TagInterval=c.Bind("Tandem Tags","Playable03PulseInterval",.3f,"Seconds between authoritative pulses; default first-to-last detonation span is six seconds.");TagDelay=c.Bind("Tandem Tags","FirstPulseDelay",1f,"Seconds after initial throw; includes travel/multiplication.");TagRange=c.Bind("Tandem Tags","MaxRange",30f,"Aimed valid surface search range.");TagProc=c.Bind("Tandem Tags","Playable03ProcPerPulse",.06666666f,"Each deduplicated victim per pulse.");
  }
 }
}
