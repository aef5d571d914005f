// Stand-in for RoR2.Projectile: not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public partial struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner, target;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force, speedOverride, fuseOverride;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DamageTypeCombo? damageTypeOverride;
        public bool useSpeedOverride => speedOverride >= 0f;
    }

    public partial class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager _instance;
        public static ProjectileManager instance { get { if (!_instance) _instance = new GameObject("ProjectileManager").AddComponent<ProjectileManager>(); return _instance; } }
        public static event Action<GameObject, FireProjectileInfo> onProjectileFired;

        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit,
            DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f, DamageTypeCombo? damageType = null)
            => FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force,
                crit = crit, damageColorIndex = damageColorIndex, target = target, speedOverride = speedOverride, damageTypeOverride = damageType });

        // Clones the prefab at the position and rotation, sets owner, proc chain, damage, crit, force, colour, damage type, team and
        // target, then spawns it.
        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            var go = Instantiate(info.projectilePrefab, info.position, info.rotation);
            var pc = go.GetComponent<ProjectileController>();
            if (pc) { pc.owner = info.owner; pc.procChainMask = info.procChainMask; }
            var pd = go.GetComponent<ProjectileDamage>();
            if (pd)
            {
                pd.damage = info.damage; pd.crit = info.crit; pd.force = info.force; pd.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) pd.damageType = info.damageTypeOverride.Value;
            }
            var tf = go.GetComponent<TeamFilter>();
            var team = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
            if (tf) tf.teamIndex = team ? team.teamIndex : TeamIndex.Neutral;
            var pt = go.GetComponent<ProjectileTargetComponent>(); if (pt && info.target) pt.target = info.target.transform;
            var ps = go.GetComponent<ProjectileSimple>(); if (ps && info.useSpeedOverride) ps.desiredForwardSpeed = info.speedOverride;
            NetworkServer.Spawn(go);
            onProjectileFired?.Invoke(go, info);
        }
    }

    public partial class ProjectileController : NetworkBehaviour
    {
        public GameObject ghostPrefab;
        public string startSound;
        public float procCoefficient = 1f;
        public bool allowPrediction = true, cannotBeDeleted, canImpactOnTrigger;
        public ProcChainMask procChainMask;
        [NonSerialized] GameObject _owner;
        public GameObject owner { get => _owner; set => _owner = value; }
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
        public ProjectileGhostController ghost { get; private set; }
        public bool isPrediction => false;

        // The ghost (the projectile's look) is cloned at Start and follows the projectile until it is destroyed.
        void Start()
        {
            if (!string.IsNullOrEmpty(startSound)) Util.PlaySound(startSound, gameObject);
            if (!ghostPrefab) return;
            var g = Instantiate(ghostPrefab, transform.position, transform.rotation);
            ghost = g.GetComponent<ProjectileGhostController>() ?? g.AddComponent<ProjectileGhostController>();
            ghost.authorityTransform = transform;
        }
        void OnDestroy() { if (ghost) Destroy(ghost.gameObject); }
    }

    public partial class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform, predictionTransform;
        public bool inheritScaleFromProjectile;
        void LateUpdate()
        {
            var t = authorityTransform ? authorityTransform : predictionTransform;
            if (t) { transform.position = t.position; transform.rotation = t.rotation; if (inheritScaleFromProjectile) transform.localScale = t.localScale; }
        }
    }

    public partial class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public partial class TeamFilter : NetworkBehaviour { public TeamIndex teamIndex = TeamIndex.None; }
    public partial class ProjectileTargetComponent : MonoBehaviour { public Transform target; }

    // The vanilla projectile behaviours: data only (the plugin removes them from its prefabs and moves its projectiles itself).
    public partial class ProjectileSimple : MonoBehaviour { public float desiredForwardSpeed = 40f, lifetime = 5f; public bool updateAfterFiring; }
    public partial class ProjectileImpactExplosion : MonoBehaviour { public float blastRadius = 5f, blastDamageCoefficient = 1f, lifetime = 3f; public GameObject impactEffect; public bool destroyOnEnemy = true, destroyOnWorld; }
    public partial class ProjectileSingleTargetImpact : MonoBehaviour { public GameObject impactEffect; public bool destroyOnWorld = true, destroyWhenNotAlive = true; }
    public partial class ProjectileOverlapAttack : MonoBehaviour { public float damageCoefficient = 1f, overlapProcCoefficient = 1f; public GameObject impactEffect; }
}
