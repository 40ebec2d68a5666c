/*
 * Private chat window for one partner. OpenChat sets the partner, requests history from the server
 * and shows the canvas. History and receive ChatEvents for that partner are merged into one list,
 * which drops duplicate ids, stays sorted by time, and is rendered as text showing the newest 50
 * messages. Input is delegated to ChatInputController, which is ticked each frame while the window
 * is shown. ShowCanvas marks the partner as read, and HideCanvas runs the pending onClose callback
 * once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 私聊視窗：與一位玩家的訊息（chat|history 載入、chat|receive 與自己送出的訊息追加），
    /// 輸入列由 ChatInputController 負責；開啟時把該對象標為已讀。
    /// </summary>
    public class CanvasChat : BaseUIController, IEventListener<ChatEvent>
    {
        const string TXT_TITLE = "txt_Title";
        const string TXT_MESSAGES = "txt_Messages";
        const string BTN_CLOSE = "btn_Close";
        const int DefaultHistoryLimit = 20;
        /// <summary>
        /// Render shows only this many of the newest messages; older ones stay in _messages.
        /// </summary>
        const int ShownMessageCount = 50;

        private Text txt_Title;
        private Text txt_Messages;
        private readonly ChatInputController _input = new ChatInputController();

        private int _partnerId;
        private string _partnerNickname = string.Empty;
        private Action _onClose;
        private readonly List<ChatMessageInfo> _messages = new List<ChatMessageInfo>();
        /// <summary>
        /// Nicknames of every partner set so far. Entries are overwritten but never removed, so
        /// lookups still work after switching partners.
        /// </summary>
        private readonly Dictionary<int, string> _partnerNames = new Dictionary<int, string>();

        #region Public

        /// <summary>Opens the chat with a player: loads its history and calls onClose when closed.</summary>
        public void OpenChat(int playerId, string nickname, int icon, Action onClose, int limit = DefaultHistoryLimit, string account = "")
        {
            // The partner is set before the request, so the TargetID check on the history reply
            // matches.
            SetCurrentPrivatePlayerId(playerId, nickname, icon, account);
            _onClose = onClose;
            Singleton<ClientSend>.Inst.ChatHistory(playerId, 0, limit);
            ShowCanvas();
        }

        /// <summary>Sets the player the window talks with; the old messages are dropped.</summary>
        public void SetCurrentPrivatePlayerId(int playerId, string nickname, int icon, string account)
        {
            // Messages are kept when the same partner is reopened. AddMessage drops duplicates
            // that come back in the reloaded history.
            if (_partnerId != playerId) _messages.Clear();
            _partnerId = playerId;
            _partnerNickname = nickname ?? string.Empty;
            _partnerNames[playerId] = _partnerNickname;
            _input.SetCurrentPrivatePlayerId(playerId);
            Render();
        }

        /// <summary>Nickname of a player this window has talked with, or null.</summary>
        public string TryGetPartnerNickNameByPlayerId(int playerId)
        {
            return _partnerNames.TryGetValue(playerId, out var name) ? name : null;
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _input.ApplyInputLabelTexts();
            // Skipped when no partner has been set, which means an id of 0 or below.
            if (_partnerId > 0) Singleton<ClientSend>.Inst.ChatMarkRead(_partnerId);
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            _input.OnHideCanvas();
            // The callback is cleared before it is invoked, so it runs at most once per OpenChat
            // even if HideCanvas is called again.
            var onClose = _onClose;
            _onClose = null;
            onClose?.Invoke();
        }

        #endregion

        #region Events

        public void OnEventTrigger(ChatEvent events)
        {
            switch (events.Type)
            {
                case ChatEventType.ChatHistory:
                    // History for any other partner is ignored, for example a reply that arrives
                    // after switching partners.
                    if (events.ChatHistoryInfo == null || events.ChatHistoryInfo.TargetID != _partnerId) return;
                    foreach (var msg in events.ChatHistoryInfo.List) AddMessage(msg);
                    Render();
                    break;
                case ChatEventType.ChatReceive:
                    var info = events.ChatReceiveInfo;
                    // A message is kept when either the sender or the receiver is the partner,
                    // which covers both directions.
                    if (info == null || (info.SenderID != _partnerId && info.ReceiverID != _partnerId)) return;
                    AddMessage(info);
                    Render();
                    // Only incoming messages are marked read, and only while the window is
                    // visible.
                    if (IsShow && info.SenderID == _partnerId) Singleton<ClientSend>.Inst.ChatMarkRead(_partnerId);
                    break;
            }
        }

        #endregion

        #region BaseUIController

        protected override void InitializeUI()
        {
            base.InitializeUI();
            txt_Title = Utilities.Select(RootTransformCache, transform, TXT_TITLE).GetOrAddComponent<Text>();
            txt_Messages = Utilities.Select(RootTransformCache, transform, TXT_MESSAGES).GetOrAddComponent<Text>();
            _input.Initialize(transform, null);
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
            // The window starts hidden. No onClose has been set yet, so no callback runs.
            HideCanvas();
        }

        private void Update()
        {
            if (IsShow) _input.Tick();
        }

        #endregion

        #region Private

        private void AddMessage(ChatMessageInfo msg)
        {
            if (msg == null) return;
            // Messages with a MsgID of 0 or below are never treated as duplicates.
            if (msg.MsgID > 0 && _messages.Exists(x => x.MsgID == msg.MsgID)) return;
            _messages.Add(msg);
            // The list is re-sorted on each add, so it stays oldest first by CreateTime, with ties
            // broken by MsgID.
            _messages.Sort((a, b) => a.CreateTime != b.CreateTime ? a.CreateTime.CompareTo(b.CreateTime) : a.MsgID.CompareTo(b.MsgID));
        }

        private void Render()
        {
            // Returns early until InitializeUI has cached the text fields, because
            // SetCurrentPrivatePlayerId can call Render before then.
            if (txt_Title == null) return;
            txt_Title.text = _partnerNickname;
            var sb = new StringBuilder();
            // With 70 messages, start is 20, so indices 20 to 69 are shown. With 10 messages,
            // start is 0.
            int start = Mathf.Max(0, _messages.Count - ShownMessageCount);
            for (int i = start; i < _messages.Count; i++)
            {
                var msg = _messages[i];
                // Any message not sent by the partner is labeled with the player's own nickname
                // from the cache.
                string sender = msg.SenderID == _partnerId ? _partnerNickname : Singleton<CacheData>.Inst.SelfInfo?.NickName;
                // A sticker replaces the text and is shown as its name in brackets.
                string content = string.IsNullOrEmpty(msg.StickerName) ? msg.MsgContent : $"[{msg.StickerName}]";
                sb.Append(sender).Append(": ").Append(content).Append('\n');
            }
            txt_Messages.text = sb.ToString();
        }

        #endregion
    }
}
