/*
 * Holds one exchange error code as a const int, copied into referencing code at compile time.
 */
namespace Utility
{
    // 社团点数商店兑换共用的错误码集中点。
    public static class SocietiesExchangeErrors
    {
        public const int OrderClosed = 420402;
    }
}
