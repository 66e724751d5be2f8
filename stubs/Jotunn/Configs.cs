// Small working replacement for the Jotunn content library: the config objects src/Content fills in.
using UnityEngine;

namespace Jotunn.Configs
{
    /// A cooking-station recipe: FromItem turns into ToItem after CookTime seconds at Station.
    public class CookingConversionConfig
    {
        public string FromItem, ToItem;
        public string Station = "piece_cookingstation";
        public float CookTime = 10f;
    }

    /// One drop of a creature. Chance is in percent (0-100).
    public class DropConfig
    {
        public string Item;
        public int MinAmount = 1, MaxAmount = 1;
        public float Chance = 100f;
        public bool LevelMultiplier = true, OnePerPlayer;
    }

    /// One natural spawn rule of a creature; becomes a SpawnSystem.SpawnData.
    public class SpawnConfig
    {
        public string Name;
        public Heightmap.Biome Biome = Heightmap.Biome.Meadows;
        public Heightmap.BiomeArea BiomeArea = Heightmap.BiomeArea.Everything;
        public int MaxSpawned = 1, MinGroupSize = 1, MaxGroupSize = 1, MinLevel = 1, MaxLevel = 1;
        public float SpawnInterval = 100f, SpawnChance = 100f, GroupRadius = 3f, SpawnDistance = 10f, GroundOffset = 0.5f;
        public float MinAltitude = -1000f, MaxAltitude = 1000f, MinTilt = 0f, MaxTilt = 35f, MinOceanDepth, MaxOceanDepth;
        public bool SpawnInForest = true, SpawnOutsideForest = true, SpawnAtDay = true, SpawnAtNight = true, HuntPlayer;
        public string RequiredGlobalKey = "";
    }

    /// What CreatureManager applies to a creature prefab. Name is the display name used when the
    /// prefab's Character has no name of its own; a null Faction keeps the donor's.
    public class CreatureConfig
    {
        public string Name;
        public Character.Faction? Faction;
        public DropConfig[] DropConfigs = new DropConfig[0];
        public SpawnConfig[] SpawnConfigs = new SpawnConfig[0];
    }
}
