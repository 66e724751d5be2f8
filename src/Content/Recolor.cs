/*
 * Recolours prefabs and icons by brightness. Gradient clones each renderer material, swaps in a
 * remapped copy of its main texture and neutralises tint and emission. Remap maps each texel's
 * luminance onto a dark-body-light gradient and keeps its alpha, and TintIcon blends an icon
 * sprite towards a tint. Readable gives both of them CPU-readable copies, and remapped textures
 * are shared through a cache keyed by the caller's key and the texture name.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SyvoNor.Content
{
    /// <summary>
    /// A gradient recolour of a prefab's own textures, tinted dark to body to light by brightness,
    /// so the source's details survive. Originals stay untouched (material clones + readable
    /// texture copies), and remapped textures are cached per key.
    /// </summary>
    internal static class Recolor
    {
        /// <summary>
        /// Keys look like "key/textureName"; a failed remap is stored as null and is not attempted
        /// again for that key.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Works on the sharedMaterials of the given prefab, so every instance made from it
        /// afterwards shows the new materials; particle renderers keep theirs.
        /// </summary>
        internal static void Gradient(GameObject prefab, Color dark, Color body, Color light, string key)
        {
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    if (!src) continue;
                    Material m = new Material(src) { name = src.name + " (" + key + ")" };
                    Texture2D tex = src.HasProperty("_MainTex") ? src.mainTexture as Texture2D : null;
                    if (tex)
                    {
                        string ck = key + "/" + tex.name;
                        if (!Cache.TryGetValue(ck, out Texture2D remapped)) Cache[ck] = remapped = Remap(tex, dark, body, light);
                        if (remapped) m.mainTexture = remapped;
                    }
                    // A white base colour and no emission leave the remapped texture as the only
                    // source of hue, instead of multiplying it by the source's tint.
                    if (m.HasProperty("_Color")) m.color = Color.white;
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                    m.DisableKeyword("_EMISSION");
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Blitting through a temporary sRGB render texture and reading it back gives a copy even
        /// when the source has no readable pixel data. The previously active render target is
        /// restored and the temporary released in every case.
        /// </summary>
        private static Texture2D Readable(Texture src, int w, int h)
        {
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                tex.Apply(true, false);
                return tex;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private static Texture2D Remap(Texture2D src, Color dark, Color body, Color light)
        {
            try
            {
                Texture2D tex = Readable(src, src.width, src.height);
                Color[] px = tex.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = px[i];
                    // Example: a mid-grey texel (0.5, 0.5, 0.5) has lum 0.5, past the 0.45 split,
                    // so it takes body blended about 9% towards light; shade is 1.0, which leaves
                    // that colour unchanged.
                    float lum = Mathf.Clamp01(c.r * 0.30f + c.g * 0.59f + c.b * 0.11f);
                    Color g = lum < 0.45f ? Color.Lerp(dark, body, lum / 0.45f) : Color.Lerp(body, light, (lum - 0.45f) / 0.55f);
                    // the source's own shading survives: darker texels come out darker, brighter ones brighter
                    float shade = Mathf.Lerp(0.80f, 1.20f, lum);
                    px[i] = new Color(Mathf.Clamp01(g.r * shade), Mathf.Clamp01(g.g * shade), Mathf.Clamp01(g.b * shade), c.a);
                }
                tex.SetPixels(px);
                tex.filterMode = src.filterMode;
                tex.wrapMode = src.wrapMode;
                // The second true drops the CPU copy after upload, so the result can't be read
                // back later.
                tex.Apply(true, true);
                tex.name = src.name + "_vgm";
                return tex;
            }
            catch (Exception e)
            {
                VariantContent.Log.LogWarning("recolour skipped for " + src.name + ": " + e.Message);
                // Gradient then keeps the cloned material on its source texture.
                return null;
            }
        }

        // The icon keeps the vanilla silhouette and inventory shading; only the hue family is tinted.
        internal static Sprite TintIcon(Sprite source, Color tint, float strength)
        {
            if (source == null) return null;
            try
            {
                Rect r = source.textureRect;
                int w = Mathf.Max(1, Mathf.RoundToInt(r.width));
                int h = Mathf.Max(1, Mathf.RoundToInt(r.height));
                // The whole texture is read because the sprite may sit inside an atlas; only its
                // textureRect is then copied into a texture of the sprite's own size.
                Texture2D full = Readable(source.texture, source.texture.width, source.texture.height);
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.SetPixels(full.GetPixels(Mathf.RoundToInt(r.x), Mathf.RoundToInt(r.y), w, h));
                Object.Destroy(full);
                Color[] px = tex.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = px[i];
                    float lum = c.r * 0.30f + c.g * 0.59f + c.b * 0.11f;
                    float shade = Mathf.Lerp(0.42f, 1.65f, lum);
                    Color tinted = new Color(tint.r * shade, tint.g * shade, tint.b * shade, c.a);
                    // Strength 0 keeps the icon and 1 fully replaces it. For lum 0.5 the shade is
                    // about 1.035, so a mid-tone lands just above the tint itself. Alpha is
                    // restored, so the silhouette stays as it was.
                    px[i] = Color.Lerp(c, tinted, strength);
                    px[i].a = c.a;
                }
                tex.SetPixels(px);
                tex.Apply(false, false);
                tex.filterMode = source.texture.filterMode;
                // Sprite.Create takes a pivot as a fraction of the rect, so the source's pixel
                // pivot is divided by its size.
                Vector2 pivot = new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height);
                return Sprite.Create(tex, new Rect(0, 0, w, h), pivot, source.pixelsPerUnit);
            }
            catch (Exception e)
            {
                VariantContent.Log.LogWarning("icon recolour skipped: " + e.Message);
                return null;
            }
        }
    }
}
