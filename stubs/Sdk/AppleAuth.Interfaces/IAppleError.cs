// Stand-in of Sign in with Apple's IAppleError.
namespace AppleAuth.Interfaces
{
    public interface IAppleError
    {
        int Code { get; }
        string LocalizedDescription { get; }
    }
}
