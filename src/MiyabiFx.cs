/*
 * Drives hand-placed particle effects on a character model. A child object holds five particle
 * systems whose automatic emission is off, so every particle comes from an explicit Emit call.
 * Skill events (swing, dash start and end, throw, Blade Storm start and end) fire one-off bursts
 * and set countdown timers. LateUpdate reads those timers each frame to stream flames along the
 * sword's sweep, off the body during a dash, and around a fixed centre during Blade Storm.
 * Instances must come from Create, which sets the owner and body points before Build makes the
 * emitters.
 */
using System;
using RoR2;
using UnityEngine;

namespace MiyabiMercenary
{
    /// <summary>
    /// A flame of ice for Miyabi: azure flames shed off the blade and body, wisps
    /// rising above, cold rings flat on the ground, star-sprites and rays popping
    /// on skill events.
    /// </summary>
    [DefaultExecutionOrder(10_001)]
    public sealed class MiyabiFx : MonoBehaviour
    {
        /// <summary>
        /// Counts enabled instances: OnEnable adds one, and OnDisable subtracts one but clamps at
        /// zero.
        /// </summary>
        internal static int Live;

        private MiyabiModel owner;
        /// <summary>
        /// All five are made once in Build, and every trigger and LateUpdate emits into them, so
        /// the component only works when built through Create.
        /// </summary>
        private ParticleSystem flames, motes, stars, streaks, rings;

        // Blade trail memory, for sweeping emitters along the arc between frames.
        private static readonly Vector3 BladeBase = new Vector3(0f, 2.6f, 0.45f);
        /// <summary>
        /// Both points are in the katana transform's local space and are converted to world space
        /// with TransformPoint each time they are used.
        /// </summary>
        private static readonly Vector3 BladeTip = new Vector3(0f, 11f, 0.45f);
        /// <summary>
        /// Last frame's world-space blade segment, valid only while haveBlade is true; the sweep
        /// fills the quad between it and the current segment.
        /// </summary>
        private Vector3 lastBase, lastTip;
        private bool haveBlade;
        /// <summary>
        /// Set by OnThrow and cleared by the next LateUpdate, so the throw burst fires at most
        /// once.
        /// </summary>
        private bool throwPending;

        private float swingTime;            // seconds of trail left after an attack
        private float dashTime;
        private Vector3 dashDir;
        /// <summary>
        /// Lets slow sweeps still emit: a tip moving 0.2 m per frame adds 0.625, so one flame comes
        /// out about every second frame.
        /// </summary>
        private float carry;                // fractional particles owed
        /// <summary>
        /// Starts empty rather than null, so the Length checks in BodyFlame and Chest hold even
        /// before Create assigns it.
        /// </summary>
        private Transform[] bodyPoints = Array.Empty<Transform>();

        // Blade Storm gets its own lifetime and its own centrepiece burst.
        private Vector3 evisCentre;
        /// <summary>
        /// Seconds of storm left; LateUpdate counts it down, and evisCentre stays fixed at its
        /// start position while the owner moves.
        /// </summary>
        private float evisTime;

        private void OnEnable() => Live++;

        private void OnDisable() => Live = Math.Max(0, Live - 1);

