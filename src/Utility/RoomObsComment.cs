/*
 * Handles the room-observe packet by raising the friend-list RoomObs event. The event passes on
 * none of the packet's fields, so listeners must get any room details elsewhere.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    public class RoomObsComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            string dataStr = data.ToString();
            RoomObsInfo info = JsonUtility.FromJson<RoomObsInfo>(dataStr);

            FriendListEvent.Trigger(FriendListEventType.RoomObs);
        }

    }

    [System.Serializable]
    public class RoomObsInfo
    {
        public int e;
        public int TableID;
        public int InvitePlayerID;
        public string ErrString="";
        public string c="";
        public string Password="";
        public string TableName="";
    }
}
