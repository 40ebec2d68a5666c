// Stand-in of Unity's Caching: there is no asset-bundle cache, so clearing always succeeds.
namespace UnityEngine
{
    public sealed class Caching
    {
        public static bool ClearCache() => true;
    }
}
