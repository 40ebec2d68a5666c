// Stand-in of Unity's DownloadHandlerBuffer: keeps the response body in memory.
namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }
}
