using System.Linq;
using UnityEngine;
using Xunit;

namespace SyvoNor.Tests
{
    public class ContentTests
    {
        [Fact]
        public void WithJotunnTheMeadowElkIsNamedAndPassiveUntilHitAndABiomePeltCountsAsWolfPelt()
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
        }
    }
}
