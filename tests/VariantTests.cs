/*
 * Check biome variants: renaming world spawns, fur recolouring, the spawn blocker, and saving from
 * the beast, gear and drop editors into config. Tests boot `Play` with presets, drive the dev
 * staff UI through `press` and `type` commands, then read creatures with `show` and config text
 * with `config`.
 */
using Xunit;

namespace SyvoNor.Tests
{
    public class VariantTests
    {
        /// <summary>
        /// Sent together with each test's own `Variants` preset.
        /// </summary>
        const string OwnRules = "BiomeVariants.RulesVersion=3";

        [Fact]
        public void WorldSpawnedWolfInMistlandsBecomesTheMistWolfButAStaffSpawnStaysPlain()
        {
            using var p = new Play(presets: "Spawns.SpawnRows=Wolf,Mistlands,1,100,60,3,1,1,-1000,1000,0,99999,0,0,0,0,");
            // `spawntick` gives a world spawn and `spawn` a direct one. The 200 frames give the
            // variant time to apply before `show`.
            var shown = p.Run("spawntick Mistlands 3", "spawn Wolf Mistlands 5", "frames 200", "show");
            Assert.Matches("c\\d: Wolf star \\d 'Mist Wolf'", shown);
            // The direct spawn keeps the unlocalised vanilla name key rather than the variant
            // name.
            Assert.Matches("Wolf star \\d '\\$enemy_wolf'", shown);
        }

        [Fact]
        public void FurLookRecoloursTheTextureAndABadLookLeavesIt()
        {
            // The boar's look value is not valid hex, so its fur should stay at its unchanged
            // colour.
            using var p = new Play(presets: new[] { OwnRules, "BiomeVariants.Variants=Wolf:Mistlands:Mist Wolf:0:0:0:0:1:1:::1:0:10::100:0:::fur=42454B;Boar:Mistlands:Mist Boar:0:0:0:0:1:1:::1:0:10::100:0:::fur=zz" });
            var shown = p.Run("spawn Wolf Mistlands 5", "spawn Boar Mistlands 5", "frames 200", "show");
            Assert.Matches("c1: Wolf star \\d 'Mist Wolf' .* fur RGBA\\(0.188, 0.200, 0.216", shown);
            Assert.Matches("c2: Boar star \\d 'Mist Boar' .* fur RGBA\\(0.500, 0.400, 0.300", shown);
        }

        [Fact]
        public void SpawnBlockerBlocksEverywhereOrPerBiomeAndTheEditorSweepsLiveOnes()
        {
            // A bare name blocks the creature in every biome, while `Name:Biome` blocks it only
            // there. So the wolf and the Mountain troll vanish, the BlackForest troll stays, and
            // the boar lives until the editor disables it.
            using var p = new Play(presets: new[] { "Dev.DevStaffEnabled=true", "SpawnBlocker.DisabledSpawns=Wolf;Troll:Mountain" });
            var shown = p.Run("spawn Wolf Meadows 5", "spawn Troll Mountain 5", "spawn Troll BlackForest 5", "spawn Boar Mountain 5");
            Assert.Contains("c1: gone", shown);
            Assert.Contains("c2: gone", shown);
            Assert.Contains("c3: Troll", shown);
            p.Run("goto Mountain", "equip DevStaff", "click right");
            p.Run(Play.Pick("Boar"));
            Assert.Contains("Boar OFF in Mtn", p.Run("press Spawn Editor — Boar|X  DISABLE"));
            // After one frame the already-live boar is swept, not only future spawns.
            Assert.Contains("c4: gone", p.Run("frames 1", "show c4"));
            // The editor appends the boar with the current biome, Mountain, to the existing list.
            Assert.Contains("DisabledSpawns = Wolf;Troll:Mountain;Boar:Mountain", p.Run("config SpawnBlocker"));
        }

