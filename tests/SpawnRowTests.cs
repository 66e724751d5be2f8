/*
 * Boot the game harness with spawn rows given as config presets or saved from the spawn editor,
 * then check the resulting rows with `spawnlist` and the creatures they produce with `spawntick`.
 * The boss-key tests spawn a boss, kill it and advance a frame before re-checking.
 */
using System.Linq;
using Xunit;

namespace SyvoNor.Tests
{
    public class SpawnRowTests
    {
        /// <summary>
        /// The first seven fields show up in `spawnlist` as enabled 1, chance 100, interval 60, max
        /// 3 and group 1-2. The string stops at a comma so each test can append its own final
        /// fields: a plain `0,`, or a number with a boss key.
        /// </summary>
        const string WolfInMeadows = "Spawns.SpawnRows=Wolf,Meadows,1,100,60,3,1,2,-1000,1000,0,99999,0,0,0,";

        [Fact]
        public void SavedRowAddsTheCreatureToTheBiomeAndItSpawnsThere()
        {
            using var p = new Play(presets: WolfInMeadows + "0,");
            Assert.Contains("Wolf in Meadows: enabled True chance 100 interval 60 max 3 group 1-2", p.Run("spawnlist Wolf"));
            Assert.Contains("Wolf star", p.Run("spawntick Meadows 3"));
        }

        [Fact]
        public void WhileAliveRowTurnsOffOnceTheBossIsDead()
        {
            // Appending `2,defeated_gdking` makes the row enabled only while that key is unset, so
            // it starts on.
            using var p = new Play(presets: WolfInMeadows + "2,defeated_gdking");
            Assert.Contains("Wolf in Meadows: enabled True", p.Run("spawnlist Wolf"));
            // `c1` is the first creature spawned, here the boss. The extra frame lets the row
            // react to its death before it is listed again.
            var after = p.Run("spawn gd_king BlackForest 5", "kill c1", "frames 1", "spawnlist Wolf");
            Assert.Contains("Wolf in Meadows: enabled False", after);
        }

        [Fact]
        public void SpawnEditorSaveSurvivesARestartAndResetPutsTheVanillaRowBack()
        {
            // The second boot needs the same steps to reopen the beast editor on Wolf in Mountain,
            // so they are built once.
            var pickWolf = new[] { "goto Mountain", "equip DevStaff", "click right" }.Concat(Play.Pick("Wolf")).Append("press Beast Editor — Wolf|Mtn").ToArray();
            const string Vanilla = "Wolf in Mountain: enabled True chance 100 interval 90 max 2 group 1-1 key ''";
            const string Saved = "Wolf in Mountain: enabled True chance 100 interval 90 max 2 group 1-1 key 'defeated_bonemass'";
            string dir;
            using (var p = new Play(presets: "Dev.DevStaffEnabled=true"))
            {
                // The config directory is kept so the second `Play` reopens the same files, which
                // stands for a restart.
                dir = p.Dir;
                Assert.Contains(Vanilla, p.Run("spawnlist Wolf"));
                p.Run(pickWolf);
                Assert.Contains("Spawn ON -> Mtn", p.Run("press Spawn Editor — Wolf|Bonemass", "press Spawn Editor — Wolf|SAVE SPAWN"));
                Assert.Contains(Saved, p.Run("spawnlist Wolf"));
            }
            using (var p = new Play(dir))
            {
                Assert.Contains(Saved, p.Run("spawnlist Wolf"));
                p.Run(pickWolf);
                p.Run("press Beast Editor — Wolf|Reset → vanilla (Mtn)");
                Assert.Contains(Vanilla, p.Run("spawnlist Wolf"));
                // Carriage returns are stripped so the empty `SpawnRows` entry matches on either
                // line-ending style.
                Assert.Contains("SpawnRows = \n", p.Run("config Spawns").Replace("\r", ""));
            }
        }

        [Fact]
        public void AfterDeadRowSpawnsOnlyOnceTheBossIsDead()
        {
            // Appending `1,defeated_bonemass` makes the wolf spawn only after that key is set, so
            // nothing spawns while the boss lives.
            using var p = new Play(presets: WolfInMeadows + "1,defeated_bonemass");
            p.Run("spawn Bonemass Swamp 5");
            Assert.DoesNotContain("Wolf star", p.Run("spawntick Meadows 3"));
            p.Run("kill c1");
            Assert.Contains("Wolf star", p.Run("spawntick Meadows 3"));
        }
    }
}
