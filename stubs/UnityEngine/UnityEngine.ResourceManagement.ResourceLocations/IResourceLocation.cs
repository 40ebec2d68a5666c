// Stand-in of Addressables' IResourceLocation (ResourceManagement): where a key's asset lives.
using System;
using System.Collections.Generic;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string ProviderId { get; }
        IList<IResourceLocation> Dependencies { get; }
        object Data { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
        int Hash(Type resultType);
    }
}