        internal static MiyabiFx Create(MiyabiModel model, Transform parent, Transform[] body)
        {
            // Returns null while assets are not ready, so callers must handle a null result.
            if (!MiyabiFxAssets.Ready) return null;
            var go = new GameObject("MiyabiFx") { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<MiyabiFx>();
            fx.owner = model;
            // The predicate uses Unity's object truth test, which drops null or destroyed
            // transforms while keeping the order of the rest.
            fx.bodyPoints = Array.FindAll(body, t => t);
            fx.Build();
            return fx;
        }

        /// <summary>
        /// Builds one child particle system that loops, simulates in world space and caps live
        /// particles at max.
        /// </summary>
        private ParticleSystem Emitter(string name, Material mat, int max,
            ParticleSystemRenderMode mode = ParticleSystemRenderMode.Billboard)
        {
            var go = new GameObject(name) { layer = gameObject.layer };
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Unity rejects some main-module changes, such as duration, while a system plays, so
            // it is stopped and cleared before configuring and restarted at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 1f;
            // World simulation keeps emitted particles where they were placed, so trails stay
            // behind as the model moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = max;
            main.startColor = Color.white;

            // Bursts only — LateUpdate and the triggers emit every particle by hand.
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            MiyabiFxAssets.Fade(ps);

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = mode;
            // Unity measures this as a fraction of the viewport, so 4 lets long rays and large
            // rings appear without the default 0.5 clamp.
            r.maxParticleSize = 4f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            // Emitted particles only simulate and fade while the system plays.
            ps.Play(true);
            return ps;
        }

        private void Build()
        {
            // The flame itself, with wisps rising above.
            flames = Emitter("FrostFlames", MiyabiFxAssets.MatFlame, 500, ParticleSystemRenderMode.Billboard);
            MiyabiFxAssets.FlameSheet(flames);
            var fmain = flames.main;
            // A negative modifier makes flames drift upward over their short life.
            fmain.gravityModifier = -0.30f;            // light: the head rises
            motes = Emitter("FrostMotes", MiyabiFxAssets.MatMote, 300,
                ParticleSystemRenderMode.Billboard);
            var mmain = motes.main;
            mmain.gravityModifier = 0.2f;
            // Limit-velocity dampens the motes, so directed bursts cannot fly off
            // in a straight line.
            var lv = motes.limitVelocityOverLifetime;
            lv.enabled = true;
            // Speed above 1.2 is cut by the dampen fraction each step, so an 8 unit per second
            // burst slows quickly instead of streaking away.
            lv.limit = 1.2f;
            lv.dampen = 0.12f;

            // Skill bursts. Stars pop at the hit, flares are rays with stretched
            // quads so they read as directional, rings lie flat on the ground.
            stars = Emitter("FrostStars", MiyabiFxAssets.MatStar, 16, ParticleSystemRenderMode.Billboard);
            MiyabiFxAssets.Shrink(stars, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 0f));
            streaks = Emitter("FrostFlares", MiyabiFxAssets.MatStreak, 16,
                ParticleSystemRenderMode.Billboard);
            var smain = streaks.main;
            // Separate x and y sizes let Flare pass long thin rays, for example 9 wide by 0.32
            // high.
            smain.startSize3D = true;
            MiyabiFxAssets.Shrink(streaks, AnimationCurve.Linear(0f, 1f, 1f, 0.7f));
            rings = Emitter("FrostRings", MiyabiFxAssets.MatRing, 8,
                ParticleSystemRenderMode.HorizontalBillboard);
            MiyabiFxAssets.Shrink(rings, AnimationCurve.EaseInOut(0f, 0.25f, 1f, 1f));
        }

        // ================================================================  triggers
        private bool Shown => owner && owner.IsActive && owner.IsVisible
            && Plugin.FrostVfx.Value;

        /// <summary>
        /// Sets the trail duration (0.30 s for Light, 0.42 s for Finisher, 0.38 s otherwise), then
        /// fires the kind's burst.
        /// </summary>
        internal void OnSwing(Swing kind)
        {
            if (!Shown) return;
            // How long the blade keeps its trail.
            swingTime = kind == Swing.Finisher ? 0.42f
                : kind == Swing.Light ? 0.30f : 0.38f;
            var pos = owner.transform.position;
            // Light swings get no burst, only the trail timer set above.
            switch (kind)
            {
                case Swing.Finisher:
                    BladeBurst(6);
                    break;
                case Swing.Whirlwind:
                    // The ring and flame circle appear only when a floor is found under the feet,
                    // so an airborne whirlwind shows just the blade trail.
                    if (Ground(pos, out var w)) { Ring(w, 4.2f); FlameCircle(w, 1.3f, 10); }
                    break;
                case Swing.Uppercut:
                    // A column of ice climbing the body.
                    if (Ground(pos, out var gu)) Ring(gu, 3f);
                    // Ten flames start within a 0.6 radius disc and up to 0.6 high, and are thrown
                    // straight up at 4 to 8 units per second.
                    for (int i = 0; i < 10; i++)
                        Flame(pos + Flat(UnityEngine.Random.insideUnitCircle * 0.6f)
                                  + Vector3.up * UnityEngine.Random.Range(0f, 0.6f),
                            Vector3.up * UnityEngine.Random.Range(4f, 8f),
                            UnityEngine.Random.Range(0.24f, 0.4f), UnityEngine.Random.Range(0.28f, 0.42f));
                    break;
            }
        }

        internal void OnDashStart(Vector3 dir)
        {
            if (!Shown) return;
            // A near-zero direction falls back to the model's forward, so dashDir is unit length
            // for the backward streaming.
            dashDir = dir.sqrMagnitude > 0.0001f ? dir.normalized : owner.transform.forward;
            // Streaming lasts 0.6 s unless OnDashEnd zeroes it sooner.
            dashTime = 0.6f;
            Flare(Chest(), 1.0f);
            if (Ground(owner.transform.position, out var gd)) Ring(gd, 3.6f);
            for (int i = 0; i < 18; i++)
                Mote(Chest(), UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(3f, 8f));
        }

