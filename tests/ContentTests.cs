using System.Linq;
using UnityEngine;
using Xunit;

namespace SyvoNor.Tests
{
    public class ContentTests
    {
        [Fact]
        public void WithJotunnTheMeadowElkIsNamedAndPassiveUntilHitAndABiomePeltCountsAndIsConsumedAsWolfPelt()
        {
            using var p = new Play(jotunn: true);
            Assert.Contains("'Eurasian Elk'", p.Run("spawn GM_MooseMeadow Meadows 5")); // its name token is translated
            var elk = Character.GetAllCharacters().First(c => Utils.GetPrefabName(c.gameObject) == "GM_MooseMeadow");
            Assert.False(BaseAI.IsEnemy(elk, p.Host.Player));
            elk.Damage(new HitData { m_damage = { m_blunt = 1f }, m_attacker = p.Host.Player.GetZDOID() });
            Assert.True(BaseAI.IsEnemy(elk, p.Host.Player));

            var inv = p.Host.Player.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("VGM_WolfPelt_BlackForest"), 2);
            string wolfPelt = ObjectDB.instance.GetItemPrefab("WolfPelt").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            Assert.Equal(2, inv.CountItems(wolfPelt));
            inv.RemoveItem(wolfPelt, 1);
            Assert.Equal(1, inv.CountItems(wolfPelt));
            var cost = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("WolfPelt").GetComponent<ItemDrop>(), m_amount = 1 } };
            Assert.True(p.Host.Player.HaveRequirements(cost, 1));
            p.Host.Player.ConsumeResources(cost, 1);
            Assert.DoesNotContain(inv.GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name == "VGM_WolfPelt_BlackForest");

            // an upgrade to quality 2 at 2 per level takes the one wolf pelt and one biome pelt
            inv.AddItem(ObjectDB.instance.GetItemPrefab("WolfPelt"), 1);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("VGM_WolfPelt_BlackForest"), 2);
            cost[0].m_amountPerLevel = 2;
            p.Host.Player.ConsumeResources(cost, 2);
            Assert.Equal(1, inv.CountItems(wolfPelt));
            Assert.DoesNotContain(inv.GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name == "WolfPelt");
        }

        [Fact]
        public void ABiomePeltMakesItsMaterialKnownWhenPickedUpAndWhenTheCharacterLoads()
        {
            foreach (var loaded in new[] { false, true })
            {
                using var p = new Play(jotunn: true);
                var lines = loaded ? new[] { "loadchar VGM_WolfPelt_BlackForest Silver", "pickup TrophyWolf" } : new[] { "pickup TrophyWolf", "pickup Silver", "pickup VGM_WolfPelt_BlackForest" };
                Assert.EndsWith("known recipes: Recipe_CapeWolf", p.Run(lines).Trim()); // the cape needs WolfPelt
            }
        }

        [Fact]
        public void ContentStandsDownForAnOlderCompanionThatRegistersItAndWithoutTheContentLibrary()
        {
            using var log = new Logs();
            try
            {
                // 0.6.0 first, so the content is registered in this test process whichever test ran before
                foreach (var (version, standsDown) in new[] { ("0.6.0", false), ("0.5.9", true) })
                {
                    Play.SetStatic("SyvoNor.Content.WorldContent", "_done", false); // the check runs once a game process; this boot stands for a new one
                    log.Clear();
                    using var p = new Play(jotunn: true, listed: new[] { "com.wrenfield.renvitrominions=" + version });
                    Assert.Equal(standsDown, log.Any(l => l.Contains("World leaves them to it")));
                    // standing down, World no longer counts a biome pelt as the WolfPelt the cape needs
                    Assert.Equal(!standsDown, p.Run("pickup TrophyWolf", "pickup Silver", "pickup VGM_WolfPelt_BlackForest").Trim().EndsWith("Recipe_CapeWolf"));
                }
                log.Clear();
                using (new Play()) Assert.Contains(log, l => l.Contains("Jotunn not installed")); // no content library: it starts, content off
            }
            finally { Play.SetStatic("SyvoNor.Content.MaterialAliases", "Off", false); }
        }

        [Fact]
        public void ItemNamesShowThroughTheGamesLocalizationAndAnUntranslatedTokenStaysAsItIs()
        {
            // the staff's item list is built once a game process; this boot stands for a new one
            Play.SetStatic("SyvoNor.DevStaff", "_itemList", null);
            using var p = new Play(jotunn: true, presets: "Dev.DevStaffEnabled=true");
            p.Run("equip DevStaff", "click right");
            p.Run(Play.Pick("Wolf"));
            p.Run("press Drop Editor — Wolf|+ add drop", "press Drop Editor — Wolf|Dire Wolf Pelt", "press Drop Editor — Wolf|+ add drop", "press Drop Editor — Wolf|$item_coins");
            p.Run("press Drop Editor — Wolf|SAVE DROPS");
            Assert.Contains("|VGM_WolfPelt_BlackForest,1,1,0.5,1,1,|Coins,1,1,0.5,1,1,", p.Run("config BiomeVariants"));
        }
    }
}
