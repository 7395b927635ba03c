/*
 * Sets the plug-in up once, when BepInEx runs Awake. It binds the settings into static entries
 * that other classes read, installs the Harmony hooks, and gives the Mercenary's body and display
 * prefabs a MiyabiModel and one extra SkinDef built from their first skin. A postfix on
 * ModelSkinController.ApplySkin passes each chosen skin index on to the MiyabiModel on the same
 * object. Log is assigned before anything else in Awake because LoadAsset reports its failures
 * through it.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace MiyabiMercenary
{
    // the start: BepInEx adds this to its manager object. it binds the settings,
    // installs the hooks and hands the Miyabi skin and MiyabiModel to the
    // Mercenary's body and character select prefabs
    [BepInPlugin(GUID, "MiyabiMercenary", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string GUID = "miyabi.mercenary";

        internal static ManualLogSource Log;
        // the assets folder beside the plugin's dll
        internal static string AssetsDir;
        internal static SkinDef Skin;

        /// <summary>
        /// These are static so other classes read the settings directly; Awake is their only
        /// assignment, so each stays null until the plug-in has woken.
        /// </summary>
        internal static ConfigEntry<bool> Katana, Scabbard, SheatheWhenIdle, MenuPose, MenuChair, Portrait, HideItems, HideVfx,
            Physics, HairCloth, FrostVfx, EyeMark, Ghost, DebugLog;
        internal static ConfigEntry<float> SizeMultiplier, PhysicsRate, Inertia, HairLag;

        private void Awake()
        {
            Log = Logger;
            // Info.Location is the path of the plug-in's dll, so a dll at X/MiyabiMercenary.dll
            // gives the folder X/assets.
            AssetsDir = Path.Combine(Path.GetDirectoryName(Info.Location), "assets");

            Katana = Config.Bind("Model", "Katana", true, "Her katana, drawn in the right hand while a skill runs");
            Scabbard = Config.Bind("Model", "Scabbard", true, "The scabbard on her hip");
            SheatheWhenIdle = Config.Bind("Model", "SheatheWhenIdle", true, "Sheathe the katana 0.4 s after the last skill");
            SizeMultiplier = Config.Bind("Model", "SizeMultiplier", 1f, "Her size, on top of the Mercenary's leg length");
            Portrait = Config.Bind("Model", "Portrait", true, "Her portrait in place of the Mercenary's while worn");
            HideItems = Config.Bind("Model", "HideItems", true, "Hide item displays on the model while worn");
            HideVfx = Config.Bind("Model", "HideVfx", true, "Hide the vanilla effects on the model while worn");
            MenuPose = Config.Bind("Menu", "MenuPose", true, "Her own pose in the character select");
            MenuChair = Config.Bind("Menu", "MenuChair", true, "Seated on her chair in the character select");
            Physics = Config.Bind("Physics", "Physics", true, "Hair and cloth physics");
            PhysicsRate = Config.Bind("Physics", "PhysicsRate", 60f, "Physics steps per second (15 to 120)");
            Inertia = Config.Bind("Physics", "Inertia", 0.5f, "How much cloth lags behind the body's moves and turns (0 to 1)");
            HairLag = Config.Bind("Physics", "HairLag", 0.5f, "How much hair lags behind the body's moves and turns (0 to 1)");
            HairCloth = Config.Bind("Physics", "HairCloth", true, "Hair pushed out of the cloth");
            FrostVfx = Config.Bind("Effects", "FrostVfx", true, "Frost versions of the Mercenary's skill effects");
            EyeMark = Config.Bind("Effects", "EyeMark", true, "An eye mark on Exposed enemies");
            Ghost = Config.Bind("Effects", "Ghost", true, "The small ghost beside her head");
            DebugLog = Config.Bind("Debug", "DebugLog", false, "Log the Mercenary rig when she is built");

            Harmony harmony = new Harmony(GUID);
            MiyabiFxHooks.Install(harmony);
            MiyabiEyeMark.Install(harmony);
            // The patch is applied by hand to a named method of this class. Harmony runs the
            // postfix after every ApplySkin call and fills __instance and skinIndex by their
            // parameter names.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ModelSkinController), nameof(ModelSkinController.ApplySkin)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterApplySkin)));
            MiyabiFxAssets.Prepare();

            // The same steps run for the in-game body and for its character select display, so
            // both carry the component and the skin.
            foreach (string key in new[] { "RoR2/Base/Merc/MercBody.prefab", "RoR2/Base/Merc/MercDisplay.prefab" })
            {
                GameObject prefab = LoadAsset<GameObject>(key);
                // A prefab that failed to load gives null, and so does a prefab without a skin
                // controller; the check below logs either case and moves on to the next key.
                ModelSkinController skins = prefab ? prefab.GetComponentInChildren<ModelSkinController>(true) : null;
                if (!skins || skins.skins == null || skins.skins.Length == 0)
                {
                    Log.LogError("No Mercenary skins on " + key);
                    continue;
                }
                // The check keeps a second pass over the same prefab from adding a second
                // component.
                if (!skins.GetComponent<MiyabiModel>())
                    skins.gameObject.AddComponent<MiyabiModel>();
                // Made once, from the first default skin, and shared by the body and the display.
                if (!Skin)
                    Skin = MakeSkin(skins.skins[0]);
                // Appending keeps every vanilla index where it was, so the new skin's index is the
                // old length: four vanilla skins make it skin 4, which is the index the log line
                // reports. Contains stops a second append of the shared skin.
                if (!skins.skins.Contains(Skin))
                    skins.skins = skins.skins.Append(Skin).ToArray();
                Log.LogInfo("Miyabi skin added to " + prefab.name + " as skin " + Array.IndexOf(skins.skins, Skin));
            }
        }

        private static SkinDef MakeSkin(SkinDef vanilla)
        {
            // The skin lists the default as its base and reuses the default's root object and the
            // same rendererInfos array, not a copy of it.
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinMercMiyabi";
            skin.nameToken = "MERC_SKIN_MIYABI_NAME";
            skin.baseSkins = new[] { vanilla };
            skin.rootObject = vanilla.rootObject;
            skin.rendererInfos = vanilla.rendererInfos;
            return skin;
        }

        // The model picks the skin up in its next LateUpdate.
        private static void AfterApplySkin(ModelSkinController __instance, int skinIndex)
        {
            // Skin controllers without a MiyabiModel are ignored here.
            MiyabiModel model = __instance.GetComponent<MiyabiModel>();
            if (model)
                model.SkinRequested(skinIndex);
        }

        internal static T LoadAsset<T>(string key) where T : UnityEngine.Object
        {
            // WaitForCompletion blocks until the load ends. A failed load is logged and returns
            // null, which Awake then treats as a missing prefab.
            try
            {
                return Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
            }
            catch (Exception e)
            {
                Log.LogError("Could not load " + key + ": " + e.Message);
                return null;
            }
        }
    }
}
