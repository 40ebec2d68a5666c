/*
 * Notification payload read by the notify handler, which ignores it when e is nonzero.
 */
using Utility.Singleton;

namespace Lobby
{
    using Newtonsoft.Json;

    [System.Serializable]
    public class InviteNotifyInfo
    {
        public int e;
        public string s;
        public int Type; // 1=新好友綁定 2=寄情有效
        public string NickName;
        public int BindCount;
        public int ValidCount;
        public bool HasRedeemable;
        public string ErrString = "";
    }
}
