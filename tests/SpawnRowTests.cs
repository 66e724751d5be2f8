using Xunit;

namespace SyvoNor.Tests
{
    public class SpawnRowTests
    {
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
            using var p = new Play(presets: WolfInMeadows + "2,defeated_gdking");
            Assert.Contains("Wolf in Meadows: enabled True", p.Run("spawnlist Wolf"));
            var after = p.Run("spawn gd_king BlackForest 5", "kill c1", "frames 1", "spawnlist Wolf");
            Assert.Contains("Wolf in Meadows: enabled False", after);
        }
    }
}
