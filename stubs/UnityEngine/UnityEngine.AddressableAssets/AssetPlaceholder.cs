// Stand-in helper (no Unity counterpart): the asset Addressables gives for a key — a view template for a GameObject (or a
// component on it), else a blank object of the asked type named after the key (as Resources makes them).
using System;

namespace UnityEngine.AddressableAssets
{
    internal static class AssetPlaceholder
    {
        internal static object Create(Type type, string key)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(key ?? "");
            if (type == typeof(GameObject) || type == typeof(Object) || type == typeof(object)) return ViewLoader.Template(key);
            if (typeof(Component).IsAssignableFrom(type))
            {
                var template = ViewLoader.Template(key);
                return template.GetComponent(type) ?? Engine.BuildAsset(() => template.AddComponent(type));
            }
            if (typeof(Object).IsAssignableFrom(type)) return Resources.Placeholder(type, name);
            if (type == typeof(string)) return "";
            try { return Activator.CreateInstance(type, true); }
            catch (Exception) { return null; }
        }
    }
}
