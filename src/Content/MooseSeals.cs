/*
 * Adds two moose and five seal creatures, each cloned from a base-game creature, along with their
 * meat, hides, sinew, blubber, trophies and cooking recipes. Creature specs and item rows are
 * fixed tables; RegisterItems first appends the per-tier seal rows to Items, then clones every row
 * and adds cooking conversions. RegisterCreatures clones each Spec's donor, retunes and recolours
 * it, swaps in a recoloured ragdoll and hands it to Jotunn with drops and one spawn rule. Both
 * methods write display text into the caller's words map and warnings to the shared log.
 * RegisterCreatures also fills ById, which SpawnCenterPatch reads after SpawnSystem.Awake to set
 * distance-from-centre limits, so it finds nothing until creatures are registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SyvoNor.Content
{
    // Two moose and five seals, each with their own drops, food, cooking and spawns.
    internal static class MooseSeals
    {
        /// <summary>
        /// One weapon per entry: Register clones Source into an item named Name and overwrites its
        /// damage with Slash and Blunt, its knockback with Force and its AI attack interval with
        /// Interval.
        /// </summary>
        internal sealed class Attack
        {
            public string Name;
            public string Source;
            public float Slash;
            public float Blunt;
            public float Force;
            public float Interval;
        }

        /// <summary>
        /// Everything Register needs for one creature, from the donor prefab to clone through to
        /// stats, AI, attacks, spawn rule, drops and a three-colour gradient.
        /// </summary>
        internal sealed class Spec
        {
            public string Id, Name, Desc, Donor, Ragdoll;
            public Heightmap.Biome Biome;
            /// <summary>
            /// Spawn area defaults to the whole biome; only the meadow elk narrows it to Median.
            /// </summary>
            public Heightmap.BiomeArea Area = Heightmap.BiomeArea.Everything;
            public float Scale, Hp;
            public float Walk, Speed, Run, Swim;
            /// <summary>
            /// A negative AlertRange or Flee is a sentinel that leaves the donor's value alone;
            /// zero or more is written to MonsterAI.
            /// </summary>
            public float AttackFactor = 1f, AlertRange = -1f, Flee = -1f;
            public Character.Faction Faction;
            public bool PassiveUntilHit;
            public HitData.DamageModifiers Mods;
            public Attack[] Attacks = Array.Empty<Attack>();
            /// <summary>
            /// Max is the cap passed to Jotunn as MaxSpawned; group size defaults to exactly one.
            /// </summary>
            public int Max, MinGroup = 1, MaxGroup = 1;
            public float Interval, Chance;
            /// <summary>
            /// MinCenter and LevelUpCenter stay 0 unless set, and SpawnCenterPatch only overrides
            /// the spawner when they are above 0.
            /// </summary>
            public float GroupRadius = 6f, MinAlt = 3f, MaxAlt = 1000f, MaxTilt = 30f, MinCenter, LevelUpCenter;
            public bool InForest = true, OutsideForest = true;
            /// <summary>
            /// Each drop is item id, min and max count, and percent chance; a chance of 100 or more
            /// also turns on level scaling in Register.
            /// </summary>
            public (string Item, int Min, int Max, float Chance)[] Drops;
            public Color Dark, Body, Light;
        }

        /// <summary>
        /// The two moose are written out in full; the five seals go through Seal, which derives
        /// their speeds and drop ids from a size factor and a tier name.
        /// </summary>
        internal static readonly List<Spec> Specs = new List<Spec>
        {
            new Spec
            {
                Id = "GM_MooseMeadow", Name = "Eurasian Elk", Desc = "A grazing elk of the open meadows. It ignores you until you strike it.",
                Donor = "Moose", Ragdoll = "Moose_Ragdoll",
                Biome = Heightmap.Biome.Meadows, Area = Heightmap.BiomeArea.Median, Scale = 0.65f,
                Hp = 150f, Walk = 2.2f, Speed = 5f, Run = 9.5f, Swim = 2.6f, AttackFactor = 1.1f,
                Faction = Character.Faction.ForestMonsters, PassiveUntilHit = true, AlertRange = 0f, Flee = 0.3f,
                Attacks = new[]
                {
                    new Attack { Name = "GM_MooseMeadow_Attack_horns", Source = "moose_horns", Slash = 16f, Force = 60f, Interval = 5f },
                    new Attack { Name = "GM_MooseMeadow_Attack_hooves", Source = "moose_hooves", Blunt = 14f, Force = 20f, Interval = 5f },
                    new Attack { Name = "GM_MooseMeadow_Attack_sweep", Source = "moose_horns_sweep", Slash = 14f, Force = 30f, Interval = 5f }
                },
                Mods = Mods(moose: true), Max = 2, MinGroup = 1, MaxGroup = 2,
                Interval = 600f, Chance = 20f, MinAlt = 3f, MaxTilt = 30f, InForest = false, OutsideForest = true,
                MinCenter = 500f, LevelUpCenter = 800f,
                Drops = new[] { ("VGM_MooseMeat_Meadows", 2, 3, 100f), ("VGM_MooseHide_Meadows", 2, 3, 100f), ("VGM_MooseSinew_Meadows", 1, 2, 100f), ("VGM_TrophyElk", 1, 1, 10f) },
                Dark = H("#2d251a"), Body = H("#72533d"), Light = H("#9d9083"),
            },
            new Spec
            {
                Id = "GM_MooseForest", Name = "Siberian Moose", Desc = "A dark forest moose. It charges anything that comes too close.",
                Donor = "Moose", Ragdoll = "Moose_Ragdoll",
                Biome = Heightmap.Biome.BlackForest, Area = Heightmap.BiomeArea.Everything, Scale = 0.85f,
                Hp = 400f, Walk = 2f, Speed = 4.8f, Run = 9f, Swim = 2.6f, AttackFactor = 1.05f,
                Faction = Character.Faction.ForestMonsters, AlertRange = 6f, Flee = 0.2f,
                Attacks = new[]
                {
                    new Attack { Name = "GM_MooseForest_Attack_horns", Source = "moose_horns", Slash = 45f, Force = 100f, Interval = 4f },
                    new Attack { Name = "GM_MooseForest_Attack_hooves", Source = "moose_hooves", Blunt = 40f, Force = 25f, Interval = 4f },
                    new Attack { Name = "GM_MooseForest_Attack_sweep", Source = "moose_horns_sweep", Slash = 38f, Force = 45f, Interval = 4f }
                },
                Mods = Mods(moose: true), Max = 2, Interval = 900f, Chance = 15f, MinAlt = 3f, MaxTilt = 35f,
                Drops = new[] { ("VGM_MooseMeat_BlackForest", 3, 4, 100f), ("VGM_MooseHide_BlackForest", 2, 3, 100f), ("VGM_MooseSinew_BlackForest", 1, 2, 100f), ("VGM_TrophySiberianMoose", 1, 1, 10f) },
                Dark = H("#1b1c13"), Body = H("#51462c"), Light = H("#b8a387"),
            },
            Seal("GM_SealMeadow", "Harbor Seal", "A spotted harbor seal hauled out on the meadow shore.", Heightmap.Biome.Meadows, Heightmap.BiomeArea.Everything, 0.75f, 30f, 1.11f, 3, 1, 2, 200, 30, -2, 4, 30, "Meadows", "HarborSeal", 1, 2, H("#2d251a"), H("#584637"), H("#9d9083")),
            Seal("GM_SealForest", "Grey Seal", "A big grey seal of the dark forest coasts.", Heightmap.Biome.BlackForest, Heightmap.BiomeArea.Everything, 0.95f, 60f, 1.02f, 3, 1, 3, 200, 30, -2, 5, 35, "BlackForest", "GreySeal", 1, 2, H("#3e4e5f"), H("#65778d"), H("#b8a387")),
            Seal("GM_SealBog", "Baikal Seal", "A small freshwater seal of the bog pools.", Heightmap.Biome.Swamp, Heightmap.BiomeArea.Everything, 0.65f, 100f, 1.15f, 2, 1, 2, 300, 20, -1.5f, 1f, 30, "Swamp", "BaikalSeal", 2, 2, H("#413416"), H("#49451d"), H("#8a877f")),
            Seal("GM_SealHeath", "Monk Seal", "A sun-browned monk seal of the plains shores.", Heightmap.Biome.Plains, Heightmap.BiomeArea.Everything, 0.95f, 175f, 1.02f, 3, 1, 3, 200, 30, -2, 4, 30, "Plains", "MonkSeal", 2, 3, H("#462d05"), H("#664409"), H("#d3c9c3")),
            Seal("GM_SealMist", "Hooded Seal", "A hooded seal of the misty coasts.", Heightmap.Biome.Mistlands, Heightmap.BiomeArea.Everything, 1f, 250f, 1f, 2, 1, 2, 300, 25, -2, 5, 35, "Mistlands", "HoodedSeal", 2, 3, H("#1f1b12"), H("#5a3f45"), H("#c8ac62"))
        };

        /// <summary>
        /// One clonable item: Source is the base item to copy, Tint and Strength drive the
        /// recolour, and the food fields apply only when Food is above 0.
        /// </summary>
        internal sealed class ItemRow
        {
            public string Id, Name, Desc, Source;
            public Color Tint;
            public float Strength = 1f;
            public int Stack;
            public float Weight;
            public float Food = 0f, Stamina = 0f, Regen = 0f, Burn = 0f;
        }

        /// <summary>
        /// Holds only the moose items at load; RegisterItems appends four seal rows per SealItems
        /// entry before any of them are cloned.
        /// </summary>
        internal static readonly List<ItemRow> Items = new List<ItemRow>
        {
            I("VGM_MooseMeat_Meadows", "Elk meat", "Lean meat from a meadow elk. Cook it first.", "MooseMeat", "#72533d", 0.35f, 20, 1f),
            I("VGM_CookedMooseMeat_Meadows", "Cooked elk meat", "Roasted elk.", "CookedMooseMeat", "#72533d", 0.35f, 20, 1f, 32, 11, 2, 1500),
            I("VGM_MooseHide_Meadows", "Elk hide", "A tough tan hide.", "MooseHide", "#72533d", 1f, 50, 1f),
            I("VGM_MooseSinew_Meadows", "Elk sinew", "Strong sinew, good for bowstrings.", "MooseSinew", "#9d9083", 1f, 50, 0.5f),
            I("VGM_TrophyElk", "Eurasian Elk trophy", "The antlered head of a meadow elk.", "TrophyMoose", "#72533d", 1f, 20, 2f),
            I("VGM_MooseMeat_BlackForest", "Siberian moose meat", "Dark, rich moose meat. Cook it first.", "MooseMeat", "#51462c", 0.35f, 20, 1f),
            I("VGM_CookedMooseMeat_BlackForest", "Cooked Siberian moose meat", "Roasted forest moose.", "CookedMooseMeat", "#51462c", 0.35f, 20, 1f, 38, 13, 2, 1500),
            I("VGM_MooseHide_BlackForest", "Siberian moose hide", "A thick olive-brown hide.", "MooseHide", "#51462c", 1f, 50, 1f),
            I("VGM_MooseSinew_BlackForest", "Siberian moose sinew", "Heavy sinew from a forest moose.", "MooseSinew", "#b8a387", 1f, 50, 0.5f),
            I("VGM_TrophySiberianMoose", "Siberian Moose trophy", "The head of a forest moose.", "TrophyMoose", "#51462c", 1f, 20, 2f)
        };

        /// <summary>
        /// One row per seal tier: Tier is the suffix shared with the seal drop ids, ShortName the
        /// short name, Trophy the trophy key, HideTint the hide and trophy tint, BlubberTint the
        /// blubber tint. Iron picks the iron-only 60-second cooking recipe.
        /// </summary>
        static readonly (string Tier, string ShortName, string Trophy, string HideTint, string BlubberTint, string Name, float Food, float Stam, float Regen, bool Iron)[] SealItems =
        {
            ("Meadows", "Harbor seal", "HarborSeal", "#584637", "#9d9083", "Cooked harbor seal blubber", 26, 9, 1.5f, false),
            ("BlackForest", "Grey seal", "GreySeal", "#65778d", "#b8a387", "Cooked grey seal blubber", 32, 11, 2, false),
            ("Swamp", "Baikal seal", "BaikalSeal", "#49451d", "#8a877f", "Cooked baikal seal blubber", 36, 12, 2, false),
            ("Plains", "Monk seal", "MonkSeal", "#664409", "#d3c9c3", "Cooked monk seal blubber", 44, 15, 3, true),
            ("Mistlands", "Hooded seal", "HoodedSeal", "#5a3f45", "#c8ac62", "Cooked hooded seal blubber", 52, 17, 4, true)
        };

        /// <summary>
        /// Trophy display names, looked up by Trophy; a tier whose key is missing here would throw
        /// inside RegisterItems.
        /// </summary>
        static readonly Dictionary<string, string> Trophies = new Dictionary<string, string>
        {
            ["HarborSeal"] = "Harbor Seal trophy",
            ["GreySeal"] = "Grey Seal trophy",
            ["BaikalSeal"] = "Baikal Seal trophy",
            ["MonkSeal"] = "Monk Seal trophy",
            ["HoodedSeal"] = "Hooded Seal trophy"
        };

        /// <summary>
        /// Turns a "#rrggbb" string into a Unity Color through ColorUtility.
        /// </summary>
        static Color H(string hex) { ColorUtility.TryParseHtmlString(hex, out var c); return c; }

        /// <summary>
        /// Shared resistances: moose are slightly resistant to blunt and slash and resistant to
        /// frost, seals take normal damage there, and both are weak to fire, immune to spirit, and
        /// ignore chop and pickaxe hits.
        /// </summary>
        static HitData.DamageModifiers Mods(bool moose) => new HitData.DamageModifiers
        {
            m_blunt = moose ? HitData.DamageModifier.SlightlyResistant : HitData.DamageModifier.Normal,
            m_slash = moose ? HitData.DamageModifier.SlightlyResistant : HitData.DamageModifier.Normal,
            m_pierce = HitData.DamageModifier.Normal,
            m_fire = HitData.DamageModifier.Weak,
            m_frost = moose ? HitData.DamageModifier.Resistant : HitData.DamageModifier.Normal,
            m_lightning = HitData.DamageModifier.Normal,
            m_poison = HitData.DamageModifier.Normal,
            m_spirit = HitData.DamageModifier.Immune,
            m_chop = HitData.DamageModifier.Ignore,
            m_pickaxe = HitData.DamageModifier.Ignore
        };

        /// <summary>
        /// Seal speeds scale base values by sizeSpeed: the harbor seal's 1.11 gives Walk 2.22,
        /// Speed 3.33, Run 3.33 and Swim 2.22.
        /// </summary>
        static Spec Seal(string id, string name, string desc, Heightmap.Biome biome, Heightmap.BiomeArea area, float scale, float hp,
            float sizeSpeed, int max, int gmin, int gmax, float interval, float chance, float minAlt, float maxAlt, float tilt,
            string tier, string trophy, int dmin, int dmax, Color dark, Color body, Color light)
        {
            // The tier and trophy strings must match SealItems, because the drops name items
            // RegisterItems builds from the same parts, such as "VGM_SealHide_Meadows" and
            // "VGM_TrophyHarborSeal".
            return new Spec
            {
                Id = id, Name = name, Desc = desc, Donor = "Seal", Ragdoll = "Seal_ragdoll",
                Biome = biome, Area = area, Scale = scale, Hp = hp,
                Walk = 2f * sizeSpeed, Speed = 3f * sizeSpeed, Run = 3f * sizeSpeed, Swim = 2f * sizeSpeed,
                Faction = Character.Faction.AnimalsVeg, Mods = Mods(moose: false),
                Max = max, MinGroup = gmin, MaxGroup = gmax, Interval = interval, Chance = chance,
                MinAlt = minAlt, MaxAlt = maxAlt, MaxTilt = tilt,
                Drops = new[] { ("VGM_SealHide_" + tier, dmin, dmax, 100f), ("VGM_SealBlubber_" + tier, dmin, dmax, 100f), ("VGM_Trophy" + trophy, 1, 1, 10f) },
                Dark = dark, Body = body, Light = light
            };
        }

        /// <summary>
        /// Builds an ItemRow, parsing the hex tint up front; leaving the food arguments at 0 yields
        /// a non-food item.
        /// </summary>
        static ItemRow I(string id, string name, string desc, string source, string hex, float strength, int stack, float weight,
            float food = 0f, float stam = 0f, float regen = 0f, float burn = 0f)
        {
            return new ItemRow { Id = id, Name = name, Desc = desc, Source = source, Tint = H(hex), Strength = strength, Stack = stack, Weight = weight, Food = food, Stamina = stam, Regen = regen, Burn = burn };
        }

        /// <summary>
        /// One summary line per creature Jotunn accepted, filled at the end of Register.
        /// </summary>
        internal static readonly List<string> Report = new List<string>();
        /// <summary>
        /// Counts only items Jotunn accepted; rows that were skipped, rejected or threw are left
        /// out.
        /// </summary>
        internal static int ItemsRegistered;

        /// <summary>
        /// Needs SealItems and Trophies already filled, and must run once per words map, since each
        /// call appends the seal rows to Items again.
        /// </summary>
        internal static void RegisterItems(Dictionary<string, string> words)
        {
            foreach (var s in SealItems)
            {
                // Hides and raw blubber carry no food values, so AddItem leaves the donor's food
                // stats untouched for them.
                Items.Add(I("VGM_SealHide_" + s.Tier, s.ShortName + " hide", "A supple seal hide.", "SealHide", s.HideTint, 1f, 50, 0.5f));
                Items.Add(I("VGM_SealBlubber_" + s.Tier, s.ShortName + " blubber", "Oily seal blubber. Cook it first.", "SealBlubber", s.BlubberTint, 0.35f, 20, 1f));
                // The cooked row reuses the tier's food, stamina and regen and a burn time of
                // 1500, and takes s.Name as its display name.
                Items.Add(I("VGM_CookedSealBlubber_" + s.Tier, s.Name, "Rendered, crispy blubber.", "CookedSealBlubber", s.BlubberTint, 0.35f, 20, 1f,
                    s.Food, s.Stam, s.Regen, 1500));
                Items.Add(I("VGM_Trophy" + s.Trophy, Trophies[s.Trophy], "The head of a seal.", "TrophySeal", s.HideTint, 1f, 20, 2f));
            }

            // Each row is wrapped in AddItem's own try, so one bad row does not stop the others.
            foreach (var row in Items) AddItem(row, words);

            AddCooking("VGM_MooseMeat_Meadows", "VGM_CookedMooseMeat_Meadows", false, 25f);
            AddCooking("VGM_MooseMeat_BlackForest", "VGM_CookedMooseMeat_BlackForest", false, 25f);
            // Monk and hooded seal blubber cook only on the iron station in 60 seconds; the other
            // three cook in 25 seconds on both stations.
            foreach (var s in SealItems) AddCooking("VGM_SealBlubber_" + s.Tier, "VGM_CookedSealBlubber_" + s.Tier, s.Iron, s.Iron ? 60f : 25f);
        }

        /// <summary>
        /// Spec by creature id, read by SpawnCenterPatch to match spawners whose prefab name is
        /// that id.
        /// </summary>
        static readonly Dictionary<string, Spec> ById = new Dictionary<string, Spec>();

        /// <summary>
        /// Clones Source under row.Id, renames it to localisation tokens, applies stack, weight,
        /// food, tint and icon, then registers it with Jotunn. Failures are logged and the row is
        /// skipped.
        /// </summary>
        static void AddItem(ItemRow row, Dictionary<string, string> words)
        {
            try
            {
                var custom = new CustomItem(row.Id, row.Source);
                // Nothing is written to words when the base item cannot be cloned.
                if (custom.ItemPrefab == null || custom.ItemDrop == null)
                {
                    VariantContent.Log.LogWarning(row.Id + ": vanilla " + row.Source + " not found");
                    return;
                }

                // For example "VGM_TrophyElk" gives key "item_vgm_trophyelk", name token
                // "$item_vgm_trophyelk" and description token "$item_vgm_trophyelk_desc".
                string key = "item_" + row.Id.ToLowerInvariant();
                var shared = custom.ItemDrop.m_itemData.m_shared;
                shared.m_name = "$" + key;
                shared.m_description = "$" + key + "_desc";
                shared.m_maxStackSize = row.Stack;
                shared.m_weight = row.Weight;
                // Food values are set only for cooked rows; eitr is forced to 0 so cooked food
                // grants none.
                if (row.Food > 0f)
                {
                    shared.m_food = row.Food;
                    shared.m_foodStamina = row.Stamina;
                    shared.m_foodRegen = row.Regen;
                    shared.m_foodBurnTime = row.Burn;
                    shared.m_foodEitr = 0f;
                }

                // Recolor the world model and the icon.
                foreach (var ren in custom.ItemPrefab.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in ren.materials)
                        if (m && m.HasProperty("_Color")) m.color = Color.Lerp(m.color, row.Tint, row.Strength);

                // Tints the first icon only, and replaces the icon array only when TintIcon
                // returns something.
                var baseIcon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                var icon = Recolor.TintIcon(baseIcon, row.Tint, row.Strength);
                if (icon) shared.m_icons = new[] { icon };

                // Text is stored under the keys without the "$" used in the item's name and
                // description.
                words[key] = row.Name;
                words[key + "_desc"] = row.Desc;
                // ItemsRegistered goes up only when Jotunn accepts the item.
                if (!ItemManager.Instance.AddItem(custom)) VariantContent.Log.LogWarning("Jotunn rejected item " + row.Id);
                else ItemsRegistered++;
            }
            catch (Exception ex)
            {
                VariantContent.Log.LogWarning(row.Id + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A non-iron recipe registers once per station, so each conversion becomes two Jotunn
        /// entries, each logged separately if rejected.
        /// </summary>
        static void AddCooking(string from, string to, bool ironOnly, float time)
        {
            foreach (var station in ironOnly ? new[] { "piece_cookingstation_iron" } : new[] { "piece_cookingstation", "piece_cookingstation_iron" })
            {
                var conv = new CookingConversionConfig { FromItem = from, ToItem = to, CookTime = time, Station = station };
                if (!ItemManager.Instance.AddItemConversion(new CustomItemConversion(conv)))
                    VariantContent.Log.LogWarning("Jotunn rejected cooking " + from + " -> " + to + " at " + station);
            }
        }

        /// <summary>
        /// Each spec is isolated in its own try, so a missing donor or rejected creature costs only
        /// that creature.
        /// </summary>
        internal static void RegisterCreatures(Dictionary<string, string> words)
        {
            foreach (var spec in Specs)
            {
                try { Register(spec, words); }
                catch (Exception ex) { VariantContent.Log.LogWarning(spec.Id + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Order matters: the clone must exist before ById and words are touched, and the ragdoll
        /// swap and drop and spawn config come after the stat, AI and colour changes to the prefab.
        /// </summary>
        static void Register(Spec spec, Dictionary<string, string> words)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(spec.Id, spec.Donor);
            // Throwing here skips ById and words, and RegisterCreatures logs the message.
            if (!prefab) throw new InvalidOperationException("vanilla " + spec.Donor + " not found");

            // ById is filled before the later steps, so a spec that throws further down still
            // stays in ById.
            ById[spec.Id] = spec;
            string key = "enemy_" + spec.Id.ToLowerInvariant();
            words[key] = spec.Name;

            var character = prefab.GetComponent<Character>();
            character.m_name = "$" + key;
            character.m_health = spec.Hp;
            character.m_faction = spec.Faction;
            character.m_damageModifiers = spec.Mods;
            character.m_walkSpeed = spec.Walk;
            character.m_speed = spec.Speed;
            character.m_runSpeed = spec.Run;
            character.m_swimSpeed = spec.Swim;
            // Clears boss settings so the clone does not behave as a boss or set a global key on
            // death.
            character.m_boss = false;
            character.m_bossEvent = "";
            character.m_defeatSetGlobalKey = "";
            prefab.transform.localScale = Vector3.one * spec.Scale;

            // No taming, breeding or saddle left over from the donor.
            foreach (var tame in prefab.GetComponentsInChildren<Tameable>(true)) UnityEngine.Object.DestroyImmediate(tame);
            // Procreation is removed as a component, but Sadle takes its whole GameObject with it.
            foreach (var proc in prefab.GetComponentsInChildren<Procreation>(true)) UnityEngine.Object.DestroyImmediate(proc);
            foreach (var sadle in prefab.GetComponentsInChildren<Sadle>(true)) UnityEngine.Object.DestroyImmediate(sadle.gameObject);

            // Alert range, flee threshold and hunting are only changed when the AI is a MonsterAI.
            var baseAi = prefab.GetComponent<BaseAI>();
            if (baseAi is MonsterAI monster)
            {
                if (spec.AlertRange >= 0f) monster.m_alertRange = spec.AlertRange;
                if (spec.Flee >= 0f) monster.m_fleeIfLowHealth = spec.Flee;
                monster.m_enableHuntPlayer = false;
            }

            // Only the meadow elk sets PassiveUntilHit; it marks the AI aggravatable and adds the
            // PassiveUntilHit component.
            if (baseAi && spec.PassiveUntilHit)
            {
                baseAi.m_aggravatable = true;
                prefab.AddComponent<PassiveUntilHit>();
            }

            // Each moose species wears its own weapons; seals have none.
            var humanoid = prefab.GetComponent<Humanoid>();
            // Seals have an empty Attacks array, so they keep the donor's weapon setup; a moose
            // whose attack sources all go missing ends up with no default items.
            if (humanoid && spec.Attacks.Length > 0)
            {
                var defaults = new List<GameObject>();
                foreach (var a in spec.Attacks)
                {
                    var weapon = new CustomItem(a.Name, a.Source);
                    // A missing source skips just that attack; the rest still make up the weapon
                    // set.
                    if (weapon.ItemPrefab == null) { VariantContent.Log.LogWarning(spec.Id + ": attack source " + a.Source + " missing"); continue; }
                    var s = weapon.ItemDrop.m_itemData.m_shared;
                    s.m_damages = new HitData.DamageTypes { m_slash = a.Slash, m_blunt = a.Blunt };
                    s.m_attackForce = a.Force;
                    s.m_aiAttackInterval = a.Interval;
                    s.m_name = a.Name;
                    ItemManager.Instance.AddItem(weapon);
                    defaults.Add(weapon.ItemPrefab);
                }

                // Replaces the donor's default and random weapons, so the clone uses only its own
                // weapon set.
                humanoid.m_defaultItems = defaults.ToArray();
                humanoid.m_randomWeapon = Array.Empty<GameObject>();
            }

            // The same three colours are applied to the death ragdoll below, so the corpse matches
            // the living creature.
            Recolor.Gradient(prefab, spec.Dark, spec.Body, spec.Light, spec.Id);

            // Picks the first death effect prefab that has a Ragdoll component; the null checks
            // give null when there are no death effects.
            var deathRagdoll = character.m_deathEffects?.m_effectPrefabs?.Select(e => e.m_prefab)
                .FirstOrDefault(p => p && p.GetComponent<Ragdoll>() != null);
            if (deathRagdoll)
            {
                // Every death effect that pointed at the donor ragdoll is repointed to the scaled,
                // recoloured clone named after the spec id plus "_ragdoll".
                var ragdoll = PrefabManager.Instance.CreateClonedPrefab(spec.Id + "_ragdoll", deathRagdoll);
                ragdoll.transform.localScale = Vector3.one * spec.Scale;
                Recolor.Gradient(ragdoll, spec.Dark, spec.Body, spec.Light, spec.Id);
                PrefabManager.Instance.AddPrefab(ragdoll);
                foreach (var effect in character.m_deathEffects.m_effectPrefabs)
                    if (effect.m_prefab == deathRagdoll) effect.m_prefab = ragdoll;
            }

            // Drops with a chance of 100 or more also scale with creature level; the 10% trophies
            // do not. Spawns run day and night at levels 1 to 3 and never hunt the player.
            var creature = new CreatureConfig
            {
                Name = spec.Name,
                Faction = spec.Faction,
                DropConfigs = spec.Drops.Select(d => new DropConfig { Item = d.Item, MinAmount = d.Min, MaxAmount = d.Max, Chance = d.Chance, LevelMultiplier = d.Chance >= 100 }).ToArray(),
                SpawnConfigs = new[]
                {
                    new SpawnConfig
                    {
                        // Spawn name is the creature id plus "_spawn", for example
                        // "GM_MooseMeadow_spawn".
                        Name = spec.Id + "_spawn",
                        Biome = spec.Biome,
                        BiomeArea = spec.Area,
                        MaxSpawned = spec.Max,
                        SpawnInterval = spec.Interval,
                        SpawnChance = spec.Chance,
                        MinGroupSize = spec.MinGroup,
                        MaxGroupSize = spec.MaxGroup,
                        GroupRadius = spec.GroupRadius,
                        MinAltitude = spec.MinAlt,
                        MaxAltitude = spec.MaxAlt,
                        MinTilt = 0,
                        MaxTilt = spec.MaxTilt,
                        SpawnInForest = spec.InForest,
                        SpawnOutsideForest = spec.OutsideForest,
                        SpawnAtDay = true,
                        SpawnAtNight = true,
                        MinLevel = 1,
                        MaxLevel = 3,
                        SpawnDistance = 40f,
                        GroundOffset = 0.3f,
                        HuntPlayer = false
                    }
                }
            };

            // A Jotunn rejection throws, so that creature gets no Report line.
            if (!CreatureManager.Instance.AddCreature(new CustomCreature(prefab, false, creature)))
                throw new InvalidOperationException("Jotunn rejected the creature");

            // For the harbor seal this gives "GM_SealMeadow (Harbor Seal): Seal x0.75, hp 30,
            // Meadows, drops 3".
            Report.Add(string.Format("{0} ({1}): {2} x{3:F2}, hp {4}, {5}, drops {6}{7}",
                spec.Id, spec.Name, spec.Donor, spec.Scale, spec.Hp, spec.Biome, spec.Drops.Length,
                spec.PassiveUntilHit ? ", passive until hit" : ""));
        }

        /// <summary>
        /// Runs after SpawnSystem.Awake and applies distances that the spawn config in Register
        /// does not set.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "Awake")]
        internal static class SpawnCenterPatch
        {
            /// <summary>
            /// Spawners are matched by prefab name against ById; only the meadow elk sets both
            /// values, so its spawns need at least 500 from the centre and start levelling up from
            /// 800.
            /// </summary>
            static void Postfix(SpawnSystem __instance)
            {
                // A null spawn list array is treated as empty.
                foreach (var list in __instance.m_spawnLists ?? new List<SpawnSystemList>())
                    foreach (var data in list.m_spawners)
                    {
                        // Skips empty entries and any spawner whose prefab is not one of these
                        // creatures.
                        if (data?.m_prefab == null || !ById.TryGetValue(data.m_prefab.name, out var spec)) continue;
                        if (spec.MinCenter > 0f) data.m_minDistanceFromCenter = spec.MinCenter;
                        if (spec.LevelUpCenter > 0f) data.m_levelUpMinCenterDistance = spec.LevelUpCenter;
                    }
            }
        }
    }
}
