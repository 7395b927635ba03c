using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace MiyabiMercenary
{
    // Re-themes the Mercenary's Expose indicator into an eye mark. The stock
    // instance keeps its detection and lifetime; its renderers are forced off
    // and a single-particle eye sprite is drawn in their place, as a child of
    // the instance's visual transform. The mark pops in with a small overshoot,
    // pulses gently while held, and grows and fades out once the instance
    // leaves its enter state.
    public sealed class MiyabiEyeMark : MonoBehaviour
    {
        static readonly FieldInfo exposeInstance =
            AccessTools.Field(typeof(CharacterBody), "mercExposeEffectInstance");
        static readonly FieldInfo visualState =
            AccessTools.Field(typeof(RoR2.TemporaryVisualEffect), "visualState");
        static readonly HashSet<int> marked = new HashSet<int>(); // instances already carrying an eye mark
        static AccessTools.FieldRef<CharacterBody, RoR2.TemporaryVisualEffect> getExpose;
        static Material material;  // eye sprite material, built once from the base Merc material
        static Texture2D texture;
        static bool failed;
        static readonly int TintId = Shader.PropertyToID("_TintColor");

        RoR2.TemporaryVisualEffect tve;
        Transform eye;
        ParticleSystemRenderer eyeRenderer;
        MaterialPropertyBlock block;
        float age;

        const float Size = 1.7f; // one fixed square, the stock quad's footprint

        internal static void Install(Harmony h)
        {
            if (exposeInstance == null)
            {
                Plugin.Log.LogWarning("Miyabi eye mark: CharacterBody.mercExposeEffectInstance not found");
                return;
            }
            var apply = AccessTools.DeclaredMethod(typeof(CharacterBody), "UpdateAllTemporaryVisualEffects");
            if (apply == null)
            {
                Plugin.Log.LogWarning("Miyabi eye mark: UpdateAllTemporaryVisualEffects not found");
                return;
            }
            h.Patch(apply,
                postfix: new HarmonyMethod(typeof(MiyabiEyeMark), nameof(AfterVisuals)));
            Plugin.Log.LogInfo("Miyabi eye mark hook installed");
        }

        // After the body refreshes its temporary visuals, attach an eye mark to
        // a fresh Expose instance, once per instance.
        static void AfterVisuals(CharacterBody __instance)
        {
            try
            {
                // The feature is skipped when it is turned off in the config or when MiyabiFx.Live
                // is zero.
                if (!Plugin.EyeMark.Value || MiyabiFx.Live == 0)
                {
                    return;
                }
                if (getExpose == null)
                {
                    getExpose = AccessTools.FieldRefAccess<CharacterBody, RoR2.TemporaryVisualEffect>("mercExposeEffectInstance");
                }
                var icon = getExpose(__instance);
                // Marks are keyed by instance ID so each Expose instance gets one eye, even though
                // this postfix runs on every visual refresh.
                if (!icon || marked.Contains(icon.GetInstanceID()))
                {
                    return;
                }
                // The component check guards against a second eye when the ID set and the object
                // disagree; if the material fails, nothing is added and the instance is not
                // recorded.
                if (Material() && !icon.GetComponent<MiyabiEyeMark>())
                {
                    icon.gameObject.AddComponent<MiyabiEyeMark>();
                    marked.Add(icon.GetInstanceID());
                }
            }
            catch (Exception e)
            {
                // Only the first exception is logged, so a broken hook does not flood the log
                // every frame. Setting failed also stops Material from trying again.
                if (!failed)
                {
                    failed = true;
                    Plugin.Log.LogWarning("Miyabi eye mark unavailable: " + e);
                }
            }
        }

        // Builds the eye material from the base Merc hitspark material: the eye
        // texture replaces the main texture and the extra shader features are
        // turned off so the sprite draws plainly, on top, double-sided.
        static Material Material()
        {
            if (material)
            {
                return material;
            }
            if (failed)
            {
                return null;
            }
            texture = MiyabiFxAssets.LoadTexture("miyabi_fx_eye.png");
            var src = Plugin.LoadAsset<Material>("RoR2/Base/Merc/matOmniHitspark2Merc.mat");
            // A missing asset sets failed, so the lookup is not repeated on later frames.
            if (!texture || !src)
            {
                failed = true;
                Plugin.Log.LogWarning("Miyabi eye mark: texture or base material missing");
                return null;
            }
            // DontUnloadUnusedAsset keeps the shared material alive between marks, when no
            // renderer uses it.
            var m = new Material(src) { name = "matMiyabiEyeMark", hideFlags = HideFlags.DontUnloadUnusedAsset };
            void F(string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }
            m.mainTexture = texture;
            foreach (string k in new[] {"VERTEXCOLOR","USE_CLOUDS","CLOUDOFFSET","VERTEXALPHA",
                                        "FADECLOSE","VERTEXOFFSET","FRESNEL"})
            {
                m.DisableKeyword(k);
            }
            m.EnableKeyword("DISABLEREMAP");
            F("_DisableRemapOn", 1);
            F("_VertexColorOn", 0);
            F("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha); // alpha blend
            F("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            F("_InternalSimpleBlendMode", 1);
            F("_Boost", 1); F("_AlphaBoost", 1); F("_AlphaBias", 0);
            F("_ExternalAlpha", 1); F("_Fade", 1);
            // ZTest Always draws the eye through geometry; Cull 0 makes it double-sided.
            F("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always); F("_Cull", 0);
            m.SetColor(TintId, Color.white);
            material = m;
            return material;
        }

        // Hides the stock renderers and builds the eye: a single long-lived
        // particle, emitted by hand, whose size and alpha are driven from
        // LateUpdate through the transform scale and a property block.
        void Start()
        {
            tve = GetComponent<RoR2.TemporaryVisualEffect>();
            // Renderers that were already forced off are not recorded, so OnDestroy does not show
            // something this component never hid.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (!r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    hidden.Add(r);
                }
            }
            var go = new GameObject("MiyabiEye");
            go.layer = gameObject.layer;
            eye = go.transform;
            var vt = tve && tve.visualTransform ? tve.visualTransform : transform;
            eye.SetParent(vt, false);
            var sys = go.AddComponent<ParticleSystem>();
            // The system is cleared and set up before Play, so nothing is emitted with default
            // settings before the fields below are set.
            sys.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mm = sys.main;
            mm.loop = false;
            mm.duration = 1f;
            mm.playOnAwake = false;
            // The lifetime is long enough that the single particle outlives any Expose mark, so it
            // never needs to be emitted again.
            mm.startLifetime = 100000f;
            mm.startSpeed = 0f;
            mm.startSize = Size;
            mm.startColor = Color.white; // the tint lives in the MPB
            mm.maxParticles = 1;
            mm.simulationSpace = ParticleSystemSimulationSpace.Local; // with eye: stick to the body
            mm.scalingMode = ParticleSystemScalingMode.Hierarchy;     // follow the eye's scale
            var em = sys.emission;
            em.enabled = false; // emitted by hand below
            var sh = sys.shape;
            sh.enabled = false;
            eyeRenderer = go.GetComponent<ParticleSystemRenderer>();
            eyeRenderer.sharedMaterial = material;
            eyeRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            // maxParticleSize is a fraction of the screen; 2 keeps the billboard from being
            // clipped when the camera is close.
            eyeRenderer.maxParticleSize = 2f;
            eyeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            eyeRenderer.receiveShadows = false;
            block = new MaterialPropertyBlock();
            sys.Play(true);
            // One particle at the local origin sits exactly on the visual transform.
            sys.Emit(new ParticleSystem.EmitParams { position = Vector3.zero, applyShapeToPosition = false}, 1);
            // The first frame starts small and transparent, so nothing flashes at full size before
            // LateUpdate runs.
            Apply(GrowFrom, 0);
        }

        void Apply(float scale, float alpha)
        {
            if (!eye)
            {
                return;
            }
            eye.localScale = Vector3.one * scale;
            block.SetColor(TintId, new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)));
            eyeRenderer.SetPropertyBlock(block);
        }

        // LateUpdate: after the host's visuals have settled this frame.
        void LateUpdate()
        {
            // The mark goes with the last Miyabi or the setting; OnDestroy shows the stock
            // renderers again, and a later refresh can mark the instance anew.
            if (!Plugin.EyeMark.Value || MiyabiFx.Live == 0)
            {
                Destroy(this);
                return;
            }
            if (!eye)
            {
                return;
            }
            // The host may switch its renderers back on, so the hide is reapplied every frame;
            // destroyed renderers are skipped.
            foreach (var r in hidden)
            {
                if (r && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                }
            }
            float dt = Time.deltaTime;
            age += dt;
            bool go = false;
            try
            {
                // Any non-zero visual state counts as leaving the enter state; a missing field or
                // a failed conversion leaves go false, so the mark keeps pulsing instead of
                // throwing every frame.
                go = tve && visualState != null && Convert.ToInt32(visualState.GetValue(tve)) != 0;
            }
            catch
            {
            }
            // outTime stays at -1 until the exit first starts, so the fade runs once and is never
            // restarted by later frames.
            if (go && outTime < 0f)
            {
                outTime = 0f;
            }
            if (outTime >= 0f)
            {
                // Exit: grow slightly while fading out.
                outTime += dt;
                // The exit takes 0.14 s: at 0.07 s p is 0.5, giving scale 1.175 and alpha 0.5;
                // after that it holds at scale 1.35 and alpha 0.
                var p = Mathf.Clamp01(outTime / 0.14f);
                Apply(1f + 0.35f * p, 1f - p);
                return;
            }
            float scale;
            // The pop-in reaches 1.15 at 0.1 s, settles to 1 by 0.16 s, then pulses by ±3% at 0.7
            // Hz, about once every 1.43 s.
            if (age < 0.1f)
            {
                scale = Mathf.Lerp(GrowFrom, 1.15f, Ease(age / 0.1f)); // pop in with overshoot
            }
            else if (age < 0.16f)
            {
                scale = Mathf.Lerp(1.15f, 1f, Ease((age - 0.1f) / 0.06f)); // settle
            }
            else
            {
                scale = 1f + 0.03f * Mathf.Sin((age - 0.16f) * Mathf.PI * 2f * 0.7f); // gentle pulse
            }
            // Alpha reaches full at 0.08 s, slightly before the overshoot peaks.
            Apply(scale, Mathf.Clamp01(age / 0.08f));
        }

        const float GrowFrom = 0.35f; // start scale of the pop-in

        float outTime = -1f;

        /// <summary>
        /// Quadratic ease-out: t = 0.5 gives 0.75. Input is clamped, so overshooting age values
        /// stay in range.
        /// </summary>
        static float Ease(float t) { t = Mathf.Clamp01(t); return 1f - (1f - t) * (1f - t); }

        void OnDestroy()
        {
            if (tve)
            {
                // Removing the ID lets the set shrink when the mark goes, so a later object that
                // reuses the ID can be marked again.
                marked.Remove(tve.GetInstanceID());
            }
            foreach (var r in hidden)
            {
                if (r)
                {
                    // Only renderers this component hid are turned back on; ones that were already
                    // off stay off.
                    r.forceRenderingOff = false;
                }
            }
            if (eye)
            {
                UnityEngine.Object.Destroy(eye.gameObject);
            }
        }

        readonly List<Renderer> hidden = new List<Renderer>();
    }
}
