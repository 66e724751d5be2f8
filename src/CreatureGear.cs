/*
 * Equips owned, untamed, non-boss humanoids with configured gear right after the game gives their
 * default items, and makes that gear count toward their armour. Give_Post defers to
 * GearWhenSettled, which calls GearNow; GearNow picks a per-variant set (exact prefab plus biome,
 * no star gate) or else a faction set matched by prefab-name prefix, and ApplyGear hands each
 * piece to GiveAndDrop, which also adds it to the drop table. A ZDO flag stops re-gearing, and the
 * summed armour is stored on the ZDO for Armor_Post. Both loadout strings are parsed lazily into
 * caches rebuilt whenever their config text changes.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    public static class CreatureGear
    {
        // Persists on the creature's ZDO: "we've already geared this one" + the armor value it contributed,
        // so its armor survives unloads/restarts.
        static readonly int ZdoGeared = "rpg_geared".GetStableHashCode();
        static readonly int ZdoArmor  = "rpg_barmor".GetStableHashCode();
        /// <summary>Faction gear table. Config value: "Faction=weap1|weap2:shield:helmet:chest:legs;Faction=...".
        /// Faction matches the spawned prefab-name prefix; prefab names are ANYTHING (vanilla or modded) — empty slot = skip.</summary>
        public static ConfigEntry<bool> Enable;
        /// <summary>
        /// Compared against star = level - 1. With the default 2, a level-3 creature gets only its
        /// weapon, level 4 adds the shield, and level 5 and up adds the armour pieces.
        /// </summary>
        public static ConfigEntry<int>   MinStar;
        /// <summary>
        /// Base per-piece chance; GearNow adds 0.03 per star and clamps to 0..1, so 0.25 at 4 stars
        /// becomes 0.37.
        /// </summary>
        public static ConfigEntry<float> GearDropChance;
        /// <summary>
        /// Coins drop with certainty, between star × this and twice that: 3 stars at 8 gives 24 to
        /// 48. Nothing is added at 0 stars or when this is 0 or less.
        /// </summary>
        public static ConfigEntry<int>   GoldPerStar;
        public static ConfigEntry<string> Loadouts;
        public static ConfigEntry<string> VariantGear;

        /// <summary>
        /// Split on ';' per faction and ':' per slot. The Seeker entry has empty weapon, shield and
        /// helmet slots, so only chest and legs are given.
        /// </summary>
        const string DefaultLoadouts =
            "Goblin=SwordBlackmetal|AxeBlackMetal:ShieldBlackmetal:HelmetPadded:ArmorPaddedCuirass:ArmorPaddedGreaves;" +
            "Draugr=SwordIron|MaceIron:ShieldBanded:HelmetIron:ArmorIronChest:ArmorIronLegs;" +
            "Skeleton=SwordBronze|MaceBronze:ShieldBronzeBuckler:HelmetBronze:ArmorBronzeChest:ArmorBronzeLegs;" +
            "Fenring=AxeIron|MaceSilver:ShieldSilver:HelmetDrake:ArmorWolfChest:ArmorWolfLegs;" +
            "Dverger=THSwordMistwalker|MaceEldritch:ShieldCarapace:HelmetCarapace:ArmorCarapaceChest:ArmorCarapaceLegs;" +
            "Seeker=:::ArmorCarapaceChest:ArmorCarapaceLegs";
        /// <summary>
        /// Parsed faction sets keyed case-insensitively by prefix; _setsSrc is the config text they
        /// were built from, compared on each lookup to decide whether to re-parse.
        /// </summary>
        static Dictionary<string, GearSet> _sets;
        static string _setsSrc;
        // Per-prefab FULL loadouts authored in the Beast Staff (prefab exact + biome -> gear), winning
        // over the faction loadout and ignoring the star gate. Config
        // "prefab,Biome=weap1/weap2|shield|helmet|chest|legs;...". Empty slots skip.
        static Dictionary<string, GearSet> _variantSets;
        /// <summary>
        /// Config text that _variantSets was last parsed from or saved as; the dictionary keys are
        /// 'prefab@Biome'.
        /// </summary>
        static string _variantSetsSrc;
        /// <summary>
        /// weapons starts empty rather than null and unset slots stay null; GiveAndDrop skips null
        /// or empty names, so either means no piece.
        /// </summary>
        sealed class GearSet { public string[] weapons = System.Array.Empty<string>(); public string shield, helmet, chest, legs; }
        // Humanoid.GiveDefaultItem(GameObject), invoked by reflection.
        static System.Reflection.MethodInfo _giveItem;
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Binds the config entries before patching, then postfixes GiveDefaultItems and
        /// GetBodyArmor. A method that is not found is skipped; an exception is logged and leaves
        /// any later patch unapplied.
        /// </summary>
        public static void Init(HarmonyLib.Harmony h, BepInEx.Configuration.ConfigFile cfg)
        {
            Enable = cfg.Bind(@"CreatureGear",@"EnableCreatureGear", true,
                @"High-tier humanoid factions spawn (anywhere) kitted in real biome-appropriate gear — weapon they fight with, shield they block with, and a full armor set (its benefit applies even if it doesn't render). The kit + a gold hoard drop on death.");
            MinStar = cfg.Bind(@"CreatureGear",@"MinStarForGear", 2,
                @"Minimum star (creature level-1) to start gearing up. weapon at this star, +shield at +1, +full armor at +2.");
            GearDropChance = cfg.Bind(@"CreatureGear",@"GearDropChance", 0.25f,
                @"Drop chance for EACH equipped gear piece on death (0-1). The creature's star also nudges it up.");
            GoldPerStar = cfg.Bind(@"CreatureGear",@"GoldPerStar", 8,
                @"Gold hoard size per star (dropped as Coins, amount = star×this .. ×2). 0 = no gold.");
            Loadouts = cfg.Bind(@"CreatureGear",@"Loadouts", DefaultLoadouts,
                @"Per-faction gear, by prefab-NAME prefix: 'Faction=weap1|weap2:shield:helmet:chest:legs;...'. Any vanilla or modded prefab works; leave a slot empty to skip it. Unknown prefab names are skipped with a [gear] log warning.");
            VariantGear = cfg.Bind(@"CreatureGear",@"VariantGear", @"",
                @"Per-VARIANT gear authored in the Beast Staff (exact creature + biome, overrides the faction loadout and ignores the star gate). 'prefab,biome=weap1/weap2|shield|helmet|chest|legs;...'. Leave a slot empty to skip it. Edited in-game — no need to hand-write.");
            try
            {
                _giveItem = AccessTools.Method(typeof(Humanoid), "GiveDefaultItem", new System.Type[] { typeof(GameObject) });
                var give = AccessTools.Method(typeof(Humanoid), "GiveDefaultItems");
                if (give != null) h.Patch(give, postfix: new HarmonyMethod(typeof(CreatureGear).GetMethod("Give_Post", Flags)));
                var ga = AccessTools.Method(typeof(Character), "GetBodyArmor");
                if (ga != null) h.Patch(ga, postfix: new HarmonyMethod(typeof(CreatureGear).GetMethod("Armor_Post", Flags)));
                WorldPlugin.Log?.LogInfo(@"[gear] creature-gear hook initialized.");
            }
            catch (System.Exception e) { WorldPlugin.Log?.LogWarning(@"[gear] init failed: " + e.Message); }
        }

        /// <summary>
        /// Adds the armour GearNow stored on the ZDO to the vanilla result. Creatures without a
        /// stored value add 0, and an exception leaves the vanilla value unchanged.
        /// </summary>
        static void Armor_Post(Character __instance, ref float __result)
        {
            try {
                var nvc = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                var z = nvc != null && nvc.IsValid() ? nvc.GetZDO() : null;
                if (z != null) __result += z.GetFloat(ZdoArmor, 0f);               // armor NEVER depends on a mounted visual
            } catch {}
        }

        // Waits a frame (and under SLS up to 3s for the level to settle), then gears the creature once.
        static System.Collections.IEnumerator GearWhenSettled(Humanoid h)
        {
            // GearNow reads GetLevel after this wait, not at the moment GiveDefaultItems ran.
            yield return null;
            if (WorldPlugin.SlsMode)
            {
                float t0 = Time.time;
                // Polls every 0.2 s; stops once the ZDO has settled or the view is missing or
                // invalid, and after 3 s gears with whatever level is present.
                while (h != null && Time.time - t0 < 3f)
                { var v = h.GetComponent<ZNetView>(); if (v == null || !v.IsValid() || SlsBridge.HasSettled(v.GetZDO())) break; yield return new WaitForSeconds(0.20f); }
            }
            // A creature destroyed during the wait is skipped; GearNow repeats every check because
            // ownership, death or the geared flag may have changed meanwhile.
            if (h != null) GearNow(h);
        }

        static void Give_Post(Humanoid __instance)   // runs after the creature's default items were given
        {
            try
            {
                if (!(WorldPlugin.Active && Enable != null && Enable.Value) || _giveItem == null) return;
                Character c = __instance;
                if (c == null || c.IsPlayer() || c.IsBoss() || c.IsTamed()) return;
                var v = c.GetComponent<ZNetView>();
                if (v == null || !v.IsValid() || !v.IsOwner()) return;
                var z = v.GetZDO();
                if (z == null || z.GetBool(ZdoGeared, false)) return;
                // Without a plugin instance to run the coroutine, gearing happens at once with no
                // settle wait.
                if (WorldPlugin.Instance != null) WorldPlugin.Instance.StartCoroutine(GearWhenSettled(__instance));
                else GearNow(__instance);
            }
            catch (System.Exception e) { WorldPlugin.Log?.LogWarning(@"[gear] equip failed: " + e.Message); }
        }

        static void GearNow(Humanoid h)
        {
            try
            {
                if (!(WorldPlugin.Active && Enable != null && Enable.Value) || _giveItem == null) return;
                Character c = h;
                if (c == null || c.IsPlayer() || c.IsBoss() || c.IsTamed() || c.IsDead()) return;
                var v = c.GetComponent<ZNetView>();
                if (v == null || !v.IsValid() || !v.IsOwner()) return;
                var z = v.GetZDO();
                if (z == null || z.GetBool(ZdoGeared, false)) return;
                // Star is level minus one, so a base level-1 creature is star 0.
                var star = c.GetLevel() - 1;
                // Per-variant override (authored in the Beast Staff): gear THIS prefab+biome exactly, no star gate.
                // Otherwise the faction loadout, for eligible creatures at or above MinStar.
                var set = VariantSetFor(c);
                bool progressive;
                if (set != null) progressive = false;
                else { if (!EliteNames.Eligible(c) || star < MinStar.Value) return;   // only high tiers
                       set = SetFor(c); if (set == null) return; progressive = true; }
                // The flag is written before any item is given, so a later GiveDefaultItems call
                // or an exception partway through never gears the creature twice.
                z.Set(ZdoGeared, true);
                var cd = c.GetComponent<CharacterDrop>();
                float chance = Mathf.Clamp01(GearDropChance.Value + 0.03f * star);   // a touch more for elites
                // Sum the set's armor into the ZDO so GetBodyArmor counts it.
                var armor = ApplyGear(h, cd, set, star, chance, progressive);
                // Only armour above zero is stored; weapon and shield armour never counts, because
                // ApplyGear sums just helmet, chest and legs.
                if (armor > 0f) z.Set(ZdoArmor, armor);
                if (cd != null && GoldPerStar.Value > 0 && star > 0)
                {
                    var coins = ResolvePrefab("Coins");
                    // AddDrop skips a prefab already in the table, so a coin drop already present
                    // keeps its own amounts.
                    if (coins != null) AddDrop(cd, coins, 1f, star * GoldPerStar.Value, star * GoldPerStar.Value * 2);
                }
                var pfn = Utils.GetPrefabName(c.gameObject);
                WorldPlugin.Log?.LogInfo($@"[gear] {pfn} ({star}★) geared up (armor +{armor:0}{(progressive?"":", variant")}).");
            }
            catch (System.Exception e) { WorldPlugin.Log?.LogWarning(@"[gear] equip failed: " + e.Message); }
        }

        // Equip one gear set (the faction loadout or a per-variant authored loadout): weapon VARIES across spawns
        // (roster lists alternatives, picked by instance id), own shield, the full armor set; returns total armor.
        // progressive=true (faction loadouts): weapon at MinStar, shield at +1, armor at +2. false (per-variant): the whole set.
        static float ApplyGear(Humanoid h, CharacterDrop cd, GearSet set, int star, float dropChance, bool progressive)
        {
            float armor = 0f;
            if (set.weapons != null && set.weapons.Length > 0 && (!progressive || star >= MinStar.Value))
            {
                // Index is the absolute instance id modulo the roster size: id -7 with two weapons
                // picks index 1.
                var wp = set.weapons[Mathf.Abs(h.GetInstanceID()) % set.weapons.Length];
                GiveAndDrop(h, cd, wp, dropChance);
            }
            // Each slot is tested on its own, so a set with no weapon can still give shield and
            // armour.
            if (!progressive || star >= MinStar.Value + 1) GiveAndDrop(h, cd, set.shield, dropChance);
            if (!progressive || star >= MinStar.Value + 2)
            {
                armor += GiveAndDrop(h, cd, set.helmet, dropChance);       // sum each piece's armor
                armor += GiveAndDrop(h, cd, set.chest, dropChance);
                armor += GiveAndDrop(h, cd, set.legs, dropChance);
            }
            return armor;
        }

        // The Beast Staff variant loadout for this prefab+biome, or null if none is authored.
        static GearSet VariantSetFor(Character c)
        {
            var vs = VariantSets();
            if (vs.Count == 0) return null;
            string pfn = Utils.GetPrefabName(c.gameObject);
            var biome = Heightmap.FindBiome(c.transform.position);
            return vs.TryGetValue(pfn + "@" + biome.ToString(), out var gs) ? gs : null;
        }
        static Dictionary<string, GearSet> VariantSets()
        {
            string cur = VariantGear != null ? VariantGear.Value : "";
            // Reuses the cache while the config text equals what it was built or saved from.
            if (_variantSets != null && cur == _variantSetsSrc) return _variantSets;
            _variantSetsSrc = cur; _variantSets = new Dictionary<string, GearSet>(System.StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(cur)) return _variantSets;
            foreach (var entry in cur.Split(';'))
            {
                if (string.IsNullOrEmpty(entry)) continue;
                // Entries without '=' or with '=' first are skipped.
                int eq = entry.IndexOf('='); if (eq <= 0) continue;
                var key = entry.Substring(0, eq).Split(',');
                // The key needs 'prefab,Biome'; the biome parses case-insensitively and is stored
                // by its enum name, so 'Goblin,mountain' becomes 'Goblin@Mountain'. An unknown
                // biome drops the entry, and a repeated key keeps its last entry.
                if (key.Length < 2 || !System.Enum.TryParse<Heightmap.Biome>(key[1].Trim(), true, out var bm)) continue;
                // Slots split on '|' and weapon alternatives on '/': 'X/Y|S||C|' gives weapons X
                // and Y, shield S, no helmet, chest C and no legs.
                var g = entry.Substring(eq + 1).Split('|');
                var gs = new GearSet();
                if (g.Length > 0 && g[0].Length > 0) gs.weapons = g[0].Split('/');   // weapon VARIES across spawns (multi-weapon authoring)
                if (g.Length > 1) gs.shield = g[1].Trim();
                if (g.Length > 2) gs.helmet = g[2].Trim();
                if (g.Length > 3) gs.chest  = g[3].Trim();
                if (g.Length > 4) gs.legs   = g[4].Trim();
                _variantSets[key[0].Trim() + "@" + bm.ToString()] = gs;
            }
            return _variantSets;
        }
        /// <summary>Beast Staff hook: does this prefab+biome have authored gear (overrides faction loadouts)?</summary>
        public static bool HasVariantGear(string prefab, Heightmap.Biome biome) => VariantSets().ContainsKey(prefab + "@" + biome.ToString());

        /// <summary>Beast Staff editor: read the authored full loadout (weapon = first of its roster) or empties.</summary>
        public static void GetVariantGear(string prefab, Heightmap.Biome biome, out string weapon, out string shield, out string helmet, out string chest, out string legs)
        {
            // All five outputs are always set, to empty strings when no set exists or a slot is
            // unset.
            legs = chest = helmet = shield = weapon = "";
            if (VariantSets().TryGetValue(prefab + "@" + biome.ToString(), out var gs))
            {
                // Only the first weapon is exposed, so saving back through SetVariantGear keeps
                // just that one.
                weapon = (gs.weapons != null && gs.weapons.Length > 0) ? gs.weapons[0] : "";
                shield = gs.shield ?? ""; helmet = gs.helmet ?? ""; chest = gs.chest ?? ""; legs = gs.legs ?? "";
            }
        }

        /// <summary>Beast Staff editor: set/clear this prefab+biome loadout (all empty → clears) and persist
        /// to VariantGear so it applies to future spawns. Empty fields mean "no gear in that slot".</summary>
        public static void SetVariantGear(string prefab, Heightmap.Biome biome,
            string weapon, string shield, string helmet, string chest, string legs)
        {
            var vs = VariantSets();
            string key = prefab + "@" + biome.ToString();
            weapon = (weapon ?? "").Trim(); shield = (shield ?? "").Trim(); helmet = (helmet ?? "").Trim();
            chest  = (chest  ?? "").Trim(); legs   = (legs   ?? "").Trim();
            // When every slot is empty the key is removed, which also drops it from the saved
            // string.
            if (weapon.Length == 0 && shield.Length == 0 && helmet.Length == 0 && chest.Length == 0 && legs.Length == 0)
                vs.Remove(key);
            else vs[key] = new GearSet { weapons = weapon.Length > 0 ? new string[] { weapon } : System.Array.Empty<string>(), shield = shield, helmet = helmet, chest = chest, legs = legs };
            // Rewrites the whole table into the config, not just this key.
            SaveVariant();
        }

        /// <summary>Beast Staff "reset all": wipe every per-variant gear loadout (cleared live + persisted).</summary>
        public static void ClearAllVariantGear()
        {
            if (_variantSets != null) _variantSets.Clear();
            if (VariantGear != null) VariantGear.Value = "";
            // Matching _variantSetsSrc to the now-empty config keeps VariantSets from re-parsing; if the
            // cache was never built, the next call builds it from the empty string.
            _variantSetsSrc = "";
        }

        static void SaveVariant()
        {
            var parts = new List<string>();
            // Turns each 'prefab@Biome' key back into 'prefab,Biome' and joins slots with '|',
            // null slots becoming empty: a shield-only set saves as 'Goblin,Mountain=|ShieldX|||'.
            foreach (var kv in _variantSets)
            {
                var gs = kv.Value; var w = gs.weapons != null ? string.Join("/", gs.weapons) : "";
                string val = w + "|" + gs.shield + "|" + gs.helmet + "|" + gs.chest + "|" + gs.legs;
                parts.Add(kv.Key.Replace('@', ',') + "=" + val);
            }
            string s = string.Join(";", parts.ToArray());
            if (VariantGear != null) VariantGear.Value = s;   // triggers the config save
            // Recording the written text keeps the next VariantSets call on this cache instead of
            // re-parsing it.
            _variantSetsSrc = s;
        }

        // Give the piece as a default item, add it to the drop table, and return the armor the piece defines.
        static float GiveAndDrop(Humanoid c, CharacterDrop cd, string prefabName, float dropChance)
        {
            // Empty or null slots add no item, no drop and no armour.
            if (string.IsNullOrEmpty(prefabName)) return 0f;
            var prefab = ResolvePrefab(prefabName);
            if (prefab == null) { WorldPlugin.Log?.LogWarning(@"[gear] prefab '" + prefabName + @"' not found — skipped."); return 0f; }
            try { _giveItem.Invoke(c, new object[] { prefab }); } catch { /* already holding one / nowhere to put it — drop table still works */ }
            if (cd != null) AddDrop(cd, prefab, dropChance, 1, 1);
            var itd = prefab.GetComponent<ItemDrop>();                                 // the armor this piece DEFINES (summed across the set)
            // Returns the prefab's shared m_armor, or 0 when it has no ItemDrop data.
            return (itd?.m_itemData?.m_shared != null) ? itd.m_itemData.m_shared.m_armor : 0f;
        }

        static void AddDrop(CharacterDrop cd, GameObject prefab, float chance, int min, int max)
        {
            if (cd.m_drops == null) cd.m_drops = new List<CharacterDrop.Drop>();
            // Matching is by prefab reference, so the chance and amounts of the first entry for a
            // prefab win.
            foreach (var d in cd.m_drops) if (d.m_prefab == prefab) return;   // never duplicate a table
            // Min is raised to at least 1 and max to at least min; with m_levelMultiplier false
            // the creature's level does not multiply the amount.
            cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = Mathf.Max(1, min),
                m_amountMax = Mathf.Max(min, max), m_chance = Mathf.Clamp01(chance), m_onePerPlayer = false,
                m_levelMultiplier = false, m_dontScale = true });
        }

        // Any real registered prefab id (vanilla OR modded) -> GameObject, via ObjectDB's prefab registry.
        static GameObject ResolvePrefab(string name) =>
            ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;

        /// <summary>
        /// Returns the first faction whose key prefixes the prefab name, ignoring case: 'Goblin'
        /// matches 'GoblinBrute'. When several prefixes match, dictionary enumeration order
        /// decides.
        /// </summary>
        static GearSet SetFor(Character c)
        {
            string pfn = Utils.GetPrefabName(c.gameObject);
            foreach (var kv in Sets())
                if (pfn.StartsWith(kv.Key, System.StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        static Dictionary<string, GearSet> Sets()
        {
            // Falls back to DefaultLoadouts while the config entry is not yet bound.
            string cur = Loadouts != null ? Loadouts.Value : DefaultLoadouts;
            if (_sets != null && cur == _setsSrc) return _sets;
            _setsSrc = cur;
            _sets = new Dictionary<string, GearSet>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var entry in cur.Split(';'))
            {
                if (string.IsNullOrEmpty(entry)) continue;
                int eq = entry.IndexOf('='); if (eq <= 0) continue;
                string fac = entry.Substring(0, eq).Trim();
                var g = entry.Substring(eq + 1).Split(':');   // weap1|weap2:shield:helmet:chest:legs
                var gs = new GearSet();
                // Weapon alternatives split on '|' inside the first ':' slot and are not trimmed;
                // an empty first slot keeps the empty roster, and a repeated faction keeps its
                // last entry.
                if (g.Length > 0 && g[0].Length > 0) gs.weapons = g[0].Split('|');
                if (g.Length > 1) gs.shield = g[1].Trim();
                if (g.Length > 2) gs.helmet = g[2].Trim();
                if (g.Length > 3) gs.chest  = g[3].Trim();
                if (g.Length > 4) gs.legs   = g[4].Trim();
                _sets[fac] = gs;
            }
            return _sets;
        }
    }
}
