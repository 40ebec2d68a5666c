using System.Collections.Generic;
using UnityEngine;

namespace Utility.Other
{
    /// <summary>
    /// <c>cache.Select(root, path)</c>. It lives apart from <see cref="Utilities"/> because callers
    /// also call <c>Select(cache, root, path)</c> through <c>using static</c>, which imports no
    /// extension methods.
    /// </summary>
    public static class TransformCacheExtensions
    {
        public static GameObject Select(this Dictionary<string, GameObject> cache, Transform root, string path)
        {
            return Utilities.Select(cache, root, path);
        }
    }
}
