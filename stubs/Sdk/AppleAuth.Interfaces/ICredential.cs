// Stand-in of Sign in with Apple's ICredential.
namespace AppleAuth.Interfaces
{
    public interface ICredential
    {
        string User { get; }
    }
}
