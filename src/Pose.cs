/*
 * Holds grip rotations for both hands, plus a helper that hides the item displays on a model and
 * can later undo that. Scan walks every ItemDisplay under the model, and for each renderer and
 * light it stores the current state in parallel lists at the same position before forcing it off.
 * KeepHidden forces the stored objects off again. Restore writes each saved state back and then
 * empties all lists, so the same hider can start over with a new Scan. Scan may run several times;
 * the seen set stops a display from being recorded twice.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace MiyabiMercenary
{
    // finger and thumb rotations for both hands closed around a held item,
    // keyed by bone name
    internal static class HandPose
    {
        internal static readonly Dictionary<string, Quaternion> Grip = new Dictionary<string, Quaternion> {
            { "右人指１", new Quaternion(-0.022945f, -0.086405f, -0.469021f, 0.878650f) },
            { "右人指２", new Quaternion(-0.031197f, -0.117480f, -0.637701f, 0.760633f) },
            { "右人指３", new Quaternion(-0.022945f, -0.086405f, -0.469021f, 0.878650f) },
            { "右中指１", new Quaternion(-0.024751f, -0.093204f, -0.505929f, 0.857167f) },
            { "右中指２", new Quaternion(-0.033383f, -0.125710f, -0.682373f, 0.719340f) },
            { "右中指３", new Quaternion(-0.024751f, -0.093204f, -0.505929f, 0.857167f) },
            { "右薬指１", new Quaternion(-0.025195f, -0.094878f, -0.515011f, 0.851544f) },
            { "右薬指２", new Quaternion(-0.033910f, -0.127694f, -0.693145f, 0.708586f) },
            { "右薬指３", new Quaternion(-0.025195f, -0.094878f, -0.515011f, 0.851544f) },
            { "右小指１", new Quaternion(-0.025856f, -0.097366f, -0.528520f, 0.842922f) },
            { "右小指２", new Quaternion(-0.034685f, -0.130614f, -0.708996f, 0.692143f) },
            { "右小指３", new Quaternion(-0.025856f, -0.097366f, -0.528520f, 0.842922f) },
            { "右親指０", new Quaternion( 0.110150f, -0.077662f, -0.079418f, 0.987688f) },
            { "右親指１", new Quaternion( 0.269459f, -0.189984f, -0.194279f, 0.923880f) },
            { "右親指２", new Quaternion( 0.325132f, -0.229236f, -0.234419f, 0.887011f) },
            { "左人指１", new Quaternion(-0.021601f, 0.086751f, 0.469021f, 0.878650f) },
            { "左人指２", new Quaternion(-0.029370f, 0.117950f, 0.637702f, 0.760633f) },
            { "左人指３", new Quaternion(-0.021601f, 0.086751f, 0.469021f, 0.878650f) },
            { "左中指１", new Quaternion(-0.023301f, 0.093577f, 0.505929f, 0.857167f) },
            { "左中指２", new Quaternion(-0.031428f, 0.126213f, 0.682373f, 0.719340f) },
            { "左中指３", new Quaternion(-0.023301f, 0.093577f, 0.505929f, 0.857167f) },
            { "左薬指１", new Quaternion(-0.023720f, 0.095257f, 0.515011f, 0.851544f) },
            { "左薬指２", new Quaternion(-0.031924f, 0.128205f, 0.693145f, 0.708586f) },
            { "左薬指３", new Quaternion(-0.023720f, 0.095257f, 0.515011f, 0.851544f) },
            { "左小指１", new Quaternion(-0.024342f, 0.097756f, 0.528520f, 0.842922f) },
            { "左小指２", new Quaternion(-0.032654f, 0.131137f, 0.708996f, 0.692143f) },
            { "左小指３", new Quaternion(-0.024342f, 0.097756f, 0.528520f, 0.842922f) },
            { "左親指０", new Quaternion(0.111343f, 0.075942f, 0.079418f, 0.987688f) },
            { "左親指１", new Quaternion(0.272378f, 0.185775f, 0.194280f, 0.923880f) },
            { "左親指２", new Quaternion(0.328653f, 0.224157f, 0.234420f, 0.887011f) },
        };
    }

    // hides every renderer and light inside the item displays of a model by
    // forcing rendering off, remembering each previous state, and puts those
    // states back on restore. nothing is deleted
    internal sealed class ItemDisplayHider
    {
        internal void Scan(Transform model)
        {
            foreach (ItemDisplay display in model.GetComponentsInChildren<ItemDisplay>(true))
            {
                // Skips destroyed displays and any display already scanned. A second recording
                // would save the already forced state as the original, and Restore would then
                // leave the item hidden.
                if (!display || !seen.Add(display))
                    continue;
                // Passing true includes inactive children, so parts that are currently switched
                // off are also hidden and recorded.
                foreach (Renderer r in display.GetComponentsInChildren<Renderer>(true))
                {
                    if (!r)
                        continue;
                    renderers.Add(r);
                    // The previous value is stored before it is overwritten, and it shares the
                    // renderer's list position, which is how Restore pairs them.
                    rendererFlags.Add(r.forceRenderingOff);
                    r.forceRenderingOff = true;
                }
                foreach (Light l in display.GetComponentsInChildren<Light>(true))
                {
                    if (!l)
                        continue;
                    lights.Add(l);
                    // Same pairing as for renderers: the light's enabled state is saved at the
                    // light's own list position before the light is switched off.
                    lightFlags.Add(l.enabled);
                    l.enabled = false;
                }
            }
        }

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
                    Plugin.Log.LogWarning("Miyabi item display restore: " + e);
                }
            for (int i = 0; i < lights.Count; i++)
                try
                {
                    if (lights[i])
                        lights[i].enabled = lightFlags[i];
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Miyabi item display light restore: " + e);
                }
            // The lists and the seen set are cleared only here, after restoring, so a later Scan
            // records fresh original states.
            renderers.Clear();
            rendererFlags.Clear();
            lights.Clear();
            lightFlags.Clear();
            seen.Clear();
        }

        private readonly HashSet<ItemDisplay> seen = new HashSet<ItemDisplay>();
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<bool> rendererFlags = new List<bool>();
        private readonly List<Light> lights = new List<Light>();
        private readonly List<bool> lightFlags = new List<bool>();
    }
}
