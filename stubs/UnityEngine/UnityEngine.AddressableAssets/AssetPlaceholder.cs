// Stand-in helper (no Unity counterpart): the asset Addressables gives for a key — a view template for a GameObject (or a
// component on it), else a blank object of the asked type named after the key.
using System;
using System.Runtime.CompilerServices;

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
            if (type == typeof(string)) return "";
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var so = ScriptableObject.CreateInstance(type);
                so.name = name;
                return so;
            }
            if (type == typeof(Sprite))
            {
                var sprite = Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
                sprite.name = name;
                return sprite;
            }
            if (typeof(Object).IsAssignableFrom(type) && !type.IsAbstract)
            {
                Object o;
                try { o = (Object)Activator.CreateInstance(type, true); }
                catch (MissingMethodException) { o = (Object)RuntimeHelpers.GetUninitializedObject(type); }
                o.name = name;
                return o;
            }
            try { return Activator.CreateInstance(type, true); }
            catch (Exception) { return null; }
        }
    }
}
