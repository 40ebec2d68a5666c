// Stand-in of Addressables' InvalidKeyException (AddressableAssets): no location matches a key.
using System;
using UnityEngine.ResourceManagement.Exceptions;

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : OperationException
    {
        public InvalidKeyException(object key) : this(key, null) { }

        public InvalidKeyException(object key, Type type) : base($"No Location found for Key={key}" + (type == null ? "" : $", Type={type}"))
        {
            Key = key;
            Type = type;
        }

        public object Key { get; }
        public Type Type { get; }
    }
}
