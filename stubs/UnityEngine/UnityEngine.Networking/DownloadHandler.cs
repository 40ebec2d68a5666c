// Stand-in of Unity's DownloadHandler: receives the response body of a UnityWebRequest.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;

        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        public byte[] data => GetData();
        public string text => GetText();

        protected virtual byte[] GetData() => m_Data;
        protected virtual string GetText() => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);

        /// <summary>Called on the main thread with the whole body when the request ends.</summary>
        internal virtual void ReceiveAll(byte[] body) { m_Data = body; isDone = true; }

        public virtual void Dispose() { }
    }
}
