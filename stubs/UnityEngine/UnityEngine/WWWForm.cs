// Stand-in of Unity's WWWForm: form fields encoded as urlencoded text.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<(string name, string value)> m_Fields = new List<(string, string)>();

        public void AddField(string fieldName, string value) => m_Fields.Add((fieldName, value ?? ""));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());

        public Dictionary<string, string> headers => new Dictionary<string, string>
        {
            ["Content-Type"] = "application/x-www-form-urlencoded"
        };

        public byte[] data
        {
            get
            {
                var sb = new StringBuilder();
                foreach (var f in m_Fields)
                {
                    if (sb.Length > 0) sb.Append('&');
                    // Uri.EscapeDataString writes a space as %20, whereas Unity's form encoder
                    // writes it as a plus sign.
                    sb.Append(Uri.EscapeDataString(f.name)).Append('=').Append(Uri.EscapeDataString(f.value));
                }
                return Encoding.UTF8.GetBytes(sb.ToString());
            }
        }
    }
}
