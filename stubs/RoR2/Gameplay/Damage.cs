// Stand-in for RoR2 (damage data, teams, layers): not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags] public enum DamageType : uint
    {
        /// <summary>
        /// Only a few of the game's DamageType flags are declared here. The real enum has many
        /// more, such as IgniteOnHit.
        /// </summary>
        Generic = 0, NonLethal = 1u << 0, BypassArmor = 1u << 1, Stun1s = 1u << 5, FallDamage = 1u << 13
    }
    [Flags] public enum DamageTypeExtended : ulong { Generic = 0 }
    [Flags] public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }
    public enum DamageColorIndex : byte { Default }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType; public DamageTypeExtended damageTypeExtended; public DamageSource damageSource;
        public DamageTypeCombo(DamageType t, DamageTypeExtended e, DamageSource s) { damageType = t; damageTypeExtended = e; damageSource = s; }
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static explicit operator DamageType(DamageTypeCombo c) => c.damageType;
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageType b) => new DamageTypeCombo(a.damageType & b, 0, 0);
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.damageType == b.damageType && a.damageTypeExtended == b.damageTypeExtended && a.damageSource == b.damageSource;
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !(a == b);
        public override bool Equals(object o) => o is DamageTypeCombo c && c == this;
        public override int GetHashCode() => (int)damageType ^ (int)damageSource << 20;
        public override string ToString() => damageType + "/" + damageSource;
    }

    public partial class DamageInfo
    {
        /// <summary>
        /// The real DamageInfo carries more fields, such as damageColorIndex and procChainMask.
        /// This stub keeps only these fields.
        /// </summary>
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public DamageTypeCombo damageType;
        public Vector3 force, position;
    }

    public partial class DamageReport
    {
        public DamageInfo damageInfo; public HealthComponent victim;
        public DamageReport(DamageInfo info, HealthComponent victim) { damageInfo = info; this.victim = victim; }
    }

    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }
    public enum HullClassification { Human, Golem, BeetleQueen }

    public partial struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => new LayerMask { value = 1 << intVal };
        LayerIndex(int i) { intVal = i; }
        public static LayerIndex body => new LayerIndex(8);
        public static LayerIndex world => new LayerIndex(11);
        public static LayerIndex debris => new LayerIndex(13);
        public static LayerIndex projectile => new LayerIndex(14);
        public static LayerIndex entityPrecise => new LayerIndex(22);
    }
}
