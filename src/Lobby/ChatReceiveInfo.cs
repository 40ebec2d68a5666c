namespace Lobby
{
    /// <summary>
    /// chat|send 回傳與 chat|receive 推播：一則訊息。
    /// </summary>
    [System.Serializable]
    public class ChatReceiveInfo : ChatMessageInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
    }
}
