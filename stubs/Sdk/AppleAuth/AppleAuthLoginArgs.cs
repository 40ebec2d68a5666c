// Stand-in of Sign in with Apple's AppleAuthLoginArgs.
using AppleAuth.Enums;

namespace AppleAuth
{
    /// <summary>
    /// Options, nonce and state for one login request.
    /// </summary>
    public struct AppleAuthLoginArgs
    {
        public readonly LoginOptions Options;
        public readonly string Nonce;
        public readonly string State;

        public AppleAuthLoginArgs(LoginOptions options, string nonce = null, string state = null)
        {
            Options = options;
            Nonce = nonce;
            State = state;
        }
    }
}
