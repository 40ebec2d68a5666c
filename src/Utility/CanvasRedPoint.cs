/*
 * Mirrors red-dot notification state onto the lobby UI. While registered, it listens for
 * RedPointEvent and routes each event type to one of three places: a main-bar dot image, the
 * rank-prize actor, or a named entry of the right-side scroll menu. After every event it
 * recomputes the aggregate menu-icon dot. On data initialization it clears the main-bar dots and
 * seeds some dots from cached data. The event handler and the refresh logic rely on the references
 * that InitializeUI looks up.
 */
using System.Collections.Generic;
using Lobby;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class CanvasRedPoint : BaseUIController,
        IEventListener<RedPointEvent>,
        Utility.Event.IEventBase
    {
        private GameObject _imgBattlePassRedPoint;	    // 전투 패스 
        private GameObject _img_TiroRed;
        private GameObject _imgFirstReserveRedPoint;
        private GameObject _imgLobbyRedPoint;		    // 홈 UI
        private GameObject _imgClubRedPoint;			// 동아리 UI
        private GameObject _imgGachaRedPoint;		    // 가챠 팝업	
        private GameObject _imgMallRedPoint;		    // 코인상점
        private GameObject _imgBattleRedPoint;		    // 배틀 팝업
        private GameObject _imgCharacterRedPoint;
        private LobbyFightSettingActor _lobbyFightSettingActor;
        private RightViewLoopScrollInitialize _rightViewLoopScrollInitialize;
        /// <summary>
        /// Aggregate dot on the right menu icon, set only by RefreshRightMenuAggregateRedPoint from
        /// the scroll menu's combined state.
        /// </summary>
        private GameObject _imgRightIconRedPoint;
        /// <summary>
        /// Friend and invite sources share the single "friends" menu entry, so each keeps its last
        /// value here and the entry shows their OR; e.g. Invite true followed by Friend false
        /// leaves the entry lit.
        /// </summary>
        private bool _isFriendRedPoint;
        private bool _isInviteRedPoint;

        public void OnEventTrigger(RedPointEvent events)
        {
            // Each case sends the event's flag to one target; an event type with no case changes
            // nothing here but still reaches the aggregate refresh below.
            switch (events.Type)
            {
                case RedPointEventType.BattlePass_RedPoint:
                    _imgBattlePassRedPoint.SetActive(events.IsRedPoint);
                    break;
                case RedPointEventType.Tiro_RedPoint:
                    _img_TiroRed.SetActive(events.IsRedPoint);
                    break;
                case RedPointEventType.FirstReserve_RedPoint:
                    _imgFirstReserveRedPoint.SetActive(events.IsRedPoint);
                    break;
                case RedPointEventType.Lobby_RedPoint:
                    _imgLobbyRedPoint.SetActive(events.IsRedPoint);
                    break;
                case RedPointEventType.Club_RedPoint:
                    if(_imgClubRedPoint != null)
                    {
                        _imgClubRedPoint.SetActive(false);
                    }
                    break;
                case RedPointEventType.Gacha_RedPoint:
                    _imgGachaRedPoint.SetActive(events.IsRedPoint);
                    break;
                case RedPointEventType.Battle_RedPoint:
                    _imgBattleRedPoint.SetActive(events.IsRedPoint);
                    break;
                case RedPointEventType.Character_RedPoint:
                    _imgCharacterRedPoint.SetActive(events.IsRedPoint);  
                    break;
                case RedPointEventType.Mall_RedPoint:
                    _imgMallRedPoint.SetActive(events.IsRedPoint);
                    break;
                case RedPointEventType.RankPrize_RedPoint:
                    // The actor is looked up among children, including inactive ones, and may not
                    // exist, hence the null check.
                    if (_lobbyFightSettingActor != null)
                        _lobbyFightSettingActor.SetRankPrizeRedPoint(events.IsRedPoint);
                    break;
                case RedPointEventType.Setting_RedPoint:
                    _rightViewLoopScrollInitialize.SetRedPoint("set", events.IsRedPoint);
                    break;
                case RedPointEventType.Friend_RedPoint:
                    _isFriendRedPoint = events.IsRedPoint;
                    _rightViewLoopScrollInitialize.SetRedPoint("friends", _isFriendRedPoint || _isInviteRedPoint);
                    break;
                case RedPointEventType.Invite_RedPoint:
                    _isInviteRedPoint = events.IsRedPoint;
                    _rightViewLoopScrollInitialize.SetRedPoint("friends", _isFriendRedPoint || _isInviteRedPoint);
                    break;
                case RedPointEventType.Announcement_RedPoint:
                    _rightViewLoopScrollInitialize.SetRedPoint("announcement", events.IsRedPoint);
                    break;
                case RedPointEventType.RankingList_RedPoint:
                    _rightViewLoopScrollInitialize.SetRedPoint("ranking", events.IsRedPoint);
                    break;
                case RedPointEventType.Activity_RedPoint:
                    _rightViewLoopScrollInitialize.SetRedPoint("gift", events.IsRedPoint);
                    break;
                case RedPointEventType.Mission_RedPoint:
                    _rightViewLoopScrollInitialize.SetRedPoint("task", events.IsRedPoint);
                    break;
                case RedPointEventType.Mail_RedPoint:
                    _rightViewLoopScrollInitialize.SetRedPoint("mail", events.IsRedPoint);
                    break;
                case RedPointEventType.Achievement_RedPoint:
                    _rightViewLoopScrollInitialize.SetRedPoint("achievement", events.IsRedPoint);
                    break;
                case RedPointEventType.TutorialBook_RedPoint:
                    _rightViewLoopScrollInitialize.RefreshUnlockState();
                    _rightViewLoopScrollInitialize.SetRedPoint("help", events.IsRedPoint);
                    break;
            }
            // Runs after every event, whatever its type, so the menu icon follows any change to
            // the scroll menu's entries.
            RefreshRightMenuAggregateRedPoint();
        }

        /// <summary>
        /// Asks the scroll menu whether any entry is lit and mirrors that on the menu icon, calling
        /// SetActive only when the state differs; skipped if either reference is missing.
        /// </summary>
        private void RefreshRightMenuAggregateRedPoint()
        {
            if (_imgRightIconRedPoint == null || _rightViewLoopScrollInitialize == null)
                return;
            var has = _rightViewLoopScrollInitialize.HasAnyRedPoint();
            if (_imgRightIconRedPoint.activeSelf != has)
                _imgRightIconRedPoint.SetActive(has);
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Dot images are found by child name through the base class's RootTransformCache; the
            // scroll menu and menu icon found here are what the event handler and the refresh
            // method use.
            _imgBattlePassRedPoint = Utilities.Select(RootTransformCache, transform, "img_BattlePass_RedPoint");
            _img_TiroRed = Utilities.Select(RootTransformCache, transform, "img_TiroRed");
            _imgLobbyRedPoint = Utilities.Select(RootTransformCache, transform, "img_Lobby_RedPoint");
            _imgClubRedPoint = Utilities.Select(RootTransformCache, transform, "img_Club_RedPoint");
            _imgGachaRedPoint = Utilities.Select(RootTransformCache, transform, "img_Gacha_RedPoint");
            _imgBattleRedPoint = Utilities.Select(RootTransformCache, transform, "img_Battle_RedPoint");
            _imgCharacterRedPoint = Utilities.Select(RootTransformCache, transform, "img_Character_RedPoint");
            _imgMallRedPoint = Utilities.Select(RootTransformCache, transform, "img_Mall_RedPoint");
            _imgFirstReserveRedPoint = Utilities.Select(RootTransformCache, transform, "img_FirstReserve_RedPoint");
            _rightViewLoopScrollInitialize = Utilities.Select(RootTransformCache, transform, "RightLoopVerticalScroll")
                .GetComponent<RightViewLoopScrollInitialize>();
            _imgRightIconRedPoint = Utilities.Select(RootTransformCache, transform, "img_MenuRedPoint");
            // Passing true includes inactive children, so the actor is found even while its panel
            // is hidden.
            _lobbyFightSettingActor = GetComponentInChildren<LobbyFightSettingActor>(true);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Paired with UnregisterEvent below, so the manager stops calling OnEventTrigger once
            // this controller unregisters.
            EventMGR.Subscribe<RedPointEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<RedPointEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            ShowCanvas();

            // The order matters: Reset clears the main-bar dots first, then cached state re-lights
            // the friend, battle-pass and rank-prize dots, and the aggregate is recomputed last so
            // it sees the seeded friend entry.
            Reset();

            TryShowFriendRedPointFromCachedChatUnread();

            TryShowAchievementRedPointFromCachedMissionCollect();

            TryShowBattlePassRedPointFromCache();

            // Reset does not touch this actor, so its dot is set directly from cached prize data.
            if (_lobbyFightSettingActor != null)
                _lobbyFightSettingActor.SetRankPrizeRedPoint(GroupRankPrizeListComment.HasClaimablePrizeFromCache());

            RefreshRightMenuAggregateRedPoint();
        }

        /// <summary>
        /// Hides the main-bar dots only; right-menu entries and the friend/invite flags are not
        /// cleared here.
        /// </summary>
        private void Reset()
        {
            _imgBattlePassRedPoint.SetActive(false);
            _imgLobbyRedPoint.SetActive(false);
            _imgGachaRedPoint.SetActive(false);
            _imgBattleRedPoint.SetActive(false);
            _imgCharacterRedPoint.SetActive(false);
            _imgMallRedPoint.SetActive(false);
            _imgFirstReserveRedPoint.SetActive(false);
        }

        /// <summary>GM_UNREAD와 동일한 근거: 로컬에 미읽음 카운트가 있으면 Friend 빨간 점</summary>
        private void TryShowFriendRedPointFromCachedChatUnread()
        {
            // Non-friend entries are purged before the scan so their unread counts cannot light
            // the friend dot.
            ChatUnreadComment.PurgeNonFriendEntries();
            var info = CacheData.Inst?.ChatUnreadInfo;
            // With no cache or no list, the friend flag keeps whatever value it already had.
            if (info?.List == null)
                return;
            // The first entry with a positive unread count sets the flag and stops the scan; if no
            // entry has one, the flag is left as it was rather than cleared.
            for (var i = 0; i < info.List.Count; i++)
            {
                if (info.List[i] != null && info.List[i].UnreadCount > 0)
                {
                    _isFriendRedPoint = true;
                    _rightViewLoopScrollInitialize.SetRedPoint("friends", _isFriendRedPoint || _isInviteRedPoint);
                    return;
                }
            }
        }

        private void TryShowAchievementRedPointFromCachedMissionCollect()
        {
        }

        private void TryShowBattlePassRedPointFromCache()
        {
            // Lights the battle-pass dot only when the cached flag is set; otherwise it stays as
            // Reset left it.
            if (CacheData.Inst == null || !CacheData.Inst.BattlePassRedPoint)
                return;
            _imgBattlePassRedPoint.SetActive(true);
        }
    }
}
