// The example host: does the mod loader's part (plug-in list, config folder, Awake) and the game's part
// (startup path, a few prefabs of each kind, a player and camera), then turns command lines into game events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SyvoNor;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Holds one whole session. Boot fills the loader's plug-in registry and builds a small game
    /// world, then Run handles one text command at a time against that world. Each command's echo,
    /// result, error and new HUD messages go to the output writer. Dispose destroys everything the
    /// session created.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Parsing and formatting both use the invariant culture, so a command such as "scroll 1.5"
        /// and every printed number read the same on any machine locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly TextWriter _out;
        /// <summary>
        /// This is the parent of every template object. StartGame deactivates it, so templates
        /// never run their own behaviour. Clones made with Instantiate sit at the scene root and
        /// are active.
        /// </summary>
        private GameObject _prefabs;
        /// <summary>
        /// These are the objects Host created itself; Dispose destroys them.
        /// </summary>
        private readonly List<GameObject> _scene = new List<GameObject>();
        /// <summary>
        /// Maps ids "c1", "c2" and so on to creatures. Spawn and SpawnTick add entries and Reload
        /// replaces one. An entry can compare equal to null after its creature is destroyed, and
        /// Describe prints such an entry as "gone".
        /// </summary>
        private readonly Dictionary<string, Character> _named = new Dictionary<string, Character>();
        /// <summary>
        /// _next only grows, so an id is never handed out twice in a session. _shownMessages counts
        /// the HUD messages PrintMessages has already written.
        /// </summary>
        private int _next, _shownMessages;
        public WorldPlugin Plugin { get; private set; }
        public Player Player { get; private set; }
        public IReadOnlyDictionary<string, Character> Creatures => _named;

        // name, biome, boss key (bosses), humanoid, monster, hp, faction
        private static readonly (string name, Heightmap.Biome biome, string key, bool humanoid, bool monster, float hp)[] CreatureTable =
        {
            ("Boar", Heightmap.Biome.Meadows, null, false, false, 10), ("Neck", Heightmap.Biome.Meadows, null, false, true, 5),
            ("Greyling", Heightmap.Biome.BlackForest, null, true, true, 20), ("Troll", Heightmap.Biome.BlackForest, null, true, true, 600),
            ("Skeleton", Heightmap.Biome.BlackForest, null, true, true, 40), ("Draugr", Heightmap.Biome.Swamp, null, true, true, 100),
            ("Wolf", Heightmap.Biome.Mountain, null, false, true, 80), ("Goblin", Heightmap.Biome.Plains, null, true, true, 175),
            ("Lox", Heightmap.Biome.Plains, null, false, false, 1000), ("Seeker", Heightmap.Biome.Mistlands, null, true, true, 200),
            ("Eikthyr", Heightmap.Biome.Meadows, "defeated_eikthyr", false, true, 500), ("gd_king", Heightmap.Biome.BlackForest, "defeated_gdking", false, true, 2500),
            ("Bonemass", Heightmap.Biome.Swamp, "defeated_bonemass", false, true, 5000), ("Dragon", Heightmap.Biome.Mountain, "defeated_dragon", false, true, 7500),
            ("FrozenKing", Heightmap.Biome.DeepNorth, "defeated_frozenking", false, true, 9000),
            ("Moose", Heightmap.Biome.DeepNorth, null, false, false, 400), ("Seal", Heightmap.Biome.DeepNorth, null, false, false, 200),
        };
        /// <summary>
        /// MakeItem derives each item's type from the name's prefix or suffix. The cape recipe and
        /// ItemFor look items up here by name, so removing "WolfPelt", "TrophyWolf", "Silver" or
        /// "CapeWolf" makes First in StartGame throw.
        /// </summary>
        private static readonly string[] ItemTable =
        {
            "Wood", "Coins", "RawMeat", "LeatherScraps", "DeerHide", "TrophyBoar", "TrophyNeck", "TrophyGreydwarf", "TrollHide", "TrophyDraugr",
            "WolfPelt", "LoxPelt", "Entrails", "BoneFragments", "StaffFireball", "SwordIron", "MaceIron", "ShieldBanded", "HelmetIron",
            "ArmorIronChest", "ArmorIronLegs", "SwordBronze", "MaceBronze", "ShieldBronzeBuckler", "HelmetBronze", "ArmorBronzeChest",
            "ArmorBronzeLegs", "SwordBlackmetal", "AxeBlackMetal", "ShieldBlackmetal", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves",
            "ArmorCarapaceChest", "ArmorCarapaceLegs", "Bronze", "Iron", "Silver", "BlackMetal", "HardAntler", "Resin", "Flint",
            "TrophyWolf", "TrophyBjorn", "TrophyBjornUndead", "BjornHide", "TrophySeal", "SealHide", "SealBlubber", "CookedSealBlubber",
            "TrophyMoose", "MooseSinew", "MooseMeat", "MooseHide", "CookedMooseMeat", "CapeWolf",
        };

        /// <summary>
        /// Only Boot creates a Host, so every Host has its plug-in loaded and its game started.
        /// </summary>
        private Host(TextWriter output) { _out = output; }

        /// listed: other plug-ins the loader found, as "guid=version" (metadata only); keys: global keys the world already holds.
        public static Host Boot(string configDir, bool jotunn, bool sls, bool worldgen, TextWriter output, string[] listed, string[] keys, params string[] presets)
        {
            var h = new Host(output);
            // Each preset is appended as its own section block before any plug-in binds its
            // config, so the plug-in reads the values at load. For example "Spawns.SpawnRows=x"
            // has dot 6 and eq 16, which gives "[Spawns]" and "SpawnRows = x". Program checks the
            // Section.Key=value form before calling.
            Directory.CreateDirectory(configDir);
            foreach (var p in presets)
            {
                int dot = p.IndexOf('.'), eq = p.IndexOf('=');
                File.AppendAllText(Path.Combine(configDir, WorldPlugin.Guid + ".cfg"), "\n[" + p.Substring(0, dot) + "]\n" + p.Substring(dot + 1, eq - dot - 1) + " = " + p.Substring(eq + 1) + "\n");
            }
            // Set before any Load so each plug-in's config file is created in configDir.
            Paths.ConfigPath = configDir;
            // The registry starts empty on every Boot, so entries from an earlier session in the
            // same process do not remain.
            Chainloader.PluginInfos.Clear();
            // The loader lists every plug-in before any of them wakes.
            if (jotunn) Chainloader.PluginInfos["com.jotunn.jotunn"] = new PluginInfo { Metadata = new BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.20.0") };
            // Each entry splits on '=' into GUID and version, and the GUID is also used as the
            // name. An entry without '=' throws on gv[1]. A repeated GUID overwrites the earlier
            // entry.
            foreach (var l in listed ?? new string[0]) { var gv = l.Split('='); Chainloader.PluginInfos[gv[0]] = new PluginInfo { Metadata = new BepInPlugin(gv[0], gv[0], gv[1]) }; }
            // The optional plug-ins are loaded before WorldPlugin. When WorldPlugin's Awake runs,
            // they are already registered and awake.
            if (sls) h.Load(typeof(StarLevelSystem.modules.APIReciever).Assembly);
            if (worldgen) h.Load(typeof(SyvoNorgen.WorldLife).Assembly);
            // The cast needs WorldPlugin to be the first concrete BaseUnityPlugin type in its
            // assembly, because Load picks that type.
            h.Plugin = (WorldPlugin)h.Load(typeof(WorldPlugin).Assembly);
            // A null key list becomes an empty one, so StartGame sets no global keys.
            h.StartGame(keys ?? new string[0]);
            return h;
        }

        /// <summary>
        /// Load takes the first concrete BaseUnityPlugin type in the assembly and throws if there
        /// is none. The registry entry is written before AddComponent, so the plug-in already finds
        /// itself listed when its Awake runs. Instance is filled in after Awake. Each plug-in gets
        /// its own GameObject, named after its GUID and kept for Dispose.
        /// </summary>
        private BaseUnityPlugin Load(System.Reflection.Assembly asm)
        {
            var type = asm.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            var info = new PluginInfo { Metadata = meta };
            Chainloader.PluginInfos[meta.GUID] = info;
            var go = Keep(new GameObject(meta.GUID));
            info.Instance = (BaseUnityPlugin)go.AddComponent(type);
            return info.Instance;
        }

        /// <summary>
        /// Keep returns the same object so creation and registration fit in one expression.
        /// </summary>
        private GameObject Keep(GameObject g) { _scene.Add(g); return g; }

        /// The game's startup path: main menu, then the world scene's systems, then the local player.
        private void StartGame(string[] keys)
        {
            Keep(new GameObject("FejdStartup")).AddComponent<FejdStartup>();
            // Templates created below are parented here. Because the parent is inactive, none of
            // their components wake.
            _prefabs = Keep(new GameObject("prefabs"));
            _prefabs.SetActive(false);
            // Items are built before creatures because MakeCreature finds its drop prefab among
            // _prefabs' children by name. Built later, every creature drop would have a null
            // prefab.
            var items = ItemTable.Select(MakeItem).ToList();
            var creatures = CreatureTable.Select(c => MakeCreature(c.name, c.key, c.humanoid, c.monster, c.hp)).ToList();
            var playerPrefab = MakePlayerPrefab();
            var world = Keep(new GameObject("_GameMain"));
            // The world stays inactive while its components are added. Their Awake calls are
            // deferred to SetActive(true), when ZNetScene's prefabs, ObjectDB's items and the
            // spawn and raid lists are all filled in.
            world.SetActive(false);
            var zs = world.AddComponent<ZoneSystem>();
            var scene = world.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(creatures);
            scene.m_prefabs.AddRange(items);
            scene.m_prefabs.Add(playerPrefab);
            var db = world.AddComponent<ObjectDB>();
            db.m_items.AddRange(items);
            // This is the only recipe: CapeWolf from one each of WolfPelt, TrophyWolf and Silver.
            // The pickup and loadchar commands print whether the player knows it.
            var cape = ScriptableObject.CreateInstance<Recipe>();
            cape.name = "Recipe_CapeWolf";
            cape.m_item = items.First(i => i.name == "CapeWolf").GetComponent<ItemDrop>();
            cape.m_resources = new[] { "WolfPelt", "TrophyWolf", "Silver" }.Select(n => new Piece.Requirement { m_resItem = items.First(i => i.name == n).GetComponent<ItemDrop>(), m_amount = 1 }).ToArray();
            db.m_recipes.Add(cape);
            world.AddComponent<MessageHud>();
            world.AddComponent<EnemyHud>();
            var spawn = world.AddComponent<SpawnSystem>();
            var list = new SpawnSystemList();
            // Each non-boss table row gets one natural spawner in its own biome: always enabled,
            // 100% chance, at most 2 alive, every 90 s. Boss rows (key set) get none.
            foreach (var c in CreatureTable.Where(c => c.key == null))
                list.m_spawners.Add(new SpawnSystem.SpawnData { m_name = c.name, m_prefab = creatures.First(p => p.name == c.name), m_biome = c.biome, m_enabled = true, m_spawnChance = 100f, m_maxSpawned = 2, m_spawnInterval = 90f });
            spawn.m_spawnLists.Add(list);
            var raids = world.AddComponent<RandEventSystem>();
            // creatures[0] is the Boar, because creatures follows CreatureTable's order.
            raids.m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_duration = 90f, m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, m_spawn = { new SpawnSystem.SpawnData { m_name = "Boar", m_prefab = creatures[0], m_maxSpawned = 4 } } });
            world.AddComponent<Game>();
            world.SetActive(true);
            Loop.RunStarts();
            foreach (var k in keys) zs.SetGlobalKey(k); // a world played before: its saved keys are loaded before the player spawns
            db.CopyOtherDB(db);
            var cam = Keep(new GameObject("Main Camera", typeof(Camera)));
            cam.AddComponent<GameCamera>();
            // The player clone sits at the scene root, so it is active although its template is
            // not.
            Player = UnityEngine.Object.Instantiate(playerPrefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
            Player.name = "Player";
            // The player is added by hand because it comes from Instantiate, not Keep, and Dispose
            // must still destroy it.
            _scene.Add(Player.gameObject);
            Player.OnSpawned();
            Loop.Frame(1f); // the loading screen's second
            Loop.Gui();
        }

        /// <summary>
        /// Every template hangs under the inactive _prefabs. MakeCreature relies on this when it
        /// looks up item templates with transform.Find.
        /// </summary>
        private GameObject Prefab(string name)
        {
            var g = new GameObject(name);
            g.transform.SetParent(_prefabs.transform);
            return g;
        }

        /// <summary>
        /// The display name is "$item_" plus the lowercased name, so "TrophyWolf" becomes
        /// "$item_trophywolf".
        /// </summary>
        private GameObject MakeItem(string name)
        {
            var g = Prefab(name);
            var d = g.AddComponent<ItemDrop>();
            d.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            d.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero) }; // blank placeholder art
            // The drop prefab points back at the template, so inventory items report a prefab
            // name; Describe's gear list uses it.
            d.m_itemData.m_dropPrefab = g;
            // The first matching rule wins. "StaffFireball" is a two-handed weapon,
            // "ShieldBronzeBuckler" a shield, "ArmorPaddedCuirass" a chest, "ArmorPaddedGreaves"
            // legs, and "CapeWolf" a material because no rule matches it.
            d.m_itemData.m_shared.m_itemType = name.StartsWith("Staff") ? ItemDrop.ItemData.ItemType.TwoHandedWeapon
                : name.StartsWith("Sword") || name.StartsWith("Mace") || name.StartsWith("Axe") ? ItemDrop.ItemData.ItemType.OneHandedWeapon
                : name.StartsWith("Shield") ? ItemDrop.ItemData.ItemType.Shield : name.StartsWith("Helmet") ? ItemDrop.ItemData.ItemType.Helmet
                : name.EndsWith("Chest") || name.EndsWith("Cuirass") ? ItemDrop.ItemData.ItemType.Chest
                : name.EndsWith("Legs") || name.EndsWith("Greaves") ? ItemDrop.ItemData.ItemType.Legs : ItemDrop.ItemData.ItemType.Material;
            // Materials stack to 50; every other type stacks to 1.
            d.m_itemData.m_shared.m_maxStackSize = d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material ? 50 : 1;
            return g;
        }

        /// <summary>
        /// Humanoid rows get a Humanoid, the others a plain Character. A boss key marks the
        /// creature as a boss and is set as a global key on defeat. Non-bosses get an empty key.
        /// </summary>
        private GameObject MakeCreature(string name, string bossKey, bool humanoid, bool monster, float hp)
        {
            var g = Prefab(name);
            g.AddComponent<ZNetView>();
            var c = humanoid ? g.AddComponent<Humanoid>() : g.AddComponent<Character>();
            c.m_name = "$enemy_" + name.ToLowerInvariant();
            c.m_health = hp;
            c.m_boss = bossKey != null;
            c.m_defeatSetGlobalKey = bossKey ?? "";
            if (monster) g.AddComponent<MonsterAI>(); else g.AddComponent<AnimalAI>();
            var drop = g.AddComponent<CharacterDrop>();
            // There is one guaranteed drop of amount 1, scaled by level. Find only searches
            // _prefabs' direct children. A name ItemFor returns that has no template leaves
            // m_prefab null.
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = _prefabs.transform.Find(ItemFor(name))?.gameObject, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_levelMultiplier = true });
            var body = new GameObject("Body");
            body.transform.SetParent(g.transform);
            // Every creature body shares one colour over all 16 pixels. Describe prints pixel
            // (0,0) as "fur", so a change to that texture shows in the output.
            var tex = new Texture2D(4, 4);
            tex.SetPixels(Enumerable.Repeat(new Color(0.5f, 0.4f, 0.3f), 16).ToArray());
            var mat = new Material((Shader)null) { name = name + "_mat", mainTexture = tex };
            foreach (var hsv in new[] { "_Hue", "_Saturation", "_Value" }) mat.SetFloat(hsv, 0f); // the game's creature shader
            body.AddComponent<SkinnedMeshRenderer>().sharedMaterial = mat;
            g.AddComponent<LevelEffects>().m_levelSetups.AddRange(new[] { new LevelEffects.LevelSetup { m_scale = 1.1f }, new LevelEffects.LevelSetup { m_scale = 1.2f } }); // the game's 1★ and 2★ looks
            // Only humanoids can show equipment, matching the Humanoid component chosen above.
            if (humanoid) g.AddComponent<VisEquipment>();
            return g;
        }
        /// <summary>
        /// For example, "Wolf" drops "WolfPelt". Every name not listed, including each boss,
        /// Greyling, Goblin and Seeker, drops "Coins".
        /// </summary>
        private static string ItemFor(string creature) => creature switch
        {
            "Boar" => "LeatherScraps", "Neck" => "TrophyNeck", "Troll" => "TrollHide", "Draugr" => "Entrails", "Wolf" => "WolfPelt",
            "Lox" => "LoxPelt", "Skeleton" => "BoneFragments", _ => "Coins",
        };

        /// <summary>
        /// The player template has a ZNetView like the creatures, a fixed name and 100 health.
        /// </summary>
        private GameObject MakePlayerPrefab()
        {
            var g = Prefab("Player");
            g.AddComponent<ZNetView>();
            var p = g.AddComponent<Player>();
            p.m_name = "Tester";
            p.m_health = 100;
            return g;
        }

        // ---------------------------------------------------------------- commands

        public void Run(string line)
        {
            // Blank lines and '#' lines return before the echo and before PrintMessages, so they
            // leave no output.
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            _out.WriteLine("> " + line);
            // The line is already trimmed and non-empty, so a[0] always exists. rest keeps the
            // inner spacing after the first word: "type hello  world" gives "hello  world" for
            // press and type.
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Length > a[0].Length ? line.Substring(a[0].Length).Trim() : "";
            // Any exception is printed as "error: ..." and processing goes on with the next line.
            // This covers a missing argument (index out of range), an unknown id (key not found)
            // and a bad number (format error).
            try
            {
                switch (a[0])
                {
                    // The distance defaults to 10 units when no fourth word is given.
                    case "spawn": Spawn(a[1], Biome(a[2]), a.Length > 3 ? F(a[3]) : 10f); break;
                    case "kill": Kill(a[1]); break;
                    case "reload": Reload(a[1]); break;
                    // With no id, show lists every named creature; with an id it lists only that
                    // one.
                    case "show": foreach (var kv in _named.Where(kv => a.Length < 2 || kv.Key == a[1])) Describe(kv.Key, kv.Value); break;
                    case "goto": Player.transform.position = Center(Biome(a[1])); break;
                    // The day is printed after advancing, so "days 3" reports the resulting day.
                    case "days": ZoneSystem.instance.AdvanceDays(int.Parse(a[1], Inv)); _out.WriteLine("day " + ZoneSystem.instance.GetDay()); break;
                    case "raid": Raid(a[1], Biome(a[2])); break;
                    case "equip": Equip(a[1]); break;
                    case "pickup": Player.PickupPrefab(Item(a[1])); Recipes("picked up " + a[1]); break;
                    case "loadchar": LoadChar(a.Skip(1).ToArray()); break;
                    // Each input command runs one frame, so the input is seen by that frame's
                    // update.
                    case "unequip": Player.UnequipAllItems(); Frames(1); break;
                    case "scroll": Input.Scroll(F(a[1])); Frames(1); break;
                    case "click": Input.Press(a[1] == "right" ? KeyCode.Mouse1 : KeyCode.Mouse0); Frames(1); break;
                    case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), a[1])); Frames(1); break;
                    // The queued press or text is consumed by a single GUI pass, and no window
                    // lines are printed.
                    case "press": GUI.QueuePress(rest); Gui(false); break;
                    case "type": GUI.QueueText(rest); Gui(false); break;
                    case "gui": Gui(true); break;
                    case "frames": Frames(int.Parse(a[1], Inv)); break;
                    case "hud": Hud(); break;
                    case "spawnlist": SpawnList(a[1]); break;
                    case "spawntick": SpawnTick(Biome(a[1]), a.Length > 2 ? int.Parse(a[2], Inv) : 1); break;
                    case "keys": _out.WriteLine("keys: " + string.Join(", ", ZoneSystem.instance.GetGlobalKeys().OrderBy(k => k, StringComparer.Ordinal))); break;
                    case "config": PrintConfig(a.Length > 1 ? a[1] : null); break;
                    case "set": SetConfig(a[1], a[2], string.Join(" ", a.Skip(3))); break;
                    case "worldlife": SyvoNorgen.WorldLife.SetScalar(a[1], F(a[2])); _out.WriteLine("worldlife " + a[1] + " = " + a[2]); break;
                    // log is accepted and does nothing, so it is not reported as unknown.
                    case "log": break;
                    default: _out.WriteLine("unknown command: " + a[0]); break;
                }
            }
            catch (Exception e) { _out.WriteLine("error: " + e.Message); }
            // This runs after the try/catch, so messages raised before an error are still printed.
            PrintMessages();
        }

        private static float F(string s) => float.Parse(s, Inv);
        /// <summary>
        /// Matching ignores case, so "meadows" gives Biome.Meadows. An unknown name throws, and Run
        /// reports it as an error.
        /// </summary>
        private static Heightmap.Biome Biome(string s) => (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), s, true);
        /// The middle of the stand-in world's band for a biome.
        public static Vector3 Center(Heightmap.Biome b) => Heightmap.BiomeCenter(b);

        /// <summary>
        /// Spawn throws for an unknown prefab. It moves the player to the biome's centre and places
        /// the creature distance units along +z from there. One frame runs before the creature is
        /// described, so its first-frame setup is in the printout.
        /// </summary>
        public Character Spawn(string prefab, Heightmap.Biome biome, float distance)
        {
            var src = ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("no prefab " + prefab);
            Player.transform.position = Center(biome);
            var c = UnityEngine.Object.Instantiate(src, Player.transform.position + Vector3.forward * distance, Quaternion.identity).GetComponent<Character>();
            Frames(1);
            string id = "c" + (++_next);
            _named[id] = c;
            Describe(id, c);
            return c;
        }

        /// The creature leaves and is loaded back from its saved ZDO, as when its zone reloads.
        private void Reload(string id)
        {
            // Destroy takes effect only at the end of the frame. The old object's position and
            // ZNetView can still be read below.
            var c = _named[id];
            // The template is found from the clone's name, with the clone suffix removed by
            // GetPrefabName.
            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject));
            UnityEngine.Object.Destroy(c.gameObject);
            // The static init ZDO makes the next instantiated ZNetView adopt the old creature's
            // saved data instead of a fresh one.
            ZNetView.m_initZDO = c.GetComponent<ZNetView>().GetZDO();
            ZNetView.m_useInitZDO = true;
            // The finally clears the static state even if Instantiate throws, so later
            // instantiations get fresh ZDOs.
            try { _named[id] = UnityEngine.Object.Instantiate(prefab, c.transform.position, Quaternion.identity).GetComponent<Character>(); }
            finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
            Frames(1);
            Describe(id, _named[id]);
        }

        /// <summary>
        /// Kill records the ItemDrop objects before the hit, deals 1e7 blunt damage attributed to
        /// the player, runs one frame, and takes the new drops as the difference. Templates under
        /// the inactive _prefabs are not found by FindObjectsOfType, so they never count. A
        /// creature already destroyed (null) counts as dead.
        /// </summary>
        public void Kill(string id)
        {
            var c = _named[id];
            var before = UnityEngine.Object.FindObjectsOfType<ItemDrop>().ToList();
            c.Damage(new HitData { m_damage = { m_blunt = 1e7f }, m_attacker = Player.GetZDOID() });
            Frames(1);
            var drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Except(before).ToList();
            _out.WriteLine(id + " died: " + (c == null || c.IsDead()));
            // Drops are grouped by prefab name and their stacks summed, so two WolfPelt drops of
            // stack 1 print "WolfPelt x2".
            _out.WriteLine("  drops: " + (drops.Count == 0 ? "none" : string.Join(", ", drops.GroupBy(d => Utils.GetPrefabName(d.gameObject))
                .Select(g => g.Key + " x" + g.Sum(d => d.m_itemData.m_stack)))));
            // The sorted global keys show whether a boss kill set its defeat key.
            _out.WriteLine("  keys: " + string.Join(", ", ZoneSystem.instance.GetGlobalKeys().OrderBy(k => k, StringComparer.Ordinal)));
        }

        /// Each enemy bar's name and its shown star pips (level_2 is one star, level_3 two, each extra clone one more).
        private void Hud()
        {
            // One frame runs first, so the bars reflect current state. Text under inactive
            // children is included. Pips are counted over active RectTransforms under the text's
            // parent, so an active level_3 plus two extras counts 4.
            Frames(1);
            foreach (var name in EnemyHud.instance.GetComponentsInChildren<TMPro.TMP_Text>(true))
                _out.WriteLine("bar '" + name.text + "' stars " + name.transform.parent.gameObject.GetComponentsInChildren<RectTransform>()
                    .Sum(r => r.name == "level_2" ? 1 : r.name == "level_3" ? 2 : r.name.StartsWith("rpg_star_extra") ? 1 : 0));
        }

        private void Describe(string id, Character c)
        {
            // A destroyed creature compares equal to null and prints as "gone".
            if (c == null) { _out.WriteLine(id + ": gone"); return; }
            // Only humanoids list gear. Each item is shown by its drop prefab name, or by its
            // shared display name when it has no drop prefab.
            string gear = c is Humanoid h ? string.Join(", ", h.GetInventory().GetAllItems().Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name)) : "";
            var r = c.GetComponentInChildren<Renderer>();
            var block = new MaterialPropertyBlock();
            r?.GetPropertyBlock(block);
            // A texture in the renderer's property block takes precedence over the shared
            // material's main texture. Non-Texture2D results print no fur.
            var tex = (block.GetTexture("_MainTex") ?? r?.sharedMaterial?.mainTexture) as Texture2D;
            // star is level minus one, so a level-1 creature prints "star 0". Scale prints with up
            // to two decimals, so 1.2 prints "1.2".
            _out.WriteLine(id + ": " + Utils.GetPrefabName(c.gameObject) + " star " + (c.GetLevel() - 1) + " '" + c.GetHoverName() + "' HP "
                + c.GetHealth().ToString("0", Inv) + "/" + c.GetMaxHealth().ToString("0", Inv) + " biome " + Heightmap.FindBiome(c.transform.position)
                + (gear.Length > 0 ? " gear [" + gear + "]" : "") + (tex != null ? " fur " + tex.GetPixel(0, 0) : "") + " size " + c.transform.localScale.x.ToString("0.##", Inv));
        }

        private void Raid(string name, Heightmap.Biome biome)
        {
            var rs = RandEventSystem.instance;
            // Only events defined in the system can start, so an unknown name throws before
            // anything changes.
            if (!rs.m_events.Any(e => e.m_name == name)) throw new ArgumentException("no raid " + name);
            rs.StartRandomEvent(name, Center(biome));
            var active = rs.GetActiveEvent();
            _out.WriteLine("raid " + active.m_name + " duration " + active.m_duration.ToString("0", Inv) + "s max spawned "
                + string.Join(",", active.m_spawn.Select(s => s.m_name + ":" + s.m_maxSpawned)) + " event chance " + rs.m_eventChance.ToString("0.##", Inv)
                + " interval " + rs.m_eventIntervalMin.ToString("0", Inv) + "s");
        }

        /// <summary>
        /// Items are looked up in ObjectDB rather than ZNetScene. An unknown name throws, and Run
        /// reports it.
        /// </summary>
        private static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name) ?? throw new ArgumentException("no item " + name);

        /// The local character is loaded from its save, which knows the given items' materials.
        private void LoadChar(string[] known)
        {
            // The package holds a count followed by each item's shared display name, such as
            // "$item_wolfpelt", and Player.Load reads it.
            var pkg = new ZPackage();
            pkg.Write(known.Length);
            foreach (var k in known) pkg.Write(Item(k).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Player.Load(pkg);
            Recipes("loaded the character");
        }

        /// <summary>
        /// A recipe is listed when its item has a prefab and the player knows that item's display
        /// name.
        /// </summary>
        private void Recipes(string what) => _out.WriteLine(what + "; known recipes: " + string.Join(", ", ObjectDB.instance.m_recipes
            .Where(r => r.m_item != null && Player.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)).Select(r => r.name)));

        private void Equip(string item)
        {
            var prefab = Item(item);
            // One item is added to the inventory, equipped, and then one frame runs before the
            // god-mode state is read.
            var data = Player.GetInventory().AddItem(prefab, 1);
            Player.EquipItem(data);
            Frames(1);
            _out.WriteLine("equipped " + item + "; god mode " + Player.InGodMode());
        }

        public void Frames(int n)
        {
            // Each frame is followed by its GUI pass, matching the order StartGame ends with.
            for (int i = 0; i < n; i++) { Loop.Frame(); Loop.Gui(); }
        }

        private void Gui(bool print)
        {
            Loop.Gui();
            // Only lines starting "[window]" are printed; other shown GUI text is ignored.
            if (print) foreach (var s in GUI.Shown.Where(s => s.StartsWith("[window]"))) _out.WriteLine(s);
        }

        private void SpawnList(string prefab)
        {
            // Every entry across all systems and lists whose prefab name matches is printed. The
            // required key is quoted, so an empty key shows as ''.
            foreach (var ss in UnityEngine.Object.FindObjectsOfType<SpawnSystem>())
                foreach (var l in ss.m_spawnLists)
                    foreach (var d in l.m_spawners.Where(d => d.m_prefab != null && d.m_prefab.name == prefab))
                        _out.WriteLine("  " + prefab + " in " + d.m_biome + ": enabled " + d.m_enabled + " chance " + d.m_spawnChance.ToString("0.#", Inv)
                            + " interval " + d.m_spawnInterval.ToString("0", Inv) + " max " + d.m_maxSpawned + " group " + d.m_groupSizeMin + "-" + d.m_groupSizeMax
                            + " key '" + d.m_requiredGlobalKey + "'");
        }

        private void SpawnTick(Heightmap.Biome biome, int rounds)
        {
            // The player is moved first, so spawning runs around the chosen biome's centre. Every
            // system runs its spawn update rounds times. After one frame, each new non-player
            // character gets the next id and is described.
            Player.transform.position = Center(biome);
            var before = UnityEngine.Object.FindObjectsOfType<Character>().ToList();
            for (int i = 0; i < rounds; i++) foreach (var ss in UnityEngine.Object.FindObjectsOfType<SpawnSystem>()) ss.UpdateSpawning();
            Frames(1);
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Character>().Except(before).Where(c => !c.IsPlayer()))
            {
                string id = "c" + (++_next);
                _named[id] = c;
                Describe(id, c);
            }
        }

        /// <summary>
        /// The .cfg file is read directly. With no section, every line prints. With a section,
        /// printing runs from its header up to the next header. Comments and blank lines are always
        /// skipped.
        /// </summary>
        private void PrintConfig(string section)
        {
            bool on = section == null;
            foreach (var l in File.ReadAllLines(Plugin.Config.ConfigFilePath))
            {
                if (l.StartsWith("[")) on = section == null || l == "[" + section + "]";
                if (on && l.Length > 0 && !l.StartsWith("#")) _out.WriteLine("  " + l);
            }
        }

        private void SetConfig(string section, string key, string value)
        {
            // The setting must already be bound, otherwise SetConfig throws. Save runs first so
            // the file holds a line for every bound setting before the text edit.
            var def = Plugin.Config.Keys.FirstOrDefault(k => k.Section == section && k.Key == key) ?? throw new ArgumentException("no setting " + section + "." + key);
            Plugin.Config.Save();
            var lines = File.ReadAllLines(Plugin.Config.ConfigFilePath).ToList();
            string cur = "";
            for (int i = 0; i < lines.Count; i++)
            {
                // Only a "key =" line inside the named section is replaced; the same key in other
                // sections is left alone. Reload afterwards makes the entry pick up the new value.
                if (lines[i].StartsWith("[")) cur = lines[i].Trim('[', ']');
                else if (cur == section && lines[i].StartsWith(key + " =")) lines[i] = key + " = " + value;
            }
            File.WriteAllLines(Plugin.Config.ConfigFilePath, lines);
            Plugin.Config.Reload();
            _out.WriteLine(section + "." + key + " = " + value);
        }

        private void PrintMessages()
        {
            // Nothing prints while there is no MessageHud. Otherwise only messages past the
            // already-printed count are written.
            var msgs = MessageHud.instance != null ? MessageHud.instance.Shown : null;
            if (msgs == null) return;
            for (; _shownMessages < msgs.Count; _shownMessages++) _out.WriteLine("  [message] " + msgs[_shownMessages]);
        }

        /// Ends the session the way quitting the game does: the plug-in's OnDestroy removes its patches.
        public void Dispose()
        {
            // DestroyImmediate runs OnDestroy at once. Kept objects and living named creatures go
            // first, then every remaining active object, such as drops and spawned creatures. The
            // registry is cleared last.
            foreach (var g in _scene.Concat(_named.Values.Where(c => c != null).Select(c => c.gameObject)).ToList()) UnityEngine.Object.DestroyImmediate(g);
            foreach (var g in UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).ToList()) UnityEngine.Object.DestroyImmediate(g);
            Chainloader.PluginInfos.Clear();
        }
    }
}
