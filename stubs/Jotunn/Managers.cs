// Small working replacement for the Jotunn content library: the managers. Prefabs are cloned under an
// inactive holder, and everything added is (re)registered into the game whenever ObjectDB, ZNetScene or
// SpawnSystem wake (see Runtime).
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        static PrefabManager() { Runtime.Install(); }

        private static Action _onVanilla;
        /// Fires once, when both ObjectDB and ZNetScene are awake with the vanilla prefabs. A handler
        /// added after that runs at once.
        public static event Action OnVanillaPrefabsAvailable
        {
            add { _onVanilla += value; Runtime.TryFireVanilla(); if (Runtime.VanillaFired) Runtime.Safe(value); }
            remove { _onVanilla -= value; }
        }
        internal static void FireVanilla() { foreach (Action a in _onVanilla?.GetInvocationList() ?? new Delegate[0]) Runtime.Safe(a); }

        /// Prefabs added through this library, by name; registered into ZNetScene.
        internal readonly Dictionary<string, GameObject> Added = new Dictionary<string, GameObject>();
        private GameObject _holder;

        /// Added prefabs first, then the game's ZNetScene and ObjectDB.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Added.TryGetValue(name, out var p) && p) return p;
            var zs = ZNetScene.instance;
            if (zs) { p = zs.GetPrefab(name); if (p) return p; }
            var db = ObjectDB.instance;
            return db ? db.GetItemPrefab(name) : null;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var src = GetPrefab(baseName);
            return src ? CreateClonedPrefab(name, src) : null;
        }

        /// A real copy of the source (Object.Instantiate) under an inactive holder, so no Awake runs
        /// on it, renamed to name. Not registered until AddPrefab / AddItem / AddCreature.
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab || string.IsNullOrEmpty(name)) return null;
            if (!_holder) { _holder = new GameObject("JotunnPrefabs"); _holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_holder); }
            var clone = UnityEngine.Object.Instantiate(prefab, _holder.transform);
            clone.name = name;
            return clone;
        }

        /// Registers the prefab into ZNetScene (now if it is awake, and on every later ZNetScene.Awake).
        public void AddPrefab(GameObject prefab)
        {
            if (!prefab) return;
            Added[prefab.name] = prefab;
            if (ZNetScene.instance) Runtime.RegisterPrefab(ZNetScene.instance, prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        static ItemManager() { Runtime.Install(); }
        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomItemConversion> Conversions = new List<CustomItemConversion>();

        /// Rejects an item without prefab or ItemDrop, or one whose name is already taken.
        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || item.ItemDrop == null) return false;
            string n = item.ItemPrefab.name;
            if (Items.Any(i => i.ItemPrefab.name == n)) return false;
            var other = PrefabManager.Instance.GetPrefab(n);
            if (other && other != item.ItemPrefab) return false;
            item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
            Items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            if (ObjectDB.instance) Runtime.RegisterItem(ObjectDB.instance, item.ItemPrefab);
            return true;
        }

        /// Kept and put on its station whenever the station prefab can be found.
        public bool AddItemConversion(CustomItemConversion conversion)
        {
            var c = conversion?.Config;
            if (c == null || string.IsNullOrEmpty(c.FromItem) || string.IsNullOrEmpty(c.ToItem) || string.IsNullOrEmpty(c.Station)) return false;
            Conversions.Add(conversion);
            Runtime.ApplyConversion(conversion);
            return true;
        }
    }

    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();
        static CreatureManager() { Runtime.Install(); }
        internal readonly List<CustomCreature> Creatures = new List<CustomCreature>();

        /// Applies faction and drops to the prefab, registers it into ZNetScene and turns each
        /// SpawnConfig into a SpawnData of the library's spawn list, which every SpawnSystem gets.
        public bool AddCreature(CustomCreature creature)
        {
            var prefab = creature?.Prefab;
            if (!prefab || prefab.GetComponent<Character>() == null) return false;
            if (Creatures.Any(c => c.Prefab.name == prefab.name)) return false;
            var other = PrefabManager.Instance.GetPrefab(prefab.name);
            if (other && other != prefab) return false;
            var cfg = creature.Config;
            var character = prefab.GetComponent<Character>();
            if (cfg.Faction.HasValue) character.m_faction = cfg.Faction.Value;
            if (string.IsNullOrEmpty(character.m_name) && !string.IsNullOrEmpty(cfg.Name)) character.m_name = cfg.Name;
            Creatures.Add(creature);
            Runtime.ApplyDrops(creature);
            foreach (var s in cfg.SpawnConfigs ?? new SpawnConfig[0]) Runtime.AddSpawn(prefab, s);
            PrefabManager.Instance.AddPrefab(prefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        static LocalizationManager() { Runtime.Install(); }
        internal readonly List<CustomLocalization> All = new List<CustomLocalization>();
        private readonly Dictionary<System.Reflection.Assembly, CustomLocalization> _byAssembly = new Dictionary<System.Reflection.Assembly, CustomLocalization>();

        /// The calling plug-in's own translations.
        public CustomLocalization GetLocalization()
        {
            var asm = System.Reflection.Assembly.GetCallingAssembly();
            if (!_byAssembly.TryGetValue(asm, out var l)) { _byAssembly[asm] = l = new CustomLocalization(); All.Add(l); }
            return l;
        }

        /// The text of a token (with or without '$') in a language, falling back to English.
        public bool TryTranslate(string language, string key, out string text)
        {
            foreach (var lang in new[] { language, "English" })
                foreach (var l in All) if (l.TryTranslate(lang, key, out text)) return true;
            text = null;
            return false;
        }

        /// Hands every known word of the game's selected language (English as fallback) to the
        /// game's Localization: its AddWord(key, text), else its m_translations map.
        internal static void Push()
        {
            try
            {
                var t = AccessTools.TypeByName("Localization");
                if (t == null) return;
                var inst = AccessTools.Property(t, "instance")?.GetValue(null) ?? AccessTools.Field(t, "m_instance")?.GetValue(null);
                if (inst == null) return;
                string lang = AccessTools.Method(t, "GetSelectedLanguage", Type.EmptyTypes)?.Invoke(inst, null) as string ?? "English";
                var words = new Dictionary<string, string>();
                foreach (var l in Instance.All)
                    foreach (var code in new[] { "English", lang })
                        if (l.Languages.TryGetValue(code, out var d)) foreach (var kv in d) words[kv.Key] = kv.Value;
                var add = AccessTools.Method(t, "AddWord", new[] { typeof(string), typeof(string) });
                var map = AccessTools.Field(t, "m_translations")?.GetValue(inst) as Dictionary<string, string>;
                foreach (var kv in words)
                    if (add != null) add.Invoke(inst, new object[] { kv.Key, kv.Value });
                    else if (map != null) map[kv.Key] = kv.Value;
            }
            catch (Exception e) { Debug.LogWarning("[Jotunn] translations not handed to the game: " + e.Message); }
        }
    }

    /// The library's hooks into the game: Harmony postfixes on ObjectDB.Awake / CopyOtherDB,
    /// ZNetScene.Awake, SpawnSystem.Awake (first, before other mods' postfixes) and
    /// Localization.SetupLanguage. Installed when any manager is first touched.
    internal static class Runtime
    {
        private static bool _installed;
        internal static bool VanillaFired;
        private static SpawnSystemList _spawnList;

        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            var h = new Harmony("com.jotunn.jotunn");
            void Post(Type t, string method, string handler, int priority = Priority.Normal)
            {
                var m = t == null ? null : AccessTools.DeclaredMethod(t, method);
                if (m != null) h.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(Runtime), handler)) { priority = priority });
            }
            Post(typeof(ObjectDB), "Awake", nameof(ObjectDBPostfix));
            Post(typeof(ObjectDB), "CopyOtherDB", nameof(ObjectDBPostfix));
            Post(typeof(ZNetScene), "Awake", nameof(ZNetScenePostfix));
            Post(typeof(SpawnSystem), "Awake", nameof(SpawnSystemPostfix), Priority.First);
            Post(AccessTools.TypeByName("Localization"), "SetupLanguage", nameof(LanguagePostfix));
        }

        internal static void Safe(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogError("[Jotunn] handler failed: " + e); }
        }

        internal static void TryFireVanilla()
        {
            if (VanillaFired || !ZNetScene.instance || !ObjectDB.instance) return;
            // VanillaFired is set once and never cleared, so the handlers run a single time per
            // game session, the first time both ObjectDB and ZNetScene are awake. The real Jotunn
            // event fires again on each main menu start, before each new ObjectDB copy, which is
            // why handlers there usually unsubscribe themselves after the first run. Here, a
            // handler added late runs at once (see the add accessor) and is then never called
            // again.
            VanillaFired = true;
            PrefabManager.FireVanilla();
        }

        static void ObjectDBPostfix(ObjectDB __instance)
        {
            foreach (var i in ItemManager.Instance.Items) RegisterItem(__instance, i.ItemPrefab);
            TryFireVanilla();
        }

        static void ZNetScenePostfix(ZNetScene __instance)
        {
            foreach (var p in PrefabManager.Instance.Added.Values.ToList()) RegisterPrefab(__instance, p);
            TryFireVanilla();
            foreach (var c in ItemManager.Instance.Conversions) ApplyConversion(c);
            foreach (var c in CreatureManager.Instance.Creatures) ApplyDrops(c);
        }

        static void SpawnSystemPostfix(SpawnSystem __instance)
        {
            if (_spawnList == null) return;
            if (__instance.m_spawnLists == null) __instance.m_spawnLists = new List<SpawnSystemList>();
            if (!__instance.m_spawnLists.Contains(_spawnList)) __instance.m_spawnLists.Add(_spawnList);
        }

        static void LanguagePostfix() { LocalizationManager.Push(); }

        internal static void RegisterItem(ObjectDB db, GameObject prefab)
        {
            if (db.m_items == null) db.m_items = new List<GameObject>();
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            var byHash = Traverse.Create(db).Field("m_itemByHash").GetValue<Dictionary<int, GameObject>>();
            if (byHash != null) byHash[prefab.name.GetStableHashCode()] = prefab;
        }

        internal static void RegisterPrefab(ZNetScene zs, GameObject prefab)
        {
            if (zs.m_prefabs == null) zs.m_prefabs = new List<GameObject>();
            if (!zs.m_prefabs.Contains(prefab)) zs.m_prefabs.Add(prefab);
            var named = Traverse.Create(zs).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            if (named != null) named[prefab.name.GetStableHashCode()] = prefab;
        }

        /// Puts the conversion on its station prefab once station and both items can be found.
        internal static void ApplyConversion(CustomItemConversion conv)
        {
            var c = conv.Config;
            var station = PrefabManager.Instance.GetPrefab(c.Station)?.GetComponent<CookingStation>();
            var from = PrefabManager.Instance.GetPrefab(c.FromItem)?.GetComponent<ItemDrop>();
            var to = PrefabManager.Instance.GetPrefab(c.ToItem)?.GetComponent<ItemDrop>();
            if (station == null || from == null || to == null) return;
            if (station.m_conversion == null) station.m_conversion = new List<CookingStation.ItemConversion>();
            station.m_conversion.RemoveAll(x => x.m_from != null && x.m_from.gameObject.name == c.FromItem);
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = from, m_to = to, m_cookTime = c.CookTime });
        }

        /// Replaces the prefab's drop table with the configured drops whose items can be found.
        internal static void ApplyDrops(CustomCreature creature)
        {
            var drops = creature.Config.DropConfigs;
            if (drops == null || drops.Length == 0) return;
            var cd = creature.Prefab.GetComponent<CharacterDrop>() ?? creature.Prefab.AddComponent<CharacterDrop>();
            var list = new List<CharacterDrop.Drop>();
            foreach (var d in drops)
            {
                var item = PrefabManager.Instance.GetPrefab(d.Item);
                if (!item) { Debug.LogWarning("[Jotunn] " + creature.Prefab.name + ": drop " + d.Item + " not found (yet)"); continue; }
                list.Add(new CharacterDrop.Drop { m_prefab = item, m_amountMin = d.MinAmount, m_amountMax = d.MaxAmount,
                    m_chance = d.Chance / 100f, m_levelMultiplier = d.LevelMultiplier, m_onePerPlayer = d.OnePerPlayer });
            }
            cd.m_drops = list;
        }

        /// One SpawnData in the library's own SpawnSystemList, which every SpawnSystem (awake now or later) lists.
        internal static void AddSpawn(GameObject prefab, SpawnConfig s)
        {
            if (_spawnList == null)
            {
                var go = new GameObject("JotunnSpawns");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                _spawnList = go.AddComponent<SpawnSystemList>();
                if (_spawnList.m_spawners == null) _spawnList.m_spawners = new List<SpawnSystem.SpawnData>();
            }
            _spawnList.m_spawners.Add(new SpawnSystem.SpawnData
            {
                m_name = s.Name ?? prefab.name, m_enabled = true, m_prefab = prefab,
                m_biome = s.Biome, m_biomeArea = s.BiomeArea,
                m_maxSpawned = s.MaxSpawned, m_spawnInterval = s.SpawnInterval, m_spawnChance = s.SpawnChance,
                m_spawnDistance = s.SpawnDistance, m_groupSizeMin = s.MinGroupSize, m_groupSizeMax = s.MaxGroupSize,
                m_groupRadius = s.GroupRadius, m_minAltitude = s.MinAltitude, m_maxAltitude = s.MaxAltitude,
                m_minTilt = s.MinTilt, m_maxTilt = s.MaxTilt, m_minOceanDepth = s.MinOceanDepth, m_maxOceanDepth = s.MaxOceanDepth,
                m_inForest = s.SpawnInForest, m_outsideForest = s.SpawnOutsideForest,
                m_spawnAtDay = s.SpawnAtDay, m_spawnAtNight = s.SpawnAtNight,
                m_minLevel = s.MinLevel, m_maxLevel = s.MaxLevel, m_groundOffset = s.GroundOffset,
                m_huntPlayer = s.HuntPlayer, m_requiredGlobalKey = s.RequiredGlobalKey ?? ""
            });
            foreach (var ss in UnityEngine.Object.FindObjectsOfType<SpawnSystem>()) SpawnSystemPostfix(ss);
        }
    }
}
