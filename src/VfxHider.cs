using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace MiyabiMercenary
{
    // hides the vanilla effects on a model: particle, trail and line renderers
    // by forcing rendering off, lights by disabling them, remembering each
    // previous state, and puts those states back on restore. what lies under
    // skip (her own rig and effects) or under an item display is left alone
    internal sealed class VfxHider
    {
        /// <summary>
        /// Can be called repeatedly on the same model; effects already recorded are skipped, so a
        /// later scan never records an already forced-off state as the one to restore.
        /// </summary>
        internal void Scan(Transform model, Transform skip)
        {
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!r || !(r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) || Skipped(r.transform, skip) || !seen.Add(r))
                    continue;
                // renderers and rendererFlags are parallel lists, appended together.
                renderers.Add(r);
                rendererFlags.Add(r.forceRenderingOff);
                r.forceRenderingOff = true;
            }
            foreach (Light l in model.GetComponentsInChildren<Light>(true))
            {
                if (!l || Skipped(l.transform, skip) || !seen.Add(l))
                    continue;
                lights.Add(l);
                lightFlags.Add(l.enabled);
                l.enabled = false;
            }
        }

        // The item hider owns what lies under an item display.
        private static bool Skipped(Transform t, Transform skip) =>
            (skip && t.IsChildOf(skip)) || t.GetComponentsInParent<ItemDisplay>(true).Length > 0;

        // re-asserts the hidden state of everything scanned so far
        internal void KeepHidden()
        {
            for (int i = 0; i < renderers.Count; i++)
                if (renderers[i])
                    renderers[i].forceRenderingOff = true;
            for (int i = 0; i < lights.Count; i++)
                if (lights[i])
                    lights[i].enabled = false;
        }

        /// <summary>
        /// Puts back every recorded state, then forgets everything, so a later Scan starts from
        /// scratch.
        /// </summary>
        internal void Restore()
        {
            for (int i = 0; i < renderers.Count; i++)
                try
                {
                    if (renderers[i])
                        renderers[i].forceRenderingOff = rendererFlags[i];
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Miyabi effect restore: " + e);
                }
            for (int i = 0; i < lights.Count; i++)
                try
                {
                    if (lights[i])
                        lights[i].enabled = lightFlags[i];
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Miyabi effect light restore: " + e);
                }
            renderers.Clear();
            rendererFlags.Clear();
            lights.Clear();
            lightFlags.Clear();
            seen.Clear();
        }

        private readonly HashSet<Component> seen = new HashSet<Component>();
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<bool> rendererFlags = new List<bool>();
        private readonly List<Light> lights = new List<Light>();
        private readonly List<bool> lightFlags = new List<bool>();
    }
}
