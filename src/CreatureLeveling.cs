/*
 * Rolls a star level once for each owned creature when any Character subclass runs Start, and
 * reports real boss kills to DifficultyTracker on death. Start_Post skips players and tamed
 * creatures, applies biome-variant rules from BiomeVariants, marks the ZDO, then asks
 * DifficultyTracker for a star from the biome and the player level near the spawn. Under SLS mode
 * it rolls nothing and only starts ClampElite for mode 1 variants. OverrideExternal decides
 * whether a level set elsewhere can beat the roll.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    public static class CreatureLeveling
    {
        // Per-ZDO "already rolled" marker, so re-saves/respawns never re-roll the same creature.
        static readonly int ZdoLeveled = "rpg_lvld".GetStableHashCode();

        public static ConfigEntry<bool> Enable, LevelPassive, OverrideExternal;
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
        /// <summary>
        /// Keeps the SLS notice to one log line while the process runs.
        /// </summary>
        static bool _slsLogged;

        public static void Init(HarmonyLib.Harmony h, BepInEx.Configuration.ConfigFile config)
        {
            Enable = config.Bind(@"CreatureLeveling",@"EnableCreatureLeveling", true,
                @"Let ALL creatures roll stars (1-10★) when they spawn, with biome + boss-progress scaled odds. Off = vanilla star rates. Bosses, tamed creatures, and players are never affected.");
            LevelPassive = config.Bind(@"CreatureLeveling",@"LevelPassiveCreatures", true,
                @"Also let passive animals (deer/boar/hens etc.) gain stars. Off = only hostile monsters level up (no giant glowing deer).");
            OverrideExternal = config.Bind(@"CreatureLeveling",@"OverrideExternalLevels", true,
                @"When another mod (SpawnThat / MonsterLabZ / CLLC / RenegadeVikings) already set a creature's star level, OUR weighted roll OVERRIDES it (we are the authority). Off = take the HIGHER of our roll and theirs (never weaken a deliberately-strong spawn). Either way we never re-roll a creature twice.");
            // Set up before the patches so rolls and death tracking can use it.
            DifficultyTracker.Init(config);
            try
            {
                // Every discovered Start gets the same postfix; a count of zero means no creature
                // ever rolls.
                int n = 0; foreach (var start in CharacterStarts.All()) { h.Patch(start, postfix: new HarmonyMethod(typeof(CreatureLeveling).GetMethod("Start_Post", Flags))); n++; }
                if (n == 0) WorldPlugin.Log?.LogWarning(@"[creaturelvl] no Character.Start found; creature leveling disabled.");
                var death = AccessTools.Method(typeof(Character), "OnDeath");
                if (death != null) h.Patch(death, postfix: new HarmonyMethod(typeof(CreatureLeveling).GetMethod("Death_Post", Flags)));
                WorldPlugin.Log?.LogInfo(@"[creaturelvl] creature-leveling hook initialized.");
            }
            catch (System.Exception e) { WorldPlugin.Log?.LogWarning(@"[creaturelvl] init failed: " + e.Message); }
        }

        static void Start_Post(Character __instance)
        {
            try
            {
                if (!WorldPlugin.Active || Enable == null || !Enable.Value) return;
                var c = __instance;
                if (c == null || c.IsPlayer() || c.IsTamed()) return;             // never players / pets
                bool variant = BiomeVariants.GetMode(c, out int variantMode, out int starCap);
                // Bosses: only biome variants are handled; every variant except mode 2 loses the boss flag.
                if (c.IsBoss())
                {
                    if (!variant) return;
                    // This runs before the ownership check, so every peer that starts the creature
                    // clears the flag, not only the owner.
                    if (variantMode != 2) c.m_boss = false;
                }
                var v = c.GetComponent<ZNetView>();
                if (v == null || !v.IsValid() || !v.IsOwner()) return;
                var z = v.GetZDO();
                if (z == null || z.GetBool(ZdoLeveled, false)) return;
                bool isMonster = c.GetComponent<MonsterAI>() != null;
                bool isAnimal = c.GetComponent<AnimalAI>() != null;
                // Creatures with neither AI component return before being marked.
                if (!isMonster && !isAnimal) return;
                // Skipped passive animals are left unmarked, so enabling the option later levels
                // them on their next Start.
                if (isAnimal && !isMonster && (LevelPassive == null || !LevelPassive.Value)) return; // passive wildlife opt-out
                // Marked before any level change, so an exception below still prevents a second
                // roll.
                z.Set(ZdoLeveled, true);
                // Mode 2 variants are bosses at a fixed 1★ level.
                if (variant && variantMode == 2) { c.m_boss = true; if (c.GetLevel() != 1) c.SetLevel(1); return; }
                if (WorldPlugin.SlsMode)
                { // SLS owns stars; mode 1 variants are clamped once the SLS roll has settled.
                    if (!_slsLogged) { _slsLogged = true; WorldPlugin.Log?.LogInfo(@"[creaturelvl] StarSystem=SLS: World does not roll stars (StarLevelSystem owns levels)."); }
                    if (variant && variantMode == 1 && WorldPlugin.Instance != null)
                        WorldPlugin.Instance.StartCoroutine(ClampElite(c, starCap));
                    return;
                }
                Vector3 pos = c.transform.position;
                string biome = DifficultyTracker.BiomeAt(pos);
                int player = DifficultyTracker.SpawnPlayerLevel(pos);
                int star = DifficultyTracker.RollTier(biome, player);
                int cRoll = star + 1;                      // internal creature level = star + 1
                // Example: a roll of 3 stars gives level 4; if another mod already set level 6,
                // OverrideExternal off keeps 6, while on sets 4.
                int cFinal = (OverrideExternal != null && !OverrideExternal.Value) ? Mathf.Max(c.GetLevel(), cRoll) : cRoll;
                // With tier 2 the level is capped at 3, even when a level set elsewhere was
                // higher.
                if (variant && variantMode == 1) cFinal = Mathf.Min(cFinal, starCap + 1); // mode 1: cap at the variant's tier
                // SetLevel is called only on a real change.
                if (cFinal != c.GetLevel()) c.SetLevel(cFinal);
            }
            catch (System.Exception e) { WorldPlugin.Log?.LogWarning(@"[creaturelvl] roll failed: " + e.Message); }
        }

        // Mode 1 variants under SLS: wait (up to 4s) for the SLS roll to settle, then cap the level at
        // cap stars. No clamp if already at or below the cap.
        static System.Collections.IEnumerator ClampElite(Character c, int cap)
        {
            float t0 = Time.time;
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            // Polls every 0.25 s and stops waiting after 4 s, once the ZDO has settled, or when
            // the creature or its view is gone.
            while (c != null && nv != null && nv.IsValid() && !SlsBridge.HasSettled(nv.GetZDO()) && Time.time - t0 < 4f)
                yield return new WaitForSeconds(0.25f);
            // Ownership is checked only after the wait, since it can move during the delay.
            if (c == null || nv == null || !nv.IsValid() || !nv.IsOwner()) yield break;
            // Example: cap 2 at level 5 sets level 3 and logs 4★ -> 2★; level 3 or below is left
            // as is.
            if (c.GetLevel() > cap + 1)
            {
                // The result is only reported in the log; nothing is retried.
                int was = c.GetLevel(); bool ok = SlsBridge.SetLevel(c, cap + 1);
                string pn = Utils.GetPrefabName(c.gameObject);
                WorldPlugin.Log?.LogInfo($@"[creaturelvl] elite variant {pn} clamped {was - 1}★ -> {cap}★ (SLS {(ok ? "ok" : @"refused")}).");
            }
        }

        static void Death_Post(Character __instance)
        {
            try
            {
                if (!WorldPlugin.Active || Enable == null || !Enable.Value) return;
                // Variants whose boss flag Start_Post cleared never reach the tracker.
                if (__instance == null || !__instance.IsBoss()) return;
                // Only real bosses count toward difficulty progress.
                if (!DifficultyTracker.IsRealBoss(__instance, out string why))
                {
                    string pn = Utils.GetPrefabName(__instance.gameObject);
                    WorldPlugin.Log?.LogInfo($@"[difficulty] boss-flagged '{pn}' died: not counted ({why}).");
                    return;
                }
                DifficultyTracker.OnBossKilled(__instance);
            }
            catch (System.Exception e) { WorldPlugin.Log?.LogWarning(@"[creaturelvl] boss-death tracking failed: " + e.Message); }
        }
    }
}
