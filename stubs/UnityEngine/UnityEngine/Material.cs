// Stand-in of Unity's Material: a shader and a table of property values (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");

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
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }

        /// <summary>
        /// Here this is true only after a value has been set for that ID on this material or the
        /// copied source. Unity instead answers from the properties the shader declares.
        /// </summary>
        public bool HasProperty(int nameID) => _props.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => _props[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => _props.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => _props[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _props[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => _props.TryGetValue(nameID, out var v) ? v is Color c ? c : v is Vector4 v4 ? (Color)v4 : Color.white : Color.white;

        public void SetTexture(int nameID, Texture value) => _props[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    }
}
