/*
 * Loads a ghost mesh, eye mesh and three materials once from a binary asset and a base hit-spark
 * material, then spawns one companion object per model that hovers beside the model's head. Create
 * calls Load, which fills the static caches or records failure, then Build, which clones the shell
 * mesh and assembles body, aura and eye children. Every LateUpdate hides everything when the
 * model, head or config toggle says so. Otherwise it smooth-damps the root toward a bobbing offset
 * from the head, turns it to face the owner's heading, rewrites the shell's vertex alpha for the
 * current camera and emits wisps through the owner's effect object.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace MiyabiMercenary
{
    // Small ghost companion hovering beside the head: a dark inner body, an additive shell that
    // glows at grazing angles, and an eye. It trails the head smoothly and sheds wisps.
    [DefaultExecutionOrder(10002)]
    public sealed class MiyabiGhost : MonoBehaviour
    {
        // Shared across instances; the shell mesh is cloned per instance.
        private static Mesh shellShared, eyeShared;
        /// <summary>
        /// Indexed in step with the shell's vertices, so its length must equal the shell's vertex
        /// count read from the same file.
        /// </summary>
        private static float[] hornWeight;               // extra rim alpha weight per shell vertex
        private static Material shellMat, eyeMat, bodyMat;
        /// <summary>
        /// Set once a load throws; every later Load returns false at once instead of rereading the
        /// file.
        /// </summary>
        private static bool loadFailed;

        private MiyabiModel owner;
        private Transform head;
        private Mesh shell;
        private Vector3[] normals;
        private Color32[] colors;
        private MeshRenderer shellR, eyeR, bodyR;
        private Vector3 vel;
        /// <summary>
        /// False until the first visible frame after being shown; it makes LateUpdate snap to the
        /// target instead of damping from a stale spot.
        /// </summary>
        private bool placed;
        private float wispTimer;
        /// <summary>
        /// Random phase offset, 0 to 10 s, so several ghosts do not bob in step.
        /// </summary>
        private float t0;

        private const float Scale = 0.075f;

        /// <summary>null if the cache is missing/corrupt; the model then runs without her.</summary>
        internal static MiyabiGhost Create(MiyabiModel model, Transform head)
        {
            if (!Load()) return null;
            // The object is not parented to the model; LateUpdate places it in world space every
            // frame.
            var go = new GameObject("MiyabiGhost") { layer = model.gameObject.layer };
            var g = go.AddComponent<MiyabiGhost>();
            g.owner = model;
            g.head = head;
            g.Build();
            return g;
        }

        private static bool Load()
        {
            // Unity's bool operator on objects treats destroyed assets as missing, so a destroyed
            // cache triggers a reload.
            if (shellShared && eyeShared && shellMat && eyeMat && bodyMat) return true;
            if (loadFailed) return false;
            try
            {
                using var r = new BinaryReader(File.OpenRead(Path.Combine(Plugin.AssetsDir, "miyabi_ghost.bin")));
                Vector3 V() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                // Layout after the 8-char tag: vertex count, positions, normals, per-vertex
                // weights, index count, indices; then the eye's count, positions, UVs, index count
                // and indices.
                if (new string(r.ReadChars(8)) != "MGHOST01") throw new InvalidDataException("bad miyabi_ghost.bin");
                int nv = r.ReadInt32();
                var v = new Vector3[nv]; var n = new Vector3[nv]; hornWeight = new float[nv];
                for (int i = 0; i < nv; i++) v[i] = V();
                for (int i = 0; i < nv; i++) n[i] = V();
                for (int i = 0; i < nv; i++) hornWeight[i] = r.ReadSingle();
                int nt = r.ReadInt32(); var tri = new int[nt];
                for (int i = 0; i < nt; i++) tri[i] = r.ReadInt32();
                shellShared = new Mesh
                {
                    name = "MiyabiGhostShell", hideFlags = HideFlags.HideAndDontSave,
                    vertices = v, normals = n, triangles = tri
                };
                // All-zero UVs are harmless because the shell samples a uniform white texture.
                shellShared.uv = new Vector2[nv];
                shellShared.RecalculateBounds();

                int nev = r.ReadInt32();
                var ev = new Vector3[nev]; var euv = new Vector2[nev];
                for (int i = 0; i < nev; i++) ev[i] = V();
                for (int i = 0; i < nev; i++) euv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                int nei = r.ReadInt32(); var eTri = new int[nei];
                for (int i = 0; i < nei; i++) eTri[i] = r.ReadInt32();
                eyeShared = new Mesh
                {
                    name = "MiyabiGhostEye", hideFlags = HideFlags.HideAndDontSave,
                    vertices = ev, uv = euv, triangles = eTri
                };
                eyeShared.RecalculateNormals();
                eyeShared.RecalculateBounds();

                // Shell: additive hit-spark material with the custom ramp, alpha driven per vertex.
                // Eye: the same base material with its own texture and no remap.
                var hit = Plugin.LoadAsset<Material>("RoR2/Base/Merc/matOmniHitspark2Merc.mat");
                var tex = MiyabiFxAssets.LoadTexture("miyabi_fx_ghosteye.png");
                if (!hit || !tex || !MiyabiFxAssets.Ramp)
                    throw new Exception("base material or textures missing");
                // A plain white 4x4 texture shared by shell and body, so their colour comes only
                // from tint, vertex alpha and the ramp.
                var whiteTex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "texMiyabiWhite", hideFlags = HideFlags.HideAndDontSave };
                var wp = new Color32[16];
                for (int i = 0; i < 16; i++) wp[i] = new Color32(255, 255, 255, 255);
                whiteTex.SetPixels32(wp);
                // Apply with makeNoLongerReadable true drops the CPU copy once uploaded.
                whiteTex.Apply(false, true);

                shellMat = new Material(hit) { name = "matMiyabiGhostShell", hideFlags = HideFlags.HideAndDontSave };
                shellMat.mainTexture = whiteTex;
                shellMat.SetTexture("_RemapTex", MiyabiFxAssets.Ramp);
                shellMat.SetColor("_TintColor", Color.white);
                shellMat.EnableKeyword("VERTEXCOLOR");
                // One/One blending is additive, so the shell only brightens what lies behind it.
                SetF(shellMat, "_SrcBlend", (float)BlendMode.One);
                SetF(shellMat, "_DstBlend", (float)BlendMode.One);
                SetF(shellMat, "_InternalSimpleBlendMode", 0f);
                SetF(shellMat, "_Boost", 1.6f);
                SetF(shellMat, "_AlphaBoost", 1.0f);
                SetF(shellMat, "_AlphaBias", 0f);
                SetF(shellMat, "_Cull", 2f);
                SetF(shellMat, "_ZTest", (float)CompareFunction.LessEqual);
                // Queues 3000, 3005 and 3010 draw body first, eye next and glowing shell last.
                shellMat.renderQueue = 3010;

                eyeMat = new Material(hit) { name = "matMiyabiGhostEye", hideFlags = HideFlags.HideAndDontSave };
                eyeMat.mainTexture = tex;
                eyeMat.DisableKeyword("VERTEXCOLOR");
                eyeMat.DisableKeyword("USE_CLOUDS");
                eyeMat.DisableKeyword("CLOUDOFFSET");
                eyeMat.DisableKeyword("VERTEXALPHA");
                eyeMat.EnableKeyword("DISABLEREMAP");
                SetF(eyeMat, "_DisableRemapOn", 1f);
                // Standard alpha blending, so the eye texture's transparent parts show the body
                // behind.
                SetF(eyeMat, "_SrcBlend", (float)BlendMode.SrcAlpha);
                SetF(eyeMat, "_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                SetF(eyeMat, "_InternalSimpleBlendMode", 1f);
                SetF(eyeMat, "_Boost", 1f);
                SetF(eyeMat, "_AlphaBoost", 1.0f);
                SetF(eyeMat, "_AlphaBias", 0f);
                SetF(eyeMat, "_Cull", 2f);
                SetF(eyeMat, "_ZTest", (float)CompareFunction.LessEqual);
                eyeMat.SetColor("_TintColor", Color.white);
                eyeMat.renderQueue = 3005;

                // Body: the eye material on a white texture, tinted almost black.
                bodyMat = new Material(eyeMat) { name = "matMiyabiGhostBody", hideFlags = HideFlags.HideAndDontSave };
                bodyMat.mainTexture = whiteTex;
                bodyMat.SetColor("_TintColor", new Color(0.015f, 0.015f, 0.02f, 1f));
                bodyMat.renderQueue = 3000;
                return true;
            }
            catch (Exception e)
            {
                // Any static field assigned before the throw stays set, but loadFailed stops
                // further attempts.
                loadFailed = true;
                Plugin.Log.LogWarning("Miyabi ghost unavailable: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Only sets floats the base shader declares, so missing properties are skipped.
        /// </summary>
        private static void SetF(Material m, string p, float v)
        {
            if (m.HasProperty(p)) m.SetFloat(p, v);
        }

        private void Build()
        {
            // Each instance needs its own copy because Glow rewrites vertex colours per camera
            // view.
            shell = Instantiate(shellShared);
            shell.name = "MiyabiGhostShell";
            // Normals are mesh-local; Glow compares them with a view direction in this root's
            // local space, which matches because the children add only uniform scale.
            normals = shellShared.normals; // shared normals used for the rim falloff
            colors = new Color32[normals.Length];

            // Dark inner body.
            var body = new GameObject("Body");
            body.layer = gameObject.layer;
            body.transform.SetParent(transform, false);
            // The body uses the shared mesh unchanged, since its colour does not vary per vertex.
            body.AddComponent<MeshFilter>().sharedMesh = shellShared;
            bodyR = body.AddComponent<MeshRenderer>();
            bodyR.sharedMaterial = bodyMat;

            // Additive shell slightly larger so it reads as a thin glowing rim, not a
            // second opaque body
            var aura = new GameObject("Aura");
            aura.layer = gameObject.layer;
            aura.transform.SetParent(transform, false);
            aura.transform.localScale = Vector3.one * 1.12f;
            aura.AddComponent<MeshFilter>().sharedMesh = shell;
            shellR = aura.AddComponent<MeshRenderer>();
            shellR.sharedMaterial = shellMat;

            var eye = new GameObject("Eye");
            eye.layer = gameObject.layer;
            eye.transform.SetParent(transform, false);
            eye.AddComponent<MeshFilter>().sharedMesh = eyeShared;
            eyeR = eye.AddComponent<MeshRenderer>();
            eyeR.sharedMaterial = eyeMat;

            foreach (var r in new Renderer[] { shellR, eyeR, bodyR })
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = LightProbeUsage.Off;
                r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            // Root scale shrinks all three children together; the aura ends up at 0.075 × 1.12 of
            // mesh size.
            transform.localScale = Vector3.one * Scale;
            t0 = UnityEngine.Random.value * 10f;
        }

        private void OnDestroy()
        {
            // Only the per-instance clone is destroyed; the shared meshes and materials live for
            // the whole session.
            if (shell) Destroy(shell);
        }

        /// <summary>
        /// Picks the first active scene camera among camera rigs, falling back to Camera.main,
        /// which may be null.
        /// </summary>
        private static Camera ViewCamera()
        {
            for (int i = 0; i < CameraRigController.readOnlyInstancesList.Count; i++)
            {
                var r = CameraRigController.readOnlyInstancesList[i];
                if (r && r.sceneCam && r.sceneCam.isActiveAndEnabled) return r.sceneCam;
            }
            return Camera.main;
        }

        private void LateUpdate()
        {
            bool vis = owner && owner.IsActive && owner.IsVisible && head && Plugin.Ghost.Value;
            // Renderers are toggled only when visibility changes, not every frame.
            if (shellR.enabled != vis)
            {
                shellR.enabled = vis;
                eyeR.enabled = vis;
                bodyR.enabled = vis;
            }
            if (!vis)
            {
                placed = false;
                return;
            }

            // Floored so SmoothDamp never gets a zero step.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);

            // Smooth-damped to a bobbing hover above, beside and slightly ahead of the head;
            // snaps into place when first shown or when more than 8 m away.
            Vector3 aim = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up);
            // When the owner faces straight up or down the horizontal projection vanishes, so
            // world forward is used.
            if (aim.sqrMagnitude < 1e-4f) aim = Vector3.forward;
            aim.Normalize();
            // Cross(up, aim) points right in Unity's left-handed space; the target subtracts it,
            // putting the ghost on the head's left.
            Vector3 right = Vector3.Cross(Vector3.up, aim);
            float tb = Time.time + t0;
            // Example: height 0.42 ± 0.06 m cycling every 2 s, side offset 0.62 ± 0.05 m cycling
            // about every 4.8 s, and 0.12 m forward.
            Vector3 target = head.position
                             + Vector3.up * (0.42f + 0.06f * Mathf.Sin(tb * Mathf.PI * 2f * 0.5f))
                             - right * (0.62f + 0.05f * Mathf.Sin(tb * 1.3f))
                             + aim * 0.12f;
            // 64 is 8 m squared, so teleports or respawns snap the ghost instead of making it fly
            // across.
            if (!placed || (transform.position - target).sqrMagnitude > 64f)
            {
                transform.position = target;
                vel = Vector3.zero;
                placed = true;
            }
            else
            {
                // Smooth time 0.22 s and speed cap 40 m/s; vel carries over between frames and
                // feeds the lean, pitch and wisps.
                transform.position = Vector3.SmoothDamp(transform.position, target, ref vel, 0.22f, 40f, dt);
            }
            // Faces aim plus a lean along the velocity, pitching forward with speed.
            Vector3 al = aim + Vector3.ClampMagnitude(vel * 0.08f, 0.6f);
            // Positive X pitches the nose down: 2° per m/s, reaching the 20° cap at 10 m/s.
            Quaternion face = Quaternion.LookRotation(al.sqrMagnitude > 1e-4f ? al : aim, Vector3.up)
                              * Quaternion.Euler(Mathf.Clamp(vel.magnitude * 2f, 0f, 20f), 0f, 0f);
            // 1 − exp(−8·dt) keeps turning speed independent of frame rate; at 60 fps it covers
            // about 12.5% of the gap each frame.
            transform.rotation = Quaternion.Slerp(transform.rotation, face, 1f - Mathf.Exp(-dt * 8f));

            Glow();
            wispTimer -= dt;
            if (wispTimer <= 0f && owner.Fx && Plugin.FrostVfx.Value)
            {
                // Wisps come every 0.03 s when moving faster than 1 m/s, otherwise every 0.07 s.
                wispTimer = vel.magnitude > 1f ? 0.03f : 0.07f;
                // Spawned on a 0.15 m sphere, 0.1 m behind the motion, drifting against it and
                // upward 0.2 to 0.6 m/s; at rest vel.normalized is zero and the trailing offset
                // vanishes.
                owner.Fx.Wisp(transform.position + UnityEngine.Random.onUnitSphere * 0.15f - vel.normalized * 0.1f,
                    -vel * 0.25f + Vector3.up * UnityEngine.Random.Range(0.2f, 0.6f));
            }
        }

        // Additive: alpha drives brightness, so edge-on surface reads bright; the per-vertex
        // weights add a little extra.
        private void Glow()
        {
            Camera c = ViewCamera();
            // The camera direction is taken into the root's local space so it can be compared
            // directly with mesh normals.
            Vector3 toView = c ? transform.InverseTransformDirection((c.transform.position - transform.position).normalized) : Vector3.forward;
            for (int i = 0; i < normals.Length; i++)
            {
                // ndv is 0 where a vertex faces the camera and 1 where it is edge-on; Abs treats
                // both sides alike.
                float ndv = 1f - Mathf.Abs(Vector3.Dot(normals[i], toView));
                // Cubing keeps the face dark: ndv 0.5 gives about 0.13 alpha, while edge-on gives
                // 1.05 clamped to 1, plus up to 0.12 from the vertex weight.
                float a = Mathf.Clamp01(1.05f * ndv * ndv * ndv + hornWeight[i] * 0.12f);
                colors[i] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
            // The whole colour array is uploaded to the clone every visible frame.
            shell.colors32 = colors;
        }
    }
}
