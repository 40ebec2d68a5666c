// Stand-in of Sign in with Apple's IAppleIDCredential.
using AppleAuth.Enums;

namespace AppleAuth.Interfaces
{
    /// <summary>
    /// The credential fields that a successful Apple ID sign-in returns.
    /// </summary>
    public interface IAppleIDCredential : ICredential
    {
        byte[] IdentityToken { get; }
        byte[] AuthorizationCode { get; }
        string State { get; }
        string[] AuthorizedScopes { get; }
        IPersonName FullName { get; }
        string Email { get; }
        RealUserStatus RealUserStatus { get; }
    }
}
