// Stand-in of Unity Mobile Notifications' AuthorizationStatus (iOS): whether the user allowed notifications.
namespace Unity.Notifications.iOS
{
    public enum AuthorizationStatus
    {
        NotDetermined = 0,
        Denied = 1,
        Authorized = 2,
        Provisional = 3,
        Ephemeral = 4
    }
}
