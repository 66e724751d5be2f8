// Plain stand-in for the Unity engine (not rebuilt): textures keep their pixels so recolors really change them;
// materials keep their properties; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal Color[] pixels;
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
        protected void Alloc(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Alloc(width, height); }
        /// <summary>
        /// Format, mipChain and linear are ignored by this stub, which always holds plain Color
        /// values. Unity allocates the texture in the requested format, with or without mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height) { }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            var r = new Color[w * h];
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j * w + i] = pixels[(y + j) * width + x + i];
            return r;
        }
        public Color32[] GetPixels32() => Array.ConvertAll(pixels, c => (Color32)c);
        public void SetPixels(Color[] px) { Array.Copy(px, pixels, Math.Min(px.Length, pixels.Length)); }
        public void SetPixels32(Color32[] px) { SetPixels(Array.ConvertAll(px, c => (Color)c)); }
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        /// <summary>
        /// Does nothing in this stub, since the pixel array is the only copy. In Unity, Apply
        /// uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// Copies from RenderTexture.active into this texture at (dx, dy).
        public void ReadPixels(Rect src, int dx, int dy, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int j = 0; j < (int)src.height; j++)
                for (int i = 0; i < (int)src.width; i++)
                    pixels[(dy + j) * width + dx + i] = rt.pixels[((int)src.y + j) * rt.width + (int)src.x + i];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int w, int h) { Alloc(w, h); }
        /// <summary>
        /// Builds a new texture on every call and ignores depth and format, and ReleaseTemporary
        /// does nothing. Unity reuses pooled textures instead.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f) => new RenderTexture(w, h);
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw) => new RenderTexture(w, h);
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public static class Graphics
    {
        /// Copies the source pixels into the render texture (same size, or nearest sampling).
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int j = 0; j < dest.height; j++)
                for (int i = 0; i < dest.width; i++)
                    dest.pixels[j * dest.width + i] = source.pixels[j * source.height / dest.height * source.width + i * source.width / dest.width];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = tex, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string n) { if (!ids.TryGetValue(n, out int id)) ids[n] = id = ids.Count + 1; return id; }
        internal static string NameOf(int id) { foreach (var kv in ids) if (kv.Value == id) return kv.Key; return null; }
    }

    public class Material : Object
    {
        internal Dictionary<string, object> props = new Dictionary<string, object>();
        internal HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public Material(Shader s) { shader = s; props["_Color"] = Color.white; props["_MainTex"] = null; }
        public Material(Material m)
        {
            shader = m.shader; name = m.name;
            props = new Dictionary<string, object>(m.props); keywords = new HashSet<string>(m.keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// A property exists here once it has been set. Unity answers from the properties the
        /// shader declares.
        /// </summary>
        public bool HasProperty(string n) => props.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id) ?? "");
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : Color.clear;
        public void SetColor(string n, Color c) { props[n] = c; }
        public void SetColor(int id, Color c) { SetColor(Shader.NameOf(id), c); }
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id) ?? "");
        public void SetFloat(string n, float f) { props[n] = f; }
        public void SetFloat(int id, float f) { SetFloat(Shader.NameOf(id), f); }
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id) ?? "");
        public void SetTexture(string n, Texture t) { props[n] = t; }
        public void SetTexture(int id, Texture t) { SetTexture(Shader.NameOf(id), t); }
        public void EnableKeyword(string k) { keywords.Add(k); }
        public void DisableKeyword(string k) { keywords.Remove(k); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public void SetColor(string n, Color c) { props[n] = c; }
        public void SetColor(int id, Color c) { props[Shader.NameOf(id)] = c; }
        public void SetFloat(string n, float f) { props[n] = f; }
        public void SetFloat(int id, float f) { props[Shader.NameOf(id)] = f; }
        public void SetTexture(string n, Texture t) { props[n] = t; }
        public void SetTexture(int id, Texture t) { props[Shader.NameOf(id)] = t; }
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : Color.clear;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void Clear() { props.Clear(); }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        internal Material[] mats = new Material[0];
        internal MaterialPropertyBlock block;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        /// Like Unity, reading the instance materials makes the renderer own copies of them.
        public Material material { get { var m = materials; return m.Length > 0 ? m[0] : null; } set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++) if (mats[i] != null && !mats[i].name.EndsWith(" (Instance)")) mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
                return (Material[])mats.Clone();
            }
            set => mats = (Material[])value.Clone();
        }
        public void SetPropertyBlock(MaterialPropertyBlock b) { block = new MaterialPropertyBlock(); foreach (var kv in b.props) block.props[kv.Key] = kv.Value; }
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.props.Clear(); if (block != null) foreach (var kv in block.props) b.props[kv.Key] = kv.Value; }
        public bool HasPropertyBlock() => block != null;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Collider : Component { public bool enabled = true; }
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool isKinematic;
        /// <summary>
        /// Only VelocityChange changes velocity, and isKinematic is not checked. Unity also applies
        /// the other modes and ignores forces on a kinematic body.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode) { if (mode == ForceMode.VelocityChange) velocity += f; }
    }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new List<Camera>();
        /// <summary>
        /// Unity returns the first enabled camera tagged MainCamera; this stub ignores tags.
        /// </summary>
        public static Camera main { get { all.RemoveAll(c => !c); return all.Find(c => c.enabled && c.gameObject.activeInHierarchy); } }
    }

    public struct RaycastHit { public Vector3 point; public Collider collider; public float distance; }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    /// There is no world geometry in the stand-in, so a ray never hits.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q) { hit = default; return false; }
    }
    public static class LayerMask
    {
        private static readonly List<string> layers = new List<string> { "Default" };
        public static int GetMask(params string[] names)
        {
            int m = 0;
            // An unknown name becomes a new layer here and gets a bit, whereas Unity leaves out
            // undefined layer names.
            foreach (var n in names) { int i = layers.IndexOf(n); if (i < 0) { layers.Add(n); i = layers.Count - 1; } m |= 1 << i; }
            return m;
        }
    }
}

namespace TMPro
{
    /// Plain stand-in for TextMeshPro's text component: it only keeps its text.
    public class TMP_Text : UnityEngine.Behaviour { public string text; }
}
