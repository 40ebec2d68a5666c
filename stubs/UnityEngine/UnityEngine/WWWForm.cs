// Stand-in of Unity's WWWForm: form fields encoded as urlencoded text, or as multipart/form-data once binary data is added.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<(string name, byte[] data, string fileName, string mimeType)> m_Fields = new List<(string, byte[], string, string)>();
        readonly string m_Boundary = "----unity-form-" + Guid.NewGuid().ToString("N");
        bool m_Multipart;

        public void AddField(string fieldName, string value) => m_Fields.Add((fieldName, Encoding.UTF8.GetBytes(value ?? ""), null, null));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());

        public Dictionary<string, string> headers => new Dictionary<string, string>
        {
            ["Content-Type"] = m_Multipart ? "multipart/form-data; boundary=\"" + m_Boundary + "\"" : "application/x-www-form-urlencoded"
        };

        public byte[] data
        {
            get
            {
                if (!m_Multipart)
                {
                    var sb = new StringBuilder();
                    foreach (var f in m_Fields)
                    {
                        if (sb.Length > 0) sb.Append('&');
                        sb.Append(Uri.EscapeDataString(f.name)).Append('=').Append(Uri.EscapeDataString(Encoding.UTF8.GetString(f.data)));
                    }
                    return Encoding.UTF8.GetBytes(sb.ToString());
                }
                var ms = new MemoryStream();
                void Write(string s) { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
                foreach (var f in m_Fields)
                {
                    Write("--" + m_Boundary + "\r\n");
                    if (f.fileName == null) Write($"Content-Disposition: form-data; name=\"{f.name}\"\r\n\r\n");
                    else Write($"Content-Disposition: form-data; name=\"{f.name}\"; filename=\"{f.fileName}\"\r\nContent-Type: {f.mimeType}\r\n\r\n");
                    ms.Write(f.data, 0, f.data.Length);
                    Write("\r\n");
                }
                Write("--" + m_Boundary + "--\r\n");
                return ms.ToArray();
            }
        }
    }
}
