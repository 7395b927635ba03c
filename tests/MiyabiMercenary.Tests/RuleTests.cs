/*
 * These tests check two rules directly rather than through a whole job. The first is how
 * MiyabiFxAssets.Swap maps vanilla effect prefabs to their frost copies and back. The second is
 * that a display under a SurvivorMannequinSlotController counts as the character select even on a
 * stage.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

namespace MiyabiMercenary.Tests
{
    // The rules the jobs rest on, beyond what the job tests walk through.
    public sealed class RuleTests : World
    {
        /// <summary>
        /// Loads a prefab by its address under RoR2/Base/Merc and blocks until the load is done.
        /// </summary>
        static GameObject Prefab(string name) => Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/" + name + ".prefab").WaitForCompletion();

        [Fact]
        public void SwapGivesTheFrostCopyTheHeavyOneOnlyForHeavyHitsAndOriginalGoesBack()
        {
            GameObject slash = Prefab("OmniImpactVFXSlashMerc"), assaulter = Prefab("ImpactMercAssaulter");
            // Passing true asks for the heavy copy.
            GameObject light = MiyabiFxAssets.Swap(slash), heavy = MiyabiFxAssets.Swap(slash, true);
            Assert.Equal("OmniImpactVFXSlashMercMiyabi", light.name);
            Assert.Equal("OmniImpactVFXSlashMercHeavyMiyabi", heavy.name);
            // A copy handed in is taken back to its vanilla prefab first.
            Assert.Same(heavy, MiyabiFxAssets.Swap(light, true));
            Assert.Same(slash, MiyabiFxAssets.Original(heavy));
            // No heavy copy: the ordinary one.
            Assert.Equal("ImpactMercAssaulterMiyabi", MiyabiFxAssets.Swap(assaulter, true).name);
            GameObject ghost = Prefab("EvisProjectileGhost");
            // A prefab with no frost copy comes back unchanged, and null gives null.
            Assert.Same(ghost, MiyabiFxAssets.Swap(ghost));
            Assert.Null(MiyabiFxAssets.Swap(null));
        }

        [Fact]
        public void AMannequinOutsideTheLobbyCountsAsTheCharacterSelect()
        {
            Run("stage");
            var slot = new GameObject("SurvivorMannequinSlot");
            slot.AddComponent<SurvivorMannequinSlotController>();
            // The display is placed under the slot object that carries the controller.
            Program.display = Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercDisplay.prefab").WaitForCompletion(), slot.transform);
            Run("skin 1", "frames 2");
            Assert.Contains(Lines(BepInEx.Logging.LogLevel.Info), l => l.StartsWith("Miyabi in the character select"));
            Assert.True(Bone("MiyabiChair").gameObject.activeSelf);
            Assert.False(Program.Model.Find("MiyabiKid/MiyabiFx"));
        }
    }
}
