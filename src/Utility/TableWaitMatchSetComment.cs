/*
 * Relays a table's wait-match timing to the friend list by raising TableWaitMatchSet with
 * TimeDuration and Timeup. The e and ErrString fields are not checked, so missing values arrive as
 * 0.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    public class TableWaitMatchSetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            string dataStr = data.ToString();
            TableWaitMatchSetInfo info = JsonUtility.FromJson<TableWaitMatchSetInfo>(dataStr);
            FriendListEvent.Trigger(FriendListEventType.TableWaitMatchSet,timeDuration: info.TimeDuration, timeup: info.Timeup);
        }
    }

    [System.Serializable]
    public class TableWaitMatchSetInfo
    {
        public int e;
        public long Timeup;
        public int TimeDuration;
        public string ErrString="";
        public string c="";
    }
}
