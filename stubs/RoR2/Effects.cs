// Stand-in for the game's (RoR2's) effect system (EffectComponent, EffectCatalog, EffectManager):
// our own plain code written from the plug-in's calls, not the game's.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public class EffectComponent : MonoBehaviour
    {
        public float duration = 1f;

        void Start() => Destroy(gameObject, duration);
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    // The effect prefabs the EffectManager may spawn.
    public static class EffectCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();

        public static bool IsRegistered(GameObject prefab) => prefab && prefabs.Contains(prefab);

        internal static void Register(GameObject prefab)
        {
            if (prefab && !prefabs.Contains(prefab)) prefabs.Add(prefab);
        }
    }

    public static class EffectManager
    {
        /// <summary>
        /// The transmit argument is ignored in this stub, which only spawns the effect locally; in
        /// the game, a true transmit also sends the effect to networked clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!EffectCatalog.IsRegistered(effectPrefab))
            {
                Console.Error.WriteLine("EffectManager: " + (effectPrefab ? effectPrefab.name : "null") + " is not in the EffectCatalog, not spawned.");
                return;
            }
            GameObject effect = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            effect.transform.localScale = effect.transform.localScale * effectData.scale;
        }

        // At the named child of the object's model, else at the object.
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!obj) return;
            ModelLocator locator = obj.GetComponent<ModelLocator>();
            ChildLocator children = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
            Transform muzzle = children ? children.FindChild(muzzleName) : null;
            Transform at = muzzle ? muzzle : obj.transform;
            SpawnEffect(effectPrefab, new EffectData { origin = at.position, rotation = at.rotation }, transmit);
        }
    }
}
