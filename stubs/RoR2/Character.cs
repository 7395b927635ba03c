// Stand-in for the game's (RoR2's) character components: our own plain code written from the
// plug-in's calls, not the game's.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public class BuffDef : ScriptableObject { }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef MercExpose = Def("bdMercExpose");

            static BuffDef Def(string name)
            {
                var buff = ScriptableObject.CreateInstance<BuffDef>();
                buff.name = name;
                return buff;
            }
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public Texture portraitIcon;
        public float coreHeight = 1f; // stand-in: the chest's height above the body's origin
        readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        TemporaryVisualEffect mercExposeEffectInstance;

        public ModelLocator modelLocator { get; private set; }
        public Vector3 corePosition => transform.position + Vector3.up * coreHeight;

        void Awake() => modelLocator = GetComponent<ModelLocator>();

        public bool HasBuff(BuffDef buffDef) => buffDef && buffs.TryGetValue(buffDef, out int n) && n > 0;

        /// <summary>
        /// This stub counts the buff with no network check. In the game, AddBuff has an effect only
        /// where the network server is active, and logs a warning otherwise.
        /// </summary>
        public void AddBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            buffs.TryGetValue(buffDef, out int n);
            buffs[buffDef] = n + 1;
            if (n == 0) UpdateAllTemporaryVisualEffects();
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (!buffDef || !buffs.TryGetValue(buffDef, out int n) || n == 0) return;
            buffs[buffDef] = n - 1;
            if (n == 1) UpdateAllTemporaryVisualEffects();
        }

        /// <summary>
        /// Only the Expose indicator is kept up to date here. The game's CharacterBody updates
        /// indicators for many buffs in this call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateAllTemporaryVisualEffects() =>
            UpdateSingle(ref mercExposeEffectInstance, "RoR2/Base/Merc/MercExposeEffect.prefab", HasBuff(RoR2Content.Buffs.MercExpose));

        // Makes the indicator under the body while wanted, sends it to its exit when not.
        void UpdateSingle(ref TemporaryVisualEffect instance, string key, bool wanted)
        {
            if (wanted && !instance)
            {
                GameObject prefab = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
                instance = Instantiate(prefab, transform).GetComponent<TemporaryVisualEffect>();
                instance.parentTransform = transform;
                instance.transform.localPosition = Vector3.up * coreHeight;
            }
            else if (!wanted && instance)
            {
                instance.visualState = TemporaryVisualEffect.VisualState.Exit;
                instance = null;
            }
        }
    }

    public class TemporaryVisualEffect : MonoBehaviour
    {
        public enum VisualState { Enter, Exit }

        public Transform visualTransform;
        public Transform parentTransform;
        public VisualState visualState;
        bool leaving;

        void Update()
        {
            if (parentTransform && transform.parent != parentTransform) transform.position = parentTransform.position;
            if (visualState == VisualState.Exit && !leaving)
            {
                leaving = true;
                Destroy(gameObject, 0.3f);
            }
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        [SerializeField] SkinnedMeshRenderer mainSkinnedMeshRenderer;
        int invisibilityCount;

        internal SkinnedMeshRenderer MainRenderer { set => mainSkinnedMeshRenderer = value; }
        /// <summary>
        /// Raising this count changes no renderer in this stub. The game's CharacterModel gives the
        /// model a cloaked look while its invisibility count is above zero.
        /// </summary>
        internal int Invisibility { get => invisibilityCount; set => invisibilityCount = value; }
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDef[] baseSkins = new SkinDef[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObject rootObject;
        public string nameToken;

        // Base skins first, then this skin's materials onto the model's renderers.
        internal void Apply(GameObject model)
        {
            // Only materials and shadow casting modes are applied here. The game's SkinDef also
            // replaces meshes and turns objects on or off.
            foreach (SkinDef skin in baseSkins ?? new SkinDef[0])
                if (skin && skin != this) skin.Apply(model);
            CharacterModel cm = model.GetComponent<CharacterModel>();
            foreach (CharacterModel.RendererInfo info in rendererInfos ?? new CharacterModel.RendererInfo[0])
            {
                Renderer r = Resolve(info.renderer, model.transform);
                if (!r) continue;
                if (info.defaultMaterial) r.sharedMaterial = info.defaultMaterial;
                r.shadowCastingMode = info.defaultShadowCastingMode;
                if (cm && cm.baseRendererInfos != null)
                    for (int i = 0; i < cm.baseRendererInfos.Length; i++)
                        if (cm.baseRendererInfos[i].renderer == r)
                        {
                            CharacterModel.RendererInfo applied = info;
                            applied.renderer = r;
                            cm.baseRendererInfos[i] = applied;
                        }
            }
        }

        // A renderer named under rootObject (the prefab) is found by its path under the model being dressed.
        Renderer Resolve(Renderer r, Transform model)
        {
            if (!r || r.transform.IsChildOf(model)) return r;
            if (!rootObject || !r.transform.IsChildOf(rootObject.transform)) return null;
            var path = new List<string>();
            for (Transform t = r.transform; t != rootObject.transform; t = t.parent) path.Insert(0, t.name);
            Transform found = path.Count == 0 ? model : model.Find(string.Join("/", path));
            return found ? found.GetComponent(r.GetType()) as Renderer : null;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        public int currentSkinIndex { get; private set; } = -1;

        void Start()
        {
            if (currentSkinIndex < 0 && skins != null && skins.Length > 0) ApplySkin(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            currentSkinIndex = skinIndex;
            skins[skinIndex].Apply(gameObject);
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public int Count => transformPairs.Length;
        public int FindChildIndex(string childName) => Array.FindIndex(transformPairs, p => p.name == childName);
        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < Count ? transformPairs[childIndex].transform : null;
        public string FindChildName(int childIndex) => childIndex >= 0 && childIndex < Count ? transformPairs[childIndex].name : null;
    }

    public class ItemDisplay : MonoBehaviour { }

    // Marks the character select's display slot; the plug-in only looks for its type name.
    public class SurvivorMannequinSlotController : MonoBehaviour { }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();

        public Camera sceneCam;

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;

        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
    }
}
