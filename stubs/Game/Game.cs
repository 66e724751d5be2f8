// Plain stand-in for the game's own classes (global namespace, not rebuilt): only what this project calls.
// State that the project reads back is kept (ZDO values, global keys, spawn lists, inventories); methods the
// project patches are real, NoInlining, and called by the stand-in itself on the game's path.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < s.Length && s[i] != 0; i += 2)
            {
                a = ((a << 5) + a) ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == 0) break;
                b = ((b << 5) + b) ^ s[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

/// A networked object's saved values, kept per key.
public class ZDO
{
    private static uint _next;
    private static readonly Dictionary<ZDOID, ZDO> _all = new Dictionary<ZDOID, ZDO>();
    public ZDOID m_uid;
    /// <summary>
    /// All value types share one store: a float set under a key replaces an int there, and reading
    /// a key as another type gives the default. The game keeps one store per type, so an int and a
    /// float under the same key both survive.
    /// </summary>
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    public ZDO() { m_uid = new ZDOID(1L, ++_next); _all[m_uid] = this; }
    public static ZDO Find(ZDOID id) => _all.TryGetValue(id, out var z) ? z : null;
    private T Read<T>(int key, T def) => _values.TryGetValue(key, out var v) && v is T t ? t : def;
    public void Set(string key, int v) => _values[key.GetStableHashCode()] = v;
    public void Set(int key, int v) => _values[key] = v;
    public void Set(string key, float v) => _values[key.GetStableHashCode()] = v;
    public void Set(int key, float v) => _values[key] = v;
    public void Set(string key, bool v) => _values[key.GetStableHashCode()] = v;
    public void Set(int key, bool v) => _values[key] = v;
    public void Set(string key, string v) => _values[key.GetStableHashCode()] = v;
    public void Set(int key, string v) => _values[key] = v;
    public void Set(string key, long v) => _values[key.GetStableHashCode()] = v;
    public void Set(string key, byte[] v) => _values[key.GetStableHashCode()] = v;
    public int GetInt(string key, int def = 0) => Read(key.GetStableHashCode(), def);
    public int GetInt(int key, int def = 0) => Read(key, def);
    public float GetFloat(string key, float def = 0f) => Read(key.GetStableHashCode(), def);
    public float GetFloat(int key, float def = 0f) => Read(key, def);
    public bool GetBool(string key, bool def = false) => Read(key.GetStableHashCode(), def);
    public bool GetBool(int key, bool def = false) => Read(key, def);
    public string GetString(string key, string def = "") => Read(key.GetStableHashCode(), def);
    public string GetString(int key, string def = "") => Read(key, def);
    public byte[] GetByteArray(int key, byte[] def = null) => Read(key, def);
    public long GetLong(string key, long def = 0L) => Read(key.GetStableHashCode(), def);
    public byte[] GetByteArray(string key, byte[] def = null) => Read(key.GetStableHashCode(), def);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    /// Set while an object is loaded back from its saved ZDO.
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    private void Awake() { m_zdo = m_useInitZDO ? m_initZDO : new ZDO(); }
    /// <summary>
    /// A view with no ZDO gets a new one here, so IsValid is false only for a destroyed object; in
    /// the game GetZDO returns null when the view has no ZDO.
    /// </summary>
    public ZDO GetZDO() => m_zdo ?? (m_zdo = new ZDO());
    public bool IsValid() => this && GetZDO() != null;
    /// <summary>
    /// Every view counts as the owner here and ClaimOwnership does nothing, while in the game only
    /// the peer that holds the ZDO's ownership is the owner.
    /// </summary>
    public bool IsOwner() => true;
    public void ClaimOwnership() { }
    public void Destroy() { UnityEngine.Object.Destroy(gameObject); }
}

public class ZPackage
{
    private readonly List<object> _items = new List<object>();
    private int _pos;
    public void Write(string s) => _items.Add(s);
    public void Write(int v) => _items.Add(v);
    public string ReadString() => (string)_items[_pos++];
    public int ReadInt() => (int)_items[_pos++];
}

/// Routed calls: every registered handler of a name runs (one peer here, so every target is this one).
public class ZRoutedRpc
{
    public static ZRoutedRpc instance = new ZRoutedRpc();
    public const long Everybody = 0L;
    private readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();
    public void Register(string name, Action<long> f) => _handlers[name] = f;
    public void Register<T>(string name, Action<long, T> f) => _handlers[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => _handlers[name] = f;
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        if (!_handlers.TryGetValue(name, out var d)) return;
        // Every handler gets 1 as the sender here, while the game passes the calling peer's ID.
        d.DynamicInvoke(new object[] { 1L }.Concat(args).ToArray());
    }
    public void InvokeRoutedRPC(string name, params object[] args) => InvokeRoutedRPC(Everybody, name, args);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private int _day = 1;
    private void Awake() { instance = this; }
    public bool GetGlobalKey(string key) => key != null && m_globalKeys.Contains(key.ToLowerInvariant());
    public void SetGlobalKey(string key) { m_globalKeys.Add(key.ToLowerInvariant()); }
    public void RemoveGlobalKey(string key) { m_globalKeys.Remove(key.ToLowerInvariant()); }
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
    public int GetDay() => _day;
    public void AdvanceDays(int days) { _day += days; }
}

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ?? (m_instance = new Localization());
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string m_language = "English";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language) { m_language = language; }
    public void AddWord(string key, string value) { m_translations[key] = value; }
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)",
            m => m_translations.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// Every message shown, in order (for the host to print).
    public readonly List<string> Shown = new List<string>();
    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showToAll = false, bool notice = false)
    {
        Shown.Add(type + ": " + Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : ""));
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    [Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
    /// The stand-in's world: each biome is a 1000 m band of x, in this order, starting at x = 0.
    private static readonly Biome[] Bands = { Biome.Meadows, Biome.BlackForest, Biome.Swamp, Biome.Mountain, Biome.Plains, Biome.Mistlands, Biome.AshLands, Biome.DeepNorth, Biome.Ocean };
    public static Biome FindBiome(Vector3 p)
    {
        int i = Mathf.FloorToInt(p.x / 1000f);
        return i >= 0 && i < Bands.Length ? Bands[i] : Biome.Ocean;
    }
    /// The middle of a biome's band (not a game API).
    public static Vector3 BiomeCenter(Biome b) => new Vector3(Array.IndexOf(Bands, b) * 1000f + 500f, 10f, 0f);
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float Apply(DamageModifier m, float d)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return d * 0.5f;
                case DamageModifier.VeryResistant: return d * 0.25f;
                case DamageModifier.SlightlyResistant: return d * 0.75f;
                case DamageModifier.Weak: return d * 1.5f;
                case DamageModifier.VeryWeak: return d * 2f;
                case DamageModifier.SlightlyWeak: return d * 1.25f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                default: return d;
            }
        }
    }
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float m)
        {
            m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m;
            m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m;
        }
        public DamageTypes Clone() => this;
    }
    public DamageTypes m_damage;
    public float m_pushForce;
    public Vector3 m_point, m_dir;
    public ZDOID m_attacker;
    public Character GetAttacker() => Character.GetAllCharacters().FirstOrDefault(c => c.GetZDOID() == m_attacker);
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

