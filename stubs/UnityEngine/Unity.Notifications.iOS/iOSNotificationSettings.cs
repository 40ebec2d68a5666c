// Stand-in of Unity Mobile Notifications' iOSNotificationSettings (iOS): the user's notification permission.
namespace Unity.Notifications.iOS
{
    public struct iOSNotificationSettings
    {
        public AuthorizationStatus AuthorizationStatus { get; internal set; }
    }
}
