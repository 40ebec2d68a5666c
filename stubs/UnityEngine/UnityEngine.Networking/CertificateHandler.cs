// Stand-in of Unity's CertificateHandler: a request with one decides itself whether the server certificate is trusted.
using System;

namespace UnityEngine.Networking
{
    public class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;

        internal bool Validate(byte[] certificateData) => ValidateCertificate(certificateData);

        public void Dispose() { }
    }
}
