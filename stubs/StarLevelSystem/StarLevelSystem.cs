// Small working replacement for the StarLevelSystem companion plug-in (not the real one): only what src/ calls.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "1.0.0")]
    public class StarLevelSystemPlugin : BaseUnityPlugin
    {
        // Read by SyvoNor's RaidScaling through SlsBridge.TryConfig("Raids", "UseVanillaRaidConfiguration").
        public static ConfigEntry<bool> UseVanillaRaidConfiguration;

        private void Awake()
        {
            UseVanillaRaidConfiguration = Config.Bind("Raids", "UseVanillaRaidConfiguration", false,
                "true = raids run through the game's own raid pipeline; false = StarLevelSystem runs the raids.");
        }
    }
}

namespace StarLevelSystem.modules
{
    // The API other plug-ins reach by reflection. Creature state lives in the creature's ZDO:
    // the level (Character.SetLevel -> ZDO "level"), "SLS_MODV2" (modifiers "Name=kind;...", present once settled)
    // and "SLS_SPAWN_MANAGED".
    public static class APIReciever
    {
        // Mask bits a registered exclusion callback returns (as SyvoNor's SlsBridge defines them).
        private const int ExLevel = 1, ExModifiers = 4;
        private const string ZdoMods = "SLS_MODV2", ZdoSpawnManaged = "SLS_SPAWN_MANAGED";

        private static readonly Dictionary<string, Func<Character, int>> _exclusions = new Dictionary<string, Func<Character, int>>();

        public static int GetApiVersion() => 1;

        public static int GetCapability(string capability)
            => capability == "CreatureExclusion" || capability == "SpawnManaged" ? 1 : 0;

        public static bool RegisterCreatureExclusion(string sourceId, Func<Character, int> predicate)
        {
            if (predicate == null) return false;
            _exclusions[sourceId ?? ""] = predicate;
            return true;
        }

        public static bool SetCreatureSpawnManaged(Character creature, bool managed)
        {
            var zdo = creature?.GetZNetView()?.GetZDO();
            if (zdo == null) return false;
            zdo.Set(ZdoSpawnManaged, managed);
            return true;
        }

        // Applies the level unless a registered exclusion claims leveling for this creature; marks it settled.
        public static bool UpdateCreatureLevel(Character creature, int level)
        {
            var zdo = creature?.GetZNetView()?.GetZDO();
            if (zdo == null || level < 1 || Excluded(creature, ExLevel)) return false;
            creature.SetLevel(level);
            if (zdo.GetString(ZdoMods, null) == null) zdo.Set(ZdoMods, "");
            return true;
        }

        // Modifier name -> kind (0 major, 1 minor, 2 boss), from the creature's ZDO; empty when excluded.
        public static Dictionary<string, int> GetAllModifiersForCreature(Character creature)
        {
            var result = new Dictionary<string, int>();
            var zdo = creature?.GetZNetView()?.GetZDO();
            if (zdo == null || Excluded(creature, ExModifiers)) return result;
            foreach (var part in zdo.GetString(ZdoMods, "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && int.TryParse(part.Substring(eq + 1), out int kind)) result[part.Substring(0, eq)] = kind;
            }
            return result;
        }

        private static bool Excluded(Character creature, int bit)
        {
            foreach (var f in _exclusions.Values)
                if ((f(creature) & bit) != 0) return true;
            return false;
        }
    }
}
