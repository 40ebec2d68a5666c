/*
 * Implements the behaviour behind the club news panel's events and buttons. Chat history and
 * incoming messages pass through block filtering, a duplicate check and date-divider insertion
 * into _messages, which the virtual list reads through OnGetItemByIndex. Sending trims and filters
 * the text, or takes a sticker ID, and forwards it to the server. Full report lists replace
 * _reports and merged lists update it by RoundID, and both are sorted newest first before reaching
 * the scroll. Blocking goes through a message box and a static ID set, the in-panel popup serves
 * replay confirmation, and tab switches clear and redraw the shared red dots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    public partial class CanvasSocietiesNews
    {
        private Text SelectText(string node)
        {
            return Utility.Other.Utilities.Select(RootTransformCache, transform, node)?.GetComponent<Text>();
        }

        private Text SelectChildText(string node, string child)
        {
            return Utility.Other.Utilities.Select(RootTransformCache, transform, node)?.transform.Find(child)?.GetComponent<Text>();
        }

        private Image SelectImage(string node)
        {
            return Utility.Other.Utilities.Select(RootTransformCache, transform, node)?.GetComponent<Image>();
        }

        /// <summary>
        /// Missing nodes are skipped. GetOrAddComponent means binding the same node again reuses
        /// one handler and replaces its callback and sound rather than adding a second one.
        /// </summary>
        private void BindClick(string node, Action call, Utility.UI.SoundType soundType = Utility.UI.SoundType.ButtonClick)
        {
            var go = Utility.Other.Utilities.Select(RootTransformCache, transform, node);
            if (go == null) return;
            var click = Utility.Extensions.ExtensionMethods.GetOrAddComponent<Utility.UI.ClickEventWithSound>(go);
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// On a club change, chat and reports are emptied along with their views, so the previous
        /// club's data is not shown. Because _boundClubID starts at 0, the first open with a
        /// nonzero club ID also takes this path.
        /// </summary>
        private void ResetIfClubChanged()
        {
            var clubID = SocietiesDefine.MyClubID;
            if (_boundClubID == clubID) return;
            _boundClubID = clubID;

            _messages.Clear();
            _reports.Clear();
            RefreshChatList(false);

            _reportScroll?.SetListBank(new List<SocietiesReportInfo>());
            if (_reportEmptyTip != null)
            {
                _reportEmptyTip.SetActive(true);
            }
        }

        private void OnClickTab(SocietiesNewsTab tab)
        {
            SwitchTab(tab);
        }

        /// <summary>
        /// Records the tab, shows only the selected underline and page, and requests a fresh report
        /// list every time the report tab is selected. Any tab other than chat closes the sticker
        /// panel.
        /// </summary>
        private void SwitchTab(SocietiesNewsTab tab)
        {
            CurrentTab = tab;

            for (var i = 0; i < _tabButtons.Count; i++)
            {
                var selected = i == (int)tab;
                if (_tabTexts.Count > i && _tabTexts[i] != null)
                {
                    _tabTexts[i].color = TabTxt;
                }

                if (_tabUnderlines.Count > i && _tabUnderlines[i] != null)
                {
                    _tabUnderlines[i].SetActive(selected);
                }
            }

            if (_chatPage != null) _chatPage.SetActive(tab == SocietiesNewsTab.Chat);
            var onReport = tab == SocietiesNewsTab.Report;
            if (_reportPage != null) _reportPage.SetActive(onReport);
            if (_reportLockPage != null) _reportLockPage.SetActive(false);
            if (onReport) RequestReportList();
            if (tab != SocietiesNewsTab.Chat)
            {
                ToggleStickerPanel(false);
            }

            // 當進入社團快訊並（留在聊天分頁）時，清掉累積的新訊息小紅點
            var openedChatFromTab = tab == SocietiesNewsTab.Chat && IsOpened && SocietiesChatRedDot.HasUnread;
            if (openedChatFromTab) SocietiesChatRedDot.Clear();
            RefreshChatDot();

            // 當社團快訊開著並切到戰報分頁時，清掉分頁上的新戰報小紅點
            var openedReportFromTab = onReport && IsOpened && SocietiesReportRedDot.HasNew;
            if (openedReportFromTab) SocietiesReportRedDot.Clear();
            RefreshReportDot();

            // The lobby red dot is refreshed only when one of the tab dots was actually cleared.
            if (openedChatFromTab || openedReportFromTab)
                SocietiesRoom.RefreshLobbyRedDot();
        }

        // 戰報分頁的新戰報小紅點
        private void RefreshReportDot()
        {
            if (_tabReportDot != null)
            {
                _tabReportDot.SetActive(SocietiesReportRedDot.HasNew);
            }
        }

        // 聊天分頁的新訊息小紅點
        private void RefreshChatDot()
        {
            SetChatDot(SocietiesChatRedDot.HasUnread);
        }

        private void SetChatDot(bool show)
        {
            if (_tabChatDot != null)
            {
                _tabChatDot.SetActive(show);
            }
        }

        private void RequestChatHistory()
        {
            Utility.Singleton.Singleton<Utility.ClientSend>.Inst.ClubChatHistory();
        }

        private void RequestReportList()
        {
            Utility.Singleton.Singleton<Utility.ClientSend>.Inst.ClubReportList();
        }

        /// <summary>
        /// Replaces the whole list; a null list yields an empty report page.
        /// </summary>
        private void SetReportList(List<SocietiesReportInfo> list)
        {
            _reports.Clear();
            if (list != null) _reports.AddRange(list);
            SortReports();
            ApplyReportList();
        }

        /// <summary>
        /// Updates entries by RoundID: a match is replaced in place, otherwise the entry is
        /// appended, and null entries are skipped. For example, holding rounds 5 and 7 and
        /// receiving 7 and 9 gives 5, the new 7 and 9, which are then sorted. The scroll is
        /// refreshed only if the list was empty before and the report tab is showing; otherwise
        /// only _reports changes.
        /// </summary>
        private void MergeReportList(List<SocietiesReportInfo> list)
        {
            if (list == null || list.Count == 0) return;

            var firstLoad = _reports.Count == 0;
            for (var i = 0; i < list.Count; i++)
            {
                var info = list[i];
                if (info == null) continue;
                var index = _reports.FindIndex(r => r != null && r.RoundID == info.RoundID);
                if (index >= 0) _reports[index] = info;
                else _reports.Add(info);
            }

            SortReports();
            if (firstLoad && IsShow && CurrentTab == SocietiesNewsTab.Report) ApplyReportList();
        }

        private void SortReports()
        {
            // Sorts by ShareTime in descending order, with null entries counted as 0. For example,
            // 100, 300 and 200 become 300, 200 and 100.
            _reports.Sort((a, b) => (b?.ShareTime ?? 0).CompareTo(a?.ShareTime ?? 0));
        }

        private void ApplyReportList()
        {
            _reportScroll?.SetListBank(new List<SocietiesReportInfo>(_reports));
            if (_reportEmptyTip != null)
            {
                _reportEmptyTip.SetActive(_reports.Count == 0);
            }
        }

        /// <summary>
        /// The replay is requested only if the confirm button of the popup is pressed.
        /// </summary>
        private void OnClickReportReplay(SocietiesReportInfo info)
        {
            if (info == null) return;
            ShowConfirm(
                Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LocIdReplayConfirm),
                () => RequestReplay(info.RoundID));
        }

        // 先 CloneBattleRecord 再 BattleReviewDetail
        private void RequestReplay(long roundID)
        {
            // The waiting indicator and the review request run inside the clone callback, so they
            // start only when CloneBattleRecord invokes it.
            Utility.Singleton.Singleton<Utility.LobbyCreate>.Inst.CloneBattleRecord(() =>
            {
                Utility.WaitingEvent.Trigger(Utility.WaitingEventType.StartWaiting, true);
                Utility.Singleton.Singleton<Utility.ClientSend>.Inst.BattleReviewDetail(new List<int> { (int)roundID });
            });
        }

        private void InitializeChatList()
        {
            if (_chatList == null) return;
            _chatList.InitListView(0, OnGetItemByIndex);
        }

        /// <summary>
        /// Divider rows use the date tip template; other rows use the self or the other template
        /// depending on IsSelf. An out-of-range index or a template that yields no item returns
        /// null. The size is reported after binding so that the row height matches the bound
        /// content.
        /// </summary>
        private SuperScrollView.LoopListViewItem2 OnGetItemByIndex(SuperScrollView.LoopListView2 listView, int index)
        {
            if (index < 0 || index >= _messages.Count) return null;
            var message = _messages[index];
            var isDivider = message.Type == SocietiesChatMessageType.DateDivider;
            var template = isDivider
                ? ItemTemplateDivider
                : message.IsSelf ? ItemTemplateSelf : ItemTemplateOther;
            var item = listView.NewListViewItem(template);
            if (item == null) return null;
            if (isDivider)
            {
                var divider = item.GetComponent<SocietiesChatDividerActor>();
                if (divider != null) divider.Bind(message);
            }
            else
            {
                var actor = item.GetComponent<SocietiesChatItemActor>();
                // ShowBlockPopup is handed to the row so that the row can start the block flow for
                // its sender.
                if (actor != null) actor.Bind(message, ShowBlockPopup);
            }

            listView.OnItemSizeChanged(index);
            return item;
        }

        /// <summary>
        /// Works on a copy of the incoming list and removes blocked senders before inserting
        /// dividers, so no divider is made for a day whose messages were all removed. Then it jumps
        /// to the newest row.
        /// </summary>
        private void SetChatHistory(List<SocietiesChatMessage> messages)
        {
            _messages.Clear();
            if (messages != null)
            {
                var visible = new List<SocietiesChatMessage>(messages);
                visible.RemoveAll(IsBlocked);
                _messages.AddRange(InsertDateDividers(visible));
            }

            RefreshChatList(true);
        }

        private void AppendMessage(SocietiesChatMessage message)
        {
            if (message == null) return;

            // 被封鎖者的訊息一律不顯示
            if (IsBlocked(message)) return;

            // 用 MsgID 去重
            if (message.MsgID > 0 && _messages.Exists(
                    m => m.Type != SocietiesChatMessageType.DateDivider && m.MsgID == message.MsgID))
                return;

            // A divider goes in first when the last real message is from another day or when there
            // is none. For example, if the last message is from yesterday, today's message gets a
            // divider.
            if (NeedDivider(message))
            {
                _messages.Add(SocietiesChatMessage.CreateDivider(message.LocalTime.Date));
            }

            // 分頁不在顯示中，貼圖 Spine 不自動播放
            if (!IsShow)
            {
                message.AutoPlayStickerSpine = false;
            }

            // Only IDs above 0 are checked for duplicates; a message with an ID of 0 or below is
            // always appended.
            _messages.Add(message);
            RefreshChatList(true);

            // 收到新訊息：依未讀狀態刷新聊天分頁的小紅點
            RefreshChatDot();
        }

        /// <summary>
        /// Public entry to the same check that filters this panel's chat.
        /// </summary>
        public static bool IsBlockedSender(SocietiesChatMessage m)
        {
            return IsBlocked(m);
        }

        /// <summary>
        /// Null, own and divider entries are never blocked. Other senders are blocked by ID from
        /// this session's set or, when they have an account, by a matching Account in the cached
        /// blacklist.
        /// </summary>
        private static bool IsBlocked(SocietiesChatMessage m)
        {
            if (m == null || m.IsSelf || m.Type == SocietiesChatMessageType.DateDivider) return false;
            if (BlockedSenderIDs.Contains(m.SenderID)) return true;
            if (string.IsNullOrEmpty(m.SenderAccount)) return false;

            var blacklist = Utility.Singleton.Singleton<Utility.CacheData>.Inst?.BlackList;
            return blacklist != null && blacklist.Exists(b => b != null && b.Account == m.SenderAccount);
        }

        /// <summary>
        /// Walks back past divider entries to the last real message and compares calendar dates. An
        /// empty list, or one holding only dividers, needs a divider.
        /// </summary>
        private bool NeedDivider(SocietiesChatMessage message)
        {
            for (var i = _messages.Count - 1; i >= 0; i--)
            {
                if (_messages[i].Type == SocietiesChatMessageType.DateDivider) continue;
                return _messages[i].LocalTime.Date != message.LocalTime.Date;
            }

            return true;
        }

        /// <summary>
        /// Builds the dividers from scratch: existing dividers and null entries in the source are
        /// dropped, and a divider goes before the first message of each new date. lastDate starts
        /// at DateTime.MinValue, so the first kept message gets a divider unless its date is
        /// MinValue. For example, two messages on day A and one on day B give divider A, m1, m2,
        /// divider B, m3.
        /// </summary>
        private static List<SocietiesChatMessage> InsertDateDividers(List<SocietiesChatMessage> source)
        {
            var result = new List<SocietiesChatMessage>(source.Count + 4);
            var lastDate = DateTime.MinValue;
            for (var i = 0; i < source.Count; i++)
            {
                var message = source[i];
                if (message == null || message.Type == SocietiesChatMessageType.DateDivider) continue;
                var date = message.LocalTime.Date;
                if (date != lastDate)
                {
                    result.Add(SocietiesChatMessage.CreateDivider(date));
                    lastDate = date;
                }

                result.Add(message);
            }

            return result;
        }

        /// <summary>
        /// Resizes the list to _messages and then either jumps to the last row or redraws the rows
        /// in view, followed by the delayed resettle pass. The empty tip is updated even when the
        /// list is missing.
        /// </summary>
        private void RefreshChatList(bool scrollToBottom)
        {
            if (_chatList != null)
            {
                _chatList.SetListItemCount(_messages.Count, false);
                if (scrollToBottom && _messages.Count > 0)
                {
                    _chatList.MovePanelToItemIndex(_messages.Count - 1, 0f);
                }
                else
                {
                    _chatList.RefreshAllShownItem();
                }

                ResettleChatListAsync().Forget();
            }

            RefreshChatEmptyState();
        }

        // 延後兩幀重新回報已顯示項目的尺寸
        private async Cysharp.Threading.Tasks.UniTaskVoid ResettleChatListAsync()
        {
            // Returns without resizing if the object is destroyed during the wait, which the
            // suppressed cancellation reports as true, or if the panel was hidden in the meantime.
            if (await Cysharp.Threading.Tasks.UniTask.DelayFrame(2, Cysharp.Threading.Tasks.PlayerLoopTiming.Update, SafeGetDestroyToken()).SuppressCancellationThrow() ||
                _chatList == null || !IsShow)
            {
                return;
            }
            for (var i = 0; i < _chatList.ShownItemCount; i++)
            {
                var item = _chatList.GetShownItemByIndex(i);
                if (item != null)
                {
                    _chatList.OnItemSizeChanged(item.ItemIndex);
                }
            }
        }

        private void RefreshChatEmptyState()
        {
            var isEmpty = _messages.Count == 0;
            if (_chatEmptyTip != null)
            {
                _chatEmptyTip.SetActive(isEmpty);
            }
        }

        /// <summary>
        /// Blank input is ignored. Text that fails the validator shows a fade tip and stays in the
        /// box. On success the box is cleared, and type 1 is sent with the filtered text, not the
        /// raw input.
        /// </summary>
        private void OnClickSend()
        {
            if (_inputChat == null) return;

            var content = _inputChat.text.Trim();
            if (string.IsNullOrEmpty(content)) return;

            // 字串過濾（違規則擋住不送）
            if (!Utility.Singleton.Singleton<Utility.NameValidator>.Inst.TryFilterMessage(content, out var filtered))
            {
                Utility.TipEvent.Trigger(Utility.TipEventType.Fade, TxtInvalidContent);
                return;
            }

            _inputChat.text = string.Empty;
            RefreshSendButton();
            Utility.Singleton.Singleton<Utility.ClientSend>.Inst.ClubChatSend(1, filtered);
        }

        private void OnClickStickerToggle()
        {
            if (_stickerPanel == null) return;
            ToggleStickerPanel(!_stickerPanel.activeSelf);
        }

        /// <summary>
        /// Hiding only toggles the panel; showing it also rebuilds the sticker list from the cache
        /// each time.
        /// </summary>
        private void ToggleStickerPanel(bool show)
        {
            if (_stickerPanel != null)
            {
                _stickerPanel.SetActive(show);
            }

            if (!show) return;
            PopulateStickerList();
        }

        // 普通貼圖在前、角色貼圖在後
        private void PopulateStickerList()
        {
            // The two passes keep cache order within each group. A sticker that is neither normal
            // nor character is left out.
            if (_stickerScroll == null) return;

            var all = StickerLoopScrollInitialize.BuildStickerListFromCache();
            var ordered = new List<Utility.StickerItemInfo>(all.Count);
            for (var i = 0; i < all.Count; i++)
            {
                if (StickerLoopScrollInitialize.IsNormalSticker(all[i])) ordered.Add(all[i]);
            }

            for (var i = 0; i < all.Count; i++)
            {
                if (StickerLoopScrollInitialize.IsCharacterSticker(all[i])) ordered.Add(all[i]);
            }

            _stickerScroll.SetListBank(ordered);

            if (_stickerEmptyTip != null)
            {
                _stickerEmptyTip.SetActive(ordered.Count == 0);
            }
        }

        // 選中貼圖 → 以類型 2、內容為貼圖 ID 送出
        private void OnClickStickerPick(string stickerId)
        {
            if (string.IsNullOrEmpty(stickerId)) return;

            ToggleStickerPanel(false);
            Utility.Singleton.Singleton<Utility.ClientSend>.Inst.ClubChatSend(2, stickerId);
        }

        /// <summary>
        /// The mask is applied when the trimmed text is empty, so three spaces count as no content.
        /// The colours are reset before the mask is applied each time.
        /// </summary>
        private void RefreshSendButton()
        {
            var hasContent = _inputChat != null && !string.IsNullOrEmpty(_inputChat.text.Trim());
            if (_imgSendBtn != null) _imgSendBtn.color = Color.white;
            if (_txtSendBtn != null) _txtSendBtn.color = TabTxt;
            SocietiesDisabledMask.Apply(_imgSendBtn, !hasContent);
        }

        private void ShowBlockPopup(SocietiesChatMessage message)
        {
            // Own messages cannot be blocked.
            if (message == null || message.IsSelf) return;
            BlockFlowAsync(message).Forget();
        }

        /// <summary>
        /// The block happens only on Confirm, and only if the panel is still showing, so nothing is
        /// blocked if the panel closed while the box was open.
        /// </summary>
        private async Cysharp.Threading.Tasks.UniTaskVoid BlockFlowAsync(SocietiesChatMessage message)
        {
            var msgBox = Utility.Singleton.MonoSingleton<Utility.BaseServiceLocator>.Inst.GetService<Utility.CanvasMessageBox>();
            if (msgBox == null) return;

            var result = await msgBox.ShowSubmitWindowResult(
                "",
                TxtAddBlacklist + "\n" + message.SenderName,
                Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LocKeyCancel),
                Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LocKeyConfirm),
                true, false, false, false, "");

            if (result != Utility.MessageBox.BoxResult.Confirm || !IsShow) return;
            BlockSender(message);
        }

        /// <summary>
        /// The server blacklist request is sent only when an account is known, but the sender ID is
        /// always added locally. RemoveAll uses IsBlocked, so it also drops other rows already
        /// matching the cached blacklist. The scroll position is not reset.
        /// </summary>
        private void BlockSender(SocietiesChatMessage message)
        {
            if (message == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(message.SenderAccount))
            {
                Utility.Singleton.Singleton<Utility.ClientSend>.Inst.BlacklistAdd(message.SenderAccount);
            }

            BlockedSenderIDs.Add(message.SenderID);
            _messages.RemoveAll(IsBlocked);
            RefreshChatList(false);
        }

        /// <summary>
        /// Resetting _confirmAction drops a pending replay confirmation whenever the popup closes,
        /// including through the back action or the mask.
        /// </summary>
        private void HideBlockPopup()
        {
            if (_blockPopup != null)
            {
                _blockPopup.SetActive(false);
            }

            if (_closeHint != null)
            {
                _closeHint.SetActive(true);
            }

            _confirmAction = null;
        }

        private void OnClickBlockConfirm()
        {
            if (_confirmAction == null)
            {
                HideBlockPopup();
                return;
            }

            // The action is taken before hiding, because HideBlockPopup clears _confirmAction.
            var action = _confirmAction;
            HideBlockPopup();
            action?.Invoke();
        }

        // 回放確認框
        private void ShowConfirm(string message, Action onConfirm)
        {
            _confirmAction = onConfirm;
            if (_txtBlockTarget != null)
            {
                _txtBlockTarget.text = message;
            }

            if (_blockPopup == null) return;

            if (_closeHint != null)
            {
                _closeHint.SetActive(false);
            }

            _blockPopup.SetActive(true);
        }

        /// <summary>
        /// Hides the panel in every case. Only when the club info page is closed does it go on to
        /// restore the lobby music, navigate to the lobby and record the lobby position.
        /// </summary>
        private void CloseView()
        {
            HideForSwitch();

            // 社團資訊頁仍開著時不回大廳
            if (CanvasSocietiesInfo.IsOpened) return;

            // 還原大廳背景音樂並回到大廳
            SocietiesBgm.RestoreLobby();
            Utility.LobbyEvent.Trigger(
                Utility.LobbyEventType.GoTo,
                Utility.LobbyTarget.Lobby,
                Utility.StoreTarget.None,
                null,
                null,
                null,
                0,
                0f,
                null,
                true);
            Utility.Singleton.Singleton<Utility.CacheData>.Inst.SetNowPosition(Utility.NowPosition.Lobby);
        }

        /// <summary>
        /// Closes the inner layers before hiding the canvas; both the CloseNews event and CloseView
        /// use it.
        /// </summary>
        private void HideForSwitch()
        {
            HideBlockPopup();
            ToggleStickerPanel(false);
            HideCanvas();
        }

        /// <summary>
        /// Runs at initialisation and on each ShowCanvas, so localized strings are fetched again at
        /// every open. The keep hint fills its two placeholders with KeepDays (2) and KeepCount
        /// (300), and the send button state is refreshed here as well.
        /// </summary>
        private void ApplyStaticTexts()
        {
            if (_tabTexts.Count > 0) SetText(_tabTexts[0], TxtTabChat);
            if (_tabTexts.Count > 1) SetText(_tabTexts[1], TxtTabReport);
            SetText(_txtChatEmptyTip, TxtChatEmpty);
            SetText(_txtChatKeepHint, string.Format(TxtChatKeep, KeepDays, KeepCount));
            SetText(_txtSendBtn, TxtSend);
            RefreshSendButton();
            SetText(SelectText("txt_NewsTitle"), TxtNewsTitle);
            SetText(SelectText("txt_CloseHint"), TxtCloseHint);
            CloseHintFlash.Attach(SelectText("txt_CloseHint"));
            SetText(SelectText(NodeReportEmpty), TxtReportEmpty);
            SetText(SelectText("txt_BlockCancel"), Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LocKeyCancel));
            SetText(SelectText("txt_BlockConfirm"), Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LocKeyConfirm));
            SetText(SelectText(NodeStickerIcon), TxtStickerIcon);
            SetText((_inputChat?.placeholder as Text), TxtChatPlaceholder);
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        /// <summary>
        /// Each text property looks up its string again on every access rather than caching it.
        /// </summary>
        private static string TxtTabChat => Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("740");
        private static string TxtTabReport => Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("741");
        private static string TxtChatEmpty => Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("760");
        // 貼圖按鈕：讀表 7159
        private static string TxtStickerIcon => SocietiesReviewDefine.Localized("7159", "貼圖");
        // 輸入框預設提示：讀表 681
        private static string TxtChatPlaceholder => SocietiesReviewDefine.Localized("681", "輸入訊息…");
        private static string TxtChatKeep => Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("682");
        private static string TxtAddBlacklist => Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("8254");
        private static string TxtInvalidContent => Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("751");
        // 戰報分頁空狀態
        private static string TxtReportEmpty => SocietiesReviewDefine.Localized("32265", "還沒有人分享戰鬥") + "\n" + SocietiesReviewDefine.Localized("32266", "在對戰紀錄頁按分享就會出現在這裡");
        private static string TxtNewsTitle => SocietiesReviewDefine.Localized("743", "社團快訊");
        private static string TxtCloseHint => SocietiesReviewDefine.Localized("825", "點擊空白處關閉");
        private static string TxtSend => SocietiesReviewDefine.Localized("8100", "送出");
    }
}
