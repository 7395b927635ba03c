// The example host: does what BepInEx and the game do for the plug-in, and no more. It adds
// Plugin to a GameObject kept across scenes, as BepInEx does, then reads commands from standard
// input, one a line, and echoes each with what it caused, log lines included.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Merc;
using EntityStates.Merc.Weapon;
using MiyabiMercenary;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

internal static class Program
{
    /// <summary>
    /// The stage command sets player and enemy and clears display; the lobby command sets display
    /// and clears the other two. A command that needs one of these throws while it is null.
    /// </summary>
    internal static GameObject player, enemy, display;

    // The model the commands act on: the player's on the stage, the display's in the lobby.
    internal static Transform Model => display ? display.GetComponentInChildren<ModelSkinController>(true).transform
        : player ? player.GetComponent<ModelLocator>().modelTransform : null;

    /// <summary>
    /// Main adds it to the log listeners, so every log line the plug-in writes is printed,
    /// indented, under the command that caused it.
    /// </summary>
    sealed class Echo : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) => Console.WriteLine("  " + e);
    }

    static void Main()
    {
        // With the invariant culture, every number written by string interpolation uses a dot as
        // the decimal sign, whatever the machine's locale is.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // The listener is registered before Start so that anything Plugin logs while it starts up
        // is echoed as well.
        BepInEx.Logging.Logger.Listeners.Add(new Echo());
        Start();
        // This is built the same way the base class builds the plug-in's config path, from
        // Paths.ConfigPath and the GUID.
        Console.WriteLine("Config: " + Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg"));
        string line;
        // The loop runs until standard input ends, because ReadLine returns null at the end of
        // input.
        while ((line = Console.ReadLine()) != null)
            Run(line);
    }

    // BepInEx's part: the plug-in on a manager object that outlives every scene.
    internal static void Start()
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
    }

    internal static void Run(string line)
    {
        // RemoveEmptyEntries drops repeated spaces, so a blank or all-space line gives no words
        // and is skipped without an echo.
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        Console.WriteLine("> " + line);
        // Any exception is printed as an error and the loop goes on. A missing argument, a bad
        // number or a command used before stage or lobby all end here.
        try { Run(a); }
        catch (Exception e) { Console.WriteLine("  error: " + e.Message); }
    }

    /// <summary>
    /// The parse uses the invariant culture, so "0.5" reads as one half whatever CurrentCulture is.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// The load blocks until the asset is ready. Unlike Plugin.LoadAsset, it lets a failure throw,
    /// and Run reports it.
    /// </summary>
    static T Load<T>(string key) where T : Object => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

    static void Run(string[] a)
    {
        switch (a[0])
        {
            case "stage":
                SceneManager.LoadScene("stage");
                // The box is 1 unit high and centred 0.5 below the origin, so its top face is at y
                // 0, where the player is placed.
                var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
                ground.transform.position = new Vector3(0, -0.5f, 0);
                ground.AddComponent<BoxCollider>().size = new Vector3(20, 1, 20);
                var rig = new GameObject("CameraRig") { tag = "MainCamera" };
                rig.transform.position = new Vector3(0, 2, -6);
                rig.AddComponent<CameraRigController>().sceneCam = rig.AddComponent<Camera>();
                player = Object.Instantiate(Load<GameObject>("RoR2/Base/Merc/MercBody.prefab"), Vector3.zero, Quaternion.identity);
                // The enemy stands 2.5 units along +z and is turned 180 degrees, so it faces back
                // toward the player at the origin.
                enemy = Object.Instantiate(Load<GameObject>("RoR2/Base/Beetle/BeetleBody.prefab"), new Vector3(0, 0, 2.5f), Quaternion.Euler(0, 180, 0));
                // Clearing display makes Model return the player's model.
                display = null;
                Console.WriteLine($"  ground 20x20 at y 0, {player.name} at {player.transform.position}, {enemy.name} at {enemy.transform.position}");
                break;
            case "lobby":
                SceneManager.LoadScene("lobby");
                var slot = new GameObject("SurvivorMannequinSlot");
                slot.AddComponent<SurvivorMannequinSlotController>();
                display = Object.Instantiate(Load<GameObject>("RoR2/Base/Merc/MercDisplay.prefab"), slot.transform);
                // Clearing these makes Model return the display's model; move, turn, skill and
                // expose then throw.
                player = enemy = null;
                Console.WriteLine($"  {display.name} on {slot.name}");
                break;
            case "skin":
                // ApplySkin also runs the plug-in's postfix, which passes the index on to
                // MiyabiModel. The printed name is read back from the controller's current index.
                ModelSkinController skins = Model.GetComponent<ModelSkinController>();
                skins.ApplySkin(int.Parse(a[1]));
                Console.WriteLine($"  skin {skins.currentSkinIndex}: {skins.skins[skins.currentSkinIndex].name}");
                break;
            case "frames":
                // Each step advances the engine by 1/60 s, so "frames 60" advances one second. A
                // count of zero or less does nothing.
                for (int i = int.Parse(a[1]); i > 0; i--) Engine.Frame(1f / 60f);
                Console.WriteLine($"  time {Time.time:0.000} s");
                break;
            case "move":
                // The three numbers are an offset added to the position, not a place to move to.
                player.transform.position += new Vector3(F(a[1]), F(a[2]), F(a[3]));
                Console.WriteLine($"  {player.name} at {player.transform.position}");
                break;
            case "turn":
                // Multiplying on the left turns about world up, on top of the current facing. For
                // example, "turn 90" while facing +z gives a forward of about (1, 0, 0).
                player.transform.rotation = Quaternion.Euler(0, F(a[1]), 0) * player.transform.rotation;
                Console.WriteLine($"  {player.name} facing {player.transform.forward}");
                break;
            case "bone":
                // First throws when no transform under the model has that name, and Run reports
                // it. The angles are local, so they are relative to the bone's parent.
                Transform bone = Model.GetComponentsInChildren<Transform>(true).First(t => t.name == a[1]);
                bone.localEulerAngles = new Vector3(F(a[2]), F(a[3]), F(a[4]));
                Console.WriteLine($"  {bone.name} local angles {bone.localEulerAngles}");
                break;
            case "item":
                // This builds a fake item display: an ItemDisplay with a child that holds a mesh,
                // a renderer and a light. Show counts it in its item renderers line, and because
                // it sits under an ItemDisplay, VfxHider leaves its light alone.
                var item = new GameObject("DisplayBehemoth");
                item.AddComponent<ItemDisplay>();
                // Passing false keeps the local position at zero, so the item sits right on the
                // chest bone.
                item.transform.SetParent(Model.GetComponentsInChildren<Transform>(true).First(t => t.name == "chest"), false);
                var part = new GameObject("mdlBehemoth");
                part.transform.SetParent(item.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "mdlBehemothMesh" };
                part.AddComponent<MeshRenderer>();
                part.AddComponent<Light>();
                Console.WriteLine("  item display DisplayBehemoth on the chest");
                break;
            case "skill":
                Skill(a[1]);
                break;
            case "expose":
                CharacterBody target = enemy.GetComponent<CharacterBody>();
                // Any second word other than "on" removes the buff.
                if (a[1] == "on") target.AddBuff(RoR2Content.Buffs.MercExpose);
                else target.RemoveBuff(RoR2Content.Buffs.MercExpose);
                Console.WriteLine($"  {enemy.name} exposed: {target.HasBuff(RoR2Content.Buffs.MercExpose)}");
                break;
            case "set":
                Plugin plugin = Object.FindObjectsOfType<Plugin>()[0];
                // The key is matched ignoring case across every section, so "set sizemultiplier
                // 1.5" finds [Model] SizeMultiplier. If two sections share a key name, the first
                // match wins.
                var key = plugin.Config.Keys.First(k => string.Equals(k.Key, a[1], StringComparison.OrdinalIgnoreCase));
                // The printed value is read back from the entry, so a value that failed to convert
                // shows the old setting.
                plugin.Config[key].SetSerializedValue(a[2]);
                Console.WriteLine($"  [{key.Section}] {key.Key} = {plugin.Config[key].GetSerializedValue()}");
                break;
            case "show":
                Show();
                break;
            default:
                Console.WriteLine("  commands: stage, lobby, skin N, frames N, move X Y Z, turn DEG, bone NAME X Y Z, item, " +
                                  "skill slash1|slash2|slash3|whirlwind|uppercut|dash|focus|evis|throw, expose on|off, set KEY VALUE, show");
                break;
        }
    }

    /// <summary>
    /// Maps a skill name to the state machine that runs it and a new state for that machine; the
    /// three slashes are the same state type with step 0, 1 and 2. An unknown name throws, and Run
    /// reports it.
    /// </summary>
    static void Skill(string name)
    {
        (string machine, EntityState state) = name switch
        {
            "slash1" => ("Weapon", (EntityState)new GroundLight2 { step = 0 }),
            "slash2" => ("Weapon", new GroundLight2 { step = 1 }),
            "slash3" => ("Weapon", new GroundLight2 { step = 2 }),
            "whirlwind" => ("Weapon", new WhirlwindBase()),
            "uppercut" => ("Weapon", new Uppercut()),
            "dash" => ("Body", new Assaulter2()),
            "focus" => ("Body", new FocusedAssaultDash()),
            "evis" => ("Body", new EvisDash()),
            "throw" => ("Weapon", new ThrowEvisProjectile()),
            _ => throw new ArgumentException("unknown skill " + name),
        };
        // The state is only handed to the machine here, so run frames afterwards before using show
        // to see what it caused.
        EntityStateMachine.FindByCustomName(player, machine).SetNextState(state);
        Console.WriteLine($"  {machine} machine: next state {state.GetType().Name}");
    }

    /// <summary>
    /// Prints two decimals per axis, for example (0.00, 1.25, -0.50).
    /// </summary>
    static string P(Vector3 v) => $"({v.x:0.00}, {v.y:0.00}, {v.z:0.00})";

    /// <summary>
    /// Prints, in order: the skin, the vanilla meshes, her bones beside the vanilla ones, her
    /// parts, the portrait, the hidden item and sword effects, and then every effect, projectile
    /// ghost, eye mark and ghost found in the scene.
    /// </summary>
    static void Show()
    {
        Transform model = Model;
        // Model is null before stage or lobby; this is the one command that handles that case
        // without throwing.
        if (!model) { Console.WriteLine("  nothing on stage"); return; }
        Transform[] all = model.GetComponentsInChildren<Transform>(true);
        // Named looks up an exact name among all transforms under the model, inactive ones
        // included, and returns null when none matches.
        Transform Named(string n) => all.FirstOrDefault(t => t.name == n);
        ModelSkinController skins = model.GetComponent<ModelSkinController>();
        Transform kid = Named("MiyabiKid");
        // A current index below zero means no skin has been applied, and it prints as "none".
        Console.WriteLine($"  skin {skins.currentSkinIndex} ({(skins.currentSkinIndex >= 0 ? skins.skins[skins.currentSkinIndex].name : "none")}), " +
                          $"Miyabi {(kid && kid.gameObject.activeInHierarchy ? "shown" : "not shown")}");
        foreach (CharacterModel.RendererInfo info in model.GetComponent<CharacterModel>().baseRendererInfos)
            Console.WriteLine($"  vanilla {info.renderer.name}: mesh {(info.renderer as SkinnedMeshRenderer)?.sharedMesh?.name}");
        if (kid && kid.gameObject.activeInHierarchy)
        {
            // Each pair holds one of her bones and the vanilla bone it is compared with. Pairs
            // whose vanilla name is null print only her bone.
            foreach ((string miyabi, string vanilla) in new[] { ("下半身", "pelvis"), ("頭", "head"), ("左ひじ", "lower_arm.l"), ("右ひじ", "lower_arm.r"),
                         ("左手首", "hand.l"), ("右手首", "hand.r"), ("左足首", "foot.l"), ("右足首", "foot.r"), ("髪A3", null), ("Q_0_0_1", null) })
                Console.WriteLine($"  bone {miyabi} at {P(Named(miyabi).position)}" + (vanilla != null ? $", vanilla {vanilla} at {P(Named(vanilla).position)}" : ""));
            foreach (string part in new[] { "MiyabiKatana", "MiyabiScabbard", "MiyabiChair" })
            {
                Transform t = Named(part);
                // A part counts as visible only when it is active in the hierarchy and its
                // MeshRenderer is enabled.
                if (t) Console.WriteLine($"  {part} under {t.parent.name} at {P(t.position)}, {(t.gameObject.activeInHierarchy && t.GetComponent<MeshRenderer>().enabled ? "visible" : "hidden")}");
            }
        }
        CharacterBody body = model.GetComponent<CharacterModel>().body;
        // The portrait line is skipped when the model has no body.
        if (body) Console.WriteLine($"  portrait {body.portraitIcon?.name}");
        // A renderer counts as hidden when forceRenderingOff is set. The count covers every
        // renderer under any ItemDisplay, including the one the item command adds.
        Renderer[] items = model.GetComponentsInChildren<ItemDisplay>(true).SelectMany(d => d.GetComponentsInChildren<Renderer>(true)).ToArray();
        Console.WriteLine($"  item renderers hidden {items.Count(r => r.forceRenderingOff)} of {items.Length}");
        Transform sword = Named("SwordBase");
        // Show expects a SwordBase bone; without one, this line throws.
        Renderer[] fx = sword.GetComponentsInChildren<Renderer>(true);
        Light[] lights = sword.GetComponentsInChildren<Light>(true);
        Console.WriteLine($"  sword effects hidden {fx.Count(r => r.forceRenderingOff)} of {fx.Length}, lights off {lights.Count(l => !l.enabled)} of {lights.Length}");
        Transform frost = Named("MiyabiFx");
        if (frost)
            Console.WriteLine("  particles " + string.Join(", ", frost.GetComponentsInChildren<ParticleSystem>(true).Select(p => $"{p.name} {p.particleCount}")));
        // For each effect, lists its distinct material names, then the count and position of any
        // MiyabiHitCrack particle system under it.
        foreach (EffectComponent effect in Object.FindObjectsOfType<EffectComponent>())
            Console.WriteLine($"  effect {effect.name} at {P(effect.transform.position)}: " + string.Join(", ", effect.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials).Where(m => m).Select(m => m.name).Distinct()) +
                string.Join("", effect.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.name == "MiyabiHitCrack").Select(p => $", crack {p.particleCount} at {P(p.transform.position)}")));
        foreach (ProjectileGhostController ghost in Object.FindObjectsOfType<ProjectileGhostController>())
            Console.WriteLine($"  projectile ghost {ghost.name}: " + string.Join(", ", ghost.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m).Select(m => m.name).Distinct()));
        foreach (MiyabiEyeMark mark in Object.FindObjectsOfType<MiyabiEyeMark>())
        {
            Transform eye = mark.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "MiyabiEye");
            // Marks without a MiyabiEye child are skipped.
            if (!eye) continue;
            var block = new MaterialPropertyBlock();
            // The alpha is read from the renderer's property block, not from its material.
            eye.GetComponent<Renderer>().GetPropertyBlock(block);
            Console.WriteLine($"  eye mark on {mark.name}: scale {eye.localScale.x:0.00}, alpha {block.GetColor("_TintColor").a:0.00}, " +
                              $"stock renderers hidden {mark.GetComponentsInChildren<Renderer>(true).Count(r => r.forceRenderingOff)}");
        }
        foreach (MiyabiGhost g in Object.FindObjectsOfType<MiyabiGhost>())
        {
            Transform aura = g.transform.Find("Aura");
            // The rim alpha range is the lowest and highest alpha among the aura mesh's vertex
            // colours, or 0..0 when the mesh has none.
            Color32[] rim = aura.GetComponent<MeshFilter>().sharedMesh.colors32;
            // Her head bone is needed for the offset; if it is missing, the position read below
            // throws.
            Transform head = Named("頭");
            Console.WriteLine($"  ghost at {P(g.transform.position)}, {P(g.transform.position - head.position)} from her head, " +
                              $"{(aura.GetComponent<Renderer>().enabled ? "visible" : "hidden")}, rim alpha {(rim.Length > 0 ? rim.Min(c => c.a) : 0)}..{(rim.Length > 0 ? rim.Max(c => c.a) : 0)}");
        }
    }
}
