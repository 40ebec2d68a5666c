/*
 * Handles club chat packets: the reply to a send request, the chat broadcast and the history
 * reply. The send reply only reports errors. The broadcast and history handlers turn packet
 * records into SocietiesChatMessage objects and fill in missing sender details from the member
 * cache through SocietiesChatRoster. They then raise SocietiesNewsEvent. The broadcast also marks
 * the chat red dot for other players' messages while the chat tab is hidden. Sticker messages keep
 * their content in StickerID, and every other type keeps it in Content.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Lobby;

namespace Utility
{
    /// <summary>發言回包與發言廣播共用的資料。</summary>
    [System.Serializable]
    public class SocietiesChatSendInfo
    {
        public int e;
        public string s;
        public int MsgType;
        public string Content;
        public long MsgID;
        public long Time;
        public long PlayerID;
        public string Nickname;
        public string Avatar;
        public int Role;
        public string ErrString = "";
    }

    /// <summary>歷史取得回包。</summary>
    [System.Serializable]
    public class SocietiesChatHistoryInfo
    {
        public int e;
        public string s;
        public List<SocietiesChatRecord> List;
        public string ErrString = "";
    }

    /// <summary>
    /// One history entry: the sender and content fields of the broadcast packet without e, s or
    /// ErrString.
    /// </summary>
    [System.Serializable]
    public class SocietiesChatRecord
    {
        public long MsgID;
        public long PlayerID;
        public string Nickname;
        public string Avatar;
        public int Role;
        public int MsgType;
        public string Content;
        public long Time;
    }

    /// <summary>
    /// 發言請求回包（client request）：只顯示錯誤訊息。
    /// </summary>
    public class SocietiesChatSendComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesChatSendInfo m_packet = JsonUtility.FromJson<SocietiesChatSendInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            // The result of ShowIfError is ignored and a successful reply raises nothing.
            SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString);
        }
    }

    /// <summary>
    /// 發言廣播。發言者本人也會收到 — 比對 PlayerID 標記自己的訊息；
    /// 非自己、未被封鎖的訊息在聊天分頁不可見時觸發社群小紅點。
    /// </summary>
    public class SocietiesChatBroadcastComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesChatSendInfo m_packet = JsonUtility.FromJson<SocietiesChatSendInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString))
            {
                return;
            }

            SocietiesChatMessage message = BuildMessage(m_packet);
            if (message == null)
            {
                return;
            }

            // The red dot needs all three conditions: the message is not the player's own, the
            // chat tab is not visible and the sender is not blocked; the ReceiveChat event below
            // fires either way.
            if (!message.IsSelf && !CanvasSocietiesNews.IsChatVisible && !CanvasSocietiesNews.IsBlockedSender(message))
            {
                SocietiesChatRedDot.Mark();
            }

            SocietiesNewsEvent.Trigger(SocietiesNewsEventType.ReceiveChat, SocietiesNewsTab.Chat, null, message);
        }

        /// <summary>
        /// 封包未帶 PlayerID 時視為自己的訊息，以快取角色資料顯示；
        /// 自己尚無角色資料時退回空白名稱。
        /// </summary>
        private static SocietiesChatMessage BuildMessage(SocietiesChatSendInfo info)
        {
            // Trace: PlayerID 0 counts as the player's own message, so ID and name come from
            // cached SelfInfo, the avatar is empty and the role is 0; with no SelfInfo the ID is 0
            // and the name empty. PlayerID 42 takes every field from the packet, and IsSelf is
            // true only if SelfInfo.ID is also 42.
            bool isOtherPlayer = info.PlayerID > 0;
            SelfInfo self = CacheData.Inst?.SelfInfo;
            bool isSelf = !isOtherPlayer || (self != null && info.PlayerID == self.ID);
            SocietiesChatMessage message = new SocietiesChatMessage
            {
                MsgID = info.MsgID,
                Type = SocietiesChatMessage.ParseMsgType(info.MsgType),
                SenderID = isOtherPlayer ? info.PlayerID : self != null ? self.ID : 0,
                SenderName = isOtherPlayer ? info.Nickname : self?.NickName ?? string.Empty,
                SenderAvatar = isOtherPlayer ? info.Avatar : string.Empty,
                SenderRole = (SocietiesRole)(isOtherPlayer ? info.Role : 0),
                Timestamp = SocietiesChatMessage.MilliToSeconds(info.Time),
                IsSelf = isSelf
            };

            if (message.Type == SocietiesChatMessageType.Sticker)
            {
                message.StickerID = info.Content;
            }
            else
            {
                message.Content = info.Content;
            }

            // Backfill runs after the packet fields are set, so it only fills what the packet left
            // empty; with sender ID 0 it does nothing.
            SocietiesChatRoster.Fill(message);

            // 貼紙訊息自動播放動畫。
            if (message.Type == SocietiesChatMessageType.Sticker)
            {
                // Only broadcast stickers get auto-play; history messages are built without it.
                message.AutoPlayStickerSpine = true;
            }

            return message;
        }
    }

    /// <summary>
    /// 以成員快取回填聊天訊息缺少的頭像、帳號與名稱。
    /// </summary>
    internal static class SocietiesChatRoster
    {
        public static void Fill(SocietiesChatMessage message)
        {
            // IDs of 0 or less skip the member lookup, e.g. an own message built when no SelfInfo
            // is cached.
            if (message == null || message.SenderID <= 0)
            {
                return;
            }

            SocietiesMemberInfo member = SocietiesMemberCache.Find(message.SenderID);
            if (member == null)
            {
                return;
            }

            // 封包未提供時才回填頭像／帳號／名稱。
            if (string.IsNullOrEmpty(message.SenderAvatar) && message.SenderIcon <= 0)
            {
                message.SenderIcon = member.Icon;
            }
            // Neither message builder in this file sets SenderAccount, so it comes from the member
            // cache whenever the sender is found there.
            if (string.IsNullOrEmpty(message.SenderAccount))
            {
                message.SenderAccount = member.Account;
            }
            if (string.IsNullOrEmpty(message.SenderName))
            {
                message.SenderName = member.NickName;
            }
        }
    }

    /// <summary>
    /// 歷史取得回包（client request）。List 可為空。
    /// </summary>
    public class SocietiesChatHistoryComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesChatHistoryInfo m_packet = JsonUtility.FromJson<SocietiesChatHistoryInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString))
            {
                return;
            }

            List<SocietiesChatMessage> messages = new List<SocietiesChatMessage>();
            // Without cached SelfInfo selfID is 0, and the selfID > 0 check then marks no record
            // as the player's own.
            long selfID = CacheData.Inst?.SelfInfo?.ID ?? 0L;
            // A null List still raises SetChatHistory with an empty list; null records are
            // skipped.
            if (m_packet.List != null)
            {
                for (int i = 0; i < m_packet.List.Count; i++)
                {
                    SocietiesChatRecord record = m_packet.List[i];
                    if (record == null)
                    {
                        continue;
                    }

                    // Unlike the broadcast, history keeps the packet's sender fields as given,
                    // even when PlayerID is 0.
                    SocietiesChatMessage message = new SocietiesChatMessage
                    {
                        MsgID = record.MsgID,
                        Type = SocietiesChatMessage.ParseMsgType(record.MsgType),
                        SenderID = record.PlayerID,
                        SenderName = record.Nickname,
                        SenderAvatar = record.Avatar,
                        SenderRole = (SocietiesRole)record.Role,
                        Timestamp = SocietiesChatMessage.MilliToSeconds(record.Time),
                        IsSelf = selfID > 0 && record.PlayerID == selfID
                    };

                    if (message.Type == SocietiesChatMessageType.Sticker)
                    {
                        message.StickerID = record.Content;
                    }
                    else
                    {
                        message.Content = record.Content;
                    }

                    SocietiesChatRoster.Fill(message);
                    messages.Add(message);
                }
            }

            SocietiesNewsEvent.Trigger(SocietiesNewsEventType.SetChatHistory, SocietiesNewsTab.Chat, messages);
        }
    }
}
