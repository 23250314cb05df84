/* Stand-in for the engine's rendering types: Renderer family, LineRenderer, MeshFilter, Mesh,
   Material, Shader, Texture, Sprite, RenderTexture, Graphics, Light, Camera, ParticleSystem, LODGroup and
   Screen. They hold their state and draw nothing. Written from the public engine API (not the
   engine's code). */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Draws something with materials (here: holds them).</summary>
    public partial class Renderer : Component
    {
        private Material[] sharedMaterialsValue = new Material[0];
        [NonSerialized] private bool instanced;

        /// <summary>Hidden when false.</summary>
        public bool enabled { get; set; } = true;
        /// <summary>Whether it casts shadows.</summary>
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        /// <summary>Whether shadows fall on it.</summary>
        public bool receiveShadows { get; set; } = true;

        /// <summary>The first material, shared with other renderers.</summary>
        public Material sharedMaterial
        {
            get => sharedMaterialsValue.Length > 0 ? sharedMaterialsValue[0] : null;
            set => sharedMaterials = new[] { value };
        }
        /// <summary>All materials, shared with other renderers.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])sharedMaterialsValue.Clone();
            set { sharedMaterialsValue = (Material[])value.Clone(); instanced = false; }
        }
        /// <summary>The first material as this renderer's own copy (the first read makes the copies).</summary>
        public Material material { get => materials.Length > 0 ? materials[0] : null; set => sharedMaterial = value; }
        /// <summary>All materials as this renderer's own copies.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    for (int i = 0; i < sharedMaterialsValue.Length; i++)
                    {
                        Material m = sharedMaterialsValue[i];
                        if (m) sharedMaterialsValue[i] = new Material(m) { name = m.name + " (Instance)" };
                    }
                    instanced = true;
                }
                return (Material[])sharedMaterialsValue.Clone();
            }
            set => sharedMaterials = value;
        }
    }

    /// <summary>Draws the MeshFilter's mesh.</summary>
    public partial class MeshRenderer : Renderer { }

    /// <summary>Draws a skinned mesh.</summary>
    public partial class SkinnedMeshRenderer : Renderer
    {
        /// <summary>The mesh.</summary>
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Draws particles.</summary>
    public partial class ParticleSystemRenderer : Renderer { }

    /// <summary>How a line's texture runs along it.</summary>
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    /// <summary>Draws a polyline (here: holds its points and looks).</summary>
    public partial class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        /// <summary>Number of points.</summary>
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        /// <summary>Sets one point.</summary>
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        /// <summary>Gets one point.</summary>
        public Vector3 GetPosition(int index) => points[index];
        /// <summary>Sets the first positions.Length points.</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        /// <summary>Colour at the start.</summary>
        public Color startColor { get; set; } = Color.white;
        /// <summary>Colour at the end.</summary>
        public Color endColor { get; set; } = Color.white;
        /// <summary>Width at the start.</summary>
        public float startWidth { get; set; } = 1f;
        /// <summary>Width at the end.</summary>
        public float endWidth { get; set; } = 1f;
        /// <summary>Multiplies both widths.</summary>
        public float widthMultiplier { get; set; } = 1f;
        /// <summary>Points are in world space when true, else in the object's space.</summary>
        public bool useWorldSpace { get; set; } = true;
        /// <summary>Rounding vertices at each end.</summary>
        public int numCapVertices { get; set; }
        /// <summary>Joins the last point to the first.</summary>
        public bool loop { get; set; }
        /// <summary>How the texture runs.</summary>
        public LineTextureMode textureMode { get; set; }
    }

    /// <summary>Holds the mesh an object shows.</summary>
    public partial class MeshFilter : Component
    {
        /// <summary>The mesh.</summary>
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A mesh: only its bounds are held.</summary>
    public partial class Mesh : Object
    {
        /// <summary>Box around the vertices, in the mesh's space.</summary>
        public Bounds bounds { get; set; }
    }

    /// <summary>A shader; known by name, with the properties it declares.</summary>
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_EmissionColor", "_MainTex" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
        };
        internal string[] properties;

        /// <summary>The shader with this name, or null when there is none.</summary>
        public static Shader Find(string name) =>
            known.TryGetValue(name, out string[] props) ? new Shader { name = name, properties = props } : null;
    }

    /// <summary>A material: a shader and property values.</summary>
    public partial class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        /// <summary>A material of shader; its colour properties start white, emission black.</summary>
        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            foreach (string p in shader.properties)
            {
                if (p != "_MainTex") colors[p] = p == "_EmissionColor" ? Color.black : Color.white;
            }
        }
        /// <summary>A copy of source.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            keywords = new HashSet<string>(source.keywords);
        }

        /// <summary>The shader.</summary>
        public Shader shader { get; set; }
        /// <summary>The main colour, "_Color".</summary>
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>Whether the material has property name.</summary>
        public bool HasProperty(string name) => colors.ContainsKey(name) || Array.IndexOf(shader.properties, name) >= 0;
        /// <summary>Sets a colour property.</summary>
        public void SetColor(string name, Color value) => colors[name] = value;
        /// <summary>A colour property (clear black when unset).</summary>
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        /// <summary>Turns a shader keyword on.</summary>
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    /// <summary>Base of textures.</summary>
    public partial class Texture : Object
    {
        /// <summary>Width in pixels.</summary>
        public virtual int width { get; set; }
        /// <summary>Height in pixels.</summary>
        public virtual int height { get; set; }
    }

    /// <summary>A picture cut from a texture (held, not drawn).</summary>
    public partial class Sprite : Object { }

    /// <summary>A texture a camera can draw into.</summary>
    public partial class RenderTexture : Texture
    {
        /// <summary>A texture of the given size and depth-buffer bits.</summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }
        /// <summary>Depth-buffer bits.</summary>
        public int depth { get; set; }
    }

    /// <summary>Drawing calls (nothing is drawn here).</summary>
    public static partial class Graphics
    {
        /// <summary>Copies source into dest (null: the screen), scaled and offset; there is no picture to copy here.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    /// <summary>Kinds of light.</summary>
    public enum LightType { Spot, Directional, Point }
    /// <summary>Shadow kinds of a light.</summary>
    public enum LightShadows { None, Hard, Soft }

    /// <summary>A light (holds its settings).</summary>
    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    /// <summary>A camera; image effects on its object get OnRenderImage each frame while it is enabled.</summary>
    public partial class Camera : Behaviour
    {
        /// <summary>The frame the camera "renders" each step, handed to OnRenderImage as its source.</summary>
        [NonSerialized] internal RenderTexture frame;
        /// <summary>Where it draws; null for the screen.</summary>
        public RenderTexture targetTexture { get; set; }
    }

    /// <summary>Groups levels of detail (nothing is switched here).</summary>
    public partial class LODGroup : Component { }

    /// <summary>How particle size follows the hierarchy's scale.</summary>
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    /// <summary>A particle effect (holds its settings).</summary>
    public partial class ParticleSystem : Component
    {
        private ParticleSystemScalingMode scalingModeValue = ParticleSystemScalingMode.Local;

        /// <summary>The main settings, a view onto this system.</summary>
        public MainModule main => new MainModule { system = this };

        /// <summary>Main settings of a particle system.</summary>
        public partial struct MainModule
        {
            internal ParticleSystem system;
            /// <summary>How particle size follows scale.</summary>
            public ParticleSystemScalingMode scalingMode { get => system.scalingModeValue; set => system.scalingModeValue = value; }
        }
    }

    /// <summary>The display the game would show on (there is none: a fixed full-HD size).</summary>
    public static partial class Screen
    {
        /// <summary>Width in pixels.</summary>
        public static int width => 1920;
        /// <summary>Height in pixels.</summary>
        public static int height => 1080;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>How a renderer casts shadows.</summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
