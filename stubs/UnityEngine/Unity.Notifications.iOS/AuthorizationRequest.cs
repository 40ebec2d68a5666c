// Stand-in of Unity Mobile Notifications' AuthorizationRequest (iOS): finishes at once, not granted (no notification
// system, no device token).
using System;

namespace Unity.Notifications.iOS
{
    public class AuthorizationRequest : IDisposable
    {
        public AuthorizationRequest(AuthorizationOption authorizationOption, bool registerForRemoteNotifications)
        {
            iOSNotificationCenter.Status = AuthorizationStatus.Denied;
        }

        public bool IsFinished => true;
        public bool Granted => false;
        public string Error => "";
        public string DeviceToken => "";

        public void Dispose() { }
    }
}
