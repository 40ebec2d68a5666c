// Stand-in of Unity Mobile Notifications' PresentationOption (iOS): how a notification shows in the foreground.
using System;

namespace Unity.Notifications.iOS
{
    [Flags]
    public enum PresentationOption
    {
        None = 0,
        Badge = 1 << 0,
        Sound = 1 << 1,
        Alert = 1 << 2,
        List = 1 << 3,
        Banner = 1 << 4
    }
}
