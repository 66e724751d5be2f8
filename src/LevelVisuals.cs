/*
 * Adds looks for star levels above vanilla's 2★ and shows them on health bars. A ZNetScene.Awake
 * postfix extends each prefab's LevelEffects setups up to the configured maximum level, adding
 * size, saturation and red emissive per star. An EnemyHud.UpdateHuds postfix walks the private hud
 * dictionary through fields that Init resolves by reflection. For each bar it clones the third
 * star pip to show the stars beyond the two the prefab has, and it puts an elite title in front of
 * the name. Both postfixes stand aside when WorldPlugin.SlsMode or SlsBridge.Loaded says another
 * system owns level looks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    /// <summary>
    /// The creature story past vanilla's 2★: extends each prefab's last LevelSetup into 3-10★ LevelSetups
    /// (bigger, redder/glowing emissive) and shows the REAL star count on the healthbar (a cloned star pip
    /// per level above 2★). Independent option (on by default).
    /// </summary>
    internal static class LevelVisuals
    {
        public static ConfigEntry<bool> Enable;
        public static ConfigEntry<float> ScalePerStar;   // added size above 2★ (multiplier per star above 2)
        public static ConfigEntry<float> GlowPerStar;    // emissive red added per star above 2

        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>
        /// Checked at the top of both postfixes, so turning the option off at runtime stops any
        /// further changes.
        /// </summary>
        private static bool On => WorldPlugin.Active && Enable != null && Enable.Value;

        public static void Init(Harmony h, ConfigFile config)
        {
            Enable = config.Bind("CreatureLeveling", "ExtendStarVisuals", true,
                "Make 3-10★ creatures bigger + redder/glowing and show the real star count on their healthbar. Off = high-star creatures look like a vanilla 2★ (still mechanically stronger).");
            ScalePerStar = config.Bind("CreatureLeveling", "VisualScalePerStar", 0.06f,
                "Extra size per star above 2★ (added to the creature's vanilla 2★ scale). 0.06 = a 10★ is ~+0.5 scale.");
            GlowPerStar = config.Bind("CreatureLeveling", "VisualGlowPerStar", 0.12f,
                "Red emissive glow added per star above 2★ (0-1-ish). Higher = more menacing high-star creatures.");
            try
            {
                // Each patch is applied only when its method is found. A missing one turns off
                // just that half of the visuals.
                var zPost = AccessTools.Method(typeof(ZNetScene), "Awake");
                if (zPost != null) h.Patch(zPost,
                    postfix: new HarmonyMethod(typeof(LevelVisuals).GetMethod(nameof(ZNetScene_Post), Flags)));

                var hud = AccessTools.Method(typeof(EnemyHud), "UpdateHuds");
                if (hud != null) h.Patch(hud,
                    postfix: new HarmonyMethod(typeof(LevelVisuals).GetMethod(nameof(Huds_Post), Flags)));

                ResolveHudReflection();
                WorldPlugin.Log?.LogInfo("[creaturelvl] level visuals initialized.");
            }
            catch (Exception e)
            {
                WorldPlugin.Log?.LogWarning($"[creaturelvl] visuals init failed: {e.Message}");
            }
        }

        // Bake extended setups into every prefab with LevelEffects once the scene is ready
        // (skipped when StarLevelSystem owns the level looks).
        private static void ZNetScene_Post(ZNetScene __instance)
        {
            if (!On || __instance?.m_prefabs == null) return;
            if (WorldPlugin.SlsMode) { WorldPlugin.Log?.LogInfo("[creaturelvl] StarSystem=SLS: level looks are StarLevelSystem's (setups not extended)."); return; }
            // The maximum level defaults to 10 when DifficultyTracker.MaxStar isn't bound, and it
            // is never below 2.
            int maxLevel = Mathf.Max(2, DifficultyTracker.MaxStar != null ? DifficultyTracker.MaxStar.Value : 10);
            foreach (var prefab in __instance.m_prefabs)
            {
                if (prefab == null) continue;
                // Includes inactive children, so LevelEffects on disabled sub-objects are also
                // found.
                var le = prefab.GetComponentInChildren<LevelEffects>(true);
                if (le?.m_levelSetups == null) continue;
                // A failure on one prefab is ignored so that the remaining prefabs are still
                // extended.
                try { ExtendSetups(le, maxLevel); } catch { }
            }
        }

        // Extend le.m_levelSetups so it supports maxLevel, copying the last setup + scaling/glowing up.
        private static void ExtendSetups(LevelEffects le, int target)
        {
            var setups = le.m_levelSetups;
            // Returns early when the list is already long enough. This makes a second scene Awake
            // a no-op and leaves prefabs with no setups alone.
            if (setups.Count == 0 || setups.Count >= target) return;
            var basic = setups[setups.Count - 1]; // last = vanilla 2★ look (Basic)
            // A scale of 0.01 or less is treated as 1, so the added size doesn't start from
            // nothing.
            float baseScale = basic.m_scale > 0.01f ? basic.m_scale : 1f;
            while (setups.Count < target)
            {
                // The setup being added stands for star Count+1. With 2 setups and a target of 10,
                // setups for stars 3 to 10 are added.
                int star = setups.Count + 1; // 3,4,...
                float above = star - 2;
                // With the default 0.12 per star, star 3 gets 1×0.12×0.45 = 0.054 red. By star 10
                // it would be 0.432, so it is capped at 0.35. Green and blue get 8% of the red
                // value, which gives a red tint.
                float glow = Mathf.Min(0.35f, above * GlowPerStar.Value * 0.45f);
                var s = new LevelEffects.LevelSetup()
                {
                    m_scale = baseScale + above * ScalePerStar.Value,
                    m_setEmissiveColor = true,
                    m_emissiveColor = new Color(glow, glow * 0.08f, glow * 0.08f, 1f),
                    m_hue = basic.m_hue,
                    m_saturation = basic.m_saturation + above * 0.02f,
                    m_value = basic.m_value,
                    m_enableObject = basic.m_enableObject,
                };
                setups.Add(s);
            }
        }

        // ---- healthbar: show extra star pips for levels above the 2 prefab pips ----
        private static FieldInfo _fHuds, _fChar, _fLevel2, _fLevel3, _fName;
        // level-3 pip (per bar) -> cloned pips
        private static readonly Dictionary<int, List<RectTransform>> _extra = new Dictionary<int, List<RectTransform>>();

        private static void ResolveHudReflection()
        {
            _fHuds = AccessTools.Field(typeof(EnemyHud), "m_huds");
            // HudData is a private nested type, so its fields are found by name. Any of them that
            // isn't found stays null.
            var t = AccessTools.Inner(typeof(EnemyHud), "HudData");
            if (t != null)
            {
                _fChar = AccessTools.Field(t, "m_character");
                _fLevel2 = AccessTools.Field(t, "m_level2");
                _fLevel3 = AccessTools.Field(t, "m_level3");
                _fName = AccessTools.Field(t, "m_name");
            }
        }

        private static void Huds_Post(EnemyHud __instance)
        {
            if (!On || _fHuds == null || _fLevel3 == null) return;
            if (SlsBridge.Loaded) return; // SLS owns healthbar stars/colours above the prefab cap — don't double up
            int maxLevel = DifficultyTracker.MaxStar != null ? DifficultyTracker.MaxStar.Value : 10;
            // With a cap of 2 or less there can never be extra pips, so the reflection walk is
            // skipped.
            if (maxLevel <= 2) return;
            try
            {
                var dict = _fHuds.GetValue(__instance) as System.Collections.IDictionary;
                if (dict == null) return;
                foreach (object hud in dict.Values)
                {
                    if (hud == null) continue;
                    var c = _fChar.GetValue(hud) as Character;
                    var l3 = _fLevel3.GetValue(hud) as RectTransform;
                    if (l3 == null) continue;
                    var l2 = _fLevel2?.GetValue(hud) as RectTransform;
                    // A bar with no character is treated as level 1, which hides any clones left
                    // over from earlier.
                    int level = c != null ? c.GetLevel() : 1;
                    UpdateExtraStars(l2, l3, level);
                    DecorateName(c, level, hud);
                }
            }
            catch { }
        }

        // Elite NAME decoration rides the same enumeration the stars do; any old title is stripped
        // first, so re-tagging is idempotent.
        private static void DecorateName(Character c, int level, object hudData)
        {
            // Does nothing unless the plugin is active and EliteNames is enabled.
            if (!WorldPlugin.Active || _fName == null || c == null || EliteNames.Enable == null || !EliteNames.Enable.Value) return;
            var tmp = _fName.GetValue(hudData) as TMPro.TMP_Text;
            if (tmp == null) return;
            // The existing title is stripped first. This keeps a title from stacking on every
            // frame and clears the title once a creature stops being eligible.
            string plain = EliteNames.StripTitle(tmp.text);
            string title = EliteNames.Eligible(c) ? EliteNames.Title(level) : null;
            string next = title != null ? title + " " + plain : plain;
            // The text is assigned only when it changed, so the label isn't rebuilt on every hud
            // update.
            if (tmp.text != next) tmp.text = next;
        }

        private static void UpdateExtraStars(RectTransform l2, RectTransform l3, int level)
        {
            // Stars shown are level−1. Level 5 shows 4 stars, which is 2 beyond the two prefab
            // pips, so needExtra is 2. Levels 3 and below need none.
            int needExtra = Mathf.Max(0, (level - 1) - 2); // total pips minus the 2 prefab pips
            int key = l3.GetInstanceID();
            // Clones are hidden, not destroyed, so a bar that levels back up reuses them.
            if (needExtra == 0) { if (_extra.TryGetValue(key, out var old)) foreach (var p in old) if (p != null) p.gameObject.SetActive(false); return; }
            if (!_extra.TryGetValue(key, out var list)) { list = new List<RectTransform>(); _extra[key] = list; }
            // step along x by the spacing between the two prefab pips (or their width) to the right
            float step = l2 != null ? (l3.anchoredPosition.x - l2.anchoredPosition.x) : Mathf.Max(8f, l3.rect.width);
            // Clones are only added, never removed, so the list grows to the largest count ever
            // needed for this bar.
            while (list.Count < needExtra)
            {
                // Cloned under the same parent as the third pip, so the clone shares its anchors
                // and anchoredPosition offsets line up along the same row.
                var clone = UnityEngine.Object.Instantiate(l3, l3.parent);
                clone.name = "rpg_star_extra_" + list.Count;
                list.Add(clone);
            }
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (p == null) continue;
                bool on = i < needExtra;
                p.gameObject.SetActive(on);
                // The i-th clone sits (i+1) steps to the right of the third pip, at the same
                // height.
                if (on) p.anchoredPosition = new Vector2(l3.anchoredPosition.x + step * (i + 1), l3.anchoredPosition.y);
            }
        }
    }
}
