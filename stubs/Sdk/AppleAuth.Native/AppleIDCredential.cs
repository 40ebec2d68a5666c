// Stand-in of Sign in with Apple's native credential.
using AppleAuth.Enums;
using AppleAuth.Interfaces;

namespace AppleAuth.Native
{
    /// <summary>
    /// A settable credential that the stub's AppleAuthManager fills from the device id.
    /// </summary>
    internal class AppleIDCredential : IAppleIDCredential
    {
        public string User { get; set; }
        public byte[] IdentityToken { get; set; }
        public byte[] AuthorizationCode { get; set; }
        public string State { get; set; }
        public string[] AuthorizedScopes { get; set; }
        public IPersonName FullName { get; set; }
        public string Email { get; set; }
        public RealUserStatus RealUserStatus { get; set; }
    }
}
