/*
 * Hosts the pass instructions panel. OpenPassInstructions shows the inner view, enables the
 * background close and sets the cached position to SpecialInstructions before showing this canvas,
 * while SetBattlePassInfo only refreshes the view's data. Closing takes two steps: a background
 * tap or the CloseGamePassInstructions back event hides the inner view, and the view's
 * CloseCallback then sets the position to Special and hides this canvas. A KickOut lobby event
 * hides the canvas directly.
 */
using Lobby;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class CanvasPassInstructions : BaseUIController, Event.IEventListener<BackEvent>,
        Event.IEventListener<BattlePassEvent>, Event.IEventListener<LobbyEvent>
    {
        private const string NodePassInstructionsView = "PassInstructionsView";
        private const string NodeBackgroundCloseFullScreenScaler = "BackgroundCloseFullScreenScaler";

        private PassInstructionsView _passInstructionsView;
        private BackgroundCloseActor _backgroundCloseActor;

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type != LobbyEventType.KickOut) return;
            HideCanvas();
        }

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type != BackEventType.CloseGamePassInstructions) return;
            DoClose();
        }

        public void OnEventTrigger(BattlePassEvent events)
        {
            switch (events.Type)
            {
                case BattlePassType.OpenPassInstructions:
                    _passInstructionsView.ShowCanvas();
                    _backgroundCloseActor.OpenBackgroundClose();
                    CacheData.Inst.SetNowPosition(NowPosition.SpecialInstructions);
                    ShowCanvas();
                    break;

                case BattlePassType.SetBattlePassInfo:
                    // A null info is ignored, so the view keeps whatever data it already had.
                    if (events.BattlePassInfo == null) break;
                    _passInstructionsView.SetData(events.BattlePassInfo.BattlePassItemInfos);
                    break;
            }
        }

        // 初始化
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // GetComponent is used here, not GetOrAdd, so the node must already carry a
            // PassInstructionsView. The view is initialized before its callback is assigned.
            _passInstructionsView = Utilities.Select(RootTransformCache, transform, NodePassInstructionsView)
                .GetComponent<PassInstructionsView>();
            _passInstructionsView.Initialization();
            _passInstructionsView.CloseCallback = OnCloseCallback;

            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, NodeBackgroundCloseFullScreenScaler)
                .GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // A background tap takes the same path as the back event, closing only the inner view.
            _backgroundCloseActor.CloseCallback = DoClose;
        }

        // 註冊事件
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<BattlePassEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        // 取消註冊事件
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<BattlePassEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        // 初始化數據
        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas starts hidden until an OpenPassInstructions event arrives.
            HideCanvas();
        }

        private void DoClose()
        {
            // Only the inner view is hidden here; this canvas itself is hidden by OnCloseCallback,
            // which is wired as the view's CloseCallback.
            _passInstructionsView.HideCanvas();
        }

        private void OnCloseCallback()
        {
            // Leaving the instructions returns the cached position to Special.
            CacheData.Inst.SetNowPosition(NowPosition.Special);
            HideCanvas();
        }
    }
}
