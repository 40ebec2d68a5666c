/*
 * Recent chat list window. Each show starts a waiting indicator and requests the message list from
 * the server. The ChatMessageList reply fills the scroll, and receive or unread chat events
 * request the list again while the window is shown. The window subscribes to ChatEvent in
 * RegisterEvent and is hidden by InitializeData.
 */
using System.Collections.Generic;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 最近聊天列表：開啟時向伺服器要 friend|messagelist，收到新訊息時重新整理。
    /// </summary>
    public class CanvasChatList : BaseUIController, IEventListener<ChatEvent>
    {
        const string SCROLL = "Scroll";
        const string BTN_CLOSE = "btn_Close";

        private PrivateChatLoopScrollInitialize _scroll;

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            Singleton<ClientSend>.Inst.FriendMessageList();
        }

        public void OnEventTrigger(ChatEvent events)
        {
            switch (events.Type)
            {
                case ChatEventType.ChatMessageList:
                    // A reply without a list fills the scroll with an empty list instead of
                    // passing null.
                    _scroll.SetListBank(events.ChatRoomListInfo?.ChatRoomInfoList ?? new List<ChatRoomInfo>());
                    break;
                case ChatEventType.ChatReceive:
                case ChatEventType.ChatUnread:
                    // Events are ignored while the window is hidden, because the next ShowCanvas
                    // requests a fresh list anyway.
                    if (IsShow) Singleton<ClientSend>.Inst.FriendMessageList();
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _scroll = Utilities.Select(RootTransformCache, transform, SCROLL).GetOrAddComponent<PrivateChatLoopScrollInitialize>();
            // The scroll must be initialized before a ChatMessageList event calls SetListBank on
            // it.
            _scroll.Initialize();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, BTN_CLOSE).GetOrAddComponent<ClickEventWithSound>().OnClickCall = HideCanvas;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<ChatEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<ChatEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }
    }
}
