/*
 * Turns creatures standing in a configured biome into variants described by colon-separated rule
 * rows. Init binds the settings, parses the rules, runs the one-time migrations, and patches
 * spawning, max health, attacks, projectiles, damage, death, drop generation and item or inventory
 * loading. Tick scans all characters every two seconds, matches each one it has not seen yet by
 * prefab name and biome, and applies the rename, scale, boss-flag removal, resistances and tint.
 * It records each matched creature in a shared applied map that the damage, health and projectile
 * patches read. The drop-list postfix and the death postfix share a short naming window, so items
 * spawned right after a kill can carry a custom name. The editor methods read and rewrite the rule
 * list and drop tables and serialise them back into the config strings.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace SyvoNor
{
    /// <summary>
    /// Cross-biome variants: a creature found in a biome listed in the Variants rules gets
    /// re-tinted, renamed, rescaled and has its HP/damage adjusted, with optional breath
    /// retyping, resistance overlays, extra drops and per-variant drop tables.
    /// </summary>
    internal static class BiomeVariants
    {
        /// <summary>
        /// Bound in Init. Most readers guard against null, because a call before Init would find
        /// these fields unset.
        /// </summary>
        public static ConfigEntry<bool> Enable;
        public static ConfigEntry<string> Variants;
        public static ConfigEntry<float> HpPerBiomeTier;
        public static ConfigEntry<string> VariantDrops;
        public static ConfigEntry<string> BreathProjectiles;
        public static ConfigEntry<string> DropTables;
        public static ConfigEntry<bool> AllowLowerHp;
        /// <summary>
        /// Migration counter. MigrateVn runs only while this is below n and then raises it to n, so
        /// each step runs at most once per config file. Lowering the value by hand reruns the later
        /// steps.
        /// </summary>
        public static ConfigEntry<int> RulesVersion;
        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.NonPublic;
        // thread-static: set only while SpawnSystem.Spawn runs on this thread
        [ThreadStatic] private static bool _inNaturalSpawn;
        /// <summary>
        /// Time.time deadline of the drop-naming window, or 0 when closed. GenerateDropList_Post
        /// opens it for one second, and CloseNameWindow resets it together with the name map and
        /// the variant name.
        /// </summary>
        private static float _nameWindow;
        private static string _nameVariant = "";
        /// <summary>
        /// Maps an item prefab name to its drop name. An empty value means the item is named
        /// "variant name + localized item name" instead of with a fixed custom name.
        /// </summary>
        private static readonly Dictionary<string, string> _nameMap = new Dictionary<string, string>();
        private static int _dnameId;
        /// <summary>
        /// Lower-case breath element mapped to a projectile prefab name, filled by
        /// ParseBreathProjectiles. Lookups use the breath that Parse lower-cases too.
        /// </summary>
        private static readonly Dictionary<string, string> _breathProj = new Dictionary<string, string>();
        /// <summary>
        /// Log-once keys: a missing projectile prefab name, or "ok:" plus the breath for the first
        /// successful swap of that element.
        /// </summary>
        private static readonly HashSet<string> _warnedProj = new HashSet<string>();
        /// <summary>
        /// True while a replacement projectile runs its own Setup. Projectile_Post is a postfix on
        /// that same Setup, so the flag stops the replacement from being swapped again.
        /// </summary>
        private static bool _swapping;
        /// <summary>
        /// One property block shared by every renderer. ApplyTint reads each renderer's current
        /// block into it before setting values, so values left over from another renderer are
        /// overwritten.
        /// </summary>
        private static MaterialPropertyBlock _mpb;
        /// <summary>
        /// Shader property ids filled in Init. ApplyTint uses them to tell materials with
        /// hue/saturation/value inputs apart from colour-only ones.
        /// </summary>
        private static int _hueId, _satId, _valId, _colorId, _emId;
        /// <summary>
        /// Prefab names whose renderer and shader list has already been logged.
        /// </summary>
        private static readonly HashSet<string> _shaderLogged = new HashSet<string>();
        /// <summary>
        /// The parsed rules. MatchVariant and FindVariantIndex both take the first row with the
        /// same prefab and biome, so a later duplicate row is never used.
        /// </summary>
        private static readonly List<Rule> _defs = new List<Rule>();
        /// <summary>
        /// Characters already turned into variants, each with its own copy of the rule including
        /// the hpMult computed in Tick. Damage, health, breath and extra-drop code look creatures
        /// up here rather than matching again. Prune drops dead or destroyed keys.
        /// </summary>
        private static readonly Dictionary<Character, Rule> _applied = new Dictionary<Character, Rule>();
        /// <summary>
        /// Characters that failed matching or their gate once; Tick skips them. The whole set is
        /// emptied once it grows past 400, and then those creatures are checked again.
        /// </summary>
        private static readonly HashSet<Character> _notVariant = new HashSet<Character>();
        /// <summary>
        /// Scratch list for Prune, so that no keys are removed from _applied while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Character> _dead = new List<Character>();
        /// <summary>
        /// Extra-drop rules keyed "prefab:Biome" with the canonical enum name of the biome. This is
        /// the same key form Death_Post builds from an applied rule.
        /// </summary>
        private static readonly Dictionary<string, DropDef> _drops = new Dictionary<string, DropDef>();
        /// <summary>
        /// Drop tables keyed the same way as _drops, each holding the rows that replace the vanilla
        /// drop list.
        /// </summary>
        private static readonly Dictionary<string, List<DropRow>> _dropTables = new Dictionary<string, List<DropRow>>();
        /// <summary>
        /// Time.time deadlines: Tick scans when _nextScan has passed and retints when _nextRetint
        /// has passed.
        /// </summary>
        private static float _nextScan = 0f, _nextRetint = 0f;
        /// <summary>
        /// ZDO flag set to true on creatures woken during a non-event SpawnSystem.Spawn. PassesGate
        /// requires it for world-spawn-only rules.
        /// </summary>
        internal static readonly int ZdoNatural = "vgw_natural".GetStableHashCode();
        /// <summary>
        /// ZDO roll from 0 to 9999 that decides chance-gated rules. It is written at natural spawn,
        /// or derived from the UID when absent.
        /// </summary>
        internal static readonly int ZdoRoll = "vgw_vroll".GetStableHashCode();
        /// <summary>
        /// ZDO record of the HP multiplier BumpHealth last applied. A later bump rescales current
        /// HP relative to it, so a reload does not multiply HP twice.
        /// </summary>
        private static readonly int ZdoHpMult = "vgw_hpm".GetStableHashCode();
        // ---- 0.3.3 rules migration ----
        // Keys whose existing row is replaced by the new default during the migration.
        private static readonly HashSet<string> V2Replace = new HashSet<string> { "Wolf:BlackForest" };
        /// <summary>
        /// Rows in the full field order. For example, the Dire Wolf row reads hue 0, sat -0.4, val
        /// -0.55, tierBright 0, hpMult blank (full HP), scale 1, no breath, no parts, dmgMult 0.4,
        /// mode 0, starCap 10, no projectile, chance 100 and world-spawn-only 1. The bear rows add
        /// a resistance overlay and an element share in fields 17 and 18.
        /// </summary>
        internal const string V2Variants =
            // ---- biome wolves + the re-tuned Dire Wolf ----
            "Wolf:BlackForest:Dire Wolf:0:-0.4:-0.55:0::1:::0.4:0:10::100:1;" +
            "Wolf:Swamp:Bog Wolf:0.01:0.35:-0.48:0:1.4:1:::0.7:0:10::100:1;" +
            "Wolf:Plains:Heath Wolf:-0.01:0.45:-0.25:0:2.25:1:::1.2:0:10::100:1;" +
            "Wolf:Mistlands:Mist Wolf:0.42:0.27:-0.46:0:2.75:1:::1.45:0:10::100:1;" +
            "Wolf:AshLands:Ash Wolf:0.42:0.18:-0.6:0:6.0:1:::1.9:0:10::100:1;" +
            "Wolf:DeepNorth:Frost Wolf:0.45:0.11:0.08:0.04:5.68:1.1:::2.0:0:10::100:1;" +
            // ---- bears ----
            "Bjorn:Swamp:Bog Bjorn:0.088:0.11:-0.05:0:1.4:1:::1.15:0:10::100:1:poison=Resistant:poison=0.2;" +
            "Unbjorn:Swamp:Swamp Vile:0.086:0:-0.08:0:0.583:1:::0.45:0:10::100:1::poison=0.2;" +
            "Bjorn:Mountain:Crag Bjorn:0.066:-0.2:0.24:0.02:1.7:1:::1.8:0:10::100:1;" +
            "Bjorn:DeepNorth:Frost Bjorn:-0.485:-0.24:0.61:0.02:3:1.2:::2.67:0:10::100:1;" +
            "Unbjorn:Mistlands:Mist Vile:0.465:-0.17:0.04:0:1.25:1:::1.1:0:10::100:1;" +
            "Unbjorn:AshLands:Ash Vile:0.002:-0.25:-0.11:0:1.83:1:::1.25:0:10::100:1:fire=Resistant:;" +
            "Unbjorn:BlackForest:Charred Vile:-0.014:0.14:-0.11:0:0.5:1:::0.45:0:10::100:1:fire=Resistant:fire=0.2;" +
            "Unbjorn:Mountain:Charred Vile:-0.014:0.14:-0.11:0:0.7:1:::0.7:0:10::100:1:fire=Resistant:fire=0.2;" +
            // ---- further variants ----
            "Draugr:Plains:Barrow Draugr:-0.014:0.02:0.08:0.03:3.5:1:::1.75:0:10::100:1;" +
            "Deathsquito:Swamp:Bog Deathsquito:-0.097:-0.01:0.06:0::0.7:::0.55:0:10::100:1;" +
            "Fenring:DeepNorth:Frost Fenring:-0.433:0.18:0.17:0.03:3.3:1:::1.8:0:10::100:1;" +
            "Hatchling:Mistlands:Mist Wyrmling:0:0:0:0.03:2:1:lightning::1.1:0:10::100:1;" +
            "Hare:DeepNorth:Frost Hare:-0.483:-0.14:0.62:0::1::::0:10::100:1;" +
            "StoneGolem:DeepNorth:Frost Golem:0.415:0.12:0.31:0.04:3:1:::1.6:0:10::100:1;" +
            "Volture:Mountain:Crag Volture:-0.117:-0.02:0.13:0::1:::0.8:0:10::100:1;" +
            "Neck:Swamp:Bog Neck:-0.03:0.08:-0.13:0:12:1:::6:0:10::100:1;" +
            "Wraith:Mountain:Crag Wraith:0.479:0.04:0.6:0.03:3:1:::1.5:0:10::100:1;" +
            "Troll:Plains:Heath Troll:-0.343:0.23:0.07:0.02:1.74:1.15:::1.39:0:10::100:1";
        // ---- drop tables that go with the above ----
        internal const string V2DropTables =
            "Wolf:BlackForest:VGM_WolfPelt_BlackForest/WolfPelt,1,2,1,6,0|WolfMeat,1,1,1,4,0|WolfFang,1,1,0.4,3,0|VGM_TrophyWolf_BlackForest/TrophyWolf,1,1,0.1,1,0;" +
            "Wolf:Swamp:VGM_WolfPelt_Swamp/WolfPelt,1,2,1,6,0|WolfMeat,1,1,1,4,0|WolfFang,1,1,0.45,3,0|VGM_TrophyWolf_Swamp/TrophyWolf,1,1,0.1,1,0;" +
            "Wolf:Plains:VGM_WolfPelt_Plains/WolfPelt,2,3,1,6,0|WolfMeat,1,2,1,4,0|WolfFang,1,1,0.5,3,0|VGM_TrophyWolf_Plains/TrophyWolf,1,1,0.1,1,0;" +
            "Wolf:Mistlands:VGM_WolfPelt_Mistlands/WolfPelt,2,3,1,6,0|WolfMeat,1,2,1,4,0|WolfFang,1,1,0.6,3,0|VGM_TrophyWolf_Mistlands/TrophyWolf,1,1,0.1,1,0;" +
            "Wolf:AshLands:VGM_WolfPelt_Ashlands/WolfPelt,2,3,1,6,0|WolfMeat,2,2,1,4,0|WolfFang,1,1,0.7,3,0|VGM_TrophyWolf_Ashlands/TrophyWolf,1,1,0.1,1,0;" +
            "Wolf:DeepNorth:VGM_WolfPelt_DeepNorth/WolfPelt,2,3,1,6,0|WolfMeat,2,2,1,4,0|WolfFang,1,1,0.8,3,0|VGM_TrophyWolf_DeepNorth/TrophyWolf,1,1,0.1,1,0;" +
            "Bjorn:Swamp:VGM_BjornHide_Swamp/BjornHide,3,4,1,8,0|BjornMeat,2,3,1,6,0|Entrails,1,2,0.6,4,0|BjornPaw,1,1,0.5,2,0|VGM_TrophyBjorn_Swamp/TrophyBjorn,1,1,0.1,1,0;" +
            "Unbjorn:Swamp:BjornHide,1,2,1,4,0|BjornMeat,2,3,1,6,0|Entrails,1,2,0.8,4,0|Bloodbag,1,1,0.5,3,0|VGM_TrophyBjornUndead_Swamp/TrophyBjornUndead,1,1,0.1,1,0;" +
            "Bjorn:Mountain:VGM_BjornHide_Mountain/BjornHide,4,5,1,10,0|BjornMeat,2,3,1,6,0|BjornPaw,1,1,1,2,0|VGM_TrophyBjorn_Mountain/TrophyBjorn,1,1,0.1,1,0;" +
            "Bjorn:DeepNorth:VGM_BjornHide_DeepNorth/BjornHide,5,6,1,12,0|BjornMeat,3,4,1,8,0|BjornPaw,1,2,1,3,0|VGM_TrophyBjorn_DeepNorth/TrophyBjorn,1,1,0.1,1,0;" +
            "Unbjorn:Mistlands:UndeadBjornRibcage,1,3,1,6,0|BjornHide,1,2,1,4,0|BjornMeat,2,3,1,6,0|RottenMeat,1,2,0.8,4,0|VGM_TrophyBjornUndead_Mistlands/TrophyBjornUndead,1,1,0.1,1,0;" +
            "Unbjorn:AshLands:UndeadBjornRibcage,2,3,1,6,0|BjornHide,1,2,1,4,0|BjornMeat,2,3,1,6,0|CharredBone,1,2,0.6,4,0|VGM_TrophyBjornUndead_Ashlands/TrophyBjornUndead,1,1,0.1,1,0;" +
            "Unbjorn:BlackForest:BjornHide,1,2,1,4,0|BjornMeat,1,2,1,4,0|Coal,2,4,1,8,0|BoneFragments,2,3,1,6,0|VGM_TrophyBjornUndead_Charred/TrophyBjornUndead,1,1,0.1,1,0;" +
            "Unbjorn:Mountain:BjornHide,1,2,1,4,0|BjornMeat,2,3,1,6,0|Coal,3,5,1,10,0|BoneFragments,2,4,1,8,0|VGM_TrophyBjornUndead_Charred/TrophyBjornUndead,1,1,0.1,1,0;" +
            "Deathsquito:Swamp:Bloodbag,1,1,0.6,2,0|TrophyDeathsquito,1,1,0.05,1,0;" +
            "Volture:Mountain:Feathers,2,3,0.8,6,0|TrophyVolture,1,1,0.05,1,0;" +
            "Neck:Swamp:NeckTail,1,1,0.7,2,0|Bloodbag,1,1,0.3,2,0|TrophyNeck,1,1,0.05,1,0";
        // the Draugr/Fenring extra drops go in with the 0.3.3 list
        internal const string V2VariantDrops = "Draugr:Plains:BlackMetalScrap:1:1:0.25;Fenring:DeepNorth:FrostCore:1:1:0.3";

        /// <summary>
        /// Master switch that every patch and reader checks first. It needs the world plugin active
        /// and Enable both bound and true.
        /// </summary>
        private static bool On => WorldPlugin.Active && Enable != null && Enable.Value;

        /// <summary>
        /// The order of steps matters here. Parse fills the rules before Migrate, because the first
        /// migration step edits the parsed list. Drop tables, extra drops and breath projectiles
        /// are parsed only after Migrate, so rows merged into their strings are loaded. Everything
        /// from the shader ids onward sits in one try, so a failure stops the remaining patches and
        /// only logs a warning.
        /// </summary>
        public static void Init(Harmony h, ConfigFile config)
        {
            // These settings are bound outside the try, so they exist even when later setup fails.
            Enable = config.Bind("BiomeVariants", "Enable", true, "Re-tint + rename + biome-scale creatures spawned (by SpawnThat etc.) in a FOREIGN biome — e.g. a Troll in the Mountain → white 'Ice Troll'.");
            Variants = config.Bind("BiomeVariants", "Variants", "Troll:Mountain:Ice Troll:0:-0.9:0.35:0.06;Boar:Mountain:Winter Boar:0:-0.85:0.4:0.05;Deer:Mountain:Snow Deer:0:-0.85:0.4:0.05;Lox:Mountain:Arctic Lox:0:-0.8:0.35:0.05;Draugr:Mountain:White Draugr:0:-0.85:0.4:0.06;Wolf:BlackForest:Dire Wolf:0:-0.4:-0.55:0;Troll:Swamp:Swamp Troll:0.3:0.25:-0.15:0;Troll:AshLands:Cinder Troll:0.04:0.45:-0.05:0.04;Troll:Mistlands:Mist Troll:0.5:-0.4:-0.05:0;Hatchling:Meadows:Meadow Wyrmling:0.65:-0.7:0.16:0:0.22:0.5:rock;Hatchling:BlackForest:Forest Wyrmling:0.3:0.2:-0.1:0:0.5:0.8:poison;Hatchling:Swamp:Bog Wyrmling:0.3:0.3:-0.2:0:0.6:0.85:poison;Hatchling:Plains:Dust Wyrmling:0.08:-0.2:0.1:0:0.8:0.9:tar;Dragon:Mistlands:Mist Dragon:0.5:-0.3:-0.05:0:0.2:0.5:lightning;Dragon:Plains:Plains Dragon:0.1:-0.1:0.1:0:0.25:0.55:tar;Dragon:Swamp:Bog Dragon:0.3:0.3:-0.15:0:0.22:0.5:poison;Dragon:BlackForest:Forest Dragon:0.3:0.2:-0.1:0:0.18:0.5:poison;Serpent:Swamp:Bog Serpent:0.3:0.3:-0.15:0:0.4:0.55;Serpent:Mistlands:Mist Serpent:0.5:-0.3:-0.05:0:0.5:0.6;Dragon:Meadows:Meadow Dragon:0.15:-0.1:0.2:0:0.15:0.45:melee;Dragon:AshLands:Ember Dragon:0.04:0.5:0:0:0.4:0.6:fire;Dragon:DeepNorth:Frost Dragon:0.55:-0.4:0.3:0:0.35:0.6:frost;Tick:Swamp:Bog Tick:0.3:0.3:-0.15:0:0.35:0.5;Tick:BlackForest:Forest Tick:0.25:0.2:-0.1:0:0.35:0.5;Seeker:Swamp:Bog Seeker:0.3:0.2:-0.15:0:0.5:0.8;Seeker:BlackForest:Forest Seeker:0.25:0.2:-0.1:0:0.45:0.8;SeekerBrute:Swamp:Bog Seeker Soldier:0.3:0.2:-0.15:0:0.35:0.85;SeekerBrute:BlackForest:Forest Seeker Soldier:0.25:0.2:-0.1:0:0.3:0.85;SeekerBrood:Swamp:Bog Seeker Brood:0.3:0.2:-0.15:0:0.8:0.9;SeekerBrood:BlackForest:Forest Seeker Brood:0.25:0.2:-0.1:0:0.8:0.9", "Cross-biome variants — 'prefab:biome:name:hue:sat:val:tierBright:hpMult:scale' (last 3 optional), entries by ';'. hue/sat/val = additive shader shifts (white = strong -sat +val; black = -val; green = +hue). tierBright brightens per star. hpMult = base HP fraction (0.3 = a weak drakeling, blank/0 = full) and still gets the biome-tier bump + stars on top. scale = body size (0.6 = small drakeling, blank/1 = normal). Tune in-game. Full form (0.3.3): prefab:biome:name:hue:sat:val:tierBright:hpMult:scale:breath:parts:dmgMult:mode:starCap:projectile:chance:naturalOnly:mods:elem; mods = resist overlay that only raises (fire=Resistant,poison=Immune), elem = share of each melee hit moved to an element (poison=0.2). 0.3.4: optional 20th field look = fur recolour of a runtime copy of the vanilla texture: 'fur=RRGGBB' (mid-tone fur colour; the fur is desaturated then tinted, shading kept, eyes/mouth kept), ',ember=0..1' faint ember streaks on the back, ',ref=0.57' texture mid-tone. Set hue/sat/val to 0 with it.");
            HpPerBiomeTier = config.Bind("BiomeVariants", "HpPerBiomeTier", 0.15f, "Extra max-HP per biome TIER above 1 for a variant (on top of star scaling). 0.15 = a Mountain (tier ~4) variant gets ~+45% base HP.");
            VariantDrops = config.Bind("BiomeVariants", "VariantDrops", "Tick:Swamp:Bloodbag:1:2:0.6;Tick:BlackForest:Bloodbag:1:2:0.6", "Extra biome-appropriate drops for variants — 'prefab:biome:dropPrefab:min:max:chance' by ';'. e.g. the lesser ticks drop the leech's Bloodbag.");
            BreathProjectiles = config.Bind("BiomeVariants", "BreathProjectiles", "rock:Greydwarf_throw_projectile;poison:ghost_poisonball_projectile;fire:staff_fireball_projectile;lightning:staff_lightning_projectile;tar:ghost_poisonball_projectile",
                "Swap a variant's breath PROJECTILE visual by its breath element — 'element:projectilePrefab' by ';'. e.g. rock-breath drakes lob a Greydwarf boulder instead of a frost ball (damage stays the biome-retyped breath). Run 'rpg projectiles' for valid prefab names.");
            DropTables = config.Bind("BiomeVariants", "DropTables", "", "Per-variant DROP TABLES authored in the Beast Staff editor. 'prefab:biome:DROPS' by ';', DROPS = drops by '|', each drop = 'item,min,max,chance,cap,nameFlag' (cap = max amount at ★10; nameFlag 1 = rename the drop after the beast). Each drop rolls independently per kill (random count), inherits the beast's star, and replaces vanilla drops for that variant.");
            AllowLowerHp = config.Bind("BiomeVariants", "AllowLowerHp", true, "0.3.3: a variant whose HP fraction (hpMult x size x biome bump) is below 1 really gets less HP (Bjarki 87 instead of 500, Black Dragon ~390 instead of 7500). false = the old rule: only multipliers above 1 change HP (small variants keep full vanilla HP).");
            // The row-name hash is computed here as well, in the same guarded block as the shader
            // ids.
            try { _hueId = Shader.PropertyToID("_Hue"); _satId = Shader.PropertyToID("_Saturation"); _valId = Shader.PropertyToID("_Value"); _colorId = Shader.PropertyToID("_Color"); _emId = Shader.PropertyToID("_EmissionColor"); _dnameId = "rpg_dname".GetStableHashCode();
            // A default of 0 means that on a fresh config all three migration steps run in order.
            RulesVersion = config.Bind("BiomeVariants", "RulesVersion", 0, "internal: 1 = the 0.3.1 SPAWN_RULES migration ran (Neck Variant removed, Wolf Variant off, Troll King 5 % of world-spawned trolls); 2 = the 0.3.3 rows were added (6 biome wolves, 9 bear rows, 10 gap variants; Dire Wolf re-tuned; your own rows for the same creature+biome are kept); 3 = 0.3.4 Mist Wolf / Ash Wolf fur looks (only rows still at the 0.3.3 default). Set 2 to redo the 0.3.4 step, 0 to run all.");
            // Parse must come before Migrate: MigrateV1 edits the parsed list and saves it back,
            // while MigrateV2 and MigrateV3 edit the strings and call Parse again.
            Parse();
            Migrate();
            // Reads DropTables after the migration may have merged rows into it.
            ParseDropTables();
            // natural-spawn detection: SpawnSystem.Spawn opens a window, Character.Awake inside it
            // tags the new creature, the finalizer closes the window.
            var spawn = AccessTools.Method(typeof(SpawnSystem), "Spawn", new Type[] { typeof(SpawnSystem.SpawnData), typeof(Vector3), typeof(bool) });
            var awake = AccessTools.Method(typeof(Character), "Awake");
            // Both patches are needed: the Spawn prefix and finalizer open and close the window,
            // and the Awake postfix reads it.
            if (spawn != null && awake != null)
            {
                // The finalizer runs even when Spawn throws, so the thread-static flag cannot stay
                // set and tag creatures woken later by other code.
                h.Patch(spawn, prefix: new HarmonyMethod(typeof(BiomeVariants), nameof(NaturalSpawn_Pre)),
                    finalizer: new HarmonyMethod(typeof(BiomeVariants), nameof(NaturalSpawn_Fin)));
                h.Patch(awake, postfix: new HarmonyMethod(typeof(BiomeVariants), nameof(CharacterAwake_Post)));
            }
            else WorldPlugin.Log?.LogWarning("[variants] SpawnSystem.Spawn / Character.Awake not found: natural-only variants will never apply.");
            // ×hpMult as a MaxHealth bump so the HP bar reads correct
            var maxHealth = AccessTools.Method(typeof(Character), "GetMaxHealth");
            // Without this postfix, hpMult would change neither the HP bar's maximum nor the clamp
            // BumpHealth uses.
            if (maxHealth != null) h.Patch(maxHealth, postfix: new HarmonyMethod(typeof(BiomeVariants), nameof(MaxHealth_Post)));
            // melee-breath variants skip projectile attacks; thrown projectiles get the variant's breath
            var startAtk = AccessTools.Method(typeof(Humanoid), "StartAttack");
            // Without this prefix, melee-breath variants would still fire their weapon's
            // projectile.
            if (startAtk != null) h.Patch(startAtk, prefix: new HarmonyMethod(typeof(BiomeVariants), nameof(StartAttack_Pre)));
            var setup = AccessTools.Method(typeof(Projectile), "Setup");
            // A postfix on Setup sees the projectile after its owner and damage are set, which is
            // when the swap and the retyping can happen.
            if (setup != null) h.Patch(setup, postfix: new HarmonyMethod(typeof(BiomeVariants), nameof(Projectile_Post)));
            var dmg = AccessTools.Method(typeof(Character), "Damage");
            // The before list orders this prefix ahead of the patch with that Harmony ID, so that
            // patch receives the already scaled and element-shared hit.
            if (dmg != null) h.Patch(dmg, prefix: new HarmonyMethod(typeof(BiomeVariants), nameof(Damage_Pre)) { before = new[] { "MidnightsFX.StarLevelSystem" } });
            // Extra drops and breath projectiles are parsed here, after Migrate, so rows merged
            // into VariantDrops are included.
            ParseDrops();
            ParseBreathProjectiles();
            var onDeath = AccessTools.Method(typeof(Character), "OnDeath");
            // The prefix runs before vanilla death handling so boss keys are cleared in time. The
            // postfix adds the extra loot and always closes the naming window.
            if (onDeath != null) h.Patch(onDeath, prefix: new HarmonyMethod(typeof(BiomeVariants), nameof(Death_Pre)), postfix: new HarmonyMethod(typeof(BiomeVariants), nameof(Death_Post)));
            // Per-variant DROP TABLES (Beast Staff): the postfix replaces the generated drop list.
            try { _cdChar = AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character"); } catch { _cdChar = null; }
            var gdl = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
            // Replacing the returned list here lets vanilla spawn the table's items as if they
            // were its own drops.
            if (gdl != null) h.Patch(gdl, postfix: new HarmonyMethod(typeof(BiomeVariants), nameof(GenerateDropList_Post)));
            var itAwake = AccessTools.Method(typeof(ItemDrop), "Awake");
            // Every item drop that wakes is checked, both to apply a pending drop name and to
            // restore a stored one.
            if (itAwake != null) h.Patch(itAwake, postfix: new HarmonyMethod(typeof(BiomeVariants), nameof(ItemAwake_Post)));
            // Every public Load overload whose first parameter is a ZPackage is patched, so items
            // loaded into any inventory get their stored names back.
            foreach (var m in typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                if (m.Name == "Load" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(ZPackage))
                    h.Patch(m, postfix: new HarmonyMethod(typeof(BiomeVariants), nameof(InventoryLoad_Post)));
            // The gate summary lists only rules with a chance below 100 or the world-spawn-only
            // flag.
            WorldPlugin.Log?.LogInfo($"[variants] biome variants initialized ({_defs.Count} re-skin rules; gated: {GateSummary()}).");
            } catch (Exception e) { WorldPlugin.Log?.LogWarning($"[variants] init failed: {e.Message}"); }
        }
        /// <summary>
        /// Rebuilds the rule list from Variants: rows are split by ';' and fields by ':'. Rows with
        /// fewer than four fields, or whose biome name fails a case-insensitive enum parse, are
        /// skipped. Missing trailing fields keep their defaults of scale 1, starCap 10 and chance
        /// 100, with the rest zero or null. For example, "Troll:Mountain:Ice
        /// Troll:0:-0.9:0.35:0.06" gives hue 0, sat -0.9, val 0.35, tierBright 0.06, hpMultCfg 0
        /// (full HP) and scale 1.
        /// </summary>
        private static void Parse()
        {
            _defs.Clear();
            if (string.IsNullOrEmpty(Variants.Value)) return;
            foreach (var part in Variants.Value.Split(';'))
            {
                var f = part.Split(':');
                if (f.Length < 4) continue;
                if (!Enum.TryParse(f[1].Trim(), true, out Heightmap.Biome biome)) continue;
                var v = new Rule { prefab = f[0].Trim(), biome = biome, name = f[2].Trim(), scale = 1f };
                // An empty or unparseable number leaves 0. Later code reads 0 as "unset":
                // hpMultCfg 0 means full HP, and dmgMult 0 means the size alone drives damage.
                if (f.Length > 3) float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out v.hue);
                if (f.Length > 4) float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out v.sat);
                if (f.Length > 5) float.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out v.val);
                if (f.Length > 6) float.TryParse(f[6], NumberStyles.Float, CultureInfo.InvariantCulture, out v.tierBright);
                if (f.Length > 7) float.TryParse(f[7], NumberStyles.Float, CultureInfo.InvariantCulture, out v.hpMultCfg);
                // Only a positive scale replaces the default 1, so a blank field, 0 or a negative
                // value keeps normal size.
                if (f.Length > 8 && float.TryParse(f[8], NumberStyles.Float, CultureInfo.InvariantCulture, out var sc) && sc > 0f) v.scale = sc;
                // Lower-cased so that comparisons with "melee" or "frost" and lookups in
                // _breathProj do not depend on the case written in the row.
                if (f.Length > 9) v.breath = f[9].Trim().ToLowerInvariant();
                if (f.Length > 10) v.parts = ParseParts(f[10]);
                if (f.Length > 11) float.TryParse(f[11], NumberStyles.Float, CultureInfo.InvariantCulture, out v.dmgMult);
                // Set before field 13 is read, so short rows and unparseable caps both end up at
                // 10.
                v.starCap = 10;
                if (f.Length > 12) int.TryParse(f[12], out v.mode);
                if (f.Length > 13 && int.TryParse(f[13], out var scp)) v.starCap = Mathf.Clamp(scp, 1, 10);
                if (f.Length > 14) v.projectile = f[14].Trim();
                v.chance = 100f;
                // Chance is a percentage clamped to 0..100. For example, 5 means 5% of creatures
                // qualify, and 0 turns the rule off.
                if (f.Length > 15 && float.TryParse(f[15], NumberStyles.Float, CultureInfo.InvariantCulture, out var ch)) v.chance = Mathf.Clamp(ch, 0f, 100f);
                // Only the exact text "1" enables world-spawn-only; "true" or "yes" leave it off.
                if (f.Length > 16) v.naturalOnly = f[16].Trim() == "1";
                if (f.Length > 17) v.mods = f[17].Trim();
                if (f.Length > 18) v.elem = f[18].Trim();
                if (f.Length > 19) v.look = f[19].Trim();
                _defs.Add(v);
            }
        }
        /// <summary>
        /// Matches on the name Utils.GetPrefabName reports and the biome at the creature's current
        /// position. The first rule with both equal decides, and its gate result is returned.
        /// Callers that match again later, such as drop tables at death or GetMode, use the
        /// position at that moment, not the one at which Tick applied the variant.
        /// </summary>
        private static bool MatchVariant(Character c, out Rule v)
        {
            v = default(Rule);
            if (_defs.Count == 0) return false;
            var prefab = Utils.GetPrefabName(c.gameObject);
            var biome = Heightmap.FindBiome(c.transform.position);
            // v is filled even when the gate rejects the creature, but callers use it only on a
            // true result.
            foreach (var d in _defs) if (d.prefab == prefab && d.biome == biome) { v = d; return PassesGate(c, d); }
            return false;
        }
        // 0.3.3 gating: "world spawns only" checks the natural-spawn tag; a chance below 100 % is
        // rolled once per creature (stored on the ZDO, or derived from its UID).
        private static bool PassesGate(Character c, Rule d)
        {
            // Ungated rules pass without needing a network view.
            if (d.chance >= 100f && !d.naturalOnly) return true;
            if (d.chance <= 0f) return false;
            var nv = c.GetComponent<ZNetView>();
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // A gated rule needs a valid ZDO to read the tag or roll, so without one the creature
            // never qualifies.
            if (zdo == null) return false;
            // The tag exists only on creatures that woke during a non-event natural spawn.
            if (d.naturalOnly && !zdo.GetBool(ZdoNatural)) return false;
            if (d.chance >= 100f) return true;
            // -1 marks "no roll stored", because valid rolls run from 0 to 9999.
            var roll = zdo.GetInt(ZdoRoll, -1);
            if (roll < 0)
            {
                var uid = zdo.m_uid;
                // Every peer computes the same number from the ZDO's UID, so a creature without a
                // stored roll still gets one stable result everywhere.
                uint x = uid.ID * 2654435761u ^ (uint)uid.UserID ^ (uint)(uid.UserID >> 32);
                x ^= x >> 15; x *= 2246822519u; x ^= x >> 13; // murmur3 finalizer: deterministic per UID
                roll = (int)(x % 10000u);
                // Only the owner persists the roll, and later checks read the stored value instead
                // of hashing again.
                if (nv.IsOwner()) zdo.Set(ZdoRoll, roll);
            }
            // The roll is compared in hundredths of a percent. For example, chance 5 gives a
            // threshold of 500: a roll of 312 qualifies and a roll of 4999 does not.
            return roll < Mathf.RoundToInt(d.chance * 100f);
        }

        // The Spawn() wrapper opens a thread-static window: every Character.Awake run inside it
        // gets the natural tag; the finalizer closes the window.
        private static void NaturalSpawn_Pre(bool eventSpawner) { _inNaturalSpawn = !eventSpawner; }
        /// <summary>
        /// Returning the incoming exception rethrows it unchanged after the flag is cleared.
        /// </summary>
        private static Exception NaturalSpawn_Fin(Exception __exception) { _inNaturalSpawn = false; return __exception; }
        /// <summary>
        /// Runs for every Character waking on this thread. Only creatures woken while the window is
        /// open get tagged, and only by the owner of their ZDO.
        /// </summary>
        private static void CharacterAwake_Post(Character __instance)
        {
            if (!_inNaturalSpawn || __instance == null) return;
            try
            {
                var nv = __instance.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner())
                {
                    nv.GetZDO().Set(ZdoNatural, true);
                    // A fresh random roll in the same 0..9999 range replaces the UID-derived one
                    // for natural spawns.
                    nv.GetZDO().Set(ZdoRoll, UnityEngine.Random.Range(0, 10000));
                }
            }
            catch { } // must not break the spawn
        }
        /// <summary>Clears the boss global key, boss event and the AI's boss messages, so a
        /// variant's death sets no world globals.</summary>
        private static void ClearBossKeys(Character c)
        {
            // Only this instance's fields change, so the prefab and other creatures keep their
            // keys.
            if (c == null) return;
            c.m_defeatSetGlobalKey = "";
            c.m_bossEvent = "";
            // The messages live on the AI component, so a creature without AI only loses its keys.
            var ai = c.GetComponent<BaseAI>();
            if (ai != null)
            {
                ai.m_deathMessage = "";
                ai.m_spawnMessage = "";
                ai.m_alertedMessage = "";
            }
        }
        /// <summary>
        /// Runs before vanilla death handling, so an emptied key is never set. Only creatures that
        /// carry a key are matched, and the match uses the current biome and gate rather than
        /// _applied.
        /// </summary>
        private static void Death_Pre(Character __instance)
        {
            try { if (On && __instance != null && !string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey) && MatchVariant(__instance, out _)) ClearBossKeys(__instance); } catch { }
        }
        /// <summary>Human-readable summary of which rules are gated.</summary>
        public static string GateSummary()
        {
            // Produces entries such as "Troll (Troll@BlackForest) 5% world spawns only", or "OFF"
            // when the chance is 0.
            var parts = new List<string>();
            foreach (var d in _defs)
            {
                if (d.chance >= 100f && !d.naturalOnly) continue;
                parts.Add($"{d.name} ({d.prefab}@{d.biome}) {(d.chance <= 0f ? "OFF" : d.chance.ToString("0.#", CultureInfo.InvariantCulture) + "%" + (d.naturalOnly ? " world spawns only" : ""))}");
            }
            return parts.Count == 0 ? "none" : string.Join("; ", parts);
        }
        // One-time rules migrations; each step runs once, tracked by RulesVersion.
        private static void Migrate()
        {
            // MigrateV1 works on the parsed list, while MigrateV2 and MigrateV3 rewrite the config
            // strings and reparse; each checks RulesVersion on its own.
            MigrateV1();
            MigrateV2();
            MigrateV3();
        }
        /// <summary>0.3.4: the Mist Wolf / Ash Wolf rows get their fur looks. Only rows whose
        /// name and hue/sat/val are still at the 0.3.3 default are replaced; a missing row is added.</summary>
        internal static readonly string[][] V3Retune = new[]
        {
            new[] { "Wolf:Mistlands:Mist Wolf:0.42:0.27:-0.46:0:2.75:1:::1.45:0:10::100:1",
                    "Wolf:Mistlands:Mist Wolf:0:0:0:0:2.75:1:::1.45:0:10::100:1:::fur=42454B" },
            new[] { "Wolf:AshLands:Ash Wolf:0.42:0.18:-0.6:0:6.0:1:::1.9:0:10::100:1",
                    "Wolf:AshLands:Ash Wolf:0:0:0:0:6.0:1:::1.9:0:10::100:1:::fur=3C3934,ember=0.5" },
        };
        /// <summary>
        /// Finds the row by prefab and canonical biome name. It replaces the row only when the name
        /// and the hue, sat and val fields still equal the old default; otherwise the user's row is
        /// kept. A row that is missing is appended.
        /// </summary>
        private static void MigrateV3()
        {
            if (RulesVersion == null || RulesVersion.Value >= 3) return;
            var log = new List<string>();
            var parts = new List<string>((Variants.Value ?? "").Split(';'));
            foreach (var r in V3Retune)
            {
                var f = r[0].Split(':');
                var key = f[0] + ":" + f[1];
                // Only the first row with the key is examined, matching MatchVariant's first-match
                // rule.
                int i = parts.FindIndex(row => { var c = row.Split(':'); return c.Length >= 2 && c[0].Trim() + ":" + NormBiome(c[1]) == key; });
                if (i < 0) { parts.Add(r[1]); log.Add($"{key} added"); continue; }
                var t = parts[i].Split(':');
                // Only four fields are compared. A row such as "Wolf:Mistlands:Mist
                // Wolf:0.42:0.27:-0.46:0:3" counts as stock, and replacing it also resets its HP
                // field to the new row's 2.75.
                bool stock = t.Length >= 7 && t[2].Trim() == f[2] && SameF(t[3], f[3]) && SameF(t[4], f[4]) && SameF(t[5], f[5]);
                if (stock) { parts[i] = r[1]; log.Add($"{key} new fur look"); continue; }
                log.Add($"{key} kept (tuned by you)");
            }
            // Empty rows, for example from a trailing ';', are dropped on the way back into the
            // string.
            Variants.Value = string.Join(";", parts.FindAll(row => !string.IsNullOrEmpty(row.Trim())));
            // Reparses so the rule list matches the rewritten string before the version is raised.
            Parse();
            RulesVersion.Value = 3;
            WorldPlugin.Log?.LogInfo($"[variants] 0.3.4 rules migration (wolf-armour fur colours): {string.Join("; ", log)}");
        }
        // float-equality with a tolerance, parsed from the row strings
        private static bool SameF(string a, string b)
        {
            // Numbers match when parsed with the invariant culture and within 0.0005, so "-0.46"
            // equals "-0.460". A blank or non-numeric field never matches, so a blank sat does not
            // count as 0.
            const float eps = 0.0005f;
            return float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                && Mathf.Abs(x - y) < eps;
        }
        /// <summary>Merge helper: rows from <paramref name="add"/> are appended unless a row for the
        /// same creature+biome already exists; keys in <paramref name="replace"/> are overwritten.
        /// What was done is added to <paramref name="log"/>.</summary>
        internal static string MergeRows(string current, string add, HashSet<string> replace, List<string> log, string what)
        {
            // Merges two ';'-separated row lists keyed by prefab plus canonical biome. For
            // example, if the current text has "Wolf:blackforest:…" and the added list has
            // "Wolf:BlackForest:…", the keys match: the row is overwritten only when the key is in
            // replace and the text differs, and otherwise it is reported as kept. Rows with new
            // keys are appended in order.
            var index = new Dictionary<string, int>();
            var rows = new List<string>();
            foreach (var p in (current ?? "").Split(';'))
            {
                // Blank rows are skipped so the result has no empty ";;" entries.
                if (string.IsNullOrEmpty(p.Trim())) continue;
                var f = p.Split(':');
                // When a key repeats in the current text, the last occurrence is the one indexed
                // and possibly overwritten.
                if (f.Length >= 2) index[f[0].Trim() + ":" + NormBiome(f[1])] = rows.Count;
                rows.Add(p);
            }
            int added = 0, retuned = 0;
            var kept = new List<string>();
            foreach (var r in add.Split(';'))
            {
                var f = r.Split(':');
                var key = f[0].Trim() + ":" + NormBiome(f[1]);
                if (index.TryGetValue(key, out var at))
                {
                    // A row identical to the added one is neither re-tuned nor reported as kept.
                    if (replace != null && replace.Contains(key) && rows[at] != r) { rows[at] = r; retuned++; log.Add($"{what} {key} re-tuned"); }
                    else if (rows[at] != r) kept.Add(key);
                    continue;
                }
                rows.Add(r);
                added++;
            }
            // Produces a log entry such as "Variants: +23 rows, 1 re-tuned, kept your own
            // Troll:Plains".
            log.Add($"{what}: +{added} rows" + (retuned > 0 ? $", {retuned} re-tuned" : "") + (kept.Count > 0 ? $", kept your own {string.Join(", ", kept)}" : ""));
            return string.Join(";", rows);
        }
        // key matching uses the canonical enum name of a biome
        private static string NormBiome(string b)
        {
            // Turns "blackforest" into "BlackForest", so user rows and built-in rows compare
            // equal. Unknown names are returned trimmed as written.
            return Enum.TryParse(b.Trim(), true, out Heightmap.Biome v) ? v.ToString() : b.Trim();
        }
        // v0.3.3: biome wolves, bears and further variants; existing rows for the same key are kept.
        private static void MigrateV2()
        {
            // The three strings are merged independently, each against its own built-in list.
            if (RulesVersion == null || RulesVersion.Value >= 2) return;
            var log = new List<string>();
            Variants.Value = MergeRows(Variants.Value, V2Variants, V2Replace, log, "Variants");
            DropTables.Value = MergeRows(DropTables.Value, V2DropTables, V2Replace, log, "DropTables");
            // No replace set is given, so an existing extra-drop row for the same key is always
            // kept.
            VariantDrops.Value = MergeRows(VariantDrops.Value, V2VariantDrops, null, log, "VariantDrops");
            // Only the rules are reparsed here; drop tables and extra drops are parsed later in
            // Init, after all migrations.
            Parse();
            RulesVersion.Value = 2;
            WorldPlugin.Log?.LogInfo($"[variants] 0.3.3 rules migration (biome wolves, bears, gap variants): {string.Join("; ", log)}");
        }
        // v0.3.1: Meadows Neck variant removed, Meadows Wolf variant set to chance 0, Black Forest
        // Troll variant on 5 % of world-spawned trolls.
        private static void MigrateV1()
        {
            // Edits the already parsed list and writes it back only when something changed.
            // SaveConfig rewrites every row in the full field layout, not only the changed ones.
            if (RulesVersion == null || RulesVersion.Value >= 1) return;
            var log = new List<string>();
            int removed = _defs.RemoveAll(v => v.prefab == "Neck" && v.biome == Heightmap.Biome.Meadows);
            if (removed > 0) log.Add("Neck Variant removed");
            for (int i = 0; i < _defs.Count; i++)
            {
                var v = _defs[i];
                // Chance 0 keeps the row but switches it off, which PassesGate rejects before
                // reading any ZDO.
                if (v.prefab == "Wolf" && v.biome == Heightmap.Biome.Meadows) { v.chance = 0f; log.Add($"{v.name} off (chance 0)"); }
                else if (v.prefab == "Troll" && v.biome == Heightmap.Biome.BlackForest) { v.chance = 5f; v.naturalOnly = true; log.Add($"{v.name} 5% of world-spawned trolls"); }
                else continue;
                // The rule is a struct copy, so the edited copy must be stored back into the list.
                _defs[i] = v;
            }
            // When nothing matched, the Variants string is left exactly as the user wrote it.
            if (log.Count > 0) SaveConfig();
            RulesVersion.Value = 1;
            WorldPlugin.Log?.LogInfo($"[variants] 0.3.1 rules migration: {(log.Count == 0 ? "nothing to change" : string.Join(", ", log))}");
        }
        // ---------------------------------------------------------------
        // Beast Staff drop tables (0.3.2): per-variant lists that REPLACE vanilla drops, each
        // row rolling its own chance/amount, scaled by the beast's star, and optionally
        // naming the drop after the variant.
        // ---------------------------------------------------------------
        public struct DropRow { public string prefab; public int min, max, cap; public float chance; public bool inheritName; public string customName; }
        /// <summary>
        /// Accessor for CharacterDrop's private owner field, set in Init. Null disables drop-table
        /// replacement.
        /// </summary>
        private static AccessTools.FieldRef<CharacterDrop, Character> _cdChar;

        /// <summary>
        /// True when the creature currently matches a rule whose key has a non-empty drop table. It
        /// matches by the current position and gate, not by _applied.
        /// </summary>
        public static bool HasDropTable(Character c)
        {
            try
            {
                return On && c != null && _dropTables.Count > 0 && MatchVariant(c, out var v)
                    && _dropTables.TryGetValue(v.prefab + ":" + v.biome.ToString(), out var rows) && rows.Count > 0;
            }
            catch { return false; }
        }
        /// <summary>
        /// True for any creature that matches a rule and passes its gate; whether the creature is a
        /// boss is not checked here.
        /// </summary>
        public static bool IsVariantBoss(Character c)
        {
            try { return On && c != null && MatchVariant(c, out _); }
            catch { return false; }
        }

        /// <summary>
        /// Returns null for creatures that are not in _applied, which every breath check treats as
        /// no breath.
        /// </summary>
        private static string GetBreath(Character c)
        {
            return c != null && _applied.TryGetValue(c, out var v) ? v.breath : null;
        }

        // A "melee" breath variant never starts an attack whose weapon fires a projectile.
        private static bool StartAttack_Pre(Humanoid __instance, ref bool __result)
        {
            // Returning false skips vanilla StartAttack, and __result false reports that no attack
            // started.
            try
            {
                if (On && __instance != null && GetBreath(__instance) == "melee")
                {
                    var wp = __instance.GetCurrentWeapon();
                    // Only weapons whose attack fires a projectile are blocked, so melee attacks
                    // still run.
                    if (wp?.m_shared != null && wp.m_shared.m_attack.m_attackProjectile != null)
                    {
                        __result = false;
                        return false;
                    }
                }
            }
            catch { }
            return true;
        }
        // A variant's projectile is swapped for the configured prefab (own projectile or the
        // BreathProjectiles entry of its breath element); otherwise its elemental damage is
        // retyped to the breath element.
        private static void Projectile_Post(Projectile __instance, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            try
            {
                // Only projectiles whose owner is an applied variant are changed.
                if (!On || __instance == null || owner == null) return;
                if (!_applied.TryGetValue(owner, out var v)) return;
                var breath = v.breath;
                if (breath == "melee") return;
                // The rule's own projectile wins. Otherwise the breath element is looked up in
                // BreathProjectiles, except for no breath and "frost", which keep the default. For
                // example, "rock" with the default setting gives Greydwarf_throw_projectile.
                string sub = !string.IsNullOrEmpty(v.projectile) ? v.projectile
                           : (string.IsNullOrEmpty(breath) || breath == "frost") || !_breathProj.TryGetValue(breath, out var p) ? null : p;
                // Skips the swap while a replacement is being set up, and when the projectile
                // already is the target prefab.
                if (!_swapping && !string.IsNullOrEmpty(sub) && Utils.GetPrefabName(__instance.gameObject) != sub)
                {
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(sub) : null;
                    // The target must carry a Projectile component to receive the same Setup call.
                    if (prefab != null && prefab.GetComponent<Projectile>() != null)
                    {
                        _swapping = true;
                        try
                        {
                            var go = UnityEngine.Object.Instantiate(prefab, __instance.transform.position, __instance.transform.rotation);
                            var np = go.GetComponent<Projectile>();
                            // The replacement gets the same owner, velocity, noise and hit data.
                            // Its own Setup postfix then runs with _swapping set, so it skips the
                            // swap but still has its damage retyped below.
                            np.Setup(owner, velocity, hitNoise, hitData, item, ammo);
                            np.m_gravity = __instance.m_gravity;
                            // Keeps the original gravity, and a lifetime at least as long as the
                            // original's.
                            np.m_ttl = Mathf.Max(np.m_ttl, __instance.m_ttl);
                        }
                        finally { _swapping = false; }
                        // Deactivated before Destroy, so the original does nothing more before
                        // Unity removes it at the end of the frame.
                        __instance.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(__instance.gameObject);
                        if (_warnedProj.Add("ok:" + breath)) WorldPlugin.Log?.LogInfo($"[variants] breath swap firing: {breath} → {sub}");
                        return;
                    }
                    // A missing prefab is logged once per name, and the code falls through to
                    // retype the original projectile's damage.
                    if (_warnedProj.Add(sub)) WorldPlugin.Log?.LogWarning($"[variants] breath projectile '{sub}' not found — run 'rpg projectiles' for valid names (visual stays default; damage already retyped).");
                }
                // Frost breath and no breath leave the damage as it is.
                if (string.IsNullOrEmpty(breath) || breath == "frost") return;
                var dmg = __instance.m_damage;
                // Only the elemental part is moved; physical damage is left alone. For example,
                // frost 40 with breath "rock" becomes blunt +40 with frost 0.
                float total = dmg.m_frost + dmg.m_fire + dmg.m_lightning;
                if (total <= 0f) return;
                // All three elements are cleared first, so fire or lightning breath collects the
                // whole elemental total in its own type.
                dmg.m_frost = dmg.m_fire = dmg.m_lightning = 0f;
                switch (breath) {
                    case "poison": dmg.m_poison += total; break;
                    case "fire":   dmg.m_fire += total; break;
                    case "lightning": dmg.m_lightning += total; break;
                    case "rock":   dmg.m_blunt += total; break;
                    case "tar":    dmg.m_poison += total; break;
                    // An unrecognised breath name puts the whole total back into frost.
                    default:       dmg.m_frost = total; break;
                }
                __instance.m_damage = dmg;
            }
            catch { }
        }
        /// <summary>
        /// Reads "element:prefab" pairs. Keys are lower-cased to match Parse's breath values,
        /// prefab names keep their case, and a later pair with the same key replaces an earlier
        /// one.
        /// </summary>
        private static void ParseBreathProjectiles()
        {
            _breathProj.Clear();
            if (BreathProjectiles == null || string.IsNullOrEmpty(BreathProjectiles.Value)) return;
            foreach (var part in BreathProjectiles.Value.Split(';'))
            {
                var f = part.Split(':');
                if (f.Length < 2) continue;
                var key = f[0].Trim().ToLowerInvariant();
                var pref = f[1].Trim();
                if (key.Length > 0 && pref.Length > 0) _breathProj[key] = pref;
            }
        }

        // Body size of a variant. 1.0 = unchanged; clamped to 0.3..3.
        public static float ScaleStat(float scale) => Mathf.Clamp(scale <= 0f ? 1f : scale, 0.3f, 3f);

        // Damage multiplier for a variant attacker: dmgMult × size when set, else size alone,
        // or hpMult × size for variants whose HP fraction is below 1.
        private static float GetDamageMult(Character c)
        {
            // Non-variants get 1. ScaleStat clamps size to 0.3..3 and treats 0 or less as 1.
            // Examples: Dire Wolf with dmgMult 0.4 and scale 1 gives 0.4; Meadow Wyrmling with
            // hpMult 0.22, scale 0.5 and no dmgMult gives 0.11, clamped up to 0.2; Ice Troll with
            // hpMult 0 and scale 1 gives 1.
            if (c == null || !_applied.TryGetValue(c, out var v)) return 1f;
            var s = ScaleStat(v.scale);
            if (v.dmgMult > 0f) return Mathf.Clamp(v.dmgMult * s, 0.05f, 15f);
            // A variant without its own dmgMult and with full or raised HP deals damage scaled by
            // size alone.
            if (v.hpMultCfg <= 0f || v.hpMultCfg >= 1f) return Mathf.Clamp(s, 0.05f, 15f);
            return Mathf.Clamp(v.hpMultCfg * s, 0.2f, 15f);
        }
        /// <summary>
        /// Reports a rule's mode and star cap by matching again at the current position, with 0 and
        /// 10 when there is no match.
        /// </summary>
        public static bool GetMode(Character c, out int mode, out int starCap)
        {
            mode = 0; starCap = 10;
            try
            {
                // The out values keep their defaults of 0 and 10 whenever false is returned.
                if (!On || c == null || !MatchVariant(c, out var v)) return false;
                mode = v.mode; starCap = v.starCap > 0 ? v.starCap : 10;
                return true;
            }
            catch { return false; }
        }

        // Scales a variant attacker's damage, moves part of its physical damage to its element,
        // and scales knockback by attacker and target size.
        private static void Damage_Pre(Character __instance, HitData __0)
        {
            // Steps run in order: all damage is multiplied, then part of the physical damage moves
            // to the element, then push force is scaled by attacker and target size. For example,
            // Bog Bjorn with dmgMult 1.15 and poison=0.2 turns slash 50 into 57.5, then into slash
            // 46 plus poison 11.5.
            try
            {
                if (!On || __0 == null) return;
                Character attacker = __0.GetAttacker();
                float mult = GetDamageMult(attacker);
                // Multipliers within 0.001 of 1 are skipped.
                if (Mathf.Abs(mult - 1f) > 0.001f) __0.m_damage.Modify(mult);
                if (attacker != null && _applied.TryGetValue(attacker, out var av) && !string.IsNullOrEmpty(av.elem)) ShareElement(ref __0.m_damage, av.elem);

                // scale: a bigger attacker pushes harder
                if (attacker != null && _applied.TryGetValue(attacker, out var av2) && av2.scale > 0f && Mathf.Abs(av2.scale - 1f) > 0.02f)
                    __0.m_pushForce *= Mathf.Clamp(av2.scale, 0.4f, 2.5f);
                // scale: a tiny target is easier to knock around, a giant stands firm
                if (__instance != null && _applied.TryGetValue(__instance, out var tv) && tv.scale > 0f && Mathf.Abs(tv.scale - 1f) > 0.02f)
                    __0.m_pushForce *= Mathf.Clamp(1f / tv.scale, 0.4f, 2.5f);
            }
            catch { }
        }
        /// <summary>
        /// One extra drop per prefab+biome key. Chance is a 0..1 fraction, compared with
        /// Random.value.
        /// </summary>
        private struct DropDef { public string prefab; public int min, max; public float chance; }
        /// <summary>
        /// Reads "prefab:biome:item:min:max:chance" rows. Rows with fewer than six fields or an
        /// unknown biome are skipped. For example, "Tick:Swamp:Bloodbag:1:2:0.6" gives 1 to 2
        /// Bloodbags 60% of the time. A later row with the same key replaces an earlier one.
        /// </summary>
        private static void ParseDrops()
        {
            _drops.Clear();
            if (VariantDrops == null || string.IsNullOrEmpty(VariantDrops.Value)) return;
            foreach (var part in VariantDrops.Value.Split(';'))
            {
                var f = part.Split(':');
                if (f.Length < 6) continue;
                if (!Enum.TryParse(f[1].Trim(), true, out Heightmap.Biome biome)) continue;
                var d = new DropDef { prefab = f[2].Trim() };
                int.TryParse(f[3], out d.min); int.TryParse(f[4], out d.max); float.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out d.chance);
                _drops[f[0].Trim() + ":" + biome.ToString()] = d;
            }
        }
        /// <summary>
        /// The outer finally closes the naming window on every exit, including the early returns.
        /// The extra drop is looked up by the applied rule, not by matching again.
        /// </summary>
        private static void Death_Post(Character __instance)
        {
            try
            {
                try
                {
                    if (!On || __instance == null || _drops.Count == 0) return;
                    if (!_applied.TryGetValue(__instance, out var v)) return;
                    if (!_drops.TryGetValue(v.prefab + ":" + v.biome.ToString(), out var d)) return;
                    var nv = __instance.GetComponent<ZNetView>();
                    // Only the owner spawns the loot, so peers do not each add a copy.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return; // the owner spawns the loot
                    // Random.value above the chance means no drop. For example, chance 0.6 passes
                    // about 60% of the time.
                    if (UnityEngine.Random.value > d.chance) return;
                    var prefab = ResolveDrop(d.prefab);
                    if (prefab == null) return;
                    // The integer Range excludes its upper bound, so max+1 makes max reachable. At
                    // least one item drops once the chance passes, even when min and max are 0.
                    int count = Mathf.Max(1, UnityEngine.Random.Range(d.min, d.max + 1));
                    for (int i = 0; i < count; i++)
                    {
                        // Each item spawns half a unit above the body, with up to 0.3 of random
                        // offset.
                        var p = __instance.transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
                        UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity);
                    }
                }
                catch { /* bonus loot */ }
            }
            finally { CloseNameWindow(); }
        }
        // closes the drop-naming window at every exit of Death_Post
        private static void CloseNameWindow() { _nameWindow = 0f; _nameMap.Clear(); _nameVariant = ""; }

        // Replaces a variant's vanilla drop list with its drop table and opens a 1 s window in
        // which the spawned drops get renamed.
        private static void GenerateDropList_Post(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            // Replaces the vanilla list only for creatures that match a rule with a non-empty
            // table; the match uses the current position and gate. Level 1 counts as 0 stars. For
            // example, the row "WolfPelt,1,2,1,6,0" at 0 stars drops 1 to 2 pelts, and with the
            // linear curve drops 1 to 6 at 10 stars.
            try
            {
                if (!On || __instance == null || _dropTables.Count == 0 || _cdChar == null) return;
                var c = _cdChar(__instance);
                if (c == null || !MatchVariant(c, out var v)) return;
                if (!_dropTables.TryGetValue(v.prefab + ":" + v.biome.ToString(), out var rows) || rows.Count == 0) return;
                int star = Mathf.Max(0, c.GetLevel() - 1);
                var list = new List<KeyValuePair<GameObject, int>>();
                // The name map is rebuilt for each generated list, so only this kill's rows rename
                // drops.
                _nameMap.Clear();
                foreach (var r in rows)
                {
                    var go = ResolveDrop(r.prefab);
                    if (go == null) continue;
                    // Names are mapped before the chance roll, so an item that another source
                    // spawns inside the window can still be renamed.
                    if (!string.IsNullOrEmpty(r.customName)) _nameMap[go.name] = r.customName.Trim();
                    else if (r.inheritName) _nameMap[go.name] = "";
                    if (UnityEngine.Random.value > Mathf.Clamp01(r.chance)) continue;
                    int max = ScaleMax(r.min, r.max, r.cap, star);
                    // A negative min counts as 0. A roll of 0 adds nothing, so a row with min 0
                    // can drop nothing even when its chance passes.
                    int n = UnityEngine.Random.Range(Mathf.Max(0, r.min), max + 1);
                    if (n <= 0) continue;
                    list.Add(new KeyValuePair<GameObject, int>(go, n));
                }
                // The vanilla list is replaced even when every row rolled nothing, so such a kill
                // drops nothing from this list.
                __result = list;
                _nameVariant = v.name ?? "";
                // Items whose Awake runs within the next second, and before Death_Post closes the
                // window, get the name.
                _nameWindow = Time.time + 1f;
            }
            catch { }
        }

        /// <summary>Resolves a drop spec to a prefab. '/'-separated alternates: the first loaded one
        /// drops, with one log line per spec when it isn't the first.</summary>
        internal static GameObject ResolveDrop(string spec)
        {
            // Returns null when the spec is empty, the scene is not ready, or no listed name is
            // loaded.
            if (string.IsNullOrEmpty(spec) || ZNetScene.instance == null) return null;
            // A spec without '/' is looked up directly, with no fallback and no log line.
            if (spec.IndexOf('/') < 0) return ZNetScene.instance.GetPrefab(spec.Trim());
            var names = spec.Split('/');
            for (int i = 0; i < names.Length; i++)
            {
                var go = ZNetScene.instance.GetPrefab(names[i].Trim());
                if (go == null) continue;
                if (i > 0 && _warnedDrop.Add(spec)) WorldPlugin.Log?.LogInfo("[variants] drop '" + names[0].Trim() + "' not found (Minions missing?): dropping '" + go.name + "' instead.");
                return go;
            }
            return null;
        }

        // DROP STAR CURVE: the max amount rises from the row's max towards its cap with the star,
        // by StarLoot's curve when enabled, linearly otherwise.
        private static int ScaleMax(int min, int baseMax, int cap, int star)
        {
            // With cap at or below max, the max is not scaled by stars. Otherwise the max runs
            // from the row's max toward the cap. For example, min 1, max 2, cap 6 at 5 stars on
            // the linear curve gives Lerp(2, 6, 0.5) = 4.
            int amax = Mathf.Max(baseMax, min);
            // With the StarLoot curve off, 10 stars or more give the full fraction 1. With it on,
            // the fraction comes from StarLoot.VariantFraction.
            float f = StarLoot.StarLootCurve == null || !StarLoot.StarLootCurve.Value ? Mathf.Clamp01(star / 10f) : StarLoot.VariantFraction(star);
            if (cap > amax) amax = Mathf.RoundToInt(Mathf.Lerp(baseMax, cap, f));
            return Mathf.Max(min, amax);
        }
        /// <summary>
        /// Lets the editor show the same maximum that drop generation rolls against.
        /// </summary>
        public static int EffectiveMax(DropRow r, int star) { return ScaleMax(r.min, r.max, r.cap, star); }

        // DROP NAMES: within the naming window a dropped item gets customData "rpg_dname" = its
        // custom name, or "<variant name> <item name>" for inheritName rows.
        private static void ItemAwake_Post(ItemDrop __instance)
        {
            // Adds a name only while the window is open, and never replaces an existing one.
            // EnsureRenamed runs for every woken item, so drops that already carry a name also
            // show it.
            try
            {
                var it = __instance != null ? __instance.m_itemData : null;
                var sd = it?.m_shared;
                if (sd == null) return;
                if (_nameWindow > 0f && Time.time <= _nameWindow && _nameMap.Count > 0)
                    if (_nameMap.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out var cname))
                    {
                        // A custom name is used as written. An empty mapped value gives the
                        // variant name plus the localized item name.
                        var n = !string.IsNullOrEmpty(cname) ? cname : !string.IsNullOrEmpty(_nameVariant) ? _nameVariant + " " + Loc.T(sd.m_name) : null;
                        if (!string.IsNullOrEmpty(n))
                        {
                            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
                            if (!it.m_customData.ContainsKey("rpg_dname")) it.m_customData["rpg_dname"] = n;
                        }
                    }
                EnsureRenamed(it);
            }
            catch { /* cosmetic */ }
        }
        // loaded inventories get their renamed items restored too
        private static void InventoryLoad_Post(Inventory __instance)
        {
            try
            {
                if (__instance == null) return;
                // Restores names for every item of a loaded inventory; items without a name entry
                // are left untouched.
                foreach (var it in __instance.GetAllItems()) EnsureRenamed(it);
            }
            catch { /* cosmetic */ }
        }
        // gives an item with a "rpg_dname" entry its own SharedData copy carrying that name
        public static void EnsureRenamed(ItemDrop.ItemData it)
        {
            // Item data of one kind shares a single SharedData object, so the name is set on a
            // private copy. Renaming the shared object would rename every item of that kind.
            try
            {
                if (it?.m_customData == null || it.m_shared == null) return;
                if (!it.m_customData.TryGetValue("rpg_dname", out var cname) || string.IsNullOrEmpty(cname)) return;
                // An item that already carries its name is skipped, so repeated calls from loads
                // and wake-ups make no further copies.
                if (it.m_shared.m_name == cname) return;
                var clone = CloneShared(it.m_shared);
                clone.m_name = cname;
                it.m_shared = clone;
            }
            catch { }
        }
        /// <summary>
        /// Copies public instance fields one by one. Reference-type fields in the copy still point
        /// to the same objects as in the source.
        /// </summary>
        private static ItemDrop.ItemData.SharedData CloneShared(ItemDrop.ItemData.SharedData src)
        {
            var clone = new ItemDrop.ItemData.SharedData();
            foreach (var f in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.Instance)) f.SetValue(clone, f.GetValue(src));
            return clone;
        }
        // one log line per drop spec that fell back to an alternate
        private static readonly HashSet<string> _warnedDrop = new HashSet<string>();

        // the saved "prefab:biome:drops" tables (';' tables, '|' drops, ',' fields)
        private static void ParseDropTables()
        {
            // Rows are "prefab:biome:drops", with drops split by '|' and fields by ','. A missing
            // cap equals max, max is raised to min, and cap to max. For example,
            // "WolfFang,1,1,0.4,3,0" gives min 1, max 1, chance 0.4, cap 3 and no renaming. A
            // table whose drops all fail to parse gets no entry.
            _dropTables.Clear();
            if (DropTables == null || string.IsNullOrEmpty(DropTables.Value)) return;
            foreach (var pair in DropTables.Value.Split(';'))
            {
                if (string.IsNullOrEmpty(pair)) continue;
                // The drops field is split on ':' along with the rest, so a drop string containing
                // ':' is cut short; Sanitize keeps such characters out of saved custom names.
                var f = pair.Split(':');
                if (f.Length < 3 || !Enum.TryParse(f[1].Trim(), true, out Heightmap.Biome biome)) continue;
                var rows = new List<DropRow>();
                foreach (var d in f[2].Split('|'))
                {
                    var g = d.Split(',');
                    // Drops with fewer than four fields or an empty item name are skipped.
                    if (g.Length < 4 || g[0].Length == 0) continue;
                    var r = new DropRow { prefab = g[0].Trim() };
                    int.TryParse(g[1], out r.min); int.TryParse(g[2], out r.max); float.TryParse(g[3], NumberStyles.Float, CultureInfo.InvariantCulture, out r.chance);
                    r.cap = r.max;
                    if (g.Length > 4) int.TryParse(g[4], out r.cap);
                    if (g.Length > 5) r.inheritName = g[5].Trim() == "1";
                    // The seventh field is a custom name, which takes priority over nameFlag when
                    // drops are generated.
                    if (g.Length > 6) r.customName = g[6];
                    if (r.max < r.min) r.max = r.min;
                    if (r.cap < r.max) r.cap = r.max;
                    rows.Add(r);
                }
                if (rows.Count > 0) _dropTables[f[0].Trim() + ":" + biome.ToString()] = rows;
            }
        }
        /// <summary>
        /// Writes every non-empty table back in the format ParseDropTables reads, using the stored
        /// "prefab:Biome" keys as written. Custom names pass through Sanitize so they cannot break the
        /// separators.
        /// </summary>
        private static void SaveDropTables()
        {
            string blob = "";
            bool first = true;
            foreach (var kv in _dropTables)
            {
                if (kv.Value == null || kv.Value.Count == 0) continue;
                if (!first) blob += ";";
                first = false;
                string rows = "";
                bool firstr = true;
                foreach (var r in kv.Value)
                {
                    if (!firstr) rows += "|";
                    firstr = false;
                    rows += r.prefab + "," + r.min + "," + r.max + "," + r.chance.ToString(CultureInfo.InvariantCulture) + "," + r.cap + "," + (r.inheritName ? "1" : "0") + "," + Sanitize(r.customName);
                }
                blob += kv.Key + ":" + rows;
            }
            if (DropTables != null) DropTables.Value = blob;
        }
        /// <summary>
        /// Replaces every separator with a space. For example, "Bog,Pelt" is saved as "Bog Pelt".
        /// </summary>
        private static string Sanitize(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace(',', ' ').Replace('|', ' ').Replace(':', ' ').Replace(';', ' ').Trim(); }

        // ---- drop table access for the editor ----
        public static List<DropRow> GetDropTable(string prefab, Heightmap.Biome biome)
        {
            // Returns a copy, so editing the list changes nothing until SetDropTable is called.
            var rows = new List<DropRow>();
            if (_dropTables.TryGetValue(prefab + ":" + biome.ToString(), out var v)) rows.AddRange(v);
            return rows;
        }
        /// <summary>
        /// A null or empty list removes the table. Otherwise a copy is stored and the config string
        /// is rewritten at once.
        /// </summary>
        public static void SetDropTable(string prefab, Heightmap.Biome biome, List<DropRow> rows)
        {
            var key = prefab + ":" + biome.ToString();
            if (rows == null || rows.Count == 0) _dropTables.Remove(key);
            else _dropTables[key] = new List<DropRow>(rows);
            SaveDropTables();
        }
        // The prefab's stock CharacterDrop list as drop rows.
        public static List<DropRow> VanillaDropRows(string prefab)
        {
            // Converts the prefab's stock drops into rows with nameFlag set. A chance of 0 or less
            // counts as 1, max is at least min, and cap equals max. For example, amounts 1..3 with
            // chance 0 give min 1, max 3, cap 3 and chance 1.
            var rows = new List<DropRow>();
            try
            {
                var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                var cd = go != null ? go.GetComponent<CharacterDrop>() : null;
                if (cd?.m_drops == null) return rows;
                foreach (var d in cd.m_drops)
                {
                    if (d == null || d.m_prefab == null) continue;
                    // The clamped minimum serves as the floor for both max and cap.
                    var max = Mathf.Max(0, d.m_amountMin);
                    rows.Add(new DropRow { prefab = d.m_prefab.name, min = Mathf.Max(0, d.m_amountMin), max = Mathf.Max(max, d.m_amountMax), cap = Mathf.Max(max, d.m_amountMax), chance = Mathf.Clamp01(d.m_chance <= 0f ? 1f : d.m_chance), inheritName = true });
                }
            }
            catch { }
            return rows;
        }

        // Suggested caps for a biome: each row's cap = max × (1 + 0.4 per tier above 1), at most 99.
        public static void SuggestForBiome(List<DropRow> rows, int biomeTier)
        {
            // Each row's cap becomes max × (1 + 0.4 per tier above 1), kept between max and 99.
            // For example, tier 4 gives ×2.2, so max 2 gets cap 4. A max of 0 is treated as 1 for
            // this product, giving cap 2.
            if (rows == null) return;
            float mult = 1f + Mathf.Max(0, biomeTier - 1) * 0.4f;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                r.cap = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(r.max, 1) * mult), r.max, 99);
                rows[i] = r;
            }
        }

        // ×hpMult as a MaxHealth bump so the HP bar's max reads true.
        private static void MaxHealth_Post(Character __instance, ref float __result)
        {
            // Multiplies whatever max health vanilla returns on every call, but only for applied
            // variants. BumpHealth reads this scaled value.
            if (!On || __instance == null) return;
            if (_applied.TryGetValue(__instance, out var v)) __result *= EffectiveHpMult(v.hpMult);
        }
        // 0.3.3: the HP multiplier actually applied (capped at 15, floored at 0.05 when lower HP is allowed)
        public static float EffectiveHpMult(float hpMult)
        {
            // Examples: 20 gives 15; 0.3 stays 0.3 when lower HP is allowed and gives 1 when it is
            // not; 0.01 gives 0.05.
            if (hpMult > 1f) return Mathf.Min(hpMult, 15f);
            if (hpMult < 1f && AllowLowerHp != null && AllowLowerHp.Value) return Mathf.Max(hpMult, 0.05f); // 20× weaker floor
            return 1f;
        }

        /// <summary>
        /// Each pass first matches creatures not seen before, then retints every applied variant,
        /// then prunes. The retint deadline is checked only inside a scan pass, so with a
        /// two-second scan and a three-second retint it fires about every four seconds.
        /// </summary>
        public static void Tick()
        {
            if (!On || _defs.Count == 0) return;
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 2f;
            foreach (var c in Character.GetAllCharacters())
            {
                // Creatures already handled, or already rejected, are not matched again until
                // _notVariant is emptied.
                if (c == null || _applied.ContainsKey(c) || _notVariant.Contains(c)) continue;
                if (MatchVariant(c, out var v))
                {
                    int cTier = DifficultyTracker.BiomeTier(DifficultyTracker.BiomeAt(c.transform.position));
                    // HP fraction = configured fraction (0 counts as 1) × (1 + tier above 1 ×
                    // HpPerBiomeTier) × clamped size. For example, if BiomeTier returns 4, Ice
                    // Troll gets 1 × 1.45 × 1 = 1.45. Meadow Wyrmling at tier 1 gets 0.22 × 1 ×
                    // 0.5 = 0.11.
                    v.hpMult = (v.hpMultCfg > 0f ? v.hpMultCfg : 1f) * (1f + Mathf.Max(0, cTier - 1) * Mathf.Max(0f, HpPerBiomeTier.Value)) * ScaleStat(v.scale);
                    Apply(c, v);
                    // Added to _applied before BumpHealth, so the GetMaxHealth call inside it
                    // already includes the multiplier.
                    _applied[c] = v;
                    // A rejected creature stays rejected even when it moves into a matching biome,
                    // until the set is emptied.
                    BumpHealth(c, EffectiveHpMult(v.hpMult));
                }
                else _notVariant.Add(c);
            }
            // re-tint periodically so a star change updates a living variant
            if (Time.time >= _nextRetint)
            {
                _nextRetint = Time.time + 3f;
                // Destroyed creatures still in the map are skipped here and removed by Prune.
                foreach (var kv in _applied) if (kv.Key != null) Tint(kv.Key, kv.Value);
            }
            Prune();
        }

        // Keeps the current HP fraction when the multiplier changes (owner only); the applied
        // multiplier is stored on the ZDO.
        private static void BumpHealth(Character c, float mult)
        {
            // Only the owner of a living creature changes HP. A creature with no stored health yet
            // gets only its multiplier recorded.
            try
            {
                var nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || c.IsDead()) return;
                var zdo = nv.GetZDO();
                // Already scaled by MaxHealth_Post, because the creature is in _applied by now.
                float rawMax = c.GetMaxHealth();
                float cur = zdo.GetFloat(ZDOVars.s_health, -1f);
                if (cur >= 0f)
                {
                    float applied = zdo.GetFloat(ZdoHpMult, 0f);
                    // Without a stored multiplier, HP above the unscaled max by more than 1% means
                    // it was already scaled. For example, with vanilla max 500 and mult 1.45 at
                    // full HP 500, the stored HP counts as unscaled, so it becomes 725.
                    if (applied <= 0f)
                    {
                        float raw = rawMax / Mathf.Max(0.0001f, mult); // unscaled max for this mult
                        applied = (mult > 1f && cur > raw * 1.01f) ? mult : 1f;
                    }
                    // A stored multiplier equal to the new one causes no change, so reloading a
                    // creature does not multiply its HP again.
                    float newCur = Mathf.Abs(applied - mult) > 0.0001f ? cur * mult / applied : cur;
                    // HP stays at least 1 and at most the new max. For example, mult 0.2 turns 500
                    // of 500 into 100 of 100.
                    newCur = Mathf.Clamp(newCur, 1f, rawMax);
                    if (Mathf.Abs(newCur - cur) > 0.01f) c.SetHealth(newCur);
                }
                zdo.Set(ZdoHpMult, mult);
            }
            catch { }
        }
        /// <summary>
        /// Runs once per creature, because Tick skips characters already in _applied; a second call
        /// would multiply the movement speeds again.
        /// </summary>
        private static void Apply(Character c, Rule v)
        {
            // rename, rescale, drop the boss flag unless mode 2, clear boss keys, resist overlay, tint
            if (!string.IsNullOrEmpty(v.name)) c.m_name = v.name;
            // Sets an absolute uniform scale from the raw rule value, without the 0.3..3 clamp
            // that health and damage use; changes within 0.02 of 1 are ignored.
            if (v.scale > 0f && Mathf.Abs(v.scale - 1f) > 0.02f) { c.transform.localScale = Vector3.one * v.scale; ScaleMovement(c, v.scale); }
            // Mode 2 keeps the boss flag; any other mode drops it.
            if (c.m_boss && v.mode != 2) c.m_boss = false;
            ClearBossKeys(c);
            ApplyMods(c, v.mods);
            Tint(c, v);
            var prefab = Utils.GetPrefabName(c.gameObject);
            WorldPlugin.Log?.LogInfo($"[variants] applied '{v.name}' to {prefab} (scale {v.scale}, hp×{v.hpMult:0.0#})");
        }

        // Resistance overlays for one creature; a modifier is only ever raised.
        private static void ApplyMods(Character c, string mods)
        {
            // Reads "element=Modifier" pairs split by ','. For example, "fire=Resistant" raises
            // fire from Normal to Resistant but leaves Immune in place. Unknown element names or
            // modifier names are skipped.
            if (c == null || string.IsNullOrEmpty(mods)) return;
            var dm = c.m_damageModifiers;
            foreach (var item in mods.Split(','))
            {
                var kv = item.Split('=');
                if (kv.Length != 2) continue;
                if (!Enum.TryParse(kv[1].Trim(), true, out HitData.DamageModifier val)) continue;
                // The field name is "m_" plus the lower-cased element, so "Fire" and "fire" both
                // reach m_fire.
                var field = typeof(HitData.DamageModifiers).GetField("m_" + kv[0].Trim().ToLowerInvariant());
                if (field == null || field.FieldType != typeof(HitData.DamageModifier)) continue;
                object boxed = dm; // struct by value: box so the reflection write sticks
                if (ModRank(val) > ModRank((HitData.DamageModifier)field.GetValue(boxed))) { field.SetValue(boxed, val); dm = (HitData.DamageModifiers)boxed; }
            }
            // Written back to the character because the edits were made on a local copy.
            c.m_damageModifiers = dm;
        }
        private static int ModRank(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.VeryWeak: return 0;
                case HitData.DamageModifier.Weak: return 1;
                case HitData.DamageModifier.SlightlyWeak: return 2;
                case HitData.DamageModifier.Normal: return 3;
                case HitData.DamageModifier.SlightlyResistant: return 4;
                case HitData.DamageModifier.Resistant: return 5;
                case HitData.DamageModifier.VeryResistant: return 6;
                case HitData.DamageModifier.Immune: return 7;
                default: return 8;
            }
        }
        // Moves a share of a hit's physical damage (blunt/slash/pierce) to an element; a hit
        // without physical damage is left as it is.
        private static void ShareElement(ref HitData.DamageTypes d, string elem)
        {
            // Reads "element=share" with the share clamped to 0..1. Only fire, frost, lightning,
            // poison and spirit are accepted. For example, "fire=0.2" on blunt 30 and slash 20
            // moves 10, leaving blunt 24 and slash 16 with fire +10.
            var kv = elem.Split('=');
            if (kv.Length != 2 || !float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float pct)) return;
            pct = Mathf.Clamp01(pct);
            string t = kv[0].Trim().ToLowerInvariant();
            if (t != "fire" && t != "frost" && t != "lightning" && t != "poison" && t != "spirit") return;
            float phys = d.m_blunt + d.m_slash + d.m_pierce;
            if (phys <= 0f || pct <= 0f) return;
            float moved = phys * pct;
            // Each physical type keeps the same proportion, so their sum drops by exactly the
            // moved amount.
            d.m_blunt *= 1f - pct; d.m_slash *= 1f - pct; d.m_pierce *= 1f - pct;
            if (t == "fire") d.m_fire += moved;
            else if (t == "frost") d.m_frost += moved;
            else if (t == "lightning") d.m_lightning += moved;
            else if (t == "poison") d.m_poison += moved;
            else d.m_spirit += moved;
        }

        // Movement speeds scale with 1/size, clamped to 0.5..1.8.
        private static void ScaleMovement(Character c, float scale)
        {
            // The factor is 1/scale clamped to 0.5..1.8. For example, scale 2 halves speed,
            // acceleration and turning, while scale 0.5 would give 2 and is capped at 1.8.
            try { float k = Mathf.Clamp(1f / scale, 0.5f, 1.8f);
                c.m_speed *= k; c.m_walkSpeed *= k; c.m_runSpeed *= k; c.m_swimSpeed *= k; c.m_acceleration *= k; c.m_turnSpeed *= k; } catch { }
        }

        private static void Tint(Character c, Rule v)
        {
            // The star steps below equal level minus 1, so the tier brightness starts at the first
            // star.
            bool log = _shaderLogged.Add(Utils.GetPrefabName(c.gameObject)); // log shaders once per prefab
            ApplyTint(c.gameObject, v.hue, v.sat, v.val, v.tierBright, Mathf.Max(0, c.GetLevel() - 1), v.parts, log, v.look);
        }

        // Per renderer: _Hue/_Saturation/_Value when the shader has them, else a _Color tint;
        // per-part overrides, emission and the fur look texture.
        private static void ApplyTint(GameObject go, float baseHue, float baseSat, float baseVal, float tierBright, int starSteps, Dictionary<string, PartTint> parts, bool log, string look = null)
        {
            // Covers every mesh or skinned renderer, including inactive children, and reads only
            // each renderer's shared material. For example, Ice Troll at 2 stars gets brightness
            // 0.35 + 2 × 0.06 = 0.47. A hue-capable shader receives hue 0, sat -0.9 and value
            // 0.47. A colour-only shader receives HSV(0, clamp01(0.55 - 0.9) = 0, clamp01(1.47) =
            // 1), which is white.
            if (go == null) return;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
                var mat = r.sharedMaterial;
                if (log && mat != null) WorldPlugin.Log?.LogInfo($"[variants] tint-scan '{r.name}' shader='{mat.shader?.name}' hue={mat.HasProperty(_hueId)} color={mat.HasProperty(_colorId)}");
                float hue = baseHue, sat = baseSat, val = baseVal;
                PartTint pt = null;
                // A part override replaces all three base values for that renderer; the tier
                // brightness still adds on top.
                if (parts != null) parts.TryGetValue(PartKey(r.name), out pt);
                if (pt != null) { hue = pt.hue; sat = pt.sat; val = pt.val; }
                float bright = val + Mathf.Max(0, starSteps) * tierBright;
                Color col = Color.HSVToRGB(Mathf.Repeat(hue, 1f), Mathf.Clamp01(0.55f + sat), Mathf.Clamp01(1f + bright));
                // The block is read first so values already on the renderer are kept, and this
                // call's entries are then written over them.
                r.GetPropertyBlock(_mpb);
                if (mat != null && mat.HasProperty(_hueId)) { _mpb.SetFloat(_hueId, hue); _mpb.SetFloat(_satId, sat); _mpb.SetFloat(_valId, bright); }
                else if (mat != null && mat.HasProperty(_colorId)) _mpb.SetColor(_colorId, col);
                // Emission is set only for parts that enable it, scaled by their strength with
                // negatives treated as 0.
                if (pt != null && pt.emit) _mpb.SetColor(_emId, pt.emColor * Mathf.Max(0f, pt.emStr));
                if (!string.IsNullOrEmpty(look) && mat != null)
                {
                    // When FurLook.Get returns null, the renderer keeps its current main texture.
                    var tex = FurLook.Get(mat, look);
                    if (tex != null) _mpb.SetTexture(FurLook.MainTexId, tex);
                }
                r.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// A reference type, so the editor methods copy part overrides rather than share instances
        /// between rules.
        /// </summary>
        public class PartTint
        {
            public float hue, sat, val; public bool emit; public Color emColor = Color.white; public float emStr = 1.5f;
            // per-part hue/sat/val override plus optional emission colour and strength
        }

        /// <summary>
        /// Reads '~'-separated parts of the form "name,hue,sat,val,RRGGBB,strength". For example,
        /// "Body,0.1,0,0,ff8800,2" tints Body and makes it glow orange at strength 2. Parts with
        /// fewer than four fields are skipped, and null is returned when nothing parses.
        /// </summary>
        private static Dictionary<string, PartTint> ParseParts(string blob)
        {
            if (string.IsNullOrEmpty(blob)) return null;
            var res = new Dictionary<string, PartTint>();
            foreach (var item in blob.Split('~'))
            {
                var f = item.Split(',');
                if (f.Length < 4 || f[0].Length == 0) continue;
                var p = new PartTint();
                float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out p.hue); float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out p.sat); float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out p.val);
                // Emission turns on only when the fifth field holds at least six hex digits that
                // parse.
                if (f.Length > 4 && f[4].Length >= 6 && TryHexToColor(f[4], out var ec)) { p.emit = true; p.emColor = ec; }
                if (f.Length > 5) float.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out p.emStr);
                res[f[0].Trim()] = p;
            }
            return res.Count > 0 ? res : null;
        }
        /// <summary>
        /// Writes the format ParseParts reads. Parts without emission get an empty hex field, which
        /// reparses with emission off. Keys pass through PartKey, so ':' or ';' in a renderer name
        /// cannot split the rule row.
        /// </summary>
        private static string SerializeParts(Dictionary<string, PartTint> parts)
        {
            if (parts == null || parts.Count == 0) return "";
            string s = ""; bool first = true;
            foreach (var kv in parts)
            {
                var p = kv.Value;
                if (!first) s += "~";
                first = false;
                string hex = p.emit ? ColorToHex(p.emColor) : "";
                s += PartKey(kv.Key) + "," + p.hue.ToString(CultureInfo.InvariantCulture) + "," + p.sat.ToString(CultureInfo.InvariantCulture) + "," + p.val.ToString(CultureInfo.InvariantCulture) + "," + hex + "," + p.emStr.ToString(CultureInfo.InvariantCulture);
            }
            return s;
        }
        /// <summary>
        /// Lower-case two-digit channels. For example, (1, 0.5, 0) becomes "ff8000".
        /// </summary>
        private static string ColorToHex(Color c) { int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255), g = Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255), b = Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255); return r.ToString("x2") + g.ToString("x2") + b.ToString("x2"); }
        /// <summary>
        /// Reads the first six characters only. Invalid hex returns false and leaves white.
        /// </summary>
        private static bool TryHexToColor(string hex, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(hex) || hex.Length < 6) return false;
            try { c = new Color(Convert.ToInt32(hex.Substring(0,2),16)/255f, Convert.ToInt32(hex.Substring(2,2),16)/255f, Convert.ToInt32(hex.Substring(4,2),16)/255f); return true; }
            catch { return false; }
        }
        /// <summary>
        /// Writes every rule in the full field layout, replacing the user's text. The mods and elem
        /// fields appear only when mods, elem or look is set, and look is appended last. A rule
        /// with only a look therefore ends ":1:::fur=…", which puts the look in field 19.
        /// </summary>
        public static void SaveConfig()
        {
            string s = "";
            for (int i = 0; i < _defs.Count; i++)
            {
                var v = _defs[i];
                if (i > 0) s += ";";
                // Chance uses the invariant culture with up to three decimals, for example 5
                // becomes "5"; starCap falls back to 10.
                s += v.prefab + ":" + v.biome.ToString() + ":" + v.name + ":" + v.hue.ToString(CultureInfo.InvariantCulture) + ":" + v.sat.ToString(CultureInfo.InvariantCulture) + ":" + v.val.ToString(CultureInfo.InvariantCulture) + ":" + v.tierBright.ToString(CultureInfo.InvariantCulture) + ":" + v.hpMultCfg.ToString(CultureInfo.InvariantCulture) + ":" + v.scale.ToString(CultureInfo.InvariantCulture) + ":" + v.breath + ":" + SerializeParts(v.parts) + ":" + v.dmgMult.ToString(CultureInfo.InvariantCulture) + ":" + v.mode + ":" + (v.starCap > 0 ? v.starCap : 10) + ":" + v.projectile + ":" + v.chance.ToString("0.###", CultureInfo.InvariantCulture) + ":" + (v.naturalOnly ? "1" : "0") + (string.IsNullOrEmpty(v.mods) && string.IsNullOrEmpty(v.elem) && string.IsNullOrEmpty(v.look) ? "" : ":" + v.mods + ":" + v.elem)
                    + (string.IsNullOrEmpty(v.look) ? "" : ":" + v.look);
            }
            if (Variants != null) Variants.Value = s;
        }
        // Preview: applies scale, tint and parts to any GameObject.
        public static void PreviewTint(GameObject go, float hue, float sat, float val, float tierBright, float scale, int star, Dictionary<string, PartTint> parts)
        {
            // Sizes and tints any object without touching rules; star 1 counts as 0 steps, and the
            // look texture and shader logging are skipped.
            if (go == null) return;
            if (scale > 0.01f) go.transform.localScale = Vector3.one * scale;
            ApplyTint(go, hue, sat, val, tierBright, Mathf.Max(0, star - 1), parts, false, null);
        }

        /// <summary>
        /// Unity's null check catches destroyed characters as well as dead ones.
        /// </summary>
        private static void Prune()
        {
            _dead.Clear();
            foreach (var kv in _applied) if (kv.Key == null || kv.Key.IsDead()) _dead.Add(kv.Key);
            foreach (var c in _dead) _applied.Remove(c);
            // Past 400 entries the whole set is emptied, destroyed characters included, so every
            // creature in it is matched again on the next scan.
            if (_notVariant.Count > 400) _notVariant.Clear();
        }

        // ---- Beast Staff readers/writers ----
        public static int FindVariantIndex(string prefab, Heightmap.Biome biome)
        {
            // Returns the same rule MatchVariant would pick for this key, or -1.
            for (int i = 0; i < _defs.Count; i++) if (_defs[i].prefab == prefab && _defs[i].biome == biome) return i;
            return -1;
        }
        /// <summary>
        /// True when any biome has a rule for this prefab.
        /// </summary>
        public static bool HasAnyVariant(string prefab)
        {
            for (int i = 0; i < _defs.Count; i++) if (_defs[i].prefab == prefab) return true;
            return false;
        }
        /// <summary>Wipes every variant rule, drop table and applied instance.</summary>
        public static void ClearAll()
        {
            // Creatures already changed keep their name, size and tint; only the records are
            // emptied. Extra drops and the migration counter are left as they are.
            _defs.Clear();
            _dropTables.Clear();
            _applied.Clear();
            _notVariant.Clear();
            if (Variants != null) Variants.Value = "";
            if (DropTables != null) DropTables.Value = "";
        }
        /// <summary>
        /// With allBiomes, every rule and drop table for the prefab goes. The key prefix includes
        /// ':', so "Troll" does not remove "TrollKing" tables. Both config strings are rewritten,
        /// and creatures already in _applied keep their applied state.
        /// </summary>
        public static void ResetCreature(string prefab, Heightmap.Biome biome, bool allBiomes)
        {
            if (allBiomes)
            {
                _defs.RemoveAll(v => v.prefab == prefab);
                var drop = new List<string>();
                // Keys are collected first, because removing entries while enumerating Keys would
                // throw.
                foreach (var k in _dropTables.Keys) if (k.StartsWith(prefab + ":")) drop.Add(k);
                foreach (var k in drop) _dropTables.Remove(k);
            }
            else
            {
                int i = FindVariantIndex(prefab, biome);
                if (i >= 0) _defs.RemoveAt(i);
                _dropTables.Remove(prefab + ":" + biome.ToString());
            }
            SaveConfig();
            SaveDropTables();
        }
        /// <summary>
        /// Reports the configured HP fraction, not the hpMult computed in Tick. A scale of 0 or
        /// less is reported as 1, and all outputs keep their defaults when the index is out of
        /// range.
        /// </summary>
        public static bool GetVariant(int idx, out float hue, out float sat, out float val, out float tierBright, out float scale, out float hpMult, out float dmgMult, out string name)
        {
            hpMult = tierBright = val = sat = hue = dmgMult = 0f; scale = 1f; name = "";
            if (idx < 0 || idx >= _defs.Count) return false;
            var v = _defs[idx];
            hue = v.hue; sat = v.sat; val = v.val; tierBright = v.tierBright; scale = v.scale <= 0f ? 1f : v.scale; hpMult = v.hpMultCfg; dmgMult = v.dmgMult; name = v.name;
            return true;
        }
        /// <summary>
        /// Changes only the in-memory rule; nothing is saved until SaveConfig. Creatures already
        /// applied keep their own copy.
        /// </summary>
        public static void SetVariant(int idx, float hue, float sat, float val, float tierBright, float scale)
        {
            if (idx < 0 || idx >= _defs.Count) return;
            var v = _defs[idx]; v.hue = hue; v.sat = sat; v.val = val; v.tierBright = tierBright; v.scale = scale; _defs[idx] = v;
        }
        // Create or update a full variant rule.
        public static void AddOrUpdateVariant(string prefab, Heightmap.Biome biome, string name, float hue, float sat, float val, float tierBright, float scale,
            float hpMult, float dmgMult, string breath, string projectile, int mode, int starCap, Dictionary<string, PartTint> parts)
        {
            // Parts are deep-copied so later editor changes to the passed dictionary do not reach
            // the rule.
            parts = ClonePartsOrNull(parts);
            breath = (breath ?? "").Trim().ToLowerInvariant();
            projectile = (projectile ?? "").Trim();
            // Star cap 0 or less becomes 10, then 1..10; mode is limited to 0..2.
            starCap = Mathf.Clamp(starCap <= 0 ? 10 : starCap, 1, 10);
            mode = Mathf.Clamp(mode, 0, 2);
            int i = FindVariantIndex(prefab, biome);
            if (i >= 0)
            {
                var v = _defs[i];
                // Updating keeps the rule's chance, world-spawn-only flag, mods, elem and look.
                v.name = name; v.hue = hue; v.sat = sat; v.val = val; v.tierBright = tierBright; v.scale = scale;
                v.hpMultCfg = hpMult; v.dmgMult = dmgMult; v.breath = breath; v.projectile = projectile; v.mode = mode;
                v.starCap = starCap; v.parts = parts;
                _defs[i] = v;
            }
            else
            {
                // A new rule without a breath takes the breath of the first other rule for the
                // same prefab.
                if (breath.Length == 0) { for (int j = 0; j < _defs.Count; j++) if (_defs[j].prefab == prefab) { breath = _defs[j].breath; break; } }
                // New rules start ungated at chance 100. Nothing is saved until SaveConfig.
                _defs.Add(new Rule { chance = 100f, prefab = prefab, biome = biome, name = name, hue = hue, sat = sat, val = val, tierBright = tierBright, hpMultCfg = hpMult, dmgMult = dmgMult, scale = scale, hpMult = 1f, breath = breath, projectile = projectile, mode = mode, starCap = starCap, parts = parts });
            }
        }
        public static string GetVariantBreath(int idx) { return idx < 0 || idx >= _defs.Count ? "" : (_defs[idx].breath ?? ""); }
        public static string GetVariantProjectile(int idx) { return idx < 0 || idx >= _defs.Count ? "" : (_defs[idx].projectile ?? ""); }
        /// <summary>
        /// Both outputs keep 0 and 10 for an out-of-range index.
        /// </summary>
        public static void GetVariantMode(int idx, out int mode, out int starCap) { mode = 0; starCap = 10; if (idx >= 0 && idx < _defs.Count) { mode = _defs[idx].mode; starCap = _defs[idx].starCap > 0 ? _defs[idx].starCap : 10; } }
        /// <summary>
        /// Returns null for an empty dictionary, which ApplyTint and SerializeParts treat as no
        /// overrides.
        /// </summary>
        private static Dictionary<string, PartTint> ClonePartsOrNull(Dictionary<string, PartTint> parts)
        {
            if (parts == null || parts.Count == 0) return null;
            var d = new Dictionary<string, PartTint>();
            foreach (var kv in parts) d[kv.Key] = new PartTint { hue = kv.Value.hue, sat = kv.Value.sat, val = kv.Value.val, emit = kv.Value.emit, emColor = kv.Value.emColor, emStr = kv.Value.emStr };
            return d;
        }
        // copy of a variant's part overrides
        public static Dictionary<string, PartTint> GetVariantParts(int idx)
        {
            // Always returns a new dictionary, empty rather than null, with copied part objects.
            var d = new Dictionary<string, PartTint>();
            if (idx < 0 || idx >= _defs.Count || _defs[idx].parts == null) return d;
            foreach (var kv in _defs[idx].parts) d[kv.Key] = new PartTint { hue = kv.Value.hue, sat = kv.Value.sat, val = kv.Value.val, emit = kv.Value.emit, emColor = kv.Value.emColor, emStr = kv.Value.emStr };
            return d;
        }
        // Unique renderer part keys of a GameObject.
        public static List<string> PartNames(GameObject go)
        {
            // Uses the same renderer filter and PartKey as ApplyTint, so every listed name is a
            // key it can find.
            var list = new List<string>();
            if (go == null) return list;
            var seen = new HashSet<string>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
                var key = PartKey(r.name);
                if (seen.Add(key)) list.Add(key);
            }
            return list;
        }
        // Renderer name with the rule separators replaced by '_'.
        public static string PartKey(string rname) { return string.IsNullOrEmpty(rname) ? "" : rname.Replace(':', '_').Replace(';', '_').Replace(',', '_').Replace('~', '_').Trim(); }

        /// <summary>
        /// A struct, so the rule list, _applied and callers each hold separate copies, and an edit
        /// must be stored back to take effect.
        /// </summary>
        private struct Rule
        {
            public string prefab;
            public Heightmap.Biome biome;
            public string name;
            /// <summary>
            /// hpMultCfg is the configured fraction, where 0 means full HP. hpMult is computed in
            /// Tick from it, the biome tier and the size, and only the copies in _applied carry it.
            /// </summary>
            public float hue, sat, val, tierBright, hpMultCfg, scale, hpMult, dmgMult;
            public string breath, projectile;
            public Dictionary<string, PartTint> parts;
            /// <summary>
            /// Mode 2 keeps a boss's boss flag. starCap is 1..10 once parsed.
            /// </summary>
            public int mode, starCap;
            /// <summary>
            /// Chance runs from 0 to 100, and naturalOnly requires the world-spawn tag; together
            /// they form the gate PassesGate checks.
            /// </summary>
            public float chance;
            public bool naturalOnly;
            public string mods, elem, look;
        }
    }
}
