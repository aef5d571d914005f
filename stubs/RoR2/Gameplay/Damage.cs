// Stand-in for RoR2 (damage data, teams, layers): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags] public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1u << 0, BypassArmor = 1u << 1, ResetCooldownsOnKill = 1u << 2, SlowOnHit = 1u << 3,
        WeakOnHit = 1u << 4, Stun1s = 1u << 5, BypassBlock = 1u << 6, IgniteOnHit = 1u << 7, Freeze2s = 1u << 8,
        ClayGoo = 1u << 9, BleedOnHit = 1u << 10, Silent = 1u << 11, BypassOneShotProtection = 1u << 12, FallDamage = 1u << 13,
        Shock5s = 1u << 14, AOE = 1u << 15, DoT = 1u << 16
    }
    [Flags] public enum DamageTypeExtended : ulong { Generic = 0 }
    [Flags] public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, Hazard = 32 }
    public enum DamageColorIndex : byte { Default, Bleed, Heal, Item, Poison, WeakPoint, Fragile, Count }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType; public DamageTypeExtended damageTypeExtended; public DamageSource damageSource;
        public DamageTypeCombo(DamageType t, DamageTypeExtended e, DamageSource s) { damageType = t; damageTypeExtended = e; damageSource = s; }
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static explicit operator DamageType(DamageTypeCombo c) => c.damageType;
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageType b) => new DamageTypeCombo(a.damageType & b, 0, 0);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) => new DamageTypeCombo(a.damageType | b, a.damageTypeExtended, a.damageSource);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType & b.damageType, a.damageTypeExtended & b.damageTypeExtended, a.damageSource & b.damageSource);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType | b.damageType, a.damageTypeExtended | b.damageTypeExtended, a.damageSource | b.damageSource);
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.damageType == b.damageType && a.damageTypeExtended == b.damageTypeExtended && a.damageSource == b.damageSource;
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !(a == b);
        public override bool Equals(object o) => o is DamageTypeCombo c && c == this;
        public override int GetHashCode() => (int)damageType ^ (int)damageSource << 20;
        public override string ToString() => damageType + "/" + damageSource;
    }

    public partial struct ProcChainMask { public uint mask; }

    public partial class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected, canRejectForce = true;
        public DamageTypeCombo damageType;
        public Vector3 force, position;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
    }

    public partial class DamageReport
    {
        public DamageInfo damageInfo; public HealthComponent victim; public CharacterBody victimBody, attackerBody; public float damageDealt; public bool killed;
        public DamageReport(DamageInfo info, HealthComponent victim, float dealt, bool killed)
        { damageInfo = info; this.victim = victim; victimBody = victim ? victim.body : null; attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null; damageDealt = dealt; this.killed = killed; }
    }

    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }
    public enum HullClassification { Human, Golem, BeetleQueen, Count }

    public partial struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => new LayerMask { value = 1 << intVal };
        public LayerMask collisionMask => mask;
        LayerIndex(int i) { intVal = i; }
        public static LayerIndex defaultLayer => new LayerIndex(0);
        public static LayerIndex transparentFX => new LayerIndex(1);
        public static LayerIndex ignoreRaycast => new LayerIndex(2);
        public static LayerIndex ui => new LayerIndex(5);
        public static LayerIndex body => new LayerIndex(8);
        public static LayerIndex fakeActor => new LayerIndex(9);
        public static LayerIndex ragdoll => new LayerIndex(10);
        public static LayerIndex world => new LayerIndex(11);
        public static LayerIndex noCollision => new LayerIndex(12);
        public static LayerIndex debris => new LayerIndex(13);
        public static LayerIndex projectile => new LayerIndex(14);
        public static LayerIndex collideWithCharacterHullOnly => new LayerIndex(15);
        public static LayerIndex effect => new LayerIndex(17);
        public static LayerIndex triggerZone => new LayerIndex(18);
        public static LayerIndex playerBody => new LayerIndex(20);
        public static LayerIndex pickups => new LayerIndex(21);
        public static LayerIndex entityPrecise => new LayerIndex(22);
    }
}
