// Stand-in of Addressables' IResourceLocation (ResourceManagement): where a key's asset lives.
using System;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string ProviderId { get; }
        object Data { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
        int Hash(Type resultType);
    }
}
