/*
 * Puts a rank title in front of the hover name of high-level creatures whose prefab name starts
 * with a configured prefix. Init binds two settings and patches Character.GetHoverName with
 * Hover_Post as a postfix. At hover time the postfix checks the master switch and eligibility,
 * maps the creature's level to a band title, and strips any existing title before adding the new
 * one. The prefix list is parsed lazily and parsed again when the setting's text changes.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    /// <summary>
    /// Banded title elites for HUMANOID / monstrous creatures ONLY.
    ///
    ///   3–4★ Elite  ·  5–6★ Champion  ·  7–8★ Berserker  ·  9★ Warlord  ·  10★ Nemesis
    ///
    /// Driven by the creature's FINAL level. Eligibility is by prefab-name prefix
    /// (the factions the mod levels), so it never touches animals. Applied as a
    /// postfix on the creature's hover name.
    /// </summary>
    internal static class EliteNames
    {
        // Wolves are not humanoid/monstrous — left out (would read as over-titling). Edit via cfg.
        public static ConfigEntry<bool> Enable;
        /// <summary>
        /// Read through Prefixes(); entries are trimmed and empty entries dropped.
        /// </summary>
        public static ConfigEntry<string> EligiblePrefixes;
        private const string DefaultPrefixes = "Goblin,Draugr,Skeleton,Dverger,Seeker,Charred,Cultist,Fenring,Morgen,GoblinShaman,GoblinBrute,BLV_RenegadeViking,BLV_OverlordViking,BLV_NeutralViking,BRV_RenegadeViking,BRV_NeutralViking";
        /// <summary>
        /// Cached parse; it is reused only while joining it with commas reproduces the setting's
        /// text exactly.
        /// </summary>
        private static string[] _prefixes;
        /// <summary>
        /// Hover_Post is private static, so reflection must search for non-public static members to
        /// find it.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.NonPublic;

        // Ordered BANDS: first band whose MinStar is satisfied (lvl-1 >= MinStar) sets the title.
        private static readonly (int MinStar, string Title)[] Bands = new[]
        {
            (10, "Nemesis"), (9, "Warlord"), (7, "Berserker"), (5, "Champion"), (3, "Elite"),
        };
        /// <summary>
        /// StripTitle checks these in this order, each followed by a space.
        /// </summary>
        public static readonly string[] AllTitles = new[] {"Nemesis", "Warlord", "Berserker", "Champion", "Elite"};

        /// <summary>
        /// Titles also require the plugin as a whole to be active, not only this setting.
        /// </summary>
        private static bool On { get => WorldPlugin.Active && Enable != null && Enable.Value; }

        public static void Init(Harmony h, ConfigFile config)
        {
            Enable = config.Bind("CreatureLeveling", "EliteNames", true,
                "Give high-star humanoid/monstrous creatures (Fulings, Draugr, Dvergr, Skeletons, Seekers, Charred, Fenrings…) a banded title — Elite (3-4★) / Champion (5-6★) / Berserker (7-8★) / Warlord (9★) / Nemesis (10★). Only the eligible factions are titled (no titled animals). Needs the mod on every client to be seen by all.");
            EligiblePrefixes = config.Bind("CreatureLeveling", "EliteNamePrefixes", DefaultPrefixes,
                "Comma-separated prefab-NAME prefixes that can receive elite titles (prefix match). Add/remove factions here.");
            try
            {
                // If GetHoverName is not found, no patch is applied and titles never appear, but
                // the success line is still logged.
                var mi = AccessTools.Method(typeof(Character), "GetHoverName");
                if (mi != null)
                    h.Patch(original: mi, postfix: new HarmonyMethod(typeof(EliteNames).GetMethod("Hover_Post", Flags)));
                WorldPlugin.Log?.LogInfo("[creaturelvl] elite-name titles initialized.");
            }
            catch (Exception e) { WorldPlugin.Log?.LogWarning("[creaturelvl] elite-names init failed: " + e.Message); }
        }

        private static string[] Prefixes()
        {
            string cur = EligiblePrefixes != null ? EligiblePrefixes.Value : DefaultPrefixes;
            if (_prefixes != null && string.Join(",", _prefixes) == cur) return _prefixes;
            var list = new System.Collections.Generic.List<string>();
            foreach (var s in cur.Split(new[] {','}))
            {
                var t = s.Trim();
                if (t.Length > 0) list.Add(t);
            }
            _prefixes = list.ToArray();
            return _prefixes;
        }

        /// <summary>Title for a final level, or null (below the lowest band).</summary>
        public static string Title(int level)
        {
            // Stars are level − 1 and the bands are checked from highest to lowest: level 8 gives
            // 7★ and Berserker, while level 3 gives 2★ and no title.
            int st = level - 1;
            foreach (var (minStar, title) in Bands)
                if (st >= minStar) return title;
            return null;
        }

        /// <summary>Only the eligible humanoid/monstrous factions get titles; never an animal, player or boss.</summary>
        public static bool Eligible(Character c)
        {
            // Players, bosses, creatures without a network object or ZDO, and tamed creatures
            // never get a title.
            if (c == null || c.IsPlayer() || c.IsBoss()) return false;
            var nv = c.GetComponent<ZNetView>();
            if (nv == null || nv.GetZDO() == null) return false;
            if (c.IsTamed()) return false; // no titles on workers / tame creatures
            string prefab = Utils.GetPrefabName(c.gameObject);
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (var p in Prefixes())
                if (prefab.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static void Hover_Post(Character __instance, ref string __result)
        {
            try
            {
                // An empty or null name is left as it is.
                if (!On || string.IsNullOrEmpty(__result)) return;
                if (!Eligible(__instance)) return;
                string t = Title(__instance.GetLevel());
                // Any existing title is removed first so that two titles do not stack when the
                // name is already titled.
                if (t != null) __result = t + " " + StripTitle(__result);
            }
            catch { /* fail open */ }
        }

        /// <summary>Strip any band title from a name (so re-applying onto an already-titled name doesn't stack it).</summary>
        public static string StripTitle(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            foreach (var t in AllTitles)
                if (name.StartsWith(t + " ", StringComparison.Ordinal)) return name.Substring(t.Length + 1);
            return name;
        }
    }
}
