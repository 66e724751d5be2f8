/*
 * Lets biome material variants stand in for their vanilla base item. A map built from the Aliases
 * config, keyed by the items' shared name tokens, links each base item to its aliases and each
 * alias back to its base. The inventory patches add alias counts to base counts and take aliases
 * once the base runs short. The consume patch does the same ahead of the game's own resource pass
 * and suspends the inventory aliasing during that pass. Known-material patches add the base item
 * whenever an alias is known, both at pickup and at load, and a shared _guard counter keeps the
 * patches' own inventory calls from being aliased again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor.Content
{
    // Biome materials (pelts, hides, trophies) count as their vanilla base item in recipes and building costs;
    // the plain vanilla item is used first. Known materials are extended so recipes show up when an alias is picked up.
    internal static class MaterialAliases
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Aliases;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Materials", "EnableAliases", true,
                "World 0.4.0 (was Minions 0.5.1): biome pelts, hides and trophies (Dire Wolf Pelt, Frost Bjorn Hide, Mist Vile Trophy ...) count as the vanilla item in every recipe and building cost. The plain vanilla item is used first.");
            Aliases = config.Bind("Materials", "Aliases", CreatureVariantItems.DefaultAliases,
                "Base item prefab = alias prefabs (comma list), groups split by ';'. Restart after changing.");
        }
        /// <summary>
        /// Falls back to the same default text when Aliases has not been bound, so EnsureMap can
        /// still build a map before Bind runs.
        /// </summary>
        internal static string AllGroups() => Aliases?.Value ?? CreatureVariantItems.DefaultAliases;
        /// <summary>
        /// Both maps use the item's shared m_name token rather than the prefab name, because
        /// requirements and inventory calls identify items by that token, as ConsumePatch shows.
        /// </summary>
        private static readonly Dictionary<string, string[]> BaseToAliases = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> AliasToBase = new Dictionary<string, string>(StringComparer.Ordinal);
        internal static int Suspend;   // while > 0 the inventory aliasing is off
        /// <summary>
        /// A second switch that, unlike Suspend, also stops the known-material patches.
        /// </summary>
        internal static bool Off;
        /// <summary>
        /// Raised around the patches' own CountItems and RemoveItem calls, so those nested calls
        /// take the vanilla path instead of re-entering the alias logic.
        /// </summary>
        private static int _guard;
        /// <summary>
        /// The ObjectDB instance the maps were built for; a different instance triggers a rebuild.
        /// </summary>
        private static ObjectDB _builtFor;

        /// <summary>
        /// False while ConsumePatch holds Suspend raised, which makes CountPatch and RemovePatch
        /// behave like vanilla during the game's own consumption.
        /// </summary>
        private static bool On { get { return Enabled != null && Enabled.Value && !Off && !(Suspend > 0); } }

        private static void EnsureMap()
        {
            var db = ObjectDB.instance;
            // The maps are rebuilt when ObjectDB changes or when the map is empty, so a config
            // that yields no groups is parsed again on every call.
            if (db == null || (db == _builtFor && BaseToAliases.Count > 0)) return;
            BaseToAliases.Clear(); AliasToBase.Clear(); _builtFor = db;
            var missing = new List<string>();
            foreach (var group in AllGroups().Split(';'))
            {
                var halves = group.Split('=');
                // A group without exactly one '=' is ignored; an unknown base prefab drops its
                // whole group and is listed as not found.
                if (halves.Length != 2) continue;
                string baseName = Token(db, halves[0].Trim());
                if (baseName == null) { missing.Add(halves[0].Trim()); continue; }
                var aliases = new List<string>();
                foreach (var prefab in halves[1].Split(','))
                {
                    string alias = Token(db, prefab.Trim());
                    // Aliases that resolve to the base itself are dropped silently, unknown ones
                    // are listed as missing, and blank entries from stray commas are ignored.
                    if (alias == null || alias == baseName) { if (prefab.Trim().Length > 0 && alias == null) missing.Add(prefab.Trim()); continue; }
                    // If an alias appears in two groups, the later group's base wins in
                    // AliasToBase.
                    aliases.Add(alias); AliasToBase[alias] = baseName;
                }
                // A base named in several groups gets the union of their alias lists. Example:
                // WolfPelt=A,B;WolfPelt=B,C gives A, B and C for that base.
                if (aliases.Count > 0) { string[] have; BaseToAliases[baseName] = BaseToAliases.TryGetValue(baseName, out have) ? have.Concat(aliases).Distinct().ToArray() : aliases.ToArray(); }
            }
            WorldPlugin.Log.LogInfo("[materials] aliases: " + BaseToAliases.Count + " base items, " + AliasToBase.Count + " alias items"
                + (missing.Count > 0 ? "; not found: " + string.Join(", ", missing) : "") + ".");
        }
        /// <summary>
        /// Turns a prefab name into its item's shared name token; returns null when the prefab is
        /// unknown or has no ItemDrop.
        /// </summary>
        private static string Token(ObjectDB db, string prefab)
        {
            var go = db.GetItemPrefab(prefab);
            var drop = go ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        // ---------- inventory aliasing: counts include aliases, removal takes the base item first ----------
        [HarmonyPatch(typeof(Inventory), "CountItems")]
        internal static class CountPatch
        {
            /// <summary>
            /// Adds the count of every alias of a base item, using the same quality and world-level
            /// arguments, to the vanilla result. Example: 2 WolfPelt plus 3 of one regional pelt
            /// reports 5. Names that are not a base, aliases included, keep the vanilla count.
            /// </summary>
            private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
            {
                if (_guard > 0 || name == null || !On) return;
                try
                {
                    EnsureMap(); string[] aliases;
                    if (!BaseToAliases.TryGetValue(name, out aliases)) return;
                    // The nested CountItems calls reach this postfix again; the guard makes them
                    // return plain counts.
                    _guard++;
                    try { foreach (string a in aliases) __result += __instance.CountItems(a, quality, matchWorldLevel); }
                    finally { _guard--; }
                }
                catch (Exception ex) { WorldPlugin.Log.LogWarning("[materials] count: " + ex.Message); }
            }
        }

        [HarmonyPatch(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        internal static class RemovePatch
        {
            // Replaces the vanilla removal for base items: the base goes first, then aliases, each
            // round taking from the alias with the most items. Example: removing 5 with 2 base,
            // alias A at 1 and alias B at 4 takes 2 base, then 3 of B. If base and aliases
            // together fall short, the remainder is not removed. Returning false skips vanilla; an
            // exception returns true so vanilla runs instead.
            private static bool Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
            {
                // Zero or negative amounts, names that are not a base and the guarded nested calls
                // all go straight to vanilla.
                if (_guard > 0 || name == null || amount <= 0 || !On) return true;
                try
                {
                    EnsureMap(); string[] aliases;
                    if (!BaseToAliases.TryGetValue(name, out aliases)) return true;
                    _guard++;
                    try
                    {
                        int have = __instance.CountItems(name, itemQuality, worldLevelBased);
                        int take = Math.Min(have, amount);
                        // This nested RemoveItem runs under the guard, so it takes the vanilla
                        // path instead of this prefix.
                        if (take > 0) { __instance.RemoveItem(name, take, itemQuality, worldLevelBased); amount -= take; }
                        while (amount > 0)
                        {
                            string best = null; int bestCount = 0;
                            foreach (string a in aliases)
                            {
                                int c = __instance.CountItems(a, itemQuality, worldLevelBased);
                                if (c > bestCount) { bestCount = c; best = a; }
                            }
                            // Stops once no alias has any items left.
                            if (best == null) break;
                            int t = Math.Min(bestCount, amount);
                            __instance.RemoveItem(best, t, itemQuality, worldLevelBased);
                            amount -= t;
                        }
                    }
                    finally { _guard--; }
                    return false;
                }
                catch (Exception ex) { WorldPlugin.Log.LogWarning("[materials] remove: " + ex.Message); return true; }
            }
        }

        // Runs before vanilla consumption: a requirement short of base items takes the rest from aliases here,
        // and the vanilla pass gets a copy of the requirement that only covers the base part.
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        internal static class ConsumePatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, ref Piece.Requirement[] requirements, int qualityLevel, int multiplier, ref bool __state)
            {
                __state = false;
                if (!On || requirements == null || __instance == null) return;
                try
                {
                    EnsureMap();
                    var inv = __instance.GetInventory();
                    Piece.Requirement[] copy = null;
                    for (int i = 0; i < requirements.Length; i++)
                    {
                        var r = requirements[i];
                        string bn = r?.m_resItem?.m_itemData?.m_shared?.m_name;
                        string[] als;
                        if (bn == null || !BaseToAliases.TryGetValue(bn, out als)) continue;
                        // enough base → vanilla takes all; short → abate the base, aliases cover the rest
                        int per = Math.Max(1, multiplier);
                        // need is the whole amount for this call. Example: 3 per craft at
                        // multiplier 2 needs 6; with 5 base items, baseTake is 4, aliases pay 2,
                        // and the clone asks for 4 / 2 = 2 per craft.
                        int need = r.GetAmount(qualityLevel) * per;
                        if (need <= 0) continue;
                        _guard++;
                        // The guard stops CountPatch from adding alias counts, so have is the base
                        // count alone.
                        int have; try { have = inv.CountItems(bn, -1, true); }
                        finally { _guard--; }
                        if (have >= need) continue;
                        // At an upgrade (qualityLevel 2 or more) vanilla takes m_amountPerLevel ×
                        // (qualityLevel - 1) per craft, so the base part goes in steps of that many.
                        int unit = per * Math.Max(1, qualityLevel - 1);
                        int baseTake = have / unit * unit; // whole crafts only: remainder covered by aliases, vanilla pass abates the base
                        int rest = need - baseTake;
                        _guard++;
                        try
                        {
                            while (rest > 0)
                            {
                                string best = null; int bestCount = 0;
                                foreach (string a in als)
                                {
                                    int c = inv.CountItems(a, -1, true);
                                    if (c > bestCount) { bestCount = c; best = a; }
                                }
                                if (best == null) break;
                                int t = Math.Min(bestCount, rest);
                                inv.RemoveItem(best, t, -1, true);
                                rest -= t;
                            }
                        }
                        finally { _guard--; }
                        // The array is cloned once, at the first changed requirement, so the
                        // caller's array and requirement objects stay unmodified, and unchanged
                        // slots keep their original references.
                        if (copy == null) copy = (Piece.Requirement[])requirements.Clone();
                        // MemberwiseClone is protected, so it is invoked through reflection; the
                        // copy is shallow.
                        var baseOnly = (Piece.Requirement)Clone.Invoke(r, null);
                        baseOnly.m_amount = baseTake / per;
                        baseOnly.m_amountPerLevel = baseTake / unit;
                        copy[i] = baseOnly;
                    }
                    // Assigning the ref parameter makes the original method, and any later
                    // patches, see the adjusted array.
                    if (copy != null) requirements = copy;
                    // Suspend is raised on every pass that reaches here, even when nothing was
                    // aliased, so the vanilla consumption that follows counts and removes base
                    // items only; __state records this for the Finalizer.
                    Suspend++;
                    __state = true;
                }
                catch (Exception ex) { WorldPlugin.Log.LogWarning("[materials] consume: " + ex.Message); }
            }
            /// <summary>
            /// A Harmony finalizer runs after the original method whether or not it throws, so the
            /// Suspend raised in Prefix is lowered again.
            /// </summary>
            private static void Finalizer(bool __state)
            {
                if (__state && Suspend > 0) Suspend--;
            }
        }
        
        /// <summary>
        /// Accessor for the player's known-material set, whose entries are compared here with the
        /// same shared name tokens the maps use.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> Known = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
        private static readonly MethodInfo Clone = AccessTools.Method(typeof(object), "MemberwiseClone");
        private static readonly MethodInfo UpdateRecipes = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
        [HarmonyPatch(typeof(Player), "AddKnownItem")]
        internal static class KnownPatch
        {
            /// <summary>
            /// When an alias item becomes known, its base token is added too, and the recipe list
            /// is refreshed only if the base was new. It checks Enabled and Off but not Suspend, so
            /// it also works during consumption.
            /// </summary>
            private static void Postfix(Player __instance, ItemDrop.ItemData item)
            {
                if (item?.m_shared == null || Enabled == null || !Enabled.Value || Off) return;
                try
                {
                    EnsureMap(); string baseName;
                    if (!AliasToBase.TryGetValue(item.m_shared.m_name, out baseName)) return;
                    var known = Known(__instance);
                    if (known != null && known.Add(baseName)) UpdateRecipes?.Invoke(__instance, null);
                }
                catch (Exception ex) { WorldPlugin.Log.LogWarning("[materials] known: " + ex.Message); }
            }
        }

        [HarmonyPatch(typeof(Player), "Load")]
        internal static class LoadPatch
        {
            /// <summary>
            /// After a player loads, every alias already in the known set brings its base token in;
            /// no recipe refresh is called here.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (Enabled == null || !Enabled.Value || Off) return;
                try
                {
                    EnsureMap();
                    var known = Known(__instance);
                    if (known == null) return;
                    foreach (var pair in AliasToBase) if (known.Contains(pair.Key)) known.Add(pair.Value);
                }
                catch (Exception ex) { WorldPlugin.Log.LogWarning("[materials] load: " + ex.Message); }
            }
        }
    }

}
