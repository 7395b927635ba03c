/*
 * Builds frost-coloured copies of the game's merc effect prefabs and maps the vanilla prefabs to
 * those copies when effects spawn. Prepare loads PNG textures from the plugin's asset folder and
 * clones the merc hitspark material into additive particle materials. It then instantiates each
 * merc prefab under one inactive holder, edits the clone by recolouring it, rebuilding swing
 * materials or adding particle bursts, and registers clones that carry an EffectComponent. Those
 * steps fill the shared dictionaries and the Ready flag, which Swap, Original and RecolorInstance
 * read afterwards, so Prepare must run first. The particle materials have to exist before any
 * prefab is edited, because HitExtras draws with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MiyabiMercenary {
    /// <summary>
    /// Frost effect assets made from the game's own merc effects: the stock cloud-remap
    /// materials get a frost ramp, and extra particle bursts (star, streaks, flames, motes,
    /// ground crack) are added to the hit effects.
    /// </summary>
    internal static class MiyabiFxAssets {
        /// <summary>
        /// Set only on the last line of Prepare, and only when at least one copy landed in swaps.
        /// While it is false, Swap passes every prefab through and RecolorInstance does nothing.
        /// </summary>
        internal static bool Ready;

        /// <summary>
        /// Each texture is null when its file is missing. All of them are clamped, and only Ramp is
        /// loaded without mipmaps.
        /// </summary>
        internal static Texture2D Ramp, Flame, Star, Streak, Mote, Crack, Ring, Swipe;
        /// <summary>
        /// These are built once in Prepare and stay null when Prepare returns early.
        /// </summary>
        internal static Material MatFlame, MatStar, MatStreak, MatMote, MatCrack, MatRing;
        /// <summary>
        /// Parent of every copy. Because it is inactive, the instantiated copies stay dormant until
        /// the game spawns them.
        /// </summary>
        private static GameObject holder;
        /// <summary>
        /// Path prefix for the merc assets, which are loaded through Plugin.LoadAsset.
        /// </summary>
        private const string Merc = "RoR2/Base/Merc/";

        internal static void Prepare() {
            Ramp = Load("miyabi_fx_ramp.png", true, false);
            Flame = Load("miyabi_fx_flame.png", true, true);
            Star = Load("miyabi_fx_star.png", true, true);
            Streak = Load("miyabi_fx_streak.png", true, true);
            Mote = Load("miyabi_fx_mote.png", true, true);
            Crack = Load("miyabi_fx_crack.png", true, true);
            Ring = Load("miyabi_fx_ring.png", true, true);
            Swipe = Load("miyabi_fx_swipe.png", true, true);

            // Every particle material is cloned from this material. Only this material and Ramp
            // are checked here. If either is missing, no prefab is copied and Ready stays false.
            Material source = Plugin.LoadAsset<Material>(Merc + "matOmniHitspark2Merc.mat");
            if (!(source && Ramp)) {
                Plugin.Log.LogWarning("Miyabi frost effects unavailable (base material or textures missing)");
                return;
            }

            // ---- new, dedicated materials ----
            MatFlame = Particle(source, "matMiyabiFrostFlame", Flame, 1.35f);
            // The last argument becomes the material's _Boost.
            MatStar = Particle(source, "matMiyabiFrostStar", Star, 2.6f);
            MatStreak = Particle(source, "matMiyabiFrostStreak", Streak, 2.4f);
            MatMote = Particle(source, "matMiyabiFrostMote", Mote, 2.2f);
            MatCrack = Particle(source, "matMiyabiFrostCrack", Crack, 1.7f);
            MatRing = Particle(source, "matMiyabiFrostRing", Ring, 2f);

            // ---- effect prefabs ----
            holder = new GameObject("MiyabiFxPrefabs");
            // The holder is deactivated before any child is instantiated, so no copy ever runs as
            // live.
            holder.SetActive(false);
            // HideAndDontSave and DontDestroyOnLoad keep the holder and its copies alive across
            // scene loads.
            holder.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(holder);

            // Only the swing effects go through FrostSwing. The finisher slash gets boost 3, and
            // the other three get 2.6.
            foreach (string swing in new[] { "MercSwordSlash", "MercSwordFinisherSlash", "MercSwordSlashWhirlwind", "MercSwordUppercutSlash" }) {
                // The delegate captures this per-iteration local rather than the loop variable.
                string n = swing;
                Copy(n, delegate(GameObject src, GameObject c) { FrostSwing(c, n == "MercSwordFinisherSlash" ? 3f : 2.6f); });
            }
            // The assaulter effect is only recoloured and gets no added bursts.
            Copy("MercAssaulterEffect", delegate(GameObject src, GameObject c) {
                Recolor(c);
            });
            // The evis impact gets the recolour plus the big set of bursts.
            Copy("OmniImpactVFXSlashMercEvis", delegate(GameObject src, GameObject c) {
                Recolor(c);
                HitExtras(c, true);
            });
            // The plain slash hit gets the small burst set with scale 0.62. The two assaulter
            // impacts get the big set.
            foreach (string hit in new[] { "OmniImpactVFXSlashMerc", "ImpactMercAssaulter", "ImpactMercFocusedAssault" }) {
                string n = hit;
                Copy(n, delegate(GameObject src, GameObject c) {
                    Recolor(c);
                    HitExtras(c, n != "OmniImpactVFXSlashMerc");
                });
            }

            // Heavy variant of the regular slash hit, used for crit contacts.
            GameObject slashHit = Plugin.LoadAsset<GameObject>(Merc + "OmniImpactVFXSlashMerc.prefab");
            // If the slash prefab is missing, no heavy entry exists and crits fall back to the
            // light copy.
            if (slashHit) {
                // This is a second, separate clone of the same slash prefab with the big extras.
                // It goes into heavy and originals but never into swaps, so it is only reachable
                // through Swap with heavyHit set.
                GameObject heavyCopy = Make(slashHit, "OmniImpactVFXSlashMercHeavyMiyabi", delegate(GameObject x) {
                    Recolor(x);
                    HitExtras(x, true);
                });
                if (heavyCopy) {
                    // The key is the vanilla prefab, the same key Swap looks up after mapping
                    // copies back.
                    heavy[slashHit] = heavyCopy;
                }
            }

            // The heavy copy alone cannot make the assets ready, because it is not counted in
            // swaps.
            Ready = swaps.Count > 0;
            Plugin.Log.LogInfo("Miyabi frost effects prepared: " + swaps.Count + " effect copies (" + registered.Count + " registered), " + recolored.Count + " recolored materials");
        }

        /// <summary>
        /// Same as the private loader with clamping and mipmaps on, for textures other code needs.
        /// </summary>
        internal static Texture2D LoadTexture(string file) {
            return Load(file, true, true);
        }

        /// <summary>
        /// Returns null and logs a warning for a missing file. The 2x2 size is only a starting
        /// point, because LoadImage resizes the texture to the image.
        /// </summary>
        private static Texture2D Load(string file, bool clamp, bool mips) {
            string full = Path.Combine(Plugin.AssetsDir, file);
            if (!File.Exists(full)) {
                Plugin.Log.LogWarning("Missing " + file);
                return null;
            }
            // DontUnloadUnusedAsset keeps the texture alive when unused assets are unloaded.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, mips) { name = file, hideFlags = HideFlags.DontUnloadUnusedAsset };
            ImageConversion.LoadImage(tex, File.ReadAllBytes(full), false);
            tex.wrapMode = clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            // Apply(mips, true) uploads the pixels and drops the CPU copy, which is why LoadImage
            // was asked not to do so itself.
            tex.Apply(mips, true);
            return tex;
        }

        /// <summary>
        /// The float is written only when the shader declares the property, so the same call list
        /// works on any variant of the source shader.
        /// </summary>
        private static void Set(Material m, string p, float v) {
            if (m.HasProperty(p)) { m.SetFloat(p, v); }
        }

        // Shared builder for every added effect material: the merc's hitspark shader
        // driven by the frost ramp, additive blending, no clouds or fading.
        private static Material Particle(Material source, string name, Texture main, float boost) {
            // The Material copy constructor takes shader, keywords and every property from the
            // source. The lines after it only override what differs.
            Material m = new Material(source) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.mainTexture = main;
            // _RemapTex gets the shared frost ramp for every added material.
            m.SetTexture("_RemapTex", Ramp);
            m.SetColor("_TintColor", Color.white);
            // Both the keyword and the float are set, so either form of the vertex-colour switch
            // is on.
            m.EnableKeyword("VERTEXCOLOR");
            Set(m, "_VertexColorOn", 1f);
            // These keywords are switched off regardless of their state in the source material.
            foreach (string kw in new[] { "USE_CLOUDS", "CLOUDOFFSET", "VERTEXALPHA", "DISABLEREMAP", "FADECLOSE", "VERTEXOFFSET", "FRESNEL" }) { m.DisableKeyword(kw); }
            // A One/One blend makes the added particles additive.
            Set(m, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            Set(m, "_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            Set(m, "_InternalSimpleBlendMode", 0f);
            Set(m, "_Boost", boost);
            Set(m, "_AlphaBoost", 1f);
            Set(m, "_AlphaBias", 0f);
            Set(m, "_ExternalAlpha", 1f);
            Set(m, "_Fade", 1f);
            // A _Cull of 0 is CullMode.Off, so billboards show from either side.
            Set(m, "_Cull", 0f);
            Set(m, "_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
            return m;
        }

        /// <summary>
        /// Builds the frost copy of one merc effect: duplicates it under the holder (inactive),
        /// lets the caller edit it, and records it as the swap for the original.
        /// </summary>
        private static void Copy(string name, Action<GameObject, GameObject> edit) {
            // A prefab that fails to load is skipped without a log, and nothing is recorded for
            // it.
            GameObject src = Plugin.LoadAsset<GameObject>(Merc + name + ".prefab");
            if (!src) { return; }
            // The edit callback receives the vanilla prefab and the clone. The clone is named
            // after the prefab with a Miyabi suffix.
            GameObject copy = Make(src, name + "Miyabi", delegate(GameObject x) { edit(src, x); });
            if (copy) {
                // A null from Make, meaning the copy failed, leaves no entry, so Swap keeps
                // returning the vanilla prefab.
                swaps[src] = copy;
            }
        }

        /// <summary>
        /// Make returns the edited clone, or null if instantiation, editing or registration throws.
        /// It records every copy in originals, whether or not it gets registered.
        /// </summary>
        private static GameObject Make(GameObject src, string name, Action<GameObject> edit) {
            try {
                GameObject copy = Object.Instantiate(src, holder.transform);
                copy.name = name;
                edit(copy);
                // Recorded before registration, so Swap and Original can map this copy back even
                // when registration fails.
                originals[copy] = src;

                // Only copies with an EffectComponent are registered. Copies without one are still
                // returned and used as swaps.
                if (copy.GetComponent<EffectComponent>()) {
                    // AddEffect reports success as a bool, and Swap uses the registered set to
                    // decide whether a copy is spawnable.
                    if (ContentAddition.AddEffect(copy)) {
                        registered.Add(copy);
                    } else {
                        Plugin.Log.LogWarning("Miyabi effect not registered: " + name);
                    }
                }
                return copy;
            } catch (Exception ex) {
                Plugin.Log.LogWarning("Miyabi effect copy failed: " + name + " " + ex);
                return null;
            }
        }

        /// <summary>Prefab that should be spawned; returns the frost copy when one exists.</summary>
        /// <param name="heavyHit">Crit contact: a heavy copy replaces the light one when present.</param>
        internal static GameObject Swap(GameObject original, bool heavyHit = false) {
            // Before Prepare succeeds, or for a null prefab, the argument comes back unchanged.
            if (!Ready || !original) { return original; }
            GameObject canon;
            // A copy passed in is first mapped to its vanilla prefab. For example, the heavy copy
            // with heavyHit false resolves to the slash prefab and then returns the light slash
            // copy.
            if (originals.TryGetValue(original, out canon)) { original = canon; }
            GameObject heavyCopy;
            // The heavy copy is returned only if it was registered, so a heavy copy without an
            // EffectComponent is never handed out.
            if (heavyHit && heavy.TryGetValue(original, out heavyCopy) && heavyCopy && registered.Contains(heavyCopy)) {
                return heavyCopy;
            }
            GameObject entry;
            // The extra truthiness test skips entries whose copy has been destroyed.
            if (swaps.TryGetValue(original, out entry) && entry) {
                // A copy that carries an EffectComponent but failed to register would not spawn
                // through the effect system, so the vanilla prefab is used instead.
                if (entry.GetComponent<EffectComponent>() && !registered.Contains(entry)) {
                    return original;
                }
                return entry;
            }
            return original;
        }

        /// <summary>Back to the vanilla prefab.</summary>
        internal static GameObject Original(GameObject maybeCopy) {
            // Maps any copy, heavy ones included, to its vanilla prefab. Any other object, or
            // null, comes back as given, and this does not depend on Ready.
            GameObject src;
            return maybeCopy && originals.TryGetValue(maybeCopy, out src) ? src : maybeCopy;
        }

        private static bool IsRemap(Material m) {
            // True only for a non-null material whose shader name contains "Cloud Remap", in any
            // case, and which has a _RemapTex slot.
            return m && m.shader && m.shader.name.IndexOf("Cloud Remap", StringComparison.OrdinalIgnoreCase) >= 0 && m.HasProperty("_RemapTex");
        }

        private static Material RecolorMaterial(Material m) {
            // The swipe pass's own frost copies are already done and are left as they are.
            if (!IsRemap(m) || m.name.EndsWith("_MiyabiCrescent") || m.name.EndsWith("_MiyabiFrost")) { return m; }
            Material fx;
            // One frost copy per source material is cached, so renderers that share a material
            // also share its copy. The log's recoloured count comes from this cache.
            if (recolored.TryGetValue(m, out fx)) { return fx; }
            fx = new Material(m) { name = m.name + "_MiyabiFrost", hideFlags = HideFlags.DontUnloadUnusedAsset };
            fx.SetTexture("_RemapTex", Ramp);
            Color tint = fx.GetColor("_TintColor");
            // Only the tint's alpha survives. For example, a tint of (0.2, 0.6, 1, 0.8) becomes
            // (1, 1, 1, 0.8), leaving the colour to the ramp.
            fx.SetColor("_TintColor", new Color(1f, 1f, 1f, tint.a));
            recolored[m] = fx;
            return fx;
        }

        /// <summary>
        /// Recolour a spawned effect instance: remap materials and colours go frost and
        /// lights go out. Called for code-spawned VFX.
        /// </summary>
        internal static void RecolorInstance(GameObject root) {
            // Does nothing until Ready, so spawned instances are never recoloured with a
            // half-built asset set.
            if (Ready) { Recolor(root); }
        }

        private static void Recolor(GameObject root) {
            // The true argument includes inactive children, which every copy under the inactive
            // holder is.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) {
                // The sharedMaterials getter returns a new array, so edits only take effect once
                // it is assigned back.
                Material[] ms = r.sharedMaterials;
                bool dirty = false;
                for (int i = 0; i < ms.Length; i++) {
                    Material fx = RecolorMaterial(ms[i]);
                    // The array is written back only when a material changed.
                    if (fx != ms[i]) { ms[i] = fx; dirty = true; }
                }
                if (dirty) { r.sharedMaterials = ms; }
                ParticleSystemRenderer pr = r as ParticleSystemRenderer;
                // The trail material is a separate property and is not part of sharedMaterials, so
                // it is converted on its own.
                if (pr != null && pr.trailMaterial) {
                    pr.trailMaterial = RecolorMaterial(pr.trailMaterial);
                }
            }
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true)) {
                // The module structs are handles into the particle system, so setting their
                // properties changes the system even though the structs are never assigned back.
                ParticleSystem.MainModule main = ps.main;
                main.startColor = Ice(main.startColor);
                ParticleSystem.ColorOverLifetimeModule cm = ps.colorOverLifetime;
                // A disabled colour-over-lifetime module is left as it is.
                if (cm.enabled) { cm.color = Ice(cm.color); }
            }
            foreach (TrailRenderer t in root.GetComponentsInChildren<TrailRenderer>(true)) {
                t.colorGradient = Ice(t.colorGradient);
            }
            foreach (LineRenderer l in root.GetComponentsInChildren<LineRenderer>(true)) {
                l.colorGradient = Ice(l.colorGradient);
            }
            // Each light is disabled and zeroed. Lights on child objects also have their objects
            // deactivated.
            foreach (Light light in root.GetComponentsInChildren<Light>(true)) {
                light.enabled = false;
                light.intensity = 0f;
                light.range = 0f;
                // The root is never deactivated here, because that would hide the whole effect.
                if (light.transform != root.transform) {
                    light.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Turns the RGB white and keeps the alpha, so fades driven by alpha still work.
        /// </summary>
        private static Color Ice(Color c) {
            return new Color(1f, 1f, 1f, c.a);
        }

        private static Gradient Ice(Gradient g) {
            // A null gradient passes through as null.
            if (g == null) { return g; }
            // colorKeys returns a copy. The whitened keys go into a new Gradient together with the
            // old alpha keys and mode, and the input gradient is left unchanged.
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) {
                keys[i].color = Color.white;
            }
            Gradient result = new Gradient { mode = g.mode };
            result.SetKeys(keys, g.alphaKeys);
            return result;
        }

        private static ParticleSystem.MinMaxGradient Ice(ParticleSystem.MinMaxGradient g) {
            // Every colour or gradient is whitened but keeps its alpha. Modes not listed here come
            // back untouched.
            switch (g.mode) {
            case ParticleSystemGradientMode.Color:
                return new ParticleSystem.MinMaxGradient(Ice(g.color));
            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(Ice(g.colorMin), Ice(g.colorMax));
            case ParticleSystemGradientMode.Gradient:
                return new ParticleSystem.MinMaxGradient(Ice(g.gradient));
            case ParticleSystemGradientMode.TwoGradients:
                return new ParticleSystem.MinMaxGradient(Ice(g.gradientMin), Ice(g.gradientMax));
            case ParticleSystemGradientMode.RandomColor:
                // A MinMaxGradient built from one gradient is in Gradient mode, so RandomColor is
                // set back afterwards.
                return new ParticleSystem.MinMaxGradient(Ice(g.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
            default:
                return g;
            }
        }

        // Swipe materials get their own frost copy; the main crescent mesh wears the
        // custom swipe texture when it is available.
        private static void FrostSwing(GameObject root, float boost) {
            // Only particle renderers are scanned here. Other renderers are left to the Recolor
            // call at the end.
            foreach (ParticleSystemRenderer r in root.GetComponentsInChildren<ParticleSystemRenderer>(true)) {
                Material[] ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++) {
                    Material m = ms[i];
                    // Each matching swipe material gets a fresh, uncached copy, unlike
                    // RecolorMaterial, which shares copies through its cache.
                    if (IsRemap(m) && m.name.StartsWith("matMercSwipe", StringComparison.Ordinal)) {
                        // The crescent look needs both the named swipe mesh and a loaded Swipe
                        // texture. Otherwise the material gets the plain frost settings.
                        bool crescent = r.mesh && r.mesh.name == "MercSwordSwipe1Mesh" && Swipe;
                        // These suffixes are what RecolorMaterial checks, so the later Recolor
                        // pass leaves these materials alone.
                        Material fx = new Material(m) { name = m.name + (crescent ? "_MiyabiCrescent" : "_MiyabiFrost"), hideFlags = HideFlags.DontUnloadUnusedAsset };
                        fx.SetTexture("_RemapTex", Ramp);
                        fx.SetColor("_TintColor", Color.white);
                        Set(fx, "_Boost", boost);
                        Set(fx, "_AlphaBias", 0f);
                        if (crescent) {
                            fx.mainTexture = Swipe;
                            Set(fx, "_AlphaBoost", 1.25f);
                            Set(fx, "_DistortionStrength", 0.1f);
                        } else {
                            Set(fx, "_AlphaBoost", 2.6f);
                            Set(fx, "_DistortionStrength", 0.3f);
                        }
                        ms[i] = fx;
                    }
                }
                // The array is written back on every renderer, even when nothing in it matched.
                r.sharedMaterials = ms;
            }
            // Recolor runs after the swipe pass and handles the remaining materials, particle
            // colours and lights.
            Recolor(root);
        }

        private static void HitExtras(GameObject root, bool big) {
            // Every size that depends on scale shrinks for small hits. For example, the star size
            // 1.5*scale+0.6 is 2.1 when big and 1.53 when small.
            float scale = big ? 1f : 0.62f;
            // One star lives 0.16 to 0.22 seconds and shrinks from half size to nothing. The third
            // argument to Shrink is ignored.
            Shrink(Burst(root.transform, "MiyabiHitStar", MatStar, 1, 0.16f, 0.22f, 1.5f * scale + 0.6f, 0f), AnimationCurve.EaseInOut(0f, 0.5f, 1f, 0f), 0.15f);

            // Big hits emit three streaks and small hits emit one.
            ParticleSystem streaks = Burst(root.transform, "MiyabiHitStreaks", MatStreak, big ? 3 : 1, 0.14f, 0.22f, 1f, 0f);
            ParticleSystem.MainModule sm = streaks.main;
            // With separate axis sizes the streaks are long and thin, for example 5.5 to 8 by 0.16
            // to 0.22 on a big hit. The rotation range of ±0.7 is in radians.
            sm.startSize3D = true;
            sm.startSizeX = new ParticleSystem.MinMaxCurve(big ? 5.5f : 3.2f, big ? 8f : 4.2f);
            sm.startSizeY = new ParticleSystem.MinMaxCurve(big ? 0.16f : 0.1f, big ? 0.22f : 0.13f);
            sm.startSizeZ = 1f;
            sm.startRotation = new ParticleSystem.MinMaxCurve(-0.7f, 0.7f);
            Shrink(streaks, AnimationCurve.Linear(0f, 1f, 1f, 0.6f), 0f);

            // Flames rise through the negative gravity, start inside a sphere of radius
            // 0.45*scale+0.15 (0.6 when big), and play the 4x2 flame sheet.
            ParticleSystem flames = Burst(root.transform, "MiyabiHitFlames", MatFlame, big ? 7 : 4, 0.24f, 0.36f, 0f, 0f);
            ParticleSystem.MainModule fm = flames.main;
            fm.startSize = new ParticleSystem.MinMaxCurve(0.2f * scale + 0.08f, 0.34f * scale + 0.1f);
            fm.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.6f);
            fm.gravityModifier = -0.35f;
            ParticleSystem.ShapeModule fsh = flames.shape;
            fsh.enabled = true;
            fsh.shapeType = ParticleSystemShapeType.Sphere;
            fsh.radius = 0.45f * scale + 0.15f;
            FlameSheet(flames);

            // Motes burst outward at up to 8*scale+1 (9 when big, about 5.96 when small), then
            // fall under positive gravity.
            ParticleSystem motes = Burst(root.transform, "MiyabiHitMotes", MatMote, big ? 16 : 8, 0.3f, 0.6f, 0f, 0f);
            ParticleSystem.MainModule mm = motes.main;
            mm.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            mm.startSpeed = new ParticleSystem.MinMaxCurve(3f, 8f * scale + 1f);
            mm.gravityModifier = 0.25f;
            ParticleSystem.ShapeModule msh = motes.shape;
            msh.enabled = true;
            msh.shapeType = ParticleSystemShapeType.Sphere;
            msh.radius = 0.2f;
            ParticleSystem.LimitVelocityOverLifetimeModule lv = motes.limitVelocityOverLifetime;
            lv.enabled = true;
            // Motes faster than 1.5 are damped back toward that limit.
            lv.limit = 1.5f;
            lv.dampen = 0.15f;

            // Only big hits get the ground crack.
            if (big) {
                ParticleSystem crack = Burst(root.transform, "MiyabiHitCrack", MatCrack, 1, 0.9f, 0.9f, 3f, 0f);
                // A horizontal billboard lies flat, so the crack sits on the ground instead of
                // facing the camera.
                crack.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
                ParticleSystem.MainModule cm = crack.main;
                // playOnAwake is off so the crack does not play where the effect spawns.
                // MiyabiGroundCrack plays it only after finding ground.
                cm.playOnAwake = false;
                cm.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                // The crack grows from 0.55 to full size in the first quarter of its life and
                // holds that size afterwards.
                Shrink(crack, AnimationCurve.EaseInOut(0f, 0.55f, 0.25f, 1f), 0f);
                // This replaces the default fade Burst applied, so the crack stays nearly opaque
                // until 60% of its life.
                FadeLate(crack);
                // Added to the copy's root, so the component's OnEnable runs each time an instance
                // of the effect is enabled.
                root.AddComponent<MiyabiGroundCrack>().crack = crack;
            }
        }

        /// <summary>
        /// Burst creates a child object holding a non-looping particle system that emits count
        /// particles at once at time zero. Callers then adjust the returned system further.
        /// </summary>
        internal static ParticleSystem Burst(Transform parent, string name, Material mat, int count, float lifeMin, float lifeMax, float size, float speed) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before configuration, because settings such as
            // duration cannot be changed while it plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.duration = 1f;
            main.loop = false;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSize = size;
            main.startSpeed = speed;
            main.startColor = Color.white;
            // In world space, emitted particles stay where they spawned when the effect moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Hierarchy scaling lets the parent effect's scale resize the bursts.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // The particle cap is twice the burst with a floor of 4. For example, 16 motes allow
            // 32 particles and one star allows 4.
            main.maxParticles = Math.Max(4, count * 2);
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 0f;
            // The count is cast to short for the Burst constructor.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            ParticleSystem.ShapeModule sh = ps.shape;
            // With the shape module off, every particle starts at the child's origin until a
            // caller enables a shape.
            sh.enabled = false;
            Fade(ps);
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.maxParticleSize = 4f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// The colour keys stay white, so only alpha changes: 1 at the start, 0.85 at 45% of the
        /// lifetime, and 0 at the end.
        /// </summary>
        internal static void Fade(ParticleSystem ps) {
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.85f, 0.45f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(fade);
        }

        /// <summary>
        /// Same as Fade, but alpha holds at 0.9 until 60% of the lifetime.
        /// </summary>
        private static void FadeLate(ParticleSystem ps) {
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(fade);
        }

        /// <summary>
        /// Sets the size multiplier to 1 times the curve. The third parameter is never read.
        /// </summary>
        internal static void Shrink(ParticleSystem ps, AnimationCurve curve, float unused = 0f) {
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, curve);
        }

        /// <summary>
        /// The 4x2 grid gives eight frames, played once across each particle's lifetime.
        /// </summary>
        internal static void FlameSheet(ParticleSystem ps) {
            ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            sheet.mode = ParticleSystemAnimationMode.Grid;
            sheet.numTilesX = 4;
            sheet.numTilesY = 2;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            sheet.cycleCount = 1;
        }

        /// <summary>
        /// Maps each vanilla prefab to its frost copy and is filled by Copy.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> swaps = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Maps the vanilla slash prefab to its heavy variant for crit contacts.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> heavy = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Maps every copy, heavy ones included, back to its vanilla prefab.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> originals = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Cache from each source remap material to its frost clone.
        /// </summary>
        private static readonly Dictionary<Material, Material> recolored = new Dictionary<Material, Material>();
        /// <summary>
        /// Holds the copies that ContentAddition accepted. Swap returns copies that carry an
        /// EffectComponent only when they are in this set.
        /// </summary>
        private static readonly HashSet<GameObject> registered = new HashSet<GameObject>();
    }
}
