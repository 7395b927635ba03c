using RoR2;
using UnityEngine;

namespace MiyabiMercenary {
    /// <summary>
    /// Frost crack under a heavy hit: a single downward raycast re-centres the crack
    /// particle on the struck surface and plays it; nothing plays without ground below.
    /// </summary>
    public sealed class MiyabiGroundCrack : MonoBehaviour {
        public ParticleSystem crack;
        private void OnEnable() {
            if (!crack) { return; }
            // Any crack left from an earlier enable is cleared before the new raycast.
            crack.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // The ray starts half a unit up so ground level with the hit point is still found; it
            // reaches 5 units, to 4.5 below the hit.
            Vector3 origin = transform.position + Vector3.up * 0.5f;
            RaycastHit hit;
            if (Physics.Raycast(origin, Vector3.down, out hit, 5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                // The 0.04 lift along the surface normal keeps the flat crack from z-fighting with
                // the ground.
                crack.transform.position = hit.point + hit.normal * 0.04f;
                crack.Play(true);
            }
        }
    }
}
