/*
 * Turns server chat fields into ChatMsg objects for display. When isSelf is true, the sender name
 * and icon come from the cached own profile; otherwise they come from the partner context stored
 * by SetPartnerContext. Call SetPartnerContext before building partner messages; otherwise they
 * get an empty name and icon 0. The numeric type code picks the message kind, and create time is
 * normalized on the way in.
 */
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 從 server 推送的聊天資料組裝 <see cref="ChatMsg"/> 實例；
    /// 區分自己 / 對方訊息，將對方暱稱與頭像上下文透過 <see cref="SetPartnerContext"/> 注入。
    /// </summary>
    public class ChatMsgFactory
    {
        private const int ChatMsgTypePicture = 2;
        private const int ChatMsgTypeFight = 3;
        private string _partnerNickname = string.Empty;
        private int _partnerIcon;

        public void SetPartnerContext(string partnerNickname, int partnerIcon)
        {
            // A null nickname is stored as empty, so built messages never carry a null name.
            _partnerNickname = partnerNickname ?? string.Empty;
            _partnerIcon = partnerIcon;
        }

        public ChatMsg BuildChatMsg(int msgID, long createTime, int msgType, string content, string stickerId, bool isSelf, int senderId)
        {
            string senderName;
            int senderIcon;

            if (isSelf)
            {
                // If CacheData.Inst or SelfInfo is null, own messages get an empty name and icon
                // 0.
                SelfInfo self = CacheData.Inst?.SelfInfo;
                senderName = self?.NickName ?? string.Empty;
                senderIcon = self?.Icon ?? 0;
            }
            else
            {
                senderName = _partnerNickname ?? string.Empty;
                senderIcon = _partnerIcon;
            }

            // StickerName is set whatever the type, so text and fight messages may also carry it.
            var chatMsg = new ChatMsg
            {
                MsgID = msgID,
                CreateTime = ChatMsg.NormalizeCreateTimeMs(createTime),
                IsSelf = isSelf,
                SenderID = senderId,
                IconFrameId = senderIcon,
                mSrtName = senderName,
                mSrtMsg = string.Empty,
                StickerName = stickerId
            };

            // Code 2 becomes Picture only with a non-empty sticker. Code 2 with an empty sticker,
            // and any code other than 2 or 3, falls through to a Str text message.
            if (msgType == ChatMsgTypePicture && !string.IsNullOrEmpty(stickerId))
            {
                chatMsg.mMsgType = MsgTypeEnum.Picture;
            }
            else if (msgType == ChatMsgTypeFight)
            {
                // Fight messages keep the content as their text and always start with
                // FightFinished false.
                chatMsg.mMsgType = MsgTypeEnum.Fight;
                chatMsg.mSrtMsg = content ?? string.Empty;
                chatMsg.FightFinished = false;
            }
            else
            {
                chatMsg.mMsgType = MsgTypeEnum.Str;
                chatMsg.mSrtMsg = content ?? string.Empty;
            }

            return chatMsg;
        }
    }
}
