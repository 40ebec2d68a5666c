// Stand-in of Google Sign-In's GoogleSignInStatusCode.
namespace Google
{
    public enum GoogleSignInStatusCode
    {
        Success = 0,
        Canceled = 2,
        SignInRequired = 4,
        Error = 9,
    }
}
