/*
 * Plays whole game scenarios through Play and checks the printed output: boss kills raising biome
 * tiers and raids, seeding from vanilla boss keys, star rolls from weighted tiers, elite names and
 * looks, loot and gear drops, the Dev Staff windows, config migration, and leaving levels to the
 * sls mod. Each Play boots its own host on a fresh config folder. Inside a loop, each case's Play
 * is disposed before the next one boots. Presets are Section.Key=value lines.
 */
using System.Linq;
using Xunit;

namespace SyvoNor.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The tiers list the weight for star 0, 1, 2 and so on, so 0,0,0,100 puts all the weight
        /// on star 3. StarCurveVersion=2 must come with it, because a TierWeights preset without it
        /// is migrated to the new defaults of 100,40,16, as the migration test below shows, and the
        /// forced tier would be lost.
        /// </summary>
        static readonly string[] ForcedTier3 = { "CreatureLeveling.TierWeights=0,0,0,100", "CreatureLeveling.StarCurveVersion=2" };
        /// <summary>
        /// Appends the extra presets after the forced-tier pair, so each test can add its own
        /// settings to it.
        /// </summary>
        static string[] ForcedTier3And(params string[] more) => ForcedTier3.Concat(more).ToArray();

        [Fact]
        public void BossKillRaisesBiomeTierAnnouncesItAndScalesRaids()
        {
            using var p = new Play();
            var kill = p.Run("spawn Eikthyr Meadows 5", "kill c1");
            // The key's suffix 1 goes with the announced Tier 2. A fresh world's Meadows is tier
            // 1, and the first boss kill raises it by one.
            Assert.Contains("rpg_bk_meadows_1", kill);
            Assert.Contains("[message] Center: The Meadows rises to Tier 2", kill);
            var raid = p.Run("raid army_eikthyr Meadows");
            Assert.Contains("Tier 2 Meadows siege!", raid);
            // At Tier 2 the raid output carries no 90-second duration.
            Assert.DoesNotContain("duration 90s", raid);
        }

        [Fact]
        public void AWorldPlayedBeforeIsSeededFromItsVanillaBossKeysOnce()
        {
            using (var p = new Play(keys: new[] { "defeated_eikthyr", "defeated_gdking" }))
                Assert.Contains("keys: defeated_eikthyr, defeated_gdking, rpg_bk_blackforest_1, rpg_bk_meadows_1, rpg_gd_2, rpg_seeded", p.Run("keys"));
            using (var p = new Play(keys: new[] { "defeated_eikthyr" }, presets: "CreatureLeveling.SeedFromVanillaBosses=false"))
                Assert.Matches("keys: defeated_eikthyr\\r?\\n", p.Run("keys"));
        }

        [Fact]
        public void LocalPlayerLevelIsPublishedToItsZdo()
        {
            using var p = new Play();
            p.Host.Player.m_customData["rpg_level"] = "7";
            // The level is read from the player's custom data and published only while frames run,
            // so 300 frames give it time to reach the ZDO.
            p.Run("frames 300");
            // The ZDO key is the stable hash of the name, and 0 is the fallback if nothing was
            // published.
            Assert.Equal(7, p.Host.Player.GetComponent<ZNetView>().GetZDO().GetInt("vgw_plevel".GetStableHashCode(), 0));
        }

        [Fact]
        public void EquippedGearDropsOnDeathByItsChance()
        {
            foreach (var chance in new[] { "1", "0" })
            {
                using var p = new Play(presets: ForcedTier3And("CreatureGear.GearDropChance=-1", "CreatureGear.EquippedDropChance=" + chance));
                var kill = p.Run("spawn Skeleton BlackForest 10", "kill c1");
                // The regex takes either bronze weapon, since the creature's gear varies while the
                // buckler stays fixed. The gear must drop at chance 1 and must not drop at chance
                // 0.
                Assert.Equal(chance == "1", System.Text.RegularExpressions.Regex.IsMatch(kill, "drops: (SwordBronze|MaceBronze) x1, ShieldBronzeBuckler x1"));
            }
        }

        [Fact]
        public void TierRollKeepsToMaxStarSkipsBadWeightsAndCapsTheTilt()
        {
            using (var p = new Play(presets: ForcedTier3And("CreatureLeveling.MaxStar=2")))
                Assert.Contains("c1: Troll star 0 ", p.Run("spawn Troll BlackForest 5"));
            using (var p = new Play(presets: new[] { "CreatureLeveling.TierWeights=0,x,100", "CreatureLeveling.StarCurveVersion=2" }))
                Assert.Contains("c1: Troll star 1 ", p.Run("spawn Troll BlackForest 5"));
            using (var p = new Play(presets: new[] { "CreatureLeveling.PlayerLevelTilt=1", "CreatureLeveling.MaxTilt=0.4" }))
            {
                // A huge player level still gives at most MaxTilt 0.4, and a huge negative one
                // gives at least 0.
                Assert.Equal(0.4f, DifficultyTracker.Difficulty("meadows", 1000));
                Assert.Equal(0f, DifficultyTracker.Difficulty("meadows", -1000));
            }
        }

        [Fact]
        public void StarLootStacksTheDropsUnlessStackingIsOff()
        {
            foreach (var stack in new[] { true, false })
            {
                using var p = new Play(presets: ForcedTier3And("Drops.StackDropsIfNoArmory=" + stack));
                p.Run("spawn Skeleton BlackForest 10");
                // Counts the BoneFragments objects in the scene, so stacked loot counts as one
                // object and unstacked loot as five.
                int Bones() => UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => Utils.GetPrefabName(d.gameObject) == "BoneFragments");
                int before = Bones();
                Assert.Contains("BoneFragments x5", p.Run("kill c1"));
                Assert.Equal(stack ? 1 : 5, Bones() - before);
            }
        }

        [Fact]
        public void EachCreatureDropsFromItsOwnTable()
        {
            using var p = new Play(presets: ForcedTier3And("CreatureGear.GearDropChance=1", "CreatureGear.EquippedDropChance=0", "CreatureGear.GoldPerStar=0"));
            foreach (var id in new[] { "c1", "c2" })
                Assert.Matches("drops: Entrails x5, \\w+ x1, ShieldBanded x1\\r?\\n", p.Run("spawn Draugr Meadows 5", "kill " + id));
            // Changing the weights at runtime makes the next spawn star 0, whose table has only
            // one Entrails.
            p.Run("set CreatureLeveling TierWeights 100,0,0,0");
            Assert.Matches("drops: Entrails x1\\r?\\n", p.Run("spawn Draugr Meadows 5", "kill c3"));
        }

        [Fact]
        public void StarsAboveTwoGetExtendedLooksAndExtraHudPips()
        {
            // Six weights with all on the last one force star 5, past the two stars the game shows
            // by default.
            using var p = new Play(presets: new[] { "CreatureLeveling.TierWeights=0,0,0,0,0,100", "CreatureLeveling.StarCurveVersion=2" });
            Assert.Contains("star 5 'Champion $enemy_skeleton'", p.Run("spawn Skeleton BlackForest 10"));
            // frames 1 lets the extended look apply before show prints the size.
            Assert.EndsWith("size 1.38", p.Run("frames 1", "show").TrimEnd());
            Assert.Contains("bar 'Champion $enemy_skeleton' stars 5", p.Run("hud"));
        }

        [Fact]
        public void EliteTitlesFollowTheirSwitchAndPrefixes()
        {
            using (var off = new Play(presets: ForcedTier3And("CreatureLeveling.EliteNames=false")))
                Assert.Contains("c1: Skeleton star 3 '$enemy_skeleton'", off.Run("spawn Skeleton BlackForest 10"));
            using var p = new Play(presets: ForcedTier3And("CreatureLeveling.EliteNamePrefixes=Draugr"));
            // Only names that start with a listed prefix get the Elite title, so here the Draugr
            // gets it and the Skeleton does not.
            var shown = p.Run("spawn Skeleton BlackForest 10", "spawn Draugr Swamp 10");
            Assert.Contains("c1: Skeleton star 3 '$enemy_skeleton'", shown);
            Assert.Contains("c2: Draugr star 3 'Elite $enemy_draugr'", shown);
        }

        [Fact]
        public void ALeveledCreatureKeepsItsStarsWhenItIsLoadedAgain()
        {
            using var p = new Play(presets: ForcedTier3);
            // The weights change after c1 has spawned at star 3. This way a reroll on reload would
            // show as star 0, the same as c2.
            p.Run("spawn Skeleton BlackForest 10", "set CreatureLeveling TierWeights 100,0,0,0");
            Assert.Contains("c2: Skeleton star 0 ", p.Run("spawn Skeleton BlackForest 10"));
            Assert.Contains("c1: Skeleton star 3 ", p.Run("reload c1"));
        }

        [Fact]
        public void CreatureThatIsNoRealBossRaisesNoTier()
        {
            using var p = new Play();
            var kill = p.Run("spawn Troll BlackForest 5", "kill c1");
            Assert.DoesNotContain("rpg_bk_", kill);
            Assert.DoesNotContain("rises to Tier", kill);
        }

        [Fact]
        public void DevStaffIsThereOnlyWhenEnabledAndOpensItsWindows()
        {
            using (var off = new Play())
                Assert.Contains("error: no item DevStaff", off.Run("equip DevStaff"));
            // the preview ghosts are built once a game process; this boot stands for a new one
            ((System.Collections.IDictionary)Play.Static("SyvoNor.DevStaff", "_ghostCache").GetValue(null)).Clear();
            using var p = new Play(presets: "Dev.DevStaffEnabled=true");
            Assert.Contains("god mode True", p.Run("equip DevStaff", "spawn Boar Meadows 5"));
            // the wheel's pick is static, so it goes on from wherever an earlier test left it
            var picked = System.Text.RegularExpressions.Regex.Match(p.Run("scroll 1", "spawn Boar Meadows 5", "click left"), "Dev Staff: spawned (\\w+)").Groups[1].Value;
            // An empty capture would mean no creature was spawned by the left click.
            Assert.NotEmpty(picked);
            // the pick's preview ghost wakes no network object of its own
            Assert.Equal(p.Host.Creatures["c1"].GetZDOID().ID + 1, p.Host.Creatures["c2"].GetZDOID().ID);
            var gui = p.Run("click right", "gui");
            Assert.Contains("[window] Beast Editor — " + picked, gui);
            Assert.Contains("[window] Spawn Editor — " + picked, gui);
            // Refresh list keeps the pick when a new spawn row moves the boss up to its biome's creatures
            p.Run("goto Meadows");
            p.Run(Play.Pick("Eikthyr"));
            p.Run("press Spawn Editor — Eikthyr|SAVE SPAWN", "press Creatures|Refresh list");
            // After the spawn row is saved and the list is refreshed, the Beast Editor must still
            // show the picked Eikthyr.
            Assert.Contains("[window] Beast Editor — Eikthyr", p.Run("gui"));
        }
        [Fact]
        public void ForcedTierLevelsGearsNamesAndMultipliesLoot()
        {
            using var p = new Play(presets: ForcedTier3);
            var spawn = p.Run("spawn Skeleton BlackForest 10");
            // At star 3 the skeleton gets the Elite title and 160 HP, and gear is listed on spawn.
            Assert.Contains("c1: Skeleton star 3 'Elite $enemy_skeleton' HP 160/160", spawn);
            Assert.Contains("gear [", spawn);
            var kill = p.Run("kill c1");
            Assert.Contains("BoneFragments x5", kill);
            Assert.Contains("Coins x", kill);
        }

        [Fact]
        public void OldCurveIsMovedToTheNewDefaultsOnceWithABackup()
        {
            using var p = new Play(presets: "CreatureLeveling.TierWeights=0,0,0,100");
            // The backup sits next to the config file, with .pre_stars.bak appended to its name.
            Assert.True(System.IO.File.Exists(p.Host.Plugin.Config.ConfigFilePath + ".pre_stars.bak"));
            var cfg = p.Run("config CreatureLeveling");
            // The old 0,0,0,100 weights are replaced by the new defaults, and the curve version is
            // set to 2, so the migration is not run again.
            Assert.Contains("TierWeights = 100,40,16", cfg);
            Assert.Contains("StarCurveVersion = 2", cfg);
        }
        [Fact]
        public void WithTheStarLevelModInstalledAutoLeavesLevelsToIt()
        {
            using var p = new Play(sls: true, presets: ForcedTier3);
            Assert.True(WorldPlugin.SlsMode);
            // With the sls mod present and no StarSystem setting, the forced star 3 is ignored and
            // the creature spawns at star 0.
            Assert.Contains("c1: Skeleton star 0 ", p.Run("spawn Skeleton BlackForest 10"));
        }

        [Fact]
        public void StarSystemWorldOrAnAbsentStarLevelModKeepsTheOwnLeveling()
        {
            foreach (var (sls, mode) in new[] { (true, "World"), (false, "SLS") })
            {
                using var p = new Play(sls: sls, presets: ForcedTier3And("General.StarSystem=" + mode));
                Assert.False(WorldPlugin.SlsMode);
                Assert.Contains("c1: Skeleton star 3 ", p.Run("spawn Skeleton BlackForest 10"));
            }
        }
    }
}
