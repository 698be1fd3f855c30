/*
 * Stand-in for Unity's rendering objects (UnityEngine.CoreModule): textures, render textures,
 * Graphics blits and copies, materials, shaders, meshes, renderers and layers. There is no GPU:
 * textures keep their pixels in memory, a blit samples the source with point filtering, materials
 * and meshes keep whatever is set on them, and renderers only hold their materials.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        private Color32[] pixels;
        internal int width_, height_;

        public virtual int width { get => width_; set => width_ = value; }
        public virtual int height { get => height_; set => height_ = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        // Row-major from the bottom row, as Unity orders pixels; allocated on first use.
        internal Color32[] Pixels
        {
            get
            {
                int count = Math.Max(0, width_) * Math.Max(0, height_);
                if (pixels == null || pixels.Length != count) pixels = new Color32[count];
                return pixels;
            }
        }
        internal Color32 PixelAt(int x, int y)
        {
            x = Mathf.Clamp(x, 0, width_ - 1);
            y = Mathf.Clamp(y, 0, height_ - 1);
            return Pixels[y * width_ + x];
        }
    }

    public class Texture2D : Texture
    {
        // The encoded image LoadImage was given, kept as it came.
        internal byte[] encoded;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            width_ = width;
            height_ = height;
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode is set. Unity clamps
        /// or repeats them according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { return PixelAt(x, y); }
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width_ && y < height_) Pixels[y * width_ + x] = color;
        }
        public Color32[] GetPixels32() { return (Color32[])Pixels.Clone(); }
        public Color[] GetPixels() { return Array.ConvertAll(Pixels, c => (Color)c); }
        /// <summary>
        /// An array of the wrong length is copied partly here. Unity throws when the count does not
        /// match the texture's pixel count.
        /// </summary>
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length)); }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            var pixels = Pixels;
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                {
                    int tx = x + col, ty = y + row;
                    if (tx >= 0 && ty >= 0 && tx < width_ && ty < height_) pixels[ty * width_ + tx] = colors[row * blockWidth + col];
                }
        }
        public void SetPixels(Color[] colors) { SetPixels32(Array.ConvertAll(colors, c => (Color32)c)); }

        public void Apply() { Apply(true, false); }
        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }
        /// <summary>
        /// Apply only records the readable flag. Nothing is uploaded and no mipmaps are built.
        /// Pixel reads still work after makeNoLongerReadable, where Unity throws because the
        /// texture is not readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        public bool Reinitialize(int width, int height)
        {
            width_ = width;
            height_ = height;
            return true;
        }

        /// <summary>Copies a block of the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            // With no active render texture this copies nothing. Unity reads from the screen's
            // back buffer instead.
            if (from == null) return;
            int x0 = (int)source.x, y0 = (int)source.y;
            for (int row = 0; row < (int)source.height; row++)
                for (int col = 0; col < (int)source.width; col++)
                {
                    int sx = x0 + col, sy = y0 + row;
                    if (sx < from.width_ && sy < from.height_) SetPixel(destX + col, destY + row, from.PixelAt(sx, sy));
                }
        }
    }

    /// <summary>Texture2D.LoadImage: keeps the PNG or JPEG bytes and takes the size from the header.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || !TryReadSize(data, out int width, out int height)) return false;
            tex.width_ = width;
            tex.height_ = height;
            // The image is not decoded, so the pixels stay transparent black and format keeps its
            // old value. Unity decodes the image into the texture.
            tex.encoded = data;
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }

        private static bool TryReadSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            // PNG: the signature, then the IHDR chunk with big-endian width and height.
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47
                && data[12] == (byte)'I' && data[13] == (byte)'H' && data[14] == (byte)'D' && data[15] == (byte)'R')
            {
                width = BigEndian(data, 16);
                height = BigEndian(data, 20);
                return width > 0 && height > 0;
            }
            // JPEG: walk the segments to the first start-of-frame marker.
            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < data.Length)
                {
                    if (data[i] != 0xFF) return false;
                    byte marker = data[i + 1];
                    if (marker == 0xFF) { i++; continue; }
                    int length = (data[i + 2] << 8) | data[i + 3];
                    bool startOfFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (startOfFrame)
                    {
                        height = (data[i + 5] << 8) | data[i + 6];
                        width = (data[i + 7] << 8) | data[i + 8];
                        return width > 0 && height > 0;
                    }
                    i += 2 + length;
                }
            }
            return false;
        }
        private static int BigEndian(byte[] data, int at) { return (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3]; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            width_ = width;
            height_ = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public static RenderTexture GetTemporary(int width, int height) { return GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Each call returns a new texture and ReleaseTemporary drops nothing. Unity pools
            // temporary render textures and reuses them.
            return new RenderTexture(width, height, depthBuffer, format);
        }
        public static void ReleaseTemporary(RenderTexture temp) { }
        public bool Create() { return true; }
        public void Release() { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, Vector2.one, Vector2.zero); }

        /// <summary>Fills dest from the part of source at UV offset with UV size scale, sampling point-filtered.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Sampling is point-filtered regardless of source.filterMode, and a null dest falls
            // back to RenderTexture.active. Unity draws to the screen for a null dest and makes
            // dest the active render target afterwards, which this stub does not.
            var target = (dest ?? RenderTexture.active)?.Pixels;
            if (source == null || target == null || source.width_ <= 0 || source.height_ <= 0) return;
            int width = (dest ?? RenderTexture.active).width_, height = target.Length / Math.Max(1, width);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    float u = offset.x + (x + 0.5f) / width * scale.x;
                    float v = offset.y + (y + 0.5f) / height * scale.y;
                    target[y * width + x] = source.PixelAt(Mathf.FloorToInt(u * source.width_), Mathf.FloorToInt(v * source.height_));
                }
        }

        public static void CopyTexture(Texture src, Texture dst) { CopyTexture(src, 0, 0, 0, 0, src.width_, src.height_, dst, 0, 0, 0, 0); }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            // Element and mip arguments are ignored, and the copy lands in the pixels that
            // GetPixel reads. Unity copies only GPU data and leaves a readable texture's CPU copy
            // untouched.
            var from = src.Pixels;
            var to = dst.Pixels;
            for (int row = 0; row < srcHeight; row++)
                for (int col = 0; col < srcWidth; col++)
                {
                    int sx = srcX + col, sy = srcY + row, tx = dstX + col, ty = dstY + row;
                    if (sx < src.width_ && sy < src.height_ && tx < dst.width_ && ty < dst.height_)
                        to[ty * dst.width_ + tx] = from[sy * src.width_ + sx];
                }
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();

        private Shader(string name) { this.name = name; }

        // Every shader name is found: the game's shaders are all assumed present.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (byName)
            {
                if (!byName.TryGetValue(name, out var shader)) byName[name] = shader = new Shader(name);
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (propertyIds)
            {
                if (!propertyIds.TryGetValue(name, out int id)) propertyIds[name] = id = propertyIds.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var pair in source.properties) properties[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        /// <summary>
        /// This is true only for properties that were set on this material. Unity answers from what
        /// the shader declares.
        /// </summary>
        public bool HasProperty(int nameID) { return properties.ContainsKey(nameID); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { properties[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return properties.TryGetValue(nameID, out var v) && v is Color c ? c : Color.white; }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { properties[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return properties.TryGetValue(nameID, out var v) && v is float f ? f : 0f; }

        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public int GetInt(int nameID) { return (int)GetFloat(nameID); }

        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { properties[nameID] = value; }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return properties.TryGetValue(nameID, out var v) && v is Vector4 x ? x : Vector4.zero; }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { properties[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return properties.TryGetValue(nameID, out var v) ? v as Texture : null; }
    }

    public sealed class Mesh : Object
    {
        private int[][] subMeshes = { Array.Empty<int>() };

        public Mesh() { name = ""; }

        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Color32[] colors32 { get => Array.ConvertAll(colors, c => (Color32)c); set => colors = Array.ConvertAll(value, c => (Color)c); }
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Vector2[] uv2 { get; set; } = Array.Empty<Vector2>();
        public int vertexCount => vertices.Length;
        public int subMeshCount
        {
            get => subMeshes.Length;
            set { Array.Resize(ref subMeshes, Math.Max(1, value)); for (int i = 0; i < subMeshes.Length; i++) subMeshes[i] ??= Array.Empty<int>(); }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subMeshes) all.AddRange(s); return all.ToArray(); }
            set => subMeshes = new[] { value ?? Array.Empty<int>() };
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= subMeshes.Length) subMeshCount = submesh + 1;
            subMeshes[submesh] = triangles ?? Array.Empty<int>();
        }
        public int[] GetTriangles(int submesh) { return (int[])subMeshes[submesh].Clone(); }
        public void Clear() { Clear(true); }
        public void Clear(bool keepVertexLayout)
        {
            vertices = Array.Empty<Vector3>(); normals = Array.Empty<Vector3>(); colors = Array.Empty<Color>();
            uv = Array.Empty<Vector2>(); uv2 = Array.Empty<Vector2>(); subMeshes = new[] { Array.Empty<int>() };
        }
        public void MarkDynamic() { }
        public void RecalculateBounds() { }
    }

    public class Renderer : Component
    {
        private Material[] materials_ = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        /// <summary>
        /// This tests only enabled and active in hierarchy. Unity's value means some camera
        /// currently renders it.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Material sharedMaterial { get => materials_.Length > 0 ? materials_[0] : null; set => materials_ = new[] { value }; }
        /// <summary>
        /// This returns the shared material itself. Unity gives each renderer its own copy on first
        /// access, so changes here reach every renderer sharing it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])materials_.Clone(); set => materials_ = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// This returns the shared mesh, creating one only when none is set. Unity hands out a
        /// per-filter copy of the shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public struct LayerMask
    {
        private static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { value = intVal }; }

        // The game's own layers are not known here, so a new name takes the next free user layer.
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (names)
            {
                int index = names.IndexOf(layerName);
                if (index >= 0) return index;
                if (names.Count >= 32) return -1;
                names.Add(layerName);
                return names.Count - 1;
            }
        }
        public static string LayerToName(int layer) { lock (names) return layer >= 0 && layer < names.Count ? names[layer] : ""; }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var name in layerNames) { int layer = NameToLayer(name); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }
}
