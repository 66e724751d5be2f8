/*
 * Registers biome creature items and material-alias handling, and stands down when an older
 * companion plugin registers the same items itself. Init binds the alias config, applies the
 * MaterialAliases patches and every VariantContent patch class, and defers the rest to OnPrefabs,
 * which runs once when vanilla prefabs are available. OnPrefabs either switches Active and
 * MaterialAliases off, or registers the variant content and adds its English strings. The alias
 * lookups share one lazily built map from alias to base prefab id, parsed from
 * MaterialAliases.AllGroups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;

namespace SyvoNor.Content
{
    /// <summary>
    /// World owns the vanilla-creature items — the biome pelts / hides / trophies
    /// (<see cref="CreatureVariantItems"/>) and the lower moose / seals
    /// (<see cref="MooseSeals"/>) — and the material aliases stay loaded from their
    /// binding (<see cref="MaterialAliases"/>). When an older Minions install
    /// (before 0.6.0) registers the same items, World stands down to it.
    /// </summary>
    public static class WorldContent
    {
        public const int ApiVersion = 1;
        /// <summary>
        /// Set true by Init; only OnPrefabs turns it false, when the older companion plugin is
        /// found.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// Guards against the prefab event firing more than once, so the version check and the
        /// registration happen only once.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Built on the first lookup and never rebuilt, so alias config changes made after that
        /// point do not reach it.
        /// </summary>
        private static Dictionary<string, string> _baseOf;

        internal static void Init(Harmony harmony)
        {
            // These patches are applied now, before the sibling check in OnPrefabs. If that check
            // stands down, the patches stay applied and OnPrefabs sets MaterialAliases.Off
            // instead.
            MaterialAliases.Bind(WorldPlugin.Instance.Config);
            harmony.CreateClassProcessor(typeof(MaterialAliases.CountPatch)).Patch();
            harmony.CreateClassProcessor(typeof(MaterialAliases.RemovePatch)).Patch();
            harmony.CreateClassProcessor(typeof(MaterialAliases.ConsumePatch)).Patch();
            harmony.CreateClassProcessor(typeof(MaterialAliases.KnownPatch)).Patch();
            harmony.CreateClassProcessor(typeof(MaterialAliases.LoadPatch)).Patch();
            foreach (Type pc in VariantContent.PatchClasses)
                harmony.CreateClassProcessor(pc).Patch();
            // Subscribed rather than called, so the sibling check and the registration wait until
            // vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += OnPrefabs;
            Active = true;
            WorldPlugin.Log.LogInfo("[content] World owns the vanilla-creature items (biome pelts / hides / trophies) and the lower moose + seals.");
        }

        private static void OnPrefabs()
        {
            if (_done) return;
            _done = true;
            // The sibling gate by NAME, version-gated: a Minions older than 0.6.0
            // registers these items itself, so World leaves them to it with a warning.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.wrenfield.renvitrominions", out var mi)
                && mi?.Metadata != null && mi.Metadata.Version < new System.Version(0, 6, 0))
            {
                Active = false;
                MaterialAliases.Off = true;
                WorldPlugin.Log.LogWarning($"[content] Renvitro Minions {mi.Metadata.Version} (older than 0.6.0) registers the biome pelts / hides / trophies and the lower moose + seals itself; World leaves them to it. Update Minions to 0.6.0 or newer.");
                return;
            }

            try
            {
                // Register's result is added as the English translation. Any exception is logged,
                // and the plugin keeps running without those items or strings.
                var en = VariantContent.Register(WorldPlugin.Log, "SyvoNor");
                var loc = LocalizationManager.Instance.GetLocalization();
                // Kept in a local because AddTranslation takes the language by ref.
                var lang = "English";
                loc.AddTranslation(ref lang, en);
            }
            catch (Exception e) { WorldPlugin.Log.LogError("[content] registration failed: " + e); }
        }

        /// <summary>
        /// The map is built on the first call of any lookup and reused by every later call.
        /// </summary>
        private static Dictionary<string, string> Map()
            => _baseOf ?? (_baseOf = BuildMap());

        /// <summary>
        /// The alias -> base folding, read from MaterialAliases.AllGroups.
        /// "base=a,b;base=c,d"; each folds to its base. First group wins if an alias repeats. Parsed once.
        /// </summary>
        private static Dictionary<string, string> BuildMap()
        {
            // Ordinal comparison makes lookups case-sensitive, so an alias written in a different
            // case from a prefab id does not match.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var group in MaterialAliases.AllGroups().Split(';'))
            {
                var kv = group.Split('=');
                // Skips any group without exactly one '=' or with a blank base. "base=a,b" maps a
                // and b to base, while "x=y=z" and "=a" are ignored.
                if (kv.Length != 2 || kv[0].Trim().Length == 0) continue;
                foreach (var raw in kv[1].Split(','))
                {
                    var a = raw.Trim();
                    // Empty entries such as those from ",," are dropped. For a repeated alias the
                    // first base stays: "A=x;B=x" maps x to A.
                    if (a.Length > 0 && !d.ContainsKey(a)) d[a] = kv[0].Trim();
                }
            }
            return d;
        }

        /// <summary>
        /// Gives null for a null id or for an id that is not an alias; a base id maps to null
        /// unless it is also listed as an alias.
        /// </summary>
        public static string BaseOf(string prefabId)
            => prefabId != null && Map().TryGetValue(prefabId, out var b) ? b : null;

        /// <summary>
        /// Scans the whole map on every call; an unknown or null base gives an empty array.
        /// </summary>
        public static string[] AliasesOf(string basePrefabId)
            => Map().Where(kv => kv.Value == basePrefabId).Select(kv => kv.Key).ToArray();

        /// <summary>
        /// Returns a copy, so a caller can change it without touching the cached map.
        /// </summary>
        public static Dictionary<string, string> AllAliases()
            => new Dictionary<string, string>(Map(), StringComparer.Ordinal);

        /// <summary>The World-registered pelage items: the variant rows and the lower moose / seals.</summary>
        public static string[] OwnedItemIds()
            => CreatureVariantItems.Rows.Select(r => r.Id)
                .Concat(MooseSeals.Items.Select(i => i.Id)).ToArray();
    }
}
