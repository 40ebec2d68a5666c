/*
 * Data holder for a chat history answer: error fields, the other player's ID and the messages.
 */
using System.Collections.Generic;

namespace Lobby
{
    /// <summary>
    /// chat|history 回傳：與 TargetID 的訊息（由舊到新）。
    /// </summary>
    [System.Serializable]
    public class ChatHistoryInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public int TargetID;
        public List<ChatMessageInfo> List = new List<ChatMessageInfo>();
    }
}
