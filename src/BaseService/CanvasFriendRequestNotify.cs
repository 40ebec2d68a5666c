/*
 * Shows one popup at a time, either an incoming friend request or a friend-fight invite, driven by
 * friend list, lobby, logout and wallet events. Requests that arrive while a panel is open or the
 * lobby is not idle wait in a queue with no duplicate accounts. ShowNextApply drains that queue
 * after a panel hides, and so do lobby GoTo and wallet refresh events. Invites are never queued:
 * when the lobby is not idle they are refused as busy, and an invite for another table refuses the
 * one on screen. ShowPanel and HidePanel share a session counter, so a hide animation that
 * finishes after a newer show is ignored.
 */
using DG.Tweening;
using Lobby;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace BaseService
{
    /// <summary>
    /// 好友申請與對戰邀請通知 Canvas
    /// </summary>
    public class CanvasFriendRequestNotify : BaseUIController, IEventListener<FriendListEvent>, IEventListener<LobbyEvent>, IEventListener<BaseServiceEvent>, IEventListener<WalletEvent>
    {
        /// <summary>
        /// Pending requests in arrival order, shown from index 0. A request pushed off screen by an
        /// invite or by leaving the lobby goes back in at index 0, so it is shown first.
        /// </summary>
        private readonly List<FriendInfo> _applyQueue = new List<FriendInfo>();

        private RectTransform _applyRect;
        private ApplyingItem _applyingItem;
        /// <summary>
        /// The request now on the apply panel, or null. While it is non-null, new requests are
        /// queued instead of shown.
        /// </summary>
        private FriendInfo _shownApply;
        private RectTransform _applyIconRect;
        private Text _applyNameText;
        private Text _applyAccountText;
        /// <summary>
        /// Distance from the icon's right edge to the name text's left edge. It is measured once
        /// from the prefab layout, and CenterApplyInfo keeps it when it re-centres the row.
        /// </summary>
        private float _applyIconTextGap;

        private RectTransform _inviteRect;
        private InvitingItem _invitingItem;
        /// <summary>
        /// The invite waiting for an answer. Every answer path clears it, so the same invite is
        /// never answered twice.
        /// </summary>
        private FriendFightInviteNotifyInfo _currentInviteInfo;
        /// <summary>
        /// Set when an invite panel is configured and cleared as soon as HidePanel starts hiding
        /// it. While it is true, queued requests stay queued.
        /// </summary>
        private bool _isInviteShown;
        private BackgroundCloseActor _backgroundCloseActor;
        /// <summary>
        /// Bumped by every show and by OnLeaveLobby. A hide tween captures it and skips its
        /// completion if the value has changed since.
        /// </summary>
        private int _notifyShowSession;
        /// <summary>
        /// Length in seconds of both scale tweens. It is also how long the apply panel ignores
        /// input after it opens.
        /// </summary>
        private const float AnimDuration = 0.4f;

        static string TxtInviteTitle => LocalizationMGR.Inst.GetLocalizedString("8251");
        static string TxtInviteContent => LocalizationMGR.Inst.GetLocalizedString("8263");
        static string TxtReject => LocalizationMGR.Inst.GetLocalizedString("8009");
        static string TxtAccept => LocalizationMGR.Inst.GetLocalizedString("8008");
        static string TxtChallengeYou => LocalizationMGR.Inst.GetLocalizedString("8252");
        static string TxtRequestReceivedTitle => LocalizationMGR.Inst.GetLocalizedString("8269");
        /// <summary>
        /// Passed as the refuse flag of FriendFightAnswer. Every answer this class sends is a
        /// refusal; accepting goes through CanvasInviteFriendPK.
        /// </summary>
        private const bool IsRefuse = true;
        /// <summary>
        /// Match type for which GetInviteContent swaps the mode text.
        /// </summary>
        private const int GroupMatchType = 5;
        private const string Mode1v1 = "1v1";
        private const string Mode3v3 = "3v3";

        private Text txt_invitingTitle;
        private Text txt_titleContent;
        private Text txt_InvitingCancel;
        private Text txt_InvitingConfirm;
        private Text txt_ContentFight;
        private Text txt_pop_up_title_search_successful;

        /// <summary>
        /// Kick-out drops the pending invite without sending an answer and throws away all queued
        /// requests before both panels close. GoTo gives the queue another chance.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.KickOut:
                    _currentInviteInfo = null;
                    _applyQueue.Clear();
                    // HideNotify(false) starts no next request, and HideInviteNotify's
                    // ShowNextApply finds the queue already empty.
                    HideNotify(false);
                    HideInviteNotify();
                    HideCanvas();
                    break;
                case LobbyEventType.GoTo:
                    TryShowQueuedApply();
                    break;
            }
        }

        /// <summary>
        /// Same teardown as a kick-out, plus clearing FriendInfoUpdateComment's pending add tip.
        /// </summary>
        public void OnEventTrigger(BaseServiceEvent events)
        {
            if (events.Type == BaseServiceEventType.TriggerLogOut)
            {
                _currentInviteInfo = null;
                _applyQueue.Clear();
                FriendInfoUpdateComment.ClearPendingAddTip();
                HideNotify(false);
                HideInviteNotify();
                HideCanvas();
            }
        }

        public void OnEventTrigger(WalletEvent events)
        {
            // A wallet refresh is one of the points where a parked request may be shown.
            if (events.Type != WalletEventType.WalletRefresh) return;
            TryShowQueuedApply();
        }

        private void TryShowQueuedApply()
        {
            // Both panels must be free and the queue non-empty. ShowNextApply then makes its own
            // lobby-idle check.
            if (_shownApply != null || _isInviteShown || _applyQueue.Count == 0) return;
            ShowNextApply();
        }

        /// <summary>
        /// Leaving the lobby refuses an open invite as busy and parks the shown request at the
        /// queue head. It then collapses both panels at once, without animation.
        /// </summary>
        public void OnLeaveLobby()
        {
            RejectPendingInvite(true);
            if (_shownApply != null)
            {
                _applyQueue.Insert(0, _shownApply);
                _shownApply = null;
            }

            _isInviteShown = false;
            _applyRect.DOKill();
            _inviteRect.DOKill();
            _applyRect.localScale = Vector3.zero;
            _inviteRect.localScale = Vector3.zero;
            // The bump voids the completion of any hide tween still pending.
            _notifyShowSession++;
            TargetCanvasEnabled(CanvasGroup, false);
            // The killed hide tween will never run its OnComplete, so this lowers the input block
            // that HidePanel raised.
            BlockEvent.Trigger(BlockEventType.HideBlock);
        }

        /// <summary>
        /// AddTip carries the requester in S, either as a bare account or as "prefix:account". For
        /// example, "x:abc" yields "abc", and a string with no colon is used whole.
        /// </summary>
        public void OnEventTrigger(FriendListEvent events)
        {
            switch (events.Type)
            {
                case FriendListEventType.AddTip:
                    if (string.IsNullOrEmpty(events.S)) break;
                    string[] parts = events.S.Split(':');
                    string account = parts.Length > 1 ? parts[1] : events.S;
                    // The account must still be in the event's to-be-confirmed list; otherwise the
                    // tip is neither shown nor queued.
                    var friendInfo = events.FriendListInfo?.ToBeConfirmendList?.Find(p => p.Account == account);
                    if (friendInfo == null) break;
                    // Icon falls back to 0 and AvatarUrl to an empty string when the matched entry
                    // lacks them.
                    var request = new FriendInfo { Account = account, NickName = friendInfo?.NickName, Icon = friendInfo?.Icon ?? 0, AvatarUrl = friendInfo?.AvatarUrl ?? string.Empty };

                    // The notifier is busy when a request or invite is on screen or the lobby is
                    // not idle. A busy notifier queues the request, unless that account is already
                    // shown or queued.
                    if (_shownApply != null || _isInviteShown || !IsLobbyIdle())
                    {
                        if ((_shownApply != null && _shownApply.Account == account) ||
                            _applyQueue.Exists(q => q.Account == account)) break;
                        _applyQueue.Add(request);
                    }
                    else
                    {
                        ShowNotify(request);
                    }
                    break;
                case FriendListEventType.FriendFightInviteNotify:
                    // Invites skip the queue and go straight to ShowInviteNotify's own checks.
                    ShowInviteNotify(events.FriendFightInviteNotifyInfo);
                    break;
            }
        }

        public override void ShowCanvas()
        {
            // Reloads the invite texts before each show, so they follow the current language.
            ApplyInviteLocalization();
            base.ShowCanvas();
        }

        private void ApplyInviteLocalization()
        {
            txt_invitingTitle.text = TxtInviteTitle;
            txt_titleContent.text = GetInviteContent(_currentInviteInfo);
            txt_InvitingCancel.text = TxtReject;
            txt_InvitingConfirm.text = TxtAccept;
            txt_ContentFight.text = TxtChallengeYou;
        }

        /// <summary>
        /// Returns the localized invite content. For GroupMatchType, only the first "1v1" is
        /// replaced by "3v3"; for example, "play 1v1" becomes "play 3v3". Null info, other match
        /// types, empty text or text without "1v1" come back unchanged.
        /// </summary>
        private static string GetInviteContent(FriendFightInviteNotifyInfo info)
        {
            string txt = TxtInviteContent;
            if (info == null || info.MatchType != GroupMatchType || string.IsNullOrEmpty(txt))
                return txt;

            int index = txt.IndexOf(Mode1v1, StringComparison.Ordinal);
            return index < 0 ? txt : txt.Substring(0, index) + Mode3v3 + txt.Substring(index + Mode1v1.Length);
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // UI parts are found by name under the cached root.
            txt_pop_up_title_search_successful = Utilities.Select(RootTransformCache, transform, "txt_pop_up_title_search_successful").GetComponent<Text>();

            txt_invitingTitle = Utilities.Select(RootTransformCache, transform, "txt_invitingTitle").GetComponent<Text>();
            txt_titleContent = Utilities.Select(RootTransformCache, transform, "txt_titleContent").GetComponent<Text>();
            txt_InvitingCancel = Utilities.Select(RootTransformCache, transform, "txt_InvitingCancel").GetComponent<Text>();
            txt_InvitingConfirm = Utilities.Select(RootTransformCache, transform, "txt_InvitingConfirm").GetComponent<Text>();
            txt_ContentFight = Utilities.Select(RootTransformCache, transform, "txt_ContentFight").GetComponent<Text>();

            var applyGo = Utilities.Select(RootTransformCache, transform, "ApplyingItem");
            _applyRect = applyGo.GetComponent<RectTransform>();
            _applyingItem = applyGo.GetOrAddComponent<ApplyingItem>();
            _applyIconRect = _applyRect.Find("btn_Icon") as RectTransform;
            _applyNameText = _applyRect.Find("txt_Name")?.GetComponent<Text>();
            _applyAccountText = _applyRect.Find("txt_Account")?.GetComponent<Text>();
            // The gap needs the icon and the name text. CenterApplyInfo needs both of these as
            // well, so an unmeasured gap is never used.
            if (_applyIconRect != null && _applyNameText != null)
            {
                // Taken while the prefab is still in its authored layout, before CenterApplyInfo
                // moves anything.
                _applyIconTextGap = GetLeft(_applyNameText.rectTransform) - GetRight(_applyIconRect);
            }

            var inviteGo = Utilities.Select(RootTransformCache, transform, "InvitingItem");
            _inviteRect = inviteGo.GetComponent<RectTransform>();
            _invitingItem = inviteGo.GetOrAddComponent<InvitingItem>();

            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // A click on the full-screen background closes whichever panel is open, through
            // OnBackgroundClose.
            _backgroundCloseActor.CloseCallback = OnBackgroundClose;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // Every apply-panel button hides the panel. Confirm and Cancel then show the next
            // queued request, while Detail hides without one.
            _applyingItem.Initialize(null);
            _applyingItem.Confirm = _ => { HideNotify(); };
            _applyingItem.Cancel = _ => { HideNotify(); };
            _applyingItem.Detail = _ => { HideNotify(false); };

            // Invite buttons route to the confirm and cancel handlers, which send or skip the
            // server answer.
            _invitingItem.Initialize(null);
            _invitingItem.Confirm = OnInviteConfirm;
            _invitingItem.Cancel = OnInviteCancel;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // The four subscriptions here are mirrored one for one in UnregisterEvent.
            EventMGR.Subscribe<FriendListEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BaseServiceEvent>(this);
            EventMGR.Subscribe<WalletEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<FriendListEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BaseServiceEvent>(this);
            EventMGR.UnSubscribe<WalletEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Both panels start at scale zero with the canvas disabled, so nothing appears until
            // ShowPanel.
            if (_applyRect != null) _applyRect.localScale = Vector3.zero;
            if (_inviteRect != null) _inviteRect.localScale = Vector3.zero;
            TargetCanvasEnabled(CanvasGroup, false);
        }

        private static bool IsLobbyIdle()
        {
            // All five must hold: lobby ready, position and lobby target both Lobby, no guide
            // running, and the societies canvas closed.
            return LobbyState.IsReady &&
                   Singleton<CacheData>.Inst.GetNowPosition() == NowPosition.Lobby &&
                   Singleton<CacheData>.Inst.NowLobbyTarget == LobbyTarget.Lobby &&
                   !Singleton<CacheData>.Inst.IsGuideRunning &&
                   !CanvasSocietiesInfo.IsOpened;
        }

        private void ShowNotify(FriendInfo info)
        {
            // ShowPanel kills older tweens before this configure step runs, so _shownApply is set
            // only after any earlier hide has been cancelled.
            ShowPanel(_applyRect, () =>
            {
                _shownApply = info;
                _applyingItem.gameObject.SetActive(true);
                _invitingItem.gameObject.SetActive(false);
                // Input stays locked until the scale-in tween has finished.
                _applyingItem.InputUnlockTime = Time.unscaledTime + AnimDuration;
                _applyingItem.SetData(info);
                _applyingItem.SetSearchMode(false);
                _applyingItem.Refresh();
                // Runs after Refresh so that preferredWidth reflects the new name and account.
                CenterApplyInfo();
                txt_pop_up_title_search_successful.text = TxtRequestReceivedTitle;
            });
        }

        /// <summary>
        /// Centres the icon and text block around x = 0, using the wider of the name and account
        /// text, each capped at its rect width. Example: icon 100, gap 20, text 180 gives a block
        /// of 300, so it starts at -150. The icon then spans -150 to -50 and the text starts at
        /// -30. Each left edge is turned into an anchored x through the pivot.
        /// </summary>
        private void CenterApplyInfo()
        {
            if (_applyIconRect == null || _applyNameText == null || _applyAccountText == null) return;

            RectTransform nameRect = _applyNameText.rectTransform;
            RectTransform accountRect = _applyAccountText.rectTransform;
            float textWidth = Mathf.Max(Mathf.Min(_applyNameText.preferredWidth, nameRect.rect.width), Mathf.Min(_applyAccountText.preferredWidth, accountRect.rect.width));
            float iconWidth = _applyIconRect.rect.width;
            float left = -(iconWidth + _applyIconTextGap + textWidth) * 0.5f;
            float textLeft = left + iconWidth + _applyIconTextGap;

            SetPosX(_applyIconRect, left + iconWidth * _applyIconRect.pivot.x);
            SetPosX(nameRect, textLeft + nameRect.rect.width * nameRect.pivot.x);
            SetPosX(accountRect, textLeft + accountRect.rect.width * accountRect.pivot.x);
        }

        private static float GetLeft(RectTransform rect)
        {
            // Example: x 40, width 100, pivot 0.5 gives a left edge of 40 - 50 = -10.
            return rect.anchoredPosition.x - rect.rect.width * rect.pivot.x;
        }

        private static float GetRight(RectTransform rect)
        {
            return GetLeft(rect) + rect.rect.width;
        }

        private static void SetPosX(RectTransform rect, float x)
        {
            // Only x changes; y keeps its current value.
            Vector2 pos = rect.anchoredPosition;
            pos.x = x;
            rect.anchoredPosition = pos;
        }

        /// <summary>
        /// When the lobby is not idle, invites are refused at once with the busy flag. An invite
        /// for a different table first refuses the one on screen. The same table ID is shown again
        /// without a refusal.
        /// </summary>
        private void ShowInviteNotify(FriendFightInviteNotifyInfo info)
        {
            if (info == null) return;
            if (!IsLobbyIdle())
            {
                Debug.LogWarning($"[FriendRequestNotify] 非大廳閒置，自動拒絕對戰邀請 TableID:{info.TableID}");
                Singleton<ClientSend>.Inst.FriendFightAnswer(info.TableID, info.Password, IsRefuse, true);
                return;
            }
            if (_currentInviteInfo != null && _currentInviteInfo.TableID != info.TableID)
            {
                // 目前正在顯示其他邀請，先拒絕目前這張
                RejectPendingInvite();
            }

            ShowPanel(_inviteRect, () =>
            {
                // The visible request goes back to the front of the queue, so it reappears after
                // the invite closes.
                if (_shownApply != null)
                {
                    _applyQueue.Insert(0, _shownApply);
                    _shownApply = null;
                }

                _currentInviteInfo = info;
                _isInviteShown = true;
                _applyingItem.gameObject.SetActive(false);
                _invitingItem.gameObject.SetActive(true);
                _invitingItem.SetData(info);
                _invitingItem.Refresh();
                // Localized after SetData because the content depends on the new invite's match
                // type.
                ApplyInviteLocalization();
            });
        }

        private void HideNotify(bool showNext = true)
        {
            // Cleared at once, so during the hide animation the apply slot counts as free. A new
            // request shown then kills the tween and bumps the session, so this hide's follow-up
            // never runs.
            _shownApply = null;
            HidePanel(_applyRect, showNext ? ShowNextApply : null);
        }

        private void HideInviteNotify()
        {
            // The next queued request follows only if the hide completes without being superseded.
            HidePanel(_inviteRect, ShowNextApply);
        }

        /// <summary>
        /// Takes requests from the front, drops those no longer in the cached to-be-confirmed list,
        /// and shows the first one still pending. When the lobby is not idle the queue is left
        /// intact. When the cached list is null, every queued request is discarded.
        /// </summary>
        private void ShowNextApply()
        {
            if (!IsLobbyIdle()) return;
            var confirmed = Singleton<CacheData>.Inst.FriendListInfo?.ToBeConfirmendList;
            while (_applyQueue.Count > 0)
            {
                var next = _applyQueue[0];
                _applyQueue.RemoveAt(0);
                if (confirmed != null && confirmed.Exists(p => p.Account == next.Account))
                {
                    ShowNotify(next);
                    return;
                }
            }
        }

        private void ShowPanel(RectTransform rect, Action configure)
        {
            // Both panels' tweens and the canvas fade are killed, so a hide in progress cannot
            // finish. Its block is lowered here and the session bump voids its completion.
            _applyRect.DOKill();
            _inviteRect.DOKill();
            if (CanvasGroup != null) DOTween.Kill(CanvasGroup);
            BlockEvent.Trigger(BlockEventType.HideBlock);
            _notifyShowSession++;
            configure();
            gameObject.SetActive(true);
            RectTransform canvasRect = (RectTransform)transform;
            // A root left at scale zero is restored before the canvas is enabled.
            if (canvasRect.localScale == Vector3.zero)
            {
                canvasRect.localScale = Vector3.one;
            }
            TargetCanvasEnabled(CanvasGroup, true);
            _backgroundCloseActor.gameObject.SetActive(true);
            _backgroundCloseActor.OpenBackgroundClose();
            rect.localScale = Vector3.zero;
            // The chosen panel grows from zero to full size with OutCubic easing.
            rect.DOScale(Vector3.one, AnimDuration).SetEase(Ease.OutCubic);
        }

        private void HidePanel(RectTransform rect, Action onHidden = null)
        {
            // Cleared at the start of hiding, not at the end, so only _shownApply or the lobby
            // state can hold back queued requests during the animation.
            if (rect == _inviteRect) _isInviteShown = false;
            // Input is blocked and raycasts are turned off for the whole scale-out, so nothing can
            // be clicked mid-animation.
            BlockEvent.Trigger(BlockEventType.ShowBlock);
            if (CanvasGroup != null) CanvasGroup.blocksRaycasts = false;
            _applyRect.DOKill();
            _inviteRect.DOKill();
            // Captured now and compared on completion. Any show or lobby exit in between makes the
            // completion do nothing.
            int closeSession = _notifyShowSession;
            rect.DOScale(Vector3.zero, AnimDuration).SetEase(Ease.InCubic).OnComplete(() =>
            {
                if (_notifyShowSession != closeSession) return;
                BlockEvent.Trigger(BlockEventType.HideBlock);
                TargetCanvasEnabled(CanvasGroup, false);
                onHidden?.Invoke();
            });
        }

        private void OnBackgroundClose()
        {
            // When the invite item is active, a background click refuses the invite, or only hides
            // the panel if it was already answered. Otherwise it hides the apply panel and moves
            // on to the next request.
            if (_invitingItem != null && _invitingItem.gameObject.activeSelf)
            {
                if (_currentInviteInfo != null) OnInviteCancel();
                else HideInviteNotify();
                return;
            }
            HideNotify();
        }

        /// <summary>
        /// The invite is taken and cleared before hiding, so a repeated click or background close
        /// sends nothing more. The hide has no follow-up, so queued requests wait for a later
        /// trigger. Chat, friend list and friend detail close before BaseCreate builds the invite
        /// canvas and accepts through it.
        /// </summary>
        private void OnInviteConfirm()
        {
            if (_currentInviteInfo == null)
            {
                return;
            }
            var inviteInfo = _currentInviteInfo;
            _currentInviteInfo = null;
            HidePanel(_inviteRect);

            var locator = MonoSingleton<LobbyServiceLocator>.Inst;
            if (locator.TryGetService(out CanvasChat chat) && chat != null) chat.HideCanvas();
            if (locator.TryGetService(out CanvasFriendList list) && list != null) list.HideCanvas();
            FriendDetailEvent.Trigger(FriendDetailEventType.Hide);

            Singleton<BaseCreate>.Inst.CloneInviteFriendPK(() =>
            {
                var invite = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasInviteFriendPK>();
                if (invite != null)
                {
                    invite.AcceptFriendInviteDirectly(inviteInfo);
                }
            });
        }

        /// <summary>
        /// Refuses without the busy flag, then hides the panel and continues with the queue.
        /// </summary>
        private void OnInviteCancel()
        {
            if (_currentInviteInfo == null) return;
            RejectPendingInvite();
            HideInviteNotify();
        }

        /// <summary>
        /// Sends a refusal for the current invite and clears it; with no invite it does nothing.
        /// isBusy is true when called on leaving the lobby.
        /// </summary>
        private void RejectPendingInvite(bool isBusy = false)
        {
            if (_currentInviteInfo == null)
            {
                return;
            }

            Singleton<ClientSend>.Inst.FriendFightAnswer(_currentInviteInfo.TableID, _currentInviteInfo.Password, IsRefuse, isBusy);
            _currentInviteInfo = null;
        }
    }
}