[Serializable]
public class EffectList
{
    [Serializable] public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    public GameObject[] Create(Vector3 pos, Quaternion rot, Transform parent = null, float scale = 1f)
        => m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab).Select(e => UnityEngine.Object.Instantiate(e.m_prefab, pos, rot)).ToArray();
}

[Serializable]
public class Attack
{
    public float m_attackStamina, m_attackEitr, m_attackHealth;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_armor;
            public Sprite[] m_icons = new Sprite[0];
            public float m_food, m_foodStamina, m_foodRegen, m_foodBurnTime, m_foodEitr;
            public HitData.DamageTypes m_damages;
            public float m_attackForce = 20f;
            public float m_aiAttackInterval = 2f, m_aiAttackRange = 2f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public bool m_cheated;
        public int m_worldLevel;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Torch;
        public float GetArmor() => m_shared.m_armor;
    }
    public ItemData m_itemData = new ItemData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }
    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize)); }
    /// Lying on the ground (for the host to print).
    public static readonly List<ItemDrop> Dropped = new List<ItemDrop>();
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var src = item.m_dropPrefab;
        var go = src ? UnityEngine.Object.Instantiate(src, position, rotation) : new GameObject(item.m_shared.m_name);
        var drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        Dropped.Add(drop);
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Stacks merge with no cap and the add never fails. The game fills stacks only up to
        // m_maxStackSize, puts the rest in free grid slots and returns false when the inventory is
        // full.
        var same = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_shared.m_maxStackSize > 1 && i.m_quality == item.m_quality);
        if (same != null) same.m_stack += item.m_stack; else m_inventory.Add(item);
        return true;
    }
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        m_inventory.Add(item);
        return item;
    }
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int n = Mathf.Min(i.m_stack, amount);
            i.m_stack -= n; amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
    }
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
    public void RemoveAll() { m_inventory.Clear(); }
}

