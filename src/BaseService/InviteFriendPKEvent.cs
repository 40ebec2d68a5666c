using Utility.Event;

namespace BaseService
{
    /// <summary>Invite-to-a-friend-fight window: show it for a player, or hide it.</summary>
    public struct InviteFriendPKEvent
    {
        private static InviteFriendPKEvent _event;

        public InviteFriendPKEventType Type;
        public int PlayerID;

        public static void Trigger(InviteFriendPKEventType type, int enemyPlayerID = 0)
        {
            _event.Type = type;
            _event.PlayerID = enemyPlayerID;
            EventMGR.SendNotify(_event);
        }
    }
}
