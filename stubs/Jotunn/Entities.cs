// Small working replacement for the Jotunn content library: the custom items, conversions, creatures and translations.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// An item cloned from a vanilla item prefab; ItemPrefab and ItemDrop are null when the source is missing.
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
        }
        public CustomItem(GameObject prefab, bool fixReference) { ItemPrefab = prefab; ItemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null; }
    }

    /// A cooking conversion waiting to be put on its station.
    public class CustomItemConversion
    {
        public CookingConversionConfig Config { get; }
        public CustomItemConversion(CookingConversionConfig config) { Config = config; }
    }

    /// A creature prefab with the drops and spawn rules to give it.
    public class CustomCreature
    {
        public GameObject Prefab { get; }
        public CreatureConfig Config { get; }
        public CustomCreature(GameObject prefab, bool fixReference, CreatureConfig config) { Prefab = prefab; Config = config ?? new CreatureConfig(); }
    }

    /// Translations of one plug-in, kept per language ("English", ...), keys without the '$'.
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            if (string.IsNullOrEmpty(language) || words == null) return;
            if (!Languages.TryGetValue(language, out var d)) Languages[language] = d = new Dictionary<string, string>();
            foreach (var kv in words) d[kv.Key.TrimStart('$')] = kv.Value;
            LocalizationManager.Push();
        }
        public bool TryTranslate(string language, string key, out string text)
        {
            text = null;
            return Languages.TryGetValue(language ?? "", out var d) && d.TryGetValue(key.TrimStart('$'), out text);
        }
    }
}
