/*
 * Boot the game once with the world generator present and once without. The first boot must link
 * to it, share herd kinds and follow a scalar changed by command. The second must fall back to its
 * own config.
 */
using Xunit;

namespace SyvoNor.Tests
{
    public class WorldLifeTests
    {
        // The link is looked up once a game process; each boot here stands for a new process.
        static void NewProcess() => Play.SetStatic("SyvoNor.Content.WorldLifeLink", "_tried", false);

        [Fact]
        public void LinkedGeneratorGetsTheHerdKindsAndItsChangedScalarIsFollowed()
        {
            // Collects log lines across both boots so the link messages can be asserted.
            using var log = new Logs();
            NewProcess();
            using (var p = new Play(jotunn: true, worldgen: true))
            {
                Assert.Equal("herd", SyvoNorgen.WorldLife.Kind("GM_MooseMeadow"));
                Assert.Contains(log, l => l.Contains("linked to"));
                p.Run("worldlife herd 2");
                Assert.Contains(log, l => l.Contains("herd x2"));
            }
            // Cleared so the fallback message is checked only against the second boot's output.
            log.Clear();
            NewProcess();
            using (new Play(jotunn: true)) Assert.Contains(log, l => l.Contains("not installed: own config"));
        }
    }
}
