// Stand-in of Unity's UploadHandlerRaw: a request body from bytes.
namespace UnityEngine.Networking
{
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }
}
