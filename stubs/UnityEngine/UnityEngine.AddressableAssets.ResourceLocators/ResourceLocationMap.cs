// Stand-in of Addressables' ResourceLocationMap (AddressableAssets): the one catalog — every key has a location (a view
// file under Assets/Views, a registered scene, or a blank placeholder); Keys lists the scenes, the views and the keys asked for.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public class ResourceLocationMap : IResourceLocator
    {
        private readonly HashSet<string> _keys = new HashSet<string>();

        public ResourceLocationMap(string id)
        {
            LocatorId = id;
        }

        public string LocatorId { get; }

        public IEnumerable<object> Keys => _keys.Union(Addressables.SceneKeys).Union(ViewLoader.Keys).Cast<object>().ToList();

        internal void Remember(string key)
        {
            if (!string.IsNullOrEmpty(key)) _keys.Add(key);
        }

        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            locations = new List<IResourceLocation>();
            string k = key is IResourceLocation l ? l.PrimaryKey : key?.ToString();
            if (string.IsNullOrEmpty(k)) return false;
            string id = Addressables.SceneKeys.Contains(k) ? "Scenes/" + k
                : ViewLoader.Exists(k) ? "Assets/Views/" + k + ".json"
                : "Placeholder/" + k;
            locations.Add(new ResourceLocationBase(k, id, "StandIn", type ?? typeof(object)));
            return true;
        }
    }
}
