// Stand-in for the game's (RoR2's) Mercenary skill states: our own plain code written from the
// plug-in's calls, not the game's.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EntityStates.Merc.Weapon
{
    public class GroundLight2 : BasicMeleeAttack
    {
        public int step;

        public override void OnEnter()
        {
            swingEffectPrefab = LoadEffect(step >= 2 ? "MercSwordFinisherSlash" : "MercSwordSlash");
            hitEffectPrefab = LoadEffect("OmniImpactVFXSlashMerc");
            base.OnEnter();
        }
    }

    public class ThrowEvisProjectile : BaseState
    {
        public static GameObject projectilePrefab;
        public float duration = 0.3f;

        static ThrowEvisProjectile() =>
            projectilePrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/EvisProjectile.prefab").WaitForCompletion();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            GameObject knife = Object.Instantiate(projectilePrefab, Chest, Quaternion.LookRotation(transform.forward));
            knife.GetComponent<ProjectileController>().owner = gameObject;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.Merc
{
    public class Assaulter2 : BasicMeleeAttack
    {
        public Vector3 dashVector;
        public float speed = 15f;

        public Assaulter2() { baseDuration = 0.35f; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            dashVector = transform.forward;
            swingEffectPrefab = LoadEffect("MercAssaulterEffect");
            hitEffectPrefab = LoadEffect("ImpactMercAssaulter");
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => base.OnExit();

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The dash moves the transform itself at a fixed 15 units per second. The game's
            // Assaulter2 adds to the character motor's root motion, scaled by the body's move
            // speed.
            transform.position += dashVector * speed * Time.fixedDeltaTime;
        }
    }

    // Assaulter2's dash with a second hit on every target when it ends.
    public class FocusedAssaultDash : BasicMeleeAttack
    {
        public Vector3 dashVector;
        public GameObject delayedEffectPrefab;
        public float speed = 15f;

        public FocusedAssaultDash() { baseDuration = 0.35f; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            dashVector = transform.forward;
            swingEffectPrefab = LoadEffect("MercAssaulterEffect");
            hitEffectPrefab = LoadEffect("ImpactMercFocusedAssault");
            delayedEffectPrefab = LoadEffect("ImpactMercFocusedAssault");
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            if (delayedEffectPrefab)
                foreach (CharacterBody b in hitBodies)
                    if (b) EffectManager.SpawnEffect(delayedEffectPrefab, new EffectData { origin = b.corePosition }, true);
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            transform.position += dashVector * speed * Time.fixedDeltaTime;
        }
    }

    // Two swings; the swing prefab is read at each swing, the hit prefab once in OnEnter.
    public class WhirlwindBase : BaseState
    {
        public static GameObject swingEffectPrefab, hitEffectPrefab;
        public int swingCount;
        public float duration = 0.8f;
        GameObject hitPrefab;

        static WhirlwindBase()
        {
            swingEffectPrefab = LoadEffect("MercSwordSlashWhirlwind");
            hitEffectPrefab = LoadEffect("OmniImpactVFXSlashMerc");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            hitPrefab = hitEffectPrefab;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (swingCount < 2 && fixedAge >= (swingCount == 0 ? 0.2f : 0.45f))
            {
                swingCount++;
                EffectManager.SimpleMuzzleFlash(swingEffectPrefab, gameObject, "SwordBase", true);
                Hit(hitPrefab, 4f);
            }
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    public class Uppercut : BaseState
    {
        public static GameObject swingEffectPrefab, hitEffectPrefab;
        public bool hasSwung;
        public float duration = 0.6f;
        GameObject hitPrefab;

        static Uppercut()
        {
            swingEffectPrefab = LoadEffect("MercSwordUppercutSlash");
            hitEffectPrefab = LoadEffect("OmniImpactVFXSlashMerc");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            hitPrefab = hitEffectPrefab;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasSwung && fixedAge >= 0.2f)
            {
                hasSwung = true;
                EffectManager.SimpleMuzzleFlash(swingEffectPrefab, gameObject, "SwordBase", true);
                Hit(hitPrefab, 4f);
            }
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    public class EvisDash : BaseState
    {
        public Vector3 dashVector;
        public float duration = 0.3f, speed = 20f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            dashVector = transform.forward;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => base.OnExit();

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            transform.position += dashVector * speed * Time.fixedDeltaTime;
            // Here the dash always goes on to Evis once its duration is up. The game's EvisDash
            // moves to Evis only when it finds an enemy nearby, and otherwise returns to the main
            // state.
            if (fixedAge >= duration) outer.SetNextState(new Evis());
        }
    }

    // The body is hidden (the model's invisibility raised) while it hits everyone near.
    public class Evis : BaseState
    {
        public static GameObject hitEffectPrefab;
        public float duration = 1f, hitInterval = 0.15f, radius = 8f;
        CharacterModel model;
        float hitTimer;

        static Evis() => hitEffectPrefab = LoadEffect("OmniImpactVFXSlashMercEvis");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            ModelLocator locator = characterBody ? characterBody.modelLocator : null;
            model = locator && locator.modelTransform ? locator.modelTransform.GetComponent<CharacterModel>() : null;
            if (model) model.Invisibility++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            if (model) model.Invisibility--;
            base.OnExit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            hitTimer -= Time.fixedDeltaTime;
            if (hitTimer <= 0f)
            {
                hitTimer += hitInterval;
                Hit(hitEffectPrefab, radius);
            }
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }
}
