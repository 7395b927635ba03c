// Stand-in for the game's (RoR2's) projectiles: our own plain code written from the plug-in's
// calls, not the game's.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public GameObject owner;
        public float speed = 40f;
        ProjectileGhostController ghost;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            if (!ghostPrefab) return;
            ghost = Instantiate(ghostPrefab, transform.position, transform.rotation).GetComponent<ProjectileGhostController>();
            if (ghost) ghost.authorityTransform = transform;
        }

        /// <summary>
        /// This stub's controller moves the projectile itself, unlike the game, where movement
        /// comes from separate components such as ProjectileSimple.
        /// </summary>
        void FixedUpdate() => transform.position += transform.forward * speed * Time.fixedDeltaTime;

        void OnDestroy()
        {
            if (ghost) Destroy(ghost.gameObject);
        }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;

        void Update()
        {
            if (authorityTransform) transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation);
        }
    }

    // Impacts the first body other than the owner's within reach, or expires; either way the
    // impact effect plays and the projectile goes.
    public class ProjectileSingleTargetImpact : MonoBehaviour
    {
        public GameObject impactEffect;
        public float radius = 1f, lifetime = 2f;
        float age;

        /// <summary>
        /// This stub picks a target by the distance to each body's core position rather than by
        /// collision, and it deals no damage, unlike the game's component, which damages what it
        /// hits.
        /// </summary>
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            GameObject owner = GetComponent<ProjectileController>() is { } pc ? pc.owner : null;
            foreach (CharacterBody body in FindObjectsOfType<CharacterBody>())
                if (body.gameObject != owner && (body.corePosition - transform.position).magnitude <= radius)
                {
                    Impact();
                    return;
                }
            if (age >= lifetime) Impact();
        }

        void Impact()
        {
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = transform.position, rotation = transform.rotation }, true);
            Destroy(gameObject);
        }
    }
}
