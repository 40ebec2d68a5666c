// Stand-in of Unity Mobile Notifications' AuthorizationOption (iOS): what a notification may do.
using System;

namespace Unity.Notifications.iOS
{
    [Flags]
    public enum AuthorizationOption
    {
        None = 0,
        Badge = 1 << 0,
        Sound = 1 << 1,
        Alert = 1 << 2,
        CarPlay = 1 << 3,
        CriticalAlert = 1 << 4,
        ProvidesAppNotificationSettings = 1 << 5,
        Provisional = 1 << 6
    }
}
