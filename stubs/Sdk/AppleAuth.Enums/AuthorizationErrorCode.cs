// Stand-in of Sign in with Apple's AuthorizationErrorCode.
namespace AppleAuth.Enums
{
    public enum AuthorizationErrorCode
    {
        Unknown = 1000,
        Canceled = 1001,
        InvalidResponse = 1002,
        NotHandled = 1003,
        Failed = 1004,
    }
}
