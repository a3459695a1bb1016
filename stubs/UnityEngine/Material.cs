// Stand-in for the Unity engine, written for this plug-in's tests and example: Shader, Material (named properties as
// data), the renderers, LODGroup and Camera. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        // The one Shader of that name (any name is known here).
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            if (!_shaders.TryGetValue(name, out Shader s) || s == null)
            {
                // Unity's Shader.Find gives null for a name it cannot find, but this stub never
                // does for a non-null name, so a misspelled shader name goes unnoticed here.
                s = new Shader { name = name };
                _shaders[name] = s;
            }
            return s;
        }

        /// <summary>
        /// Unity takes a shader's queue from the Queue tag in the shader's own code; this stub
        /// picks it from the name alone, 3000 when the name contains "Transparent" and 2000
        /// otherwise.
        /// </summary>
        public int renderQueue => name != null && name.Contains("Transparent") ? 3000 : 2000;

        internal static void Reset() => _shaders.Clear();
    }

    public class Material : Object
    {
        // The Standard shader's properties that a new material has (HasProperty is true for these and any set since).
        private static readonly string[] _standardProperties =
        {
            "_MainTex", "_Color", "_Metallic", "_Glossiness", "_BumpMap", "_BumpScale", "_Cutoff", "_Mode", "_ZWrite",
            "_SrcBlend", "_DstBlend", "_EmissionColor", "_EmissionMap", "_MetallicGlossMap", "_OcclusionMap", "_DetailAlbedoMap",
            "_DetailNormalMap", "_ParallaxMap", "_Parallax", "_GlossMapScale", "_OcclusionStrength",
        };
        private static readonly string[] _plainProperties = { "_MainTex", "_Color" };

        private static readonly string[] _standardTextures =
        {
            "_MainTex", "_BumpMap", "_EmissionMap", "_MetallicGlossMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_ParallaxMap",
        };

        private Shader _shader;
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> _offsets = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> _scales = new Dictionary<string, Vector2>();
        private HashSet<string> _keywords = new HashSet<string>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            _shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            CopyFrom(source);
            name = source.name;
        }

        public Shader shader
        {
            get => _shader;
            set => _shader = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset("_MainTex");
            set => SetTextureOffset("_MainTex", value);
        }

        public Vector2 mainTextureScale
        {
            get => GetTextureScale("_MainTex");
            set => SetTextureScale("_MainTex", value);
        }

        // -1 means "the shader's own queue", as in Unity.
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : _shader != null ? _shader.renderQueue : 2000;
            set => _renderQueue = value;
        }

        private bool IsStandard => _shader != null && _shader.name != null && _shader.name.StartsWith("Standard", StringComparison.Ordinal);

        public bool HasProperty(string property)
        {
            if (property == null)
            {
                return false;
            }
            if (Array.IndexOf(IsStandard ? _standardProperties : _plainProperties, property) >= 0)
            {
                return true;
            }
            return _floats.ContainsKey(property) || _colors.ContainsKey(property)
                || _textures.ContainsKey(property);
        }

        public void SetFloat(string property, float value) => _floats[property] = value;
        public void SetInt(string property, int value) => _floats[property] = value;
        public void SetColor(string property, Color value) => _colors[property] = value;
        public Color GetColor(string property) => _colors.TryGetValue(property, out Color c) ? c : property == "_Color" ? Color.white : Color.clear;
        public void SetTexture(string property, Texture value) => _textures[property] = value;
        public Texture GetTexture(string property) => _textures.TryGetValue(property, out Texture t) ? t : null;
        public void SetTextureOffset(string property, Vector2 value) => _offsets[property] = value;
        public Vector2 GetTextureOffset(string property) => _offsets.TryGetValue(property, out Vector2 v) ? v : Vector2.zero;
        public void SetTextureScale(string property, Vector2 value) => _scales[property] = value;
        public Vector2 GetTextureScale(string property) => _scales.TryGetValue(property, out Vector2 v) ? v : Vector2.one;

        public string[] GetTexturePropertyNames()
        {
            List<string> names = new List<string>(IsStandard ? _standardTextures : new[] { "_MainTex" });
            foreach (string k in _textures.Keys)
            {
                if (!names.Contains(k))
                {
                    names.Add(k);
                }
            }
            return names.ToArray();
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        private void CopyFrom(Material source)
        {
            _shader = source._shader;
            _floats = new Dictionary<string, float>(source._floats);
            _colors = new Dictionary<string, Color>(source._colors);
            _textures = new Dictionary<string, Texture>(source._textures);
            _offsets = new Dictionary<string, Vector2>(source._offsets);
            _scales = new Dictionary<string, Vector2>(source._scales);
            _keywords = new HashSet<string>(source._keywords);
            _renderQueue = source._renderQueue;
        }

        internal override Object CloneAsset()
        {
            Material m = (Material)base.CloneAsset();
            m.CopyFrom(this);
            return m;
        }
    }

    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _materials = new Material[0];
        // Which slots already hold this renderer's own copy (made on the first read of .material / .materials).
        [NonSerialized] private bool[] _instanced = new bool[0];

        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0)
                {
                    _materials = new Material[1];
                }
                _materials[0] = value;
                Own(0, false);
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = value == null ? new Material[0] : (Material[])value.Clone();
                _instanced = new bool[_materials.Length];
            }
        }

        // As in Unity, reading .material gives this renderer its own copy "<name> (Instance)" the first time.
        public Material material
        {
            get
            {
                if (_materials.Length == 0 || _materials[0] == null)
                {
                    return null;
                }
                Instance(0);
                return _materials[0];
            }
            set
            {
                sharedMaterial = value;
                Own(0, true);
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++)
                {
                    Instance(i);
                }
                return (Material[])_materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < _materials.Length; i++)
                {
                    Own(i, true);
                }
            }
        }

        private void Own(int i, bool own)
        {
            if (_instanced == null || _instanced.Length != _materials.Length)
            {
                Array.Resize(ref _instanced, _materials.Length);
            }
            _instanced[i] = own;
        }

        private void Instance(int i)
        {
            if (_instanced == null || _instanced.Length != _materials.Length)
            {
                Array.Resize(ref _instanced, _materials.Length);
            }
            if (_instanced[i] || _materials[i] == null)
            {
                return;
            }
            Material copy = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
            _materials[i] = copy;
            _instanced[i] = true;
        }

        // The world box of what it draws: the mesh bounds taken through the transform.
        public Bounds bounds
        {
            get
            {
                Bounds? local = LocalBounds();
                return local.HasValue ? Physics.WorldBox(transform, local.Value) : new Bounds(transform.position, Vector3.zero);
            }
        }

        internal virtual Bounds? LocalBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : (Bounds?)null;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Mesh sharedMesh;
        public Bounds localBounds;

        internal override Bounds? LocalBounds()
        {
            if (localBounds.size != Vector3.zero)
            {
                return localBounds;
            }
            return sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
        }
    }

    public sealed class LODGroup : Component
    {
        /// <summary>
        /// The body is empty, so this stub changes nothing here. Unity instead recomputes the
        /// group's local reference point and size from its renderers.
        /// </summary>
        public void RecalculateBounds()
        {
        }
    }

    public class Camera : Behaviour
    {
        // The enabled camera tagged "MainCamera", or else the first enabled camera in the scene.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Object o in Live(typeof(Camera), true))
                {
                    Camera c = (Camera)o;
                    if (!c.enabled)
                    {
                        continue;
                    }
                    if (c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                    first ??= c;
                }
                // Unity's Camera.main gives null when no enabled camera is tagged MainCamera. This
                // stub instead returns the first enabled camera it found, and gives null only when
                // there is no enabled camera at all.
                return first;
            }
        }
    }
}
