// Stand-in of Unity's UnityWebRequestAsyncOperation: completes (on the main thread) when the request ends.
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => isDone ? 1f : 0.5f;
    }
}
