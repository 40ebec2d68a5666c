using System.Collections.Generic;
using UnityEngine;

namespace Utility.Other
{
    /// <summary>
    /// Node look-up for views (as <c>cache.Select(root, path)</c> through
    /// <see cref="TransformCacheExtensions"/>).
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// The GameObject at path under root: first as a path from root itself, else as a path
        /// from any node below it, so a bare node name finds a node at any depth. Found nodes are
        /// cached under path, and a cached node that has been destroyed or is not under root is looked
        /// up again. Returns null when nothing matches.
        /// </summary>
        public static GameObject Select(Dictionary<string, GameObject> cache, Transform root, string path)
        {
            if (cache != null && cache.TryGetValue(path, out var cached) && cached != null &&
                (root == null || cached.transform.IsChildOf(root)))
                return cached;

            var found = root == null ? null : FindBelow(root, path);
            if (found == null)
                return null;

            if (cache != null)
                cache[path] = found.gameObject;
            return found.gameObject;
        }

        /// <summary>Select without a cache.</summary>
        public static GameObject Select(Transform root, string path)
        {
            return Select(null, root, path);
        }

        /// <summary>One Select per path, in the order of paths; null when paths is null.</summary>
        public static GameObject[] SelectMulti(Dictionary<string, GameObject> cache, Transform root, string[] paths)
        {
            if (paths == null)
                return null;

            var result = new GameObject[paths.Length];
            for (int i = 0; i < paths.Length; i++)
                result[i] = Select(cache, root, paths[i]);
            return result;
        }

        // Breadth-first, so the shallowest match wins.
        private static Transform FindBelow(Transform root, string path)
        {
            var queue = new Queue<Transform>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                var hit = node.Find(path);
                if (hit != null)
                    return hit;

                for (int i = 0; i < node.childCount; i++)
                    queue.Enqueue(node.GetChild(i));
            }
            return null;
        }
    }
}