        // Blade Storm runs without the visibility check.
        private bool Running => owner && owner.IsActive && Plugin.FrostVfx.Value;

        internal void OnEvisStart()
        {
            // Uses Running rather than Shown, so the storm starts even when the model is not
            // visible.
            if (!Running) return;
            evisCentre = Chest();
            evisTime = 1.10f;
            // A centrepiece, then the storm fills the air for a second.
            Flare(evisCentre, 1.1f);
            if (Ground(owner.transform.position, out var ge))
            { Ring(ge, 6f); FlameCircle(ge, 2.2f, 14); }
            for (int i = 0; i < 24; i++)
                Mote(evisCentre, UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(4f, 9f));
        }

        internal void OnEvisEnd()
        {
            // Cleared before the check so the storm loop stops even when effects are off.
            evisTime = 0f;
            if (!Running) return;
            Flare(Chest(), 0.9f);
            if (Ground(owner.transform.position, out var gx)) Ring(gx, 4f);
            // BodyFlame streams against dashDir, the direction of the most recent dash; before any
            // dash it is zero, so these flames only rise.
            for (int i = 0; i < 10; i++) BodyFlame(1.6f);
        }

        internal void OnThrow()
        {
            if (!Shown) return;
            swingTime = 0.35f;
            // The model draws the blade into her hand only in its next LateUpdate, so the burst
            // waits for that, and no trail is swept from the scabbard.
            haveBlade = false;
            throwPending = true;
        }

        internal void OnDashEnd()
        {
            // dashTime is zeroed on both paths so streaming stops whether or not effects show.
            if (!Shown) { dashTime = 0f; return; }
            dashTime = 0f;
            Flare(Chest(), 0.65f);
            for (int i = 0; i < 6; i++) BodyFlame(1.4f);
        }

