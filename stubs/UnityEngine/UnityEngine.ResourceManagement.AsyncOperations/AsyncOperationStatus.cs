// Stand-in of Addressables' AsyncOperationStatus (ResourceManagement): the state of an operation.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }
}
