/*
 * Makes a recoloured copy of a hue-shader material's main texture from a look string such as
 * "fur=RRGGBB,ember=0.x,ref=L". Get caches the result by texture id plus look and remembers which
 * keys failed. Build reads the source through a temporary RenderTexture and repaints each pixel's
 * luma around the target colour. On 256x256 textures it can add noise-driven ember streaks, and it
 * fades saturated blue and red pixels back to their source colour. Smooth, Hash and VNoise supply
 * the smoothstep ramps and the two-octave value noise that the streaks use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SyvoNor
{
    /// <summary>
    /// Runtime fur-tint engine for hue-shader bodies. Works on the texture DATA, like an image editor:
    /// read each pixel of the mat's _MainTex and repaint its luminance through the target colour:
    ///   out = target * (L / reference_L)   (+ optional ember streaks)
    /// Strongly saturated blue glow and red accents are blended back to their original colour.
    /// GPU-read (RenderTexture -> ReadPixels) so it works on the game's compressed/streamed textures. One
    /// re-colored copy per source texture + look is CACHED (separate runtime Texture2D: the shared instance
    /// is never touched; a mat that gets a new texture simply rebuilds through the key miss).
    /// </summary>
    internal static class FurLook
    {
        internal static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int HueId = Shader.PropertyToID("_Hue");
        /// <summary>
        /// Key is "instanceID|look". A cached texture that Unity has destroyed compares equal to
        /// null, so Get rebuilds it.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _cache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keys that failed once, whether Build returned null or threw. They are never tried again,
        /// so the failure is logged only once.
        /// </summary>
        private static readonly HashSet<string> _failed = new HashSet<string>();

        /// <summary>Re-colored fur texture for a material + variant look. Null when not applicable (the
        /// caller must fall back to its old behaviour): not a hue-bodied mat, look unparseable, or a build
        /// failure (logged once).</summary>
        internal static Texture Get(Material m, string look)
        {
            if (m == null || string.IsNullOrEmpty(look) || !m.HasProperty(HueId) || !m.HasProperty(MainTexId))
                return null;
            Texture src = m.GetTexture(MainTexId);
            if (src == null) return null; // nothing set on this mat YET — don't cache that (it may fill in later)
            // The key uses the source texture's instance id, so a material that is given a
            // different texture gets its own entry.
            string key = src.GetInstanceID() + "|" + look;
            if (_cache.TryGetValue(key, out var cached) && cached != null) return cached;
            // Checked after the cache lookup, so a key already built is never blocked.
            if (_failed.Contains(key)) return null;
            try
            {
                cached = Build(src, look);
                if (cached == null) { _failed.Add(key); return null; }
                _cache[key] = cached;
                WorldPlugin.Log?.LogInfo($"[variants] fur look '{look}' built from '{src.name}' ({src.width}x{src.height}, runtime copy)");
                return cached;
            }
            catch (Exception e)
            {
                _failed.Add(key);
                WorldPlugin.Log?.LogWarning($"[variants] fur look '{look}' failed on '{src.name}': {e.Message}");
                return null;
            }
        }

        /// <summary>"fur=RRGGBB,ember=0.x" -> target colour + ember mix.
        /// "ref=L" overrides the anchor luminance (default 0.57).</summary>
        private static bool ParseLook(string look, out Color target, out float ember, out float mid)
        {
            // The defaults stay when a part is missing: grey, no ember, anchor 0.57. Only a valid
            // six-digit fur part makes the method return true.
            target = Color.grey; ember = 0f; mid = 0.57f; bool any = false;
            foreach (var part in look.Split(','))
            {
                var kv = part.Split('=');
                // Parts that don't have exactly one '=' are ignored.
                if (kv.Length != 2) continue;
                string k = kv[0].Trim().ToLowerInvariant();
                string v = kv[1].Trim().TrimStart('#');
                if (k == "fur" && v.Length == 6)
                {
                    // Each two-digit hex pair becomes a 0-1 channel. For example "FF8000" gives
                    // (1, 0.502, 0). Non-hex digits make Convert throw, and Get catches that and
                    // marks the key as failed.
                    target = new Color(Convert.ToInt32(v.Substring(0, 2), 16) / 255f,
                                       Convert.ToInt32(v.Substring(2, 2), 16) / 255f,
                                       Convert.ToInt32(v.Substring(4, 2), 16) / 255f, 1f);
                    any = true;
                }
                else if (k == "ember")
                    float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out ember);
                else if (k == "ref" && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) && r > 0.05f)
                    mid = r;
            }
            ember = Mathf.Clamp01(ember);
            return any;
        }

        private static Texture2D Build(Texture src, string look)
        {
            if (!ParseLook(look, out Color target, out float ember, out float mid))
                return null;
            int w = src.width, h = src.height;
            // Zero-sized textures, and textures larger than 4096 on either side, are refused, and
            // Get marks the key as failed.
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096) return null; // temp-RT budget guard

            // Source pixels via the GPU (works for compressed/streamed textures; no isReadable needed).
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previously active target is saved here and restored in finally, so other
            // rendering isn't left drawing into the released temporary texture.
            RenderTexture prev = RenderTexture.active;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false);
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }

            var px = tex.GetPixels32();
            for (int y = 0; y < h; y++)
            {
                // Vertical texture coordinate at the pixel centre, worked out once per row for the
                // ember region below.
                float v = (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    var p = px[i];
                    float fr = p.r / 255f, fg = p.g / 255f, fb = p.b / 255f;
                    Color.RGBToHSV(new Color(fr, fg, fb), out float hue, out float sat, out float lum);
                    // Saturated blue glow and red accents keep their original colour (blended back below).
                    float keep = 0f;
                    // Blue-ish hues (0.45-0.70) start to be kept at saturation 0.08 and are fully
                    // kept at 0.25. Red-ish hues need 0.32-0.45, so dull browns near red are still
                    // repainted.
                    if (hue > 0.45f && hue < 0.70f) keep = Smooth(0.08f, 0.25f, sat);
                    else if (hue < 0.08f || hue > 0.92f) keep = Smooth(0.32f, 0.45f, sat);
                    // Rec. 601 luma weights.
                    float luma = 0.299f * fr + 0.587f * fg + 0.114f * fb;

                    // A pixel whose luma equals the anchor becomes exactly the target colour. With
                    // anchor 0.57, luma 0.285 gives half the target, and brighter pixels are
                    // capped at 1 per channel.
                    float ratio = luma / mid;
                    float outR = Mathf.Min(1f, target.r * ratio);
                    float outG = Mathf.Min(1f, target.g * ratio);
                    float outB = Mathf.Min(1f, target.b * ratio);

                    // Optional ember streaks in a fixed region of 256x256 textures, on darker pixels only.
                    if (ember > 0f && w == 256 && h == 256)
                    {
                        float u = (x + 0.5f) / w;
                        // Smooth ramps make a soft-edged box, with u about 0.37-0.71 and v about
                        // 0.27-0.53. The last factor fades the streaks out on pixels with luma
                        // above 0.3-0.4.
                        float region = Smooth(0.37f, 0.4f, u) * (1f - Smooth(0.68f, 0.71f, u))
                                     * Smooth(0.27f, 0.3f, v) * (1f - Smooth(0.5f, 0.53f, v))
                                     * (1f - Smooth(0.3f, 0.4f, luma));
                        if (region > 0f)
                        {
                            // The noise is scaled by x/18 across and y/2.2 down, so it changes
                            // much faster vertically and forms horizontal streaks. The two octaves
                            // are mixed 0.65/0.35.
                            float n = VNoise(u * w / 18f, v * h / 2.2f, 7) * 0.65f + VNoise(u * w / 7f, v * h / 1.2f, 3) * 0.35f;
                            float e = region * Smooth(0.66f, 0.8f, n) * ember;
                            // Moves the colour toward orange (1, 0.42, 0.1) by the streak weight
                            // e.
                            outR += (1f - outR) * e;
                            outG += (0.42f - outG) * e;
                            outB += (0.1f - outB) * e;
                        }
                    }

                    // Applied last, so kept blue and red pixels go back to their source colour
                    // even inside the ember region.
                    outR += (fr - outR) * keep;
                    outG += (fg - outG) * keep;
                    outB += (fb - outB) * keep;
                    // Alpha is copied unchanged from the source pixel.
                    px[i] = new Color32(
                        (byte)Mathf.RoundToInt(outR * 255f),
                        (byte)Mathf.RoundToInt(outG * 255f),
                        (byte)Mathf.RoundToInt(outB * 255f),
                        p.a);
                }
            }
            tex.SetPixels32(px);
            tex.name = src.name + "_milara_fur";
            tex.filterMode = src.filterMode;
            tex.wrapMode = src.wrapMode;
            tex.anisoLevel = src.anisoLevel;
            // Rebuilds the mipmaps from the new pixels and makes the texture non-readable, so
            // later GetPixels calls on it will fail.
            tex.Apply(true, true); // regenerate mips, drop the CPU copy
            return tex;
        }

        // -- value noise for the ember streaks --
        private static float Smooth(float a, float b, float x)
        {
            // Smoothstep: 0 at or below a, 1 at or above b, and an S-curve in between. For example
            // Smooth(0.3, 0.4, 0.35) = 0.5.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        private static float Hash(int ix, int iy, int seed)
        {
            // Integer mix of the lattice coordinates and the seed. The final mask keeps 16 bits,
            // so the result lies in 0-1.
            uint h = (uint)(ix * 374761393 + iy * 668265263 + seed * 1442695041);
            h = (h ^ (h >> 13)) * 1274126177u;
            return ((h ^ (h >> 16)) & 0xffffu) / 65535f;
        }

        private static float VNoise(float x, float y, int seed)
        {
            // Value noise: the four surrounding lattice hashes are blended bilinearly with
            // smoothstep-faded fractions, so the result stays within 0-1 and is continuous across
            // cells.
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            xf = xf * xf * (3f - 2f * xf);
            yf = yf * yf * (3f - 2f * yf);
            float n00 = Hash(xi, yi, seed), n10 = Hash(xi + 1, yi, seed);
            float n01 = Hash(xi, yi + 1, seed), n11 = Hash(xi + 1, yi + 1, seed);
            return n00 + (n10 - n00) * xf + (n01 - n00) * yf + (n00 - n10 - n01 + n11) * xf * yf;
        }
    }
}
