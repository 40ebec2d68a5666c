// Stand-in of Unity Mobile Notifications' iOSNotification (iOS): a notification's content as plain values.
namespace Unity.Notifications.iOS
{
    public class iOSNotification
    {
        public iOSNotification() : this(System.Guid.NewGuid().ToString()) { }

        public iOSNotification(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string Subtitle { get; set; }
        public string CategoryIdentifier { get; set; }
        public string ThreadIdentifier { get; set; }
        public string Data { get; set; }
        public int Badge { get; set; } = -1;
        public bool ShowInForeground { get; set; }
        public PresentationOption ForegroundPresentationOption { get; set; }
        public iOSNotificationTrigger Trigger { get; set; }
    }
}
