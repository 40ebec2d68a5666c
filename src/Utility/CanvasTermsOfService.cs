using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Terms of service page controller.
    /// 服务条款页面控制器。
    /// </summary>
    public class CanvasTermsOfService : BaseUIController, IEventListener<SettingEvent>, IEventListener<BackEvent>,
        IEventListener<LobbyEvent>
    {
        // 字符缩放时间 / Character scaling time.
        private const int CHAR_SCALE_OUT_DELAY_MS = 300;

        /// <summary>
        /// 角色引用 / Character reference.
        /// </summary>
        [FormerlySerializedAs("character")] [SerializeField]
        private Character _character;

        /// <summary>
        /// 空白区域关闭处理器 / Background close actor.
        /// </summary>
        private BackgroundCloseActor _backgroundCloseActor;

        /// <summary>
        /// 大厅事件触发处理（进入大厅则关闭当前页面） / Handle lobby events to close this page.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.LobbyIdleStart)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// 返回事件触发处理（由返回系统统一关闭） / Handle back events triggered by unified back system.
        /// </summary>
        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == BackEventType.CloseTermsOfService)
            {
                OnClose();
            }
        }


        /// <summary>
        /// 打开当前面板事件处理 / When this panel is opened.
        /// </summary>
        public void OnEventTrigger(SettingEvent events)
        {
            if (events.Type == SettingEventType.OpenTermsOfService)
            {
                // Records this page as the current position; OnClose sets it back to Setting when
                // the page closes.
                Singleton<CacheData>.Inst.SetNowPosition(NowPosition.TermsOfService);

                ShowCanvas();
                _backgroundCloseActor.OpenBackgroundClose();
                {
                    // Scale-in plays on every open. HideCanvas resets these modules, so each open
                    // starts from the reset state.
                    var dataList = _character.FindModules<CharacterScale>();
                    foreach (var data in dataList)
                    {
                        data.DoScale(null);
                    }
                }
                // Rebuilds the scroll view layout now, so the content size is current before the
                // scroll offset is reset below.
                LayoutRebuilder.ForceRebuildLayoutImmediate(
                    Utilities.Select(RootTransformCache, transform, "Scroll View").GetComponent<RectTransform>());
                Transform content = Utilities.Select(RootTransformCache, transform, "Content").GetComponent<RectTransform>();
                // Sets the content's local y back to 0 and keeps x, so every open starts at the
                // same scroll offset.
                content.localPosition = new Vector3(content.localPosition.x, 0f, 0f);
            }
        }

        /// <summary>
        /// 隐藏界面（包含角色重置） / Hide canvas and reset character modules.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            {
                // Modules are reset after the canvas is hidden so that the next DoScale starts
                // clean.
                var dataList = _character.FindModules<CharacterScale>();
                foreach (var data in dataList)
                {
                    data.ResetModule();
                }
            }
        }

        /// <summary>
        /// 关闭页面流程（角色缩小后关闭画布） / Scale out and hide canvas.
        /// </summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            {
                var dataList = _character.FindModules<CharacterScale>();
                foreach (var data in dataList)
                {
                    data.DoScaleOut(null);
                }
            }
            // Waits for the 300 ms scale-out before hiding. HideCanvas resets the modules, so
            // hiding sooner would cut the animation short.
            await UniTask.Delay(CHAR_SCALE_OUT_DELAY_MS);

            HideCanvas();
        }

        /// <summary>
        /// 初始化 UI 组件 / Initialize UI state.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _character.Initialization();
            _backgroundCloseActor =
                Utilities.Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler")
                    .GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // A background tap takes the same close path as the CloseTermsOfService back event.
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        /// <summary>
        /// 初始化 UI 事件绑定 / Initialize UI click events.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        /// <summary>
        /// 注册事件（设置/返回/大厅） / Register event listeners.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SettingEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// 注销事件（设置/返回/大厅） / Unregister event listeners.
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SettingEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// 初始化界面数据 / Initialize view data.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            // The page stays hidden until an OpenTermsOfService event arrives.
            HideCanvas();
        }

        /// <summary>
        /// 关闭当前页面并返回设置 / Close this page and return to setting.
        /// </summary>
        private void OnClose()
        {
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Setting);

            // Fire-and-forget, so OnClose returns before the canvas is actually hidden.
            OnQuitCanvas();
        }
    }
}
