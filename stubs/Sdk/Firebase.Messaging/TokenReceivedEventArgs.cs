// Stand-in of Firebase Messaging's TokenReceivedEventArgs.
using System;

namespace Firebase.Messaging
{
    public sealed class TokenReceivedEventArgs : EventArgs
    {
        public string Token { get; }

        public TokenReceivedEventArgs(string token)
        {
            Token = token;
        }
    }
}
