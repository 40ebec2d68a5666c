// Stand-in of Unity Mobile Notifications' iOSNotificationTimeIntervalTrigger (iOS): fires after a delay.
using System;

namespace Unity.Notifications.iOS
{
    public struct iOSNotificationTimeIntervalTrigger : iOSNotificationTrigger
    {
        public TimeSpan TimeInterval { get; set; }
        public bool Repeats { get; set; }
    }
}
