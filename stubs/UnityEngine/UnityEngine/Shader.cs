// Stand-in of Unity's Shader: a named shader and the property-name to id table.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly List<string> _names = new List<string>();
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        private Shader() { }

        public static int PropertyToID(string name)
        {
            name ??= string.Empty;
            if (!_ids.TryGetValue(name, out int id))
            {
                id = _names.Count + 1;
                _ids[name] = id;
                _names.Add(name);
            }
            return id;
        }

        // No shader sources exist here, so any name gives one shared shader object of that name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!_shaders.TryGetValue(name, out var shader) || shader == null)
            {
                shader = new Shader { name = name };
                _shaders[name] = shader;
            }
            return shader;
        }
    }
}
