// Stand-in of Addressables' RemoteProviderException (ResourceManagement): a remote download failed (never raised here: nothing is remote).
using System;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.Exceptions
{
    public class RemoteProviderException : ProviderException
    {
        public RemoteProviderException(string message, IResourceLocation location = null, Exception innerException = null) : base(message, location, innerException) { }
    }
}
