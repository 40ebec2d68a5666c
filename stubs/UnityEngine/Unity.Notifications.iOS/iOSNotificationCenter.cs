// Stand-in of Unity Mobile Notifications' iOSNotificationCenter (iOS): no notification system here — a scheduled
// notification is dropped, and nothing is ever delivered.

namespace Unity.Notifications.iOS
{
    public static class iOSNotificationCenter
    {
        public delegate void NotificationReceivedCallback(iOSNotification notification);

        internal static AuthorizationStatus Status = AuthorizationStatus.NotDetermined;

        public static event NotificationReceivedCallback OnNotificationReceived;
        public static event NotificationReceivedCallback OnRemoteNotificationReceived;

        public static void ScheduleNotification(iOSNotification notification) { }

        public static iOSNotificationSettings GetNotificationSettings() => new iOSNotificationSettings { AuthorizationStatus = Status };
    }
}
