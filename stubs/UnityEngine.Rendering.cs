// Stand-in for the Unity engine's rendering types (Mesh, Renderer, SkinnedMeshRenderer, Shader, Material,
// Texture2D, ImageConversion): they hold what the plug-in sets and reads; nothing is drawn. Not the engine.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private readonly List<string> shapes = new List<string>();

        public int subMeshCount { get; set; } = 1;
        public int blendShapeCount => shapes.Count;
        public int GetBlendShapeIndex(string blendShapeName) => shapes.IndexOf(blendShapeName);
        public string GetBlendShapeName(int shapeIndex) => shapes[shapeIndex];

        /// <summary>The host's way to give a mesh a named shape; vertex offsets are not kept.</summary>
        public void AddBlendShape(string shapeName) => shapes.Add(shapeName);
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private float[] weights = new float[0];

        public Mesh sharedMesh { get; set; }
        public float GetBlendShapeWeight(int index) => Weights()[index];
        public void SetBlendShapeWeight(int index, float value) => Weights()[index] = value;

        /// <summary>One weight per shape of the current mesh.</summary>
        private float[] Weights()
        {
            int count = sharedMesh ? sharedMesh.blendShapeCount : 0;
            if (weights.Length != count)
                Array.Resize(ref weights, count);
            return weights;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly List<Shader> made = new List<Shader>();
        private readonly HashSet<string> properties;

        /// <summary>Made by the host under the name of one of the game's shaders, with the properties it declares.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            made.Add(this);
        }

        public bool isSupported { get; set; } = true;
        internal bool Declares(string property) => properties.Contains(property);

        /// <summary>The first live shader the host made under that name, else null.</summary>
        public static Shader Find(string name) => made.FirstOrDefault(s => s && s.name == name);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;
        private readonly Dictionary<string, string> tags;
        private readonly Dictionary<string, bool> passes;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
            keywords = new HashSet<string>();
            tags = new Dictionary<string, string>();
            passes = new Dictionary<string, bool>();
        }

        /// <summary>Copies the shader, name, queue, values, keywords, tags and passes.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            passes = new Dictionary<string, bool>(source.passes);
        }

        public Shader shader { get; set; }

        /// <summary>-1 draws in the shader's own queue.</summary>
        public int renderQueue { get; set; } = -1;

        public bool HasProperty(string name) => shader && shader.Declares(name);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out object value) ? value as Texture : null;
        public void SetTextureScale(string name, Vector2 value) => values[name + "_Scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_Offset"] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out object value) && value is float f ? f : 0f;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public void SetShaderPassEnabled(string passName, bool enabled) => passes[passName] = enabled;
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Takes a PNG's size from its IHDR header, which must come first; pixels are not decoded.
        /// False for anything that is not a PNG.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)
                || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }
}
