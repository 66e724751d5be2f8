/*
 * Scales random raid events by the conquest tier of the biome at the event's position and by the
 * world's total boss kills, using Harmony patches on RandEventSystem. A Start postfix records the
 * system's base interval and chance once. RefreshGlobalRate then divides the interval and
 * multiplies the chance by a kill-based factor. Before an event activates, ScaleEvent rewrites its
 * duration and per-spawn alive caps from a per-event-name snapshot, so scaling never compounds.
 * After activation, raids of tier 2 and above are announced on screen. When the feature is off or
 * the level mod owns raids, the multipliers fall back to 1 and base values are restored.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    // Raids scale with a BIOME'S CONQUEST TIER (kill a biome's boss = +1 tier — see DifficultyTracker), not just
    // the global kill count: a raid in a higher-tier biome runs longer and keeps more creatures alive, while
    // raids in a tier-1 biome stay vanilla-sized. Cross-biome pressure (world conquest) still makes raids MORE
    // frequent.
    public static class RaidScaling
    {
        public static ConfigEntry<bool> Enable;
        public static ConfigEntry<float> SizePerTier;        // extra raid SIZE per biome tier above 1
        public static ConfigEntry<float> LengthPerTier;      // extra raid DURATION per biome tier above 1
        public static ConfigEntry<float> RatePerGlobalKill;  // extra raid FREQUENCY per total kill (world pressure)
        public static ConfigEntry<float> MaxFactor;          // hard cap on any of the above

        /// <summary>
        /// The patch handlers below are private static and are found by their name strings, so
        /// these flags must match them and a rename breaks the lookup.
        /// </summary>
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;

        public static void Init(Harmony h, BepInEx.Configuration.ConfigFile cfg)
        {
            Enable              = cfg.Bind("RaidScaling", "EnableRaidScaling", true,
                "Raids grow with a biome's conquest tier (each kill of its boss = +1 tier): bigger, longer, and (with total boss kills) more frequent. The extra mobs are star-rolled like any creature.");
            SizePerTier         = cfg.Bind("RaidScaling", "SizePerTier", 0.5f, "Extra raid SIZE (group size, max spawned, wave density) per tier above 1. 0.5 = +50% per tier.");
            LengthPerTier       = cfg.Bind("RaidScaling", "LengthPerTier", 0.4f, "Extra raid DURATION per tier above 1. 0.4 = +40% per tier (a Tier-5 biome's raids run ~2.6× as long).");
            RatePerGlobalKill   = cfg.Bind("RaidScaling", "RatePerGlobalKill", 0.05f, "Raid FREQUENCY increase per TOTAL boss defeated in the world (shorter interval + higher chance). 0.05 = +5%/kill.");
            MaxFactor           = cfg.Bind("RaidScaling", "MaxRaidFactor", 4f, "Hard cap on any single raid-scaling multiplier (size/length/rate), so raids can't become literally impossible.");

            try
            {
                // Prefix and postfix work as a pair: the prefix scales the event and raises the
                // announce flag, and the postfix announces only while that flag is set.
                var mSet = AccessTools.Method(typeof(RandEventSystem), "SetActiveEvent");
                if (mSet != null)
                    h.Patch(mSet,
                        prefix:  new HarmonyMethod(typeof(RaidScaling).GetMethod("SetActive_Pre",  Flags)),
                        postfix: new HarmonyMethod(typeof(RaidScaling).GetMethod("SetActive_Post", Flags)));
                else WorldPlugin.Log?.LogWarning("[raid] RandEventSystem.SetActiveEvent not found; raid scaling disabled.");

                // Global-kill raid frequency folded into RandEventSystem's own interval/chance.
                var mStart = AccessTools.Method(typeof(RandEventSystem), "Start");
                // If Start is missing, raid frequency stays unscaled but per-event scaling still
                // runs. An exception anywhere in this block skips the rest of the setup.
                if (mStart != null)
                    h.Patch(mStart, postfix: new HarmonyMethod(typeof(RaidScaling).GetMethod("Start_Post", Flags)));

                WorldPlugin.Log?.LogInfo("[raid] raid-scaling hooks initialized.");
            }
            catch (Exception e) { WorldPlugin.Log?.LogWarning("[raid] init failed: " + e.Message); }
        }

        /// <summary>
        /// Gate for every scaling step. When it is false, each multiplier is 1, which writes the
        /// base values back instead of leaving the last scaled ones in place.
        /// </summary>
        static bool On => WorldPlugin.Active && Enable != null && Enable.Value && WorldOwnsRaids;

        // — SLS coordination —
        // With SLS loaded, World scales raids only when SLS uses the VANILLA raid pipeline
        // ([Raids] UseVanillaRaidConfiguration = true); otherwise raids are SLS's and World steps aside.
        static bool _slsOwnsLogged, _worldOwnsLogged;
        /// <summary>
        /// True when the level mod is absent. With the mod present, it is true only when that mod's
        /// UseVanillaRaidConfiguration entry can be read and is true, so an unreadable entry counts
        /// as the mod owning raids. The two log flags reset each other, so each change of owner is
        /// logged once rather than on every read.
        /// </summary>
        internal static bool WorldOwnsRaids
        {
            get
            {
                if (!SlsBridge.Loaded) return true;
                bool vanilla = SlsBridge.TryConfig("Raids", "UseVanillaRaidConfiguration", out bool b) && b;
                if (!vanilla && !_slsOwnsLogged)
                {
                    _slsOwnsLogged = true; _worldOwnsLogged = false;
                    WorldPlugin.Log?.LogInfo("[raid] SLS owns raids (SLS [Raids] UseVanillaRaidConfiguration = false): " +
                        "World raid scaling steps aside.");
                }
                if (vanilla && !_worldOwnsLogged)
                {
                    _worldOwnsLogged = true; _slsOwnsLogged = false;
                    WorldPlugin.Log?.LogInfo("[raid] SLS uses the vanilla raid pipeline: World RaidScaling scales the raids.");
                }
                return vanilla;
            }
        }
        /// <summary>
        /// Yields one of three labels: no level mod, level mod with vanilla raids, or level mod
        /// owning raids.
        /// </summary>
        public static string OwnerLabel => !SlsBridge.Loaded ? "SyvoNor"
            : (WorldOwnsRaids ? "SyvoNor (SLS vanilla raids)" : "StarLevelSystem");

        /// <summary>
        /// Clamps to at least 1, so scaling never shrinks a raid, and to at most MaxRaidFactor, or
        /// 4 before config is bound. Example: 1 + 80 × 0.05 = 5 clamps to 4.
        /// </summary>
        static float Cap(float f) => Mathf.Clamp(f, 1f, MaxFactor != null ? MaxFactor.Value : 4f);

        /// <summary>
        /// Holds each event's original values, keyed by event name and captured the first time that
        /// name activates. Every scale is computed from these, never from the event's current
        /// values.
        /// </summary>
        static readonly Dictionary<string, Base> _base = new Dictionary<string, Base>();

        // Restore the configured global raid rate (so a changed value takes effect without restarting) and
        // capture the base once. The per-biome scaling then layers on top in ScaleEvent.
        static float _baseInterval = -1f, _baseChance = -1f;

        /// <summary>
        /// Runs after RandEventSystem.Start, so the interval and chance fields are read once they
        /// hold the system's own values.
        /// </summary>
        static void Start_Post(RandEventSystem __instance)
        {
            CaptureRate(__instance);
            RefreshGlobalRate();
        }

        static void CaptureRate(RandEventSystem inst)
        {
            // The -1 sentinel limits the capture to one time. Without it, a later call would
            // record already-scaled values as the base.
            if (inst == null || _baseInterval >= 0f) return;
            _baseInterval = inst.m_eventIntervalMin;
            _baseChance = inst.m_eventChance;
        }

        /// <summary>
        /// Public so the rate can be reapplied whenever the kill count or config changes. Example:
        /// base interval 100 and chance 20, with 6 kills at 0.05, give f = 1.3. The interval
        /// becomes about 76.9 and the chance 26, and the chance never goes above 100.
        /// </summary>
        public static void RefreshGlobalRate()
        {
            try
            {
                var inst = RandEventSystem.instance;
                if (inst == null) return;
                CaptureRate(inst);
                if (_baseInterval < 0f) return;
                float f = On ? Cap(1f + DifficultyTracker.GlobalKills() * RatePerGlobalKill.Value) : 1f;
                inst.m_eventIntervalMin = _baseInterval / f;              // more kills -> more frequent raids
                inst.m_eventChance = Mathf.Min(100f, _baseChance * f);
            }
            catch (Exception e) { WorldPlugin.Log?.LogWarning("[raid] rate refresh failed: " + e.Message); }
        }

        // Scale BEFORE vanilla activates the event; the postfix announces once per event.
        static RandomEvent _lastActive = null;
        /// <summary>
        /// Set by the prefix only for a new event and cleared by the postfix, so re-toggles and end
        /// calls never announce.
        /// </summary>
        static bool _pendingAnnounce = false;

        /// <summary>
        /// The parameters bind by name to SetActiveEvent's own arguments. An end call or a null
        /// event clears the last-event marker, so the next activation of the same event object gets
        /// scaled again.
        /// </summary>
        static void SetActive_Pre(RandomEvent ev, bool end)
        {
            try
            {
                if (end || ev == null) { _lastActive = null; return; }
                if (ReferenceEquals(ev, _lastActive)) return;   // same active event re-toggled
                _lastActive = ev;
                _pendingAnnounce = true;
                ScaleEvent(ev);
            }
            catch (Exception e) { WorldPlugin.Log?.LogWarning("[raid] scale failed: " + e.Message); }
        }

        static void SetActive_Post(RandomEvent ev, bool end)
        {
            try
            {
                if (!_pendingAnnounce) return;
                _pendingAnnounce = false;
                if (!On || end || ev == null) return;
                string biome = DifficultyTracker.BiomeAt(ev.m_pos);
                int tier = DifficultyTracker.BiomeTier(biome);
                if (tier <= 1) return;                          // vanilla-sized raid: no announcement
                // Requires both a HUD and a local player, so an instance without a local player
                // still scales raids but shows nothing.
                if (MessageHud.instance != null && Player.m_localPlayer != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        $"Tier {tier} {DifficultyTracker.Pretty(biome)} siege!");
            }
            catch (Exception e) { WorldPlugin.Log?.LogWarning("[raid] announce failed: " + e.Message); }
        }

        /// <summary>
        /// Stores an event's duration plus four parallel arrays, indexed the same way as the
        /// event's spawn list.
        /// </summary>
        class Base { public float duration; public int[] groupMin, groupMax, maxSpawned; public float[] interval; }

        static void ScaleEvent(RandomEvent ev)
        {
            if (!_base.TryGetValue(ev.m_name, out Base b))
            {
                b = Capture(ev);
                _base[ev.m_name] = b;
            }

            string biome = DifficultyTracker.BiomeAt(ev.m_pos);        // center's biome; fixed for the event
            int tier = DifficultyTracker.BiomeTier(biome);             // 1 + this biome's boss kills
            // Tier 1 gives 1. Example with LengthPerTier 0.4: tier 5 gives 1 + 4 × 0.4 = 2.6,
            // which is under the cap, while tier 10 gives 4.6 and is clamped to 4.
            float dur = On ? Cap(1f + (tier - 1) * LengthPerTier.Value) : 1f;
            // Size ignores MaxRaidFactor. It uses 40% of SizePerTier per tier and stops at 1.5.
            // With 0.5, tier 3 gives 1 + 2 × 0.2 = 1.4, and tier 4 gives 1.6, which is held at
            // 1.5.
            float size = On ? Mathf.Min(1.5f, 1f + (tier - 1) * SizePerTier.Value * 0.4f) : 1f; // size capped lower

            ev.m_duration = b.duration * dur;
            var spawns = ev.m_spawn;
            // The loop stops at the shorter of the live spawn list and the snapshot, so spawn
            // entries beyond the captured count are left unchanged.
            if (spawns != null)
                for (int i = 0; i < spawns.Count && i < b.maxSpawned.Length; i++)
                {
                    var s = spawns[i];
                    // The alive cap per creature scales with the (capped) size factor, always from the captured base.
                    s.m_maxSpawned = Mathf.Max(1, Mathf.RoundToInt(b.maxSpawned[i] * size));
                    s.m_groupSizeMin = b.groupMin[i];      // group SIZE stays vanilla
                    s.m_groupSizeMax = b.groupMax[i];
                    // Each activation writes these fields back from the snapshot, which keeps them
                    // at their captured values.
                    s.m_spawnInterval = b.interval[i];
                }
            if (On) WorldPlugin.Log?.LogInfo($"[raid] '{ev.m_name}' in {biome} (Tier {tier} siege): alive ×{size:0.##}, length ×{dur:0.##}, dur {ev.m_duration:0}s.");
        }

        /// <summary>
        /// A null spawn list gives empty arrays, so ScaleEvent's loop changes no spawns for that
        /// event name.
        /// </summary>
        static Base Capture(RandomEvent ev)
        {
            var spawns = ev.m_spawn;
            int n = spawns != null ? spawns.Count : 0;
            var b = new Base { duration = ev.m_duration,
                groupMin = new int[n], groupMax = new int[n], maxSpawned = new int[n], interval = new float[n] };
            for (int i = 0; i < n; i++)
            {
                var s = spawns[i];
                b.groupMin[i] = s.m_groupSizeMin; b.groupMax[i] = s.m_groupSizeMax;
                b.maxSpawned[i] = s.m_maxSpawned; b.interval[i] = s.m_spawnInterval;
            }
            return b;
        }
    }
}
