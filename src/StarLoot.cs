/*
 * Replaces the game's exponential per-star creature loot multiplier with a configurable curve, and
 * can spawn creature drops as stacked objects. Init binds the config, resolves an accessor for the
 * drop's character, and, unless SlsBridge.Loaded is true, installs an IL transpiler on
 * CharacterDrop.GenerateDropList and a prefix on CharacterDrop.DropItems. The transpiler routes
 * the computed multiplier through Adjust, which reads the creature's level and looks up Factor
 * from the cached Factors parse; VariantFraction reuses the same curve. The prefix passes each
 * drop entry to SpawnStacked, which splits units into objects of at most max-stack size, each
 * created by SpawnOne. Both hooks re-check config and WorldPlugin.Active on every call, so changed
 * settings apply without repatching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    // ---------------------------------------------------------------------
    // Creature loot by star rank:
    //   - STAR LOOT CURVE. Vanilla scales a creature's loot by 2^(level-1):
    //     a 10-star pays x1024. The multiplier in CharacterDrop.GenerateDropList
    //     is replaced with StarLootFactors: x1 x2 x4 (vanilla 0/1/2 stars), then
    //     +1 per star (x12 at 10 stars), then +1 per extra star. Not applied
    //     while DropThat is loaded and RespectDropThat is on.
    //   - VariantFraction() maps the same curve to a 0..1 fraction for the
    //     Beast Staff variant drop tables.
    //   - DROP SPAWNING. Without Armory, DropItems spawns each drop entry as
    //     stacked objects (split past the max stack) instead of one object per
    //     unit, keeping the cheated flag and the normal drop area.
    // Neither patch is applied when StarLevelSystem is installed.
    // ---------------------------------------------------------------------
    internal static class StarLoot
    {
        /// <summary>
        /// Read on every Adjust call through CurveActive, so switching it off hands back the
        /// vanilla value while the IL patch stays in place.
        /// </summary>
        public static ConfigEntry<bool> StarLootCurve;
        public static ConfigEntry<string> StarLootFactors;
        public static ConfigEntry<bool> RespectDropThat;

        // Stacked drop spawning, used only when Armory is not installed.
        public static ConfigEntry<bool> StackDropsIfNoArmory;

        /// <summary>
        /// Eleven entries cover 0 through 10 stars; Factor extrapolates +1 per star past the last
        /// one, and Factors falls back to this string when the configured one yields no valid
        /// number.
        /// </summary>
        private const string DefaultFactors = "1,2,4,5,6,7,8,9,10,11,12";
        internal const string ArmoryGuid = "com.jdoe.valheimarmory";
        internal const string DropThatGuid = "asharppen.valheim.drop_that";
        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.NonPublic;
        /// <summary>
        /// Left null if m_character cannot be resolved, in which case Adjust always returns the
        /// vanilla multiplier.
        /// </summary>
        private static AccessTools.FieldRef<CharacterDrop, Character> _cdChar;
        /// <summary>
        /// Shared across transpiler runs so the pattern result is logged only once, even if the
        /// method is patched again.
        /// </summary>
        private static bool _transpilerLogged;
        internal static bool CurvePatched;      // true once the IL patch is applied
        private static int[] _factors;          // parsed StarLootFactors cache
        /// <summary>
        /// The config string that _factors was parsed from; when the current value differs, Factors
        /// parses it again.
        /// </summary>
        private static string _factorsSrc;

        public static void Init(Harmony h, ConfigFile config)
        {
            StarLootCurve = config.Bind("Drops", "StarLootCurve", true,
                "Replace vanilla's 2^(level-1) creature loot multiplier (chance AND amount; a 10★ gets x1024) with "
                + "StarLootFactors. Also drives the Beast Staff variant drop tables' top amount. false = vanilla "
                + "multiplier and the old star/10 variant curve.");
            StarLootFactors = config.Bind<string>("Drops", "StarLootFactors", DefaultFactors,
                "Loot multiplier per star, 0★ first (comma-separated). Default: 0★ x1, 1★ x2, 2★ x4 (vanilla), then "
                + "+1 per star up to 10★ x12. Stars past the list keep adding +1. Chance is still capped at 100%, "
                + "amount at 100 per entry.");
            RespectDropThat = config.Bind("Drops", "RespectDropThat", true,
                "When DropThat is loaded, leave the vanilla multiplier alone (DropThat scales by level itself). "
                + "false = apply StarLootFactors anyway.");
            StackDropsIfNoArmory = config.Bind("Drops", "StackDropsIfNoArmory", true,
                "Only when Renvitro Armory is NOT installed: each drop entry spawns as one stacked item (split past the "
                + "max stack) instead of one object per unit. With Armory installed its own [Content] StackDrops is "
                + "used instead. false = vanilla spawn.");

            // Resolved before patching because Adjust needs it from the first patched call onward.
            try { _cdChar = AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character"); }
            catch { _cdChar = null; }

            if (SlsBridge.Loaded)
            {
                // StarLevelSystem owns creature loot; both patches stay down.
                WorldPlugin.Log?.LogInfo("[starloot] StarLevelSystem installed: StarLoot transpiler and DropItems prefix NOT patched (SLS owns loot).");
            }
            else
            {
                // A failed patch leaves the vanilla 2^(level-1) multiplier in place.
                try
                {
                    var gen = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
                    if (gen != null)
                        h.Patch(gen, transpiler: new HarmonyMethod(typeof(StarLoot), nameof(GenerateDropList_Transpiler)));
                    else
                        WorldPlugin.Log?.LogWarning("[starloot] CharacterDrop.GenerateDropList not found; vanilla loot multiplier kept.");
                }
                catch (Exception e) { WorldPlugin.Log?.LogWarning("[starloot] transpiler failed, vanilla loot multiplier kept: " + e.Message); }

                // A failed DropItems hook keeps vanilla one-per-unit spawning.
                try
                {
                    var drop = AccessTools.Method(typeof(CharacterDrop), "DropItems");
                    if (drop != null)
                        h.Patch(drop, prefix: new HarmonyMethod(typeof(StarLoot), nameof(DropItems_Pre)));
                }
                catch (Exception e) { WorldPlugin.Log?.LogWarning("[starloot] DropItems hook failed: " + e.Message); }
                // CurvePatched is written by the transpiler while h.Patch runs, so at this point
                // it already reports whether the IL match succeeded.
                WorldPlugin.Log?.LogInfo($"[starloot] initialized (curve patched: {CurvePatched}, factors {StarLootFactors.Value}).");
            }
        }

        // StarLootFactors parsed -> int[0-star..], cached; invalid entries are skipped, an empty result uses the defaults.
        private static int[] Factors()
        {
            // Falls back to the defaults when Init has not bound the config yet.
            string s = StarLootFactors != null ? StarLootFactors.Value : DefaultFactors;
            // The cache is reused only while the config string is unchanged.
            if (_factors != null && s == _factorsSrc) return _factors;
            var list = new List<int>();
            foreach (var part in (s ?? "").Split(','))
            {
                // Each entry is parsed as an invariant-culture float, rounded, and raised to at
                // least 1; for example "1, x, 2.6, -4" gives [1, 3, 1].
                if (float.TryParse(part.Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v))
                    list.Add(Mathf.Max(1, Mathf.RoundToInt(v)));
            }
            // Reached only when every entry failed to parse, including an empty setting.
            if (list.Count == 0)
            {
                foreach (var part in DefaultFactors.Split(','))
                    list.Add(int.Parse(part,
                        System.Globalization.CultureInfo.InvariantCulture));
            }
            _factorsSrc = s;
            _factors = list.ToArray();
            return _factors;
        }

        // Multiplier for a creature level. level-1 = star index: star 0 -> list[0] ...
        public static int Factor(int level)
        {
            // Level 1 (0 stars) and any lower level map to index 0.
            int i = Mathf.Max(0, level - 1);
            int[] f = Factors();
            // With the default list, a level-14 creature gives i = 13, which is past the 11
            // entries, so it falls through and gets 12 + (13 - 10) = 15.
            if (i < f.Length) return f[i];
            // beyond the configured list: keep the last entry adding +1 per extra star
            return f[f.Length - 1] + (i - (f.Length - 1));
        }

        /// <summary>
        /// Evaluated on each access against the BepInEx chainloader's table of loaded plugins,
        /// keyed by GUID.
        /// </summary>
        internal static bool DropThatLoaded => Chainloader.PluginInfos.ContainsKey(DropThatGuid);
        internal static bool ArmoryLoaded => Chainloader.PluginInfos.ContainsKey(ArmoryGuid);
        // True while the curve is enabled for loot.
        public static bool CurveActive =>
            WorldPlugin.Active && StarLootCurve != null && StarLootCurve.Value
            && (RespectDropThat == null || !RespectDropThat.Value || !DropThatLoaded);

        // Called from the patched IL with the multiplier the game computed; returns the replacement factor.
        public static int Adjust(int vanilla, CharacterDrop drop)
        {
            try
            {
                // Every fallback returns the vanilla argument unchanged, so the patched IL always
                // receives a usable int.
                if (!CurveActive || drop == null || _cdChar == null) return vanilla;
                var ch = _cdChar(drop);
                if (ch == null) return vanilla;
                // Level is stars + 1, so a 3-star creature (level 4) gets the default factor 5
                // instead of vanilla 2^3 = 8.
                return Factor(ch.GetLevel());
            }
            catch { return vanilla; }
        }

        // Fraction of a base-table drop's top chance/amount for beast staff variant rolls.
        public static float VariantFraction(int star)
        {
            // With the defaults, Factor(11) is the 10-star entry 12, so full = 11.
            float full = Factor(10 + 1) - 1;   // 10-star factor minus one
            // full is zero only when the 10-star factor is 1 (for example a list of just "1"); in
            // that case the linear star/10 curve is used.
            if (full <= 0f) return Mathf.Clamp01(star / 10f);
            // With the defaults, star 5 gives (7 - 1) / 11 ≈ 0.545, star 0 gives 0, and star 10 or
            // higher clamps to 1.
            return Mathf.Clamp01((Factor(star + 1) - 1f) / full);
        }

        // ---------- IL transpiler: final multiplier -> StarLoot.Adjust(multiplier, this) ------------
        // Matches the multiplier pattern by node structure, not by raw constants:
        //   call Pow(System.Single, System.Single)   // 2^(level-1)
        //   conv.i4                                  //   float -> int
        //   call Max(System.Int32, System.Int32)     // Mathf.Max(1, ...)
        // The Pow call must also be preceded (within 6 instructions) by a call to
        // Character.GetLevel, so an unrelated Mathf.Pow in the method is not counted.
        // If the count is not exactly 1 the transpiler logs and returns the method unchanged.
        private static IEnumerable<CodeInstruction> GenerateDropList_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            var pow = AccessTools.Method(typeof(Mathf), nameof(Mathf.Pow), new[] { typeof(float), typeof(float) });
            var maxInt = AccessTools.Method(typeof(Mathf), nameof(Mathf.Max), new[] { typeof(int), typeof(int) });
            var getLevel = AccessTools.Method(typeof(Character), nameof(Character.GetLevel));
            var adjust = AccessTools.Method(typeof(StarLoot), nameof(Adjust));

            // insertAt keeps the first match, but it is used only when exactly one match exists.
            int insertAt = -1, matches = 0;
            for (int i = 0; i + 2 < codes.Count; i++)
            {
                // All three instructions must appear consecutively: Pow, then Conv_I4, then the
                // int overload of Max.
                if (!codes[i].Calls(pow)) continue;
                if (i + 1 >= codes.Count || codes[i + 1].opcode != OpCodes.Conv_I4) continue;
                if (!codes[i + 2].Calls(maxInt)) continue;
                // Disambiguate: level-derived exponent (2^(level-1)) vs any other Mathf.Pow.
                bool levelDerived = false;
                // Scans back up to six instructions before the Pow call, clamped at the start of
                // the method body.
                for (int k = System.Math.Max(0, i - 6); k < i; k++)
                    if (codes[k].Calls(getLevel)) { levelDerived = true; break; }
                if (!levelDerived) continue;
                matches++;
                if (insertAt < 0) insertAt = i + 2;
            }

            // Both zero matches and multiple matches leave the IL untouched, because the correct
            // insertion point is unknown.
            if (matches != 1)
            {
                if (!_transpilerLogged)
                    WorldPlugin.Log?.LogWarning($"[starloot] GenerateDropList IL pattern found {matches} time(s) (expected 1): vanilla 2^(level-1) loot multiplier kept, StarLootCurve has no effect.");
                _transpilerLogged = true;
                CurvePatched = false;
                return codes;
            }

            // The clamped vanilla int is already on the stack after Max. Ldarg_0 pushes the
            // CharacterDrop, and Adjust(int, CharacterDrop) consumes both values. It leaves its
            // int where Max's result was, so the IL that follows uses the new factor.
            codes.InsertRange(insertAt + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, adjust),
            });
            if (!_transpilerLogged)
                WorldPlugin.Log?.LogInfo("[starloot] GenerateDropList patched: star loot factor replaces 2^(level-1).");
            _transpilerLogged = true;
            CurvePatched = true;
            return codes;
        }

        // ---------- DropItems: stack same-entry units instead of spawning each one ------------------

        // Prefix (no Armory): returns false to suppress the vanilla one-per-unit spawn and instantiates the
        // same drop list as stacked objects.
        private static bool DropItems_Pre(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated)
        {
            try
            {
                // Harmony binds prefix parameters to the original's by name. Returning true runs
                // vanilla DropItems when the plugin is inactive, stacking is off, Armory is
                // loaded, or the list is null.
                if (!(WorldPlugin.Active && StackDropsIfNoArmory != null && StackDropsIfNoArmory.Value && !ArmoryLoaded) || drops == null) return true;
                // Entries with a null prefab or a non-positive count are skipped silently.
                foreach (var kv in drops)
                    if (kv.Key != null && kv.Value > 0)
                        SpawnStacked(kv.Key, kv.Value, centerPos, dropArea, cheated);
                // Returning false skips the original method, so the items are not spawned a second
                // time.
                return false;
            }
            catch (Exception e)
            {
                WorldPlugin.Log?.LogWarning("[starloot] stacked drop failed (" + e.Message + "); the rest of this drop list may be lost.");
                return false;   // never let a broken prefix fall through to one-per-unit flooding
            }
        }

        // Spawn one drop entry as ceil(units / maxStack) stacked objects. Returns the number spawned.
        internal static int SpawnStacked(GameObject prefab, int units, Vector3 center, float area, bool cheated)
        {
            var drop = prefab.GetComponent<ItemDrop>();
            // When any link in the item data chain is missing, maxStack stays at 1.
            int maxStack = drop?.m_itemData?.m_shared != null ? drop.m_itemData.m_shared.m_maxStackSize : 1;
            if (drop == null || maxStack <= 1)
            {
                // Non-stackable (or no ItemDrop): keep the vanilla one-per-unit spawn.
                for (int i = 0; i < units; i++) SpawnOne(prefab, center, area, cheated, 0);
                return units;
            }
            // The prefab's own stack size counts, so 3 units of a prefab that stacks 2 give 6
            // items.
            int items = units * Mathf.Max(1, drop.m_itemData.m_stack);   // units * prefab stack size
            int spawned = 0;
            // For example, 45 items with maxStack 20 spawn stacks of 20, 20 and 5, and the method
            // returns 3.
            while (items > 0)
            {
                int s = Mathf.Min(items, maxStack);
                SpawnOne(prefab, center, area, cheated, s);
                items -= s;
                spawned++;
            }
            return spawned;
        }

        // Instantiate one drop object: world level, cheated flag, optional stack, small physics pop.
        private static void SpawnOne(GameObject prefab, Vector3 center, float area, bool cheated, int stack)
        {
            // The int overload of Random.Range excludes its upper bound, so the yaw is a whole
            // degree from 0 to 359.
            var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
            // Placed at a random point within a sphere of radius area around the center.
            var obj = UnityEngine.Object.Instantiate<GameObject>(prefab, center + UnityEngine.Random.insideUnitSphere * area, rot);
            var drop = obj.GetComponent<ItemDrop>();
            if (drop != null)
            {
                // The game's world level is stored in a byte field.
                drop.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                drop.m_itemData.m_cheated = cheated;
                // A stack of 0, as passed by the non-stackable path, keeps the prefab's own stack
                // size.
                if (stack > 0) drop.SetStack(stack);
            }
            var rb = obj.GetComponent<Rigidbody>();
            if (rb)
            {
                Vector3 v = UnityEngine.Random.insideUnitSphere;
                // Mirroring a negative y makes the pop go upward or sideways, never down into the
                // ground.
                if (v.y < 0f) v.y = -v.y;
                // VelocityChange applies a velocity of up to 5 directly, regardless of the body's
                // mass.
                rb.AddForce(v * 5f, ForceMode.VelocityChange);
            }
        }
    }
}
