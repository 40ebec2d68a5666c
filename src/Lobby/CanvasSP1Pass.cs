/*
 * Runs a lobby screen that wraps a pass view, a level-exp purchase view and a one-shot Spine
 * animation, all driven by events from EventMGR. A SetBattlePassInfo event stores the pass data,
 * pushes it into the pass view and opens both that view and this canvas, while a Reload only
 * refreshes the data. Closing goes through the inner view: Back or CloseGamePass hides the pass
 * view, and its hide callback resets the cached position to Lobby and hides this canvas. The
 * stored pass data is what the level-exp view receives when its button is clicked.
 */
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    public class CanvasSP1Pass : BaseUIController, IEventListener<BackEvent>,
                                 IEventListener<SP1PassEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Names of child nodes looked up under this canvas in InitializeUI; they must match the
        /// node names in the hierarchy or the component lookups there fail.
        /// </summary>
        private const string NodeBattlePassView = "BattlePassView";

        private const string NodeLevelBuyExpView = "LevelBuyExpView";

        private const string NodeSpineLevelBuyExp = "spine_LevelBuyExp";

        /// <summary>
        /// Value of BattlePassInfo.Type that marks a data refresh; any other value also opens the
        /// pass view and this canvas.
        /// </summary>
        private const string BattlePassTypeReload = "Reload";

        private SP1PassView _battlePassView;

        private LevelBuyExpView _levelBuyExpView;

        private BattlePassInfo _battlePassInfo;

        private Spine.Unity.SkeletonGraphic _spineLevelBuyExp;

        #region Event Listeners

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.HideAllWindowReturnLobby:
                    // Hides the whole canvas directly and skips the pass view's hide callback, so
                    // the cached position is not set back to Lobby on this path.
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            switch (events.Type)
            {
                case BackEventType.CloseGamePass:
                    // Only the inner view is hidden here; the outer canvas follows through
                    // OnHideCallback once the view reports that it has hidden.
                    OnClose();
                    break;
            }
        }

        /// <summary>
        /// 顯示、隱藏、設定面板通行證按鈕
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(SP1PassEvent events)
        {
            switch (events.Type)
            {
                case SP1PassType.SetBattlePassInfo:
                    // A null info is ignored, so the last stored data and the current visibility
                    // stay as they were.
                    if (events.BattlePassInfo != null)
                    {
                        _battlePassInfo = events.BattlePassInfo;

                        // A Reload updates the data without reopening the inner view or the
                        // outer canvas.
                        if (events.BattlePassInfo.Type != BattlePassTypeReload)
                        {
                            _battlePassView.ShowCanvas();
                        }

                        // SetData runs before Refresh so that the refresh draws the new info.
                        _battlePassView.SetData(events.BattlePassInfo);
                        _battlePassView.Refresh();
                        if (events.BattlePassInfo.Type != BattlePassTypeReload)
                        {
                            ShowCanvas();
                        }
                    }

                    break;
                case SP1PassType.ShowLevelExp:
                    // The node is activated before Initialize(true) and the completion handler is
                    // attached last; OnSpineComplete removes that handler and deactivates the node
                    // after one run.
                    _spineLevelBuyExp.gameObject.SetActive(true);
                    _spineLevelBuyExp.Initialize(true);
                    _spineLevelBuyExp.AnimationState.Complete += OnSpineComplete;
                    break;
            }
        }

        #endregion

        #region BaseUIController

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // Opening marks the cached position as Special; OnHideCallback sets it back to Lobby.
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Special);
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Also hides the Spine node so a running level-exp animation does not stay on screen.
            _spineLevelBuyExp.gameObject.SetActive(false);
        }

        //元件與資料初始化
        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Each component is fetched from a named child node; InitializeUIClickEvent reads
            // _battlePassView, so this method has to run before it.
            _battlePassView = Utilities.Select(RootTransformCache, transform, NodeBattlePassView)
                                       .GetComponent<SP1PassView>();
            _levelBuyExpView = Utilities.Select(RootTransformCache, transform, NodeLevelBuyExpView)
                                        .GetComponent<LevelBuyExpView>();
            _battlePassView.Initialization();
            _levelBuyExpView.Initialization();
            _spineLevelBuyExp = Utilities.Select(RootTransformCache, transform, NodeSpineLevelBuyExp)
                                         .GetComponent<Spine.Unity.SkeletonGraphic>();
        }

        //按鈕事件
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            _battlePassView.HideCallback += OnHideCallback;
            _battlePassView.TitleInfo.GoToMission += OnClickGoToMission;
            _battlePassView.TitleInfo.PassInstructions += OnClickPassInstructions;
            _battlePassView.Back += OnClose;
            _battlePassView.TitleInfo.LevelBuyExp += OnClickLevelBuyExp;
        }

        //註冊事件
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<SP1PassEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        //撤銷事件
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<SP1PassEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        //初始化
        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas starts hidden; HideCanvas uses the Spine component found in InitializeUI.
            HideCanvas();
        }

        #endregion

        #region Private Methods

        private void OnClose()
        {
            _battlePassView.HideCanvas();
        }

        private void OnHideCallback()
        {
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }

        // 任務前往
        private void OnClickGoToMission()
        {
            // Sends a store purchase list request tagged with the pass screen's label string.
            Singleton<ClientSend>.Inst.StorePurchaselist("通行證介面");
        }

        private void OnClickPassInstructions()
        {
            SP1PassEvent.Trigger(SP1PassType.OpenPassInstructions);
        }

        private void OnClickLevelBuyExp()
        {
            // Passes the last info received through SetBattlePassInfo, or null if none has arrived
            // yet.
            _levelBuyExpView.SetData(_battlePassInfo);
        }

        private void OnSpineComplete(Spine.TrackEntry trackEntry)
        {
            _spineLevelBuyExp.AnimationState.Complete -= OnSpineComplete;
            _spineLevelBuyExp.gameObject.SetActive(false);
        }

        #endregion
    }
}
