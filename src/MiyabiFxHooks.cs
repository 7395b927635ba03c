/*
 * Harmony hooks give Mercenary attacks frost effects, but only while the frost effect setting is
 * on, the frost assets are ready and the body's model shows the Miyabi skin. Effect prefabs are
 * replaced with the variants returned by MiyabiFxAssets.Swap, and the model's Fx component is told
 * about swings, dashes, Evis and knife throws. Instance prefab fields are swapped once in OnEnter.
 * The Whirlwind, Uppercut and Evis prefab fields are accessed without an instance; a prefix sets
 * them and the matching postfix restores them, with a Saved value passed between the two through
 * Harmony's __state. Every hook catches its own exceptions so the game's default effect is used
 * instead.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using EntityStates;
using EntityStates.Merc;
using EntityStates.Merc.Weapon;
using UnityEngine;

namespace MiyabiMercenary
{
    // Frost re-skin of Mercenary attack and dash effects: the effect prefabs are swapped
    // for blue variants and tinted while the skin is shown.
    internal static class MiyabiFxHooks
    {
        // State types resolved by name.

        static readonly FieldInfo bmaSwing = AccessTools.Field(typeof(BasicMeleeAttack), "swingEffectPrefab");
        static readonly FieldInfo bmaHit = AccessTools.Field(typeof(BasicMeleeAttack), "hitEffectPrefab");

        /// <summary>
        /// Types are looked up by name, so a missing type gives null, and every FieldInfo that
        /// depends on it is null as well. Install and each hook check for that.
        /// </summary>
        static readonly Type groundLight2 = AccessTools.TypeByName("EntityStates.Merc.Weapon.GroundLight2");
        /// <summary>
        /// This is the GroundLight2 combo step that Heavy reads. A step of 2 or more counts as the
        /// finisher.
        /// </summary>
        static readonly FieldInfo glStep = groundLight2 != null ? AccessTools.Field(groundLight2, "step") : null;

        static readonly Type assaulter2 = AccessTools.TypeByName("EntityStates.Merc.Assaulter2");
        static readonly Type focusedDash = AccessTools.TypeByName("EntityStates.Merc.FocusedAssaultDash");
        static readonly Type whirlwind = AccessTools.TypeByName("EntityStates.Merc.WhirlwindBase");
        static readonly Type uppercut = AccessTools.TypeByName("EntityStates.Merc.Uppercut");
        /// <summary>
        /// Push and Pop read and write these two with a null target, so they hold one value for
        /// every Whirlwind state at once.
        /// </summary>
        static readonly FieldInfo wwSwing = whirlwind != null ? AccessTools.Field(whirlwind, "swingEffectPrefab") : null;
        static readonly FieldInfo wwHit = whirlwind != null ? AccessTools.Field(whirlwind, "hitEffectPrefab") : null;
        /// <summary>
        /// The value is read before and after FixedUpdate, and an increase means a swing happened
        /// during that tick.
        /// </summary>
        static readonly FieldInfo wwCount = whirlwind != null ? AccessTools.Field(whirlwind, "swingCount") : null;
        static readonly FieldInfo upSwing = uppercut != null ? AccessTools.Field(uppercut, "swingEffectPrefab") : null;
        static readonly FieldInfo upHit = uppercut != null ? AccessTools.Field(uppercut, "hitEffectPrefab") : null;
        /// <summary>
        /// When this changes from false to true inside one FixedUpdate, the uppercut swing effect
        /// is played.
        /// </summary>
        static readonly FieldInfo upSwung = uppercut != null ? AccessTools.Field(uppercut, "hasSwung") : null;
        /// <summary>
        /// These fields are cast to Vector3 and give the dash direction. When a field is missing,
        /// the model's forward direction is used.
        /// </summary>
        static readonly FieldInfo dashVector2 = assaulter2 != null ? AccessTools.Field(assaulter2, "dashVector") : null;
        static readonly FieldInfo dashVectorF = focusedDash != null ? AccessTools.Field(focusedDash, "dashVector") : null;
        /// <summary>
        /// On FocusedAssaultDash entry this is swapped to the heavy frost variant.
        /// </summary>
        static readonly FieldInfo delayedEffect = focusedDash != null ? AccessTools.Field(focusedDash, "delayedEffectPrefab") : null;

        static readonly Type evis = AccessTools.TypeByName("EntityStates.Merc.Evis");
        static readonly Type evisDash = AccessTools.TypeByName("EntityStates.Merc.EvisDash");
        static readonly Type throwEvis = AccessTools.TypeByName("EntityStates.Merc.Weapon.ThrowEvisProjectile");
        static readonly FieldInfo evisHit = evis != null ? AccessTools.Field(evis, "hitEffectPrefab") : null;
        static readonly FieldInfo evisDashVector = evisDash != null ? AccessTools.Field(evisDash, "dashVector") : null;

        /// <summary>
        /// This is read after projectile Start to find the visual ghost so it can be recoloured.
        /// </summary>
        static readonly FieldInfo projectileGhost = AccessTools.Field(typeof(RoR2.Projectile.ProjectileController), "ghost");

        /// <summary>
        /// This is a flag for the whole process and is never reset, so only the first hook error is
        /// logged.
        /// </summary>
        static bool warned;

        internal static void Install(Harmony h)
        {
            // Only patches that actually succeed are counted for the summary log.
            int n = 0;
            // This patches method on type t with the named prefix and postfix of this class, where
            // null means none. A missing type, a missing method or a failed patch logs a warning
            // and skips that hook without stopping the others.
            void P(Type t, string method, string prefix, string postfix)
            {
                if (t == null) { Plugin.Log.LogWarning("Miyabi frost effects: type missing for " + method); return; }
                MethodInfo m = AccessTools.DeclaredMethod(t, method);
                if (m == null) { Plugin.Log.LogWarning("Miyabi frost effects: " + t.Name + "." + method + " not found"); return; }
                try
                {
                    // HarmonyMethod finds the hook by its name on MiyabiFxHooks, so the names in
                    // the calls below must match the static methods here.
                    h.Patch(m,
                        prefix != null ? new HarmonyMethod(typeof(MiyabiFxHooks), prefix) : null,
                        postfix != null ? new HarmonyMethod(typeof(MiyabiFxHooks), postfix) : null);
                    n++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Miyabi frost effects: could not hook " + t.Name + "." + method + ": " + e.Message); }
            }

            // Basic melee: swap swing and hit prefabs in OnEnter.
            P(typeof(BasicMeleeAttack), "OnEnter", "MeleeEnter", null);
            // Swing effect: swap the swing prefab and play the frost slash.
            P(typeof(BasicMeleeAttack), "BeginMeleeAttackEffect", "MeleeSwingPrefix", "MeleeSwing");
            // Mobility dashes.
            P(assaulter2, "OnEnter", null, "DashEnter");
            // The exit postfix ends the dash effect that DashEnter started.
            P(assaulter2, "OnExit", null, "DashExit");
            P(focusedDash, "OnEnter", null, "DashEnter");
            P(focusedDash, "OnExit", null, "DashExit");
            // Specials: swing ticks each FixedUpdate, no per-swing callback.
            P(whirlwind, "OnEnter", "WhirlEnter", "WhirlEnterAfter");
            P(whirlwind, "FixedUpdate", "WhirlFixed", "WhirlFixedAfter");
            P(uppercut, "OnEnter", "UpEnter", "UpEnterAfter");
            P(uppercut, "FixedUpdate", "UpFixed", "UpFixedAfter");
            // Evis itself plus its dash.
            P(evis, "OnEnter", null, "EvisEnter");
            P(evis, "OnExit", null, "EvisExit");
            // Evis FixedUpdate changes the hit prefab only for the length of the tick, using the
            // same save and restore pair as the specials.
            P(evis, "FixedUpdate", "EvisFixed", "EvisFixedAfter");
            P(evisDash, "OnEnter", null, "EvisDashEnter");
            // EvisDash reuses DashExit, so it ends with the same OnDashEnd call as the mobility
            // dashes.
            P(evisDash, "OnExit", null, "DashExit");
            // Throwing knife projectile recolor.
            P(throwEvis, "OnEnter", null, "ThrowEnter");
            // This patches Start for every projectile in the game, and ProjectileStart then keeps
            // only the Evis ones that belong to a Miyabi body.
            P(typeof(RoR2.Projectile.ProjectileController), "Start", null, "ProjectileStart");

            Plugin.Log.LogInfo("Miyabi frost effect hooks: " + n + " installed");
        }

        static void Warn(Exception e)
        {
            // Only the first exception is logged in full. Later ones are dropped without a
            // message.
            if (!warned) { warned = true; Plugin.Log.LogWarning("Miyabi frost effect hook error (vanilla effect kept): " + e); }
        }

        static MiyabiModel Model(EntityState s)
        {
            // Returns null when the state has no owning object.
            if (s == null || s.outer == null) return null;
            CharacterBody body = s.outer.GetComponent<CharacterBody>();
            // The body's modelLocator is preferred, and a ModelLocator directly on the owner is
            // the fallback.
            ModelLocator loc = body != null ? body.modelLocator : s.outer.GetComponent<ModelLocator>();
            Transform t = loc != null ? loc.modelTransform : null;
            MiyabiModel m = t != null ? t.GetComponent<MiyabiModel>() : null;
            // A model with the skin hidden counts as no model, so every hook does nothing for
            // other skins.
            return (m != null && m.ShowsMiyabi) ? m : null;
        }

        static bool On(EntityState s)
        {
            // Every prefab swap needs all three checks to pass. The Fx-only hooks check the
            // setting and the model themselves and do not require the assets to be ready.
            return Plugin.FrostVfx.Value && MiyabiFxAssets.Ready && Model(s) != null;
        }

        static bool Heavy(EntityState s)
        {
            // Any BasicMeleeAttack other than GroundLight2 counts as heavy. For GroundLight2, step
            // 0 or 1 is light and step 2 is the finisher.
            if (groundLight2 == null || !groundLight2.IsInstanceOfType(s)) return true; // m2 / burst
            // If the step value cannot be read or converted, the swing is treated as light.
            try { return glStep != null && Convert.ToInt32(glStep.GetValue(s)) >= 2; }
            catch { return false; }
        }

        // ---- basic melee (m1 / m2) ----

        static void MeleeEnter(BasicMeleeAttack __instance)
        {
            try
            {
                if (!On(__instance)) return;
                // The swing effect always uses the light variant, and the hit effect's weight
                // comes from Heavy.
                if (bmaSwing != null) bmaSwing.SetValue(__instance, MiyabiFxAssets.Swap((GameObject)bmaSwing.GetValue(__instance), false));
                if (bmaHit != null) bmaHit.SetValue(__instance, MiyabiFxAssets.Swap((GameObject)bmaHit.GetValue(__instance), Heavy(__instance)));
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// This runs just before the swing effect is spawned and applies Swap again to whatever the
        /// field holds at that moment.
        /// </summary>
        static void MeleeSwingPrefix(BasicMeleeAttack __instance)
        {
            try { if (On(__instance) && bmaSwing != null) bmaSwing.SetValue(__instance, MiyabiFxAssets.Swap((GameObject)bmaSwing.GetValue(__instance), false)); }
            catch (Exception e) { Warn(e); }
        }

        static void MeleeSwing(BasicMeleeAttack __instance)
        {
            try
            {
                // Only GroundLight2 swings start the model's swing effect. The check for ready
                // assets is skipped because no prefab is swapped here.
                if (groundLight2 == null || !groundLight2.IsInstanceOfType(__instance) || !Plugin.FrostVfx.Value) return;
                MiyabiModel m = Model(__instance);
                // Light and Finisher follow the same step rule as Heavy, so step 2 plays Finisher.
                if (m != null && m.Fx) m.Fx.OnSwing(Heavy(__instance) ? MiyabiFx.Swing.Finisher : MiyabiFx.Swing.Light);
            }
            catch (Exception e) { Warn(e); }
        }

        // ---- mobility dashes ----

        static void DashEnter(EntityState __instance)
        {
            try
            {
                if (!Plugin.FrostVfx.Value) return;
                MiyabiModel m = Model(__instance);
                if (m == null || m.Fx == null) return;

                // Only FocusedAssaultDash has a delayed effect to swap, and that swap still
                // requires the frost assets to be ready.
                bool focused = focusedDash != null && focusedDash.IsInstanceOfType(__instance);
                if (focused && delayedEffect != null && MiyabiFxAssets.Ready)
                    delayedEffect.SetValue(__instance, MiyabiFxAssets.Swap((GameObject)delayedEffect.GetValue(__instance), true));

                // The dash vector is read from the field that belongs to the state's actual type.
                FieldInfo vf = focused ? dashVectorF : dashVector2;
                Vector3 dir = vf != null ? (Vector3)vf.GetValue(__instance) : m.transform.forward;
                m.Fx.OnDashStart(dir);
            }
            catch (Exception e) { Warn(e); }
        }

        static void DashExit(EntityState __instance)
        {
            // The setting is not checked here, so OnDashEnd still runs if frost effects were
            // turned off during a dash.
            try { MiyabiModel m = Model(__instance); if (m != null && m.Fx != null) m.Fx.OnDashEnd(); }
            catch (Exception e) { Warn(e); }
        }

        // ---- Evis ----

        static void EvisEnter(EntityState __instance)
        {
            // On entry Fx starts its Evis effect, and EvisExit ends it whatever the setting is.
            try { if (!Plugin.FrostVfx.Value) return; MiyabiModel m = Model(__instance); if (m != null && m.Fx != null) m.Fx.OnEvisStart(); }
            catch (Exception e) { Warn(e); }
        }

        static void EvisExit(EntityState __instance)
        {
            try { MiyabiModel m = Model(__instance); if (m != null && m.Fx != null) m.Fx.OnEvisEnd(); }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Only the Evis hit prefab is saved and swapped for the tick, and the postfix receives the
        /// result.
        /// </summary>
        static void EvisFixed(EntityState __instance, out Saved __state)
        {
            // If Push throws, the postfix receives an empty Saved, and Pop then writes nothing
            // back.
            __state = default(Saved);
            try { __state = Push(__instance, null, evisHit); } catch (Exception e) { Warn(e); }
        }

        static void EvisFixedAfter(Saved __state)
        {
            try { Pop(__state, null, evisHit); } catch (Exception e) { Warn(e); }
        }

        static void EvisDashEnter(EntityState __instance)
        {
            try
            {
                if (!Plugin.FrostVfx.Value) return;
                MiyabiModel m = Model(__instance);
                if (m == null || m.Fx == null) return;
                // The direction comes from EvisDash's own dash vector, with the model's forward
                // direction as the fallback.
                Vector3 dir = evisDashVector != null ? (Vector3)evisDashVector.GetValue(__instance) : m.transform.forward;
                m.Fx.OnDashStart(dir);
            }
            catch (Exception e) { Warn(e); }
        }

        // ---- specials ----

        static void ThrowEnter(EntityState __instance)
        {
            // Fx is told about the knife throw when ThrowEvisProjectile is entered.
            try { if (!Plugin.FrostVfx.Value) return; MiyabiModel m = Model(__instance); if (m != null && m.Fx != null) m.Fx.OnThrow(); }
            catch (Exception e) { Warn(e); }
        }

        // ---- throwing knife projectile ----

        static void ProjectileStart(RoR2.Projectile.ProjectileController __instance)
        {
            try
            {
                if (!Plugin.FrostVfx.Value || !MiyabiFxAssets.Ready || __instance == null) return;
                // This is an ordinal prefix check on the object name, so only projectiles whose
                // name starts with "Evis" go on.
                if (!__instance.name.StartsWith("Evis", StringComparison.Ordinal)) return;
                GameObject owner = __instance.owner;
                CharacterBody body = owner != null ? owner.GetComponent<CharacterBody>() : null;
                Transform t = body != null && body.modelLocator != null ? body.modelLocator.modelTransform : null;
                MiyabiModel m = t != null ? t.GetComponent<MiyabiModel>() : null;
                // The Miyabi model is looked up through the projectile owner's body, because a
                // projectile is not an EntityState.
                if (m == null || !m.ShowsMiyabi) return;

                // Every MonoBehaviour on the projectile is searched for three effect field names.
                // Only non-static GameObject fields are replaced, and each gets the heavy variant.
                foreach (MonoBehaviour mb in __instance.GetComponents<MonoBehaviour>())
                {
                    if (!mb) continue;
                    foreach (string fname in new[] { "impactEffect", "explosionEffect", "hitEffectPrefab" })
                    {
                        FieldInfo f = AccessTools.Field(mb.GetType(), fname);
                        if (f != null && f.FieldType == typeof(GameObject) && !f.IsStatic)
                            f.SetValue(mb, MiyabiFxAssets.Swap((GameObject)f.GetValue(mb), true));
                    }
                }

                // If the ghost field is missing or unset, the projectile is left with no recolour.
                Component ghost = projectileGhost != null ? projectileGhost.GetValue(__instance) as Component : null;
                if (ghost) MiyabiFxAssets.RecolorInstance(ghost.gameObject);
            }
            catch (Exception e) { Warn(e); }
        }

        // ---- per-spec hook helpers ----

        internal struct Saved
        {
            /// <summary>
            /// The Saved fields are the original prefabs, the counters captured before the call,
            /// and whether frost was active, which the postfix uses as its gate.
            /// </summary>
            public GameObject swing;
            public GameObject hit;
            public int count;
            public bool swung;
            public bool on;
        }

        /// <summary>
        /// Push stores MiyabiFxAssets.Original of the current value, so a frost prefab left in the
        /// field maps back to its original. It then writes the frost variant if On passes and the
        /// original otherwise, so a non-Miyabi user in the same tick sees the game's own prefab.
        /// </summary>
        static Saved Push(EntityState s, FieldInfo swing, FieldInfo hit)
        {
            Saved st = new Saved();
            if (swing != null) st.swing = MiyabiFxAssets.Original((GameObject)swing.GetValue(null));
            if (hit != null) st.hit = MiyabiFxAssets.Original((GameObject)hit.GetValue(null));
            st.on = On(s);
            if (swing != null) swing.SetValue(null, st.on ? MiyabiFxAssets.Swap(st.swing, false) : st.swing);
            if (hit != null) hit.SetValue(null, st.on ? MiyabiFxAssets.Swap(st.hit, true) : st.hit);
            return st;
        }

        static void Pop(Saved st, FieldInfo swing, FieldInfo hit)
        {
            // Only saved prefabs that are non-null are written back, and a null FieldInfo is
            // skipped.
            if (swing != null && st.swing) swing.SetValue(null, st.swing);
            if (hit != null && st.hit) hit.SetValue(null, st.hit);
        }

        static void WhirlEnter(EntityState __instance, out Saved __state)
        {
            __state = default(Saved);
            try { __state = Push(__instance, null, wwHit); } catch (Exception e) { Warn(e); }
        }

        static void WhirlEnterAfter(Saved __state)
        {
            try { Pop(__state, null, wwHit); } catch (Exception e) { Warn(e); }
        }

        static void WhirlFixed(EntityState __instance, out Saved __state)
        {
            __state = default(Saved);
            // The swing count is recorded before the original FixedUpdate runs so the postfix can
            // compare against it.
            try { __state = Push(__instance, wwSwing, null); if (wwCount != null) __state.count = Convert.ToInt32(wwCount.GetValue(__instance)); }
            catch (Exception e) { Warn(e); }
        }

        static void WhirlFixedAfter(EntityState __instance, Saved __state)
        {
            try
            {
                Pop(__state, wwSwing, null);
                if (!__state.on || wwCount == null) return;
                // For example, a count of 2 before the tick and 3 after it plays one Whirlwind
                // swing effect, while an unchanged count plays nothing.
                if (Convert.ToInt32(wwCount.GetValue(__instance)) > __state.count)
                {
                    MiyabiModel m = Model(__instance);
                    if (m != null && m.Fx != null) m.Fx.OnSwing(MiyabiFx.Swing.Whirlwind);
                }
            }
            catch (Exception e) { Warn(e); }
        }

        static void UpEnter(EntityState __instance, out Saved __state)
        {
            __state = default(Saved);
            try { __state = Push(__instance, null, upHit); } catch (Exception e) { Warn(e); }
        }

        static void UpEnterAfter(Saved __state)
        {
            try { Pop(__state, null, upHit); } catch (Exception e) { Warn(e); }
        }

        static void UpFixed(EntityState __instance, out Saved __state)
        {
            __state = default(Saved);
            // Whether the uppercut had already swung is recorded before the tick.
            try { __state = Push(__instance, upSwing, null); if (upSwung != null) __state.swung = (bool)upSwung.GetValue(__instance); }
            catch (Exception e) { Warn(e); }
        }

        static void UpFixedAfter(EntityState __instance, Saved __state)
        {
            try
            {
                Pop(__state, upSwing, null);
                // If the uppercut had already swung, later ticks are skipped, so the effect plays
                // once per uppercut.
                if (!__state.on || upSwung == null || __state.swung) return;
                if ((bool)upSwung.GetValue(__instance))
                {
                    MiyabiModel m = Model(__instance);
                    if (m != null && m.Fx != null) m.Fx.OnSwing(MiyabiFx.Swing.Uppercut);
                }
            }
            catch (Exception e) { Warn(e); }
        }
    }
}
