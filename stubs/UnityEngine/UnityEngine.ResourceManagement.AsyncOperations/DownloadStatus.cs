// Stand-in of Addressables' DownloadStatus (ResourceManagement): bytes of a download; nothing is ever downloaded here.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct DownloadStatus
    {
        public long TotalBytes;
        public long DownloadedBytes;
        public bool IsDone;

        public float Percent => TotalBytes > 0 ? (float)DownloadedBytes / TotalBytes : (IsDone ? 1f : 0f);
    }
}
