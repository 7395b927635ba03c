// Stand-in for the game's (RoR2's) entity states (EntityState, BaseState, Idle, GenericCharacterMain,
// BasicMeleeAttack): our own plain code written from the plug-in's calls, not the game's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace EntityStates
{
    // A state type kept by its full name, so Instantiate copies it as a plain string.
    [Serializable]
    public struct SerializableEntityStateType
    {
        public string typeName;

        public SerializableEntityStateType(Type stateType) { typeName = stateType?.FullName; }

        public Type stateType
        {
            get
            {
                string name = typeName;
                return string.IsNullOrEmpty(name) ? null : typeof(EntityState).Assembly.GetType(name)
                    ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
            }
            set => typeName = value?.FullName;
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;

        // Stand-in helpers: a Mercenary effect by its Addressables key; the hit effect spawned at
        // every other body within reach, which are returned.
        internal static GameObject LoadEffect(string name) =>
            Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/" + name + ".prefab").WaitForCompletion();

        internal CharacterBody[] Hit(GameObject hitEffect, float radius)
        {
            CharacterBody self = characterBody;
            CharacterBody[] hits = Object.FindObjectsOfType<CharacterBody>()
                .Where(b => b != self && (b.transform.position - transform.position).magnitude <= radius).ToArray();
            if (hitEffect)
                foreach (CharacterBody b in hits) EffectManager.SpawnEffect(hitEffect, new EffectData { origin = b.corePosition }, true);
            return hits;
        }

        internal Vector3 Chest => characterBody ? characterBody.corePosition : transform.position;
    }

    public class BaseState : EntityState { }

    public class Idle : EntityState { }

    public class GenericCharacterMain : BaseState { }

    // One swing: the swing effect and the hits at 30% of the duration, then back to main.
    public class BasicMeleeAttack : BaseState
    {
        public GameObject swingEffectPrefab, hitEffectPrefab;
        public string swingEffectMuzzleString = "SwordBase";
        public float baseDuration = 0.5f, hitRadius = 4f;
        protected float duration;
        protected readonly List<CharacterBody> hitBodies = new List<CharacterBody>();
        bool swung;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!swung && fixedAge >= duration * 0.3f)
            {
                swung = true;
                BeginMeleeAttackEffect();
                hitBodies.AddRange(Hit(hitEffectPrefab, hitRadius));
            }
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void BeginMeleeAttackEffect()
        {
            if (swingEffectPrefab) EffectManager.SimpleMuzzleFlash(swingEffectPrefab, gameObject, swingEffectMuzzleString, true);
        }
    }
}
