/*
 * Boots the mod. It binds the master switch and the star-system choice, creates one Harmony
 * instance and passes it with the config to each feature module's Init. It then patches
 * BiomeAnnounce and SeedWorld, registers the creature exclusion callback and hooks herd-kind
 * registration and optional content setup. SlsMode decides who owns star levels from the
 * StarSystem setting and whether SlsBridge reports the other leveling mod as loaded. Update
 * publishes the local player's level into its network object while Active, so PlayerLevel on other
 * clients can read it, and then runs the module ticks. Loc localizes strings through the game's
 * Localization, found by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    // Reflection bridge to the game's Localization; T() returns the input unchanged when it is unavailable.
    internal static class Loc
    {
        /// <summary>
        /// _tried makes Resolve run at most once, on the first non-empty call; if Localization
        /// cannot be found at that moment, later calls keep returning their input unchanged.
        /// </summary>
        private static bool _tried;
        private static object _inst;
        private static MethodInfo _localize;
        public static string T(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (!_tried)
            {
                _tried = true;
                Resolve();
            }
            if (_inst != null && _localize != null)
                try { return (string)_localize.Invoke(_inst, new object[] { s }); } catch { }
            return s;
        }
        private static void Resolve()
        {
            try
            {
                Type t = null;
                // Scans every loaded assembly for a top-level type named Localization and stops at
                // the first hit; GetType errors from individual assemblies are ignored.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try { t = a.GetType("Localization"); } catch { }
                    if (t != null) break;
                }
                if (t == null) return;
                // The singleton is read from a public static property named instance, falling back
                // to a static field m_instance; if both are null, _inst stays null and T passes
                // strings through.
                var pi = t.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                _inst = pi != null ? pi.GetValue(null) : null;
                if (_inst == null)
                {
                    var fi = t.GetField("m_instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    _inst = fi != null ? fi.GetValue(null) : null;
                }
                _localize = t.GetMethod("Localize", new[] { typeof(string) });
            }
            catch { }
        }
    }

    [BepInPlugin(Guid, "SyvoNor", "0.4.1")]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class WorldPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.example.syvonor";
        internal static ManualLogSource Log;
        internal static WorldPlugin Instance;
        /// <summary>
        /// False until Awake has bound _enabled, so patches that fire before that do nothing.
        /// </summary>
        internal static bool Active { get { return _enabled != null && _enabled.Value; } }

        // Config: one switch decides the system; Auto = SLS once installed.
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _starSystem;
        /// <summary>
        /// World gives false; SLS gives true only when SlsBridge.Loaded, and otherwise warns once
        /// through _fallbackWarned and gives false; Auto, or any other value, follows Loaded.
        /// Example: StarSystem=Auto with the other mod absent yields false, so StarSystemLabel
        /// reads SyvoNor.
        /// </summary>
        public static bool SlsMode
        {
            get
            {
                string m = _starSystem != null ? _starSystem.Value : "Auto";
                bool sls = SlsBridge.Loaded;
                if (string.Equals(m, "World", StringComparison.OrdinalIgnoreCase)) return false;
                if (string.Equals(m, "SLS", StringComparison.OrdinalIgnoreCase) && !sls)
                {
                    if (!_fallbackWarned) { _fallbackWarned = true; Log?.LogWarning("[General] StarSystem = SLS but StarLevelSystem is not installed: World mode is used."); }
                    return false;
                }
                return sls;
            }
        }
        public static bool SlsLoaded { get { return SlsBridge.Loaded; } }
        public static string StarSystemLabel { get { return SlsMode ? "StarLevelSystem" : "SyvoNor"; } }
        public static string RaidOwnerLabel { get { return RaidScaling.OwnerLabel; } }
        private static bool _fallbackWarned;
        /// <summary>
        /// An iterator, so the entries are read when the caller enumerates, not when it calls. The
        /// fixed set comes first in array order, with entries still null skipped, then the Tilt
        /// entry of each biome in DifficultyTracker.Biomes that has one.
        /// </summary>
        public static IEnumerable<ConfigEntryBase> SyncedEntries()
        {
            ConfigEntryBase[] entries = new ConfigEntryBase[]
            {
                _enabled, _starSystem, CreatureLeveling.Enable, CreatureLeveling.LevelPassive,
                CreatureLeveling.OverrideExternal, DifficultyTracker.MaxStar, DifficultyTracker.TierWeights,
                DifficultyTracker.BossKillTilt, DifficultyTracker.GlobalTilt, DifficultyTracker.MaxTilt,
                DifficultyTracker.PlayerLevelTilt, DifficultyTracker.PlayerScanRange, DifficultyTracker.SeedFromVanillaBosses,
                DifficultyTracker.BossKillTiltMaxKills, DifficultyTracker.GlobalTiltDistinct, DifficultyTracker.PlayerLevelFromHighest,
                StarLoot.StarLootCurve, StarLoot.StarLootFactors,
                StarLoot.RespectDropThat, StarLoot.StackDropsIfNoArmory,
                EliteNames.Enable, EliteNames.EligiblePrefixes,
                RaidScaling.Enable, RaidScaling.SizePerTier, RaidScaling.LengthPerTier, RaidScaling.RatePerGlobalKill, RaidScaling.MaxFactor, CreatureGear.Enable, CreatureGear.MinStar,
                CreatureGear.GearDropChance, CreatureGear.GoldPerStar, CreatureGear.Loadouts,
                EquippedGearDrop.Enable, EquippedGearDrop.DropChance, EquippedGearDrop.DropBossGear,
                BiomeVariants.Enable, BiomeVariants.Variants, BiomeVariants.HpPerBiomeTier, BiomeVariants.AllowLowerHp, DevStaff.Enable,
            };
            for (int i = 0; i < entries.Length; i++)
                if (entries[i] != null) yield return entries[i];
            foreach (var b in DifficultyTracker.Biomes)
                if (b.Tilt != null) yield return b.Tilt;
        }

        private Harmony _harmony;

        private void Awake()
        {
            // Log and Instance are set first, and StarSystem is bound before the SlsMode log line,
            // because SlsMode reads both _starSystem and Log.
            Log = Logger;
            Instance = this;
            _enabled = Config.Bind("General", "Enabled", true, "Enable the creature and world systems.");
            _starSystem = Config.Bind("General", "StarSystem", "Auto", new ConfigDescription(
                "Who owns creature star levels. Auto = StarLevelSystem (SLS) when it is installed, else World. World = World rolls stars even with SLS installed (SLS is kept off levels, stats and looks). SLS = SLS owns stars, star scaling, modifiers and the enemy hud; World keeps elite titles, conquest, raids, gear, variants, spawns. Server-synced; a change needs a restart.",
                new AcceptableValueList<string>("Auto", "World", "SLS")));
            // One Harmony instance keyed by Guid is shared by every module, so the single
            // UnpatchSelf in OnDestroy removes all of their patches.
            _harmony = new Harmony(Guid);
            Log.LogInfo("[General] StarSystem=" + (SlsMode ? "SLS" : "World") + " (setting " + _starSystem.Value + ", StarLevelSystem " + (SlsBridge.Loaded ? "installed" : "not installed") + ").");
            CreatureLeveling.Init(_harmony, Config);
            LevelVisuals.Init(_harmony, Config);
            EliteNames.Init(_harmony, Config);
            RaidScaling.Init(_harmony, Config);
            CreatureGear.Init(_harmony, Config);
            EquippedGearDrop.Init(_harmony, Config);
            BiomeVariants.Init(_harmony, Config);
            VariantSpawner.Init(_harmony, Config);
            SpawnBlocker.Init(_harmony, Config);
            DevStaff.Init(_harmony, Config);
            StarLoot.Init(_harmony, Config);
            _harmony.CreateClassProcessor(typeof(BiomeAnnounce)).Patch();
            _harmony.CreateClassProcessor(typeof(SeedWorld)).Patch();
            RegisterSlsExclusion();
            Content.WorldLifeLink.Setup(Log, "SyvoNor");
            // Changed can fire more than once; WorldLifeKinds guards itself so registration
            // happens only on the first call where Linked is true.
            Content.WorldLifeLink.Changed += WorldLifeKinds;
            _harmony.CreateClassProcessor(typeof(Content.WorldLifeLink.FejdAwakePatch)).Patch();
            // Content setup is only attempted when Jotunn's plugin id, the same one as the soft
            // dependency above, is in the chainloader.
            if (Chainloader.PluginInfos.ContainsKey("com.jotunn.jotunn")) InitContent();
            else Log.LogWarning("[content] Jotunn not installed: no biome pelts / hides / trophies, moose or seals (variants drop the vanilla items).");
        }

        private static bool _kindsDone;
        // Challenger animals are registered as herd kinds once WorldLife is linked; runs only once.
        private static void WorldLifeKinds()
        {
            // _kindsDone is set only after Linked is true, so an event fired before linking leaves
            // registration to a later event.
            if (_kindsDone || !Content.WorldLifeLink.Linked) return;
            _kindsDone = true;
            var done = new List<string>();
            foreach (var name in Content.WorldLifeLink.HerdAnimals)
            {
                string existed = Content.WorldLifeLink.Kind(name);
                // Kind is read before registering so the log can show the previous kind; names for
                // which RegisterKind returns false are left out of the list. Example: an animal
                // with no prior kind is logged as name (was ?).
                if (Content.WorldLifeLink.RegisterKind(name, "herd")) done.Add(existed == "herd" ? name : name + " (was " + (existed ?? "?") + ")");
            }
            Log.LogInfo("[worldlife] SyvoNor: " + done.Count + " kinds registered with Worldgen as herd: " + string.Join(", ", done) + ".");
        }

        /// <summary>
        /// NoInlining keeps Content.WorldContent out of Awake's JIT compilation, so its types are
        /// resolved only when this method runs, which is after the Jotunn check; any init exception
        /// is logged instead of stopping Awake.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitContent() { try { Content.WorldContent.Init(_harmony); } catch (Exception e) { Log.LogError("[content] init failed: " + e); } }

        // Registers the creature exclusion callback with StarLevelSystem.
        private static void RegisterSlsExclusion()
        {
            if (!SlsBridge.Loaded) return;
            bool ok = SlsBridge.RegisterExclusion(Guid, SlsExclusion);
            Log.LogInfo(ok ? "[sls] creature exclusion registered (variants; World mode = levels/stats/looks)." : "[sls] creature exclusion NOT registered (API missing).");
        }
        /// <summary>
        /// Builds the integer mask returned to the callback registered through SlsBridge: zero for
        /// null, for players or while the mod is off. Values are ORed together: level, stats and
        /// appearance when World mode owns stars and leveling is enabled; for a creature
        /// BiomeVariants reports a mode for, the whole setup when that mode is 2, else stats and
        /// appearance, plus loot if it has a drop table. Example: World mode, leveling on, mode 1
        /// with a drop table gives 11|10|32 = 43.
        /// </summary>
        internal static int SlsExclusion(Character c)
        {
            if (c == null || c.IsPlayer() || !Active) return 0;
            int flags = 0;
            if (!SlsMode && CreatureLeveling.Enable != null && CreatureLeveling.Enable.Value) flags |= SlsBridge.ExLevel | SlsBridge.ExStats | SlsBridge.ExAppearance;
            int mode, starCap;
            if (BiomeVariants.GetMode(c, out mode, out starCap))
            {
                if (mode == 2) flags |= SlsBridge.ExSetup;
                else
                {
                    flags |= SlsBridge.ExStats | SlsBridge.ExAppearance;
                    if (BiomeVariants.HasDropTable(c)) flags |= SlsBridge.ExLoot;
                }
            }
            return flags;
        }

        /// <summary>
        /// Key under which the local player's level is published; every client hashes the same
        /// string with the stable hash, so the key matches across machines.
        /// </summary>
        private static readonly int ZdoPlayerLevel = "vgw_plevel".GetStableHashCode();
        /// <summary>
        /// _nextPublish limits publishing to one attempt per five seconds of game time; _published
        /// caches the last value this client wrote.
        /// </summary>
        private static float _nextPublish;
        private static int _published;

        private void Update()
        {
            // Only publishing depends on Active; the module ticks run every frame regardless.
            if (Active) PublishLocalLevel();
            BiomeVariants.Tick();
            VariantSpawner.Tick();
            DevStaff.Tick();
        }
        private void OnGUI() { DevStaff.OnGui(); }

        private void OnDestroy() { _harmony?.UnpatchSelf(); }

        /// <summary>
        /// Resolves a player's level in order: local custom data, then the published ZDO value,
        /// then 1.
        /// </summary>
        internal static int PlayerLevel(Player player)
        {
            string s;
            int n;
            // The custom-data value wins and is clamped to at least 1, so a stored 0 returns 1; a
            // missing or non-numeric value falls through to the synced ZDO copy.
            if (player != null && player.m_customData.TryGetValue("rpg_level", out s) && int.TryParse(s, out n)) return Math.Max(1, n);
            try
            {
                var view = player != null ? player.GetComponent<ZNetView>() : null;
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                int synced = zdo != null ? zdo.GetInt(ZdoPlayerLevel, 0) : 0;
                // Only a positive synced level is used; a zero means nothing was published, and
                // any failure while reading the ZDO ends at the default of 1.
                if (synced > 0) return synced;
            }
            catch { }
            return 1;
        }

        /// <summary>
        /// Copies the local player's custom-data level into its ZDO under ZdoPlayerLevel, at most
        /// every five seconds, so other clients read it in PlayerLevel.
        /// </summary>
        private static void PublishLocalLevel()
        {
            if (Time.time < _nextPublish) return;
            _nextPublish = Time.time + 5f;
            try
            {
                var local = Player.m_localPlayer;
                string s;
                int n;
                if (local == null || !local.m_customData.TryGetValue("rpg_level", out s) || !int.TryParse(s, out n)) return;
                var view = local.GetComponent<ZNetView>();
                // Only the owner of the player's network object writes its ZDO, so invalid views
                // and non-owners return without writing.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                var zdo = view.GetZDO();
                // The write is skipped only when the ZDO already holds n and this client last
                // published n; a ZDO value that differs from the cache is rewritten.
                if (zdo.GetInt(ZdoPlayerLevel, 0) == n && _published == n) return;
                zdo.Set(ZdoPlayerLevel, n);
                _published = n;
            }
            catch { }
        }

        internal static bool IsRenegade(Character creature)
        {
            // Renegades are recognised only by a prefab name starting with BLV_ or BRV_, compared
            // case-insensitively.
            string prefab = Utils.GetPrefabName(creature.gameObject);
            return prefab.StartsWith("BLV_", StringComparison.OrdinalIgnoreCase) || prefab.StartsWith("BRV_", StringComparison.OrdinalIgnoreCase);
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class SeedWorld
        {
            private static void Postfix(Player __instance)
            {
                // The postfix fires for every spawned player, so this check limits seeding to the
                // local player's spawn, and only while the mod is Active.
                if (Active && __instance == Player.m_localPlayer) DifficultyTracker.SeedExistingWorldOnce();
            }
        }
    }
}
