/*
 * These tests drive the plug-in through Program.Run command lines such as stage, lobby, skin,
 * frames, skill, move and set. After each run they check the scene Program built: bones found by
 * name under Program.Model, spawned effect names, log lines and the config file. All state lives
 * in the static world that World sets up. A test that points Plugin.AssetsDir at an altered folder
 * or clears a static flag therefore puts it back in a finally block for the tests after it. The
 * World constructor returns every setting to its default, so a test sets only what it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

namespace MiyabiMercenary.Tests
{
    // One test a job of the plug-in, each run through the example host's commands.
    public sealed class JobTests : World
    {
        [Fact]
        public void StartWritesEverySettingInstallsTheHooksAndAddsTheSkin()
        {
            // These are the defaults the plug-in writes on its first start. Each is matched with
            // the newlines around it, so a key cannot pass as the end of a longer key, and a value
            // cannot pass as the start of a longer one: Inertia = 0.5 would not match a line
            // Inertia = 0.55.
            var defaults = new Dictionary<string, string>
            {
                ["Katana"] = "True", ["Scabbard"] = "True", ["SheatheWhenIdle"] = "True", ["MenuPose"] = "True", ["MenuChair"] = "True",
                ["Portrait"] = "True", ["HideItems"] = "True", ["HideVfx"] = "True", ["Physics"] = "True", ["HairCloth"] = "True",
                ["FrostVfx"] = "True", ["EyeMark"] = "True", ["Ghost"] = "True", ["SizeMultiplier"] = "1", ["PhysicsRate"] = "60",
                ["Inertia"] = "0.5", ["HairLag"] = "0.5",
            };
            // ConfigAtStart was read right after Program.Start, so these checks see the file as
            // the plug-in wrote it, not as later tests changed it.
            foreach (KeyValuePair<string, string> setting in defaults)
                Assert.Contains("\n" + setting.Key + " = " + setting.Value + "\n", ConfigAtStart);
            // The value edited before the start is kept and read.
            Assert.Contains("\nDebugLog = true\n", ConfigAtStart.Replace("True", "true"));
            // The edited true must reach the bound entry, not only survive in the file's text.
            Assert.True(DebugLogAtStart);
            // These counts are exact strings, so adding or removing a hook or an effect copy
            // changes what these lines must say.
            Assert.Contains("Miyabi frost effect hooks: 17 installed", StartLog);
            Assert.Contains("Miyabi eye mark hook installed", StartLog);
            // Only the start of the line is matched, so whatever follows the counts may vary.
            Assert.Contains(StartLog, l => l.StartsWith("Miyabi frost effects prepared: 9 effect copies (10 registered)"));
            // Both the in-run body and the menu display prefab must carry her skin after the
            // start. The vanilla default stays at index 0, which is why skin 0 means the vanilla
            // look in these tests and skin 1 means hers.
            foreach (string key in new[] { "RoR2/Base/Merc/MercBody.prefab", "RoR2/Base/Merc/MercDisplay.prefab" })
            {
                // Passing true also searches inactive children, so a controller on an inactive
                // object is still found.
                ModelSkinController skins = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion().GetComponentInChildren<ModelSkinController>(true);
                Assert.NotNull(skins.GetComponent<MiyabiModel>());
                Assert.Equal(new[] { "skinMercDefault", "skinMercMiyabi" }, skins.skins.Select(s => s.name));
            }
            // Setting a value from the console updates the bound entry and saves the file. The
            // [Extra] section written before the start survives that save.
            Run("set Katana false");
            Assert.False(Plugin.Katana.Value);
            Assert.Contains("\nKatana = False\n", File.ReadAllText(ConfigPath));
            Assert.Contains("\nNote = kept\n", File.ReadAllText(ConfigPath));
            // A value that is not a bool is reported on standard error. The stream is swapped for
            // a StringWriter and restored in finally, so later output still reaches the console
            // even if Run throws.
            TextWriter stderr = Console.Error;
            var errors = new StringWriter();
            Console.SetError(errors);
            try { Run("set HideItems flase"); }
            finally { Console.SetError(stderr); }
            Assert.Contains("HideItems: \"flase\"", errors.ToString());
            // The pattern _Miyabi.*_Miyabi catches a material name that carries the suffix twice.
            // Each material of the swapped finisher must be frosted once only.
            GameObject finisher = MiyabiFxAssets.Swap(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercSwordFinisherSlash.prefab").WaitForCompletion());
            Assert.All(finisher.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials), m => Assert.DoesNotMatch("_Miyabi.*_Miyabi", m.name));
        }

        [Fact]
        public void WearingTheSkinBuildsHerAndBlanksTheVanillaMeshesUntilTheDefaultSkin()
        {
            // Two frames let the skin apply and her model build. The vanilla renderer is kept, but
            // its mesh is swapped for one renamed with the hidden suffix.
            Run("stage", "skin 1", "frames 2");
            Assert.Equal("mdlMercMesh_hiddenByMiyabi", Vanilla.sharedMesh.name);
            Assert.True(Bone("MiyabiKid").gameObject.activeSelf);
            // isVisible is true only while some camera draws the renderer, so this checks that she
            // is on screen, not merely enabled.
            Assert.True(Bone("MiyabiMesh").GetComponent<SkinnedMeshRenderer>().isVisible);
            // Back on the default skin the vanilla mesh returns. Her root is deactivated rather
            // than destroyed, which is why Bone, searching inactive children, still finds it.
            Run("skin 0", "frames 1");
            Assert.Equal("mdlMercMesh", Vanilla.sharedMesh.name);
            Assert.False(Bone("MiyabiKid").gameObject.activeSelf);
        }

        [Fact]
        public void BadDataLogsOnceAndTheVanillaBodyStays()
        {
            // The assets folder is saved here so that finally can restore it.
            string assets = Plugin.AssetsDir;
            // A destroyed body mesh makes the data load again, here from the bad copy.
            Object.Destroy(MiyabiAssets.Data.Body);
            // The data file holds only a short ASCII text and nothing after it, so reading it must
            // fail.
            Plugin.AssetsDir = Assets(new string[0], ("miyabi.bin", Encoding.ASCII.GetBytes("MIYABI01 and nothing after")));
            try
            {
                // Two stagings with the skin on each try to build her. A single error line shows
                // the failure is remembered in MiyabiAssets.Failed rather than retried and logged
                // again.
                Run("stage", "skin 1", "frames 3", "stage", "skin 1", "frames 3");
                Assert.Single(Lines(LogLevel.Error), l => l.StartsWith("Could not load miyabi.bin"));
                Assert.Equal("mdlMercMesh", Vanilla.sharedMesh.name);
                // Find returns null when the child is missing, and UnityEngine.Object's bool
                // conversion then makes False pass.
                Assert.False(Program.Model.Find("MiyabiKid"));
                // Without her data the effects stay vanilla as well: the finisher spawns under its
                // own name and no effect carries the Miyabi suffix.
                Run("skill slash3", "frames 20");
                Assert.Contains("MercSwordFinisherSlash(Clone)", Effects());
                Assert.DoesNotContain(Effects(), e => e.Contains("Miyabi"));
            }
            finally
            {
                Plugin.AssetsDir = assets;
                // Failed is static, and left set it would keep her from building in every later
                // test.
                MiyabiAssets.Failed = false;
            }
        }

        [Fact]
        public void HerBonesFollowTheVanillaRigAtItsSize()
        {
            // The bone command turns vanilla bones by Euler angles, and her bones follow one frame
            // later.
            Run("stage", "skin 1", "frames 2", "bone upper_arm.l 0 0 -60", "bone calf.r 40 0 0", "frames 1");
            // Directions are compared rather than positions, so her arm may differ in length from
            // the vanilla arm but must point the same way within 1 degree.
            Assert.InRange(Vector3.Angle(Bone("lower_arm.l").position - Bone("upper_arm.l").position, Bone("左ひじ").position - Bone("左腕").position), 0f, 1f);
            Assert.InRange(Vector3.Angle(Bone("foot.r").position - Bone("calf.r").position, Bone("右足首").position - Bone("右ひざ").position), 0f, 1f);
            // On each rig the hip point is taken as the midpoint of the two upper leg bones, and
            // the two points must agree within 0.001.
            Vector3 hips = (Bone("左足").position + Bone("右足").position) / 2, vanillaHips = (Bone("thigh.l").position + Bone("thigh.r").position) / 2;
            Assert.InRange((hips - vanillaHips).magnitude, 0f, 0.001f);
            // Length sums the lengths of the segments, so at SizeMultiplier 1 the ratio of the two
            // three-bone leg chains is 1, within 1%.
            Assert.InRange(Length("左足", "左ひざ", "左足首") / Length("thigh.l", "calf.l", "foot.l"), 0.99f, 1.01f);

            // A new stage rebuilds her with the multiplier already set. At 1.5 her leg chain must
            // be 1.5 times the vanilla one, within 0.01.
            Run("stage", "set SizeMultiplier 1.5", "skin 1", "frames 2");
            Assert.InRange(Length("左足", "左ひざ", "左足首") / Length("thigh.l", "calf.l", "foot.l"), 1.49f, 1.51f);
        }

        [Fact]
        public void TheKatanaIsDrawnWhileASkillRunsAndSheathedAfter()
        {
            // While she is idle, the sheathed katana is parented under the scabbard.
            Run("stage", "skin 1", "frames 2");
            Transform katana = Bone("MiyabiKatana");
            Assert.Equal("MiyabiScabbard", katana.parent.name);
            // The scabbard hangs at her hips, and the sheathed blade lies inside it.
            Transform scabbard = Bone("MiyabiScabbard");
            // The scabbard must sit within 0.15 units above or below the pelvis.
            Assert.InRange(scabbard.position.y - Bone("pelvis").position.y, -0.15f, 0.15f);
            Bounds sheath = scabbard.GetComponent<MeshFilter>().sharedMesh.bounds;
            // The centre of the blade mesh is moved into scabbard space. It must fall between the
            // lowest and highest points of the scabbard mesh on that axis.
            Assert.InRange(scabbard.InverseTransformPoint(katana.TransformPoint(katana.GetComponent<MeshFilter>().sharedMesh.bounds.center)).y, sheath.min.y, sheath.max.y);
            // A running skill reparents the blade to her root and holds it within 0.15 units of
            // the bone 右手首.
            Run("skill slash1", "frames 10");
            Assert.Equal("MiyabiKid", katana.parent.name);
            Assert.InRange((katana.position - Bone("右手首").position).magnitude, 0f, 0.15f);
            // 0.5 s of skill, 0.4 s held, then the glide into the scabbard.
            Run("frames 45");
            // The blade is still under her root after these 45 frames, so the skill and the hold
            // are not cut short.
            Assert.Equal("MiyabiKid", katana.parent.name);
            // Mid-glide, she runs on and the blade goes with her.
            Run("frames 3");
            // The blade's offset from the player is taken mid-glide. After a 3-unit move it must
            // still match within 0.5, so the glide carries along with her body.
            Vector3 offset = katana.position - Program.player.transform.position;
            Run("move 0 0 3", "frames 1");
            Assert.InRange((katana.position - Program.player.transform.position - offset).magnitude, 0f, 0.5f);
            Run("frames 20");
            // Twenty more frames finish the glide: the blade is back under the scabbard and still
            // rendered.
            Assert.Equal("MiyabiScabbard", katana.parent.name);
            Assert.True(katana.GetComponent<MeshRenderer>().enabled);

            // With all three settings off, the blade stays under her root. Both meshes are hidden
            // by disabling their renderers, not by removing the objects.
            Run("set Katana false", "set Scabbard false", "set SheatheWhenIdle false", "frames 2");
            Assert.Equal("MiyabiKid", katana.parent.name);
            Assert.False(katana.GetComponent<MeshRenderer>().enabled);
            Assert.False(Bone("MiyabiScabbard").GetComponent<MeshRenderer>().enabled);
        }

        [Fact]
        public void HairLagsBehindMovesStaysOutOfTheHeadAndResetsOnATeleport()
        {
            // Hair gives one strand tip relative to the head, so movement of the whole body
            // cancels out.
            Run("stage", "skin 1", "frames 1");
            Vector3 Hair() => Bone("髪A3").position - Bone("頭").position;
            Vector3 rest = Hair();
            // Sixty frames let the hair settle. A 1-unit move along +x must then leave the tip
            // more than 0.05 behind its rest x.
            Run("frames 60", "move 1 0 0", "frames 1");
            Assert.True(Hair().x < rest.x - 0.05f, "the tip trails the move");
            MiyabiData data = MiyabiAssets.Data;
            // The head collider is found in the loaded data by the name of the bone it is bound
            // to. Its point A is in head space, hence TransformPoint.
            MiyabiData.Collider head = data.Colliders.First(c => data.Bones[c.Bone].Name == "頭");
            float scale = Bone("MiyabiKid").lossyScale.x;
            // Each strand joint must stay at least the collider radius plus 0.3 from that point,
            // scaled by her root's world scale. The 0.001 allows for float error.
            foreach (string strand in new[] { "髪A2", "髪A3", "髪B2", "髪B3" })
                Assert.True((Bone(strand).position - Bone("頭").TransformPoint(head.A)).magnitude >= (head.Radius + 0.3f) * scale - 0.001f, strand);
            // After a 90-degree turn, the tip must sit more than 5 degrees away from the rest
            // offset turned with her.
            Run("turn 90", "frames 1");
            Assert.True(Vector3.Angle(Quaternion.Euler(0, 90, 0) * rest, Hair()) > 5f, "the hair swings behind the turn");
            // A 10-unit jump resets the hair to the turned rest offset, within 0.001, in a single
            // frame.
            Run("move 10 0 0", "frames 1");
            Assert.InRange((Hair() - Quaternion.Euler(0, 90, 0) * rest).magnitude, 0f, 0.001f);

            // With Physics off, the hair sits at rest and does not trail even a small move.
            Run("set Physics false", "move 1 0 0", "frames 1");
            Assert.InRange((Hair() - Quaternion.Euler(0, 90, 0) * rest).magnitude, 0f, 0.001f);
        }

        [Fact]
        public void TheCharacterSelectSeatsHerOnTheChairOrStandsHerWithTheScabbard()
        {
            // In the lobby the chair is shown and the scabbard sits under her root.
            Run("lobby", "skin 1", "frames 2");
            Assert.True(Bone("MiyabiChair").gameObject.activeSelf);
            Assert.Equal("MiyabiKid", Bone("MiyabiScabbard").parent.name);
            // Without the chair she stands, and the scabbard moves to the bone 左手首.
            Run("set MenuChair false", "frames 1");
            Assert.False(Bone("MiyabiChair").gameObject.activeSelf);
            // The seated pose's wrist turn is not kept by the standing pose, which leaves it alone.
            Assert.InRange(Mathf.Abs(Quaternion.Dot(Bone("右手首").localRotation, Quaternion.identity)), 0.99999f, 1.00001f);
            Assert.Equal("左手首", Bone("MiyabiScabbard").parent.name);

            string assets = Plugin.AssetsDir;
            // chairTried is a private static flag, reached by reflection, that records a chair
            // load was tried. Clearing it together with ChairMesh makes the next lobby load the
            // chair again, this time from a folder without miyabi_chair.bin.
            FieldInfo tried = typeof(MenuPose).GetField("chairTried", BindingFlags.NonPublic | BindingFlags.Static);
            MenuPose.ChairMesh = null;
            tried.SetValue(null, false);
            Plugin.AssetsDir = Assets(new[] { "miyabi_chair.bin" });
            try
            {
                // Across 60 frames of lobby the warning is logged only once, and she falls back to
                // the standing pose with no chair.
                Run("set MenuChair true", "lobby", "skin 1", "frames 60");
                Assert.Single(Lines(LogLevel.Warning), l => l.StartsWith("Miyabi chair unavailable"));
                Assert.Equal("左手首", Bone("MiyabiScabbard").parent.name);
                Assert.False(Program.Model.Find("MiyabiKid/MiyabiChair"));
            }
            finally
            {
                Plugin.AssetsDir = assets;
                // Clearing the flag again lets a later lobby load the real chair.
                tried.SetValue(null, false);
            }
        }

        [Fact]
        public void ItemsAndVanillaEffectsAreHiddenWhileWornAndPutBackAfter()
        {
            // The item command adds an item display. While she is worn, that item and the vanilla
            // renderers under SwordBase are hidden through forceRenderingOff and their lights are
            // turned off. None of her own renderers are hidden.
            Run("stage", "item", "skin 1", "frames 2");
            Renderer item = Program.Model.GetComponentInChildren<ItemDisplay>().GetComponentInChildren<Renderer>();
            Light itemLight = item.GetComponent<Light>();
            Renderer[] effects = Bone("SwordBase").GetComponentsInChildren<Renderer>();
            Light swordLight = Bone("SwordBase").GetComponentInChildren<Light>();
            Assert.True(item.forceRenderingOff && !itemLight.enabled);
            Assert.All(effects, r => Assert.True(r.forceRenderingOff));
            Assert.False(swordLight.enabled);
            Assert.All(Bone("MiyabiKid").GetComponentsInChildren<Renderer>(), r => Assert.False(r.forceRenderingOff));

            // Turning the settings off shows them again in the next frame, without any change of
            // skin.
            Run("set HideItems false", "set HideVfx false", "frames 1");
            Assert.True(!item.forceRenderingOff && itemLight.enabled);
            Assert.All(effects, r => Assert.False(r.forceRenderingOff));
            Assert.True(swordLight.enabled);

            // Going back to skin 0 restores them even while the settings are on.
            Run("set HideItems true", "set HideVfx true", "frames 1", "skin 0", "frames 1");
            Assert.True(!item.forceRenderingOff && itemLight.enabled);
            Assert.All(effects, r => Assert.False(r.forceRenderingOff));

            Run("skin 1", "frames 1");
            Assert.True(item.forceRenderingOff);
            // After a long run, toggling HideVfx off and on while she is worn hides the effects
            // again.
            Run("frames 200", "set HideVfx false", "frames 1", "set HideVfx true", "frames 1");
            Assert.All(effects, r => Assert.True(r.forceRenderingOff));
        }

        [Fact]
        public void ThePortraitIsHersWhileWornAndTheOldOneAfter()
        {
            // While she is worn, the body's portrait is her texture; skin 0 restores texMercIcon.
            Run("stage", "skin 1", "frames 1");
            CharacterBody body = Program.player.GetComponent<CharacterBody>();
            Assert.Equal("miyabi_portrait.png", body.portraitIcon.name);
            Run("skin 0", "frames 1");
            Assert.Equal("texMercIcon", body.portraitIcon.name);
            // With Portrait off, wearing her keeps the vanilla portrait. Turning Portrait on and
            // then off while she is worn puts the vanilla portrait back.
            Run("set Portrait false", "skin 1", "frames 1");
            Assert.Equal("texMercIcon", body.portraitIcon.name);
            Run("set Portrait true", "frames 1", "set Portrait false", "frames 1");
            Assert.Equal("texMercIcon", body.portraitIcon.name);
        }

        [Theory]
        [InlineData("slash3", "MercSwordFinisherSlash", "OmniImpactVFXSlashMercHeavy")]
        [InlineData("whirlwind", "MercSwordSlashWhirlwind", "OmniImpactVFXSlashMercHeavy")]
        [InlineData("uppercut", "MercSwordUppercutSlash", "OmniImpactVFXSlashMercHeavy")]
        [InlineData("dash", "MercAssaulterEffect", "ImpactMercAssaulter")]
        [InlineData("focus", "MercAssaulterEffect", "ImpactMercFocusedAssault")]
        [InlineData("evis", null, "OmniImpactVFXSlashMercEvis")]
        [InlineData("throw", null, "OmniImpactVFXSlashMercHeavy")]
        public void EverySkillSpawnsTheFrostCopiesOnlyWhileSheIsWorn(string skill, string swing, string hit)
        {
            // Each skill is run three times. Worn with FrostVfx on, it must spawn the Miyabi
            // copies. On the vanilla skin, or with FrostVfx off, it must spawn the plain clones.
            foreach ((string skin, bool frost, string suffix) in new[] { ("1", true, "Miyabi(Clone)"), ("0", true, "(Clone)"), ("1", false, "(Clone)") })
            {
                Run("stage", "set FrostVfx " + frost, "skin " + skin, "frames 2", "skill " + skill, "frames 30");
                string[] spawned = Effects();
                // evis and throw have no swing effect, so only their hit is checked for them.
                if (swing != null) Assert.Contains(swing + suffix, spawned);
                // In the plain runs Heavy is dropped from the expected hit name. For slash3 that
                // gives OmniImpactVFXSlashMerc(Clone), while her frost run expects
                // OmniImpactVFXSlashMercHeavyMiyabi(Clone). Names without Heavy, such as
                // ImpactMercAssaulter, are unchanged.
                Assert.Contains((suffix == "(Clone)" ? hit.Replace("Heavy", "") : hit) + suffix, spawned);
            }
        }

        [Fact]
        public void TheThrownKnifesGhostIsFrosted()
        {
            Run("stage", "skin 1", "frames 2", "skill throw", "frames 3");
            // Single requires exactly one projectile ghost three frames after the throw.
            Renderer[] ghost = Object.FindObjectsOfType<RoR2.Projectile.ProjectileGhostController>().Single().GetComponentsInChildren<Renderer>(true);
            // Only Cloud Remap materials are checked, and each must be the frost copy.
            Assert.All(ghost.SelectMany(r => r.sharedMaterials).Where(m => m.shader.name.Contains("Cloud Remap")), m => Assert.EndsWith("_MiyabiFrost", m.name));
        }

        [Fact]
        public void FrostParticlesTrailTheBladeStreamOffDashesAndBloomInEvis()
        {
            // Ghost is off here, and FrostFlames must hold no particles before any skill runs.
            Run("stage", "set Ghost false", "skin 1", "frames 30");
            Assert.Equal(0, Emitter("FrostFlames").particleCount);
            // The swing itself is the animator's part: the arm sweeps while the trail is on.
            Run("skill slash1", "frames 10", "bone upper_arm.r 0 60 0", "frames 1", "bone upper_arm.r 0 -60 0", "frames 1");
            Assert.True(Emitter("FrostFlames").particleCount > 0, "blade trail");
            // A dash must stream motes and emit exactly one ring particle.
            Run("frames 60", "skill dash", "frames 8");
            Assert.True(Emitter("FrostMotes").particleCount > 0, "dash stream");
            Assert.Equal(1, Emitter("FrostRings").particleCount);
            // Evis hides her mesh, yet the flames still bloom past 20 particles.
            Run("frames 60", "skill evis", "frames 40");
            Assert.True(Emitter("FrostFlames").particleCount > 20, "Evis bloom while she is hidden");
            Assert.False(Bone("MiyabiMesh").GetComponent<Renderer>().enabled);

            // The knife throw bursts off the blade once it is drawn into her hand.
            var harmony = new HarmonyLib.Harmony("tests.burst");
            // A Harmony prefix on the private BladeBurst records where the katana is parented at
            // each call. Unpatching in finally keeps the prefix from running in later tests.
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(MiyabiFx), "BladeBurst"), prefix: new HarmonyLib.HarmonyMethod(typeof(JobTests), nameof(BeforeBurst)));
            try { Run("frames 120", "skill throw", "frames 2"); }
            finally { harmony.UnpatchAll("tests.burst"); }
            // Exactly one burst happens, and it comes after the blade has moved to her root.
            Assert.Equal(new[] { "MiyabiKid" }, bursts);
            // With Katana off, the same swing leaves no blade trail.
            Run("frames 120", "set Katana false", "skill slash1", "frames 10", "bone upper_arm.r 0 60 0", "frames 1", "bone upper_arm.r 0 -60 0", "frames 1");
            Assert.Equal(0, Emitter("FrostFlames").particleCount);
        }

        /// <summary>
        /// The list is static because a Harmony prefix is a static method.
        /// </summary>
        static readonly List<string> bursts = new List<string>();
        static void BeforeBurst() => bursts.Add(Bone("MiyabiKatana").parent.name);

        [Fact]
        public void RingsAndTheCrackNeedGroundBelow()
        {
            // Crack sums the particles of every system named MiyabiHitCrack.
            int Crack() => Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == "MiyabiHitCrack").Sum(p => p.particleCount);
            Run("stage", "skin 1", "frames 2", "skill whirlwind", "frames 20");
            Assert.True(Crack() > 0);
            // Re-centred on the ground under the hit, lifted off it.
            Assert.All(Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == "MiyabiHitCrack"), p => Assert.InRange(p.transform.position.y, 0.039f, 0.041f));
            // A hit over the ground also emits rings.
            Assert.True(Emitter("FrostRings").particleCount > 0);
            // The player and the enemy both move 30 along x, so the hit still lands and its frost
            // copy spawns. There, however, neither the crack nor the rings emit.
            Run("stage", "skin 1", "frames 2", "move 30 0 0");
            Program.enemy.transform.position += new Vector3(30, 0, 0);
            Run("skill whirlwind", "frames 20");
            Assert.Contains("OmniImpactVFXSlashMercHeavyMiyabi(Clone)", Effects());
            Assert.Equal(0, Crack());
            Assert.Equal(0, Emitter("FrostRings").particleCount);
        }

        [Fact]
        public void AnExposedEnemyShowsTheEyeWhileSheIsOut()
        {
            // Exposing an enemy while she is worn spawns one eye mark. Three frames in, the eye is
            // still scaling, between 0.35 and 1.15, and the mark's other renderers are hidden.
            Run("stage", "skin 1", "frames 2", "expose on", "frames 3");
            MiyabiEyeMark mark = Object.FindObjectsOfType<MiyabiEyeMark>().Single();
            Transform eye = mark.transform.GetComponentsInChildren<Transform>().First(t => t.name == "MiyabiEye");
            float Alpha()
            {
                var block = new MaterialPropertyBlock();
                eye.GetComponent<Renderer>().GetPropertyBlock(block);
                // Alpha reads _TintColor from the renderer's property block, not from its
                // material.
                return block.GetColor("_TintColor").a;
            }
            Assert.InRange(eye.localScale.x, 0.35f, 1.15f);
            Assert.All(mark.GetComponentsInChildren<Renderer>().Where(r => r.transform != eye), r => Assert.True(r.forceRenderingOff));
            // After 30 frames the eye is fully opaque and at scale 1, within 3%.
            Run("frames 30");
            Assert.Equal(1f, Alpha());
            Assert.InRange(eye.localScale.x, 0.97f, 1.03f);
            // On expose off the eye fades and grows past 1.03. Thirty frames later the mark is
            // destroyed, so its bool conversion is false.
            Run("expose off", "frames 4");
            Assert.InRange(Alpha(), 0.01f, 0.99f);
            Assert.True(eye.localScale.x > 1.03f);
            Run("frames 30");
            Assert.False(mark);

            // Neither the vanilla skin nor EyeMark off spawns a mark.
            Run("skin 0", "frames 2", "expose on", "frames 3", "expose off", "set EyeMark false", "skin 1", "frames 2", "expose on", "frames 3");
            Assert.Empty(Object.FindObjectsOfType<MiyabiEyeMark>());

            Run("expose off", "frames 30", "set EyeMark true", "expose on", "frames 3");
            GameObject icon = Object.FindObjectsOfType<MiyabiEyeMark>().Single().gameObject;
            // Taking off the skin removes the MiyabiEyeMark component. The icon object stays, with
            // its renderers shown again.
            Run("skin 0", "frames 2");
            Assert.Empty(Object.FindObjectsOfType<MiyabiEyeMark>());
            Assert.All(icon.GetComponentsInChildren<Renderer>(), r => Assert.False(r.forceRenderingOff));
        }

        [Fact]
        public void TheGhostHoversByHerHeadGlowsAtTheRimAndShedsWisps()
        {
            // Thirty frames let the ghost settle. Its offset from the head bone is taken as its
            // resting place.
            Run("stage", "skin 1", "frames 30");
            MiyabiGhost ghost = Object.FindObjectsOfType<MiyabiGhost>().Single();
            Vector3 offset = ghost.transform.position - Bone("頭").position;
            Assert.InRange(offset.y, 0.3f, 0.55f);
            Assert.InRange(offset.x, -0.75f, -0.5f);
            Transform aura = ghost.transform.Find("Aura");
            Assert.True(aura.GetComponent<Renderer>().enabled);
            Color32[] rim = aura.GetComponent<MeshFilter>().sharedMesh.colors32;
            // Vertex alpha in the aura mesh must go above 200 somewhere and below 50 somewhere
            // else.
            Assert.True(rim.Max(c => c.a) > 200 && rim.Min(c => c.a) < 50, "bright at the rim, clear facing the camera");
            Assert.True(Emitter("FrostFlames").particleCount > 0, "wisps");
            // A teleport snaps her into place instead of streaking across.
            Run("move 20 0 0", "frames 1");
            // After a 20-unit move, the offset may differ by at most 0.1 within one frame.
            Assert.InRange((ghost.transform.position - Bone("頭").position - offset).magnitude, 0f, 0.1f);
            // Either Ghost off or the vanilla skin disables the aura renderer.
            Run("set Ghost false", "frames 1");
            Assert.False(aura.GetComponent<Renderer>().enabled);
            Run("set Ghost true", "skin 0", "frames 1");
            Assert.False(aura.GetComponent<Renderer>().enabled);
        }
    }
}
