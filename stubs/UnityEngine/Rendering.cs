// Stand-in for Unity's rendering types: renderers, meshes, shaders, materials, textures, sprites and lights hold
// their settings; nothing is drawn. A Material is a plain property bag: HasProperty means it holds that property.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Mesh : Object { }

    public class Shader : Object { }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        readonly int width;

        public Texture2D(int width, int height)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
    }

    public class Sprite : Object
    {
        internal Texture2D texture;

        /// <summary>
        /// Unity's sprite keeps the rect and pivot; this stub drops both and keeps only the
        /// texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values;
        readonly HashSet<string> keywords;

        /// <summary>
        /// A Unity material starts with every property its shader declares, so HasProperty is true
        /// for those before any Set call; a new material here holds none.
        /// </summary>
        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; }
        public bool HasProperty(string property) => values.ContainsKey(property);
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
        public void SetTexture(string property, Texture texture) => values[property] = texture;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : default;
        public void SetColor(string property, Color color) => values[property] = color;
        public float GetFloat(string property) => values.TryGetValue(property, out var v) && v is float f ? f : 0f;
        public void SetFloat(string property, float value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
