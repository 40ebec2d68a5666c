/*
 * Body of the chat|unread push. Success is e 0 with an empty ErrString, and List holds the
 * per-partner counts.
 */
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// chat|unread 推播：每位聊天對象的未讀數。
    /// </summary>
    [System.Serializable]
    public class ChatUnreadInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public List<ChatUnreadItem> List = new List<ChatUnreadItem>();
    }
}
