/*
 * Holds the string keys that incoming packet event TM values are compared against.
 */
namespace Login
{
    public class LoginS2CEvent
    {
        public const string RoomReconnect = "room|reconnect";
        public const string SelfInfo = "self|info";
    }
}