        [Fact]
        public void BeastEditorSaveKeepsTheRulesProjectileAndResetAllPutsEveryRuleBack()
        {
            // The rule carries a projectile name, which must survive the editor save unchanged.
            using var p = new Play(presets: new[] { "Dev.DevStaffEnabled=true", OwnRules, "BiomeVariants.Variants=Wolf:Meadows:Test Wolf:0:0:0:0:1:1:::1:0:10:Greydwarf_throw_projectile:100:0" });
            p.Run("equip DevStaff", "click right");
            p.Run(Play.Pick("Wolf"));
            p.Run("press Beast Editor — Wolf|Mead");
            Assert.Contains("Saved 'Test Wolf' -> Mead", p.Run("press Beast Editor — Wolf|SAVE"));
            Assert.Contains("Variants = Wolf:Meadows:Test Wolf:0:0:0:0:1:1:::1:0:10:Greydwarf_throw_projectile:100:0", p.Run("config BiomeVariants"));
            p.Run("press Creatures|arm");
            // `RESET ALL` is pressed after the `arm` press and leaves the `Variants` entry empty.
            Assert.Contains("ALL beasts reset to vanilla", p.Run("press Creatures|RESET ALL"));
            Assert.Contains("Variants = \n", p.Run("config BiomeVariants").Replace("\r", ""));
        }

        [Fact]
        public void RuleNumbersReadAndSaveTheSameOnACommaDecimalSystem()
        {
            var was = System.Globalization.CultureInfo.CurrentCulture;
            // German formatting writes decimals with a comma, so the `0.5` fields must still be
            // parsed and written back with a point.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                using var p = new Play(presets: new[] { "Dev.DevStaffEnabled=true", "CreatureLeveling.TierWeights=100,0,0,0", "CreatureLeveling.StarCurveVersion=2", OwnRules, "BiomeVariants.Variants=Wolf:Meadows:Half Wolf:0:0:0:0:0.5:1:::1:0:10::100:0" });
                // `HP 40/40` is the check that the rule's `0.5` field was read under the comma
                // culture.
                Assert.Contains("'Half Wolf' HP 40/40", p.Run("spawn Wolf Meadows 5", "frames 200", "show"));
                p.Run("equip DevStaff", "click right");
                p.Run(Play.Pick("Wolf"));
                p.Run("press Beast Editor — Wolf|Mead", "press Beast Editor — Wolf|SAVE");
                p.Run("press Drop Editor — Wolf|+ add drop", "press Drop Editor — Wolf|$item_coins", "press Drop Editor — Wolf|SAVE DROPS");
                var cfg = p.Run("config BiomeVariants");
                Assert.Contains("Variants = Wolf:Meadows:Half Wolf:0:0:0:0:0.5:1:", cfg);
                // The coin drop's `0.5` must also be written with a point.
                Assert.Contains("|Coins,1,1,0.5,1,1,", cfg);
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = was; }
        }

        [Fact]
        public void GearAndDropEditorsSaveWhatTheBiomesCreaturesGet()
        {
            using var p = new Play(presets: "Dev.DevStaffEnabled=true");
            p.Run("goto Mountain", "equip DevStaff", "click right");
            p.Run(Play.Pick("Skeleton"));
            // The gear typed here must be worn by Skeletons spawned in Mountain afterwards.
            p.Run("type Gear Editor — Skeleton|MaceBronze", "press Gear Editor — Skeleton|SAVE GEAR");
            p.Run("press Drop Editor — Skeleton|+ add drop", "press Drop Editor — Skeleton|$item_coins");
            // Two drops because the existing BoneFragments entry is kept and Coins is added.
            Assert.Contains("Saved 2 drops -> Mtn", p.Run("press Drop Editor — Skeleton|SAVE DROPS"));
            Assert.Contains("Skeleton:Mountain:BoneFragments,1,1,1,1,1,|Coins,1,1,0.5,1,1,", p.Run("config BiomeVariants"));
            Assert.Matches("c1: Skeleton .* biome Mountain gear \\[MaceBronze\\]", p.Run("spawn Skeleton Mountain 5"));
        }
    }
}
