/*
 * Gives each spawned creature a star tier drawn from a weight table, where tier t's weight is
 * multiplied by (1+difficulty)^t, so more difficulty moves the odds toward high stars. Difficulty
 * for a biome adds the configured base tilt, that biome's boss kills (optionally capped), a global
 * boss count and a nearby player's level term, then clamps the sum to MaxTilt. Boss counts are
 * kept as world global keys named prefix+N: ReadCount takes the highest N and WriteCount replaces
 * every key with that prefix. Init binds the settings and then runs the one-time curve migration.
 * SeedExistingWorldOnce back-fills counts from vanilla defeat flags, and OnBossKilled raises them
 * once a kill has passed IsRealBoss.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace SyvoNor
{
    /// <summary>
    /// Per-biome "world tilt" difficulty system.
    ///
    /// Every biome has a config TILT knob (a small additive number). Defeating that
    /// biome's boss raises that biome's tilt, and every boss defeat adds a smaller
    /// tilt to all biomes:
    ///
    ///     difficulty = biomeTilt(biome) + bossKills(biome)*BossKillTilt
    ///                + globalKills*GlobalTilt + playerLevel*PlayerLevelTilt      (clamped to MaxTilt)
    ///
    /// Kill counts are kept as world global keys, so they live on the world, never on the creature.
    ///
    /// **Star levels (0.2.0):** the difficulty is a TILT on a probability curve. Every
    /// spawned creature rolls a star from a 0..MaxStar table
    /// (weight(t) = TierWeights[t] × (1+difficulty)^t).
    /// </summary>
    public static class DifficultyTracker
    {
        // --------------------------------------------------------------- config

        private const string DefaultWeights = "100,40,16,6.4,2.432,0.8755,0.2977,0.0953,0.0286,0.008,0.0021";

        /// <summary>Star-curve generation marker: a cfg below it gets its curve keys reset to the
        /// 0.2.0 defaults once (see MigrateCurve).</summary>
        private const int CurveVersion = 2;
        /// <summary>
        /// Holds the migration stamp. Its default of 0 means a fresh config also enters
        /// MigrateCurve, but with every curve key still on its default it is only stamped to
        /// CurveVersion.
        /// </summary>
        public static ConfigEntry<int> StarCurveVersion;

        /// <summary>
        /// Upper bound applied by CountedGlobal when GlobalTiltDistinct is on.
        /// </summary>
        private const int MaxDistinctBosses = 8;           // distinct-boss cap (DistinctBossesDefeated)

        /// <summary>Two kills of the same boss prefab within this many seconds count once
        /// (split boss copies).</summary>
        private const float SplitCopyWindow = 300f;

        public static ConfigEntry<float> BossKillTilt;      // +tilt per counted kill of a biome's boss
        public static ConfigEntry<float> GlobalTilt;        // +tilt to ALL biomes, counted via GlobalTiltDistinct below
        public static ConfigEntry<float> PlayerLevelTilt;   // +tilt per Saga/RPG player level
        public static ConfigEntry<float> PlayerScanRange;   // metres for the "nearest player" scan
        public static ConfigEntry<bool> SeedFromVanillaBosses; // back-fill on existing worlds
        public static ConfigEntry<float> MaxTilt;           // HARD cap (0.40 = 10★ ~1/3,700, 0★ ~45%)
        public static ConfigEntry<int> MaxStar;             // star cap (10)
        /// <summary>
        /// Parsed by Weights(): position in the list is the star tier, so entry 0 is the 0★ weight.
        /// </summary>
        public static ConfigEntry<string> TierWeights;
        /// <summary>
        /// CountedBossKills treats 0 or any negative value as no cap.
        /// </summary>
        public static ConfigEntry<int> BossKillTiltMaxKills;
        /// <summary>
        /// Selects whether CountedGlobal reads the vanilla defeated_* flags or the raw rpg_gd_ kill
        /// counter.
        /// </summary>
        public static ConfigEntry<bool> GlobalTiltDistinct;
        /// <summary>
        /// When unbound (null), SpawnPlayerLevel behaves as if this were true.
        /// </summary>
        public static ConfigEntry<bool> PlayerLevelFromHighest;

        /// <summary>
        /// Shared by every caller; SetWeight clones it before editing so the cached array is not
        /// changed in place.
        /// </summary>
        private static float[] _weights;       // cached parse of TierWeights
        /// <summary>cfg source the cache was parsed from: a live edit refreshes the cache.</summary>
        private static string _weightsSrc;

        /// <summary>True only for REAL bosses: not the Kall phase 1/2 copies, not a Nemesis, not a
        /// biome variant; it needs a known boss prefab or a defeat key. Kills of the same boss
        /// prefab arriving within SplitCopyWindow count ONCE.</summary>
        public static bool IsRealBoss(Character c, out string why)
        {
            // The out parameter must be set on every path, so it starts empty for the accepted
            // case.
            why = "";
            if (c == null) { why = "null"; return false; }
            string prefab = Utils.GetPrefabName(c.gameObject);
            // Excluded BY MECHANIC, not by special-casing: these only end a phase of the fight,
            // so the kill waits for the FrozenKing_p3 finish.
            if (NeverBossKill.Contains(prefab))
            { why = "Kall phase 1/2 (the fight counts once, on FrozenKing_p3)"; return false; }
            // StarLevelSystem Nemesis bosses: counting them too would stack the world tilt.
            if (SlsBridge.IsNemesisBoss(c))
            { why = "StarLevelSystem Nemesis boss"; return false; }
            // Biome-variant bosses are not counted.
            if (BiomeVariants.IsVariantBoss(c))
            { why = "World biome variant"; return false; }

            // A kill qualifies if its prefab is in BossBiome or the creature sets a defeat key, so
            // modded bosses with a key also count.
            if (!BossBiome.ContainsKey(prefab) && string.IsNullOrEmpty(c.m_defeatSetGlobalKey))
            { why = "no boss prefab / defeat key (mini, bar elite or summon)"; return false; }

            // Realtime since startup, kept only in memory, so the split-copy guard starts fresh
            // after a restart.
            float now = Time.realtimeSinceStartup;
            // Example: counted at 1000 s, a copy dies at 1200 s (200 < 300) and is rejected; a
            // rejection does not move the timestamp, so another death at 1350 s counts.
            if (_lastCounted.TryGetValue(prefab, out float last) && now - last < SplitCopyWindow)
            { why = $"same boss already counted {now - last:0} s ago (split copy)"; return false; }
            // Calling this records the kill, so asking twice about the same death rejects the
            // second call.
            _lastCounted[prefab] = now;
            return true;
        }

        // --------------------------------------------------------------- init

        public static void Init(ConfigFile config)
        {
            // Each curve key and the marker must be bound before MigrateCurve runs at the end,
            // because it reads and resets them.
            TierWeights = config.Bind("CreatureLeveling", "TierWeights", DefaultWeights,
                "Base spawn WEIGHTS for tiers 0★,1★,…,10★ (comma-separated). The default ('100,40,16,6.4,2.432,0.8755,0.2977,0.0953,0.0286,0.008,0.0021') is the 'middle ground' curve: ~48% of fresh-Meadows creatures starred, 10★ ≈ 1.1%. Bigger high-tier numbers = more high-star creatures. Progression multiplies weight[t] by (1+Difficulty)^t, so the tail fattens as you advance.");
            // Fills each BiomeRow.Tilt; Row and WorldTilt read it, and MigrateCurve adds these
            // entries to its reset list.
            foreach (var b in Biomes)
                b.Tilt = config.Bind("CreatureLeveling", "BiomeTilt_" + b.Name, b.Default,
                    "Difficulty TILT added in " + b.Name + " (0 = the default tier curve; higher = fatter high-star tail). Each +0.1 multiplies a tier's weight by ~1.1^tier, so the top tiers grow fastest.");
            // MaxTier clamps this to 1..(weight count − 1), so it cannot go past the weight table.
            MaxStar = config.Bind("CreatureLeveling", "MaxStar", 10,
                "Highest star a creature can reach (1-10+). Level = star+1; HP scales linearly (10★ = 11× base HP).");
            BossKillTilt = config.Bind("CreatureLeveling", "BossKillTilt", 0.02f,
                "Difficulty tilt added to a biome for EACH time that biome's boss has been defeated in this world (+2% = 0.02), counted up to BossKillTiltMaxKills kills. Permanently fattens that biome's high-star tail.");
            BossKillTiltMaxKills = config.Bind("CreatureLeveling", "BossKillTiltMaxKills", 5,
                "How many kills of a biome's boss count toward BossKillTilt (5 = at most +0.10 from re-kills). 0 = no limit (the pre-0.2.0 behaviour).");
            GlobalTilt = config.Bind("CreatureLeveling", "GlobalTilt", 0.01f,
                "Difficulty tilt added to EVERY biome per boss defeated (+1% = 0.01). With GlobalTiltDistinct each vanilla boss counts once (max " + MaxDistinctBosses + "); without it every boss kill counts, re-kills included.");
            GlobalTiltDistinct = config.Bind("CreatureLeveling", "GlobalTiltDistinct", true,
                "Count each vanilla boss (its defeated_* world key) ONCE for GlobalTilt, max " + MaxDistinctBosses + ". false = count every boss kill, re-kills included (the pre-0.2.0 behaviour).");
            PlayerLevelTilt = config.Bind("CreatureLeveling", "PlayerLevelTilt", 0.001f,
                "Difficulty tilt added per Saga/RPG LEVEL when a creature spawns (+0.1% = 0.001; level 100 adds +0.10). 0 = off.");
            PlayerLevelFromHighest = config.Bind("CreatureLeveling", "PlayerLevelFromHighest", true,
                "Use the HIGHEST level among players within PlayerScanRange of the spawn (fallback: the local player; 1 if none). false = the NEAREST player's level (the pre-0.2.0 behaviour).");
            PlayerScanRange = config.Bind("CreatureLeveling", "PlayerScanRange", 200f,
                "How far (m) to look for players when scaling a spawn to player level. Falls back to the local player.");
            SeedFromVanillaBosses = config.Bind("CreatureLeveling", "SeedFromVanillaBosses", true,
                "On an EXISTING world, back-fill each biome's difficulty from the vanilla boss-defeated flags the first time the mod runs (each already-defeated boss seeds that biome at 1 kill). Our own counter takes over after.");
            MaxTilt = config.Bind("CreatureLeveling", "MaxTilt", 0.4f,
                "Hard cap on total difficulty tilt (biome + bosses + global + player), so the high-star tail can't run away. At 0.40 a 10★ is about 1 in 3,700 and 0★ is still the most common tier (~45%).");
            StarCurveVersion = config.Bind("CreatureLeveling", "StarCurveVersion", 0,
                "Internal: config migration marker for the 0.2.0 star curve. Below " + CurveVersion + " = the curve keys (TierWeights, BiomeTilt_*, BossKillTilt, GlobalTilt, PlayerLevelTilt, MaxTilt) are reset to the new defaults ONCE on the next start (old values logged, cfg backed up to .pre_stars.bak). Leave it alone after that; your own edits stay.");
            // Runs last so that every entry it compares and resets is already bound.
            MigrateCurve(config);
        }

        /// <summary>One-shot reset of the curve keys to the 0.2.0 defaults: backs up the cfg, logs
        /// every old value, then stamps StarCurveVersion.</summary>
        private static void MigrateCurve(ConfigFile config)
        {
            try
            {
                // Already stamped at or above CurveVersion: nothing to do, and later edits to the
                // keys are left alone.
                if (StarCurveVersion.Value >= CurveVersion) return;

                // Only these curve keys and the biome tilts are reset; MaxStar, PlayerScanRange
                // and the other settings keep their values.
                var keys = new List<ConfigEntryBase> { TierWeights, BossKillTilt, GlobalTilt, PlayerLevelTilt, MaxTilt };
                foreach (var b in Biomes) keys.Add(b.Tilt);

                var changed = new List<ConfigEntryBase>();
                // Boxed Equals compares exact values, so any key that differs at all from its
                // default is reset.
                foreach (var e in keys)
                    if (e != null && !Equals(e.BoxedValue, e.DefaultValue)) changed.Add(e);

                // Nothing differs from the defaults, so no backup is made; only the marker is
                // stamped.
                if (changed.Count == 0)
                {
                    StarCurveVersion.Value = CurveVersion;
                    WorldPlugin.Log?.LogInfo("[difficulty] star curve migration: all curve keys already on the 0.2.0 defaults.");
                    return;
                }

                // A copy is made only if no backup exists yet, so an older backup is not
                // overwritten; if the copy fails, a warning is logged and the migration goes on.
                string backup = config.ConfigFilePath + ".pre_stars.bak";
                try
                {
                    if (File.Exists(config.ConfigFilePath) && !File.Exists(backup))
                        File.Copy(config.ConfigFilePath, backup);
                }
                catch (Exception ex)
                {
                    WorldPlugin.Log?.LogWarning("[difficulty] could not write " + backup + ": " + ex.Message);
                }

                // Automatic saving is paused so the resets and the new marker reach the file in
                // the single Save call below, then the caller's setting is restored.
                bool saveOnSet = config.SaveOnConfigSet;
                config.SaveOnConfigSet = false;
                foreach (var e in changed)
                {
                    // Formats numeric defaults with the invariant culture, so the log shows 0.02
                    // and not a locale-specific decimal comma.
                    object def = e.DefaultValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : e.DefaultValue;
                    WorldPlugin.Log?.LogInfo("[difficulty] star curve migration: [" + e.Definition.Section + "] " + e.Definition.Key
                        + " = " + string.Format("{0}  ->  {1}", e.GetSerializedValue(), def));
                    e.BoxedValue = e.DefaultValue;
                }
                StarCurveVersion.Value = CurveVersion;
                config.SaveOnConfigSet = saveOnSet;
                config.Save();
                WorldPlugin.Log?.LogInfo(string.Format("[difficulty] star curve migration: {0} key(s) moved to the 0.2.0 defaults (old cfg: {1}).", changed.Count, backup));
            }
            catch (Exception ex)
            {
                WorldPlugin.Log?.LogWarning("[difficulty] star curve migration failed: " + ex.Message);
            }
        }

        // ----------------------------------------------------------------- biomes

        private static BiomeRow Row(string name)
        {
            // Exact, case-sensitive name match; returns null for a name not in the table, which
            // WorldTilt treats as a base tilt of 0.
            foreach (var b in Biomes)
                if (b.Name == name) return b;
            return null;
        }

        public static string BiomeAt(Vector3 pos)
        {
            // FindBiome returns flag bits; the first table row whose flag overlaps wins, and when
            // none matches the result is meadows.
            Heightmap.Biome biome = Heightmap.FindBiome(pos);
            foreach (var b in Biomes)
                if ((biome & b.Flag) != 0) return b.Name;
            return "meadows";
        }

        // ------------------------------------------------------------- weights

        private static float[] Weights()
        {
            // Before Init, TierWeights is null and the built-in default string is used.
            string src = TierWeights != null ? TierWeights.Value : DefaultWeights;
            // The cache is reused only while the source text is exactly the same string.
            if (_weights != null && src == _weightsSrc) return _weights;

            _weightsSrc = src;
            var list = new List<float>();
            foreach (var s in src.Split(new[] { ',' }))
            {
                // Entries that fail to parse are dropped, not zero-filled, so later tiers shift
                // down: "100,x,16" gives [100,16], making 16 the 1★ weight; negative values become
                // 0.
                if (float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float w))
                    list.Add(Mathf.Max(0f, w));
            }
            // Fewer than two usable weights fall back to the default table, so tiers 0 and 1
            // always exist and MaxTier's upper bound is at least 1.
            if (list.Count < 2)
            {
                list.Clear();
                foreach (var s in DefaultWeights.Split(new[] { ',' }))
                    list.Add(float.Parse(s, CultureInfo.InvariantCulture));
            }
            _weights = list.ToArray();
            return _weights;
        }

        public static int WeightCount() => Weights().Length;

        public static float GetWeight(int tier)
        {
            float[] w = Weights();
            return tier >= 0 && tier < w.Length ? w[tier] : 0f;
        }

        /// <summary>
        /// Rewrites the whole weight string from a clone; setting Value changes the source text, so
        /// the next Weights() call parses it again.
        /// </summary>
        public static void SetWeight(int tier, float value)
        {
            float[] w = Weights();
            // A tier outside the table or an unbound setting leaves everything unchanged.
            if (tier < 0 || tier >= w.Length || TierWeights == null) return;
            float[] copy = (float[])w.Clone();
            copy[tier] = Mathf.Max(0f, value);
            var sb = new StringBuilder();
            for (int i = 0; i < copy.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Every weight is written back with at most three decimals, so one edit also
                // rounds the others: 0.0953 becomes 0.095 and 0.0021 becomes 0.002.
                sb.Append(copy[i].ToString("0.###", CultureInfo.InvariantCulture));
            }
            TierWeights.Value = sb.ToString();
        }

        // ------------------------------------------------------------- difficulty

        public static float WorldTilt(string biome)
        {
            // Example with the defaults: blackforest 0.03 + 2 kills × 0.02 + 3 distinct bosses ×
            // 0.01 = 0.10. There is no clamp here; Difficulty applies it.
            BiomeRow row = Row(biome);
            float tilt = row != null ? row.Tilt.Value : 0f;
            return tilt + CountedBossKills(biome) * BossKillTilt.Value + CountedGlobal() * GlobalTilt.Value;
        }

        public static int CountedBossKills(string biome)
        {
            int kills = BossKills(biome);
            int cap = BossKillTiltMaxKills != null ? BossKillTiltMaxKills.Value : 0;
            // Example: 7 recorded kills with a cap of 5 count as 5.
            return cap > 0 ? Mathf.Min(kills, cap) : kills;
        }

        public static int CountedGlobal()
        {
            // An unbound or false setting counts every recorded boss kill, re-kills included.
            if (GlobalTiltDistinct == null || !GlobalTiltDistinct.Value) return GlobalKills();
            return Mathf.Min(DistinctBossesDefeated(), MaxDistinctBosses);
        }

        public static int DistinctBossesDefeated()
        {
            // Counts how many vanilla defeat flags the world has set; returns 0 when no ZoneSystem
            // exists.
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return 0;
            int n = 0;
            foreach (var key in VanillaBossKey.Values)
                if (zs.GetGlobalKey(key)) n++;
            return n;
        }

        public static float Difficulty(string biome, int playerLevel)
        {
            // A negative player level counts as 0. Example: WorldTilt 0.10 + level 50 × 0.001 =
            // 0.15, then clamped to 0..MaxTilt, so a negative total becomes 0.
            float d = WorldTilt(biome) + Mathf.Max(0, playerLevel) * (PlayerLevelTilt != null ? PlayerLevelTilt.Value : 0f);
            return Mathf.Clamp(d, 0f, MaxTilt != null ? MaxTilt.Value : 0.4f);
        }

        /// <summary>
        /// Example: 11 weights with MaxStar set to 15 still gives 10.
        /// </summary>
        private static int MaxTier() => Mathf.Clamp(MaxStar != null ? MaxStar.Value : 10, 1, Weights().Length - 1);

        public static double[] TierWeightsFor(string biome, int playerLevel)
        {
            float[] w = Weights();
            int max = MaxTier();
            double factor = 1d + Difficulty(biome, playerLevel);
            // Tiers above max are left out of the roll entirely rather than added to the top tier.
            double[] result = new double[max + 1];
            double mult = 1d;
            for (int t = 0; t <= max; t++)
            {
                // mult equals factor^t, built one step at a time. With factor 1.1, tier 2 is 16 ×
                // 1.21 = 19.36.
                result[t] = w[t] * mult;
                mult *= factor;
            }
            return result;
        }

        public static float TierProbability(string biome, int playerLevel, int tier)
        {
            // Builds the whole table on each call and divides one tier's weight by the sum over
            // tiers 0..max; a tier outside that range returns 0.
            double[] w = TierWeightsFor(biome, playerLevel);
            if (tier < 0 || tier >= w.Length) return 0f;
            double total = 0d;
            foreach (double x in w) total += x;
            return total <= 0d ? 0f : (float)(w[tier] / total);
        }

        public static int RollTier(string biome, int playerLevel)
        {
            double[] w = TierWeightsFor(biome, playerLevel);
            double total = 0d;
            foreach (double x in w) total += x;
            // A table that is all zeros always yields 0★.
            if (total <= 0d) return 0;
            // Example: weights [100,40,16] sum to 156; a roll of 0.7 × 156 = 109.2 passes 100,
            // falls within 140, and picks 1★.
            double roll = UnityEngine.Random.value * total;
            double acc = 0d;
            for (int t = 0; t < w.Length; t++)
            {
                acc += w[t];
                if (roll <= acc) return t;
            }
            // Reached only if float rounding leaves the roll above the final running total.
            return w.Length - 1;
        }

        // ------------------------------------------------------------- players

        public static int NearestPlayerLevel(Vector3 pos)
        {
            try
            {
                float range = PlayerScanRange != null ? PlayerScanRange.Value : 200f;
                // Closest player within range, otherwise the local player even if far away; with
                // neither present, or on any exception, the level is 1.
                Player p = Player.GetClosestPlayer(pos, range) ?? Player.m_localPlayer;
                return p != null ? WorldPlugin.PlayerLevel(p) : 1;
            }
            catch
            {
                return 1;
            }
        }

        public static int HighestPlayerLevel(Vector3 pos)
        {
            try
            {
                float range = PlayerScanRange != null ? PlayerScanRange.Value : 200f;
                // The static buffer is cleared before and after use, so it holds nothing between
                // calls.
                _inRange.Clear();
                Player.GetPlayersInRange(pos, range, _inRange);
                int best = 0;
                foreach (var p in _inRange)
                    if (p != null) best = Mathf.Max(best, WorldPlugin.PlayerLevel(p));
                _inRange.Clear();
                // Players whose level is 0 or lower never raise best, so if nobody in range has a
                // level of at least 1, the local player's level is used (or 1).
                if (best > 0) return best;
                return Player.m_localPlayer != null ? WorldPlugin.PlayerLevel(Player.m_localPlayer) : 1;
            }
            catch
            {
                return 1;
            }
        }

        public static int SpawnPlayerLevel(Vector3 pos) =>
            PlayerLevelFromHighest == null || PlayerLevelFromHighest.Value ? HighestPlayerLevel(pos) : NearestPlayerLevel(pos);

        // ------------------------------------------------------------- boss kills

        public static void SeedExistingWorldOnce()
        {
            try
            {
                // The "rpg_seeded" key is set even when nothing was seeded, so seeding happens at
                // most once per world, and flags set later are counted only through OnBossKilled.
                if (SeedFromVanillaBosses == null || !SeedFromVanillaBosses.Value) return;
                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null || zs.GetGlobalKey("rpg_seeded")) return;
                int seeded = 0;
                foreach (var kv in VanillaBossKey)
                {
                    // Only biomes without any recorded kills are seeded, at 1. deepnorth has no
                    // entry in VanillaBossKey, so it is never seeded.
                    if (zs.GetGlobalKey(kv.Value) && BossKills(kv.Key) == 0)
                    {
                        WriteCount("rpg_bk_" + kv.Key + "_", 1);
                        seeded++;
                    }
                }
                // The global counter is raised to the seeded count only if it is lower; it is
                // never lowered.
                if (seeded > 0 && GlobalKills() < seeded) WriteCount("rpg_gd_", seeded);
                zs.SetGlobalKey("rpg_seeded");
                WorldPlugin.Log?.LogInfo(string.Format("[difficulty] existing world back-filled from vanilla boss flags: {0} biome(s) seeded.", seeded));
            }
            catch (Exception ex)
            {
                WorldPlugin.Log?.LogWarning("[difficulty] world seeding failed: " + ex.Message);
            }
        }

        public static void OnBossKilled(Character boss)
        {
            try
            {
                if (boss == null) return;
                string prefab = Utils.GetPrefabName(boss.gameObject);
                // Bosses missing from BossBiome are assigned to the biome where they died.
                if (!BossBiome.TryGetValue(prefab, out string biome))
                    biome = BiomeAt(boss.transform.position);
                // This does not call IsRealBoss itself; it adds one to both the biome count and
                // the global count each time it runs.
                int kills = BossKills(biome) + 1;
                WriteCount("rpg_bk_" + biome + "_", kills);
                int global = GlobalKills() + 1;
                WriteCount("rpg_gd_", global);
                // Same value that BiomeTier returns: 1 + kills, so the first kill makes Tier 2.
                int tier = 1 + kills;
                WorldPlugin.Log?.LogInfo(string.Format("[difficulty] boss '{0}' defeated -> {1} kills={2} (Tier {3}), global={4}. ", prefab, biome, kills, tier, global)
                    + string.Format("{0} tilt now {1:0.###} (10★ chance {2:P2}).", biome, WorldTilt(biome), TierProbability(biome, 0, MaxTier())));
                BiomeAnnounce.Announce(WorldPlugin.SlsMode
                    ? string.Format("The {0} rises to Tier {1} — its raids grow more relentless.", Pretty(biome), tier)
                    : string.Format("The {0} rises to Tier {1} — its creatures grow stronger, and its raids more relentless.", Pretty(biome), tier));
                // Refreshed after the counters are written so the raid rate reflects the new kill.
                RaidScaling.RefreshGlobalRate();
            }
            catch (Exception ex)
            {
                WorldPlugin.Log?.LogWarning("[difficulty] boss-kill tracking failed: " + ex.Message);
            }
        }

        public static int BossKills(string biome) => ReadCount("rpg_bk_" + biome + "_");
        public static int GlobalKills() => ReadCount("rpg_gd_");
        public static int BiomeTier(string biome) => 1 + BossKills(biome);

        public static string Pretty(string biome)
        {
            switch (biome)
            {
                case "blackforest": return "Black Forest";
                case "deepnorth": return "Deep North";
                case "ashlands": return "Ashlands";
            }
            // The three special names get spaced or fixed forms; any other name has only its first
            // letter capitalised, and an empty string is returned unchanged.
            if (biome.Length <= 0) return biome;
            return char.ToUpper(biome[0]) + biome.Substring(1);
        }

        /// <summary>Highest number N among the world global keys "prefix"+N (0 if none).</summary>
        private static int ReadCount(string prefix)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return 0;
            List<string> keys = zs.GetGlobalKeys();
            if (keys == null) return 0;
            int best = 0;
            foreach (var k in keys)
            {
                // Each prefix ends with an underscore, so "rpg_bk_swamp_" cannot match keys of
                // another biome; suffixes that are not numbers are skipped.
                if (k == null || !k.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (int.TryParse(k.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > best)
                    best = n;
            }
            // Taking the highest value tolerates leftover keys: rpg_gd_3 and rpg_gd_4 together
            // read as 4.
            return best;
        }

        /// <summary>Replaces every "prefix"+N world key with the single key "prefix"+n.</summary>
        private static void WriteCount(string prefix, int n)
        {
            // Example: WriteCount("rpg_gd_", 5) with rpg_gd_4 present removes rpg_gd_4 and sets
            // rpg_gd_5. Without a ZoneSystem it does nothing.
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return;
            List<string> keys = zs.GetGlobalKeys();
            if (keys != null)
            {
                var stale = new List<string>();
                foreach (var k in keys)
                    if (k != null && k.StartsWith(prefix, StringComparison.Ordinal) && k != prefix + n.ToString())
                        stale.Add(k);
                foreach (var k in stale) zs.RemoveGlobalKey(k);
            }
            zs.SetGlobalKey(prefix + n.ToString(CultureInfo.InvariantCulture));
        }

        // ------------------------------------------------------------- tables

        public static readonly BiomeRow[] Biomes = new BiomeRow[]
        {
            new BiomeRow { Name = "meadows",    Flag = Heightmap.Biome.Meadows,   Default = 0.00f },
            new BiomeRow { Name = "blackforest",Flag = Heightmap.Biome.BlackForest, Default = 0.03f },
            new BiomeRow { Name = "swamp",      Flag = Heightmap.Biome.Swamp,     Default = 0.06f },
            new BiomeRow { Name = "mountain",   Flag = Heightmap.Biome.Mountain,  Default = 0.09f },
            new BiomeRow { Name = "plains",     Flag = Heightmap.Biome.Plains,    Default = 0.12f },
            new BiomeRow { Name = "mistlands",  Flag = Heightmap.Biome.Mistlands, Default = 0.15f },
            new BiomeRow { Name = "ashlands",   Flag = Heightmap.Biome.AshLands,  Default = 0.18f },
            new BiomeRow { Name = "deepnorth",  Flag = Heightmap.Biome.DeepNorth, Default = 0.21f },
            new BiomeRow { Name = "ocean",      Flag = Heightmap.Biome.Ocean,     Default = 0.06f }, // mirrors swamp
        };

        /// <summary>
        /// Case-insensitive lookup used by IsRealBoss to qualify a kill and by OnBossKilled to pick
        /// the biome; the Deep North fight maps through its final phase prefab.
        /// </summary>
        private static readonly Dictionary<string, string> BossBiome =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Eikthyr", "meadows" },
                { "gd_king", "blackforest" },
                { "Bonemass", "swamp" },
                { "Dragon", "mountain" },
                { "GoblinKing", "plains" },
                { "SeekerQueen", "mistlands" },
                { "Fader", "ashlands" },
                { "FrozenKing_p3", "deepnorth" },
            };

        /// <summary>
        /// These prefabs are always rejected by IsRealBoss, even if they set a defeat key.
        /// </summary>
        private static readonly HashSet<string> NeverBossKill =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "FrozenKing", "FrozenKing_p2" };

        /// <summary>Boss prefab -> realtime it was last counted (split-copy guard).</summary>
        private static readonly Dictionary<string, float> _lastCounted =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Case-sensitive key lookup. deepnorth has no entry, so it adds nothing to
        /// DistinctBossesDefeated and is never seeded.
        /// </summary>
        private static readonly Dictionary<string, string> VanillaBossKey = new Dictionary<string, string>
        {
            { "meadows", "defeated_eikthyr" },
            { "blackforest", "defeated_gdking" },
            { "swamp", "defeated_bonemass" },
            { "mountain", "defeated_dragon" },
            { "plains", "defeated_goblinking" },
            { "mistlands", "defeated_queen" },
            { "ashlands", "defeated_fader" },
        };

        /// <summary>
        /// Reusable buffer for HighestPlayerLevel, so each scan does not create a new list.
        /// </summary>
        private static readonly List<Player> _inRange = new List<Player>();

        /// <summary>One biome row: config name, zone flag, default tilt and its config entry.</summary>
        public sealed class BiomeRow
        {
            /// <summary>
            /// Must match the biome names used in the rpg_bk_ keys and in BossBiome and
            /// VanillaBossKey.
            /// </summary>
            public string Name;
            /// <summary>
            /// BiomeAt tests this flag against the result of Heightmap.FindBiome.
            /// </summary>
            public Heightmap.Biome Flag;
            /// <summary>
            /// Used as the bound default for the biome's tilt, so MigrateCurve resets to this
            /// value.
            /// </summary>
            public float Default;
            public ConfigEntry<float> Tilt;   // per-biome tilt
        }
    }
}
