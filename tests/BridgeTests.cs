/*
 * Checks how the plug-in shares work with the sls mod. Each test boots a fresh host through Play
 * with the sls flag and its presets, plays command lines, and checks the printout, creature
 * levels, ZDO flags or the log. Some tests act for that mod directly, calling its APIReciever or
 * setting its ZDO keys between runs.
 */
using System.Linq;
using Xunit;

namespace SyvoNor.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void InSlsModeTheStaffHandsItsSpawnToTheStarLevelModAtTheKeypadTier()
        {
            using var p = new Play(sls: true, presets: "Dev.DevStaffEnabled=true");
            Assert.Contains("Dev Staff: spawned", p.Run("equip DevStaff", "key Keypad5", "click left"));
            var spawned = Character.GetAllCharacters().Last(c => !c.IsPlayer());
            // Level 6 means five stars, since levels here read as stars plus one, just as the 2★
            // cap gives level 3 below.
            Assert.Equal(6, spawned.GetLevel());
            Assert.True(spawned.GetZNetView().GetZDO().GetBool("SLS_SPAWN_MANAGED"));
        }

        [Fact]
        public void AnEliteVariantIsClampedToItsCapOnceTheStarLevelModHasRolled()
        {
            using var p = new Play(sls: true, presets: "BiomeVariants.Variants=Skeleton:BlackForest:Elite Skeleton:0:0:0:0:1:1:::1:1:2::100:0");
            p.Run("spawn Skeleton BlackForest 5", "frames 10");
            var skeleton = Character.GetAllCharacters().Last(c => !c.IsPlayer());
            StarLevelSystem.modules.APIReciever.UpdateCreatureLevel(skeleton, 6); // that mod's roll, after the skeleton started
            // The frames after the roll let the clamp act on a creature whose level was raised
            // after it started.
            p.Run("frames 20");
            Assert.Equal(3, skeleton.GetLevel()); // cap 2★
        }

        [Fact]
        public void InWorldModeTheExclusionKeepsTheStarLevelModOffTheLevels()
        {
            using var p = new Play(sls: true, presets: "General.StarSystem=World");
            p.Run("spawn Troll BlackForest 5");
            var troll = Character.GetAllCharacters().Last(c => !c.IsPlayer());
            Assert.False(StarLevelSystem.modules.APIReciever.UpdateCreatureLevel(troll, 4));
        }

        [Fact]
        public void WhenTheStarLevelModOwnsRaidsWorldRaidScalingStepsAside()
        {
            using var log = new Logs();
            // One Logs listener spans both boots. Clearing it for each boot keeps the first boot's
            // siege line out of the second check.
            foreach (var sls in new[] { false, true })
            {
                using var p = new Play(sls: sls);
                log.Clear();
                p.Run("raid army_eikthyr Meadows");
                Assert.Equal(!sls, log.Any(l => l.Contains("(Tier 1 siege)")));
            }
        }

        [Fact]
        public void ABossTheStarLevelModMarkedNemesisRaisesNoTier()
        {
            using var p = new Play(sls: true);
            p.Run("spawn Dragon Mountain 5");
            Character.GetAllCharacters().Last(c => !c.IsPlayer()).GetZNetView().GetZDO().Set("SLS_NEM_BOSS", true); // as that mod marks its nemesis
            var kill = p.Run("kill c1");
            Assert.Contains("defeated_dragon", kill);
            Assert.DoesNotContain("rpg_bk_", kill);
        }
    }
}
