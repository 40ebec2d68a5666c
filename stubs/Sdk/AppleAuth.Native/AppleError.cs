// Stand-in of Sign in with Apple's native error: what a dismissed sign-in sheet reports.
using AppleAuth.Interfaces;

namespace AppleAuth.Native
{
    internal class AppleError : IAppleError
    {
        public int Code { get; set; }
        public string LocalizedDescription { get; set; }
    }
}
