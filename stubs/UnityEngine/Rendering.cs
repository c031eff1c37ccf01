// Stand-in for the Unity engine's rendering objects: meshes, materials, shaders, textures, renderers, lights, camera, animator, particles.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType
    {
        Spot,
        Point
    }

    public enum LightShadows
    {
        None
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Bilinear
    }

    public enum LineTextureMode
    {
        Tile
    }

    public enum HumanBodyBones
    {
        LeftUpperArm,
        LeftLowerArm,
        LeftHand,
        RightUpperArm,
        RightLowerArm,
        RightHand
    }

    // A mesh: its vertices and bounds; the UVs, colours and triangles are not kept, as nothing here draws them.
    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];

        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true in this stub; in Unity, a mesh imported without Read/Write enabled reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set => m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public void MarkDynamic()
        {
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
        }

        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
        }

        public void SetColors(List<Color32> inColors)
        {
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        // A box of the given size round the given centre: 8 corners, 12 triangles (bundle parts, primitives).
        internal static Mesh Box(Vector3 centre, Vector3 size, string name = "box")
        {
            Vector3 e = size * 0.5f;
            List<Vector3> corners = new List<Vector3>();
            for (int i = 0; i < 8; i++)
            {
                corners.Add(centre + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            }
            int[] faces =
            {
                0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4,
                2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5
            };
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(corners);
            mesh.SetTriangles(new List<int>(faces), 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // A shader is only a name and the properties its materials have.
    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> s_known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[]
            {
                "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_BumpMap", "_MetallicGlossMap",
                "_DetailAlbedoMap", "_DetailNormalMap", "_OcclusionMap", "_Glossiness"
            },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex", "_InvFade" }
        };

        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        internal string[] Properties = new string[0];

        // The shaders src/ asks for by name; null for any other name.
        public static Shader Find(string name)
        {
            if (name == null || !s_known.TryGetValue(name, out string[] properties))
            {
                return null;
            }
            return new Shader { name = name, Properties = properties };
        }

        // A shader of any name, for the asset bundle's materials.
        internal static Shader Named(string name)
        {
            return Find(name) ?? new Shader { name = name, Properties = new[] { "_Color", "_MainTex" } };
        }

        // Stable ids, one per property name.
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    id = s_ids.Count + 1;
                    s_ids[name] = id;
                }
                return id;
            }
        }
    }

    // A material holds its shader, colours, textures, floats and keywords in dictionaries the host can read.
    public class Material : Object
    {
        public readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        public readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>();
        public readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
        public readonly HashSet<string> Keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            mainTextureScale = source.mainTextureScale;
            foreach (KeyValuePair<string, Color> pair in source.Colors)
            {
                Colors[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<string, Texture> pair in source.Textures)
            {
                Textures[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<string, float> pair in source.Floats)
            {
                Floats[pair.Key] = pair.Value;
            }
            Keywords.UnionWith(source.Keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Vector2 mainTextureScale { get; set; } = new Vector2(1f, 1f);

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => Textures.TryGetValue("_MainTex", out Texture t) ? t : null;
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => shader != null && Array.IndexOf(shader.Properties, name) >= 0;

        public bool IsKeywordEnabled(string keyword) => Keywords.Contains(keyword);

        public void EnableKeyword(string keyword) => Keywords.Add(keyword);

        public Color GetColor(string name)
        {
            if (Colors.TryGetValue(name, out Color c))
            {
                return c;
            }
            return name == "_Color" ? Color.white : Color.clear;
        }

        public void SetColor(string name, Color value) => Colors[name] = value;

        public void SetTexture(string name, Texture value) => Textures[name] = value;

        public void SetFloat(string name, float value) => Floats[name] = value;
    }

    // Per-renderer overrides, keyed by property id.
    public class MaterialPropertyBlock
    {
        public readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => Colors[nameID] = value;

        // Host-facing: the colour set for a property id (clear when none).
        public Color GetColor(int nameID) => Colors.TryGetValue(nameID, out Color c) ? c : Color.clear;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Colors.Clear();
            if (other != null)
            {
                foreach (KeyValuePair<int, Color> pair in other.Colors)
                {
                    Colors[pair.Key] = pair.Value;
                }
            }
        }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private MaterialPropertyBlock m_block;
        private MaterialPropertyBlock[] m_blocks = new MaterialPropertyBlock[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0)
                {
                    m_materials = new Material[1];
                }
                m_materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // No per-renderer instancing here: the material is the shared one.
        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_materials);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_block);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.CopyFrom(materialIndex >= 0 && materialIndex < m_blocks.Length ? m_blocks[materialIndex] : null);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex >= m_blocks.Length)
            {
                Array.Resize(ref m_blocks, materialIndex + 1);
            }
            m_blocks[materialIndex] = new MaterialPropertyBlock();
            m_blocks[materialIndex].CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    // A line: its settings; the points are not kept, as nothing here draws them.
    public class LineRenderer : Renderer
    {
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineTextureMode textureMode { get; set; }

        public int positionCount { get; set; }

        public void SetPosition(int index, Vector3 position)
        {
        }
    }

    public class Texture : Object
    {
        private TextureWrapMode m_wrapU;
        private TextureWrapMode m_wrapV;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode
        {
            get => m_wrapU;
            set => m_wrapU = m_wrapV = value;
        }

        public TextureWrapMode wrapModeU
        {
            get => m_wrapU;
            set => m_wrapU = value;
        }

        public TextureWrapMode wrapModeV
        {
            get => m_wrapV;
            set => m_wrapV = value;
        }
    }

    // A texture whose pixels are held so the host can read them (GetPixel).
    public class Texture2D : Texture
    {
        private static Texture2D s_white;
        private readonly Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < s_white.m_pixels.Length; i++)
                    {
                        s_white.m_pixels[i] = Color.white;
                    }
                }
                return s_white;
            }
        }

        /// <summary>
        /// Writes straight into the array at y * width + x with no bounds handling, and GetPixel
        /// below reads the same way. An x past the width lands on the next row, and a point outside
        /// the whole texture throws, whereas Unity clamps or repeats out-of-range coordinates by
        /// the wrap mode. On a 4 by 4 texture, SetPixel(5, 0, c) here sets pixel (1, 1).
        /// </summary>
        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < m_pixels.Length && i < colors.Length; i++)
            {
                m_pixels[i] = colors[i];
            }
        }

        // Host-facing: a pixel, row y from the bottom.
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];

        // The pixels are held as set; there is no graphics card to upload them to.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    // The host puts one in the world as the main camera.
    public class Camera : Behaviour
    {
    }

    // A humanoid rig: the host sets isHuman and the bone transforms.
    public class Animator : Behaviour
    {
        // Indexed by HumanBodyBones; an array so cloning points the bones at the clone's own.
        public Transform[] Bones = new Transform[Enum.GetValues(typeof(HumanBodyBones)).Length];

        public bool isHuman { get; set; }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            int i = (int)humanBoneId;
            return i >= 0 && i < Bones.Length ? Bones[i] : null;
        }

        // Host-facing: gives the rig these bones and makes it humanoid.
        public void SetBones(Dictionary<HumanBodyBones, Transform> bones)
        {
            foreach (KeyValuePair<HumanBodyBones, Transform> pair in bones)
            {
                Bones[(int)pair.Key] = pair.Value;
            }
            isHuman = true;
        }
    }

    public class ParticleSystem : Component
    {
        private bool m_loop = true;

        public MainModule main => new MainModule(this);

        // A view onto the system: its setters write through to the system.
        public struct MainModule
        {
            private readonly ParticleSystem m_system;

            internal MainModule(ParticleSystem system)
            {
                m_system = system;
            }

            public bool loop
            {
                get => m_system.m_loop;
                set => m_system.m_loop = value;
            }
        }
    }
}
