/*
 * Draws a separately built skinned figure in place of a CharacterModel's own body whenever the
 * selected skin equals Plugin.Skin, and puts the vanilla meshes back when it does not. Each
 * LateUpdate compares the wanted skin with the current state and calls Activate or Deactivate.
 * Activate builds the rig from MiyabiAssets.Data once and reuses it. While active, each frame
 * re-blanks vanilla renderers, hides items and effects, then calls Pose. Pose copies vanilla bone
 * rotations through Map entries or a fixed menu pose, places hips, hands, katana and scabbard, and
 * runs a fixed-step particle simulation that turns hair and cloth bones. An exception in a frame
 * marks the component broken, and it then stays deactivated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace MiyabiMercenary
{
    /// <summary>
    /// MiyabiKid drives a copy of the vanilla rig, not the mesh itself.
    /// The vanilla mesh is only hidden while the skin is worn and put back when it is not. The pose is copied
    /// bone by bone in the LateUpdate after the animator has run, so walking, aiming and the character select
    /// pose all carry over.
    ///
    /// The katana and the scabbard are objects of their own. The scabbard hangs off the hip, and a sheathed
    /// blade is parented to the scabbard, so putting it away is a short glide from the hand into the mouth.
    /// Hair and cloth are simulated as particles against capsule colliders on the copied bones.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class MiyabiModel : MonoBehaviour
    {
        /// <summary>
        /// Reflected once for all instances. CurrentSkin turns its getter into a delegate. If the
        /// property is not found this stays null, and CurrentSkin then only returns requestedSkin.
        /// </summary>
        static readonly PropertyInfo currentSkinIndex =
            typeof(ModelSkinController).GetProperty("currentSkinIndex", BindingFlags.Instance |
                                                                        BindingFlags.Public |
                                                                        BindingFlags.NonPublic);

        /// <summary>
        /// Read by PickMainRenderer through a null-conditional call. If the field is missing, the
        /// pick comes out null and the largest usable skinned mesh is searched for instead.
        /// </summary>
        static readonly FieldInfo mainSkinnedMeshRenderer =
            typeof(CharacterModel).GetField("mainSkinnedMeshRenderer", BindingFlags.Instance |
                                                                       BindingFlags.Public |
                                                                       BindingFlags.NonPublic);

        /// <summary>
        /// Only tested for null here. Invisibility makes its own accessor by the same field name,
        /// and returns 0 when this lookup failed.
        /// </summary>
        static readonly FieldInfo invisibilityCount =
            typeof(CharacterModel).GetField("invisibilityCount", BindingFlags.Instance |
                                                                 BindingFlags.Public |
                                                                 BindingFlags.NonPublic);

        /// <summary>
        /// Static and created on the first call, so all instances share one accessor. If creating
        /// it throws, NoInvisibility takes its place and creation is never tried again.
        /// </summary>
        static AccessTools.FieldRef<CharacterModel, int> getInvisibility;
        /// <summary>
        /// The int that NoInvisibility hands out by reference. Nothing here writes it, so the
        /// fallback always reads 0.
        /// </summary>
        static int dummyInt;
        /// <summary>
        /// Static delegate shared by all instances and built on first use. It is either a direct
        /// delegate over the getter or a slower GetValue lambda.
        /// </summary>
        static Func<ModelSkinController, int> getSkinIndex;
        /// <summary>
        /// Static, so LogRig runs at most once per process, even with several characters built
        /// while DebugLog is on.
        /// </summary>
        static bool rigLogged;
        /// <summary>
        /// Static copy of a vanilla material. It is created by the first BaseMaterial call and used
        /// as the template for every material made by MakeMaterial.
        /// </summary>
        static Material baseMaterial;
        /// <summary>
        /// Static cache keyed by texture name, shared by all instances. A cached material that was
        /// destroyed fails the Unity bool test and is rebuilt.
        /// </summary>
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        // The katana's handle direction in its own mesh, and the grip frame built from it.
        static readonly Vector3 Handle = new Vector3(-0.001f, 0.974f, 0.228f).normalized;
        /// <summary>
        /// Rotation whose +Y points against Handle. Its +Z is the mesh forward with the Handle
        /// component taken out. In Pose it is put between the sword rotation and the inverse palm
        /// frame, so the palm frame lines up with this grip frame.
        /// </summary>
        static readonly Quaternion gripFrame =
            Quaternion.LookRotation(Vector3.ProjectOnPlane(Vector3.forward, Handle), -Handle);

        /// <summary>
        /// A point in the rig's rest space, the same space as data.Bones positions. Subtracting the
        /// belt bone's rest position gives the scabbard's local offset under that bone.
        /// </summary>
        static readonly Vector3 ScabbardMouth = new Vector3(-1.85f, 11.55f, 1.25f);
        /// <summary>
        /// Becomes the scabbard's local +Y through LookRotation's up argument. A sheathed katana
        /// therefore sits SheathedKatana units along the opposite direction from the scabbard
        /// origin.
        /// </summary>
        static readonly Vector3 ScabbardDir = new Vector3(-0.22f, -0.38f, -0.9f).normalized;

        /// <summary>
        /// Used in three ways: as the palm point's depth along the palm normal, as the smallest
        /// radius counted as cloth in Interact, and as the floor on the push weights there.
        /// </summary>
        const float PalmDepth = 0.25f;
        /// <summary>
        /// Used in two ways: as the fraction of the wrist-to-middle-finger vector for the palm
        /// point, and as the split between the two phases of AnimateSheathe.
        /// </summary>
        const float PalmAlong = 0.55f;
        /// <summary>
        /// Seconds for a full sheathe glide. AnimateSheathe adds dt / 0.22 to sheatheT each frame,
        /// so progress reaches 1 after 0.22 s.
        /// </summary>
        const float SheatheTime = 0.22f;

        CharacterModel model;
        ModelSkinController skins;
        ChildLocator locator;
        SkinnedMeshRenderer vanillaMain;
        /// <summary>
        /// True while the rig is shown and the vanilla meshes are blanked. It is set only after
        /// Activate finishes and cleared first in Deactivate.
        /// </summary>
        bool active;
        /// <summary>
        /// Once true, WantMiyabi returns false for good, so a failed build or frame is never
        /// retried on this component.
        /// </summary>
        bool broken;
        /// <summary>
        /// Counts LateUpdates in which no usable vanilla mesh was found. It is used only to warn
        /// once, at exactly 600.
        /// </summary>
        int waitFrames;
        float invisibleTime;
        bool invisibleLogged;
        MiyabiData data;
        GameObject root;
        Transform[] bones;
        Vector3[] restLocalPos;
        SkinnedMeshRenderer body;
        GameObject katana;
        GameObject scabbard;
        Transform vSword;
        /// <summary>
        /// Index of the built bone that is both the body's rootBone and the bone Pose shifts so the
        /// hips land on their target.
        /// </summary>
        int centreBone;
        internal MiyabiFx Fx;
        /// <summary>
        /// perfSum, physSum and perfFrames add up milliseconds between log lines. All three go back
        /// to zero after each line, which is written every 600 posed frames.
        /// </summary>
        double perfSum;
        double physSum;
        int perfFrames;
        MiyabiGhost ghost;
        /// <summary>
        /// Set by Pose to true only when the vanilla body would be visible and no menu pose is in
        /// use.
        /// </summary>
        internal bool IsVisible;
        /// <summary>
        /// The body whose portraitIcon was replaced, with the icon it had before.
        /// SetPortrait(false) uses both to put the icon back.
        /// </summary>
        CharacterBody portraitBody;
        Texture portraitOriginal;

        /// <summary>
        /// Last index passed to SkinRequested. -1 means none is known. CurrentSkin falls back to it
        /// when reflection fails or gives a negative value.
        /// </summary>
        int requestedSkin = -1;
        /// <summary>
        /// Uniform scale of the built root, so the built legs match the vanilla leg length times
        /// SizeMultiplier.
        /// </summary>
        float scale = 1f;

        /// <summary>
        /// Static, so every instance hiding the same vanilla mesh gets the same blank. A destroyed
        /// blank fails the lookup and is made again.
        /// </summary>
        static readonly Dictionary<UnityEngine.Mesh, UnityEngine.Mesh> blanks = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Every blank ever made. KeepVanillaHidden uses it to tell a blank from a real mesh
        /// without comparing names.
        /// </summary>
        static readonly HashSet<UnityEngine.Mesh> blankSet = new HashSet<Mesh>();
        /// <summary>
        /// Per instance, in the order meshes were replaced. Deactivate walks it front to back, so
        /// when a renderer was blanked twice its later entry is the one left on it.
        /// </summary>
        readonly List<(Renderer renderer, Mesh original)> hidden = new List<(Renderer, Mesh)>();
        readonly ItemDisplayHider itemHider = new ItemDisplayHider();
        readonly VfxHider vfxHider = new VfxHider();

        /// <summary>
        /// Filled by MapBone and sorted by built bone index at the end of Build. Pose writes world
        /// rotations in that ascending order.
        /// </summary>
        readonly List<Map> maps = new List<Map>();
        /// <summary>
        /// Turns the rig's rest space into the model's space. It is the root's local rotation and
        /// the last factor of every mapped bone's rotation.
        /// </summary>
        Quaternion restRot = Quaternion.identity;
        /// <summary>
        /// These small arrays hold one entry per side, with index 0 for the side tried first (left)
        /// and 1 for the right, as filled in Build.
        /// </summary>
        int[] hipBones = new int[2];
        Transform[] vHip = new Transform[2];
        Transform[] vHand = new Transform[2];
        int[] handBone = new int[2];
        int[] indexBone = new int[2];
        int[] pinkyBone = new int[2];
        int[] middleBone = new int[2];
        /// <summary>
        /// Per side, the rest-space frame with +Z along the middle finger and +Y across the
        /// knuckles. SetWeapons and Pose line objects up with it.
        /// </summary>
        readonly Quaternion[] handFrame = new Quaternion[2];
        /// <summary>
        /// Per side, the palm point in hand bone space. PlaceKatana puts the katana there, and menu
        /// mode 2 hangs the scabbard from it.
        /// </summary>
        readonly Vector3[] palmLocal = new Vector3[2];
        readonly Stopwatch perf = new Stopwatch();
        readonly Stopwatch physWatch = new Stopwatch();
        /// <summary>
        /// Makes the first Pose put every bone back to rest before writing anything.
        /// </summary>
        bool fullReset = true;
        /// <summary>
        /// -1 matches no real mode, so the first SetWeapons call always places the katana and
        /// scabbard.
        /// </summary>
        int weaponMode = -1;
        /// <summary>
        /// Below zero while no sheathe glide is running. From 0 to 1 it is the progress
        /// AnimateSheathe advances.
        /// </summary>
        float sheatheT = -1f;

        /// <summary>
        /// Menu state seen by the last Pose. A change triggers a full reset to rest.
        /// </summary>
        bool lastMenuState;
        (int bone, bool right, Quaternion rot)[] handGrip;
        /// <summary>
        /// Distinct bone indices that carry particles. They are built on the first Pose without a
        /// full reset and get identity local rotation every such frame.
        /// </summary>
        int[] physicsBones;
        /// <summary>
        /// Bone indices and rotations of the current menu pose, in matching order. menuBonesChair
        /// records which of the two poses they came from.
        /// </summary>
        int[] menuBones;
        Quaternion[] menuRotations;
        bool menuBonesChair;
        /// <summary>
        /// Start of a sheathe glide, held in root space as a position and a rotation.
        /// AnimateSheathe turns it back into world space each frame, so the start follows her.
        /// </summary>
        Vector3 sheatheFromPos;
        Quaternion sheatheFromRot;
        GameObject chairObj;
        /// <summary>
        /// Cached on the first Pose. Pose then compares enabled flags before writing them, so
        /// renderers are not written every frame.
        /// </summary>
        MeshRenderer katanaR;
        MeshRenderer scabbardR;
        MeshRenderer chairR;

        // One vanilla bone (or the blend of two) driving one Miyabi bone.
        sealed class Map
        {
            /// <summary>
            /// Index into bones of the built bone this entry drives.
            /// </summary>
            public int Bone;
            /// <summary>
            /// The vanilla bone whose rotation is copied.
            /// </summary>
            public Transform Src;
            /// <summary>
            /// Optional second vanilla bone. When set, its change is blended half and half with
            /// Src's.
            /// </summary>
            public Transform SrcB;
            /// <summary>
            /// Bind rotations of Src and SrcB in the model's space, from VanillaBind. Pose measures
            /// each source's turn against these.
            /// </summary>
            public Quaternion Bind;
            public Quaternion BindB;
            /// <summary>
            /// Extra turn that lines the built bone's rest direction up with the vanilla one. It
            /// stays identity when MapBone gets no directions.
            /// </summary>
            public Quaternion Fix = Quaternion.identity;
        }

        /// <summary>
        /// Reads the model's private invisibility count through a Harmony field reference. It
        /// returns 0 when there is no model, when the field was not found, when making the accessor
        /// failed, or when the read throws. VanillaVisible treats any value above zero as hidden.
        /// </summary>
        int Invisibility()
        {
            if (!model || invisibilityCount == null) return 0;
            if (getInvisibility == null)
            {
                try
                {
                    getInvisibility = AccessTools.FieldRefAccess<CharacterModel, int>("invisibilityCount");
                }
                catch
                {
                    getInvisibility = NoInvisibility;
                }
            }

            try
            {
                return getInvisibility(model);
            }
            catch
            {
                return 0;
            }
        }

        static ref int NoInvisibility(CharacterModel m) => ref dummyInt;

        /// <summary>
        /// Stores the index so CurrentSkin has a value when the controller's property cannot be
        /// read.
        /// </summary>
        internal void SkinRequested(int index) => requestedSkin = index;

        internal bool IsActive => active;

        /// <summary>
        /// Null when the katana was never built or the Katana setting is off, so callers need not
        /// check both.
        /// </summary>
        internal Transform KatanaTransform => katana && Plugin.Katana.Value ? katana.transform : null;

        /// <summary>
        /// True before the first activation too, as soon as the skin is selected and the assets are
        /// loaded. It is false once broken.
        /// </summary>
        internal bool ShowsMiyabi => active || (WantMiyabi() && MiyabiAssets.Data != null);

        // CharacterBody.portraitIcon is a plain field, so lobby/select UI follows it without hooking that UI.
        void SetPortrait(bool miyabi)
        {
            // The original icon is captured only when a different body is first seen. Setting the
            // icon again is skipped when it already matches, so repeated frames do no writes.
            if (miyabi && Plugin.Portrait.Value)
            {
                CharacterBody body = model ? model.body : null;
                if (!body || !MiyabiUI.Portrait) return;

                if (body != portraitBody)
                {
                    portraitBody = body;
                    portraitOriginal = body.portraitIcon;
                }

                if (body.portraitIcon != MiyabiUI.Portrait) body.portraitIcon = MiyabiUI.Portrait;
            }
            else if (portraitBody)
            {
                // Restores only if the icon is still MiyabiUI.Portrait, so an icon that other code
                // set in the meantime is left as it is.
                if (portraitBody.portraitIcon == MiyabiUI.Portrait)
                    portraitBody.portraitIcon = portraitOriginal;
                portraitBody = null;
                portraitOriginal = null;
            }
        }

        /// <summary>
        /// All three may be absent. Later code tests each with Unity's bool conversion before use.
        /// </summary>
        void Awake()
        {
            model = GetComponent<CharacterModel>();
            skins = GetComponent<ModelSkinController>();
            locator = GetComponent<ChildLocator>();
        }

        /// <summary>
        /// Returns the controller's current skin index through a delegate built once. The delegate
        /// is the getter bound as an open instance Func, or a GetValue lambda if binding throws. A
        /// negative value or an exception falls back to requestedSkin. Example: the property reads
        /// -1 before any skin is applied and requestedSkin is 2, so the result is 2.
        /// </summary>
        int CurrentSkin()
        {
            if (currentSkinIndex != null && skins)
            {
                if (getSkinIndex == null)
                {
                    MethodInfo getter = currentSkinIndex.GetGetMethod(true);
                    try
                    {
                        getSkinIndex = (Func<ModelSkinController, int>)Delegate.CreateDelegate(
                            typeof(Func<ModelSkinController, int>), getter);
                    }
                    catch
                    {
                        getSkinIndex = c => (int)currentSkinIndex.GetValue(c);
                    }
                }

                try
                {
                    int value = getSkinIndex(skins);
                    if (value >= 0) return value;
                }
                catch
                {
                    // Falls through to the last applied skin below.
                }
            }

            return requestedSkin;
        }

        bool WantMiyabi()
        {
            // Each guard answers false: broken, no registered skin, no controller, or no skin
            // array.
            if (broken || !Plugin.Skin || !skins || skins.skins == null) return false;
            int index = CurrentSkin();
            // The index is range-checked before the array is read. Example: with 3 skins, index 3
            // gives false instead of an out-of-range read.
            return index >= 0 && index < skins.skins.Length && skins.skins[index] == Plugin.Skin;
        }

        /// <summary>
        /// Per frame: pick the state, then keep vanilla meshes, effects and items hidden, set the
        /// portrait, and pose. Each hiding task has its own time gate on unscaled time, so pausing
        /// does not stop them.
        /// </summary>
        void LateUpdate()
        {
            // LateUpdate runs after the animator, so the vanilla pose of this frame is already there to copy.
            bool want = WantMiyabi() && MiyabiAssets.Data != null;

            // Activate can return without setting active, while no mesh has been found yet. The
            // check then repeats on the next LateUpdate.
            if (want && !active) Activate();
            else if (!want && active) Deactivate();
            if (!active) return;

            try
            {
                // Runs before posing so a real mesh put back by other code since the last frame is
                // blanked before this frame draws.
                KeepVanillaHidden();
                if (Plugin.HideVfx.Value)
                {
                    // Effect scans run every 0.5 s, but only until vfxScanUntil. That is 3 s after
                    // activation or after the setting was last off. Example: active from t = 10
                    // gives scans at 10, 10.5 and so on until 13. After that only KeepHidden runs
                    // on what was found.
                    if (Time.unscaledTime < vfxScanUntil && Time.unscaledTime >= nextVfxScan)
                    {
                        nextVfxScan = Time.unscaledTime + 0.5f;
                        vfxHider.Scan(transform, root ? root.transform : null);
                    }

                    vfxHider.KeepHidden();
                }
                // Restore forgets what it found, so turning the setting on again scans afresh.
                else { vfxHider.Restore(); vfxScanUntil = Time.unscaledTime + 3f; }

                SetPortrait(true);
                // Taken before the item block, so nextKeep moves on every 0.5 s even while
                // HideItems is off. Item scans run once a second and re-hides twice a second.
                bool keepItems = Time.unscaledTime >= nextKeep;
                if (Plugin.HideItems.Value)
                {
                    if (Time.unscaledTime >= nextItemScan)
                    {
                        nextItemScan = Time.unscaledTime + 1f;
                        itemHider.Scan(transform);
                    }

                    if (Time.unscaledTime >= nextKeep) itemHider.KeepHidden();
                }
                else itemHider.Restore();

                if (keepItems) nextKeep = Time.unscaledTime + 0.5f;

                // Measures Pose, physics included. The averages are logged every 600 frames: 7 ms
                // over 600 frames logs 0.01 ms.
                perf.Restart();
                Pose(Time.deltaTime);
                perf.Stop();
                perfSum += perf.Elapsed.TotalMilliseconds;
                perfFrames++;
                if (perfFrames >= 600)
                {
                    Plugin.Log.LogInfo(
                        $"Miyabi cost on {name}: {perfSum / perfFrames:0.00} ms per frame (pose + physics), physics {physSum / perfFrames:0.00} ms");
                    perfSum = physSum = 0;
                    perfFrames = 0;
                }
            }
            catch (Exception e)
            {
                // Any exception while posing disables the skin on this component for good and puts
                // the vanilla meshes back.
                Plugin.Log.LogError($"Miyabi disabled on {name}: {e}");
                broken = true;
                Deactivate();
            }
        }

        /// <summary>
        /// All start at zero, so the first active frame scans and re-hides at once. Activate also
        /// zeroes them on every activation.
        /// </summary>
        float nextItemScan, nextVfxScan, vfxScanUntil, nextKeep;

        /// <summary>
        /// Puts the vanilla meshes, items, effects and portrait back. The built root is kept for
        /// the next activation.
        /// </summary>
        void OnDisable() { if (active) Deactivate(); }

        /// <summary>
        /// The built objects live under the model or the head bone. Static materials and blank
        /// meshes are left for other instances.
        /// </summary>
        void OnDestroy()
        {
            if (root) Destroy(root);
            if (ghost) Destroy(ghost.gameObject);
        }

        /// <summary>
        /// Builds the rig on first use and reuses it after that. Then it shows the rig, blanks the
        /// vanilla meshes and restarts the simulation. Any exception marks the component broken and
        /// hides the root.
        /// </summary>
        void Activate()
        {
            try
            {
                if (!root)
                {
                    // While no usable vanilla mesh exists, it returns and is called again next
                    // frame. The warning fires only on the 600th try, and the retries go on after
                    // it.
                    if (!PickMainRenderer())
                    {
                        if (++waitFrames == 600)
                            Plugin.Log.LogWarning($"Miyabi: still no Mercenary mesh on {name} after 600 frames");
                        return;
                    }

                    // A failed build is final: broken stops WantMiyabi, so Build is never tried
                    // again here.
                    if (!Build())
                    {
                        broken = true;
                        return;
                    }
                }

                // active is set only after the root is shown. A throw from the lines after it
                // still leaves active true, and the catch below then hides the root.
                root.SetActive(true);
                active = true;
                HideVanilla();
                ResetPhysics();   // so a fresh spawn does not inherit the last run's hair angles
                // Opens the 3 s window of effect scans. The timers at zero make this same
                // LateUpdate scan items and effects right away.
                vfxScanUntil = Time.unscaledTime + 3f;
                nextVfxScan = 0;
                nextItemScan = nextKeep = 0;
            }
            catch (Exception e)
            {
                // Catches failures from PickMainRenderer, Build or HideVanilla. A root that was
                // already built is hidden and kept.
                Plugin.Log.LogError($"Could not build Miyabi: {e}");
                broken = true;
                if (root) root.SetActive(false);
            }
        }

        /// <summary>
        /// Undoes everything Activate and LateUpdate changed. Each recorded renderer gets its own
        /// mesh back through the slot matching its kind. Destroyed renderers are skipped, and the
        /// list is emptied so a later HideVanilla records afresh.
        /// </summary>
        void Deactivate()
        {
            active = false;
            if (root) root.SetActive(false);
            foreach ((Renderer renderer, Mesh original) in hidden)
            {
                if (!renderer) continue;
                if (renderer is SkinnedMeshRenderer sk) sk.sharedMesh = original;
                else if (renderer.TryGetComponent(out MeshFilter filter)) filter.sharedMesh = original;
            }

            hidden.Clear();
            itemHider.Restore();
            vfxHider.Restore();
            SetPortrait(false);
        }

        /// <summary>
        /// Returns one cached blank per original mesh. Null stays null. The blank keeps the
        /// original's bindposes, so a skinned renderer with the same bone array still accepts it.
        /// The DontUnloadUnusedAsset flag keeps Unity's unused-asset sweep from freeing it.
        /// </summary>
        static Mesh Blank(Mesh original)
        {
            if (!original) return null;
            if (blanks.TryGetValue(original, out Mesh blank) && blank) return blank;

            // A single degenerate triangle: the renderer stays valid and keeps the original bounds, but draws nothing.
            blank = new Mesh
            {
                name = original.name + "_hiddenByMiyabi",
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            // Three zero vertices indexed 0, 0, 0 give a triangle with no area.
            blank.vertices = new Vector3[3];
            blank.boneWeights = new BoneWeight[3];
            blank.triangles = new int[3];
            blank.bindposes = original.bindposes;
            blank.bounds = original.bounds;

            blanks[original] = blank;
            blankSet.Add(blank);
            return blank;
        }

        /// <summary>
        /// Blanks every base renderer of the model and records what it replaced. A renderer without
        /// a skinned mesh or a MeshFilter is left alone.
        /// </summary>
        void HideVanilla()
        {
            // Swapping for a blank mesh rather than disabling the renderer, so anything the game does to the
            // renderer itself (overlays, enabling it again) never brings the vanilla body back.
            if (!model || model.baseRendererInfos == null) return;
            foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
            {
                Renderer basic = info.renderer;
                if (!basic) continue;
                if (basic is SkinnedMeshRenderer smr)
                {
                    // The name suffix keeps a blank from being recorded as an original. If that
                    // happened, Deactivate would put a blank back on the renderer.
                    if (smr.sharedMesh && !smr.sharedMesh.name.EndsWith("_hiddenByMiyabi"))
                    {
                        hidden.Add((smr, smr.sharedMesh));
                        smr.sharedMesh = Blank(smr.sharedMesh);
                    }
                }
                else if (basic.TryGetComponent(out MeshFilter filter) && filter.sharedMesh &&
                         !filter.sharedMesh.name.EndsWith("_hiddenByMiyabi"))
                {
                    hidden.Add((basic, filter.sharedMesh));
                    filter.sharedMesh = Blank(filter.sharedMesh);
                }
            }
        }

        // Other skins or effects can put a real mesh back on a vanilla renderer, so it is checked every frame
        // while the skin is worn.
        void KeepVanillaHidden()
        {
            // Only skinned renderers are tested. Their mesh must be in blankSet, and if any is
            // not, a full HideVanilla pass runs, which also re-blanks MeshFilter renderers.
            foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
                if (info.renderer is SkinnedMeshRenderer smr && smr.sharedMesh && !blankSet.Contains(smr.sharedMesh))
                {
                    HideVanilla();
                    return;
                }
        }

        /// <summary>
        /// Returns the first transform matching any of the names, or null. Every name is tried
        /// against the ChildLocator before any name search. The search includes inactive children,
        /// compares lowercased names for equality, and takes the first match in
        /// GetComponentsInChildren order.
        /// </summary>
        Transform Find(params string[] names)
        {
            // ChildLocator names first, then any child by name, ignoring case.
            foreach (string n in names)
            {
                Transform t = locator ? locator.FindChild(n) : null;
                if (t) return t;
            }

            Transform[] all = GetComponentsInChildren<Transform>(true);
            foreach (string n in names)
            {
                string lower = n.ToLowerInvariant();
                Transform t = all.FirstOrDefault(x => x.name.ToLowerInvariant() == lower);
                if (t) return t;
            }

            return null;
        }

        /// <summary>
        /// Usable means a real, non-blank mesh with a non-empty bone array and bindposes.
        /// VanillaBind and the mapping need both.
        /// </summary>
        static bool UsableMesh(SkinnedMeshRenderer r) => r && r.sharedMesh && !r.sharedMesh.name.EndsWith("_hiddenByMiyabi") &&
                                                          r.bones is { Length: > 0 } && r.sharedMesh.bindposes is { Length: > 0 };

        // The renderer the vanilla model draws with. Modded replacement skins sometimes leave the reference
        // unset or point it at a renderer that is not usable, so the largest active skinned mesh is taken then.
        bool PickMainRenderer()
        {
            // The model's own renderer is used when usable. Otherwise the active usable skinned
            // mesh with the most vertices is taken, and inactive ones never count. With none,
            // vanillaMain is null and false is returned.
            SkinnedMeshRenderer picked = model
                ? mainSkinnedMeshRenderer?.GetValue(model) as SkinnedMeshRenderer
                : null;
            if (!UsableMesh(picked))
                picked = GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .Where(r => UsableMesh(r) && r.gameObject.activeInHierarchy)
                        .OrderByDescending(r => r.sharedMesh.vertexCount)
                        .FirstOrDefault();

            vanillaMain = picked;
            return vanillaMain;
        }

        /// <summary>
        /// A positive invisibility count hides the body outright. Otherwise one enabled skinned
        /// renderer in an active hierarchy is enough.
        /// </summary>
        bool VanillaVisible()
        {
            if (Invisibility() > 0) return false;

            bool anySkinned = false;
            bool visible = false;
            if (model && model.baseRendererInfos != null)
                foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
                {
                    if (info.renderer is not SkinnedMeshRenderer smr) continue;
                    anySkinned = true;
                    // Blanking swaps meshes but leaves renderers enabled. That is why the enabled
                    // flag still shows whether the game means the body to be seen.
                    if (smr.enabled && smr.gameObject.activeInHierarchy)
                    {
                        visible = true;
                        break;
                    }
                }

            // Without a skinned renderer in the list there is nothing to go by, so the body counts as visible.
            return !anySkinned || visible;
        }

        // The bind pose of a vanilla bone in this model's space; a bone the mesh does not skin gives its
        // current pose instead.
        bool VanillaBind(Transform t, out Quaternion rot, out Vector3 pos)
        {
            // Returns the bone's bind pose in this model's local space. That is the main
            // renderer's world matrix times the inverse bindpose, mapped back into model space. It
            // returns false and falls back to the bone's current world pose when the main mesh
            // does not skin that bone.
            Matrix4x4 toBody = transform.worldToLocalMatrix;
            int i = vanillaMain ? Array.IndexOf(vanillaMain.bones, t) : -1;
            if (i >= 0 && vanillaMain.sharedMesh && i < vanillaMain.sharedMesh.bindposes.Length)
            {
                Matrix4x4 m = toBody * vanillaMain.transform.localToWorldMatrix * vanillaMain.sharedMesh.bindposes[i].inverse;
                // Only the rotation and the position column are kept; scale in the matrix is
                // dropped.
                rot = m.rotation;
                pos = m.GetColumn(3);
                return true;
            }

            rot = Quaternion.Inverse(transform.rotation) * t.rotation;
            pos = toBody.MultiplyPoint3x4(t.position);
            return false;
        }

        /// <summary>
        /// Position part of VanillaBind, in model space.
        /// </summary>
        Vector3 BindPos(Transform t)
        {
            VanillaBind(t, out _, out Vector3 p);
            return p;
        }

        /// <summary>
        /// Creates the built rig once: its bones, mesh, bone maps, hand frames, katana, scabbard,
        /// particle data and effects. It returns false, leaving nothing under the model, when the
        /// data or a required vanilla bone is missing.
        /// </summary>
        bool Build()
        {
            data = MiyabiAssets.Data;
            if (data == null) return false;
            if (!vanillaMain) PickMainRenderer();
            if (!vanillaMain)
            {
                Plugin.Log.LogError($"No Mercenary mesh found on {name}");
                return false;
            }

            // Each Find tries the ChildLocator names first, then the armature bone names.
            Transform pelvis = Find("Pelvis", "pelvis");
            Transform stomach = Find("Stomach", "stomach");
            Transform chest = Find("Chest", "chest");
            Transform head = Find("Head", "head");
            Transform[] upperArm = { Find("UpperArmL", "upper_arm.l"), Find("UpperArmR", "upper_arm.r") };
            Transform[] lowerArm = { Find("LowerArmL", "lower_arm.l", "forearm.l"), Find("LowerArmR", "lower_arm.r", "forearm.r") };
            vHand = new[] { Find("HandL", "hand.l"), Find("HandR", "hand.r") };
            vHip = new[] { Find("ThighL", "thigh.l"), Find("ThighR", "thigh.r") };
            Transform[] calf = { Find("CalfL", "calf.l", "shin.l"), Find("CalfR", "calf.r", "shin.r") };
            Transform[] foot = { Find("FootL", "foot.l"), Find("FootR", "foot.r") };
            vSword = Find("SwordBase");

            if (Plugin.DebugLog.Value && !rigLogged)
            {
                rigLogged = true;
                LogRig();
            }

            // Stomach, neck, shoulders, toes and SwordBase are optional. Every other bone must
            // exist on both sides.
            if (!pelvis || !chest || !head || vHip.Any(x => !x) || calf.Any(x => !x) || foot.Any(x => !x) ||
                upperArm.Any(x => !x) || lowerArm.Any(x => !x) || vHand.Any(x => !x))
            {
                Plugin.Log.LogError("Mercenary rig not recognised, Miyabi cannot be shown. Send the BepInEx log to the mod author.");
                return false;
            }

            // Rest position of a built bone by name, in the rig's rest space.
            Vector3 RestPos(string boneName) => data.Bones[data[boneName]].Pos;

            // Without a Stomach, chest's parent stands in unless that parent is the pelvis. In
            // that case the chest itself is used.
            if (!stomach) stomach = chest.parent && chest.parent != pelvis ? chest.parent : chest;

            // Facing of the vanilla rig: hips give the side axis, pelvis to head the up axis.
            Vector3 right = BindPos(vHip[1]) - BindPos(vHip[0]);
            Vector3 up = BindPos(head) - BindPos(pelvis);
            // forward is perpendicular to right and up. Recomputing up from forward and right
            // makes the three axes orthogonal even when the head is not straight above the pelvis.
            Vector3 forward = Vector3.Cross(right, up);
            up = Vector3.Cross(forward, right);
            restRot = Quaternion.LookRotation(forward.normalized, up.normalized);

            // Sized so that the legs are as long as the vanilla ones.
            float vanillaLeg = (BindPos(calf[0]) - BindPos(vHip[0])).magnitude + (BindPos(foot[0]) - BindPos(calf[0])).magnitude;
            float miyabiLeg = (RestPos("左ひざ") - RestPos("左足")).magnitude + (RestPos("左足首") - RestPos("左ひざ")).magnitude;
            // Example: a vanilla leg of 1.2 and a built leg of 12 give a scale of 0.1 at
            // SizeMultiplier 1. The multiplier never drops below 0.05, and the built length never
            // below 0.0001, so the division is always defined.
            scale = vanillaLeg / Mathf.Max(miyabiLeg, 0.0001f) * Mathf.Max(0.05f, Plugin.SizeMultiplier.Value);

            // The root is a child of the model, so it moves with the model. It is on the vanilla
            // mesh's layer, so the same camera culling masks include it.
            root = new GameObject("MiyabiKid");
            root.layer = vanillaMain.gameObject.layer;
            root.transform.SetParent(transform, false);
            root.transform.localRotation = restRot;
            root.transform.localScale = Vector3.one * scale;

            // Two passes: every bone object exists before any is parented, so a parent index may
            // point anywhere in the array.
            int n = data.Bones.Length;
            bones = new Transform[n];
            restLocalPos = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Transform t = new GameObject(data.Bones[i].Name).transform;
                t.gameObject.layer = root.layer;
                bones[i] = t;
            }

            for (int i = 0; i < n; i++)
            {
                int parent = data.Bones[i].Parent;
                bones[i].SetParent(parent >= 0 ? bones[parent] : root.transform, false);
                // Data positions are absolute in rest space, so each local offset is the
                // difference from the parent. With identity rotations this rebuilds the rest pose
                // exactly.
                restLocalPos[i] = parent >= 0 ? data.Bones[i].Pos - data.Bones[parent].Pos : data.Bones[i].Pos;
                bones[i].localPosition = restLocalPos[i];
            }

            // Rig indices by name, used for the root bone, hip alignment and hip midpoints.
            centreBone = data["センター"];
            hipBones = new[] { data["左足"], data["右足"] };

            GameObject meshObj = new GameObject("MiyabiMesh");
            meshObj.layer = root.layer;
            meshObj.transform.SetParent(root.transform, false);
            body = meshObj.AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = data.Body;
            body.bones = bones;
            body.rootBone = bones[centreBone];
            // updateWhenOffscreen is off, so culling uses this fixed 40-unit box, which does not
            // follow the pose. It is relative to the root bone, in the rig's units.
            body.localBounds = new Bounds(new Vector3(0, -2f, 0), new Vector3(40f, 40f, 40f));
            body.updateWhenOffscreen = false;
            body.quality = SkinQuality.Bone4;
            body.shadowCastingMode = ShadowCastingMode.On;
            // One material per submesh texture name, shared through the static cache.
            body.sharedMaterials = data.SubmeshTextures.Select(MakeMaterial).ToArray();

            // A neck exists only when head's parent is not the chest. Otherwise the built neck
            // blends chest and head half and half.
            Transform neck = head.parent && head.parent != chest ? head.parent : null;
            // Torso and head maps get no direction pair, so their Fix stays identity and they only
            // copy the turn away from the bind pose.
            MapBone("下半身", pelvis);
            MapBone("上半身", stomach);
            MapBone("上半身1", stomach, chest);
            MapBone("上半身2", chest);
            if (neck) MapBone("首", neck);
            else MapBone("首", chest, head);
            MapBone("頭", head);

            string[] sides = { "左", "右" };
            for (int s = 0; s < 2; s++)
            {
                string side = sides[s];
                // Shoulder maps exist only when the upper arm's parent is a separate bone under
                // the chest.
                Transform shoulder = upperArm[s].parent && upperArm[s].parent != chest ? upperArm[s].parent : null;
                if (shoulder)
                    MapBone(side + "肩", shoulder, null, RestPos(side + "腕") - RestPos(side + "肩"),
                        BindPos(upperArm[s]) - BindPos(shoulder));

                Vector3 arm = BindPos(upperArm[s]);
                Vector3 elbow = BindPos(lowerArm[s]);
                Vector3 wrist = BindPos(vHand[s]);
                MapBone(side + "腕", upperArm[s], null, RestPos(side + "ひじ") - RestPos(side + "腕"), elbow - arm);
                MapBone(side + "ひじ", lowerArm[s], null, RestPos(side + "手首") - RestPos(side + "ひじ"), wrist - elbow);
                // The wrist uses the forearm's direction pair, so its Fix equals the elbow's and
                // the hand keeps the forearm's line.
                MapBone(side + "手首", vHand[s], null, RestPos(side + "手首") - RestPos(side + "ひじ"), wrist - elbow);

                Vector3 hip = BindPos(vHip[s]);
                Vector3 knee = BindPos(calf[s]);
                Vector3 ankle = BindPos(foot[s]);
                MapBone(side + "足", vHip[s], null, RestPos(side + "ひざ") - RestPos(side + "足"), knee - hip);
                MapBone(side + "ひざ", calf[s], null, RestPos(side + "足首") - RestPos(side + "ひざ"), ankle - knee);
                // The foot gets a direction fix only when its first child is skinned by the main
                // mesh. Otherwise it copies rotation alone.
                Transform toe = foot[s].childCount > 0 ? foot[s].GetChild(0) : null;
                if (toe && Array.IndexOf(vanillaMain.bones, toe) >= 0)
                    MapBone(side + "足首", foot[s], null, RestPos(side + "つま先") - RestPos(side + "足首"), BindPos(toe) - ankle);
                else
                    MapBone(side + "足首", foot[s]);

                // Hand, index, pinky and middle finger indices are kept for every later hand
                // placement.
                handBone[s] = data[side + "手首"];
                indexBone[s] = data[side + "人指１"];
                pinkyBone[s] = data[side + "小指１"];
                middleBone[s] = data[side + "中指１"];

                // Palm frame: along the middle finger, across the knuckles, and the palm normal on the thumb's side.
                Vector3 wristPos = RestPos(side + "手首");
                Vector3 along = RestPos(side + "中指１") - wristPos;
                Vector3 across = RestPos(side + "小指１") - RestPos(side + "人指１");
                // +Z along the middle finger. +Y goes from index toward pinky, made perpendicular
                // by LookRotation.
                handFrame[s] = Quaternion.LookRotation(along, across);
                Vector3 palm = Vector3.Cross(along, across).normalized;
                int thumb = data[side + "親指２"];
                // The cross product's sign is arbitrary, so the normal is flipped when the thumb
                // lies behind it. With no thumb bone the normal is kept.
                if (thumb >= 0 && Vector3.Dot(data.Bones[thumb].Pos - wristPos, palm) < 0) palm = -palm;
                // along is not normalized and palm is. Example: a wrist-to-finger length of 2 puts
                // the point 1.1 along the finger and 0.25 rest units off the palm.
                palmLocal[s] = along * PalmAlong + palm * PalmDepth;
            }

            // Maps were added in call order. After sorting, Pose writes them by ascending built
            // bone index.
            maps.Sort((a, b) => a.Bone.CompareTo(b.Bone));

            // Null for a name missing from the data. MiyabiFx and the ghost get that null as it
            // is.
            Transform BoneByName(string boneName)
            {
                int index = data[boneName];
                return index < 0 ? null : bones[index];
            }

            // The katana starts under the root. The first Pose calls SetWeapons with weaponMode
            // -1, and that moves it into place.
            katana = WeaponObject("MiyabiKatana", 0, root.transform);
            int belt = data["下半身"];
            // Same belt placement that SetWeapons uses for modes 0 and 1. Without a belt bone the
            // scabbard stays at the root origin.
            scabbard = WeaponObject("MiyabiScabbard", 1, belt >= 0 ? bones[belt] : root.transform);
            if (belt >= 0)
            {
                scabbard.transform.localPosition = ScabbardMouth - data.Bones[belt].Pos;
                scabbard.transform.localRotation =
                    Quaternion.LookRotation(Vector3.ProjectOnPlane(Vector3.up, ScabbardDir), ScabbardDir);
            }

            BuildPhysics();

            try
            {
                // Frost effects and the ghost are made only outside the menu. A failure there is
                // logged and the build still succeeds.
                if (!InMenu())
                {
                    Fx = MiyabiFx.Create(this, root.transform, new[]
                    {
                        BoneByName("センター"), BoneByName("上半身2"), BoneByName("頭"), BoneByName("左手首"),
                        BoneByName("右手首"), BoneByName("左ひざ"), BoneByName("右ひざ"), BoneByName("左足首"),
                        BoneByName("右足首"), BoneByName("下半身")
                    });
                    Transform headBone = BoneByName("頭");
                    if (headBone) ghost = MiyabiGhost.Create(this, headBone);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Miyabi frost effects not attached: {e.Message}");
            }

            Plugin.Log.LogInfo(
                $"Miyabi built on {name}: scale {scale:0.000}, {maps.Count} mapped bones, facing {restRot.eulerAngles}, from {vanillaMain.name} ({vanillaMain.sharedMesh.name}, {vanillaMain.bones.Length} bones), {data.Body.vertexCount} vertices, {body.sharedMaterials.Length} materials ({BaseMaterial().shader.name})");
            return true;
        }

        /// <summary>
        /// Adds one Map for a built bone, or nothing when the name is unknown or the source is
        /// null. With both directions given and non-zero, Fix turns the built rest direction, taken
        /// into model space by restRot, onto the vanilla bind direction. Example: built arm
        /// pointing down and vanilla arm pointing sideways give a 90° Fix.
        /// </summary>
        void MapBone(string miyabi, Transform src, Transform srcB = null, Vector3? miyabiDir = null, Vector3? srcDir = null)
        {
            int bone = data[miyabi];
            if (bone < 0 || !src) return;

            Map map = new Map { Bone = bone, Src = src, SrcB = srcB };
            VanillaBind(src, out map.Bind, out _);
            if (srcB) VanillaBind(srcB, out map.BindB, out _);

            // Turns the Miyabi bone's direction onto the vanilla one, so limbs point where the vanilla limbs do.
            if (miyabiDir.HasValue && srcDir.HasValue && miyabiDir.Value.sqrMagnitude > 1e-8f &&
                srcDir.Value.sqrMagnitude > 1e-8f)
                map.Fix = Quaternion.FromToRotation(restRot * miyabiDir.Value, srcDir.Value);

            maps.Add(map);
        }

        /// <summary>
        /// Returns one shared material, made once. The source is tried in order: a base renderer
        /// default material on an HGStandard shader, a main-renderer material on that shader, the
        /// Mercenary asset, then the shader alone. The source is copied so changes never reach
        /// vanilla materials.
        /// </summary>
        Material BaseMaterial()
        {
            if (baseMaterial) return baseMaterial;

            Material source = null;
            if (model && model.baseRendererInfos != null)
                source = model.baseRendererInfos.Select(x => x.defaultMaterial)
                              .FirstOrDefault(x => x && x.shader && x.shader.name.Contains("HGStandard"));
            if (!source && vanillaMain)
                source = vanillaMain.sharedMaterials.FirstOrDefault(x => x && x.shader && x.shader.name.Contains("HGStandard"));
            if (!source) source = Plugin.LoadAsset<Material>("RoR2/Base/Merc/matMerc.mat");

            if (source) baseMaterial = new Material(source);
            else
            {
                Shader shader = Plugin.LoadAsset<Shader>("RoR2/Base/Shaders/HGStandard.shader");
                if (!shader) shader = Shader.Find("Standard");
                baseMaterial = new Material(shader);
                Plugin.Log.LogWarning($"No Mercenary material found, using shader {(shader ? shader.name : "null")}");
            }

            baseMaterial.name = "matMiyabiBase";
            baseMaterial.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return baseMaterial;
        }

        /// <summary>
        /// Returns the cached material for a texture, or makes one from the base copy. It gets that
        /// texture and a white tint. Normal, emission, flow and fresnel maps are cleared, and fixed
        /// smoothness and specular are set. Each property is written only if the shader has it.
        /// </summary>
        Material MakeMaterial(string texture)
        {
            if (materials.TryGetValue(texture, out Material cached) && cached) return cached;

            Material material = new Material(BaseMaterial())
            {
                name = "matMiyabi_" + texture,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            material.mainTexture = MiyabiAssets.Texture(texture);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            foreach (string map in new[] { "_NormalTex", "_EmTex", "_FlowHeightmap", "_FresnelRamp" })
                if (material.HasProperty(map)) material.SetTexture(map, null);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.black);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
            if (material.HasProperty("_NormalStrength")) material.SetFloat("_NormalStrength", 0f);
            if (material.HasProperty("_Fade")) material.SetFloat("_Fade", 1f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.35f);
            if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", 0.2f);

            materials[texture] = material;
            return material;
        }

        /// <summary>
        /// Index 0 of data.Weapons is the katana and 1 the scabbard. Both draw with the material
        /// for the katana texture.
        /// </summary>
        GameObject WeaponObject(string objName, int index, Transform parent)
        {
            GameObject obj = new GameObject(objName) { layer = root.layer };
            obj.transform.SetParent(parent, false);
            obj.AddComponent<MeshFilter>().sharedMesh = data.Weapons[index].Mesh;
            MeshRenderer renderer = obj.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = MakeMaterial("miyabi_katana.png");
            renderer.shadowCastingMode = ShadowCastingMode.On;
            return obj;
        }

        /// <summary>
        /// Lists the invisibility count and each base renderer's enabled and active flags.
        /// invisibleLogged is never cleared, so this is written at most once per component.
        /// </summary>
        void LogVisibility()
        {
            var sb = new StringBuilder($"Miyabi hidden for 3 s on {name}: invisibility {Invisibility()}, renderers:");
            if (model && model.baseRendererInfos != null)
                foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
                    if (info.renderer)
                        sb.Append(
                            $"\n  {info.renderer.name} ({info.renderer.GetType().Name}) enabled {info.renderer.enabled} active {info.renderer.gameObject.activeInHierarchy}");
            Plugin.Log.LogWarning(sb.ToString());
        }

        // The rig that was actually found, for anyone a custom model does not map onto.
        void LogRig()
        {
            // Writes every ChildLocator entry, then every main-mesh bone with its parent and bind
            // pose in model space, so a rig that fails to map can be compared.
            var sb = new StringBuilder($"Mercenary rig ({name})\nChildLocator:");
            if (locator)
                for (int i = 0; i < locator.Count; i++)
                {
                    Transform t = locator.FindChild(i);
                    sb.Append(' ').Append(locator.FindChildName(i)).Append('=').Append(t ? t.name : "null");
                }

            sb.Append("\nBones:");
            if (vanillaMain)
                foreach (Transform bone in vanillaMain.bones)
                {
                    if (!bone) continue;
                    VanillaBind(bone, out Quaternion rot, out Vector3 pos);
                    sb.Append($"\n  {bone.name} (parent {(bone.parent ? bone.parent.name : "-")}) pos {pos.x:0.000},{pos.y:0.000},{pos.z:0.000} rot {rot.eulerAngles}");
                }

            Plugin.Log.LogInfo(sb.ToString());
        }

        // All rotations are computed in the vanilla model's space and only multiplied into world space last.
        void Pose(float dt)
        {
            // Order matters: reset bones, pick the weapon mode, copy rotations, derive helper
            // bones, align hips, pose hands, simulate, place the katana, then set visibility. Each
            // step reads what the earlier ones wrote.
            int n = bones.Length;
            bool menu = InMenu() && Plugin.MenuPose.Value;

            // The whole rig goes back to its rest pose on the first frame and whenever the menu pose starts or ends.
            if (fullReset || menu != lastMenuState)
            {
                // Rest means data offsets and identity rotations, the same state Build left.
                for (int i = 0; i < n; i++)
                {
                    bones[i].localPosition = restLocalPos[i];
                    bones[i].localRotation = Quaternion.identity;
                }

                fullReset = false;
                lastMenuState = menu;
            }
            else
            {
                // Bones the physics writes would otherwise keep last frame's swing.
                bones[centreBone].localPosition = restLocalPos[centreBone];
                // Built on first use only, then reused every frame.
                if (physicsBones == null)
                {
                    HashSet<int> set = new HashSet<int>();
                    foreach (MiyabiData.Particle particle in data.Particles) set.Add(particle.Bone);
                    physicsBones = new int[set.Count];
                    set.CopyTo(physicsBones);
                }

                // Identity local rotation here means StepPhysics captures animRot from the parent
                // chain alone, without last frame's simulated turn.
                foreach (int b in physicsBones)
                    bones[b].localRotation = Quaternion.identity;
            }

            // rotation is the model's world rotation. vInv takes vanilla world rotations into
            // model space.
            Quaternion rotation = transform.rotation;
            Quaternion vInv = Quaternion.Inverse(rotation);
            bool autoMenu = InMenu() && Plugin.MenuPose.Value;
            // The chair needs MenuPose.LoadChair to succeed. Without it the standing menu pose is
            // used.
            bool chair = autoMenu && Plugin.MenuChair.Value && MenuPose.LoadChair();
            // KatanaDrawn is skipped in the menu, so its hold timer does not run down there.
            bool drawn = !autoMenu && KatanaDrawn(dt);
            // Example: outside the menu, no attack for over 0.4 s with SheatheWhenIdle on gives
            // mode 1, while an attacking state gives mode 0.
            SetWeapons(chair ? 3 : autoMenu ? 2 : !drawn ? 1 : 0);
            SetChair(chair);

            if (autoMenu) ApplyMenuPose(chair);
            else
            {
                // q is the source bone's turn away from its bind rotation in model space. Example:
                // with Src at its bind pose, q is identity and the built bone ends at rotation *
                // Fix * restRot, its rest pose with the direction fix.
                foreach (Map map in maps)
                {
                    Quaternion q = vInv * map.Src.rotation * Quaternion.Inverse(map.Bind);
                    if (map.SrcB) q = Quaternion.Slerp(q, vInv * map.SrcB.rotation * Quaternion.Inverse(map.BindB), 0.5f);
                    bones[map.Bone].rotation = rotation * (q * map.Fix * restRot);
                }
            }

            // Helper bones take a share (or a mirrored share) of another bone's local rotation.
            for (int i = 0; i < n; i++)
            {
                MiyabiData.Bone ib = data.Bones[i];
                if (ib.InheritFrom < 0 || ib.InheritFrom >= n) continue;
                Quaternion from = bones[ib.InheritFrom].localRotation;
                bones[i].localRotation = ib.InheritRatio >= 0
                    ? Quaternion.SlerpUnclamped(Quaternion.identity, from, ib.InheritRatio)
                    : Quaternion.SlerpUnclamped(Quaternion.identity, Quaternion.Inverse(from), -ib.InheritRatio);
            }

            // The hips follow the vanilla hips, or sit on the chair in the menu.
            Vector3 hipTarget = chair
                ? root.transform.TransformPoint((data.Bones[hipBones[0]].Pos + data.Bones[hipBones[1]].Pos) * 0.5f +
                                                Vector3.down * MenuPose.SitDrop)
                : (vHip[0].position + vHip[1].position) * 0.5f;
            Vector3 hipActual = (bones[hipBones[0]].position + bones[hipBones[1]].position) * 0.5f;
            // The whole gap goes onto centreBone's world position.
            bones[centreBone].position += hipTarget - hipActual;

            // The standing menu pose sets fixed finger rotations from data. Everywhere else,
            // including the chair, the grip below is used.
            if (autoMenu && !chair) foreach (KeyValuePair<int, Quaternion> p in data.FingerCurl) bones[p.Key].localRotation = p.Value;
            else
            {
                bool useKatana = Plugin.Katana.Value && drawn;
                // Solving bone * handFrame = rot * gripFrame gives this rotation, so the palm
                // frame lands on the sword's grip frame.
                if (useKatana && KatanaRotation(out Quaternion rot))
                    bones[handBone[1]].rotation = rot * gripFrame * Quaternion.Inverse(handFrame[1]);

                // Fingers close 12% toward the grip on the chair and 32% elsewhere. The right hand
                // closes fully while it holds the drawn katana.
                float gripSlerp = chair ? 0.12f : 0.32f;
                if (handGrip == null)
                {
                    List<(int bone, bool right, Quaternion rot)> list = new List<(int, bool, Quaternion)>();
                    foreach (KeyValuePair<string, Quaternion> p in HandPose.Grip)
                    {
                        int i = data[p.Key];
                        if (i >= 0) list.Add((i, p.Key.StartsWith("右"), p.Value));
                    }

                    handGrip = list.ToArray();
                }

                foreach (var (bone, right, gripRot) in handGrip)
                    bones[bone].localRotation = right && useKatana ? gripRot : Quaternion.Slerp(Quaternion.identity, gripRot, gripSlerp);
            }

            // Physics runs only outside the menu, with Physics on, and while some camera sees the
            // body. Any other frame resets it, so the next run starts from rest.
            physWatch.Restart();
            if (Plugin.Physics.Value && !InMenu() && body.isVisible) StepPhysics(dt);
            else ResetPhysics();
            physWatch.Stop();
            physSum += physWatch.Elapsed.TotalMilliseconds;

            // A drawn katana is put in the hand every frame. Otherwise a running glide moves on.
            if (drawn) PlaceKatana();
            else AnimateSheathe(dt);

            // The body, katana and scabbard show exactly when the vanilla body would.
            bool featuresOn = VanillaVisible();
            // Logs renderer state once after the body has been hidden for more than 3 s in a row.
            // Any visible frame sets the timer back to zero.
            if (!featuresOn)
            {
                invisibleTime += dt;
                if (invisibleTime > 3f && !invisibleLogged)
                {
                    invisibleLogged = true;
                    LogVisibility();
                }
            }
            else invisibleTime = 0;

            if (body.enabled != featuresOn) body.enabled = featuresOn;

            // The menu pose counts as not visible, whatever the renderers show.
            IsVisible = featuresOn && !autoMenu;
            if (!katanaR)
            {
                katanaR = katana.GetComponent<MeshRenderer>();
                scabbardR = scabbard.GetComponent<MeshRenderer>();
            }
            // The scabbard always shows with the chair, even with the Scabbard setting off.
            bool wantKatana = featuresOn && Plugin.Katana.Value;
            bool wantScabbard = featuresOn && (Plugin.Scabbard.Value || chair);
            if (katanaR.enabled != wantKatana) katanaR.enabled = wantKatana;
            if (scabbardR.enabled != wantScabbard) scabbardR.enabled = wantScabbard;
            if (chairR && chairR.enabled != (featuresOn && chair)) chairR.enabled = featuresOn && chair;
        }

        // The blade follows the vanilla SwordBase in world space.
        bool KatanaRotation(out Quaternion rot)
        {
            // Builds a rotation from SwordBase's world forward and up. It returns false with
            // identity when there is no SwordBase or an axis is almost zero, and callers then use
            // the hand's rotation.
            rot = Quaternion.identity;
            if (!vSword)
                return false;

            Vector3 forward = vSword.TransformDirection(Vector3.forward);
            Vector3 up = vSword.TransformDirection(Vector3.up);
            if (forward.sqrMagnitude < 1e-10f || up.sqrMagnitude < 1e-10f)
                return false;

            rot = Quaternion.LookRotation(forward, up);
            return true;
        }

        /// <summary>
        /// Sets the chosen menu pose by local rotation. The lists are rebuilt only on the first
        /// call or when switching between standing and chair. Names missing from the rig are
        /// skipped.
        /// </summary>
        void ApplyMenuPose(bool chair)
        {
            // Only the bones the pose names are driven.
            if (menuBones == null || menuBonesChair != chair)
            {
                // Bones the other pose drove go back to rest, so none keeps that pose's turn.
                if (menuBones != null) foreach (int b in menuBones) bones[b].localRotation = Quaternion.identity;
                menuBonesChair = chair;
                List<int> ids = new List<int>();
                List<Quaternion> rots = new List<Quaternion>();
                foreach (KeyValuePair<string, Quaternion> p in chair ? MenuPose.SitBones : MenuPose.Bones)
                {
                    int i = data[p.Key];
                    if (i >= 0) { ids.Add(i); rots.Add(p.Value); }
                }

                menuRotations = rots.ToArray();
                menuBones = ids.ToArray();
            }

            for (int i = 0; i < menuBones.Length; i++)
                bones[menuBones[i]].localRotation = menuRotations[i];
        }

        // 0 katana drawn in the hand, 1 sheathed on the hip, 2 scabbard carried in the left hand for the menu,
        // 3 scabbard at the menu chair.
        void SetWeapons(int mode)
        {
            // Placement runs only when the mode changes or the katana has lost its parent. The
            // glide runs only for a change from 0 to 1, and any other change snaps.
            if (mode == weaponMode && katana.transform.parent) return;
            bool sheatheing = weaponMode == 0 && mode == 1;
            weaponMode = mode;
            int belt = data["下半身"];
            if (mode == 3)
            {
                scabbard.transform.SetParent(root.transform, false);
                scabbard.transform.localPosition = MenuPose.ChairScabbardMouth;
                scabbard.transform.localRotation = MenuPose.ChairScabbardRot;
            }
            else if (mode == 2)
            {
                Transform hand = bones[handBone[0]];
                // scabbardFrame maps +Y to down, so rot turns the scabbard's +Z along the fingers
                // and its -Y across the knuckles.
                Quaternion scabbardFrame = Quaternion.LookRotation(Vector3.forward, Vector3.down);
                Quaternion rot = handFrame[0] * Quaternion.Inverse(scabbardFrame);
                scabbard.transform.SetParent(hand, false);
                scabbard.transform.localRotation = rot;
                // The point ScabbardGrip units along the scabbard's +Y is placed at the palm
                // point.
                scabbard.transform.localPosition = palmLocal[0] - rot * new Vector3(0, MenuPose.ScabbardGrip, 0);
            }
            else
            {
                // Modes 0 and 1 put the scabbard back on the belt bone with the same offset Build
                // uses.
                scabbard.transform.SetParent(belt >= 0 ? bones[belt] : root.transform, false);
                if (belt >= 0)
                {
                    scabbard.transform.localPosition = ScabbardMouth - data.Bones[belt].Pos;
                    scabbard.transform.localRotation =
                        Quaternion.LookRotation(Vector3.ProjectOnPlane(Vector3.up, ScabbardDir), ScabbardDir);
                }
            }

            // Any mode change drops a glide in progress. Only a new 0 to 1 change starts one
            // again.
            sheatheT = -1;
            if (mode == 0)
            {
                // Placed in the hand every frame by PlaceKatana.
                katana.transform.SetParent(root.transform, false);
                return;
            }

            // Put away from the hand: the blade glides into the mouth instead of jumping there.
            if (sheatheing)
            {
                // The start is kept in her root's space, so it moves and turns with her.
                sheatheFromPos = root.transform.InverseTransformPoint(katana.transform.position);
                sheatheFromRot = Quaternion.Inverse(root.transform.rotation) * katana.transform.rotation;
                // worldPositionStays keeps the katana where the hand left it, so the glide starts
                // with no jump.
                katana.transform.SetParent(root.transform, true);
                sheatheT = 0;
                return;
            }

            // A direct sheathe puts the katana SheathedKatana units down the scabbard's -Y, with
            // its scale back to one.
            katana.transform.SetParent(scabbard.transform, false);
            katana.transform.localRotation = Quaternion.identity;
            katana.transform.localPosition = new Vector3(0, -MenuPose.SheathedKatana, 0);
            katana.transform.localScale = Vector3.one;
        }

        // First the blade eases from the hand to a point in line with the scabbard, then it slides in.
        void AnimateSheathe(float dt)
        {
            // Two phases on sheatheT, then the katana is parented into the scabbard. Example: at
            // 60 fps each frame adds about 0.076, so the first phase ends on frame 8 and the slide
            // finishes on frame 14.
            if (sheatheT < 0 || !scabbard) return;

            sheatheT += dt / SheatheTime;
            Transform mouth = scabbard.transform;
            Vector3 restPos = mouth.TransformPoint(new Vector3(0, -MenuPose.SheathedKatana, 0));
            Quaternion restRot = mouth.rotation;
            // apex lies 9.5 scabbard units further down the scabbard's -Y than the rest point, in
            // line with the scabbard axis.
            Vector3 apex = restPos - mouth.TransformVector(Vector3.up * 9.5f);

            // From the hand to the apex, eased at both ends. The start is rebuilt from root space
            // each frame, and the rotation blends into the scabbard's.
            if (sheatheT < PalmAlong)
            {
                float k = Mathf.SmoothStep(0, 1, sheatheT / PalmAlong);
                katana.transform.SetPositionAndRotation(Vector3.Lerp(root.transform.TransformPoint(sheatheFromPos), apex, k),
                    Quaternion.Slerp(root.transform.rotation * sheatheFromRot, restRot, k));
            }
            else if (sheatheT < 1)
            {
                // Slide along the axis with the final rotation, speeding up. Example: sheatheT
                // 0.775 gives k 0.5, squared to 0.25 of the way.
                float k = (sheatheT - PalmAlong) / (1 - PalmAlong);
                k *= k;
                katana.transform.SetPositionAndRotation(Vector3.Lerp(apex, restPos, k), restRot);
            }
            else
            {
                // Same end state as a direct sheathe in SetWeapons.
                sheatheT = -1;
                katana.transform.SetParent(mouth, false);
                katana.transform.localRotation = Quaternion.identity;
                katana.transform.localPosition = new Vector3(0, -MenuPose.SheathedKatana, 0);
                katana.transform.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// The chair is made on first use, only if MenuPose.ChairMesh exists. After that it is kept
        /// and only switched on or off.
        /// </summary>
        void SetChair(bool on)
        {
            if (on && !chairObj && MenuPose.ChairMesh)
            {
                chairObj = new GameObject("MiyabiChair");
                chairObj.layer = root.layer;
                chairObj.transform.SetParent(root.transform, false);
                chairObj.AddComponent<MeshFilter>().sharedMesh = MenuPose.ChairMesh;
                chairR = chairObj.AddComponent<MeshRenderer>();
                chairR.sharedMaterial = MakeMaterial("miyabi_chair.png");
                chairR.shadowCastingMode = ShadowCastingMode.On;
            }

            if (chairObj && chairObj.activeSelf != on) chairObj.SetActive(on);
        }

        // The state machines are looked up again every two seconds, since a body can gain or lose them.
        EntityStateMachine[] machines;
        /// <summary>
        /// Static cache of whether a state type counts as passive. It is judged only by the type's
        /// short name.
        /// </summary>
        static readonly Dictionary<Type, bool> passiveState = new Dictionary<Type, bool>();
        /// <summary>
        /// Seconds the katana stays drawn after the last busy state. machinesAt at -10 makes the
        /// first call fetch the state machines.
        /// </summary>
        float drawnHold = 0;
        float machinesAt = -10;

        /// <summary>
        /// True while any state machine on the body runs a state not judged passive, and for 0.4 s
        /// after. Example: at 60 fps the hold runs out after 24 idle frames. With SheatheWhenIdle
        /// off it is always true.
        /// </summary>
        bool KatanaDrawn(float dt)
        {
            if (!Plugin.SheatheWhenIdle.Value) return true;

            // Refreshed at most every 2 s of unscaled time. With no body the list is empty, which
            // reads as idle.
            if (Time.unscaledTime - machinesAt > 2f || machines == null)
            {
                machinesAt = Time.unscaledTime;
                CharacterBody body = model ? model.body : null;
                machines = body ? body.GetComponents<EntityStateMachine>() : new EntityStateMachine[0];
            }

            // Any state that is not idle, spawning or dying counts as fighting.
            bool working = false;
            foreach (EntityStateMachine machine in machines)
            {
                EntityState state = machine ? machine.state : null;
                if (state == null) continue;
                Type type = state.GetType();
                if (!passiveState.TryGetValue(type, out bool passive))
                {
                    // Passive means Idle, GenericCharacterMain or Uninitialized exactly, or a name
                    // containing Spawn or Death.
                    string name = type.Name;
                    passive = name == "Idle" || name == "GenericCharacterMain" || name.Contains("Spawn") ||
                              name.Contains("Death") || name == "Uninitialized";
                    passiveState[type] = passive;
                }

                if (!passive)
                {
                    working = true;
                    break;
                }
            }

            if (working) drawnHold = 0.4f;
            else drawnHold -= dt;
            return drawnHold > 0;
        }

        /// <summary>
        /// Puts the katana at the right palm point, turned like SwordBase, or like the hand when no
        /// sword rotation is available.
        /// </summary>
        void PlaceKatana()
        {
            Transform hand = bones[handBone[1]];
            if (KatanaRotation(out Quaternion forward))
                katana.transform.SetPositionAndRotation(hand.TransformPoint(palmLocal[1]), forward);
            else
                katana.transform.SetPositionAndRotation(hand.TransformPoint(palmLocal[1]), hand.rotation);
        }

        // Fixed step, so hair swings at the same speed whatever the frame rate.
        float Step = 1f / 60f;
        /// <summary>
        /// Exponent that turns per-step constants tuned at 60 Hz into the current rate. UpdateRate
        /// sets it.
        /// </summary>
        float stepK = 1f;

        /// <summary>
        /// PhysicsRate is clamped to 15–120 Hz. Example: 30 Hz gives Step 1/30 and stepK 2.
        /// </summary>
        void UpdateRate()
        {
            float hz = Mathf.Clamp(Plugin.PhysicsRate.Value, 15f, 120f);
            Step = 1f / hz;
            stepK = 60f / hz;   // per-step coefficients stay tuned for the canonical 60 Hz
        }

        /// <summary>
        /// Pull per step that adds up to the same total as at 60 Hz. Example: stiffness 0.5 at
        /// stepK 2 gives 1 − 0.5² = 0.75. An exact 1 skips the power.
        /// </summary>
        float Stiff(float st) => stepK == 1f ? st : 1f - Mathf.Pow(1f - Mathf.Clamp01(st), stepK);
        /// <summary>
        /// Share of velocity kept per step. Example: drag 0.1 at stepK 2 keeps 0.9² = 0.81.
        /// </summary>
        float Keep(float drag) => stepK == 1f ? 1f - drag : Mathf.Pow(1f - Mathf.Clamp01(drag), stepK);

        // Indexed by position in MiyabiData.Particles.
        Vector3[] px, pprev;
        /// <summary>
        /// restLocal is the unit direction from a particle's bone to its tip in rest space. plen is
        /// that length in rest units.
        /// </summary>
        Vector3[] restLocal;
        float[] plen;
        Quaternion[] prot;
        /// <summary>
        /// World rotation of each particle's bone, captured after posing and before simulating.
        /// BaseRot returns it as each particle's rest turn.
        /// </summary>
        Quaternion[] animRot;
        /// <summary>
        /// Particle indices grouped by Group and ordered by group key. Inside a group they keep
        /// particle index order.
        /// </summary>
        int[][] groups;

        /// <summary>
        /// Model pose at the last StepPhysics, used to carry particles along with the body.
        /// </summary>
        Vector3 lastRootPos;
        Quaternion lastRootRot;

        /// <summary>
        /// Leftover time below one Step, carried between frames.
        /// </summary>
        float accumulator;
        /// <summary>
        /// False until a StepPhysics finishes. While false the next run places every particle at
        /// rest.
        /// </summary>
        bool physicsReady;
        /// <summary>
        /// World position of each root particle's bone, refreshed per group by CacheHeads.
        /// </summary>
        Vector3[] headCache;
        Vector3[] colA, colB;   // collider endpoints, cached once per frame

        /// <summary>
        /// Cached menu detection that InMenu refreshes.
        /// </summary>
        bool menuKnown, menuPose;
        int menuChecks;
        float nextMenuCheck;

        /// <summary>
        /// Hair particles (negative radius) and particles wide enough to count as cloth, built once
        /// by Interact.
        /// </summary>
        int[] hairIdx, clothIdx;

        /// <summary>
        /// Links inside each group, built once by SolveLinks.
        /// </summary>
        Dictionary<int, (int a, int b, float rest)[]> groupLinks;
        /// <summary>
        /// Per collider, whether its bone name holds an arm-side part. Hair particles skip those
        /// colliders.
        /// </summary>
        bool[] armCollider;

        /// <summary>
        /// Sizes the per-particle arrays and splits each tip offset into a unit direction and a
        /// length. A zero-length offset gets direction down and length 0.
        /// </summary>
        void BuildPhysics()
        {
            int count = data.Particles.Length;
            px = new Vector3[count];
            pprev = new Vector3[count];
            restLocal = new Vector3[count];
            plen = new float[count];
            prot = new Quaternion[count];
            for (int i = 0; i < count; i++)
            {
                MiyabiData.Particle particle = data.Particles[i];
                restLocal[i] = particle.Tip - data.Bones[particle.Bone].Pos;
                plen[i] = restLocal[i].magnitude;
                restLocal[i] = plen[i] > 1e-6f ? restLocal[i] / plen[i] : Vector3.down;
            }

            groups = data.Particles
                         .Select((p, i) => (group: p.Group, index: i))
                         .GroupBy(x => x.group)
                         .OrderBy(g => g.Key)
                         .Select(g => g.Select(x => x.index).ToArray())
                         .ToArray();
        }

        /// <summary>
        /// Only marks the state stale. The next StepPhysics rebuilds the particles from the current
        /// pose.
        /// </summary>
        void ResetPhysics()
        {
            physicsReady = false;
            accumulator = 0;
        }

        /// <summary>
        /// Enforces each particle's constraints at world scale s. With pull, it moves toward its
        /// rest tip by Stiff. Then it clamps the angle from rest to Limit, measured in radians,
        /// sets the length, collides, and sets the length again. Example: Limit 0.5 and a 40° bend
        /// turn back to about 28.6° from rest.
        /// </summary>
        void Solve(int[] group, float s, bool pull)
        {
            foreach (int id in group)
            {
                MiyabiData.Particle particle = data.Particles[id];
                Vector3 head = Head(id);
                Quaternion twist = BaseRot(id);
                Vector3 rest = twist * restLocal[id];
                float len = plen[id] * s;

                if (pull) px[id] += (head + rest * len - px[id]) * Stiff(particle.Stiff);

                Vector3 dir = px[id] - head;
                if (dir.sqrMagnitude < 1e-12f) dir = rest;
                if (Vector3.Angle(rest, dir) * Mathf.Deg2Rad > particle.Limit)
                    dir = Vector3.RotateTowards(rest, dir, particle.Limit, 0);
                px[id] = head + dir.normalized * len;

                Collide(ref px[id], particle.Radius, s);

                // Collision can change the length, so it is put back on the direction the collider left.
                dir = px[id] - head;
                if (dir.sqrMagnitude < 1e-12f) dir = rest;
                px[id] = head + dir.normalized * len;

                prot[id] = Quaternion.FromToRotation(rest, dir) * twist;
            }
        }

        /// <summary>
        /// Decides whether this model is in character select: a scene named lobby, or a parent
        /// component whose type name starts with SurvivorMannequin. A true result sticks. A false
        /// one is checked again at most four times in all, a second apart, so a mannequin found
        /// later than that is missed.
        /// </summary>
        bool InMenu()
        {
            if (!menuKnown || (!menuPose && menuChecks < 4 && Time.unscaledTime >= nextMenuCheck))
            {
                menuKnown = true;
                nextMenuCheck = Time.unscaledTime + 1f;
                menuChecks++;
                string scene = gameObject.scene.name;
                bool inMenu = string.Equals(scene, "lobby", StringComparison.OrdinalIgnoreCase);
                if (!inMenu)
                    foreach (Component component in GetComponentsInParent<Component>(true))
                        if (component && component.GetType().Name.StartsWith("SurvivorMannequin", StringComparison.Ordinal))
                        {
                            inMenu = true;
                            break;
                        }

                if (inMenu && !menuPose)
                    Plugin.Log.LogInfo(
                        $"Miyabi in the character select on {name}, scale {transform.lossyScale.x:0.###}");
                menuPose = inMenu;
            }

            return menuPose;
        }

        /// <summary>
        /// Advances the simulation by whole fixed steps and writes the result into the bones. It
        /// resets to rest on the first run, after a teleport, or in the menu. Then it carries
        /// particles with the body, steps each group with links and constraints, and finally pushes
        /// hair out of cloth.
        /// </summary>
        void StepPhysics(float dt)
        {
            // Arrays are resized only when the particle count changes.
            if (animRot == null || animRot.Length != px.Length) animRot = new Quaternion[px.Length];
            if (headCache == null || headCache.Length != px.Length) headCache = new Vector3[px.Length];
            CacheColliders();
            // Read after posing and after the particle bones were set to identity, so each holds
            // the turn from the parent chain alone.
            for (int i = 0; i < px.Length; i++) animRot[i] = bones[data.Particles[i].Bone].rotation;

            // Only the x component is read. It turns rest lengths and radii into world units.
            float worldScale = root.transform.lossyScale.x;
            Vector3 rootPos = transform.position;
            Quaternion rootRot = transform.rotation;
            // A jump of more than five units (a teleport) starts the simulation again from the rest pose.
            bool reset = !physicsReady || InMenu() || (rootPos - lastRootPos).sqrMagnitude > 25f;
            // Example: Inertia 0.3 applies 70% of the body's move to each cloth particle, while
            // Inertia 1 leaves particles where they were. Hair uses HairLag instead, in the same
            // way.
            float inertia = 1f - Mathf.Clamp01(Plugin.Inertia.Value);
            if (!reset)
            {
                // Particles are carried along with the body; inertia and hair lag keep part of the old position.
                Quaternion delta = rootRot * Quaternion.Inverse(lastRootRot);
                float lag = 1f - Mathf.Clamp01(Plugin.HairLag.Value);
                for (int i = 0; i < px.Length; i++)
                {
                    float f = data.Particles[i].Radius < 0 ? lag : inertia;
                    // The old position relative to the last root is turned by the root's rotation
                    // change and placed at the new root. pprev moves the same way, so velocity is
                    // kept.
                    px[i] += (rootPos + delta * (px[i] - lastRootPos) - px[i]) * f;
                    pprev[i] += (rootPos + delta * (pprev[i] - lastRootPos) - pprev[i]) * f;
                }
            }
            lastRootPos = rootPos;
            lastRootRot = rootRot;

            int steps = 0;
            // A reset frame runs no steps.
            if (reset) accumulator = 0;
            UpdateRate();
            if (!reset)
            {
                // At most a few steps a frame, so a hitch cannot snap the hair.
                accumulator = Mathf.Min(accumulator + dt, Step * 3f);
                // Example: at 60 Hz and 20 fps (dt 0.05) the cap allows 0.05, which is three
                // steps. At 144 fps some frames run none and only constraints and writes happen.
                for (; accumulator >= Step && steps < 3; steps++) accumulator -= Step;
            }
            // World gravity, scaled per particle by Grav and by Step squared in the position
            // update.
            Vector3 gravity = new Vector3(0, -9.81f, 0);

            foreach (int[] group in groups)
            {
                // Root heads are cached per group just before that group moves, so they come from
                // the bones as posed this frame.
                CacheHeads(group);
                if (reset)
                {
                    // Each tip goes at its rest direction under the bone's current turn, at world
                    // length. pprev equal to px means zero velocity.
                    foreach (int id in group)
                    {
                        Quaternion q = BaseRot(id);
                        px[id] = Head(id) + q * restLocal[id] * (plen[id] * worldScale);
                        pprev[id] = px[id];
                        prot[id] = q;
                    }
                }

                for (int step = 0; step < steps; step++)
                {
                    // Position step from the last move, with drag kept per Stiff and Keep's rate
                    // rules, plus gravity.
                    foreach (int id in group)
                    {
                        MiyabiData.Particle particle = data.Particles[id];
                        Vector3 velocity = (px[id] - pprev[id]) * Keep(particle.Drag);
                        pprev[id] = px[id];
                        px[id] += velocity + gravity * (particle.Grav * Step * Step);
                    }

                    // Per step: pull and constraints, then two link passes. The pass without pull
                    // after the loop puts the constraints back once the links have moved
                    // particles.
                    Solve(group, worldScale, true);
                    for (int pass = 0; pass < 2; pass++) SolveLinks(group, worldScale);
                }
                Solve(group, worldScale, false);
                WriteGroup(group);
            }

            // Runs only on frames that stepped, with HairCloth on, and only when some hair was
            // pushed. Lengths are then restored and every group is written again.
            if (!reset && steps > 0 && Plugin.HairCloth.Value && Interact(worldScale))
                foreach (int[] group in groups)
                {
                    FixLengths(group, worldScale);
                    WriteGroup(group);
                }

            physicsReady = true;
        }

        /// <summary>
        /// Turns each particle's bone by the shortest rotation from the tip direction it has now to
        /// the simulated one. A zero-length result leaves the bone as it is.
        /// </summary>
        void WriteGroup(int[] group)
        {
            foreach (int id in group)
            {
                Transform bone = bones[data.Particles[id].Bone];
                Vector3 stale = bone.rotation * restLocal[id];
                Vector3 wanted = px[id] - Head(id);
                if (wanted.sqrMagnitude > 1e-10f) bone.rotation = Quaternion.FromToRotation(stale, wanted) * bone.rotation;
            }
        }

        /// <summary>
        /// Puts each particle back at its world rest length from its head. It does not clamp angles
        /// or collide.
        /// </summary>
        void FixLengths(int[] group, float s)
        {
            foreach (int id in group)
            {
                Vector3 head = Head(id), v = px[id] - head;
                if (v.sqrMagnitude >= 1e-12f) px[id] = head + v.normalized * (plen[id] * s);
            }
        }

        // Hair strands (negative radius) are pushed out of cloth particles wide enough to matter.
        bool Interact(float s)
        {
            // Hair is a negative radius and cloth a radius of at least PalmDepth. Particles in
            // between take no part.
            if (hairIdx == null)
            {
                List<int> strands = new List<int>(), cloth = new List<int>();
                for (int i = 0; i < data.Particles.Length; i++)
                {
                    float r = data.Particles[i].Radius;
                    if (r < 0) strands.Add(i);
                    else if (r >= PalmDepth)
                        cloth.Add(i);
                }

                hairIdx = strands.ToArray();
                clothIdx = cloth.ToArray();
            }

            bool any = false;
            for (int pass = 0; pass < 2; pass++)
                foreach (int h in hairIdx)
                {
                    // Hair counts at 80% of its radius here.
                    float hairR = -data.Particles[h].Radius * s * 0.8f;
                    Vector3 hairHead = Head(h);
                    foreach (int c in clothIdx)
                    {
                        float clothR = data.Particles[c].Radius * s;
                        Vector3 clothHead = Head(c);
                        Vector3 hairMid = (hairHead + px[h]) * 0.5f;
                        Vector3 clothMid = (clothHead + px[c]) * 0.5f;
                        float reach = (plen[h] + plen[c]) * 0.5f * s + hairR + clothR;
                        // Quick reject: the midpoints are farther apart than both half-lengths
                        // plus both radii.
                        if ((hairMid - clothMid).sqrMagnitude > reach * reach) continue;
                        ClosestSegments(hairHead, px[h], clothHead, px[c], out float hairT, out float clothT);
                        Vector3 hairPoint = Vector3.LerpUnclamped(hairHead, px[h], hairT);
                        Vector3 clothPoint = Vector3.LerpUnclamped(clothHead, px[c], clothT);
                        Vector3 apart = hairPoint - clothPoint;
                        float d = apart.magnitude;
                        float radii = hairR + clothR;
                        if (d >= radii || d < 1e-6f) continue;
                        // surf is the full overlap along the separating direction. Example: radii
                        // 0.5 and d 0.3 give a push of length 0.2.
                        Vector3 surf = apart * ((radii - d) / d);
                        // Hair takes 60% and cloth 40%, each scaled by the contact's place along
                        // the segment with a floor of 0.25. Example: surf of length 0.2, hairT 1
                        // and clothT 0.1 give pushes of 0.12 and 0.02.
                        Vector3 hairPush = surf * (0.6f * Mathf.Max(hairT, PalmDepth));
                        Vector3 clothPush = surf * (0.4f * Mathf.Max(clothT, PalmDepth));
                        px[h] += hairPush;
                        // pprev moves with px, so the push adds no velocity.
                        pprev[h] += hairPush;
                        px[c] -= clothPush;
                        pprev[c] -= clothPush;
                        any = true;
                    }
                }
            return any;
        }

        /// <summary>
        /// Finds the closest points between segments p1–q1 and p2–q2, as fractions s and t in [0,
        /// 1]. Near-zero segments count as points, and near-parallel ones take s = 0. Example:
        /// x-axis and y-axis segments of length 2 crossing at their midpoints give s = t = 0.5.
        /// </summary>
        static void ClosestSegments(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s, out float t)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            if (a < 1e-10f && e < 1e-10f)
            {
                s = t = 0;
                return;
            }

            if (a < 1e-10f)
            {
                s = 0;
                t = Mathf.Clamp01(f / e);
                return;
            }

            float c = Vector3.Dot(d1, r);
            if (e < 1e-10f)
            {
                t = 0;
                s = Mathf.Clamp01(-c / a);
                return;
            }

            float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
            s = denom > 1e-10f ? Mathf.Clamp01((b * f - c * e) / denom) : 0;
            t = (b * s + f) / e;
            if (t < 0)
            {
                t = 0;
                s = Mathf.Clamp01(-c / a);
            }
            else if (t > 1)
            {
                t = 1;
                s = Mathf.Clamp01((b - c) / a);
            }
        }

        // Distance links between particles of the same group, half the error taken off each end.
        void SolveLinks(int[] group, float s)
        {
            // Links are kept only when both ends belong to the same group, and they are built once
            // for all groups.
            if (groupLinks == null)
            {
                groupLinks = new Dictionary<int, (int a, int b, float rest)[]>();
                foreach (int g in data.Particles.Select(p => p.Group).Distinct())
                    groupLinks[g] = data.Links
                                        .Where(l => data.Particles[l.Item1].Group == g && data.Particles[l.Item2].Group == g)
                                        .ToArray();
            }

            if (!groupLinks.TryGetValue(data.Particles[group[0]].Group, out var links) || links.Length == 0) return;
            foreach ((int linkA, int linkB, float restLen) in links)
            {
                Vector3 d = px[linkB] - px[linkA];
                float dist = d.magnitude, rest = restLen * s;
                if (dist >= 1e-6f)
                {
                    // Each end takes half the error. Example: distance 1.2 against rest 1.0 moves
                    // each end 0.1 toward the other. Coincident ends are skipped.
                    Vector3 push = d * (0.5f * (dist - rest) / dist);
                    px[linkA] += push;
                    px[linkB] -= push;
                }
            }
        }

        // Pushes a particle out of the capsule colliders. Hair ignores the arm colliders.
        void Collide(ref Vector3 x, float radius, float s)
        {
            // Arm colliders are found once by bone name parts.
            if (armCollider == null)
            {
                armCollider = new bool[data.Colliders.Length];
                for (int i = 0; i < armCollider.Length; i++)
                {
                    string boneName = data.Bones[data.Colliders[i].Bone].Name;
                    armCollider[i] = boneName.Contains("腕") || boneName.Contains("ひじ") || boneName.Contains("手首") ||
                                     boneName.Contains("肩");
                }
            }

            // A negative radius marks hair. Its size is the absolute value times world scale.
            bool hair = radius < 0;
            radius = Mathf.Abs(radius) * s;
            for (int i = 0; i < data.Colliders.Length; i++)
            {
                if (hair && armCollider[i]) continue;
                MiyabiData.Collider c = data.Colliders[i];
                Vector3 a = colA[i];
                Vector3 ab = colB[i] - a;
                // Closest point on the capsule axis, clamped to its ends. A zero-length axis
                // counts as its first end.
                float t = ab.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(x - a, ab) / ab.sqrMagnitude) : 0;
                Vector3 closest = a + ab * t;
                Vector3 away = x - closest;
                float reach = c.Radius * s + radius;
                float d = away.magnitude;
                // Pushes out to the surface along the same direction. Example: collider radius 0.1
                // and particle radius 0.05 push a point 0.1 from the axis out to 0.15. A point on
                // the axis stays put.
                if (d < reach && d > 1e-6f) x = closest + away * (reach / d);
            }
        }

        /// <summary>
        /// Collider ends go to world space once per StepPhysics, from bones as posed before any
        /// group is written back.
        /// </summary>
        void CacheColliders()
        {
            int colliders = data.Colliders.Length;
            if (colA == null || colA.Length != colliders)
            {
                colA = new Vector3[colliders];
                colB = new Vector3[colliders];
            }

            for (int i = 0; i < colliders; i++)
            {
                MiyabiData.Collider c = data.Colliders[i];
                Transform bone = bones[c.Bone];
                colA[i] = bone.TransformPoint(c.A);
                colB[i] = bone.TransformPoint(c.B);
            }
        }

        /// <summary>
        /// A root particle's head is its bone's cached world position. A child's head is its parent
        /// particle's current position.
        /// </summary>
        Vector3 Head(int i)
        {
            MiyabiData.Particle particle = data.Particles[i];
            return particle.Parent < 0 ? headCache[i] : px[particle.Parent];
        }

        // Caching from an already simulated parent would feed its current, not its start-of-frame, position in.
        void CacheHeads(int[] group)
        {
            foreach (int id in group)
            {
                MiyabiData.Particle particle = data.Particles[id];
                if (particle.Parent < 0) headCache[id] = bones[particle.Bone].position;
            }
        }

        /// <summary>
        /// The particle's bone rotation captured before simulating. Solve and reset use it as the
        /// rest turn.
        /// </summary>
        Quaternion BaseRot(int i) => animRot[i];
    }
}
