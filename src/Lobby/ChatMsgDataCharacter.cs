/*
 * Singleton holding one chat's rows in order. Initialize clears them and Append adds at the end.
 * An index outside 0 to count minus one returns null instead of throwing.
 */
using System.Collections.Generic;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>The rows of the open private chat, in display order.</summary>
    public class ChatMsgDataCharacter : Singleton<ChatMsgDataCharacter>
    {
        private readonly List<ChatMsg> _list = new List<ChatMsg>();

        public int TotalItemCount => _list.Count;

        public void Initialize()
        {
            _list.Clear();
        }

        public void Append(ChatMsg msg)
        {
            _list.Add(msg);
        }

        public ChatMsg GetChatMsgByIndex(int index)
        {
            return index >= 0 && index < _list.Count ? _list[index] : null;
        }
    }
}
