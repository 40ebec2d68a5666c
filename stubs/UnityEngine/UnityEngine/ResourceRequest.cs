// Stand-in of Unity's ResourceRequest: an AsyncOperation with an asset (UniTask has an awaiter for it).
namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }
}
