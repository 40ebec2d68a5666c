// Stand-in of Unity Mobile Notifications' iOSNotificationTrigger (iOS): when a notification fires.
namespace Unity.Notifications.iOS
{
    public interface iOSNotificationTrigger
    {
    }
}
