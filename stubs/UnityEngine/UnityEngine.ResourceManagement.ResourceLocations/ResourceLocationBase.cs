// Stand-in of Addressables' ResourceLocationBase (ResourceManagement): a plain location of a key in Assets/.
using System;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public class ResourceLocationBase : IResourceLocation
    {
        /// <summary>
        /// A null or empty id or provider id is accepted here, whereas Addressables throws
        /// ArgumentNullException.
        /// </summary>
        public ResourceLocationBase(string name, string id, string providerId, Type t)
        {
            PrimaryKey = name;
            InternalId = id;
            ProviderId = providerId;
            ResourceType = t;
        }

        public string InternalId { get; }
        public string ProviderId { get; }
        public object Data { get; set; }
        public string PrimaryKey { get; }
        public Type ResourceType { get; }
        public int Hash(Type resultType) => (PrimaryKey?.GetHashCode() ?? 0) * 31 + (resultType?.GetHashCode() ?? 0);

        public override string ToString() => InternalId;
    }
}
