using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 最近聊天列表的回包解析
    /// </summary>
    public class ChatRoomListComment : Singleton<ChatRoomListComment>
    {
        /// <summary>
        /// 把服务端回包解析为 ChatRoomListInfo
        /// </summary>
        public ChatRoomListInfo ProcessData(JObject data)
        {
            // Goes through Unity's JsonUtility on the JObject's text, so only public fields whose
            // names match the reply keys are filled. A null data throws.
            return JsonUtility.FromJson<ChatRoomListInfo>(data.ToString());
        }
    }

    [System.Serializable]
    public class ChatRoomListInfo
    {
        public int e;
        public string s;
        public string ErrString = "";

        public List<ChatRoomInfo> ChatRoomInfoList;
    }

    [System.Serializable]
    public class ChatRoomInfo
    {
        public int PlayerID;
        public string Account;
        public string AvatarUrl;
        public int Icon;
        public int IconFrame;
        public string NickName;
        /// <summary>
        /// Unix seconds, read by FormatLastTime.
        /// </summary>
        public long LastTime;
        public string LastMessage;
        public int UnreadCount;
        public bool IsOnline;
        public bool IsFightting;
    }

    /// <summary>
    /// 最近聊天列表的每个条目
    /// ICell 是循环列表要求的接口，负责把数据填到条目的组件上
    /// </summary>
    public class ChatItemActor : MonoBehaviour, ICell
    {
        public Text txt_NickName;
        public Text txt_LastTime;
        public Text txt_LastMsg;
        public Image img_Icon;
        public Button btn_Touch;
        public GameObject img_Online;
        public GameObject img_Offline;
        public GameObject img_IsFightting;
        public Text txt_TotalCount;

        private ChatRoomInfo _chatRoomInfo;

        /// <summary>出厂头像快照;还原默认图时用它。</summary>
        private Sprite _defaultIcon;
        private bool _defaultIconCached;

        /// <summary>昵称自动缩小的下限字号</summary>
        private const int NickNameMinFontSize = 16;

        /// <summary>
        /// 头像请求代号:循环滚动会复用条目,必须拿住"这次请求",旧请求回来时
        /// 拿代号对比当下的请求,让复用前发出的请求丢弃掉。
        /// </summary>
        private int _iconRequestId;
        private static string LastTimeYesterdayLabel => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8098");

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            // The prefab's sprite is snapshotted only once, because Initialize runs again on every
            // bind and by then a reused cell can hold a friend's avatar.
            if (!_defaultIconCached)
            {
                _defaultIcon = img_Icon.sprite;
                _defaultIconCached = true;
            }

            // Assigning rather than adding means repeated Initialize calls still leave a single
            // click handler.
            btn_Touch.transform.GetOrAddComponent<ClickEventWithSound>().OnClickCall = EnterChatRoom;
        }

        /// <summary>
        /// 由循环列表调用的数据填充函数
        /// cellIndex: list 的项目索引
        /// </summary>
        public void ConfigureCell(ChatRoomInfo info, int cellIndex)
        {
            _chatRoomInfo = info;
            LegacyTextSingleLine.Set(txt_NickName, info.NickName, NickNameMinFontSize);
            txt_LastTime.text = FormatLastTime(info.LastTime);
            ApplyTruncatedLastMessage(info.LastMessage);
            UpdateIcon(info.Icon);
            ApplyOnlineState(info.IsOnline, info.IsFightting);
            ApplyUnreadCount(info.UnreadCount);
        }

        private static string FormatLastTime(long lastTimeSec)
        {
            // A zero or negative time shows nothing.
            if (lastTimeSec <= 0)
            {
                return string.Empty;
            }

            // Converted to device local time, so "today" and "yesterday" follow the local
            // calendar: today gives "14:05", yesterday the localized label, older "03/07". Values
            // outside the DateTimeOffset range throw.
            DateTime localTime = DateTimeOffset.FromUnixTimeSeconds(lastTimeSec).LocalDateTime;
            DateTime today = DateTime.Today;

            if (localTime.Date == today)
            {
                return localTime.ToString(LastTimeTodayFormat);
            }

            if (localTime.Date == today.AddDays(-1d))
            {
                return LastTimeYesterdayLabel;
            }

            return localTime.ToString(LastTimeDateFormat);
        }
        
        /// <summary>
        /// 展示好友的在线状态。
        /// 对局中优先，其次按在线 / 离线显示。
        /// </summary>
        private void ApplyOnlineState(bool isOnline, bool isFightting)
        {
            // 战斗中优先级最高，直接显示战斗状态，不走在线/离线的旧逻辑
            if (isFightting)
            {
                // Being in a battle hides both the online and offline markers, whatever isOnline
                // says.
                if (img_IsFightting != null) img_IsFightting.SetActive(true);
                if (img_Online != null) img_Online.SetActive(false);
                if (img_Offline != null) img_Offline.SetActive(false);
                return;
            }

            if (img_IsFightting != null) img_IsFightting.SetActive(false);
            if (img_Online != null) img_Online.SetActive(isOnline);
            if (img_Offline != null) img_Offline.SetActive(!isOnline);
        }

        /// <summary>
        /// 展示单个好友未读消息数:仅当大于 0 才把数字与其气泡(父节点)亮出来,超过上限显示「99+」。
        /// 显隐未变就不动 SetActive,避免滚动复用反复设同值。
        /// </summary>
        private void ApplyUnreadCount(int unreadCount)
        {
            if (txt_TotalCount == null)
            {
                return;
            }

            bool hasUnread = unreadCount > 0;
            // The text's own activeSelf stands in for the bubble too, so the parent and the text
            // must always be toggled together.
            if (txt_TotalCount.gameObject.activeSelf != hasUnread)
            {
                txt_TotalCount.transform.parent.gameObject.SetActive(hasUnread);
                txt_TotalCount.gameObject.SetActive(hasUnread);
            }

            if (hasUnread)
            {
                // For example 99 shows "99" and 100 shows "99+".
                txt_TotalCount.text = unreadCount > UnreadCountDisplayMax ? UnreadCountOverflowText : unreadCount.ToString();
            }
        }

        private const int UnreadCountDisplayMax = 99;
        private const string UnreadCountOverflowText = "99+";
        
        private const string LastMsgEllipsis = "...";
        private const int LastMsgMaxLines = 2;

        /// <summary>
        /// 把过长的最后消息截到 <c>LastMsgMaxLines</c> 行，超出部分用 <c>"..."</c> 结尾；
        /// 行数用 Text 自身的 TextGenerator 实际排版测量。
        /// </summary>
        private void ApplyTruncatedLastMessage(string source)
        {
            txt_LastMsg.horizontalOverflow = HorizontalWrapMode.Overflow;
            txt_LastMsg.verticalOverflow = VerticalWrapMode.Truncate;
            // With rich text off, tags are measured and shown as plain characters, so a cut can
            // never leave half a tag behind.
            txt_LastMsg.supportRichText = false;

            string full = source ?? string.Empty;
            if (string.IsNullOrEmpty(full))
            {
                txt_LastMsg.text = string.Empty;
                return;
            }

            Vector2 size = txt_LastMsg.rectTransform.rect.size;
            TextGenerator generator = txt_LastMsg.cachedTextGenerator;
            TextGenerationSettings settings = txt_LastMsg.GetGenerationSettings(size);
            // The overflow modes are copied onto the measuring settings so the counted lines match
            // what the Text draws.
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            settings.verticalOverflow = VerticalWrapMode.Truncate;

            // 没超 2 行就原样显示
            if (CountWrappedLines(generator, full, settings) <= LastMsgMaxLines)
            {
                txt_LastMsg.text = full;
                return;
            }

            // If even "..." alone needs more than two lines, it is shown on its own.
            if (CountWrappedLines(generator, LastMsgEllipsis, settings) > LastMsgMaxLines)
            {
                txt_LastMsg.text = LastMsgEllipsis;
                return;
            }

            // 二分查找最长前缀，使「前缀 + "..."」刚好不超 2 行
            int low = 0;
            // The full string is already known to be too long, so the search starts below its
            // length. Each probe is one layout, so a 40-character message needs about 6 Populate
            // calls.
            int high = full.Length - 1;
            int bestLength = 0;
            while (low <= high)
            {
                int mid = (low + high) / 2;
                string probe = full.Substring(0, mid) + LastMsgEllipsis;
                if (CountWrappedLines(generator, probe, settings) <= LastMsgMaxLines)
                {
                    bestLength = mid;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            txt_LastMsg.text = full.Substring(0, bestLength) + LastMsgEllipsis;
        }

        private static int CountWrappedLines(TextGenerator generator, string text, TextGenerationSettings settings)
        {
            // This reuses the Text's cached generator, so each call overwrites its last layout.
            generator.Populate(text, settings);
            return generator.lineCount;
        }

        private const string LastTimeTodayFormat = "HH:mm";
        private const string LastTimeDateFormat = "MM/dd";

        private void UpdateIcon(int icon)
        {
            // 先还原出厂头像快照，再按服务端发来的 icon 异步加载；
            // 找不到对应皮肤时保留默认头像
            img_Icon.sprite = _defaultIcon;

            // The id is bumped before the skin check, so a load still pending from the previous
            // data is dropped even when this icon keeps the default avatar.
            int request = ++_iconRequestId;
            // A result of 0 leaves the default avatar in place.
            if (CharacterTable.Inst.FindSkinByID(icon) == 0)
            {
                return;
            }

            string iconKey = $"{icon}";
            ResourceService.Inst.GetAvatarSprite(iconKey, sprite =>
            {
                // Unity's overloaded == treats a destroyed cell as null.
                if (this == null || img_Icon == null)
                {
                    return;
                }
                // A mismatched id means the cell was rebound while loading, so this sprite belongs
                // to earlier data.
                if (request != _iconRequestId)
                {
                    return;
                }
                img_Icon.sprite = sprite;
            });
        }

        private void EnterChatRoom()
        {
            if (_chatRoomInfo == null)
            {
                return;
            }

            int playerId = _chatRoomInfo.PlayerID;
            // Ids of 0 or below do not open a chat.
            if (playerId <= 0)
            {
                return;
            }

            // 打开链：最近聊天列表 → 好友详情 → 个人资料 → 私聊窗口
            CanvasChatList chatList = MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasChatList>();
            // The list is hidden here and only shown again by OpenChat's close callback.
            chatList.HideCanvas();

            // FriendDetail/UserProfile 片段是异步加载的,
            // 在它们打开前先把对方数据存在本地变量里，不依赖打开链中间的数据状态
            string partnerNickname = _chatRoomInfo.NickName ?? string.Empty;
            int partnerIcon = _chatRoomInfo.Icon;
            string partnerAccount = _chatRoomInfo.Account ?? string.Empty;

            LobbyCreate.Inst.CloneFriendDetail(() =>
            {
                LobbyCreate.Inst.CloneUserProfile(() =>
                {
                    LobbyCreate.Inst.CloneChat(() => {
                        MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasChat>().OpenChat(playerId, partnerNickname, partnerIcon, () => 
                            {
                                chatList.ShowCanvas();
                            }, 20, partnerAccount);
                    });
                });
            });
        }
    }
}
