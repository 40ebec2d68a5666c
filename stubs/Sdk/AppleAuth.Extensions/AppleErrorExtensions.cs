// Stand-in of Sign in with Apple's error extensions.
using AppleAuth.Enums;
using AppleAuth.Interfaces;

namespace AppleAuth.Extensions
{
    public static class AppleErrorExtensions
    {
        public static AuthorizationErrorCode GetAuthorizationErrorCode(this IAppleError error)
        {
            return (AuthorizationErrorCode)error.Code;
        }
    }
}
