/*
 * Rebuilds the chat list held by the ChatMsgDataCharacter singleton. Rebuild first reads every
 * current entry, keeping real messages and dropping nulls and marker entries, then calls
 * Initialize on the store. It sorts the messages by normalized create time and MsgID and appends
 * them back. Around them it adds a spacer at head and tail, a date marker whenever the local
 * calendar day changes, and an unread marker just before the anchor message. Markers are filtered
 * out on collection, so calling Rebuild again does not pile up markers.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Singleton;

namespace Lobby {
    /// <summary>
    /// 將新 ChatMsg 經由 ChatMsgDataCharacter.Append 批次插入，並將底線與日期分隔標記置入陣列頭尾。
    /// 訊息依 CreateTime 排序。
    /// </summary>
    public class ChatDateDividerBuilder {
        public void Rebuild(int unreadAnchorMsgID) {
            // 收集非標記訊息後依 CreateTime 遞增排序，確保日期分隔與時間順序正確
            List<ChatMsg> realMessages = CollectRealMessages();

            // The existing entries are collected before Initialize is called, so the messages to
            // re-append are captured first.
            ChatMsgDataCharacter.Inst.Initialize();

            // With no real messages nothing is appended after Initialize, not even the two
            // spacers.
            if (realMessages.Count == 0) {
                return;
            }

            // 陣列 IDX 0：底線間隔，讓底部訊息在 scrollbar 自動貼底時仍不緊貼視窗
            ChatMsgDataCharacter.Inst.Append(BuildSpacerMsg());

            // List.Sort is not stable; ties on create time fall back to MsgID, so only entries
            // equal in both have no fixed order.
            realMessages.Sort(CompareChatMsgByTimeThenId);

            DateTime? lastDay = null;
            for (int i = 0; i < realMessages.Count; i++) {
                var msg = realMessages[i];
                if (msg == null) {
                    continue;
                }

                // The normalized value is written back onto the message object, so later readers
                // of CreateTime see the same value the date grouping used.
                long ct = ChatMsg.NormalizeCreateTimeMs(msg.CreateTime);
                msg.CreateTime = ct;
                // Grouping uses the device's local time zone. Messages at 23:50 and 00:10 local
                // time fall on different dates and get separate date markers.
                DateTime localDate = DateTimeOffset.FromUnixTimeMilliseconds(ct).LocalDateTime.Date;
                // The first message always gets a date marker. Example: day-1 message A and day-2
                // message B give Spacer, DateTip(A), A, DateTip(B), B, Spacer.
                if (!lastDay.HasValue || localDate != lastDay.Value) {
                    ChatMsgDataCharacter.Inst.Append(BuildDateTipMsg(ct));
                    lastDay = localDate;
                }

                // An anchor of 0 or less disables the unread marker. A matching message gets
                // UnreadTip after any date marker for that day, so with anchor B the list reads
                // DateTip(B), UnreadTip, B.
                if (unreadAnchorMsgID > 0 && msg.MsgID == unreadAnchorMsgID) {
                    ChatMsgDataCharacter.Inst.Append(BuildUnreadTipMsg());
                }

                ChatMsgDataCharacter.Inst.Append(msg);
            }

            // 最後陣列 IDX 保留一筆空資料作為底部底線間隔
            ChatMsgDataCharacter.Inst.Append(BuildSpacerMsg());
        }

        private List<ChatMsg> CollectRealMessages() {
            // TotalItemCount includes markers from the previous build, so the list capacity may
            // exceed the number of real messages kept.
            int total = ChatMsgDataCharacter.Inst.TotalItemCount;
            var list = new List<ChatMsg>(total);
            for (int i = 0; i < total; i++) {
                ChatMsg msg = ChatMsgDataCharacter.Inst.GetChatMsgByIndex(i);
                if (msg == null ||
                    msg.mMsgType == MsgTypeEnum.DateTip ||
                    msg.mMsgType == MsgTypeEnum.UnreadTip ||
                    msg.mMsgType == MsgTypeEnum.Spacer) {
                    continue;
                }

                list.Add(msg);
            }

            return list;
        }

        /// <summary>
        /// Orders nulls first, then by normalized create time ascending, then by MsgID ascending.
        /// </summary>
        private int CompareChatMsgByTimeThenId(ChatMsg a, ChatMsg b) {
            if (ReferenceEquals(a, b)) {
                return 0;
            }

            if (a == null) {
                return -1;
            }

            if (b == null) {
                return 1;
            }

            long timeA = ChatMsg.NormalizeCreateTimeMs(a.CreateTime);
            long timeB = ChatMsg.NormalizeCreateTimeMs(b.CreateTime);
            int c = timeA.CompareTo(timeB);
            if (c != 0) {
                return c;
            }

            return a.MsgID.CompareTo(b.MsgID);
        }

        /// <summary>
        /// The date marker carries the create time of the first message of its day, which lets the
        /// day be recovered from it. MsgID 0 keeps it distinct from real IDs compared elsewhere.
        /// </summary>
        private ChatMsg BuildDateTipMsg(long createTimeMs) {
            return new ChatMsg {
                MsgID = 0,
                CreateTime = createTimeMs,
                mMsgType = MsgTypeEnum.DateTip,
                IsSelf = false,
                mSrtMsg = string.Empty,
                mSrtName = string.Empty
            };
        }

        private ChatMsg BuildUnreadTipMsg() {
            return new ChatMsg {
                MsgID = 0,
                CreateTime = 0,
                mMsgType = MsgTypeEnum.UnreadTip,
                IsSelf = false,
                mSrtMsg = string.Empty,
                mSrtName = string.Empty
            };
        }

        /// <summary>
        /// Spacer entries carry no content and only give the scrolled list padding at its ends.
        /// </summary>
        private ChatMsg BuildSpacerMsg() {
            return new ChatMsg {
                MsgID = 0,
                CreateTime = 0,
                mMsgType = MsgTypeEnum.Spacer,
                IsSelf = false,
                mSrtMsg = string.Empty,
                mSrtName = string.Empty
            };
        }
    }
}
