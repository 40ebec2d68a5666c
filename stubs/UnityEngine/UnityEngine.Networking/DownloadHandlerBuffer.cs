// Stand-in of Unity's DownloadHandlerBuffer: keeps the response body in memory.
namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
