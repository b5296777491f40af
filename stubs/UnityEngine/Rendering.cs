// Stand-in for UnityEngine's renderers, meshes, materials, textures, sprites and lights (not the real engine): data only, nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public abstract class Renderer : Component
{
    private bool m_Enabled = true;

    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    public Material sharedMaterial { get; set; }

    // The mesh whose bounds this renderer draws, if any.
    internal virtual Mesh DrawnMesh => null;

    // World-space box around the local mesh bounds (a unit box when there is no mesh).
    public Bounds bounds
    {
        get
        {
            Mesh mesh = DrawnMesh;
            Bounds local = mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            Transform t = transform;
            Bounds? world = null;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1));
                Vector3 p = t.TransformPoint(corner);
                if (world is Bounds b)
                {
                    b.Encapsulate(p);
                    world = b;
                }
                else
                {
                    world = new Bounds(p, Vector3.zero);
                }
            }
            return world.Value;
        }
    }
}

public class MeshRenderer : Renderer
{
    internal override Mesh DrawnMesh => GetComponent<MeshFilter>() is MeshFilter f && f ? f.sharedMesh : null;
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    internal override Mesh DrawnMesh => sharedMesh;
}

public class TrailRenderer : Renderer
{
    public float time { get; set; } = 5f;
    public float widthMultiplier { get; set; } = 1f;
    public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public bool emitting { get; set; } = true;
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Mesh : Object
{
    // In the mesh's local space.
    public Bounds bounds { get; set; }
}

public class Material : Object
{
    // Properties of the stand-in shaders, for materials made with a shader name alone.
    private static readonly Dictionary<string, string[]> s_Shaders = new()
    {
        ["Standard"] = new[] { "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_BumpMap", "_Glossiness", "_Metallic" },
    };

    private readonly Dictionary<string, object> m_Values = new();
    private readonly HashSet<string> m_Properties;

    // A material of the named shader; propertyNames lists the shader's properties (defaults to "_Color" and "_MainTex").
    public Material(string shaderName, params string[] propertyNames)
    {
        this.shaderName = shaderName ?? "";
        if ((propertyNames == null || propertyNames.Length == 0) && !s_Shaders.TryGetValue(this.shaderName, out propertyNames))
            propertyNames = new[] { "_Color", "_MainTex" };
        m_Properties = new HashSet<string>(propertyNames);
    }

    // A copy with the same shader and every property value.
    public Material(Material source)
    {
        shaderName = source.shaderName;
        name = source.name;
        m_Properties = new HashSet<string>(source.m_Properties);
        m_Values = new Dictionary<string, object>(source.m_Values);
    }

    public string shaderName { get; }

    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

    public bool HasProperty(string name) => name != null && m_Properties.Contains(name);

    public void SetColor(string name, Color value) => m_Values[name] = value;
    public void SetTexture(string name, Texture value) => m_Values[name] = value;
    public void SetFloat(string name, float value) => m_Values[name] = value;

    public Color GetColor(string name) => m_Values.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
    public Texture GetTexture(string name) => m_Values.TryGetValue(name, out object v) ? v as Texture : null;
}

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
}

public class Texture2D : Texture
{
    private static Texture2D s_White, s_Black;
    private Color[] m_Pixels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    /// <summary>
    /// mipChain is ignored in this stub, so no mip levels exist, unlike Unity, where true builds a
    /// mip chain for the texture.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        format = textureFormat;
    }

    public TextureFormat format { get; }

    // The built-in 4x4 plain textures, shared.
    public static Texture2D whiteTexture => s_White ? s_White : s_White = Filled("UnityWhite", Color.white);
    public static Texture2D blackTexture => s_Black ? s_Black : s_Black = Filled("UnityBlack", Color.black);

    private static Texture2D Filled(string name, Color color)
    {
        var t = new Texture2D(4, 4) { name = name };
        for (int i = 0; i < t.Pixels.Length; i++)
            t.Pixels[i] = color;
        t.Apply();
        return t;
    }

    private Color[] Pixels => m_Pixels ??= new Color[Math.Max(0, width * height)];

    // The CPU copy.
    public void SetPixel(int x, int y, Color color)
    {
        // Coordinates outside the texture are silently dropped in this stub, unlike Unity, which
        // clamps or repeats them according to the texture's wrap mode.
        if (x >= 0 && y >= 0 && x < width && y < height)
            Pixels[y * width + x] = color;
    }

    /// <summary>
    /// Empty in this stub, so nothing is uploaded; in Unity, Apply copies the pixels set on the CPU
    /// to the GPU texture.
    /// </summary>
    public void Apply() { }
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    // In pixels from the rect's corner (the pivot given to Create is normalised, 0.5 = centre).
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
    {
        if (!texture)
            return null;
        return new Sprite
        {
            name = texture.name,
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit,
        };
    }
}

public class Light : Behaviour
{
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10f;
}

public struct Keyframe
{
    public float time, value;

    public Keyframe(float time, float value) { this.time = time; this.value = value; }
}

public class AnimationCurve
{
    public Keyframe[] keys;

    public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }

    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
}

public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, MeshRenderer = 13, SkinnedMeshRenderer = 14 }

public class ParticleSystem : Component
{
    internal MinMaxGradient m_StartColor = new(Color.white);
    internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
    internal SkinnedMeshRenderer m_SkinnedMeshRenderer;
    internal MeshRenderer m_MeshRenderer;

    // Module structs are handles: setting through a copy changes the particle system itself.
    public MainModule main => new(this);
    public ShapeModule shape => new(this);

    public struct MainModule
    {
        private readonly ParticleSystem system;
        internal MainModule(ParticleSystem system) { this.system = system; }
        public MinMaxGradient startColor { get => system.m_StartColor; set => system.m_StartColor = value; }
    }

    public struct ShapeModule
    {
        private readonly ParticleSystem system;
        internal ShapeModule(ParticleSystem system) { this.system = system; }
        public ParticleSystemShapeType shapeType { get => system.m_ShapeType; set => system.m_ShapeType = value; }
        public SkinnedMeshRenderer skinnedMeshRenderer { get => system.m_SkinnedMeshRenderer; set => system.m_SkinnedMeshRenderer = value; }
        public MeshRenderer meshRenderer { get => system.m_MeshRenderer; set => system.m_MeshRenderer = value; }
    }

    // Each particle picks a colour between colorMin and colorMax.
    public struct MinMaxGradient
    {
        public Color colorMin, colorMax;

        public MinMaxGradient(Color color) { colorMin = colorMax = color; }
        public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
    }
}
