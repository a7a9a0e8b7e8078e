// Stand-in for Unity's rendering types (UnityEngine): textures, shaders, materials, renderers,
// lights, particle systems and a pinhole camera. They keep their settings as data; nothing draws.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps texture, shader, material, renderer, light, particle and camera settings as plain data
    /// for the plug-in to set and read back. Renderers keep per-renderer colour overrides that a
    /// MaterialPropertyBlock copies in and out, and the camera projects points through the
    /// transform's position and rotation.
    /// </summary>
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        /// <summary>
        /// In Unity, Apply uploads changed pixels to the GPU; here it does nothing, and the format
        /// and mipChain arguments are ignored as well.
        /// </summary>
        public void Apply()
        {
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();

        /// <summary>
        /// The stand-in has every shader the plug-in asks for.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            if (!PropertyIds.TryGetValue(name, out int id)) PropertyIds[name] = id = PropertyIds.Count + 1;
            return id;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            name = shader.name;
        }

        public Texture mainTexture
        {
            get => _textures.TryGetValue("_MainTex", out Texture t) ? t : null;
            set => _textures["_MainTex"] = value;
        }

        /// <summary>
        /// This is true here only for textures set through SetTexture or mainTexture, whereas Unity
        /// answers from the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => _textures.ContainsKey(name);
        public void SetTexture(string name, Texture value) => _textures[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetColor(int nameId, Color value) => colors[nameId] = value;
    }

    public class Renderer : Component
    {
        private readonly Dictionary<int, Color> _overrides = new Dictionary<int, Color>();

        public Material sharedMaterial { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.colors.Clear();
            foreach (var pair in _overrides) block.colors[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            _overrides.Clear();
            if (block == null) return;
            foreach (var pair in block.colors) _overrides[pair.Key] = pair.Value;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public LightShadows shadows { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
    }

    public sealed class AnimationCurve
    {
        /// <summary>
        /// The arguments are ignored and the curve has no keys, unlike Unity, which builds a
        /// two-key ease curve from them.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World
    }

    public enum ParticleSystemShapeType
    {
        Sphere
    }

    public enum ParticleSystemRenderMode
    {
        Billboard
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();

        /// <summary>
        /// Particles emitted by Emit so far; the stand-in simulates none of them.
        /// </summary>
        public int totalEmitted { get; private set; }

        // Like the engine, a particle system brings its renderer along.
        internal override void OnAttached() => gameObject.AddComponent<ParticleSystemRenderer>();

        public void Emit(int count) => totalEmitted += count;

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            /// <summary>
            /// The curve is dropped and the multiplier goes into constantMax, whereas Unity keeps
            /// the curve and its multiplier in curve mode.
            /// </summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = 0f;
                constantMax = multiplier;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
            }
        }

        public sealed class MainModule
        {
            public bool loop { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public int maxParticles { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public MinMaxGradient startColor { get; set; }
        }

        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; }
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; }
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main { get; set; }

        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// A pinhole projection: pixels from the bottom-left, and z is the depth in front of the
        /// camera (negative behind it).
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float focal = Screen.height * 0.5f / Mathf.Sin(fieldOfView * Mathf.PI / 360f) * Mathf.Cos(fieldOfView * Mathf.PI / 360f);
            float depth = Mathf.Abs(local.z) > 1e-4f ? local.z : 1e-4f;
            return new Vector3(Screen.width * 0.5f + local.x / depth * focal, Screen.height * 0.5f + local.y / depth * focal, local.z);
        }
    }
}
