/*
 * Shows the FAQ panel when the OpenFAQ settings event arrives. It records the FAQ position, shows
 * the canvas, enables background close, scales the character in and resets the scroll content to
 * its start. The back event and a background tap both restore the Setting position, then scale the
 * character out and hide after 300 ms; Escape hides at once. It keeps no quitting flag or show
 * serial, so each close call plays its own scale-out and delayed hide.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.UI;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    public class CanvasFAQ : BaseUIController, IEventListener<SettingEvent>, IEventListener<BackEvent>, IEventListener<LobbyEvent> 
    {
        /// <summary>
        /// Milliseconds between starting the scale-out and hiding the canvas.
        /// </summary>
        private const int CHAR_SCALE_OUT_DELAY_MS = 300;
        
        [FormerlySerializedAs("character")] [SerializeField]
        private Utility.Character _character;
        private BackgroundCloseActor _backgroundCloseActor;
        
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.EscapeButtonPress)
            {
                // Escape hides without the scale-out or the position reset that OnClose performs.
                HideCanvas();
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == Utility.BackEventType.CloseFAQ)
            {
                OnClose();
            }
        }
        
        public void OnEventTrigger(SettingEvent events)
        {
            if (events.Type == Utility.SettingEventType.OpenFAQ)
            {
                CacheData.Inst.SetNowPosition(NowPosition.FAQ);
                ShowCanvas();
                _backgroundCloseActor.OpenBackgroundClose();
                // Runs after ShowCanvas, so the layout rebuild and scroll reset act on an active
                // panel.
                OnShowCanvas();
            }
        }
        
        public override void HideCanvas()
        {
            base.HideCanvas();
            foreach (var go in _character.FindModules<Utility.CharacterScale>())
            {
                go.ResetModule();
            }
        }

        /// <summary>顯示視窗</summary>
        public void OnShowCanvas()
        {
            foreach (var go in _character.FindModules<Utility.CharacterScale>())
            {
                go.DoScale();
            }

            // Rebuilds the scroll view's layout so the content's size is current before its
            // position is reset.
            LayoutRebuilder.ForceRebuildLayoutImmediate(RootTransformCache.Select(transform, "Scroll View").GetComponent<RectTransform>());
            var content = RootTransformCache.Select(transform, "Content").GetComponent<RectTransform>();
            // Sets the content's local y and z to 0 and keeps x, so each opening starts at the
            // same scroll offset.
            content.localPosition = new Vector3(content.localPosition.x, 0, 0);

        }

        /// <summary>關閉視窗</summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            foreach (var go in _character.FindModules<Utility.CharacterScale>())
            {
                go.DoScaleOut();
            }

            // Waits for the scale-out to play; HideCanvas then resets the scale modules.
            await UniTask.Delay(CHAR_SCALE_OUT_DELAY_MS);
            HideCanvas();
        }
        
        /// <summary>初始化UI</summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _character.Initialization();
            _backgroundCloseActor = RootTransformCache.Select(transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // A background tap goes through OnClose, the same path as the back event.
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        /// <summary>初始化UI 點擊事件</summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        /// <summary>註冊訂閱</summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SettingEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }
        
        /// <summary>取消訂閱</summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SettingEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>初始化資料</summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            // Every initialization leaves the panel hidden until OpenFAQ arrives.
            HideCanvas();
        }

        private void OnClose()
        {
            // Position returns to Setting at once, before the 300 ms scale-out finishes.
            CacheData.Inst.SetNowPosition(NowPosition.Setting);
            OnQuitCanvas();
        }
    }
}
