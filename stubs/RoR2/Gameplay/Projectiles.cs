// Stand-in for RoR2.Projectile: not the real RoR2; written for the TobiramaSenju plugin's host example.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public partial struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage;
        public bool crit;
    }

    public partial class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager _instance;
        public static ProjectileManager instance { get { if (!_instance) _instance = new GameObject("ProjectileManager").AddComponent<ProjectileManager>(); return _instance; } }

        /// <summary>
        /// The force, damage color, target, speed override and damage type arguments are ignored in
        /// this stub and never reach the spawned projectile, unlike RoR2, whose FireProjectile
        /// carries them into the projectile it fires.
        /// </summary>
        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit,
            DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f, DamageTypeCombo? damageType = null)
            => FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, crit = crit });

        // Clones the prefab at the position and rotation, sets owner, damage and crit, then spawns it.
        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            var go = Instantiate(info.projectilePrefab, info.position, info.rotation);
            var pc = go.GetComponent<ProjectileController>();
            if (pc) pc.owner = info.owner;
            var pd = go.GetComponent<ProjectileDamage>();
            if (pd) { pd.damage = info.damage; pd.crit = info.crit; }
            NetworkServer.Spawn(go);
        }
    }

    public partial class ProjectileController : NetworkBehaviour
    {
        public GameObject ghostPrefab;
        public string startSound;
        public float procCoefficient = 1f;
        public bool allowPrediction = true;
        [NonSerialized] GameObject _owner;
        public GameObject owner { get => _owner; set => _owner = value; }
        public ProjectileGhostController ghost { get; private set; }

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
        public float damage;
        public bool crit;
    }

    // The vanilla projectile behaviours: data only (the plugin removes them from its prefabs and moves its projectiles itself).
    public partial class ProjectileSimple : MonoBehaviour { }
    public partial class ProjectileImpactExplosion : MonoBehaviour { }
    public partial class ProjectileSingleTargetImpact : MonoBehaviour { }
    public partial class ProjectileOverlapAttack : MonoBehaviour { }
}
