// Stand-in of Firebase Messaging's MessageReceivedEventArgs.
using System;

namespace Firebase.Messaging
{
    public sealed class MessageReceivedEventArgs : EventArgs
    {
    }
}