        // ==================================================================  loop
        private void LateUpdate()
        {
            // Blade Storm: a continuous flame bloom around the centre and the
            // occasional star ray through it.
            if (evisTime > 0f && Running)
            {
                // This block runs before the Shown check, so the storm continues while hidden, and
                // it ticks its own timer, unlike the swing and dash timers ticked at the end.
                evisTime -= Time.deltaTime;
                for (int i = 0; i < 3; i++)
                {
                    var o = UnityEngine.Random.insideUnitCircle * 2.6f;
                    var p = evisCentre + new Vector3(o.x, UnityEngine.Random.Range(-0.6f, 1.0f), o.y);
                    // (-o.y, 0, o.x) is the offset turned a quarter turn in the ground plane, so
                    // flames circle the centre: an offset of (2, 0) gives a sideways speed of 2 ×
                    // 1.4 = 2.8.
                    Flame(p, new Vector3(-o.y, 0f, o.x) * 1.4f
                        + Vector3.up * UnityEngine.Random.Range(0.4f, 1.4f),
                        UnityEngine.Random.Range(0.20f, 0.36f), UnityEngine.Random.Range(0.25f, 0.40f));
                }
                // About half the frames add a mote, and about 8% add a single ray.
                if (UnityEngine.Random.value < 0.5f)
                    Mote(evisCentre + UnityEngine.Random.insideUnitSphere * 2f,
                        UnityEngine.Random.onUnitSphere * 4f);
                if (UnityEngine.Random.value < 0.08f)
                {
                    var p = new ParticleSystem.EmitParams { position = evisCentre + UnityEngine.Random.insideUnitSphere * 1.5f,
                        startSize3D = new Vector3(UnityEngine.Random.Range(4f, 7f), 0.14f, 1f),
                        startLifetime = 0.16f, startColor = Color.white,
                        rotation = UnityEngine.Random.Range(-60f, 60f), applyShapeToPosition = false };
                    streaks.Emit(p, 1);
                }
            }
            // While not shown, all sweep and timer state resets, so on reappearing no trail is
            // swept from a stale position.
            if (!Shown) { haveBlade = false; throwPending = false; swingTime = dashTime = 0f; return; }
            float dt = Time.deltaTime;
            var katana = owner.KatanaTransform;

            // Sword: flame sheds off the blade along its sweep, heavier toward the tip.
            if (katana)
            {
                Vector3 baseP = katana.TransformPoint(BladeBase), tip = katana.TransformPoint(BladeTip);
                // Fires the frame after OnThrow, using the blade pose the model has now placed in
                // the hand.
                if (throwPending) { BladeBurst(8); Flare(tip, 0.55f); }
                if (haveBlade && swingTime > 0f)
                {
                    float travel = (tip - lastTip).magnitude;
                    // A tip moving 0.8 m adds 2.5, so two flames are emitted and 0.5 carries over;
                    // a 3 m move adds 9.375, emits the cap of 5 and carries 4.375.
                    carry += travel / 0.32f;                      // one particle per 32cm of travel
                    int n = Mathf.Min(5, (int)carry);
                    carry -= n;
                    // Tip velocity in units per second, guarded against a zero frame time.
                    var vel = dt > 0.0001f ? (tip - lastTip) / dt : Vector3.zero;
                    for (int i = 0; i < n; i++)
                    {
                        // Positions strung along the last sweep, heavier toward the tip.
                        float t = (i + UnityEngine.Random.value) / Mathf.Max(1, n);
                        // The square root of a uniform value in [0.08, 1] lies in about [0.28, 1],
                        // weighted toward 1, so most flames sit near the tip and grow with s.
                        float s = Mathf.Sqrt(UnityEngine.Random.Range(0.08f, 1f));   // √ = tip-heavy
                        // Bilinear blend: s picks a point along the blade, and t moves from last
                        // frame's segment to this one, stratified by i so flames spread across the
                        // sweep.
                        Vector3 p = Vector3.Lerp(Vector3.Lerp(lastBase, lastTip, s),
                            Vector3.Lerp(baseP, tip, s), t);
                        Flame(p, vel * 0.04f + Vector3.up * UnityEngine.Random.Range(0.5f, 1.4f),
                            UnityEngine.Random.Range(0.16f, 0.30f) * (0.6f + 0.5f * s),
                            UnityEngine.Random.Range(0.20f, 0.32f));
                        if (UnityEngine.Random.value < 0.25f)
                            Mote(p, vel * 0.08f + UnityEngine.Random.onUnitSphere * 1.5f);
                    }
                }
                else carry = 0f;
                // With a katana present, positions are recorded every frame, so the first frame
                // after a reset only stores them; carry is zeroed whenever no sweep runs.
                lastBase = baseP; lastTip = tip; haveBlade = true;
            }
            // Cleared even when there is no katana this frame, so in that case the throw burst is
            // skipped.
            throwPending = false;

            // Dash: flame torn off the body, streaming backwards.
            if (dashTime > 0f)
            {
                for (int i = 0; i < 2; i++) BodyFlame(1.0f);
                if (UnityEngine.Random.value < 0.6f)
                    Mote(Chest() + UnityEngine.Random.insideUnitSphere * 0.4f,
                        -dashDir * UnityEngine.Random.Range(2f, 5f) + UnityEngine.Random.onUnitSphere);
            }

            // The timers may go negative; only their sign is checked.
            swingTime -= dt;
            dashTime -= dt;
        }

        // --------------------------------------------------------- particle helpers
        /// <summary>A single flame wisp laid down at the given point.</summary>
        internal void Wisp(Vector3 p, Vector3 v)
        {
            // Entry point for other callers; it respects Shown, unlike the private helpers below.
            if (!Shown) return;
            Flame(p, v, UnityEngine.Random.Range(0.12f, 0.22f), UnityEngine.Random.Range(0.28f, 0.40f));
        }

        private void Flame(Vector3 p, Vector3 v, float size, float life)
        {
            var pr = new ParticleSystem.EmitParams
            {
                position = p, velocity = v, startSize = size, startLifetime = life,
                startColor = Color.white, rotation = UnityEngine.Random.Range(-25f, 25f),
                applyShapeToPosition = false,
            };
            flames.Emit(pr, 1);
        }

        private void Mote(Vector3 p, Vector3 v)
        {
            var pr = new ParticleSystem.EmitParams
            {
                position = p, velocity = v, startSize = UnityEngine.Random.Range(0.05f, 0.12f),
                startLifetime = UnityEngine.Random.Range(0.3f, 0.65f), startColor = Color.white,
                applyShapeToPosition = false,
            };
            motes.Emit(pr, 1);
        }

        /// <summary>A wisp torn from the body — dash and Blade Storm. Drawn between
        /// two random body points.</summary>
        private void BodyFlame(float strength)
        {
            if (bodyPoints.Length == 0) return;
            // a and b may be the same transform, which puts the flame near that point.
            var a = bodyPoints[UnityEngine.Random.Range(0, bodyPoints.Length)];
            var b = bodyPoints[UnityEngine.Random.Range(0, bodyPoints.Length)];
            var p = Vector3.Lerp(a.position, b.position, UnityEngine.Random.value)
                  + UnityEngine.Random.insideUnitSphere * 0.15f;
            Flame(p, -dashDir * UnityEngine.Random.Range(1.5f, 4f) * strength + Vector3.up
                * UnityEngine.Random.Range(0.3f, 1.2f), UnityEngine.Random.Range(0.18f, 0.34f),
                UnityEngine.Random.Range(0.22f, 0.36f));
        }

