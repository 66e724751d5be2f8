/*
 * The Spawn Editor's natural spawn rows: per creature and biome, where, how often and when the
 * creature spawns. Rows are saved in the config and applied live to every SpawnSystem's lists.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace SyvoNor
{
    internal static class VariantSpawner
    {
        internal sealed class SpawnRow
        {
            public bool enabled = true;
            public float chance = 100f, interval = 90f;
            public int maxSpawned = 1, groupMin = 1, groupMax = 1;
            public float altMin = -1000f, altMax = 1000f, depthMin, depthMax = 99999f;
            public int forest, time, minDay, keyMode;
            public string reqKey = "";
        }

        internal static void Init(Harmony harmony, ConfigFile config) { }
        internal static void Tick() { }
        internal static SpawnRow GetRow(string prefab, Heightmap.Biome biome) { return new SpawnRow(); }
        internal static void SetRow(string prefab, Heightmap.Biome biome, SpawnRow row) { }
        internal static void RemoveRow(string prefab, Heightmap.Biome biome, bool allBiomes) { }
        internal static void ClearAll() { }
    }
}
