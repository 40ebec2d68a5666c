/*
 * Drives the battle pass lobby screen. It keeps the pass view, the level-buy view, a level-up
 * Spine effect and a season-mission shortcut in step with battle pass, back, lobby and reconnect
 * events from EventMGR. Pass data comes in through BattlePassEvent, is stored in _battlePassInfo
 * and pushed into BattlePassView. A "Reload" payload only redraws the pass unless this canvas is
 * already shown. Closing always goes through the pass view's HideCanvas. The view's HideCallback
 * then resets the lobby position and may reopen a season mission that was stashed on click.
 */
using BaseService;
using Cysharp.Threading.Tasks;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    //通行證
    public class CanvasBattlePass : BaseUIController, IEventListener<BackEvent>, IEventListener<BattlePassEvent>, IEventListener<LobbyEvent>, IEventListener<BaseServiceEvent>
    {
        #region Constant values
        /// <summary>
        /// Node names looked up under this transform through RootTransformCache.Select in
        /// InitializeUI.
        /// </summary>
        private const string NodeBattlePassView     = "BattlePassView";
        private const string NodeLevelBuyExpView    = "LevelBuyExpView";
        private const string NodeSpineLevelBuyExp   = "spine_LevelBuyExp";
        private const string NodeTxtPassTitle       = "txt_passTitle";
        /// <summary>
        /// Compared with BattlePassInfo.Type to tell a silent data reload from a request to open
        /// the screen.
        /// </summary>
        private const string BattlePassTypeReload   = "Reload";
        /// <summary>
        /// Localization key passed to LocalizationMGR for the title text each time the canvas is
        /// shown.
        /// </summary>
        private const string LocKeyPassTitle        = "75";
        #endregion
        #region parameter
        private BattlePassView      _battlePassView;
        private LevelBuyExpView     _levelBuyExpView;
        private BattlePassInfo      _battlePassInfo;
        private SkeletonGraphic     _spineLevelBuyExp;
        private Text                _txtPassTitle;
        /// <summary>
        /// Event and pass ticket of the season mission for the pass now on screen, set by
        /// RefreshSeasonMission; 0 means the pass has no season row.
        /// </summary>
        private int                 _seasonMissionEventId;
        private int                 _seasonMissionPassTicketId;
        /// <summary>
        /// Copy of the two fields above, taken on a season-mission click and used after the pass
        /// has closed; an event id above 0 also blocks a second click until it is used.
        /// </summary>
        private int                 _pendingSeasonMissionEventId;
        private int                 _pendingSeasonMissionPassTicketId;
        /// <summary>
        /// Incremented on each season-mission refresh and on each hide, so a claimable-status
        /// callback that finishes later can tell whether it is stale.
        /// </summary>
        private int                 _seasonMissionRedDotToken;
        #endregion
        #region Event
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.HideButtonTip)
            {
                HideCanvas();
            }
        }
        /// <summary>
        /// Only a room reconnect matters here, and only while the canvas is open.
        /// </summary>
        public void OnEventTrigger(BaseServiceEvent events)
        {
            // 仅重连时处理，避免对登录/主题赛季等其它触发强制 refresh
            if (events.Type != BaseServiceEventType.RoomReconnect)
            {
                return;
            }

            if (!IsCanvasShown)
            {
                return;
            }

            // 主题赛季通行證切后台后，下次刷新须全量定版底图，避免湖底被错误定版或残留错图
            _battlePassView.ForceRebindOnNextRefresh();

            // 切到背景有時服務會掉線使得Passticket info沒辦法送出，這邊補送一次
            {
                Singleton<ClientSend>.Inst.PassticketInfo("StopRefresh");
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == BackEventType.CloseGamePass)
            {
                OnClose();
            }
        }

        /// <summary>
        /// SetBattlePassInfo opens or redraws the pass and refreshes the season mission; Reload
        /// redraws the pass and shows the canvas again only if it is already open. ShowLevelExp
        /// plays the level-up Spine effect.
        /// </summary>
        public void OnEventTrigger(BattlePassEvent events)
        {
            switch (events.Type)
            {
                case BattlePassType.SetBattlePassInfo:
                {
                    if (events.BattlePassInfo != null)
                    {
                        _battlePassInfo = events.BattlePassInfo;

                        // A reload payload must not pop the pass view open by itself.
                        if (events.BattlePassInfo.Type != BattlePassTypeReload)
                        {
                            _battlePassView.ShowCanvas();
                        }

                        _battlePassView.SetData(events.BattlePassInfo);
                        _battlePassView.Refresh();

                        // A reload that arrives while the screen is closed only redraws the hidden
                        // view and resets the buy tween. For example, Type "Reload" with the
                        // canvas hidden skips ShowCanvas and goes to ResetBuyDotween.
                        if (events.BattlePassInfo.Type != BattlePassTypeReload || IsCanvasShown == true)
                        {
                            ShowCanvas();
                            RefreshSeasonMission();
                        }
                        else
                        {
                            BattlePassEvent.Trigger(BattlePassType.ResetBuyDotween);
                        }
                    }

                    break;
                }
                case BattlePassType.Reload:
                {
                    if (events.BattlePassInfo != null)
                    {
                        _battlePassInfo = events.BattlePassInfo;

                        _battlePassView.SetData(events.BattlePassInfo);
                        _battlePassView.Refresh();

                        if (IsCanvasShown == true)
                        {
                            ShowCanvas();
                        }
                        else
                        {
                            BattlePassEvent.Trigger(BattlePassType.ResetBuyDotween);
                        }
                    }

                    break;
                }
                case BattlePassType.OpenLevelBuyExp:
                {
                    // Uses the last stored pass info, which stays null until the first
                    // SetBattlePassInfo or Reload event with data.
                    _levelBuyExpView.SetData(_battlePassInfo);
                    break;
                }

                case BattlePassType.ShowLevelExp:
                {
                    SoundEvent.Trigger(SoundEventType.PlaySound, SceneType.AllScene, SoundStateType.StopAll, "LevelUpCharacter");

                    _spineLevelBuyExp.gameObject.SetActive(true);
                    // Initialize(true) restarts the Spine graphic so the animation plays from the
                    // start each time. The Complete handler removes itself, so each trigger adds
                    // one subscription and removes it once.
                    _spineLevelBuyExp.Initialize(true);
                    _spineLevelBuyExp.AnimationState.Complete += OnSpineComplete;
                    break;
                }
                case BattlePassType.ResetSpineExp:
                    break;
                case BattlePassType.OpenPassInstructions:
                    break;
            }
        }
        #endregion
        #region Canvas funcion

        /** 顯示 Canvas */
        public override void ShowCanvas()
        {
            // Re-fetches the localized title on every show, marks the player position as Special
            // and raises LobbyEvent GoTo BattlePass, which the existing comment ties to requesting
            // ticket data.
            base.ShowCanvas();

            _txtPassTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyPassTitle);

            // 開啟狀態
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Special);

            // 請求Ticket資料
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.BattlePass);
        }

        /** 隱藏 Canvas */
        public override void HideCanvas()
        {
            base.HideCanvas();
            // Bumping the token makes any pending claimable-status callback from
            // RefreshSeasonMission return early.
            _seasonMissionRedDotToken++;
            // Reads _spineLevelBuyExp, so it must not run before InitializeUI has assigned it.
            _spineLevelBuyExp.gameObject.SetActive(false);
        }

        #endregion

        #region InitializeUI

        /** 初始化 UI 物件 */
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _battlePassView       = RootTransformCache.Select(transform, NodeBattlePassView).GetComponent<BattlePassView>();
            _levelBuyExpView      = RootTransformCache.Select(transform, NodeLevelBuyExpView).GetComponent<LevelBuyExpView>();

            // Both child views are initialized before any event can reach SetData, Refresh or the
            // callbacks that InitializeUIClickEvent wires to them.
            _battlePassView.Initialization();
            _levelBuyExpView.Initialization();

            _spineLevelBuyExp     = RootTransformCache.Select(transform, NodeSpineLevelBuyExp).GetComponent<SkeletonGraphic>();
            _txtPassTitle         = RootTransformCache.Select(transform, NodeTxtPassTitle).GetComponent<Text>();
        }

        /** 初始化 UI Click 事件 */
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            _battlePassView.HideCallback  += OnHideCallback;
            _battlePassView.TitleInfo.GoToMission += OnClickGoToMission;
            _battlePassView.TitleInfo.PassInstructions += OnClickPassInstructions;
            _battlePassView.Back  += OnClose;
            _battlePassView.SeasonMission += OnClickSeasonMission;
            _battlePassView.TitleInfo.LevelBuyExp += OnClickLevelBuyExp;
        }

        /** 註冊監聽的Event */
        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<BattlePassEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BaseServiceEvent>(this);
        }

        /** 取消註冊監聽的Event */
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<BattlePassEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BaseServiceEvent>(this);
        }
        
        /** 初始化 Data */
        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden. This depends on InitializeUI having run already, because HideCanvas
            // touches the Spine object.
            HideCanvas();
        }

        #endregion
        #region public function

        /// <summary>
        /// Returns false when the view has not been created yet, and otherwise returns the view's
        /// own result for claiming all rewards.
        /// </summary>
        public bool GuideClaimAll()
        {
            return _battlePassView != null && _battlePassView.OnGetAllReward();
        }

        public RectTransform GetGetAllRewardRect()
        {
            return _battlePassView != null ? _battlePassView.GetAllRewardRect : null;
        }

        #endregion
        #region private function
        /// <summary>
        /// Only hides the inner view. The rest of the cleanup happens in OnHideCallback, which is
        /// hooked to the view's HideCallback.
        /// </summary>
        private void OnClose()
        {
            _battlePassView.HideCanvas();
        }

        private void OnHideCallback()
        {
            // Clears the viewed pass ticket before anything else runs. This is why a pending
            // season mission has to carry its own ticket id.
            PassTicketInfoListComment.ViewPassTicketID = 0;

            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);

            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
            // Runs last, after the lobby position is restored, so the season task list opens on
            // top of the lobby rather than over the pass.
            OpenPendingSeasonMission();
        }

        /// <summary>
        /// Looks up the season row for the currently viewed ticket, shows or hides the
        /// season-mission button, and sets the red dot in two steps. The first step uses the cached
        /// claimable state. The second runs after an async refresh, but only if nothing has changed
        /// in the meantime.
        /// </summary>
        private void RefreshSeasonMission()
        {
            int passTicketId  = PassTicketInfoListComment.ViewPassTicketID;
            var passSeason    = ThemeSeasonPlatform.FindPassSeasonRow(passTicketId);
            _seasonMissionEventId = passSeason?.EVENT_ID ?? 0;
            _seasonMissionPassTicketId = passSeason != null ? passTicketId : 0;

            _battlePassView.SetSeasonMissionVisible(passSeason != null);

            // The token is taken even when there is no season row, so callbacks from an earlier
            // pass are also invalidated.
            int token = ++_seasonMissionRedDotToken;
            if (passSeason == null)
            {
                return;
            }

            int eventId = passSeason.EVENT_ID;
            _battlePassView.SetSeasonMissionRedDot(ThemeSeasonNet.IsEventClaimable(eventId));
            ThemeSeasonNet.RefreshClaimable(() =>
            {
                // Drops the result if the component was destroyed, if a newer refresh or a hide
                // moved the token, if the canvas is closed, or if another event is now shown. For
                // example, the token is 5 when the request is sent; a hide raises it to 6, so the
                // callback returns.
                if (this == null || token != _seasonMissionRedDotToken || !IsCanvasShown || eventId != _seasonMissionEventId)
                {
                    return;
                }

                _battlePassView.SetSeasonMissionRedDot(ThemeSeasonNet.IsEventClaimable(eventId));
            });
        }

        private void OnClickSeasonMission()
        {
            // Ignored when the pass has no season event, or when one is already waiting to open.
            if (_seasonMissionEventId <= 0 || _pendingSeasonMissionEventId > 0)
            {
                return;
            }

            // 保存本局的任務資格，關閉後再打開並回請，避免舊的 0 票券回應重建全域狀態。
            _pendingSeasonMissionEventId = _seasonMissionEventId;
            _pendingSeasonMissionPassTicketId = _seasonMissionPassTicketId;

            Singleton<CacheData>.Inst.ClearSkinAcquireReturn();

            // Closing leads to OnHideCallback, which zeroes ViewPassTicketID and then calls
            // OpenPendingSeasonMission with the stashed ids.
            OnClose();
        }

        private void OpenPendingSeasonMission()
        {
            // The pending fields are copied and cleared before opening, so a second hide cannot
            // open the task list twice.
            int eventId = _pendingSeasonMissionEventId;
            int passTicketId = _pendingSeasonMissionPassTicketId;
            _pendingSeasonMissionEventId = 0;
            _pendingSeasonMissionPassTicketId = 0;

            if (eventId <= 0)
            {
                return;
            }

            // When the task list is done, the pass is reopened with the stashed ticket, unless
            // season navigation is already leaving.
            CanvasThemeTaskList.Open(eventId, () =>
            {
                if (ThemeSeasonNavigation.IsLeaving)
                {
                    return;
                }

                ThemeSeasonNet.OpenSeasonPass(passTicketId);
            });
        }

        private void OnClickGoToMission()
        {
            // Sends a store purchase-list request tagged with a fixed source label.
            Singleton<ClientSend>.Inst.StorePurchaselist("通行證介面");
        }

        private void OnClickPassInstructions()
        {
            BattlePassEvent.Trigger(BattlePassType.OpenPassInstructions);
        }

        private void OnClickLevelBuyExp()
        {
            _levelBuyExpView.SetData(_battlePassInfo);
        }

        /// <summary>
        /// Unhooks itself first, so the next ShowLevelExp starts again with a single handler.
        /// </summary>
        private void OnSpineComplete(TrackEntry trackEntry)
        {
            _spineLevelBuyExp.AnimationState.Complete -= OnSpineComplete;

            _spineLevelBuyExp.gameObject.SetActive(false);
        }

        #endregion
    }
}
