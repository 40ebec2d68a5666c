// Stand-in of Sign in with Apple's LoginOptions.
using System;

namespace AppleAuth.Enums
{
    [Flags]
    public enum LoginOptions
    {
        None = 0,
        IncludeFullName = 1 << 0,
        IncludeEmail = 1 << 1,
    }
}
