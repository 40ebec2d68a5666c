// Stand-in of Unity's ResourceRequest: the result of Resources.LoadAsync.
namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }
}