        private void BladeBurst(int n)
        {
            // Reads the current pose; the 0.2 to 1 range keeps flames off the part nearest the
            // base.
            var katana = owner.KatanaTransform;
            if (!katana) return;
            for (int i = 0; i < n; i++)
            {
                var p = Vector3.Lerp(katana.TransformPoint(BladeBase),
                    katana.TransformPoint(BladeTip), UnityEngine.Random.Range(0.2f, 1f));
                Flame(p, UnityEngine.Random.onUnitSphere * 0.8f + Vector3.up * 1.2f,
                    UnityEngine.Random.Range(0.22f, 0.38f), UnityEngine.Random.Range(0.25f, 0.38f));
            }
        }

        private void FlameCircle(Vector3 c, float radius, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Each flame takes one angular slot plus up to half a slot of jitter: with n = 10,
                // i = 3 lands between 0.30 and 0.35 of a turn.
                float a = (i + UnityEngine.Random.value * 0.5f) / n * Mathf.PI * 2f;
                Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Flames start 0.15 above the circle and move outward at 1.5 while rising.
                Flame(c + d * radius + Vector3.up * 0.15f, d * 1.5f + Vector3.up
                    * UnityEngine.Random.Range(1f, 2.2f), UnityEngine.Random.Range(0.25f, 0.42f),
                    UnityEngine.Random.Range(0.28f, 0.40f));
            }
        }

        private void Ring(Vector3 p, float size)
        {
            // Lifted 0.06 above the given point and spun randomly, so stacked rings do not line
            // up.
            var pr = new ParticleSystem.EmitParams
            {
                position = p + Vector3.up * 0.06f, startSize = size,
                startLifetime = 0.42f, startColor = Color.white,
                rotation = UnityEngine.Random.Range(0f, 360f), applyShapeToPosition = false,
            };
            rings.Emit(pr, 1);
        }

        /// <summary>Hit flash: two crossed rays (one horizontal, one tilted) plus a
        /// star, all at the struck point.</summary>
        private void Flare(Vector3 p, float k)
        {
            // Reuses one parameter struct: a level ray 9k by 0.32k, then a tilted ray 5k by 0.12k;
            // with k = 1 the rays are 9 and 5 long.
            var horiz = new ParticleSystem.EmitParams
            {
                position = p, startSize3D = new Vector3(9f * k, 0.32f * k, 1f),
                startLifetime = 0.26f, startColor = Color.white, rotation = 0f,
                applyShapeToPosition = false,
            };
            streaks.Emit(horiz, 1);
            horiz.startSize3D = new Vector3(5f * k, 0.12f * k, 1f);
            horiz.rotation = UnityEngine.Random.Range(-12f, 12f);
            horiz.startLifetime = 0.2f;
            streaks.Emit(horiz, 1);
            var star = new ParticleSystem.EmitParams
            {
                position = p, startSize = 2.4f * k, startLifetime = 0.24f,
                startColor = Color.white, applyShapeToPosition = false,
            };
            stars.Emit(star, 1);
        }

        /// <summary>
        /// Uses the second body point when at least two exist, otherwise one unit above the root.
        /// </summary>
        private Vector3 Chest()
            => bodyPoints.Length > 1 ? bodyPoints[1].position : owner.transform.position + Vector3.up;

        private static Vector3 Flat(Vector2 v) => new Vector3(v.x, 0f, v.y);

        /// <summary>
        /// Casts down 1.6 from 0.6 above the feet, so it finds world geometry up to 1 unit below
        /// them; on a miss it returns false and p stays at the feet.
        /// </summary>
        private static bool Ground(Vector3 feet, out Vector3 p)
        {
            p = feet;
            if (Physics.Raycast(feet + Vector3.up * 0.6f, Vector3.down, out var hit, 1.6f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { p = hit.point; return true; }
            return false;
        }

        internal enum Swing
        {
            /// <summary>
            /// Selects the trail length and burst in OnSwing; Light gets only a trail.
            /// </summary>
            Light = 0,
            Finisher = 1,
            Whirlwind = 2,
            Uppercut = 3,
        }
    }
}
