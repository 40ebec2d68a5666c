// Stand-in of Unity's Material: a shader and a table of property values (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private Material() : this(Shader.Find("Standard")) { }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public bool HasProperty(int nameID) => _props.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => _props[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => _props.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetInt(int nameID, int value) => _props[nameID] = (float)value;
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => _props[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => _props.TryGetValue(nameID, out var v) ? v is Vector4 v4 ? v4 : v is Color c ? (Vector4)c : Vector4.zero : Vector4.zero;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) => _props[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => _props.TryGetValue(nameID, out var v) ? v is Color c ? c : v is Vector4 v4 ? (Color)v4 : Color.white : Color.white;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetTexture(int nameID, Texture value) => _props[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => _props.TryGetValue(nameID, out var v) ? v as Texture : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }
}
