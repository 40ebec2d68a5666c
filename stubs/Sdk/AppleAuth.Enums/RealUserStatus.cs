// Stand-in of Sign in with Apple's RealUserStatus.
namespace AppleAuth.Enums
{
    public enum RealUserStatus
    {
        Unsupported = 0,
        Unknown = 1,
        LikelyReal = 2,
    }
}