public class VisEquipment : MonoBehaviour
{
    private int m_currentRightItemHash, m_currentLeftItemHash, m_currentChestItemHash, m_currentLegItemHash,
        m_currentHelmetItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash;
    public void SetRightItem(string name) { m_currentRightItemHash = Hash(name); }
    public void SetLeftItem(string name) { m_currentLeftItemHash = Hash(name); }
    public void SetChestItem(string name) { m_currentChestItemHash = Hash(name); }
    public void SetLegItem(string name) { m_currentLegItemHash = Hash(name); }
    public void SetHelmetItem(string name) { m_currentHelmetItemHash = Hash(name); }
    public void SetShoulderItem(string name) { m_currentShoulderItemHash = Hash(name); }
    public void SetUtilityItem(string name) { m_currentUtilityItemHash = Hash(name); }
    private static int Hash(string n) => string.IsNullOrEmpty(n) ? 0 : n.GetStableHashCode();
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_speed = 10f, m_walkSpeed = 5f, m_runSpeed = 10f, m_swimSpeed = 2f, m_acceleration = 1f, m_turnSpeed = 300f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public bool m_tamed;
    protected ZNetView m_nview;
    protected int m_level = 1;
    private bool m_dead;
    public Vector3 m_lastHitDir;

    public static List<Character> GetAllCharacters() => s_characters;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, GetMaxHealth());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start() { }
    protected virtual void OnDestroy() { s_characters.Remove(this); }
    public ZNetView GetZNetView() => m_nview;
    public ZDOID GetZDOID() => m_nview != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLevel() => m_level;
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetHealth(GetMaxHealth());
        var fx = GetComponentInChildren<LevelEffects>();
        if (fx != null) fx.SetupLevelVisualization(level);
    }
    public bool IsBoss() => m_boss;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed || (GetComponent<Tameable>()?.m_tamed ?? false);
    public bool IsDead() => m_dead;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetMaxHealth() => m_health * m_level;
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    public void SetHealth(float hp) { m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Min(hp, GetMaxHealth())); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetBodyArmor() => 0f;
    public bool InGodMode() => this is Player p && p.m_godMode;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_dead || InGodMode()) return;
        var m = m_damageModifiers;
        var d = hit.m_damage;
        float total = d.m_damage + m.Apply(m.m_blunt, d.m_blunt) + m.Apply(m.m_slash, d.m_slash) + m.Apply(m.m_pierce, d.m_pierce)
            + m.Apply(m.m_fire, d.m_fire) + m.Apply(m.m_frost, d.m_frost) + m.Apply(m.m_lightning, d.m_lightning)
            + m.Apply(m.m_poison, d.m_poison) + m.Apply(m.m_spirit, d.m_spirit);
        // Armor comes off as a flat amount here. In the game armor is subtracted only when it is
        // under half the damage; otherwise the damage is scaled down by damage / (4 × armor).
        total = Mathf.Max(0f, total - GetBodyArmor());
        GetBaseAI()?.OnDamaged(hit.GetAttacker());
        float hp = GetHealth() - total;
        m_nview.GetZDO().Set(ZDOVars.s_health, hp);
        if (hp <= 0f) OnDeath();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        // Only bosses set their defeat key here, while the game sets m_defeatSetGlobalKey on the
        // death of any creature that has one.
        if (m_boss && !string.IsNullOrEmpty(m_defeatSetGlobalKey)) ZoneSystem.instance?.SetGlobalKey(m_defeatSetGlobalKey);
        GetComponent<CharacterDrop>()?.OnDeath();
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    protected VisEquipment m_visEquipment;
    private bool m_defaultGiven;
    public Inventory GetInventory() => m_inventory;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
        m_visEquipment = GetComponent<VisEquipment>();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start()
    {
        base.Start();
        if (!IsPlayer() && !m_defaultGiven) { m_defaultGiven = true; GiveDefaultItems(); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void GiveDefaultItems()
    {
        foreach (var go in m_defaultItems) GiveDefaultItem(go);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        foreach (var go in m_randomArmor) GiveDefaultItem(go);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void GiveDefaultItem(GameObject prefab)
    {
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null) return;
        var item = m_inventory.AddItem(prefab, 1);
        EquipItem(item);
    }
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        var t = item.m_shared.m_itemType;
        string n = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
        switch (t)
        {
            case ItemDrop.ItemData.ItemType.Shield: Unequip(ref m_leftItem); m_leftItem = item; m_visEquipment?.SetLeftItem(n); break;
            case ItemDrop.ItemData.ItemType.Chest: Unequip(ref m_chestItem); m_chestItem = item; m_visEquipment?.SetChestItem(n); break;
            case ItemDrop.ItemData.ItemType.Legs: Unequip(ref m_legItem); m_legItem = item; m_visEquipment?.SetLegItem(n); break;
            case ItemDrop.ItemData.ItemType.Helmet: Unequip(ref m_helmetItem); m_helmetItem = item; m_visEquipment?.SetHelmetItem(n); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Unequip(ref m_shoulderItem); m_shoulderItem = item; m_visEquipment?.SetShoulderItem(n); break;
            case ItemDrop.ItemData.ItemType.Utility: Unequip(ref m_utilityItem); m_utilityItem = item; m_visEquipment?.SetUtilityItem(n); break;
            case ItemDrop.ItemData.ItemType.Material: case ItemDrop.ItemData.ItemType.Trophy: case ItemDrop.ItemData.ItemType.Misc: return false;
            // A bow or two-handed weapon takes only the right slot here and leaves a shield
            // equipped; in the game a bow is held in the left hand, and two-handed weapons clear
            // both hands.
            default: Unequip(ref m_rightItem); m_rightItem = item; m_visEquipment?.SetRightItem(n); break;
        }
        item.m_equipped = true;
        return true;
    }
    private static void Unequip(ref ItemDrop.ItemData slot) { if (slot != null) slot.m_equipped = false; slot = null; }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        foreach (var f in new[] { "m_rightItem", "m_leftItem", "m_chestItem", "m_legItem", "m_helmetItem", "m_shoulderItem", "m_utilityItem" })
        {
            var fi = typeof(Humanoid).GetField(f, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (fi.GetValue(this) == item) { fi.SetValue(this, null); item.m_equipped = false; }
        }
    }
    public void UnequipAllItems()
    {
        foreach (var i in m_inventory.GetAllItems().ToList()) if (i.m_equipped) UnequipItem(i);
    }
    public override float GetBodyArmor()
        => new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.Where(i => i != null).Sum(i => i.GetArmor()) + base.GetBodyArmor();
    /// Attacks with the current weapon: a projectile weapon fires its projectile, any other hits the target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // No stamina is checked or spent here, while in the game a player's attack costs its
        // m_attackStamina and does not start when the player lacks it.
        var w = GetCurrentWeapon();
        if (w == null) return false;
        var atk = secondaryAttack ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack;
        var hit = new HitData { m_damage = w.m_shared.m_damages, m_attacker = GetZDOID() };
        if (atk != null && atk.m_attackProjectile != null)
        {
            var dir = target != null ? (target.transform.position - transform.position).normalized : transform.forward;
            var p = UnityEngine.Object.Instantiate(atk.m_attackProjectile, transform.position, Quaternion.identity).GetComponent<Projectile>();
            if (p != null) p.Setup(this, dir * atk.m_projectileVel, 0f, hit, w, null);
            return true;
        }
        if (target != null) target.Damage(hit);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private float m_stamina = 50f;
    public float m_maxStamina = 50f;
    internal bool m_godMode;
    public override bool IsPlayer() => true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() { base.Awake(); s_players.Add(this); m_faction = Faction.Players; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start() { base.Start(); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { m_localPlayer = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        // The saved character's known materials: a count, then their name tokens.
        for (int n = pkg.ReadInt(); n > 0; n--) m_knownMaterial.Add(pkg.ReadString());
    }
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); }
    public void SetGodMode(bool on) { m_godMode = on; }
    public new bool InGodMode() => m_godMode;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
    public static List<Player> GetAllPlayers() => s_players;
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (var p in s_players) if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
        => s_players.Where(p => Vector3.Distance(p.transform.position, point) < maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name)) UpdateKnownRecipesList();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (var r in ObjectDB.instance.m_recipes)
            if (r.m_enabled && r.m_item != null && r.m_resources.All(q => q.m_resItem != null && m_knownMaterial.Contains(q.m_resItem.m_itemData.m_shared.m_name)))
                m_knownRecipes.Add(r.m_item.m_itemData.m_shared.m_name);
    }
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool HaveRequirements(Piece.Requirement[] reqs, int qualityLevel)
        => reqs.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements)
            if (r.m_resItem != null)
            {
                int n = r.GetAmount(qualityLevel) * multiplier;
                if (n > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, n, itemQuality);
            }
    }
    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stack = 1)
    {
        var item = m_inventory.AddItem(prefab, stack);
        AddKnownItem(item);
        return item;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;
    /// The local player's frame: reads input and attacks with the mouse buttons.
    private void Update()
    {
        if (this != m_localPlayer) return;
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + 1f);
        if (!TakeInput()) return;
        if (Input.GetMouseButtonDown(0)) StartAttack(null, false);
        else if (Input.GetMouseButtonDown(1)) StartAttack(null, true);
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;
    public string m_deathMessage = "", m_spawnMessage = "", m_alertedMessage = "";
    private bool m_aggravated;
    protected Character m_character;
    private bool m_alerted;
    protected Character m_targetCreature;
    protected virtual void Awake() { m_character = GetComponent<Character>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b || a == null || b == null) return false;
        if (a.IsTamed() && b.IsPlayer() || b.IsTamed() && a.IsPlayer()) return false;
        if (a.m_faction == b.m_faction) return false;
        if (a.m_faction == Character.Faction.AnimalsVeg || b.m_faction == Character.Faction.AnimalsVeg) return false;
        return a.IsPlayer() || b.IsPlayer() || a.m_faction == Character.Faction.Boss || b.m_faction == Character.Faction.Boss;
    }
    public bool IsAlerted() => m_alerted;
    public bool IsAggravated() => m_aggravated;
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public Character GetTargetCreature() => m_targetCreature;
    internal void OnDamaged(Character attacker) { if (attacker != null) { m_targetCreature = attacker; m_alerted = true; if (m_aggravatable) m_aggravated = true; } }
    /// Looks for the nearest enemy in range each frame.
    protected virtual void Update()
    {
        if (m_character == null) return;
        m_targetCreature = Character.GetAllCharacters().Where(c => c != m_character && !c.IsDead() && IsEnemy(m_character, c)
            && Vector3.Distance(c.transform.position, transform.position) < 30f)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault() ?? (m_alerted ? m_targetCreature : null);
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public float m_fleeIfLowHealth;
    public bool m_enableHuntPlayer;
}
public class AnimalAI : BaseAI { }
public class Tameable : MonoBehaviour { public bool m_tamed; }
public class Procreation : MonoBehaviour { }
public class Ragdoll : MonoBehaviour { }
public class Sadle : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }
    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;
    private Character m_character;
    private void Awake() { m_character = GetComponent<Character>(); }
    internal void OnDeath()
    {
        var list = GenerateDropList();
        DropItems(list, transform.position + m_spawnOffset, 0.5f);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        int num = Mathf.Max(1, (int)Mathf.Pow(2f, m_character.GetLevel() - 1));
        foreach (var d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) amount *= num;
            // One-per-player drops always give 1 here, while the game gives one per connected
            // player.
            if (d.m_onePerPlayer) amount = 1;
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return result;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated = false)
    {
        foreach (var kv in drops)
            for (int i = 0; i < kv.Value; i++)
            {
                // Every copy lands exactly on centerPos and dropArea is ignored, while the game
                // scatters drops within dropArea of the center.
                var go = UnityEngine.Object.Instantiate(kv.Key, centerPos, Quaternion.identity);
                var d = go.GetComponent<ItemDrop>();
                if (d != null) { d.m_itemData.m_cheated = cheated; ItemDrop.Dropped.Add(d); }
            }
    }
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_gravity;
    public float m_ttl = 4f;
    public Vector3 m_vel;
    private Character m_owner;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null) m_damage = hitData.m_damage;
    }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f, m_hue, m_saturation, m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.black;
        public GameObject m_enableObject;
    }
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Renderer m_mainRender;
    public Character m_character;
    private void Start()
    {
        if (m_character == null) m_character = GetComponentInParent<Character>();
        if (m_character != null) SetupLevelVisualization(m_character.GetLevel());
    }
    /// Applies the setup of (level - 1): scale, and enables its object.
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count < level - 1) return;
        var s = m_levelSetups[level - 2];
        // Only the scale and the enable object are applied here; the game also shifts the main
        // renderer's hue, saturation and value and can set its emissive color.
        transform.localScale = new Vector3(s.m_scale, s.m_scale, s.m_scale);
        if (s.m_enableObject != null) s.m_enableObject.SetActive(true);
    }
}

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public RectTransform m_level2, m_level3;
        public TMPro.TMP_Text m_name;
    }
    public static EnemyHud instance;
    public GameObject m_baseHud;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private void Awake() { instance = this; }
    private void LateUpdate() { UpdateHuds(Player.m_localPlayer, null, Time.deltaTime); }
    /// Keeps a bar for each living creature near the player, with the level pips for stars 1 and 2.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        foreach (var c in m_huds.Keys.Where(k => !k || k.IsDead()).ToList())
        {
            if (m_huds[c].m_gui) UnityEngine.Object.Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
        if (player == null) return;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c.IsPlayer() || Vector3.Distance(c.transform.position, player.transform.position) > 30f) continue;
            if (!m_huds.TryGetValue(c, out var hud))
            {
                var gui = new GameObject("hud");
                gui.transform.SetParent(transform);
                var l2 = (RectTransform)new GameObject("level_2", typeof(RectTransform)).transform; l2.SetParent(gui.transform);
                var l3 = (RectTransform)new GameObject("level_3", typeof(RectTransform)).transform; l3.SetParent(gui.transform);
                var nm = new GameObject("Name").AddComponent<TMPro.TMP_Text>(); nm.transform.SetParent(gui.transform);
                hud = new HudData { m_character = c, m_gui = gui, m_level2 = l2, m_level3 = l3, m_name = nm };
                m_huds[c] = hud;
            }
            hud.m_name.text = c.GetHoverName();
            hud.m_level2.gameObject.SetActive(c.GetLevel() == 2);
            hud.m_level3.gameObject.SetActive(c.GetLevel() >= 3);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var go in m_items) if (go) m_itemByHash[go.name.GetStableHashCode()] = go;
    }
    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var go) ? go : null;
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var go in m_prefabs.Concat(m_nonNetViewPrefabs)) if (go) m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var go) && go) return go;
        go = m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);
        if (go) m_namedPrefabs[hash] = go;
        return go;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin, m_spawnRadiusMax;
        public string m_requiredGlobalKey = "";
        public string m_requiredEnvironments = "";
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true, m_spawnAtDay = true;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_minTilt, m_maxTilt = 35f;
        public bool m_inForest = true, m_outsideForest = true;
        public float m_minOceanDepth, m_maxOceanDepth;
        public bool m_huntPlayer;
        public float m_groundOffset = 0.5f;
        public int m_maxLevel = 1, m_minLevel = 1;
        public float m_levelUpMinCenterDistance;
        public float m_minDistanceFromCenter, m_maxDistanceFromCenter;
        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }
    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    /// Spawned creatures per SpawnData (for max-spawned).
    private readonly Dictionary<SpawnData, List<Character>> _spawned = new Dictionary<SpawnData, List<Character>>();
    private readonly Dictionary<SpawnData, float> _lastSpawn = new Dictionary<SpawnData, float>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_instances.Add(this); }
    private void OnDestroy() { m_instances.Remove(this); }
    /// One spawn round near the local player: each enabled row of the player's biome whose rules pass, whose
    /// interval has run out and whose chance is met, spawns a group while under its max.
    public void UpdateSpawning()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        var biome = Heightmap.FindBiome(p.transform.position);
        bool day = EnvMan.IsDay();
        foreach (var list in m_spawnLists)
            foreach (var d in list.m_spawners.ToList())
            {
                if (!d.m_enabled || d.m_prefab == null || (d.m_biome & biome) == 0) continue;
                if (!string.IsNullOrEmpty(d.m_requiredGlobalKey) && !(ZoneSystem.instance?.GetGlobalKey(d.m_requiredGlobalKey) ?? false)) continue;
                if (day ? !d.m_spawnAtDay : !d.m_spawnAtNight) continue;
                if (_lastSpawn.TryGetValue(d, out var last) && Time.time - last < d.m_spawnInterval) continue;
                _lastSpawn[d] = Time.time;
                if (UnityEngine.Random.Range(0f, 100f) > d.m_spawnChance) continue;
                if (!_spawned.TryGetValue(d, out var alive)) _spawned[d] = alive = new List<Character>();
                alive.RemoveAll(c => !c || c.IsDead());
                if (alive.Count >= d.m_maxSpawned) continue;
                int n = UnityEngine.Random.Range(d.m_groupSizeMin, d.m_groupSizeMax + 1);
                for (int i = 0; i < n && alive.Count < d.m_maxSpawned; i++)
                {
                    var pos = p.transform.position + Vector3.forward * (d.m_spawnDistance + i * d.m_groupRadius);
                    var c = Spawn(d, pos, false);
                    if (c != null) alive.Add(c);
                }
            }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Character Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        var go = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        var c = go.GetComponent<Character>();
        if (c == null) return null;
        // Hunt-player rows only alert the AI here, while the game switches on the MonsterAI's
        // hunt-player mode.
        if (critter.m_huntPlayer) c.GetBaseAI()?.SetAlerted(true);
        int level = critter.m_minLevel;
        while (level < critter.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= 10f) level++;
        if (level > 1) c.SetLevel(level);
        return c;
    }
}

