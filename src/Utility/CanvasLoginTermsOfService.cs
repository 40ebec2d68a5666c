/*
 * Shows the terms-of-service panel when a SettingEvent of OpenTermsOfService arrives. It records
 * the position in CacheData, plays the CharacterScale modules of a serialized Character, and
 * scrolls the content back to its start. Closing happens through the background close or a
 * BackEvent of CloseTermsOfService. A close sets the position back to Setting, plays the
 * scale-out, waits 300 ms and then hides. Entering the lobby hides the panel at once, without the
 * animation. Every hide resets the scale modules.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class CanvasLoginTermsOfService : BaseUIController, IEventListener<SettingEvent>,IEventListener<BackEvent>,IEventListener<LobbyEvent>
    {
        private const string NodeBackgroundClose = "BackgroundCloseFullScreenScaler";
        private const string NodeScrollView = "Scroll View";
        private const string NodeContent = "Content";
        /// <summary>
        /// Wait between starting the scale-out and hiding, in milliseconds, so the animation can
        /// play before the canvas disappears.
        /// </summary>
        private const int ScaleOutDelayMs = 300;

        /// <summary>
        /// Must be assigned in the inspector. InitializeData, HideCanvas and the show path all
        /// dereference it without a null check.
        /// </summary>
        [SerializeField] private Character _character;
        
        private BackgroundCloseActor _backgroundCloseActor;

        private RectTransform _scrollViewRect;
        private RectTransform _contentRect;

        public void OnEventTrigger(LobbyEvent events)
        {
            // 回到大廳
            if (events.Type == LobbyEventType.EnterLobby)
            {
                // Hides immediately, skipping the scale-out and leaving CacheData's position
                // untouched.
                HideCanvas();
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            if(events.Type == BackEventType.CloseTermsOfService)
                OnClose();
        }

        public void OnEventTrigger(SettingEvent events)
        {
            switch (events.Type)
            {
                case SettingEventType.OpenTermsOfService:
                    // The position is recorded before showing; OnClose later sets it back to
                    // Setting.
                    CacheData.Inst.SetNowPosition(NowPosition.TermsOfService);
                    ShowCanvas();
                    _backgroundCloseActor.OpenBackgroundClose();
                    
                    foreach (var characterScale in _character.FindModules<CharacterScale>())
                    {
                        characterScale.DoScale();
                    }
                    
                    // The layout is rebuilt first so the content size is current after showing.
                    // Then the content's local y is set to 0, keeping x, so each opening starts
                    // from the same scroll offset.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollViewRect);
                    _contentRect.localPosition = new Vector3(_contentRect.localPosition.x, 0,0);
                    break;
            }
        }

        #region Override

        /// <summary>
        /// Resetting the scale modules on every hide, animated or not, leaves them ready for the
        /// next DoScale.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            foreach (var characterScale in _character.FindModules<CharacterScale>())
            {
                characterScale.ResetModule();
            }
        }
        
        /// <summary>
        /// The canvas stays visible and interactive during the 300 ms delay. Callers fire this with
        /// Forget, so nothing waits for it to finish.
        /// </summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            foreach (var characterScale in _character.FindModules<CharacterScale>())
            {
                characterScale.DoScaleOut();
            }
            await UniTask.Delay(ScaleOutDelayMs);
            HideCanvas();
        }

        #endregion

        #region Initialization

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, NodeBackgroundClose).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
            
            _scrollViewRect = Utilities.Select(RootTransformCache, transform, NodeScrollView).GetComponent<RectTransform>();
            _contentRect = Utilities.Select(RootTransformCache, transform, NodeContent).GetComponent<RectTransform>();
        }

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

        /// <summary>
        /// The Character is initialized before the first HideCanvas, which iterates over its
        /// CharacterScale modules.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            _character.Initialization();
            HideCanvas();
        }

        #endregion
        
        #region Function

        /// <summary>
        /// Shared by the background close and BackEvent.CloseTermsOfService.
        /// </summary>
        private void OnClose()
        {
            CacheData.Inst.SetNowPosition(NowPosition.Setting);
            OnQuitCanvas().Forget();
        }

        #endregion
    }
}
