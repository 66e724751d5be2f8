/*
 * The Spawn Editor's natural spawn rows: per creature and biome, where, how often and when the
 * creature spawns. Rows are saved in the config and applied live to every SpawnSystem's lists.
 * Applying is idempotent: a system's lists are first put back to the game's own data (from the
 * snapshots taken on first touch, dropping every SpawnData added here), then every row is applied.
 * A game SpawnData that covers more biomes than the row's is split: the row's biome bit moves to a
 * copy, so an edit never leaks into the other biomes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    /// <summary>
    /// The state is static and lasts for the process. Without Init, rows still apply, but Save
    /// stores nothing because Rows is null.
    /// </summary>
    internal static class VariantSpawner
    {
        /// <summary>
        /// By default a row is enabled with 100% chance, a 90 s interval, one creature in groups of
        /// one, altitude -1000 to 1000, depth 0 to 99999, any forest and any time, and no day or
        /// key gate.
        /// </summary>
        internal sealed class SpawnRow
        {
            public bool enabled = true;
            public float chance = 100f, interval = 90f;
            public int maxSpawned = 1, groupMin = 1, groupMax = 1;
            public float altMin = -1000f, altMax = 1000f, depthMin, depthMax = 99999f;
            public int forest, time, minDay, keyMode;
            public string reqKey = "";
        }

        /// <summary>
        /// Save and Parse use this field order by index. The required key is the optional 17th
        /// field.
        /// </summary>
        public static ConfigEntry<string> Rows;   // "Prefab,Biome,enabled,chance,interval,max,gMin,gMax,altMin,altMax,depMin,depMax,forest,time,minDay,keyMode,reqKey" by ';'

        /// <summary>
        /// The rows are the source of truth, one per prefab and biome. Save writes these rows, not
        /// the SpawnData they produce.
        /// </summary>
        static readonly Dictionary<(string prefab, Heightmap.Biome biome), SpawnRow> _rows = new Dictionary<(string, Heightmap.Biome), SpawnRow>();
        /// <summary>
        /// Each game SpawnData touched is mapped to a clone of its state at first touch. Restore
        /// uses the clone to undo every edit before a reapply.
        /// </summary>
        static readonly Dictionary<SpawnSystem.SpawnData, SpawnSystem.SpawnData> _orig = new Dictionary<SpawnSystem.SpawnData, SpawnSystem.SpawnData>();
        /// <summary>
        /// These entries were created here, as split copies or new spawns. Apply removes them all
        /// at the start of each pass.
        /// </summary>
        static readonly HashSet<SpawnSystem.SpawnData> _added = new HashSet<SpawnSystem.SpawnData>();
        /// <summary>
        /// Each SpawnData that currently carries a row is mapped to that row, so Tick can
        /// re-evaluate its gates.
        /// </summary>
        static readonly Dictionary<SpawnSystem.SpawnData, SpawnRow> _live = new Dictionary<SpawnSystem.SpawnData, SpawnRow>();
        /// <summary>
        /// These systems have already had one TryApply. ApplyAll reapplies to every system
        /// regardless of this set.
        /// </summary>
        static readonly HashSet<SpawnSystem> _applied = new HashSet<SpawnSystem>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// These flags find the private static Awake_Post for the Harmony postfix.
        /// </summary>
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;

        /// <summary>
        /// Bind loads the saved string and Parse fills the rows from it. Errors are logged rather
        /// than thrown, so the plug-in's startup continues.
        /// </summary>
        internal static void Init(Harmony harmony, ConfigFile config)
        {
            Rows = config.Bind("Spawns", "SpawnRows", "", "Natural spawn rows from the Beast Staff Spawn Editor, by ';'. Each: Prefab,Biome,enabled(0/1),chance,interval,maxSpawned,groupMin,groupMax,altMin,altMax,depthMin,depthMax,forest(0 any/1 in/2 outside),time(0 any/1 day/2 night),minDay,keyMode(0 none/1 after boss killed/2 while alive),requiredKey.");
            try
            {
                Parse();
                var m = AccessTools.Method(typeof(SpawnSystem), "Awake");
                if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(VariantSpawner).GetMethod("Awake_Post", Flags)));
                else WorldPlugin.Log?.LogWarning("[spawns] SpawnSystem.Awake not found; saved rows apply from Tick only.");
            }
            catch (Exception e) { WorldPlugin.Log?.LogWarning("[spawns] init failed: " + e.Message); }
        }

        /// <summary>
        /// Harmony passes the system that just woke as __instance. Errors are caught so none
        /// escapes the game's Awake.
        /// </summary>
        static void Awake_Post(SpawnSystem __instance) { try { TryApply(__instance); } catch (Exception e) { WorldPlugin.Log?.LogWarning("[spawns] apply failed: " + e.Message); } }

        /// Applies saved rows to systems whose lists were not there yet at Awake, and keeps the
        /// minDay / "while alive" gates of live rows in step with the world.
        internal static void Tick()
        {
            // TryApply acts once per system and only once the system has lists.
            foreach (var ss in SpawnSystem.m_instances) TryApply(ss);
            // Entries for systems no longer in the instance list are dropped, but only when the
            // set outgrows that list.
            if (_applied.Count > SpawnSystem.m_instances.Count) _applied.IntersectWith(SpawnSystem.m_instances);
            foreach (var kv in _live)
            {
                // A live entry is on only while its row is enabled and its gate is open. For
                // example, minDay 5 keeps it off on day 3 and on from day 5. It is written only on
                // change.
                bool want = kv.Value.enabled && GateOpen(kv.Value);
                if (kv.Key.m_enabled != want) kv.Key.m_enabled = want;
            }
        }

        internal static SpawnRow GetRow(string prefab, Heightmap.Biome biome)
        {
            // The caller gets a copy, so edits reach the rows only through SetRow.
            if (_rows.TryGetValue((prefab, biome), out var saved)) return Copy(saved);
            // With no saved row, the first game entry whose biome bits overlap is returned. A
            // Meadows|BlackForest entry answers a Meadows query.
            foreach (var ss in SpawnSystem.m_instances)
                foreach (var list in ss.m_spawnLists)
                    foreach (var d in list.m_spawners)
                        if (Matches(d, prefab, biome)) return FromData(d);
            // Returned when nothing matches: altitude from -20 and depth up to 0.
            return new SpawnRow { altMin = -20f, depthMax = 0f };
        }

        internal static void SetRow(string prefab, Heightmap.Biome biome, SpawnRow row)
        {
            // An empty prefab or null row is ignored. Otherwise a copy is stored, saved, and
            // applied to every system.
            if (string.IsNullOrEmpty(prefab) || row == null) return;
            _rows[(prefab, biome)] = Copy(row);
            Save(); ApplyAll();
        }

        internal static void RemoveRow(string prefab, Heightmap.Biome biome, bool allBiomes)
        {
            // With allBiomes, every row for the prefab goes. ApplyAll then restores the game's
            // data for those rows.
            foreach (var k in _rows.Keys.Where(k => k.prefab == prefab && (allBiomes || k.biome == biome)).ToList()) _rows.Remove(k);
            Save(); ApplyAll();
        }

        internal static void ClearAll() { _rows.Clear(); Save(); ApplyAll(); }

        static void TryApply(SpawnSystem ss)
        {
            // Add returns false for a system already applied, which skips it.
            if (ss != null && ss.m_spawnLists.Count > 0 && _applied.Add(ss)) Apply(ss);
        }

        static void ApplyAll()
        {
            foreach (var ss in SpawnSystem.m_instances)
                if (ss != null && ss.m_spawnLists.Count > 0) { _applied.Add(ss); Apply(ss); }
        }

        static void Apply(SpawnSystem ss)
        {
            foreach (var list in ss.m_spawnLists)
            {
                if (list == null) continue;
                // All entries are dropped from the live map. Only this code's own entries are
                // removed from the list, and the game entries are reassigned below.
                list.m_spawners.RemoveAll(d => { _live.Remove(d); return _added.Remove(d); });
                // Restoring also resets m_biome, which undoes the bit removal from an earlier
                // split.
                foreach (var d in list.m_spawners) if (_orig.TryGetValue(d, out var o)) Restore(o, d);
            }
            foreach (var kv in _rows)
            {
                var (prefab, biome) = kv.Key;
                bool first = true;
                foreach (var list in ss.m_spawnLists)
                {
                    if (list == null) continue;
                    // n is fixed before the loop, so copies appended by a split in this pass are
                    // not visited again.
                    for (int i = 0, n = list.m_spawners.Count; i < n; i++)
                    {
                        var d = list.m_spawners[i];
                        // Entries added earlier in this pass by other rows are never taken as game
                        // data.
                        if (_added.Contains(d) || !Matches(d, prefab, biome)) continue;
                        // The snapshot is taken on first touch only, so the stored state is always
                        // the game's own.
                        if (!_orig.ContainsKey(d)) _orig[d] = d.Clone();
                        var t = d;
                        if (d.m_biome != biome)
                        {
                            // Splitting example: a Meadows|BlackForest entry with a Meadows row
                            // keeps only BlackForest. A Meadows copy is appended, and the copy
                            // carries the row.
                            d.m_biome &= ~biome;
                            t = d.Clone(); t.m_biome = biome;
                            list.m_spawners.Add(t); _added.Add(t);
                        }
                        // One SpawnData carries the row; any further game entries for it are turned off.
                        if (first) { Set(t, kv.Value); _live[t] = kv.Value; first = false; }
                        else t.m_enabled = false;
                    }
                }
                // If some entry carried the row, this row is done. Otherwise a new entry goes into
                // the first non-null list.
                if (!first) continue;
                var go = ZNetScene.instance?.GetPrefab(prefab);
                var target = ss.m_spawnLists.FirstOrDefault(l => l != null);
                // Without a scene or a list, the row only logs. It stays saved and is tried again
                // on the next Apply.
                if (go == null || target == null) { WorldPlugin.Log?.LogWarning("[spawns] no prefab '" + prefab + "' to add a spawn for."); continue; }
                var nd = new SpawnSystem.SpawnData { m_name = prefab, m_prefab = go, m_biome = biome };
                Set(nd, kv.Value);
                target.m_spawners.Add(nd); _added.Add(nd); _live[nd] = kv.Value;
            }
        }

        /// <summary>
        /// The biome test checks for overlapping bits, not equality.
        /// </summary>
        static bool Matches(SpawnSystem.SpawnData d, string prefab, Heightmap.Biome biome)
            => d != null && d.m_prefab != null && d.m_prefab.name == prefab && (d.m_biome & biome) != 0;

        /// <summary>
        /// The gate is open when there is no ZoneSystem. minDay 0 means no day gate. keyMode 2
        /// closes once the key is set. keyMode 1 works through m_requiredGlobalKey in Set, not
        /// here.
        /// </summary>
        static bool GateOpen(SpawnRow r)
        {
            var zs = ZoneSystem.instance;
            if (zs == null) return true;
            if (r.minDay > 0 && zs.GetDay() < r.minDay) return false;
            return !(r.keyMode == 2 && !string.IsNullOrEmpty(r.reqKey) && zs.GetGlobalKey(r.reqKey));
        }

        /// <summary>
        /// groupMax is raised to at least groupMin, so 3 and 1 become 3-3. forest and time value 0
        /// set both flags; 1 and 2 set one flag each. The required key is written only for keyMode
        /// 1.
        /// </summary>
        static void Set(SpawnSystem.SpawnData d, SpawnRow r)
        {
            d.m_enabled = r.enabled && GateOpen(r);
            d.m_spawnChance = r.chance; d.m_spawnInterval = r.interval; d.m_maxSpawned = r.maxSpawned;
            d.m_groupSizeMin = r.groupMin; d.m_groupSizeMax = Math.Max(r.groupMin, r.groupMax);
            d.m_minAltitude = r.altMin; d.m_maxAltitude = r.altMax;
            d.m_minOceanDepth = r.depthMin; d.m_maxOceanDepth = r.depthMax;
            d.m_inForest = r.forest != 2; d.m_outsideForest = r.forest != 1;
            d.m_spawnAtDay = r.time != 2; d.m_spawnAtNight = r.time != 1;
            d.m_requiredGlobalKey = r.keyMode == 1 ? r.reqKey ?? "" : "";
        }

        /// <summary>
        /// Restore copies back every field Set writes, plus the biome.
        /// </summary>
        static void Restore(SpawnSystem.SpawnData o, SpawnSystem.SpawnData d)
        {
            d.m_biome = o.m_biome; d.m_enabled = o.m_enabled;
            d.m_spawnChance = o.m_spawnChance; d.m_spawnInterval = o.m_spawnInterval; d.m_maxSpawned = o.m_maxSpawned;
            d.m_groupSizeMin = o.m_groupSizeMin; d.m_groupSizeMax = o.m_groupSizeMax;
            d.m_minAltitude = o.m_minAltitude; d.m_maxAltitude = o.m_maxAltitude;
            d.m_minOceanDepth = o.m_minOceanDepth; d.m_maxOceanDepth = o.m_maxOceanDepth;
            d.m_inForest = o.m_inForest; d.m_outsideForest = o.m_outsideForest;
            d.m_spawnAtDay = o.m_spawnAtDay; d.m_spawnAtNight = o.m_spawnAtNight;
            d.m_requiredGlobalKey = o.m_requiredGlobalKey;
        }

        /// <summary>
        /// Equal flags, both set or both clear, read as 0 ("any"). Any required key reads as
        /// keyMode 1. minDay stays 0.
        /// </summary>
        static SpawnRow FromData(SpawnSystem.SpawnData d) => new SpawnRow
        {
            enabled = d.m_enabled, chance = d.m_spawnChance, interval = d.m_spawnInterval, maxSpawned = d.m_maxSpawned,
            groupMin = d.m_groupSizeMin, groupMax = d.m_groupSizeMax, altMin = d.m_minAltitude, altMax = d.m_maxAltitude,
            depthMin = d.m_minOceanDepth, depthMax = d.m_maxOceanDepth,
            forest = d.m_inForest == d.m_outsideForest ? 0 : d.m_inForest ? 1 : 2,
            time = d.m_spawnAtDay == d.m_spawnAtNight ? 0 : d.m_spawnAtDay ? 1 : 2,
            reqKey = d.m_requiredGlobalKey ?? "", keyMode = string.IsNullOrEmpty(d.m_requiredGlobalKey) ? 0 : 1
        };

        static SpawnRow Copy(SpawnRow r) => new SpawnRow
        {
            enabled = r.enabled, chance = r.chance, interval = r.interval, maxSpawned = r.maxSpawned, groupMin = r.groupMin,
            groupMax = r.groupMax, altMin = r.altMin, altMax = r.altMax, depthMin = r.depthMin, depthMax = r.depthMax,
            forest = r.forest, time = r.time, minDay = r.minDay, keyMode = r.keyMode, reqKey = r.reqKey ?? ""
        };

        /// <summary>
        /// The rows are written in dictionary order, one ';'-separated entry each.
        /// </summary>
        static void Save()
        {
            if (Rows == null) return;
            Rows.Value = string.Join(";", _rows.Select(kv =>
            {
                var r = kv.Value;
                return string.Join(",", kv.Key.prefab, kv.Key.biome.ToString(), r.enabled ? "1" : "0",
                    F(r.chance), F(r.interval), r.maxSpawned, r.groupMin, r.groupMax, F(r.altMin), F(r.altMax), F(r.depthMin), F(r.depthMax),
                    r.forest, r.time, r.minDay, r.keyMode, r.reqKey ?? "");
            }));
        }
        /// <summary>
        /// The "R" format round-trips, so Parse gets the same float back, for example 0.1f.
        /// </summary>
        static string F(float v) => v.ToString("R", Inv);

        /// <summary>
        /// A row needs at least 16 fields and a biome name (case-insensitive). A bad row is logged
        /// and skipped while the others load. enabled is true only for "1". A later duplicate key
        /// overwrites an earlier one.
        /// </summary>
        static void Parse()
        {
            _rows.Clear();
            foreach (var part in (Rows?.Value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split(',');
                try
                {
                    if (f.Length < 16 || !Enum.TryParse(f[1].Trim(), true, out Heightmap.Biome biome)) throw new FormatException();
                    float P(int i) => float.Parse(f[i], Inv);
                    int I(int i) => int.Parse(f[i], Inv);
                    _rows[(f[0].Trim(), biome)] = new SpawnRow
                    {
                        enabled = f[2].Trim() == "1", chance = P(3), interval = P(4), maxSpawned = I(5), groupMin = I(6), groupMax = I(7),
                        altMin = P(8), altMax = P(9), depthMin = P(10), depthMax = P(11), forest = I(12), time = I(13), minDay = I(14),
                        keyMode = I(15), reqKey = f.Length > 16 ? f[16].Trim() : ""
                    };
                }
                catch { WorldPlugin.Log?.LogWarning("[spawns] bad spawn row skipped: " + part); }
            }
        }
    }
}
