// Stand-in for the game's (RoR2's) content under its Addressables keys: our own small prefabs,
// meshes and materials, written from the plug-in's calls, not the game's. Built once, as assets.
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace RoR2
{
    internal static class GameContent
    {
        const string Merc = "RoR2/Base/Merc/";
        static readonly Color Orange = new Color(1f, 0.55f, 0.15f, 1f);
        static Dictionary<string, Object> assets;

        internal static bool TryGet(string key, out Object asset)
        {
            assets ??= Engine.MakeAsset<Dictionary<string, Object>>(Build);
            return assets.TryGetValue(key, out asset);
        }

        static Dictionary<string, Object> Build()
        {
            var a = new Dictionary<string, Object>();
            var standard = new Shader("HGStandard", "_Color", "_MainTex", "_NormalTex", "_NormalStrength", "_EmTex", "_EmColor", "_EmPower",
                "_Smoothness", "_SpecularStrength", "_Fade", "_FlowHeightmap", "_FresnelRamp");
            var remap = new Shader("Hopoo Games/FX/Cloud Remap", "_MainTex", "_RemapTex", "_TintColor", "_VertexColorOn", "_SrcBlend", "_DstBlend",
                "_InternalSimpleBlendMode", "_Boost", "_AlphaBoost", "_AlphaBias", "_ExternalAlpha", "_Fade", "_Cull", "_ZTest", "_DisableRemapOn",
                "_DistortionStrength");
            a["RoR2/Base/Shaders/HGStandard.shader"] = standard;

            Material Standard(string name, string texture)
            {
                var m = new Material(standard) { name = name, mainTexture = Tex(texture) };
                m.SetColor("_Color", Color.white);
                m.SetFloat("_Smoothness", 0.3f);
                m.SetFloat("_Fade", 1f);
                return m;
            }
            Texture2D ramp = Tex("texRampMerc");
            Material Remap(string name, string texture)
            {
                var m = new Material(remap) { name = name, mainTexture = Tex(texture), renderQueue = 3000 };
                m.SetTexture("_RemapTex", ramp);
                m.SetColor("_TintColor", Orange);
                m.SetFloat("_Boost", 1.5f);
                m.SetFloat("_AlphaBoost", 1f);
                m.SetFloat("_SrcBlend", 1f);
                m.SetFloat("_DstBlend", 1f);
                return m;
            }
            Material matMerc = Standard("matMerc", "texMercDiffuse");
            matMerc.SetTexture("_EmTex", Tex("texMercEmission"));
            matMerc.SetColor("_EmColor", Orange);
            matMerc.SetFloat("_EmPower", 1f);
            Material spark = Remap("matOmniHitspark2Merc", "texOmniHitspark2Mask");
            Material flash = Remap("matOmniHitspark1Merc", "texOmniHitspark1Mask");
            Material swipe1 = Remap("matMercSwipe1", "texMercSwipeMask"), swipe2 = Remap("matMercSwipe2", "texMercSwipe2Mask");
            a[Merc + "matMerc.mat"] = matMerc;
            a[Merc + "matOmniHitspark2Merc.mat"] = spark;

            // The Mercenary: body with its state machines, the model under ModelBase.
            var mercBody = new GameObject("MercBody");
            // The body here carries only CharacterBody, ModelLocator and two state machines. The
            // game's MercBody prefab also has components such as CharacterMotor, HealthComponent
            // and SkillLocator.
            var body = mercBody.AddComponent<CharacterBody>();
            body.portraitIcon = Tex("texMercIcon");
            body.coreHeight = 1.35f;
            var locator = mercBody.AddComponent<ModelLocator>();
            Machine(mercBody, "Body", typeof(GenericCharacterMain));
            Machine(mercBody, "Weapon", typeof(Idle));
            locator.modelBaseTransform = Child(mercBody.transform, "ModelBase").transform;
            locator.modelTransform = MercModel(locator.modelBaseTransform, matMerc, spark, body).transform;
            a[Merc + "MercBody.prefab"] = mercBody;
            var display = new GameObject("MercDisplay");
            MercModel(display.transform, matMerc, spark, null);
            a[Merc + "MercDisplay.prefab"] = display;

            // An enemy: a box on legs.
            var beetle = new GameObject("BeetleBody");
            var beetleBody = beetle.AddComponent<CharacterBody>();
            beetleBody.portraitIcon = Tex("texBeetleIcon");
            beetleBody.coreHeight = 0.5f;
            var beetleLocator = beetle.AddComponent<ModelLocator>();
            Machine(beetle, "Body", typeof(GenericCharacterMain));
            beetleLocator.modelBaseTransform = Child(beetle.transform, "ModelBase").transform;
            GameObject mdlBeetle = Child(beetleLocator.modelBaseTransform, "mdlBeetle");
            beetleLocator.modelTransform = mdlBeetle.transform;
            mdlBeetle.AddComponent<MeshFilter>().sharedMesh = BoxMesh("mdlBeetleMesh", new Vector3(0f, 0.5f, 0f), new Vector3(0.35f, 0.3f, 0.5f));
            var beetleRenderer = mdlBeetle.AddComponent<MeshRenderer>();
            Material matBeetle = Standard("matBeetle", "texBeetleDiffuse");
            beetleRenderer.sharedMaterial = matBeetle;
            var beetleModel = mdlBeetle.AddComponent<CharacterModel>();
            beetleModel.body = beetleBody;
            beetleModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = beetleRenderer, defaultMaterial = matBeetle, defaultShadowCastingMode = ShadowCastingMode.On } };
            a["RoR2/Base/Beetle/BeetleBody.prefab"] = beetle;

            // Effects: swings (the crescent mesh and a spray) and hits (sparks and a flash), each with a light.
            Mesh crescent = Crescent();
            GameObject Effect(string name, bool swing)
            {
                var root = new GameObject(name);
                root.AddComponent<EffectComponent>().duration = 1f;
                if (swing)
                {
                    var r = Particles(root.transform, "SwingTrail", swipe1, 1).GetComponent<ParticleSystemRenderer>();
                    r.renderMode = ParticleSystemRenderMode.Mesh;
                    r.mesh = crescent;
                    Particles(root.transform, "SwingSpray", swipe2, 6);
                }
                else
                {
                    Particles(root.transform, "Sparks", spark, 8);
                    Particles(root.transform, "Flash", flash, 1);
                }
                AddLight(root.transform, 4f);
                EffectCatalog.Register(root);
                a[Merc + name + ".prefab"] = root;
                return root;
            }
            // This stub builds every effect from one swing template or one hit template, so names
            // with the same flag look identical. The game's effects under these keys are not all
            // alike.
            foreach (string name in new[] { "MercSwordSlash", "MercSwordFinisherSlash", "MercSwordSlashWhirlwind", "MercSwordUppercutSlash" }) Effect(name, true);
            foreach (string name in new[] { "MercAssaulterEffect", "OmniImpactVFXSlashMercEvis", "ImpactMercAssaulter", "ImpactMercFocusedAssault" }) Effect(name, false);
            GameObject slashHit = Effect("OmniImpactVFXSlashMerc", false);

            // The Evis knife and its ghost.
            var ghost = new GameObject("EvisProjectileGhost");
            ghost.AddComponent<ProjectileGhostController>();
            Particles(ghost.transform, "Blades", spark, 0, 20f);
            var trail = Child(ghost.transform, "Trail").AddComponent<TrailRenderer>();
            trail.sharedMaterial = spark;
            trail.colorGradient = Fading();
            AddLight(ghost.transform, 2f);
            a[Merc + "EvisProjectileGhost.prefab"] = ghost;
            var knife = new GameObject("EvisProjectile");
            knife.AddComponent<ProjectileController>().ghostPrefab = ghost;
            knife.AddComponent<ProjectileSingleTargetImpact>().impactEffect = slashHit;
            a[Merc + "EvisProjectile.prefab"] = knife;

            // The Expose indicator: a quad and a sparkle on "Visual".
            var expose = new GameObject("MercExposeEffect");
            var tve = expose.AddComponent<TemporaryVisualEffect>();
            GameObject visual = Child(expose.transform, "Visual");
            tve.visualTransform = visual.transform;
            visual.AddComponent<MeshFilter>().sharedMesh = Quad();
            visual.AddComponent<MeshRenderer>().sharedMaterial = Remap("matMercExposed", "texMercExposed");
            Particles(visual.transform, "Sparkle", spark, 0, 6f);
            a[Merc + "MercExposeEffect.prefab"] = expose;
            return a;
        }

        // mdlMerc: a humanoid rig (~1.8 m, facing +Z, left at -X), a box per bone skinned to it,
        // CharacterModel, default skin, ChildLocator, and a trail, glow and light on the sword.
        static GameObject MercModel(Transform parent, Material matMerc, Material spark, CharacterBody body)
        {
            GameObject model = Child(parent, "mdlMerc");
            var bones = new List<Transform>();
            var at = new Dictionary<Transform, Vector3>();
            Transform Bone(string name, Transform boneParent, float x, float y, float z)
            {
                Transform t = Child(boneParent, name).transform;
                at[t] = new Vector3(x, y, z);
                t.localPosition = at[t] - (at.TryGetValue(boneParent, out Vector3 p) ? p : Vector3.zero);
                bones.Add(t);
                return t;
            }
            Transform root = Bone("ROOT", Child(model.transform, "MercArmature").transform, 0f, 0f, 0f);
            Transform pelvis = Bone("pelvis", root, 0f, 1f, 0f), stomach = Bone("stomach", pelvis, 0f, 1.15f, 0f);
            Transform chest = Bone("chest", stomach, 0f, 1.35f, 0f), head = Bone("head", Bone("neck", chest, 0f, 1.55f, 0f), 0f, 1.65f, 0f);
            var hands = new Transform[2];
            for (int s = 0; s < 2; s++)
            {
                float x = s == 0 ? -1f : 1f;
                string side = s == 0 ? ".l" : ".r";
                Transform arm = Bone("upper_arm" + side, Bone("clavicle" + side, chest, 0.08f * x, 1.5f, 0f), 0.2f * x, 1.5f, 0f);
                hands[s] = Bone("hand" + side, Bone("lower_arm" + side, arm, 0.45f * x, 1.5f, 0f), 0.7f * x, 1.5f, 0f);
                Transform calf = Bone("calf" + side, Bone("thigh" + side, pelvis, 0.12f * x, 0.95f, 0f), 0.12f * x, 0.5f, 0f);
                Bone("toe" + side, Bone("foot" + side, calf, 0.12f * x, 0.08f, 0f), 0.12f * x, 0.02f, 0.15f);
            }
            Transform sword = Child(hands[1], "SwordBase").transform;
            sword.localPosition = new Vector3(0.08f, 0f, 0f);

            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var weights = new List<BoneWeight>();
            for (int i = 0; i < bones.Count; i++)
            {
                AddBox(vertices, triangles, at[bones[i]], Vector3.one * 0.05f);
                weights.AddRange(Enumerable.Repeat(new BoneWeight { boneIndex0 = i, weight0 = 1f }, 8));
            }
            var mesh = new Mesh { name = "mdlMercMesh", vertices = vertices.ToArray(), triangles = triangles.ToArray(), boneWeights = weights.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var smr = Child(model.transform, "MercMesh").AddComponent<SkinnedMeshRenderer>();
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * smr.transform.localToWorldMatrix).ToArray();
            smr.sharedMesh = mesh;
            smr.bones = bones.ToArray();
            smr.rootBone = pelvis;
            smr.sharedMaterial = matMerc;

            var trail = Child(sword, "SwordTrail").AddComponent<TrailRenderer>();
            trail.sharedMaterial = spark;
            trail.colorGradient = Fading();
            Particles(sword, "SwordGlow", spark, 0, 8f);
            AddLight(sword, 1.5f);

            var cm = model.AddComponent<CharacterModel>();
            cm.body = body;
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = smr, defaultMaterial = matMerc, defaultShadowCastingMode = ShadowCastingMode.On } };
            cm.MainRenderer = smr;
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinMercDefault";
            skin.nameToken = "MERC_DEFAULT_SKIN_NAME";
            skin.rootObject = model;
            skin.rendererInfos = (CharacterModel.RendererInfo[])cm.baseRendererInfos.Clone();
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            var named = new (string, Transform)[] { ("Pelvis", pelvis), ("Stomach", stomach), ("Chest", chest), ("Head", head),
                ("HandL", hands[0]), ("HandR", hands[1]), ("SwordBase", sword) };
            model.AddComponent<ChildLocator>().transformPairs = named.Select(p => new ChildLocator.NameTransformPair { name = p.Item1, transform = p.Item2 }).ToArray();
            return model;
        }

        static void Machine(GameObject owner, string name, System.Type main)
        {
            var machine = owner.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(main);
        }

        static GameObject Child(Transform parent, string name)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            return g;
        }

        /// <summary>
        /// Every texture is a blank 4 by 4 image that carries only the game's name, so no material
        /// here shows the game's art.
        /// </summary>
        static Texture2D Tex(string name) => new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };

        static void AddLight(Transform parent, float range)
        {
            var light = Child(parent, "Point Light").AddComponent<Light>();
            light.intensity = 3f;
            light.range = range;
        }

        static Gradient Fading()
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Orange, 0f), new GradientColorKey(Orange, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        // A burst of `burst` particles (one-shot), or a loop at `rate` per second when burst is 0.
        static ParticleSystem Particles(Transform parent, string name, Material material, int burst, float rate = 0f)
        {
            var ps = Child(parent, name).AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = burst == 0;
            main.duration = 1f;
            main.startLifetime = 0.4f;
            main.startSpeed = burst > 1 ? 4f : 0f;
            main.startSize = 0.5f;
            main.startColor = Orange;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 50;
            var emission = ps.emission;
            emission.rateOverTime = rate;
            if (burst > 0) emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)burst) });
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            return ps;
        }

        static readonly int[] BoxFaces = { 0, 4, 6, 2, 1, 3, 7, 5, 0, 1, 5, 4, 2, 6, 7, 3, 0, 2, 3, 1, 4, 5, 7, 6 };

        static void AddBox(List<Vector3> vertices, List<int> triangles, Vector3 centre, Vector3 half)
        {
            int first = vertices.Count;
            for (int k = 0; k < 8; k++)
                vertices.Add(centre + new Vector3((k & 1) != 0 ? half.x : -half.x, (k & 2) != 0 ? half.y : -half.y, (k & 4) != 0 ? half.z : -half.z));
            for (int f = 0; f < 24; f += 4)
                triangles.AddRange(new[] { 0, 1, 2, 0, 2, 3 }.Select(i => first + BoxFaces[f + i]));
        }

        static Mesh BoxMesh(string name, Vector3 centre, Vector3 half)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            AddBox(vertices, triangles, centre, half);
            return Finish(new Mesh { name = name, vertices = vertices.ToArray(), triangles = triangles.ToArray() });
        }

        // A flat arc in front of the sword, radius 0.8 to 1.2, across 120 degrees.
        static Mesh Crescent()
        {
            const int n = 8;
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            for (int i = 0; i <= n; i++)
            {
                float angle = (-60f + 120f * i / n) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                vertices.Add(dir * 0.8f);
                vertices.Add(dir * 1.2f);
                uv.Add(new Vector2((float)i / n, 0f));
                uv.Add(new Vector2((float)i / n, 1f));
                if (i > 0) triangles.AddRange(new[] { 2 * i - 2, 2 * i - 1, 2 * i + 1, 2 * i - 2, 2 * i + 1, 2 * i });
            }
            return Finish(new Mesh { name = "MercSwordSwipe1Mesh", vertices = vertices.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() });
        }

        static Mesh Quad() => Finish(new Mesh
        {
            name = "ExposeQuad",
            vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) },
            uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
            triangles = new[] { 0, 2, 1, 0, 3, 2 },
        });

        static Mesh Finish(Mesh mesh)
        {
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
