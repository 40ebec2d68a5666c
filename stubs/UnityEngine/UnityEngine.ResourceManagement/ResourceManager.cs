// Stand-in of Addressables' ResourceManager (ResourceManagement): the exception handler and the internal-id transform.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement
{
    public class ResourceManager
    {
        // Called with each failed operation and its exception (Unity's default logs it).
        public static Action<AsyncOperationHandle, Exception> ExceptionHandler { get; set; } = (handle, e) => Debug.LogException(e);

        // Maps a location to the id its provider loads; the stand-in loads nothing remote, so it is only applied to InternalId.
        public Func<IResourceLocation, string> InternalIdTransformFunc { get; set; }

        public string TransformInternalId(IResourceLocation location) =>
            InternalIdTransformFunc == null ? location.InternalId : InternalIdTransformFunc(location);
    }
}