public static class EnvMan
{
    public static bool IsDay() => (Time.time / 1800f) % 1f < 0.5f;
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public float m_duration = 60f;
    public Heightmap.Biome m_biome = (Heightmap.Biome)0x3FF;
    public Vector3 m_pos;
    public float m_time;
    public string m_startMessage = "", m_endMessage = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public RandomEvent Clone()
    {
        var e = (RandomEvent)MemberwiseClone();
        e.m_spawn = m_spawn.Select(s => s.Clone()).ToList();
        return e;
    }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public float m_eventIntervalMin = 46f;
    public float m_eventChance = 20f;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    private RandomEvent m_activeEvent;
    private void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
    public RandomEvent GetActiveEvent() => m_activeEvent;
    /// Starts the named event at a point (what the game does when its timer and chance pass).
    public void StartRandomEvent(string name, Vector3 pos)
    {
        var ev = m_events.FirstOrDefault(e => e.m_name == name);
        if (ev == null) return;
        var a = ev.Clone();
        a.m_pos = pos;
        a.m_time = 0f;
        SetActiveEvent(a);
    }
    /// Ticks the active event: it ends once its duration has run out.
    private void Update()
    {
        if (m_activeEvent == null) return;
        m_activeEvent.m_time += Time.deltaTime;
        if (m_activeEvent.m_time > m_activeEvent.m_duration) SetActiveEvent(null, true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetActiveEvent(RandomEvent ev, bool end = false)
    {
        if (m_activeEvent != null && MessageHud.instance != null && !string.IsNullOrEmpty(m_activeEvent.m_endMessage))
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, m_activeEvent.m_endMessage);
        m_activeEvent = ev;
        if (ev != null && MessageHud.instance != null && !string.IsNullOrEmpty(ev.m_startMessage))
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, ev.m_startMessage);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    private void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class FejdStartup : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private float m_distance = 4f;
    public float m_maxDistance = 6f;
    private void Awake() { instance = this; }
    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateMouseCapture();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        m_distance = Mathf.Clamp(m_distance - Input.mouseScrollDelta.y, 1f, m_maxDistance);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture() { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
    public float GetDistance() => m_distance;
}
