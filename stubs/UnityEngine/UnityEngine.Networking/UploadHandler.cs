// Stand-in of Unity's UploadHandler: the request body of a UnityWebRequest.
using System;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;

        public byte[] data => m_Data;
        public string contentType { get; set; }
        public float progress { get; internal set; }

        public virtual void Dispose() { }
    }
}
