/*
 * Shows and hides the privacy policy panel. An OpenPrivacyPolicy SettingEvent records the
 * navigation position, scales in the CharacterScale modules, shows the canvas and resets the
 * scroll content. A BackEvent or a background tap goes through OnClose, which sets the position
 * back to Setting, plays the scale-out and hides after 300 ms. A CloseCanvas LobbyEvent hides at
 * once without animation.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;

namespace Utility
{
    public class CanvasPrivacyPolicy : BaseUIController, IEventListener<SettingEvent>, IEventBase,
        IEventListener<BackEvent>, IEventListener<LobbyEvent>
    {
        private const int CHAR_SCALE_OUT_DELAY_MS = 300;

        [FormerlySerializedAs("character")] [SerializeField]
        private Character _character; // 角色

        private BackgroundCloseActor _backgroundCloseActor;

        #region 生命周期

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseCanvas)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == BackEventType.ClosePrivacyPolicy)
            {
                // Goes through the animated close, the same path as a background tap.
                OnClose();
            }
        }

        /// <summary>
        /// 开启
        /// </summary>
        /// <param name="events">设置事件</param>
        public void OnEventTrigger(SettingEvent events)
        {
            if (events.Type != SettingEventType.OpenPrivacyPolicy)
            {
                return;
            }

            // The position is recorded before the scale-in and the showing of the canvas.
            CacheData.Inst.SetNowPosition(NowPosition.PrivacyPolicy);
            foreach (var characterModule in _character.FindModules<CharacterScale>())
            {
                characterModule.DoScale();
            }

            ShowCanvas();
            _backgroundCloseActor.OpenBackgroundClose();

            // Rebuilds the scroll view layout immediately so the content's size is current, then
            // moves the content back to y 0 and z 0, keeping x, so each opening starts from the
            // same scroll position.
            LayoutRebuilder.ForceRebuildLayoutImmediate(RootTransformCache.Select(transform, "Scroll View")
                .GetComponent<RectTransform>());
            var trans = RootTransformCache.Select(transform, "Content").GetComponent<RectTransform>();
            trans.localPosition = new Vector3(trans.localPosition.x, 0, 0);
        }

        #endregion

        /// <summary>
        /// 關閉動畫
        /// </summary>
        public override void HideCanvas()
        {
            // Resets the scale modules after hiding so the next open scales in from their starting
            // state.
            base.HideCanvas();
            foreach (var characterModule in _character.FindModules<CharacterScale>())
            {
                characterModule.ResetModule();
            }
        }

        /// <summary>
        /// Starts the scale-out on every module and waits CHAR_SCALE_OUT_DELAY_MS so it plays while
        /// the canvas is visible, then hides.
        /// </summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            foreach (var characterModule in _character.FindModules<CharacterScale>())
            {
                characterModule.DoScaleOut();
            }

            await UniTask.Delay(CHAR_SCALE_OUT_DELAY_MS);
            HideCanvas();
        }

        #region UI

        /// <summary>
        /// 初始化UI
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            // _character is initialized before any of its modules are looked up, and background
            // close taps are routed to OnClose.
            _character.Initialization();
            _backgroundCloseActor = RootTransformCache.Select(transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        /// <summary>
        /// 按鈕事件
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        /// <summary>
        /// 註冊監聽
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SettingEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SettingEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Hides during data setup so the panel starts hidden.
            HideCanvas();
        }

        #endregion

        private void OnClose()
        {
            // The position goes back to Setting before the scale-out starts.
            CacheData.Inst.SetNowPosition(NowPosition.Setting);
            OnQuitCanvas().Forget();
        }
    }
}
