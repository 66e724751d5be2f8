/*
 * A developer item that, while the local player holds it, turns the mouse wheel into a creature
 * selector, shows a stripped preview copy of the selected creature at the aim point, and makes the
 * attack spawn that creature or remove nearby non-tamed creatures. Init installs Harmony patches:
 * ObjectDB postfixes clone an existing staff into the item list with a recipe, a StartAttack
 * prefix takes over the attack, and input and camera postfixes hold the zoom and free the cursor.
 * Tick sets the shared static state (selection index, held flag, edit mode, ghost, tuner values),
 * which OnGui and every patch read. The five editor windows load their working values per creature
 * and biome and write them back through BiomeVariants, VariantSpawner, SpawnBlocker and
 * CreatureGear only when a save or reset button is pressed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    /// Dev/TEST ONLY (off by default). A weapon that spawns any creature: equip the Dev Staff,
    /// SCROLL the mouse wheel to cycle a creature (a transparent ghost previews what will spawn),
    /// LEFT-click to spawn it at your aim. Config-gated; leave it off for release.
    internal static class DevStaff
    {
        /// <summary>
        /// Bound in Init with a default of false; until Init runs it stays null, which On treats as
        /// off.
        /// </summary>
        public static ConfigEntry<bool> Enable;
        /// <summary>
        /// Register, Tick, OnGui and Attack_Pre all check this first, so nothing in this class acts
        /// unless both WorldPlugin.Active and the config entry are true.
        /// </summary>
        private static bool On { get => WorldPlugin.Active && Enable != null && Enable.Value; }

        /// <summary>
        /// Name given to the cloned item prefab; Register looks it up to avoid adding it twice,
        /// Tick and Attack_Pre compare the held weapon's drop prefab name against it, and its
        /// stable hash keys the clone in ObjectDB's hash map.
        /// </summary>
        private const string PrefabId = "DevStaff";
        /// <summary>
        /// A pseudo-entry that List always places last; when selected, the attack calls KillAll
        /// instead of spawning, no ghost is built and only the picker window is drawn.
        /// </summary>
        private const string KillAllTag = "KILL ALL";
        /// <summary>
        /// Tried in this order by Register; the first one ObjectDB can find becomes the source of
        /// the clone, and if none is found no staff is registered.
        /// </summary>
        private static readonly string[] CloneCandidates =
            { "StaffFireball", "StaffIceShards", "StaffShield", "StaffGreenRoots" };
        /// <summary>
        /// Lets Init find this class's private static patch methods by name with GetMethod.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>
        /// Null until the first List call and reset to null by the picker's Refresh button; _sel is
        /// an index into it.
        /// </summary>
        private static List<string> _list;                   // sorted, by biome — cycle in natural order
        /// <summary>
        /// Creature prefab name to the biome of the first spawn-table entry that names it; built by
        /// BuildBiomeMap and read through BiomeOf.
        /// </summary>
        private static Dictionary<string, Heightmap.Biome> _biomeMap;
        /// <summary>
        /// _prefab is cloned once and re-added on every later Register; _holder is its inactive
        /// parent object.
        /// </summary>
        private static GameObject _prefab, _holder;
        /// <summary>
        /// _ghostSel starts at -1 so the first holding Tick, with _sel at 0, sees a mismatch and
        /// builds the ghost.
        /// </summary>
        private static int _sel, _ghostSel = -1;
        /// <summary>
        /// Time.time of the last spawn, used by Attack_Pre to allow at most one spawn per 0.3
        /// seconds.
        /// </summary>
        private static float _lastSpawn;

        private static GameObject _ghost;                                  // translucent preview
        /// <summary>
        /// Keyed by creature prefab name; switching selection only deactivates the old ghost, so
        /// each creature is instantiated at most once while its cached object survives.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _ghostCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Set by each Tick call; CamLock, MouseFree_Post, TakeInput_Post and OnGui do nothing
        /// while it is false.
        /// </summary>
        private static bool _holding;

        // Scroll-zoom fix: while held, pin the camera distance, and let the same scroll wheel
        // cycle creatures instead of zooming.
        private static float _lockDist;
        /// <summary>
        /// Cleared whenever the staff is not held, so the next CamLock captures the camera distance
        /// as it is at that moment instead of reusing an older one.
        /// </summary>
        private static bool _lockSet;
        /// <summary>
        /// Null when the field lookup in Init fails, in which case CamLock leaves the camera
        /// distance alone.
        /// </summary>
        private static AccessTools.FieldRef<GameCamera, float> _camDist;
        /// <summary>
        /// Null when the field lookup fails; Tick then skips the per-call stamina refill.
        /// </summary>
        private static AccessTools.FieldRef<Player, float> _stamRef;
        /// <summary>
        /// Records that this class switched god mode on, so Tick only switches it off again when it
        /// was the one that set it.
        /// </summary>
        private static bool _godSet;

        /// <summary>
        /// Looked up lazily on the first GetBaseHp call and reused afterwards.
        /// </summary>
        private static FieldInfo _hpField;                   // Character.m_health (char)

        // Edit mode — right-click toggles it while the staff is held. In edit mode the ghost
        // becomes a floating show-case you can inspect, and the cursor is freed.
        private static bool _editMode;

        // ---- creature picker (the little 'find the monster' window) ----
        private static string _search = "";
        /// <summary>
        /// Compared against BiomeOrder's band, so only bands 0..7 have a chip; Ocean (8) and
        /// unmapped (9) creatures show only under All.
        /// </summary>
        private static int _filterBiome = -1;        // -1 = all, else 0..7
        /// <summary>
        /// Matched against Source(name) for each list entry during every picker draw.
        /// </summary>
        private static string _filterSrc = "";       // "" = all, "RPG", "Vanilla", or a mod prefix
        private static Vector2 _pickScroll;
        /// <summary>
        /// Filled by List from the sources of all listed creatures plus RPG and Vanilla; it is a
        /// snapshot and is rebuilt only when the list itself is rebuilt.
        /// </summary>
        private static List<string> _sources;        // sorted distinct sources (prefix CACHE)
        /// <summary>
        /// The RESET ALL button is greyed out while this is false and it drops back to false after
        /// a reset.
        /// </summary>
        private static bool _confirmReset;           // must arm before RESET ALL
        /// <summary>
        /// Each window rect is replaced by the value GUILayout.Window returns, which is how dragged
        /// windows keep their position between frames.
        /// </summary>
        private static Rect _winRect = new Rect(20, 60, 340, 420);
        private static Rect _pickRect = new Rect(372, 60, 312, 500);
        /// <summary>
        /// Indexed by BiomeOrder's band 0..9 to print the group headers in the picker.
        /// </summary>
        private static readonly string[] OrderNames =
            { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North", "Ocean", "Other" };

        // ---- tuner state (edited live on the held staff, applied on SAVE) ----
        private static float _tRot;                          // degrees, pinned while holding
        /// <summary>
        /// The whole-creature tint; per-part tints live in _workParts instead.
        /// </summary>
        private static float _tHue, _tSat, _tVal, _tBright;
        private static float _tHp = 0.5f;                    // HP fraction
        private static float _tScale = 1f, _tDmg = 1f;
        /// <summary>
        /// Also passed to PreviewTint, StatReadout, the drop preview and SpawnAtAim; set by the
        /// slider or the keypad keys.
        /// </summary>
        private static int _tStar = 1;                       // star level 1..10 (1 = base)
        /// <summary>
        /// Index 0..7 into Biomes, BiomeNames and HpDefault; every editor window keys its loaded
        /// data on it.
        /// </summary>
        private static int _tBiome;                          // single biome per save
        /// <summary>
        /// Index of the saved variant for the selected creature in the biome the player is standing
        /// in, or -1 when there is none; recomputed on every holding Tick.
        /// </summary>
        private static int _tIdx = -1;
        /// <summary>
        /// The _sel value whose saved values are currently loaded; -99 never equals a list index,
        /// so setting it forces Tick to reload.
        /// </summary>
        private static int _tLoaded = -99;
        private static string _tName = "";
        /// <summary>
        /// Index into ModeLabels: 0 Normal, 1 Elite, 2 Boss.
        /// </summary>
        private static int _tMode;
        private static Vector2 _dropScroll;
        /// <summary>
        /// Working copy of the drop table shown in the drop editor; only SAVE DROPS writes it back.
        /// </summary>
        private static List<BiomeVariants.DropRow> _dropRows = new List<BiomeVariants.DropRow>();
        /// <summary>
        /// Holds "creature:biomeIndex" of the rows in _dropRows; an empty string never matches,
        /// forcing a reload.
        /// </summary>
        private static string _dropsKey = "";
        private static string _newDrop = "";                 // quick-ADD typed prefab
        private static Rect _dropRect = new Rect(700, 60, 344, 540);
        /// <summary>
        /// The eight selectable biomes, in the same order as BiomeNames, HpDefault and BiomeOrder's
        /// bands 0..7, so one index serves all of them.
        /// </summary>
        private static readonly Heightmap.Biome[] Biomes =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };
        private static readonly string[] BiomeNames = { "Mead", "Forest", "Swamp", "Mtn", "Plains", "Mist", "Ash", "DeepN" };
        /// <summary>
        /// Per-part tint overrides being edited, keyed by part name; loaded from the saved variant
        /// and passed to both PreviewTint and AddOrUpdateVariant.
        /// </summary>
        private static readonly Dictionary<string, BiomeVariants.PartTint> _workParts = new Dictionary<string, BiomeVariants.PartTint>();
        /// <summary>
        /// Filled from the ghost's parts each time a creature's values are loaded.
        /// </summary>
        private static List<string> _partList = new List<string>();
        private static string _part = "";                     // selected part name; "" = whole creature (All)
        /// <summary>
        /// Cached only once it is non-empty; _itemDisplay maps each prefab name to its display
        /// name.
        /// </summary>
        private static List<string> _itemList;
        private static Dictionary<string, string> _itemDisplay;
        /// <summary>
        /// Shows or hides the item list in the drop editor.
        /// </summary>
        private static bool _showItemPick;
        private static Vector2 _itemScroll;
        /// <summary>
        /// Shared by the drop and gear item pickers; both clear it when a picker is opened or an
        /// item is picked.
        /// </summary>
        private static string _itemSearch = "";
        private static string _tBreath = "";                  // breath element ("" = a basic ranged spit)
        /// <summary>
        /// Parallel to BreathLabels: the value stored is BreathOpts[i], the button text is
        /// BreathLabels[i].
        /// </summary>
        private static readonly string[] BreathOpts = { "", "melee", "frost", "fire", "poison", "lightning", "rock", "tar" };
        private static readonly string[] BreathLabels = { "none", "melee", "frost", "fire", "poison", "lightng", "rock", "tar" };
        private static int _tStarCap = 10;                    // Elite's max star level
        private static readonly string[] ModeLabels = { "Normal", "Elite", "Boss" };
        /// <summary>
        /// Same "creature:biomeIndex" reload key scheme as _dropsKey, for the spawn editor's
        /// working row.
        /// </summary>
        private static string _spawnKey = "";
        private static VariantSpawner.SpawnRow _spawnRow;
        private static Rect _spawnRect = new Rect(20, 492, 344, 330);
        private static readonly string[] ForestLabels = { "any", "in forest", "outside" };
        private static readonly string[] TimeLabels = { "any", "day", "night" };
        /// <summary>
        /// Parallel to BossNames; index 0 is the empty key meaning no boss gate.
        /// </summary>
        private static readonly string[] BossKeys =
            { "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
                "defeated_goblinking", "defeated_queen", "defeated_fader" };
        private static readonly string[] BossNames =
            { "none", "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader" };
        /// <summary>
        /// HP fraction used for a creature with no saved variant, by biome index, e.g. Swamp (index
        /// 2) starts at 0.6.
        /// </summary>
        private static readonly float[] HpDefault = { 0.45f, 0.5f, 0.6f, 0.6f, 0.7f, 0.55f, 0.7f, 0.6f };
        /// <summary>
        /// Zero means not built yet; AimMask fills it on first use.
        /// </summary>
        private static int _aimMask;
        // Gear editor (humanoids: Fuling/Draugr/Skeleton/Dvergr/Fenring...) — overrides CreatureGear
        private static string _gWeapon = "", _gShield = "", _gHelmet = "", _gChest = "", _gLegs = "";
        /// <summary>
        /// Same reload key scheme as _dropsKey, for the five gear fields.
        /// </summary>
        private static string _gearKey = "";
        private static int _gearSlot = -1;                    // which slot's item-picker is open (-1 = none)
        private static Rect _gearRect = new Rect(1050, 60, 322, 440);
        private static Vector2 _gearScroll;
        /// <summary>
        /// Indexed by the slot number 0..4 that GearSlot and the picker switch in DrawGear also
        /// use.
        /// </summary>
        private static readonly string[] GearSlotNames = { "Weapon", "Shield", "Helmet", "Chest", "Legs" };

        /// <summary>
        /// Binds the config entry, then installs each patch only when its target method is found;
        /// the camera patches sit in their own try so a failure there still leaves spawning
        /// working, and any other failure is logged as a warning.
        /// </summary>
        public static void Init(Harmony h, ConfigFile config)
        {
            Enable = config.Bind("Dev", "DevStaffEnabled", false,
                "DEV/TEST ONLY. Dev Staff spawner: equip it, SCROLL the mouse wheel to cycle creatures (ghost preview at your aim), LEFT-click to spawn. Off by default; turn on and restart to add its free recipe.");
            try
            {
                // A failed lookup is swallowed and leaves _stamRef null.
                try { _stamRef = AccessTools.FieldRefAccess<Player, float>("m_stamina"); } catch { }
                // The same postfix goes on both Awake and CopyOtherDB, so the staff is added again
                // whenever either runs on an ObjectDB.
                HarmonyMethod reg = new HarmonyMethod(typeof(DevStaff).GetMethod("Register", Flags));
                MethodInfo awake = AccessTools.Method(typeof(ObjectDB), "Awake");
                if (awake != null) h.Patch(awake, postfix: reg);
                MethodInfo swap = AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
                if (swap != null) h.Patch(swap, postfix: reg);
                // A prefix, so Attack_Pre can stop the staff's normal attack before it starts.
                MethodInfo atk = AccessTools.Method(typeof(Humanoid), "StartAttack");
                if (atk != null) h.Patch(atk, prefix: new HarmonyMethod(typeof(DevStaff).GetMethod("Attack_Pre", Flags)));

                // Postfix that can overwrite TakeInput's result while edit mode is on.
                MethodInfo input = AccessTools.Method(typeof(Player), "TakeInput");
                if (input != null) h.Patch(input, postfix: new HarmonyMethod(typeof(DevStaff).GetMethod("TakeInput_Post", Flags)));
                // Pin camera distance while the staff is held, so the scroll wheel cycles creatures.
                try
                {
                    // Direct access to the camera's private distance field, read and written by
                    // CamLock.
                    _camDist = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
                    MethodInfo uc = AccessTools.Method(typeof(GameCamera), "UpdateCamera");
                    if (uc != null) h.Patch(uc, postfix: new HarmonyMethod(typeof(DevStaff).GetMethod("CamLock", Flags)));
                    // The game re-locks the cursor every frame while playing; in edit mode, stop
                    // it after UpdateMouseCapture so you can click the panels.
                    MethodInfo um = AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture");
                    if (um != null) h.Patch(um, postfix: new HarmonyMethod(typeof(DevStaff).GetMethod("MouseFree_Post", Flags)));
                }
                catch { }
                // Reached only when nothing above threw; otherwise the catch logs the failure
                // instead.
                WorldPlugin.Log?.LogInfo("[devstaff] initialized.");
            }
            catch (Exception e) { WorldPlugin.Log?.LogWarning("[devstaff] init failed: " + e.Message); }
        }

        /// Register a cloned staff into ObjectDB.
        private static void Register(ObjectDB __instance)
        {
            try
            {
                // Waits until the database actually holds items (checked through a known item),
                // then skips if the staff is already present in this instance.
                if (!On || __instance?.m_items == null || __instance.GetItemPrefab("Wood") == null) return;
                if (__instance.GetItemPrefab(PrefabId) != null) return; // already registered

                // The clone is built once; later calls for another ObjectDB reuse the same object.
                if (_prefab == null)
                {
                    GameObject src = null;
                    // Takes the first candidate that exists in this database.
                    foreach (string n in CloneCandidates) { src = __instance.GetItemPrefab(n); if (src != null) break; }
                    if (src == null) { WorldPlugin.Log?.LogWarning("[devstaff] no staff to clone from."); return; }

                    if (_holder == null)
                    {
                        // A child of an inactive object is not active in the hierarchy, so the
                        // clone's components do not run; DontDestroyOnLoad keeps the holder, and
                        // so the clone, across scene loads.
                        _holder = new GameObject("RPG_DevStaffHolder");
                        UnityEngine.Object.DontDestroyOnLoad(_holder);
                        _holder.SetActive(false);               // clones not yet in the ZNetScene
                    }
                    // Copies the source staff, then renames it so its name matches PrefabId for
                    // every later lookup.
                    _prefab = UnityEngine.Object.Instantiate(src, _holder.transform);
                    _prefab.name = PrefabId;
                    // The edits below change only the clone's name, description, durability use
                    // and the resource costs of its attack.
                    ItemDrop.ItemData.SharedData sh = _prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                    sh.m_name = "Dev Staff";
                    sh.m_description = "SCROLL the mouse wheel to cycle creatures (ghost preview at your aim). LEFT-click: spawn it. (dev/test)";
                    sh.m_useDurability = false;
                    // zero the cast's resource cost so it fires as often as you like.
                    sh.m_attack.m_attackEitr = 0f;
                    sh.m_attack.m_attackStamina = 0f;
                    sh.m_attack.m_attackHealth = 0f;
                }

                // Besides the item list, the private m_itemByHash map gets the clone under the
                // name's stable hash so lookups by hash also find it.
                __instance.m_items.Add(_prefab);
                var byHash = Traverse.Create(__instance).Field("m_itemByHash").GetValue<Dictionary<int, GameObject>>();
                if (byHash != null) byHash[PrefabId.GetStableHashCode()] = _prefab;

                // a free instant recipe so it's obtainable.
                if (__instance.m_recipes != null && __instance.m_recipes.FindIndex(r => r != null && r.name == "Recipe_DevStaff") < 0)
                {
                    // No crafting station and an empty requirement array: the recipe needs no
                    // bench and no materials.
                    Recipe r = ScriptableObject.CreateInstance<Recipe>();
                    r.name = "Recipe_DevStaff";
                    r.m_item = _prefab.GetComponent<ItemDrop>();
                    r.m_amount = 1;
                    r.m_enabled = true;
                    r.m_craftingStation = null;
                    r.m_resources = new Piece.Requirement[0];
                    __instance.m_recipes.Add(r);
                }
            }
            catch (Exception e) { WorldPlugin.Log?.LogWarning("[devstaff] register failed: " + e.Message); }
        }

        /// All spawnable creature prefab names (non-player characters), sorted once.
        private static List<string> List()
        {
            // Returns the cache when present; the biome map must exist before sorting, because the
            // comparer reads it.
            if (_list != null) return _list;
            BuildBiomeMap();
            List<string> l = new List<string>();
            // Takes every prefab carrying a non-player Character component.
            if (ZNetScene.instance != null)
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                {
                    if (p == null) continue;
                    Character c = p.GetComponent<Character>();
                    if (c == null || c.IsPlayer()) continue;
                    l.Add(p.name);
                }
            // With no creatures found (scene not ready), a fresh KILL ALL-only list is returned
            // without caching it or building _sources, so the next call tries again.
            if (l.Count == 0) { return new List<string> { KillAllTag }; }
            // sorted BY BIOME so scroll cycling walks each biome's creatures together, easy
            // creatures first (meadows ... deep north) within its band.
            l.Sort((a, b) =>
            {
                // E.g. a Meadows creature (band 0) sorts before a Swamp one (band 2); two in the
                // same band compare by name ignoring case.
                int oa = BiomeOrder(BiomeOf(a)), ob = BiomeOrder(BiomeOf(b));
                return oa != ob ? oa.CompareTo(ob) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            });
            // cache the filter sources (RPG/Vanilla/prefixes) and append KILL ALL at the end
            HashSet<string> srcs = new HashSet<string>();
            // Source is evaluated once per name here, so the chip set reflects the variant config
            // at build time.
            foreach (string nm in l) srcs.Add(Source(nm));
            srcs.Add("RPG"); srcs.Add("Vanilla");
            _sources = new List<string>(srcs);
            _sources.Sort();
            // Appended after sorting, so KILL ALL is always the last entry and the wheel reaches
            // it by wrapping.
            l.Add(KillAllTag);
            _list = l;
            return _list;
        }

        /// <summary>
        /// The clamp keeps an old _sel inside the list after a rebuild, though it may then name a
        /// different creature.
        /// </summary>
        private static string Sel() { List<string> l = List(); return l.Count == 0 ? KillAllTag : l[Mathf.Clamp(_sel, 0, l.Count - 1)]; }

        /// Biome of a creature, via the game's spawn tables (cached map; first biome wins).
        private static Heightmap.Biome BiomeOf(string name) => _biomeMap != null && _biomeMap.TryGetValue(name, out Heightmap.Biome b) ? b : Heightmap.Biome.None;

        /// RPG if it runs with our variant config; else a known vanilla prefix (Lox/Boar/Wolf/
        /// Deer...); else the name's own prefix characters (modded packs carry their pack name).
        private static string Source(string name)
        {
            // A creature with any saved variant counts as RPG; otherwise a prefix of 1 to 5
            // characters before the first underscore becomes the source unless it is one of the
            // vanilla hints, e.g. "Xyz_Wolf" gives "Xyz", "Lox_Calf" gives "Vanilla", and
            // "Greydwarf_Elite" (underscore at 9) gives "Vanilla".
            if (BiomeVariants.HasAnyVariant(name)) return "RPG";
            int u = name.IndexOf('_');
            if (u > 0 && u <= 5)
            {
                string pre = name.Substring(0, u);
                if (!VanillaPrefixHints.Contains(pre)) return pre;
            }
            return "Vanilla";
        }

        /// <summary>
        /// Prefixes that look like a pack name but belong to base creatures; compared ignoring
        /// case.
        /// </summary>
        private static readonly HashSet<string> VanillaPrefixHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Lox", "Boar", "Wolf", "Deer", "Hen", "Neck", "Hare", "gd", "Bjorn" };

        /// <summary>
        /// Biome is a flag value, so the first matching bit in this order wins: an entry covering
        /// Meadows and Black Forest sorts as band 0.
        /// </summary>
        private static int BiomeOrder(Heightmap.Biome b)
        {
            if ((b & Heightmap.Biome.Meadows) != 0) return 0;
            if ((b & Heightmap.Biome.BlackForest) != 0) return 1;
            if ((b & Heightmap.Biome.Swamp) != 0) return 2;
            if ((b & Heightmap.Biome.Mountain) != 0) return 3;
            if ((b & Heightmap.Biome.Plains) != 0) return 4;
            if ((b & Heightmap.Biome.Mistlands) != 0) return 5;
            if ((b & Heightmap.Biome.AshLands) != 0) return 6;
            if ((b & Heightmap.Biome.DeepNorth) != 0) return 7;
            if ((b & Heightmap.Biome.Ocean) != 0) return 8;
            return 9;                                             // None sinks last
        }

        private static void BuildBiomeMap()
        {
            // Built at most once per cache; if no SpawnSystem is found the map stays empty but
            // non-null, so every creature sorts as band 9 until Refresh clears it.
            if (_biomeMap != null) return;
            _biomeMap = new Dictionary<string, Heightmap.Biome>();
            try
            {
                // The first spawn entry seen for a prefab decides its biome; later entries for the
                // same prefab are ignored.
                SpawnSystem ss = UnityEngine.Object.FindObjectOfType<SpawnSystem>();
                if (ss == null || ss.m_spawnLists == null) return;
                foreach (var list in ss.m_spawnLists)
                {
                    if (list == null || list.m_spawners == null) continue;
                    foreach (var s in list.m_spawners)
                        if (s != null && s.m_prefab != null && !_biomeMap.ContainsKey(s.m_prefab.name))
                            _biomeMap[s.m_prefab.name] = s.m_biome;
                }
            }
            catch (Exception e) { WorldPlugin.Log?.LogWarning("[devstaff] biome map failed: " + e.Message); }
        }

        /// Local player holds a Dev Staff → scroll-cycle, god mode, ghost preview, editor state.
        public static void Tick()
        {
            // Any exception is swallowed, so a failure skips the rest of that call silently.
            try
            {
                if (!On) return;
                Player p = Player.m_localPlayer;
                bool holding = false;
                if (p != null)
                {
                    ItemDrop.ItemData wpn = p.GetCurrentWeapon();
                    // The staff is recognised by the held weapon's drop prefab name, not by item
                    // data.
                    holding = wpn?.m_dropPrefab != null && wpn.m_dropPrefab.name == PrefabId;
                }
                // Not holding: clear the held flag, camera lock and edit mode, hide the ghost, and
                // undo god mode only if this class had set it.
                if (!holding) { _holding = false; _lockSet = false; _editMode = false; if (_ghost != null) _ghost.SetActive(false); if (_godSet && Player.m_localPlayer != null) { Player.m_localPlayer.SetGodMode(false); _godSet = false; } return; }

                _holding = true;
                // God mode is set once per holding stretch; _godSet stops it from being re-applied
                // every call.
                if (!_godSet) { p.SetGodMode(true); _godSet = true; }   // self-immune while testing
                // Refilled to the maximum on every call while holding.
                if (_stamRef != null) _stamRef(p) = p.GetMaxStamina();  // never out of stamina → can keep clicking

                // right-click = toggle edit mode (freed cursor)
                if (Input.GetMouseButtonDown(1)) _editMode = !_editMode;
                // The game's own cursor handling can re-lock it, which is why CamLock and
                // MouseFree_Post repeat this step.
                if (_editMode) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }

                // The wheel only cycles outside edit mode, where it would otherwise scroll nothing
                // useful on the panels.
                float wheel = Input.mouseScrollDelta.y;
                if (!_editMode && Mathf.Abs(wheel) > 0.01f)
                {
                    // Steps one entry per scroll notch and wraps both ways: with 5 entries,
                    // scrolling down from 0 gives ((0-1)%5+5)%5 = 4, and scrolling up from 4 gives
                    // 0.
                    _sel = ((_sel + (wheel > 0 ? 1 : -1)) % List().Count + List().Count) % List().Count;
                    p.Message(MessageHud.MessageType.Center, "Dev Staff → " + Sel());
                }

                // ---- ghost preview: rebuild when the selection changes ----
                if (_ghostSel != _sel || _ghost == null)   // also after a world reload destroyed it
                {
                    // The old ghost is only hidden; it stays in the cache for reuse.
                    if (_ghost != null) _ghost.SetActive(false);
                    _ghost = GetGhost(Sel());
                    _ghostSel = _sel;
                }
                Camera cam = Camera.main;
                // KILL ALL or a ghost that could not be built yields null here, so the loading and
                // tint steps below are skipped for it.
                if (cam == null || _ghost == null) return;
                _ghost.SetActive(true);
                if (_editMode)
                {
                    // show-case in front of you, turned by the Rotate slider
                    _ghost.transform.position = cam.transform.position + cam.transform.forward * 4.5f - Vector3.up * 0.6f;
                    _ghost.transform.rotation = Quaternion.Euler(0f, _tRot, 0f);
                }
                else
                {
                    // Aims up to 100 m with the creature-excluding mask; a hit places the ghost
                    // 0.1 m above the surface, a miss places it 12 m along the view.
                    Vector3 ghostAt = Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit gh, 100f, AimMask(), QueryTriggerInteraction.Ignore)
                        ? gh.point + Vector3.up * 0.1f : cam.transform.position + cam.transform.forward * 12f;
                    _ghost.transform.position = ghostAt;
                    // The view direction is flattened to the ground plane; when looking almost
                    // straight up or down it is near zero and the rotation is left unchanged.
                    Vector3 ff = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
                    if (ff.sqrMagnitude > 1e-3f) _ghost.transform.rotation = Quaternion.LookRotation(ff);  // faces where you look
                }

                // ---- load this creature's saved values for the biome you're standing in ----
                Heightmap.Biome bio = Heightmap.FindBiome(p.transform.position);
                // The editor opens on the variant for the biome under the player, not the biome
                // chip.
                _tIdx = Sel() == KillAllTag ? -1 : BiomeVariants.FindVariantIndex(Sel(), bio);
                if (_sel != _tLoaded)
                {
                    // Defaults to index 0 when the current biome is not one of the eight, e.g.
                    // Ocean.
                    _tBiome = 0;                                       // load = your CURRENT biome; re-aim to pick another
                    for (int bi = 0; bi < Biomes.Length; bi++) if (Biomes[bi] == bio) _tBiome = bi;
                    if (_tIdx >= 0) BiomeVariants.GetVariant(_tIdx, out _tHue, out _tSat, out _tVal, out _tBright, out _tScale, out _tHp, out _tDmg, out _tName);
                    else { _tHue = _tSat = _tVal = 0f; _tBright = 0.05f; _tScale = 1f; _tHp = HpDefault[_tBiome]; _tDmg = 1f; _tName = Sel() == KillAllTag ? "" : Sel() + " Variant"; }
                    _tBreath = _tIdx >= 0 ? BiomeVariants.GetVariantBreath(_tIdx) : "";
                    // Unsaved creatures load as Normal with a star cap of 10.
                    if (_tIdx >= 0) { BiomeVariants.GetVariantMode(_tIdx, out _tMode, out _tStarCap); }
                    else { _tMode = 0; _tStarCap = 10; }
                    _workParts.Clear();
                    if (_tIdx >= 0) foreach (var kv in BiomeVariants.GetVariantParts(_tIdx)) _workParts[kv.Key] = kv.Value;
                    // Part names come from the ghost, so the part list matches what the preview
                    // shows.
                    _partList = BiomeVariants.PartNames(_ghost);
                    _part = "";
                    // Marks this selection as loaded; the values above are not re-read until _sel
                    // changes or something sets _tLoaded to -99.
                    _tLoaded = _sel;
                }

                // star tier 1..10 by keypad keys (1-9, 0 = 10)
                for (int n = 1; n <= 9; n++) if (Input.GetKeyDown((KeyCode)((int)KeyCode.Keypad0 + n))) _tStar = n;
                if (Input.GetKeyDown(KeyCode.Keypad0)) _tStar = 10;

                // The ghost is re-tinted on every call, so slider changes show at once without
                // saving.
                if (Sel() != KillAllTag) BiomeVariants.PreviewTint(_ghost, _tHue, _tSat, _tVal, _tBright, _tScale, _tStar, _workParts);
            }
            catch { }
        }

        // ---------------------------------------------------------------- preview ghost

        private static GameObject MakeGhost(string creature)
        {
            try
            {
                // Returns null when the creature prefab is unknown; GetGhost then does not cache
                // it.
                GameObject src = ZNetScene.instance?.GetPrefab(creature);
                if (src == null) return null;
                // The prefab is inactive while it is copied, so no component of the copy wakes
                // (and registers a network object) before it is removed; the copy is reactivated
                // at the end.
                bool wasActive = src.activeSelf;
                src.SetActive(false);
                GameObject g;
                try { g = UnityEngine.Object.Instantiate(src); }
                finally { src.SetActive(wasActive); }
                g.name = "DevStaffGhost";
                g.SetActive(false);
                // Strip the clone's behaviours; Character goes last, after everything else.
                List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
                // Every behaviour is destroyed, with Character components collected and destroyed
                // only after all the others.
                foreach (MonoBehaviour b in g.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (b == null) continue;
                    if (b is Character) behaviours.Add(b);                       // deferred
                    else { try { UnityEngine.Object.DestroyImmediate(b); } catch { } }
                }
                foreach (MonoBehaviour b in behaviours) { try { UnityEngine.Object.DestroyImmediate(b); } catch { } }
                // Removing colliders and rigidbodies leaves the ghost with no physics presence, so
                // it neither blocks the aim ray nor falls.
                foreach (Collider c in g.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (Rigidbody rb in g.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                g.SetActive(true);
                return g;
            }
            catch { return null; }
        }

        /// Ghost for the current selection, built once per creature and reused for the session.
        private static GameObject GetGhost(string creature)
        {
            // KILL ALL has no ghost.
            if (creature == KillAllTag) return null;
            // Unity's null check also catches a cached ghost that has been destroyed, so it is
            // rebuilt rather than returned.
            if (!_ghostCache.TryGetValue(creature, out GameObject g) || g == null)
            {
                g = MakeGhost(creature);
                if (g != null) _ghostCache[creature] = g;
            }
            return g;
        }

        // ---------------------------------------------------------------- edit mode

        /// Keep the camera distance frozen while the staff is held, so UpdateCamera's
        /// scroll-driven zoom has nothing to work with (the scroll cycles creatures instead).
        private static void CamLock(GameCamera __instance)
        {
            // Exceptions are swallowed so the camera update is never interrupted.
            try
            {
                if (!_holding) return;
                // Repeated here because UpdateCamera can run after UpdateMouseCapture in a frame.
                if (_editMode) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }  // UpdateCamera may run after UpdateMouseCapture
                if (_camDist == null || __instance == null) return;
                // The first call after the staff is picked up records the current distance; every
                // call then writes it back, undoing any scroll zoom made in UpdateCamera.
                if (!_lockSet) { _lockDist = _camDist(__instance); _lockSet = true; }
                _camDist(__instance) = _lockDist;
            }
            catch { }
        }

        /// Release the cursor after the game's own UpdateMouseCapture runs this frame.
        private static void MouseFree_Post()
        {
            // Runs after the game's own capture logic each frame so the freed cursor wins.
            if (_holding && _editMode) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        }

        public static void OnGui()
        {
            try
            {
                // Nothing is drawn while the staff is not held.
                if (!On || !_holding) return;
                string sel = Sel() == KillAllTag ? "KILL ALL" : Sel();
                if (!_editMode)
                {
                    // Outside edit mode only a one-line hint is shown.
                    GUI.Label(new Rect(16, 58, 420, 24), "Dev Staff: scroll=cycle, L-click=spawn, R-click=EDIT  [" + sel + "]");
                    return;
                }
                // Each window has its own fixed id so IMGUI keeps track of it between frames; only
                // the picker is shown while KILL ALL is selected.
                _pickRect = GUILayout.Window(918274, _pickRect, DrawPicker, "Creatures — click to pick");
                if (Sel() != KillAllTag)
                {
                    _winRect = GUILayout.Window(918273, _winRect, DrawTuner, "Beast Editor — " + Sel());
                    _dropRect = GUILayout.Window(918275, _dropRect, DrawDrops, "Drop Editor — " + Sel());
                    _spawnRect = GUILayout.Window(918276, _spawnRect, DrawSpawn, "Spawn Editor — " + Sel());
                    _gearRect = GUILayout.Window(918277, _gearRect, DrawGear, "Gear Editor — " + Sel());
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------- tuner UI

        private static void DrawTuner(int id)
        {
            // Window function for the beast editor; it edits the _t fields in memory and persists
            // them only through the SAVE and reset buttons.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", GUILayout.Width(46));
            _tName = GUILayout.TextField(_tName ?? "", GUILayout.Width(250));
            GUILayout.EndHorizontal();
            GUILayout.Label("Biome (one at a time, for balance):");
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Biomes.Length; i++)
            {
                bool on = _tBiome == i;
                // Radio pattern used throughout: clicking an unselected toggle selects it,
                // clicking the selected one changes nothing, so exactly one biome is always
                // chosen.
                if (GUILayout.Toggle(on, BiomeNames[i], GUILayout.Width(74)) && !on) _tBiome = i;
                // Breaks the eight chips into two rows of four.
                if (i == 3) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Quick build:", GUILayout.Width(82));
            if (GUILayout.Button("Low")) QuickBuild(0);
            if (GUILayout.Button("Medium")) QuickBuild(1);
            if (GUILayout.Button("High")) QuickBuild(2);
            GUILayout.EndHorizontal();
            // Rotation only turns the edit-mode show-case; it is not saved.
            _tRot = Row("Rotate", _tRot, 0f, 360f);
            // The slider returns a float, rounded to a whole star tier 1..10.
            _tStar = Mathf.RoundToInt(Row("Star tier ★", _tStar, 1f, 10f));
            GUILayout.Label(StatReadout());

            GUILayout.Label("Recolor part (each mesh separately):");
            GUILayout.BeginHorizontal();
            // "All" means the colour sliders below edit the whole-creature tint.
            if (GUILayout.Toggle(_part == "", "All", GUILayout.Width(70)) && _part != "") _part = "";
            int shown = 0;
            foreach (string pn in _partList)
            {
                bool on = _part == pn;
                // Parts that already have an override are prefixed with "* "; three toggles per
                // row.
                if (GUILayout.Toggle(on, (_workParts.ContainsKey(pn) ? "* " : "") + pn, GUILayout.Width(118)) && !on) _part = pn;
                if (++shown % 3 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
            bool part = _part != "";
            if (part && GUILayout.Button("<-- reset '" + _part + "' to the base color"))
                { _workParts.Remove(_part); _part = ""; part = false; }   // drop its override so the next paint re-seeds at the base
            BiomeVariants.PartTint pt = part ? GetWorkPart(_part) : null;
            // With a part selected, the three colour sliders show and edit that part's tint;
            // otherwise they edit the whole creature's.
            float hue = part ? pt.hue : _tHue, sat = part ? pt.sat : _tSat, val = part ? pt.val : _tVal;
            hue = Row("Hue", hue, -1f, 1f); sat = Row("Saturation", sat, -1f, 1f); val = Row("Value", val, -1f, 1f);
            if (part) { pt.hue = hue; pt.sat = sat; pt.val = val; } else { _tHue = hue; _tSat = sat; _tVal = val; }
            if (part)
            {
                // Glow colour and strength are only offered per part and only while emission is on
                // for it.
                pt.emit = GUILayout.Toggle(pt.emit, "Emit / glow this part");
                if (pt.emit)
                {
                    pt.emColor.r = Row("  glow R", pt.emColor.r, 0f, 1f);
                    pt.emColor.g = Row("  glow G", pt.emColor.g, 0f, 1f);
                    pt.emColor.b = Row("  glow B", pt.emColor.b, 0f, 1f);
                    pt.emStr = Row("  glow strength", pt.emStr, 0f, 6f);
                }
            }
            // Slider ranges bound what can be saved from this window, e.g. scale 0.2..2 and damage
            // multiplier 0.05..5.
            _tBright = Row("Emission/star (all)", _tBright, 0f, 0.3f);
            _tScale = Row("Scale", _tScale, 0.2f, 2f);
            _tHp = Row("HP fraction", _tHp, 0.1f, 2f);
            _tDmg = Row("Damage x", _tDmg, 0.05f, 5f);
            GUILayout.Label("Breath / ranged element (melee = no ranged breath):");
            GUILayout.BeginHorizontal();
            for (int i = 0; i < BreathOpts.Length; i++)
            {
                bool on = _tBreath == BreathOpts[i];
                // Same radio pattern; the stored value is the BreathOpts entry, so "none" saves an
                // empty string.
                if (GUILayout.Toggle(on, BreathLabels[i], GUILayout.Width(64)) && !on) _tBreath = BreathOpts[i];
                if (i == 3) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("(breath fires its element's matching shot automatically)");
            GUILayout.Label("Type:  (Elite = capped stars, Boss = boss healthbar, no stars)");
            GUILayout.BeginHorizontal();
            for (int i = 0; i < ModeLabels.Length; i++)
            {
                bool on = _tMode == i;
                if (GUILayout.Toggle(on, ModeLabels[i], GUILayout.Width(80)) && !on) _tMode = i;
            }
            GUILayout.EndHorizontal();
            // The star cap is only editable in Elite mode, but the current value is saved in every
            // mode.
            if (_tMode == 1) _tStarCap = Mathf.RoundToInt(Row("Elite star cap", _tStarCap, 1f, 10f));
            if (GUILayout.Button("SAVE  ->  " + BiomeNames[_tBiome]))
            {
                // Saves to the biome chosen by the chips, which can differ from the biome the
                // player is standing in.
                BiomeVariants.AddOrUpdateVariant(Sel(), Biomes[_tBiome], _tName, _tHue, _tSat, _tVal, _tBright,
                    _tScale, _tHp, _tDmg, _tBreath, BiomeVariants.GetVariantProjectile(BiomeVariants.FindVariantIndex(Sel(), Biomes[_tBiome])), _tMode, _tStarCap, _workParts);
                BiomeVariants.SaveConfig();
                // Tick then reloads from the player's current biome, so after saving to another
                // biome the sliders show the current biome's values again.
                _tLoaded = -99;   // reload saved values (captures any per-part colours you recoloured)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Saved '" + _tName + "' -> " + BiomeNames[_tBiome]);
            }
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // One button resets only the chosen biome, the other all biomes.
            if (GUILayout.Button("Reset → vanilla (" + BiomeNames[_tBiome] + ")")) ResetCreature(false);
            if (GUILayout.Button("Reset → vanilla (all biomes)")) ResetCreature(true);
            GUILayout.EndHorizontal();
            // With no rect given, the whole window area can be dragged.
            GUI.DragWindow();
        }

        /// Make every editor re-read its state on the next draw.
        private static void InvalidateEditors()
        {
            // -99 makes Tick reload the tuner, and empty keys never match "creature:index", so
            // each window reloads on its next draw.
            _tLoaded = -99; _dropsKey = ""; _gearKey = ""; _spawnKey = "";
        }

        /// Drop every config/setting trace of the current creature: its beast rows, its gear and
        /// its spawn controls.
        private static void ResetCreature(bool allBiomes)
        {
            // Clears the beast variants, the spawn row, any spawn block and the gear for the
            // selected creature, in one biome or in all eight.
            string cr = Sel();
            if (cr == KillAllTag) return;                                   // KILL ALL selected — nothing to reset
            BiomeVariants.ResetCreature(cr, Biomes[_tBiome], allBiomes);
            VariantSpawner.RemoveRow(cr, Biomes[_tBiome], allBiomes);
            SpawnBlocker.ClearCreature(cr, allBiomes);                       // any 'disabled' block
            // Gear is reset by saving empty strings into every slot.
            if (allBiomes) foreach (Heightmap.Biome b in Biomes) CreatureGear.SetVariantGear(cr, b, "", "", "", "", "");
            else CreatureGear.SetVariantGear(cr, Biomes[_tBiome], "", "", "", "", "");
            InvalidateEditors();                                             // pickers re-read the now-empty state
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Reset " + cr + (allBiomes ? " (all biomes)" : " in " + BiomeNames[_tBiome]) + " to vanilla");
        }

        private static BiomeVariants.PartTint GetWorkPart(string key)
        {
            // Returns the existing override for the part or creates one.
            if (!_workParts.TryGetValue(key, out BiomeVariants.PartTint t))
            {
                // first edit of a part: seed its hue/sat/val from the CURRENT overall tint so the
                // rest of the creature keeps that shade, rather than snapping to zero.
                t = new BiomeVariants.PartTint { hue = _tHue, sat = _tSat, val = _tVal, emit = false, emColor = Color.white, emStr = 1.5f };
                _workParts[key] = t;
            }
            return t;
        }

        private static void DrawPicker(int id)
        {
            // Called first so _sources exists before the source chips are drawn.
            List();
            GUILayout.BeginHorizontal();
            // Clears all three caches; _sel is set to the same creature's place in the rebuilt
            // list, so the ghost and the loaded editor values still belong to it.
            if (GUILayout.Button("Refresh list", GUILayout.Width(96))) { string cur = Sel(); _list = null; _biomeMap = null; _sources = null; _sel = Mathf.Max(0, List().IndexOf(cur)); }
            _confirmReset = GUILayout.Toggle(_confirmReset, "arm", GUILayout.Width(48));
            // Greys out the reset button until "arm" is ticked.
            GUI.enabled = _confirmReset;
            if (GUILayout.Button("RESET ALL -> VANILLA"))
            {
                // Clears all saved data of every kind; the armed flag drops back immediately so
                // each reset needs a fresh arm.
                BiomeVariants.ClearAll();
                VariantSpawner.ClearAll();
                SpawnBlocker.ClearAll();
                CreatureGear.ClearAllVariantGear();
                _confirmReset = false;
                InvalidateEditors();
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "ALL beasts reset to vanilla (reload world to clear live ones)");
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            // filter: name search + biome chips (the BIOME-SORTED list is filterable)
            GUILayout.BeginHorizontal();
            GUILayout.Label("Find", GUILayout.Width(32));
            _search = GUILayout.TextField(_search ?? "", GUILayout.Width(180));
            if (GUILayout.Button("X", GUILayout.Width(24))) _search = "";
            GUILayout.EndHorizontal();
            GUILayout.Label("Biome:");
            GUILayout.BeginHorizontal();
            // Radio chips for the biome filter; -1 means no biome filter.
            if (GUILayout.Toggle(_filterBiome < 0, "All", GUILayout.Width(46)) && _filterBiome >= 0) _filterBiome = -1;
            for (int i = 0; i < BiomeNames.Length; i++)
            {
                bool on = _filterBiome == i;
                if (GUILayout.Toggle(on, BiomeNames[i], GUILayout.Width(56)) && !on) _filterBiome = i;
                // Breaks the eight chips into rows of 3, 3 and 2.
                if (i == 2 || i == 5) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();

            // SOURCE filter — RPG vs Vanilla vs specific mods
            GUILayout.Label("Source:");
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(_filterSrc == "", "All", GUILayout.Width(46)) && _filterSrc != "") _filterSrc = "";
            int shown = 0;
            // After a Refresh click _sources is null for that draw, so no source chips appear
            // until the next frame.
            if (_sources != null) foreach (string src in _sources)
            {
                bool on = _filterSrc == src;
                if (GUILayout.Toggle(on, src, GUILayout.Width(72)) && !on) _filterSrc = src;
                if (++shown % 3 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();

            _pickScroll = GUILayout.BeginScrollView(_pickScroll);
            List<string> l = List();
            int lastBand = -1;
            for (int i = 0; i < l.Count; i++)
            {
                string name = l[i];
                // KILL ALL bypasses all three filters and is always listed.
                if (name != KillAllTag)
                {
                    // Name search is a case-insensitive substring match.
                    if (!string.IsNullOrEmpty(_search) && name.IndexOf(_search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    int band = BiomeOrder(BiomeOf(name));
                    if (_filterBiome >= 0 && band != _filterBiome) continue;
                    if (!string.IsNullOrEmpty(_filterSrc) && Source(name) != _filterSrc) continue;
                    // The list is sorted by band, so each band header appears once, just before
                    // the first visible creature of that band.
                    if (band != lastBand) { GUILayout.Label("-- " + OrderNames[Mathf.Clamp(band, 0, OrderNames.Length - 1)] + " --"); lastBand = band; }
                }
                // Picking a creature changes _sel, so the next Tick rebuilds the ghost and reloads
                // the tuner.
                if (GUILayout.Button((i == _sel ? "> " : "") + name)) { _sel = i; _tLoaded = -99; }
            }
            GUILayout.EndScrollView();
            // Only the top 18-pixel strip drags the window, leaving clicks in the body for the
            // controls.
            GUI.DragWindow(new Rect(0, 0, 100000, 18));
        }

        // ---------------------------------------------------------------- edit mode plumbing

        /// In edit mode, block the player's own input so clicks go to the panels.
        private static void TakeInput_Post(ref bool __result)
        {
            // A false result blocks the player's own input handling while edit mode is on.
            if (_editMode && _holding) __result = false;   // edit mode: clicks are free for the panels
        }

        /// <summary>
        /// Draws one labelled slider row with the value shown to two decimals and returns the
        /// possibly moved value.
        /// </summary>
        private static float Row(string label, float v, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + " " + v.ToString("0.00"), GUILayout.Width(120));
            v = GUILayout.HorizontalSlider(v, min, max);
            GUILayout.EndHorizontal();
            return v;
        }

        private static int RowI(string label, int v, int min, int max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + " " + v.ToString(), GUILayout.Width(120));
            // Integer variant: the slider's float result is rounded to the nearest int.
            v = Mathf.RoundToInt(GUILayout.HorizontalSlider(v, min, max));
            GUILayout.EndHorizontal();
            return v;
        }

        /// Live stat readout of the edited beast.
        private static string StatReadout()
        {
            // Computes a readout from the tuner values; e.g. base HP 200 at ★2 with fraction 0.5
            // in Swamp (band 3, 0.15 per tier) gives 200 × 3 × 0.5 × 1.3 = 390, then times the
            // size factor from ScaleStat.
            float baseHp = GetBaseHp(Sel());
            int band = _tBiome + 1;
            // Falls back to 0.15 per biome tier when the config entry is not available.
            float perBiome = BiomeVariants.HpPerBiomeTier != null ? BiomeVariants.HpPerBiomeTier.Value : 0.15f;
            float biomeTier = 1f + Mathf.Max(0, band - 1) * perBiome;
            // A fraction of 0 or less is treated as 1.
            float frac = _tHp > 0f ? _tHp : 1f;
            float sizeMul = BiomeVariants.ScaleStat(_tScale);
            float hp = baseHp * (_tStar + 1) * frac * biomeTier * sizeMul;
            // Emission grows by _tBright per star above 1, e.g. value 0.1 with 0.05 at ★3 gives
            // 0.2.
            float glow = _tVal + Mathf.Max(0, _tStar - 1) * _tBright;
            // Move speed is the inverse of scale clamped to 0.5..1.8: scale 2 gives 0.5, scale 0.4
            // would give 2.5 and is clamped to 1.8.
            float move = Mathf.Clamp(1f / Mathf.Max(0.01f, _tScale), 0.5f, 1.8f);
            return "★" + _tStar + "  HP " + Mathf.RoundToInt(hp) + "  (base " + Mathf.RoundToInt(baseHp) + " ×" + (_tStar + 1)
                + " lvl ×" + frac.ToString("0.0#") + " frac ×" + biomeTier.ToString("0.0#") + " biome ×" + sizeMul.ToString("0.0#") + " size)\n"
                + "damage ×" + (_tDmg * sizeMul).ToString("0.0#") + "  (knob " + _tDmg.ToString("0.0#") + " × size " + sizeMul.ToString("0.0#") + ")\n"
                + "scale " + _tScale.ToString("0.00") + " → move speed ×" + move.ToString("0.0#")
                + "   emission V " + glow.ToString("0.00");
        }

        /// Three presets. They fill the slider values, so what you save is never hidden.
        private static void QuickBuild(int diff)
        {
            // Each preset sets HP fraction, damage, emission, mode and star cap: Low 0.6 / 0.8 /
            // 0.04 / Elite / cap 4, Medium 1.0 / 1.0 / 0.08 / Elite / cap 7, High 1.6 / 1.4 / 0.12
            // / Normal / cap 10.
            diff = Mathf.Clamp(diff, 0, 2);
            float[] hp = { 0.6f, 1.0f, 1.6f };
            float[] dmg = { 0.8f, 1.0f, 1.4f };
            int[] cap = { 4, 7, 10 };
            _tHp = hp[diff];
            _tDmg = dmg[diff];
            _tBright = 0.04f + diff * 0.04f;
            // Only index 2 selects mode 0; the other two select mode 1.
            _tMode = diff == 2 ? 0 : 1;
            _tStarCap = cap[diff];
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, new[] { "Low", "Medium", "High" }[diff] + " build for " + BiomeNames[_tBiome] + " — tweak & SAVE");
        }

        /// The critter's real max health, read off its vanilla prefab (reflection once).
        private static float GetBaseHp(string creature)
        {
            try
            {
                // Returns 0 for KILL ALL, an unknown prefab or any failure, so the readout shows 0
                // HP in those cases.
                if (creature == KillAllTag) return 0f;
                if (_hpField == null) _hpField = AccessTools.Field(typeof(Character), "m_health");
                GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(creature) : null;
                Character c = g != null ? g.GetComponent<Character>() : null;
                if (c == null || _hpField == null) return 0f;
                // Reads the prefab's private health field, not the health of any live creature.
                return (float)_hpField.GetValue(c);
            }
            catch { return 0f; }
        }

        // ---------------------------------------------------------------- spawn editor (creature settings)

        /// All item prefabs, sorted by display name — cached once.
        private static List<string> ItemList()
        {
            // Rebuilds the display-name map on every uncached call.
            if (_itemList != null) return _itemList;
            List<string> all = new List<string>();
            _itemDisplay = new Dictionary<string, string>();
            try
            {
                if (ObjectDB.instance?.m_items != null)
                    foreach (GameObject p in ObjectDB.instance.m_items)
                    {
                        ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
                        if (d == null || d.m_itemData?.m_shared == null) continue;
                        string prefab = p.name;                       // spawn by PREFAB name (stays VANILLA)
                        // The first item seen under a prefab name wins; later duplicates are
                        // skipped.
                        if (_itemDisplay.ContainsKey(prefab)) continue;
                        all.Add(prefab);
                        _itemDisplay[prefab] = Loc.T(d.m_itemData.m_shared.m_name);   // display NAME resolved for the player's language
                    }
            }
            catch { }
            if (all.Count == 0) return all;   // not ready yet (DB empty during load) — re-try next open; caching here would lock an empty list forever
            // Sorted by display name ignoring case, so the pickers list items alphabetically as
            // the player reads them.
            all.Sort((a, b) => string.Compare(_itemDisplay[a], _itemDisplay[b], StringComparison.OrdinalIgnoreCase));
            _itemList = all;
            return _itemList;
        }

        /// <summary>
        /// Complement of the listed layers, built once; the ghost placement and spawn raycasts both
        /// use it.
        /// </summary>
        private static int AimMask()
        {
            // default layers + vegetation, EXCLUDING creatures + view-blockers, so a
            // tree/bush/rock is targetable but a beast under your crosshair is NOT a wall.
            if (_aimMask == 0)
                _aimMask = ~LayerMask.GetMask("character", "character_net", "character_ghost", "character_trigger", "character_noenv", "viewblock");
            return _aimMask;
        }

        /// Spawn = where/how-often/what-time THIS creature appears, per biome.
        private static void DrawSpawn(int id)
        {
            // The working spawn row is reloaded only when the creature or biome chip changes.
            string key = Sel() + ":" + _tBiome;
            if (key != _spawnKey)
            {
                _spawnRow = VariantSpawner.GetRow(Sel(), Biomes[_tBiome]);
                _spawnKey = key;
            }
            GUILayout.BeginVertical(GUI.skin.box);
            // The two disable toggles take effect immediately, without the SAVE button below.
            bool off = SpawnBlocker.IsDisabled(Sel(), Biomes[_tBiome]);
            bool newOff = GUILayout.Toggle(off, "X  DISABLE " + Sel() + " in " + BiomeNames[_tBiome] + " (never spawns here)");
            if (newOff != off)
            {
                SpawnBlocker.SetDisabled(Sel(), Biomes[_tBiome], newOff);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, newOff ? Sel() + " OFF in " + BiomeNames[_tBiome] : Sel() + " back ON in " + BiomeNames[_tBiome]);
            }
            bool offEverywhere = SpawnBlocker.IsDisabledEverywhere(Sel());
            bool newOffE = GUILayout.Toggle(offEverywhere, "XX  DISABLE " + Sel() + " in ALL biomes (gone from your whole world)");
            if (newOffE != offEverywhere)
            {
                SpawnBlocker.SetDisabledEverywhere(Sel(), newOffE);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, newOffE ? Sel() + " OFF everywhere" : Sel() + " back ON everywhere");
            }
            if (off || offEverywhere) GUILayout.Label("(disabled — the spawn settings below are ignored until you turn it back on)");
            GUILayout.EndVertical();
            GUILayout.Label("Where/how often " + Sel() + " spawns in " + BiomeNames[_tBiome] + " (applies live on SAVE).");
            // These controls only edit the working row; SetRow is called on SAVE SPAWN.
            _spawnRow.enabled = GUILayout.Toggle(_spawnRow.enabled, "ENABLE natural spawning here");
            _spawnRow.chance = Row("Spawn chance %", _spawnRow.chance, 0f, 100f);
            _spawnRow.interval = Row("Interval (sec)", _spawnRow.interval, 30f, 1200f);
            _spawnRow.maxSpawned = RowI("Max alive nearby", _spawnRow.maxSpawned, 1, 20);
            _spawnRow.groupMin = RowI("Pack min", _spawnRow.groupMin, 1, 10);
            // Each upper-bound slider starts at the current lower bound, e.g. with pack min 4 the
            // pack-max slider's range starts at 4; altitude and depth work the same way.
            _spawnRow.groupMax = RowI("Pack max", _spawnRow.groupMax, Mathf.Max(1, _spawnRow.groupMin), 12);
            _spawnRow.altMin = Row("Altitude min", _spawnRow.altMin, -20f, 200f);
            _spawnRow.altMax = Row("Altitude max", _spawnRow.altMax, _spawnRow.altMin, 1000f);
            GUILayout.Label("near water = low altitude max (necks), or set ocean depth:");
            _spawnRow.depthMin = Row("Ocean depth min", _spawnRow.depthMin, 0f, 30f);
            _spawnRow.depthMax = Row("Ocean depth max", _spawnRow.depthMax, _spawnRow.depthMin, 50f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Forest:", GUILayout.Width(56));
            for (int i = 0; i < ForestLabels.Length; i++)
            {
                bool on = _spawnRow.forest == i;
                if (GUILayout.Toggle(on, ForestLabels[i], GUILayout.Width(78)) && !on) _spawnRow.forest = i;
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Time:", GUILayout.Width(56));
            for (int i = 0; i < TimeLabels.Length; i++)
            {
                bool on = _spawnRow.time == i;
                if (GUILayout.Toggle(on, TimeLabels[i], GUILayout.Width(60)) && !on) _spawnRow.time = i;
            }
            GUILayout.EndHorizontal();
            _spawnRow.minDay = RowI("Start on day", _spawnRow.minDay, 0, 100);
            GUILayout.Label("Boss gate (only spawn around a boss kill):");
            GUILayout.BeginHorizontal();
            // Maps the stored key to its chip; an unknown or empty key finds index -1 or 0 and
            // shows as "none".
            int bi = Mathf.Max(0, Array.IndexOf(BossKeys, _spawnRow.reqKey ?? ""));
            for (int i = 0; i < BossNames.Length; i++)
            {
                bool on = bi == i;
                if (GUILayout.Toggle(on, BossNames[i], GUILayout.Width(70)) && !on)
                {
                    _spawnRow.reqKey = BossKeys[i];
                    // Choosing "none" clears the key mode; choosing a boss while the mode is 0
                    // sets it to 1 ("after it's DEAD"), otherwise the mode already chosen is kept.
                    if (i == 0) _spawnRow.keyMode = 0;
                    else if (_spawnRow.keyMode == 0) _spawnRow.keyMode = 1;
                }
                if (i == 3) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(_spawnRow.reqKey))
            {
                GUILayout.BeginHorizontal();
                // Mode 2 means "while it's ALIVE"; any other mode shows as "after it's DEAD".
                bool killed = _spawnRow.keyMode != 2;
                if (GUILayout.Toggle(killed, "after it's DEAD", GUILayout.Width(140)) && !killed) _spawnRow.keyMode = 1;
                if (GUILayout.Toggle(!killed, "while it's ALIVE", GUILayout.Width(140)) && killed) _spawnRow.keyMode = 2;
                GUILayout.EndHorizontal();
            }
            if (GUILayout.Button("SAVE SPAWN  ->  " + BiomeNames[_tBiome]))
            {
                // The whole working row is written for the selected creature and biome chip.
                VariantSpawner.SetRow(Sel(), Biomes[_tBiome], _spawnRow);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, (_spawnRow.enabled ? "Spawn ON" : "Spawn OFF") + " -> " + BiomeNames[_tBiome]);
            }
            GUI.DragWindow(new Rect(0, 0, 100000, 18));
        }

        // ---------------------------------------------------------------- gear editor (humanoids)

        /// What this creature spawns WEARING/WIELDING (only matters for humanoids that hold gear).
        private static void DrawGear(int id)
        {
            // Gear is reloaded from saved data when the creature or biome chip changes, which also
            // closes any open item picker.
            string key = Sel() + ":" + _tBiome;
            if (key != _gearKey)
            {
                CreatureGear.GetVariantGear(Sel(), Biomes[_tBiome], out _gWeapon, out _gShield, out _gHelmet, out _gChest, out _gLegs);
                _gearKey = key;
                _gearSlot = -1;
            }
            GUILayout.Label("What " + Sel() + " spawns wearing/wielding in " + BiomeNames[_tBiome] + ".");
            GUILayout.Label("Best on humanoids that hold gear (Fuling/Draugr/Skeleton/Dvergr/Fenring). Empty = none.");
            // Each call draws one slot row and returns its possibly edited prefab name.
            _gWeapon = GearSlot(0, _gWeapon);
            _gShield = GearSlot(1, _gShield);
            _gHelmet = GearSlot(2, _gHelmet);
            _gChest = GearSlot(3, _gChest);
            _gLegs = GearSlot(4, _gLegs);
            // The item picker is drawn for the slot whose "pick" button was pressed last.
            if (_gearSlot >= 0)
            {
                GUILayout.Label("Pick a " + GearSlotNames[_gearSlot].ToLowerInvariant() + ":");
                GUILayout.BeginHorizontal();
                GUILayout.Label("Find", GUILayout.Width(32));
                _itemSearch = GUILayout.TextField(_itemSearch ?? "", GUILayout.Width(160));
                if (GUILayout.Button("X", GUILayout.Width(24))) _itemSearch = "";
                GUILayout.EndHorizontal();
                _gearScroll = GUILayout.BeginScrollView(_gearScroll, GUILayout.Height(170));
                foreach (string prefab in ItemList())
                {
                    string disp = _itemDisplay != null && _itemDisplay.TryGetValue(prefab, out string d) && !string.IsNullOrEmpty(d) ? d : prefab;
                    // A search term matches either the prefab name or the display name.
                    if (!string.IsNullOrEmpty(_itemSearch) && prefab.IndexOf(_itemSearch, StringComparison.OrdinalIgnoreCase) < 0 && disp.IndexOf(_itemSearch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (GUILayout.Button(disp + "  (" + prefab + ")"))
                    {
                        // Puts the picked prefab into the open slot, then closes the picker and
                        // clears the search.
                        switch (_gearSlot) { case 0: _gWeapon = prefab; break; case 1: _gShield = prefab; break; case 2: _gHelmet = prefab; break; case 3: _gChest = prefab; break; case 4: _gLegs = prefab; break; }
                        _gearSlot = -1; _itemSearch = "";
                    }
                }
                GUILayout.EndScrollView();
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("SAVE GEAR  ->  " + BiomeNames[_tBiome]))
            {
                CreatureGear.SetVariantGear(Sel(), Biomes[_tBiome], _gWeapon, _gShield, _gHelmet, _gChest, _gLegs);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Saved gear -> " + BiomeNames[_tBiome] + " (new spawns)");
            }
            // Clear only empties the working fields; SAVE GEAR must be pressed to store it.
            if (GUILayout.Button("Clear", GUILayout.Width(70))) { _gWeapon = _gShield = _gHelmet = _gChest = _gLegs = ""; _gearSlot = -1; }
            GUILayout.EndHorizontal();
            GUILayout.Label("Applies to NEWLY-spawned creatures (each is geared once).");
            GUI.DragWindow(new Rect(0, 0, 100000, 18));
        }

        /// A gear-slot row: editable PREFAB name + a toggle that opens the item picker for it.
        private static string GearSlot(int slot, string val)
        {
            // Draws one gear row: a free-text prefab name, a button that opens or closes this
            // slot's picker, and a button that empties the name.
            GUILayout.BeginHorizontal();
            GUILayout.Label(GearSlotNames[slot], GUILayout.Width(58));
            val = GUILayout.TextField(val ?? "", GUILayout.Width(150));
            if (GUILayout.Button(_gearSlot == slot ? "pick.." : "pick", GUILayout.Width(52)))
            {
                // Pressing the button of the open slot closes the picker; pressing another slot's
                // button switches it.
                _gearSlot = _gearSlot == slot ? -1 : slot;
                _itemSearch = "";                                  // opening THIS slot's picker starts from a clean filter
            }
            if (GUILayout.Button("X", GUILayout.Width(24))) val = "";
            GUILayout.EndHorizontal();
            return val;
        }

        // ---------------------------------------------------------------- drop editor

        private static void DrawDrops(int id)
        {
            string key = Sel() + ":" + _tBiome;                  // per creature AND biome (keyed list)
            // Loads the saved table for the creature and biome chip; when none is saved, the
            // creature's vanilla drops are loaded as the starting rows.
            if (key != _dropsKey) { _dropRows = BiomeVariants.GetDropTable(Sel(), Biomes[_tBiome]); if (_dropRows.Count == 0) _dropRows = BiomeVariants.VanillaDropRows(Sel()); _dropsKey = key; }
            GUILayout.Label("Each rolls its own % per kill (random count). Amount grows min→cap from ★1→★10; inherits the beast's star.");
            GUILayout.BeginHorizontal();
            // Both buttons change only the working rows; nothing is stored until SAVE DROPS.
            if (GUILayout.Button("Reset to vanilla")) _dropRows = BiomeVariants.VanillaDropRows(Sel());
            // Passes the biome band 1..8 (chip index plus one).
            if (GUILayout.Button("Auto-balance " + BiomeNames[_tBiome])) BiomeVariants.SuggestForBiome(_dropRows, _tBiome + 1);
            GUILayout.EndHorizontal();
            _dropScroll = GUILayout.BeginScrollView(_dropScroll, GUILayout.Height(360));
            // Removal is deferred until after the loop so row indices stay valid while the rows
            // are drawn.
            int remove = -1;
            for (int i = 0; i < _dropRows.Count; i++)
            {
                BiomeVariants.DropRow r = _dropRows[i];
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.BeginHorizontal();
                GUILayout.Label((i + 1) + ". " + r.prefab, GUILayout.Width(176));
                r.inheritName = GUILayout.Toggle(r.inheritName, "beast name");
                if (GUILayout.Button("X", GUILayout.Width(24))) remove = i;
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("  rename", GUILayout.Width(64));
                r.customName = GUILayout.TextField(r.customName ?? "", GUILayout.Width(228));
                GUILayout.EndHorizontal();
                // Chance is stored as 0..1 and shown as a percent in the line below.
                r.chance = Row("  drop %", r.chance, 0f, 1f);
                r.min = RowI("  min", r.min, 0, 20);
                r.max = RowI("  max @★1", r.max, Mathf.Max(0, r.min), 30);
                // The cap slider starts at the larger of min and max, so the ★10 amount is never
                // offered below the ★1 amount.
                r.cap = RowI("  cap @★10", r.cap, Mathf.Max(r.min, r.max), 99);
                GUILayout.Label("   → ★" + _tStar + ": up to " + BiomeVariants.EffectiveMax(r, _tStar) + "  (~" + Mathf.RoundToInt(Mathf.Clamp01(r.chance) * 100f) + "% to drop)");
                // The edited row is stored back into the list at its index.
                _dropRows[i] = r;
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
            if (remove >= 0) _dropRows.RemoveAt(remove);
            if (GUILayout.Button(_showItemPick ? "-- hide item list" : "+ add drop (pick from item list)")) _showItemPick = !_showItemPick;
            if (_showItemPick)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Find", GUILayout.Width(32));
                _itemSearch = GUILayout.TextField(_itemSearch ?? "", GUILayout.Width(180));
                if (GUILayout.Button("X", GUILayout.Width(24))) _itemSearch = "";
                GUILayout.EndHorizontal();
                _itemScroll = GUILayout.BeginScrollView(_itemScroll, GUILayout.Height(150));
                foreach (string prefab in ItemList())           // keyed by PREFAB → stays vanilla
                {
                    string disp = _itemDisplay != null && _itemDisplay.TryGetValue(prefab, out string d) && !string.IsNullOrEmpty(d) ? d : prefab;
                    if (!string.IsNullOrEmpty(_itemSearch) && prefab.IndexOf(_itemSearch, StringComparison.OrdinalIgnoreCase) < 0 && disp.IndexOf(_itemSearch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (GUILayout.Button(disp + "  (" + prefab + ")"))
                    {
                        // New rows start at amount 1 for min, max and cap, a 50% chance, and the
                        // beast's name enabled.
                        _dropRows.Add(new BiomeVariants.DropRow { prefab = prefab, min = 1, max = 1, cap = 1, chance = 0.5f, inheritName = true });
                        _showItemPick = false; _itemSearch = "";
                    }
                }
                GUILayout.EndScrollView();
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("or type:", GUILayout.Width(58));
            _newDrop = GUILayout.TextField(_newDrop ?? "", GUILayout.Width(150));
            // Typed names are added as entered apart from trimming; no check is made that the
            // prefab exists.
            if (GUILayout.Button("+", GUILayout.Width(40)) && !string.IsNullOrEmpty(_newDrop))
            {
                _dropRows.Add(new BiomeVariants.DropRow { prefab = _newDrop.Trim(), min = 1, max = 1, cap = 1, chance = 0.5f, inheritName = true });
                _newDrop = "";
            }
            GUILayout.EndHorizontal();
            if (GUILayout.Button("SAVE DROPS  ->  " + BiomeNames[_tBiome]))
            {
                // Writes the whole working list for the selected creature and biome chip.
                BiomeVariants.SetDropTable(Sel(), Biomes[_tBiome], _dropRows);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Saved " + _dropRows.Count + " drops -> " + BiomeNames[_tBiome]);
            }
            GUI.DragWindow(new Rect(0, 0, 100000, 18));
        }
        // ---------------------------------------------------------------- spawn swing + helpers

        /// Attack intercept: our staff's swing spawns the selected creature AT AIM instead of
        /// running the normal attack.
        private static bool Attack_Pre(Humanoid __instance, bool __1, ref bool __result)
        {
            // Any exception lets the original attack run.
            try
            {
                // Only the local player's attack is intercepted, and only while the staff is the
                // current weapon.
                if (!(On && __instance != null) || __instance != Player.m_localPlayer) return true;
                ItemDrop.ItemData w = __instance.GetCurrentWeapon();
                if (w?.m_dropPrefab == null || w.m_dropPrefab.name != PrefabId) return true;
                // Spawns only when the second attack argument is false, edit mode is off and 0.3 s
                // have passed, e.g. clicks at 10.0 s and 10.2 s spawn once.
                if (!__1 && !_editMode && Time.time - _lastSpawn >= 0.3f) { _lastSpawn = Time.time; SpawnAtAim(); }
                // Reports the attack as started and skips the original method, so the staff never
                // performs its normal attack, even when no spawn happens.
                __result = true;
                return false;
            }
            catch { return true; }
        }

        /// Spawn the selected creature where you're aiming (or clear the area for KILL ALL).
        private static void SpawnAtAim()
        {
            // KILL ALL clears the area instead of spawning.
            if (Sel() == KillAllTag) { KillAll(); return; }
            Camera cam = Camera.main; if (cam == null || ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(Sel());
            if (prefab == null) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Dev Staff: '" + Sel() + "' not found"); return; }
            // Same aim ray as the ghost, but a hit lifts the spawn 0.5 m above the surface.
            Vector3 at = Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit h, 100f, AimMask(), QueryTriggerInteraction.Ignore)
                ? h.point + Vector3.up * 0.5f : cam.transform.position + cam.transform.forward * 12f;
            // Instantiated at the aim point with no rotation.
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            if (WorldPlugin.SlsMode && spawned != null && spawned.TryGetComponent<Character>(out Character sc))
            {
                SlsBridge.SpawnManaged(sc);
                // The level passed is the star tier plus one, e.g. ★3 gives 4.
                SlsBridge.SetLevel(sc, Mathf.Clamp(_tStar, 0, 10) + 1);
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Dev Staff: spawned " + Sel());
        }

        /// KILL ALL: zero loot, just gone.
        private static void KillAll()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                Vector3 at = p.transform.position;
                int n = 0;
                // Iterates over a copy because destroying creatures can change the game's
                // character list.
                foreach (Character c in new List<Character>(Character.GetAllCharacters()))
                {
                    if (c == null || c.IsPlayer() || c.IsTamed()) continue;
                    // Only creatures within 120 m of the player, excluding players and tamed ones.
                    if (Vector3.Distance(c.transform.position, at) > 120f) continue;
                    ZNetView zn = c.GetComponent<ZNetView>();
                    if (zn == null || !zn.IsValid()) continue;
                    // Ownership is claimed before destroying, so the destroy is issued as the
                    // object's owner.
                    zn.ClaimOwnership();
                    zn.Destroy();
                    n++;
                }
                // The count covers only the creatures actually destroyed.
                p.Message(MessageHud.MessageType.TopLeft, "Dev Staff: cleared " + n + " creatures (no loot)");
            }
            catch (Exception ex) { WorldPlugin.Log?.LogWarning("[devstaff] killall failed: " + ex.Message); }
        }
    }
}
