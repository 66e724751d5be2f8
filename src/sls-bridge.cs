/*
 * Holds two static helpers. SlsBridge reaches the level mod only through reflection and the plugin
 * registry. It resolves the API type once, indexes its public static methods by name and parameter
 * count, and returns false, 0 or null whenever the mod, a method or a call is missing or fails. It
 * also reads creature state directly from ZDO keys and reads config entries from the mod's own
 * ConfigFile. SpawnBlocker keeps two sets of blocked prefabs, loaded from and saved to one config
 * string, and destroys owned, untamed non-player characters that match a block, either as they
 * start or when a new block is added.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    // World's reflective bridge to StarLevelSystem (SLS). Everything here is soft: when SLS is absent or its API
    // can't be found, every call returns a neutral result and World keeps its own working paths.
    //
    // Creature state is read from SLS's ZDO keys: HasSettled() checks SLS_MODV2 / SLS_MODS (level & modifiers
    // settled on the instance) and IsNemesisBoss() checks SLS_NEM_BOSS (the boss-chance roll RESULT).
    internal static class SlsBridge
    {
        /// <summary>
        /// Key into the plugin registry: both Loaded and TryConfig depend on it matching the mod's
        /// plugin id.
        /// </summary>
        internal const string Guid = "MidnightsFX.StarLevelSystem";

        /// <summary>
        /// Distinct powers of two, so they combine with the | operator. ExSetup is 1 + 2 + 4 + 8 +
        /// 64 = 79, which leaves out ExHud and ExLoot.
        /// </summary>
        internal const int ExLevel = 1, ExStats = 2, ExModifiers = 4, ExAppearance = 8, ExHud = 16, ExLoot = 32, ExSpawnRules = 64;
        internal const int ExSetup = ExLevel | ExStats | ExModifiers | ExAppearance | ExSpawnRules;

        static bool _resolved;
        static Type _api;
        static int _version;
        /// <summary>
        /// Holds methods keyed as name/parameter count, for example GetCapability/1.
        /// </summary>
        static readonly Dictionary<string, MethodInfo> _methods = new Dictionary<string, MethodInfo>();
        /// <summary>
        /// Holds the names of methods whose call has already thrown, so each one logs at most one
        /// warning.
        /// </summary>
        static readonly HashSet<string> _failedOnce = new HashSet<string>();

        // SLS ZDO keys, by hash, resolved once in static field initializers; SLS state is only read, never written.
        static readonly int ZdoModsV2 = StringExtensionMethods.GetStableHashCode("SLS_MODV2");
        static readonly int ZdoModsV1 = StringExtensionMethods.GetStableHashCode("SLS_MODS");
        static readonly int ZdoNemesisBoss = StringExtensionMethods.GetStableHashCode("SLS_NEM_BOSS");

        internal static bool Loaded => Chainloader.PluginInfos.ContainsKey(Guid);

        static void Resolve()
        {
            if (_resolved) return;
            // Set before the lookup, so a missing mod or a failed lookup is not retried on later
            // calls.
            _resolved = true;
            try
            {
                if (!Loaded) return;
                _api = Type.GetType("StarLevelSystem.modules.APIReciever, StarLevelSystem", false);
                if (_api == null) { WorldPlugin.Log?.LogWarning("[sls] StarLevelSystem is loaded but its API class was not found; no SLS calls will be made."); return; }
                foreach (var mi in _api.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    // Overloads with the same parameter count share one key, so only the one
                    // GetMethods returns first can be called.
                    string key = mi.Name + "/" + mi.GetParameters().Length;
                    if (!_methods.ContainsKey(key))    // first overload wins
                        _methods[key] = mi;
                }
                // Invoke needs _api and the filled method table, which is why this call comes
                // last. A non-int result leaves the version at 0, and that makes Available false.
                var v = Invoke("GetApiVersion", 0);
                _version = v is int i ? i : 0;
                WorldPlugin.Log?.LogInfo($"[sls] StarLevelSystem API version {_version} found.");
            }
            catch (Exception e) { _api = null; WorldPlugin.Log?.LogWarning("[sls] API lookup failed: " + e.Message); }
        }

        /// <summary>
        /// Every read runs Resolve, so the first use performs the lookup.
        /// </summary>
        internal static bool Available { get { Resolve(); return _api != null && _version >= 1; } }

        /// <summary>
        /// argc selects the table entry and must equal the length of args. A missing method returns
        /// null without logging. Reflection wraps a thrown exception, so the inner exception's
        /// message is logged when there is one.
        /// </summary>
        static object Invoke(string name, int argc, params object[] args)
        {
            if (_api == null || !_methods.TryGetValue(name + "/" + argc, out var mi)) return null;
            try { return mi.Invoke(null, args); }
            catch (Exception e)
            {
                if (_failedOnce.Add(name)) WorldPlugin.Log?.LogWarning($"[sls] {name} failed (logged once): {(e.InnerException ?? e).Message}");
                return null;
            }
        }

        // Is a specific capability flag advertised by the loaded SLS?
        internal static bool Has(string capability)
        {
            if (!Available) return false;
            // A capability counts as present only for an int result of 1 or more, so a null or
            // non-int result reads as absent.
            var r = Invoke("GetCapability", 1, capability);
            return r is int i && i >= 1;
        }

        // Exclusion: register a creature predicate with SLS under the given source id.
        internal static bool RegisterExclusion(string sourceId, Func<Character, int> predicate)
        {
            if (!Has("CreatureExclusion")) return false;
            // The predicate is passed as a delegate object, and registration counts as done only
            // when the API returns true.
            var r = Invoke("RegisterCreatureExclusion", 2, sourceId, predicate);
            return r is bool b && b;
        }

        // Spawning: mark a creature as spawn-managed on the SLS side.
        internal static bool SpawnManaged(Character c)
        {
            if (c == null || !Has("SpawnManaged")) return false;
            var r = Invoke("SetCreatureSpawnManaged", 2, c, true);
            return r is bool b && b;
        }

        // Apply a level to a creature.
        internal static bool SetLevel(Character c, int level)
        {
            // Unlike the two calls above, this one requires only Available, not a capability flag.
            if (c == null || !Available) return false;
            var r = Invoke("UpdateCreatureLevel", 2, c, level);
            return r is bool b && b;
        }

        // Boss-modifier count on a creature, from SLS's modifier list for it.
        internal static int BossModifierCount(Character c)
        {
            if (c == null || !Available) return 0;
            // Any result that is not a Dictionary<string, int>, including null from a failed call,
            // counts as zero.
            var dict = Invoke("GetAllModifiersForCreature", 1, c) as Dictionary<string, int>;
            if (dict == null) return 0;
            int n = 0;
            foreach (var kv in dict)
                if (kv.Value == (int)ModifierType.boss && !string.Equals(kv.Key, "NoMods", StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        // True when SLS has actually rolled/promoted this creature into a nemesis-type boss (the
        // SLS_NEM_BOSS marker — the boss-chance roll RESULT, not just asset configuration).
        internal static bool IsNemesisBoss(Character c)
        {
            try
            {
                // Requires only Loaded, not the API. The marker is read from the ZDO, so this
                // works even when the API lookup failed, and it returns false for a missing or
                // invalid net view.
                if (c == null || !Loaded) return false;
                var nv = c.GetComponent<ZNetView>();
                var zdo = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
                return zdo != null && zdo.GetBool(ZdoNemesisBoss, false);
            }
            catch { return false; }
        }

        // True when SLS has SETTLED this creature — readable from the ZDO alone, so it works on remote instances too.
        internal static bool HasSettled(ZDO zdo)
        {
            // Either key is enough: a V2 string or a V1 byte array being present marks the
            // creature as settled.
            try { return zdo != null && (zdo.GetString(ZdoModsV2, null) != null || zdo.GetByteArray(ZdoModsV1, null) != null); }
            catch { return false; }
        }

        // Generic read of a STATIC BepInEx config bind by section/key (cached).
        static readonly Dictionary<string, ConfigEntryBase> _cfg = new Dictionary<string, ConfigEntryBase>();
        /// <summary>
        /// Only entries that are found get cached, so a missing entry is looked up again on every
        /// call. The cache key ignores T, so an entry cached under one type returns false when read
        /// as another.
        /// </summary>
        internal static bool TryConfig<T>(string section, string key, out T value)
        {
            value = default;
            try
            {
                string id = section + "/" + key;
                if (!_cfg.TryGetValue(id, out var cached))
                {
                    // Requires the mod's plugin instance, and nothing is cached until that
                    // instance exists.
                    if (!Chainloader.PluginInfos.TryGetValue(Guid, out var pi) || pi.Instance == null) return false;
                    pi.Instance.Config.TryGetEntry<T>(section, key, out ConfigEntry<T> e);
                    cached = e;
                    if (cached == null) return false;
                    _cfg[id] = cached;
                }
                if (cached is ConfigEntry<T> ce) { value = ce.Value; return true; }
            }
            catch { }
            return false;
        }
    }

    // Lets the Beast Staff's per-biome creature spawn editor disable specific creatures from spawning in this
    // world. Enforced by the owning instance on every character Start path; players and tamed pets are never
    // affected.
    internal static class SpawnBlocker
    {
        public static ConfigEntry<bool> Enable;
        public static ConfigEntry<string> Disabled;   // "Prefab" (everywhere) and/or "Prefab:Biome", ';'-separated

        static readonly HashSet<string> _global = new HashSet<string>();        // prefab blocked everywhere
        static readonly HashSet<string> _perBiome = new HashSet<string>();      // "prefab:biome"
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;

        /// <summary>
        /// Unlike raid scaling, this does not depend on raid ownership, only on the plugin's active
        /// flag and Enable.
        /// </summary>
        static bool On => WorldPlugin.Active && Enable != null && Enable.Value;

        public static void Init(Harmony h, ConfigFile config)
        {
            Enable   = config.Bind("SpawnBlocker", "Enable", true, "Allow disabling specific creatures from spawning in your world (per biome or everywhere). Toggled in-game from the Beast Staff Spawn Editor. Off = ignore the disable list entirely.");
            Disabled = config.Bind("SpawnBlocker", "DisabledSpawns", "", "Creatures blocked from spawning, by ';'. 'Prefab' = blocked in EVERY biome; 'Prefab:Biome' = blocked in that one biome only (e.g. 'Troll:Mountain;Wolf'). Edited in-game by the Beast Staff — players and tamed pets are never affected.");
            try
            {
                // Parsing runs before patching, so the first character to start already sees the
                // saved blocks.
                Parse();
                // Every Start(-like) path on every character type, not Character.Start alone.
                int n = 0;
                foreach (var mi in CharacterStarts.All())
                {
                    // Puts a prefix on each method that CharacterStarts.All yields. n counts these
                    // only to decide whether to warn.
                    h.Patch(mi, prefix: new HarmonyMethod(typeof(SpawnBlocker).GetMethod("Start_Pre", Flags)));
                    n++;
                }
                if (n == 0) WorldPlugin.Log?.LogWarning("[spawnblock] no Character.Start found; spawn blocker disabled.");
                WorldPlugin.Log?.LogInfo($"[spawnblock] initialized ({_global.Count} global, {_perBiome.Count} per-biome blocks).");
            }
            catch (Exception e) { WorldPlugin.Log?.LogWarning("[spawnblock] init failed: " + e.Message); }
        }

        /// <summary>
        /// Returning false skips the patched start method. The checks run cheapest first, so an
        /// empty list or a player or tamed character returns before any prefab or biome lookup.
        /// </summary>
        static bool Start_Pre(Character __instance)
        {
            try
            {
                if (!On || __instance == null) return true;
                if (_global.Count == 0 && _perBiome.Count == 0) return true;
                if (__instance.IsPlayer() || __instance.IsTamed()) return true;
                if (!IsBlocked(__instance)) return true;
                var nv = __instance.GetComponent<ZNetView>();
                // Only the owner destroys the character. On other instances it starts normally.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
                nv.Destroy();                                  // never spawned -> destroyed before it runs
                return false;
            }
            catch { return true; }                              // never break spawning on a blocker error
        }

        /// <summary>
        /// Checks the global set first and looks up the biome from the character's position only
        /// when per-biome blocks exist. Keys use the biome enum's name, as Parse writes them, and
        /// prefab names match case-sensitively.
        /// </summary>
        static bool IsBlocked(Character c)
        {
            try
            {
                string prefab = Utils.GetPrefabName(c.gameObject);
                if (_global.Contains(prefab)) return true;
                if (_perBiome.Count > 0)
                {
                    var biome = Heightmap.FindBiome(c.transform.position);
                    if (_perBiome.Contains(prefab + ":" + biome.ToString())) return true;
                }
                return false;
            }
            catch { return false; }
        }

        // ---- Beast Staff Spawn Editor API ----
        public static bool IsDisabled(string prefab, Heightmap.Biome biome) => _perBiome.Contains(prefab + ":" + biome.ToString());
        public static bool IsDisabledEverywhere(string prefab) => _global.Contains(prefab);

        /// <summary>
        /// HashSet Add and Remove ignore repeats, so setting the current state just saves again.
        /// Only enabling a block sweeps, and disabling one does not bring back creatures already
        /// destroyed.
        /// </summary>
        public static void SetDisabled(string prefab, Heightmap.Biome biome, bool on)
        {
            string key = prefab + ":" + biome.ToString();
            if (on) _perBiome.Add(key); else _perBiome.Remove(key);
            Save();
            if (on) SweepLoaded();
        }

        public static void SetDisabledEverywhere(string prefab, bool on)
        {
            if (on) _global.Add(prefab); else _global.Remove(prefab);
            Save();
            if (on) SweepLoaded();
        }

        /// <summary>
        /// Writes the empty string directly instead of calling Save, which gives the same value
        /// with both sets empty.
        /// </summary>
        public static void ClearAll() { _global.Clear(); _perBiome.Clear(); if (Disabled != null) Disabled.Value = ""; }

        // Remove every block for a creature — the everywhere rule and, with allBiomes, all of its per-biome rules.
        public static void ClearCreature(string prefab, bool allBiomes)
        {
            _global.Remove(prefab);
            if (allBiomes)
            {
                var rm = new List<string>();
                // The trailing colon stops Troll from matching a prefab that only starts with
                // those letters, such as TrollKing. Matching keys are collected first because a
                // HashSet cannot be changed while it is being enumerated.
                foreach (var k in _perBiome) if (k.StartsWith(prefab + ":")) rm.Add(k);
                foreach (var k in rm) _perBiome.Remove(k);
            }
            Save();
        }

        /// <summary>
        /// Applies Start_Pre's player, tamed, blocked and owner tests to characters that are
        /// already loaded.
        /// </summary>
        static void SweepLoaded()
        {
            try
            {
                foreach (var c in new List<Character>(Character.GetAllCharacters()))   // snapshot: Destroy during a live list iteration skips entries
                {
                    if (c == null || c.IsPlayer() || c.IsTamed() || !IsBlocked(c)) continue;
                    var nv = c.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                    nv.Destroy();
                }
            }
            catch (Exception e) { WorldPlugin.Log?.LogWarning("[spawnblock] sweep failed: " + e.Message); }
        }

        // ---- config persistence: "Prefab" everywhere, "Prefab:Biome" per-biome ----
        static void Parse()
        {
            // Rebuilds both sets from scratch, so entries removed from the config string do not
            // linger.
            _global.Clear(); _perBiome.Clear();
            if (Disabled == null || string.IsNullOrEmpty(Disabled.Value)) return;
            // Commas also separate entries, although Save writes only semicolons.
            foreach (var raw in Disabled.Value.Split(new char[] { ';', ',' }))
            {
                string s = raw.Trim();
                if (s.Length == 0) continue;
                // Example: ' troll:mountain ' becomes the key troll:Mountain. The biome is parsed
                // ignoring case and rewritten as the enum name, while the prefab keeps its case.
                // An unknown biome drops the entry, and anything after a second colon is ignored.
                if (s.IndexOf(':') >= 0)
                {
                    var p = s.Split(':');
                    if (p.Length >= 2 && Enum.TryParse(p[1].Trim(), true, out Heightmap.Biome b)) _perBiome.Add(p[0].Trim() + ":" + b.ToString());
                }
                else _global.Add(s);
            }
        }

        /// <summary>
        /// Writes global prefabs first, then per-biome keys, each in set order. Parse reads the
        /// result back into the same two sets.
        /// </summary>
        static void Save()
        {
            var parts = new List<string>();
            foreach (var p in _global) parts.Add(p);
            foreach (var k in _perBiome) parts.Add(k);
            if (Disabled != null) Disabled.Value = string.Join(";", parts.ToArray());
        }
    }
}
