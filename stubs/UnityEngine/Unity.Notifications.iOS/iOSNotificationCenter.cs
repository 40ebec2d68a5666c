// Stand-in of Unity Mobile Notifications' iOSNotificationCenter (iOS): no notification system here — scheduled
// notifications are only kept in a list, and nothing is ever delivered.
using System.Collections.Generic;

namespace Unity.Notifications.iOS
{
    public static class iOSNotificationCenter
    {
        public delegate void NotificationReceivedCallback(iOSNotification notification);

        private static readonly List<iOSNotification> s_Scheduled = new List<iOSNotification>();

        internal static AuthorizationStatus Status = AuthorizationStatus.NotDetermined;

        public static event NotificationReceivedCallback OnNotificationReceived;
        public static event NotificationReceivedCallback OnRemoteNotificationReceived;

        public static void ScheduleNotification(iOSNotification notification)
        {
            s_Scheduled.RemoveAll(n => n.Identifier == notification.Identifier);
            s_Scheduled.Add(notification);
        }

        public static iOSNotificationSettings GetNotificationSettings() => new iOSNotificationSettings { AuthorizationStatus = Status };
    }
}
