/*
 * Registers region-tinted item copies from a fixed table. For each row, Register asks AddClone to
 * clone the vanilla source through Jotunn, point its texts at tokens, tint its materials and first
 * icon, and add it to the ItemManager. It then copies the source's stack size and records the name
 * and description texts in the shared dictionary. Rows whose source is missing or that Jotunn
 * rejects are skipped and left out of the Registered count, and Ids offers the table's item ids as
 * a set.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SyvoNor.Content
{
    /// <summary>
    /// Region-tinted copies of wolf and bear pelts, hides and trophies: each one clones its vanilla
    /// item through Jotunn, tints its materials and icon, and keeps the source's stack size.
    /// </summary>
    internal static class CreatureVariantItems
    {
        /// <summary>
        /// One table entry; the constructor takes hex third, before name and description, unlike
        /// the field order.
        /// </summary>
        internal struct Row
        {
            public string Id, Source, Name, Desc, Hex;
            public Row(string id, string source, string hex, string name, string desc) { Id = id; Source = source; Hex = hex; Name = name; Desc = desc; }
        }
        /// <summary>
        /// Source must name a vanilla item prefab, and Id becomes both the new item's name and the
        /// base of its text tokens, so ids must not repeat. Hex is six hex digits without a leading
        /// '#'.
        /// </summary>
        internal static readonly Row[] Rows =
        {
            new Row("VGM_WolfPelt_BlackForest", "WolfPelt", "34322E", "Dire Wolf Pelt", "A near-black pelt from a Dire Wolf of the Black Forest. Works wherever a wolf pelt is asked for."),
            new Row("VGM_TrophyWolf_BlackForest", "TrophyWolf", "3D3C3A", "Dire Wolf Trophy", "The dark head of a Dire Wolf. Counts as a wolf trophy."),
            new Row("VGM_WolfPelt_Swamp", "WolfPelt", "4F4630", "Bog Wolf Pelt", "A matted, olive-mud pelt from a Bog Wolf. Works wherever a wolf pelt is asked for."),
            new Row("VGM_TrophyWolf_Swamp", "TrophyWolf", "4F4630", "Bog Wolf Trophy", "The head of a Bog Wolf, still smelling of the mire. Counts as a wolf trophy."),
            new Row("VGM_WolfPelt_Plains", "WolfPelt", "7A6040", "Heath Wolf Pelt", "A dun steppe pelt from a Heath Wolf. Works wherever a wolf pelt is asked for."),
            new Row("VGM_TrophyWolf_Plains", "TrophyWolf", "8A7048", "Heath Wolf Trophy", "The head of a Heath Wolf that shadowed the lox herds. Counts as a wolf trophy."),
            new Row("VGM_WolfPelt_Mistlands", "WolfPelt", "3E5257", "Mist Wolf Pelt", "A teal-grey pelt from a Mist Wolf, damp to the touch. Works wherever a wolf pelt is asked for."),
            new Row("VGM_TrophyWolf_Mistlands", "TrophyWolf", "3E5257", "Mist Wolf Trophy", "The head of a Mist Wolf. Counts as a wolf trophy."),
            new Row("VGM_WolfPelt_Ashlands", "WolfPelt", "2A3234", "Ash Wolf Pelt", "A charred blue-black pelt from an Ash Wolf. Works wherever a wolf pelt is asked for."),
            new Row("VGM_TrophyWolf_Ashlands", "TrophyWolf", "2A3234", "Ash Wolf Trophy", "The soot-dark head of an Ash Wolf. Counts as a wolf trophy."),
            new Row("VGM_WolfPelt_DeepNorth", "WolfPelt", "B4C6D0", "Frost Wolf Pelt", "An ice-blue, rime-stiff pelt from a Frost Wolf. Works wherever a wolf pelt is asked for."),
            new Row("VGM_TrophyWolf_DeepNorth", "TrophyWolf", "C4D6E0", "Frost Wolf Trophy", "The pale head of a Frost Wolf. Counts as a wolf trophy."),
            new Row("VGM_BjornHide_Swamp", "BjornHide", "3A3524", "Bog Bjorn Hide", "A rot-olive bear hide from a Bog Bjorn. Works wherever a bear hide is asked for."),
            new Row("VGM_TrophyBjorn_Swamp", "TrophyBjorn", "3F3A26", "Bog Bjorn Trophy", "The head of a Bog Bjorn, half eaten by the swamp. Counts as a bear trophy."),
            new Row("VGM_BjornHide_Mountain", "BjornHide", "77736B", "Crag Bjorn Hide", "A silvertip bear hide from a Crag Bjorn. Works wherever a bear hide is asked for."),
            new Row("VGM_TrophyBjorn_Mountain", "TrophyBjorn", "8A867E", "Crag Bjorn Trophy", "The grizzled head of a Crag Bjorn. Counts as a bear trophy."),
            new Row("VGM_BjornHide_DeepNorth", "BjornHide", "C8D2D8", "Frost Bjorn Hide", "A thick polar-white hide from a Frost Bjorn. Works wherever a bear hide is asked for."),
            new Row("VGM_TrophyBjorn_DeepNorth", "TrophyBjorn", "DDE4E8", "Frost Bjorn Trophy", "The white head of a Frost Bjorn. Counts as a bear trophy."),
            new Row("VGM_TrophyBjornUndead_Swamp", "TrophyBjornUndead", "33301F", "Swamp Vile Trophy", "The rotting head of a Swamp Vile. Counts as a Vile trophy."),
            new Row("VGM_TrophyBjornUndead_Mistlands", "TrophyBjornUndead", "3E4E50", "Mist Vile Trophy", "The teal-grey head of a Mist Vile. Counts as a Vile trophy."),
            new Row("VGM_TrophyBjornUndead_Ashlands", "TrophyBjornUndead", "2A2624", "Ash Vile Trophy", "The charcoal head of an Ash Vile. Counts as a Vile trophy."),
            new Row("VGM_TrophyBjornUndead_Charred", "TrophyBjornUndead", "2B1A14", "Charred Vile Trophy", "The scorched head of a Charred Vile, still warm. Counts as a Vile trophy."),
        };

        /// <summary>Default aliases: each vanilla item followed by its variants.</summary>
        internal const string DefaultAliases =
            "WolfPelt=VGM_WolfPelt_BlackForest,VGM_WolfPelt_Swamp,VGM_WolfPelt_Plains,VGM_WolfPelt_Mistlands,VGM_WolfPelt_Ashlands,VGM_WolfPelt_DeepNorth;"
          + "TrophyWolf=VGM_TrophyWolf_BlackForest,VGM_TrophyWolf_Swamp,VGM_TrophyWolf_Plains,VGM_TrophyWolf_Mistlands,VGM_TrophyWolf_Ashlands,VGM_TrophyWolf_DeepNorth;"
          + "BjornHide=VGM_BjornHide_Swamp,VGM_BjornHide_Mountain,VGM_BjornHide_DeepNorth;"
          + "TrophyBjorn=VGM_TrophyBjorn_Swamp,VGM_TrophyBjorn_Mountain,VGM_TrophyBjorn_DeepNorth;"
          + "TrophyBjornUndead=VGM_TrophyBjornUndead_Swamp,VGM_TrophyBjornUndead_Mistlands,VGM_TrophyBjornUndead_Ashlands,VGM_TrophyBjornUndead_Charred";

        private static HashSet<string> _ids;
        /// <summary>
        /// Built on the first read and cached afterwards; comparison is ordinal, so case must match
        /// exactly.
        /// </summary>
        internal static HashSet<string> Ids
        {
            get
            {
                if (_ids != null) return _ids;
                var s = new HashSet<string>(StringComparer.Ordinal);
                foreach (Row r in Rows) s.Add(r.Id);
                return _ids = s;
            }
        }

        /// <summary>
        /// Counts rows added successfully; it only grows, and VariantContent reads it for its
        /// summary log.
        /// </summary>
        internal static int Registered;

        internal static void Register(Dictionary<string, string> words)
        {
            foreach (Row row in Rows)
            {
                // The '#' is added here because Hex is stored bare and TryParseHtmlString expects
                // the leading sign.
                ColorUtility.TryParseHtmlString("#" + row.Hex, out Color tint);
                // Example: VGM_WolfPelt_Swamp gives item_vgm_wolfpelt_swamp, and its description
                // key is item_vgm_wolfpelt_swamp_desc.
                string token = "item_" + row.Id.ToLowerInvariant();
                GameObject clone = AddClone(row.Id, row.Source, token, tint);
                if (clone == null) continue;
                // Stack size is read from the source prefab, and 0 means the lookup failed. A
                // source with stack 100 gives the clone 100, while an unresolvable source gives it
                // 50.
                int sourceStack = PrefabStack(row.Source);
                clone.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = sourceStack > 0 ? sourceStack : 50;
                // These texts go into the dictionary that VariantContent.Register hands back to
                // its caller.
                words[token] = row.Name;
                words[token + "_desc"] = row.Desc;
                Registered++;
            }
            VariantContent.Log.LogInfo(string.Format("Creature variant items: {0} of {1} pelts, hides and trophies registered.", Registered, Rows.Length));
        }

        /// <summary>
        /// Returns the new prefab, or null when the source is missing, Jotunn refuses the item or
        /// anything throws; each of these cases is logged as a warning.
        /// </summary>
        private static GameObject AddClone(string id, string source, string nameToken, Color tint)
        {
            try
            {
                var custom = new CustomItem(id, source);
                if (custom.ItemPrefab == null || custom.ItemDrop == null)
                {
                    VariantContent.Log.LogWarning("Skipped " + id + ": vanilla source prefab '" + source + "' was not found.");
                    return null;
                }
                var shared = custom.ItemDrop.m_itemData.m_shared;
                // The "$" prefix turns name and description into tokens that match the keys
                // Register writes without it.
                shared.m_name = "$" + nameToken;
                shared.m_description = "$" + nameToken + "_desc";
                // r.materials hands back per-renderer material instances, and the tint goes into
                // their _Color, so it multiplies the existing texture rather than remapping it as
                // Recolor.Gradient does.
                foreach (Renderer r in custom.ItemPrefab.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.materials)
                        if (m != null && m.HasProperty("_Color")) m.color = tint;
                // Only the first icon is tinted, and the icon array is replaced by that one
                // sprite; when tinting fails, the original icons stay.
                Sprite original = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                Sprite tinted = TintIcon(original, tint);
                if (tinted != null) shared.m_icons = new[] { tinted };
                // A false return from AddItem makes Register skip the row, so it is neither
                // counted nor given texts.
                if (!ItemManager.Instance.AddItem(custom)) { VariantContent.Log.LogWarning("Jotunn rejected item " + id); return null; }
                return custom.ItemPrefab;
            }
            catch (Exception e) { VariantContent.Log.LogWarning("Could not clone " + id + " from " + source + ": " + e.Message); return null; }
        }

        private static int PrefabStack(string source)
        {
            // Any failure yields 0, which Register treats as unknown.
            try { var p = PrefabManager.Instance.GetPrefab(source); var d = p ? p.GetComponent<ItemDrop>() : null; return d != null ? d.m_itemData.m_shared.m_maxStackSize : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Unlike Recolor.TintIcon, this replaces each pixel outright: its luminance picks a shade
        /// between 0.42 and 1.65 times the tint, and alpha is kept. Example: a white pixel (lum
        /// 1.0) becomes 1.65 × tint, and a black one becomes 0.42 × tint.
        /// </summary>
        private static Sprite TintIcon(Sprite source, Color tint)
        {
            if (source == null) return null;
            RenderTexture rt = null, prev = RenderTexture.active;
            try
            {
                Rect r = source.textureRect;
                int w = Mathf.Max(1, Mathf.RoundToInt(r.width)), h = Mathf.Max(1, Mathf.RoundToInt(r.height));
                rt = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source.texture, rt);
                RenderTexture.active = rt;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // ReadPixels copies from the active render texture, and only the sprite's rect, so
                // a sprite packed in an atlas comes out on its own.
                tex.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0, false);
                tex.Apply(false, false);
                Color[] px = tex.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = px[i];
                    float lum = c.r * 0.30f + c.g * 0.59f + c.b * 0.11f;
                    float shade = Mathf.Lerp(0.42f, 1.65f, lum);
                    px[i] = new Color(tint.r * shade, tint.g * shade, tint.b * shade, c.a);
                }
                tex.SetPixels(px);
                tex.Apply(false, false);
                // Sprite.Create expects a pivot as a fraction of the rect, hence the division by
                // the source size.
                var p = new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height);
                return Sprite.Create(tex, new Rect(0, 0, w, h), p, source.pixelsPerUnit);
            }
            catch (Exception e) { VariantContent.Log.LogWarning("Item icon recolor skipped: " + e.Message); return null; }
            finally { RenderTexture.active = prev; if (rt != null) RenderTexture.ReleaseTemporary(rt); }
        }
    }
}
