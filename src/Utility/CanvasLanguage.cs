/*
 * Runs the language picker: one LanguageItem is created per entry of LANGUAGE_IDS. An OpenLanguage
 * SettingEvent marks the configured language, shows the canvas and scales in the CharacterScale
 * modules with ID 0. Picking the active locale saves it and closes, while picking another shows a
 * confirmation tip animated by modules with ID 1. Confirming saves the choice, sets CacheData
 * flags, closes the websocket and, if it is then disconnected, applies the language and shows
 * loading. _isQuitting and _showSerial keep a delayed hide from closing a canvas reopened during
 * the scale-out.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Serialization;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Utility

{
    /// <summary>
    /// 語言
    /// </summary>
    public class CanvasLanguage : BaseUIController, IEventListener<SettingEvent>, IEventBase,
        IEventListener<LobbyEvent>
    {
        private const int CHAR_SCALE_OUT_DELAY_MS = 300;

        /// <summary>
        /// Blocks a second OnQuitCanvas while one is waiting; ShowCanvas clears it.
        /// </summary>
        private bool _isQuitting;
        /// <summary>
        /// Incremented by each ShowCanvas, so a waiting quit can tell that the canvas was reopened.
        /// </summary>
        private int _showSerial;

        /// <summary>
        /// One LanguageItem is made for each id, in this order; the ids are compared with
        /// GetCurrentLanguageID, the selected locale's index in AvailableLocales.
        /// </summary>
        private static readonly IReadOnlyList<int> LANGUAGE_IDS = new List<int>
        {
            0, 2,
        };

        [FormerlySerializedAs("prefab")] [SerializeField]
        private GameObject _prefab;

        [FormerlySerializedAs("content")] [SerializeField]
        private RectTransform _content;

        [FormerlySerializedAs("Tip")] [SerializeField]
        private GameObject _tip; // 改變提示

        [FormerlySerializedAs("character")] [SerializeField]
        private Character _character;

        /// <summary>
        /// Language currently marked in the list; it is what OnSetLanguage and OnChangeLanguage
        /// save.
        /// </summary>
        private int _changeLanguageID;

        private List<LanguageItem> _languageItems = new List<LanguageItem>();

        private BackgroundCloseActor _backgroundCloseActor;

        #region 事件俩听

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseCanvas)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(SettingEvent events)
        {
            if (events.Type == SettingEventType.OpenLanguage)
            {
                // Marks the saved configured language before showing, so an earlier unconfirmed
                // pick is not left selected.
                ChangeCallback(LocalConfig.Inst.GetData().Language);
                ShowCanvas();
                _backgroundCloseActor.OpenBackgroundClose();
                // Only modules with ID 0 scale in on open; ID 1 is animated with the tip.
                foreach (var characterModule in _character.FindModules<CharacterScale>())
                {
                    if (characterModule.CharacterModuleID == 0)
                    {
                        characterModule.DoScale();
                    }
                }
            }
        }

        #endregion

        #region function

        public override void HideCanvas()
        {
            base.HideCanvas();
            foreach (var characterModule in _character.FindModules<CharacterScale>())
            {
                characterModule.ResetModule();
            }
        }

        public override void ShowCanvas()
        {
            _showSerial++;
            _isQuitting = false;
            base.ShowCanvas();
        }

        /// <summary>
        /// Example: a quit starts with _showSerial at 3, and if ShowCanvas runs during the delay
        /// the serial becomes 4, so the late HideCanvas is skipped. ShowCanvas also clears
        /// _isQuitting, so the reopened canvas can quit again.
        /// </summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            if (_isQuitting)
            {
                return;
            }

            _isQuitting = true;
            var serial = _showSerial;
            foreach (var characterModule in _character.FindModules<CharacterScale>())
            {
                characterModule.DoScaleOut();
            }

            await UniTask.Delay(CHAR_SCALE_OUT_DELAY_MS);
            if (serial != _showSerial)
            {
                return;
            }

            HideCanvas();
        }

        #endregion

        #region UI

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Clears the changing-language flag when the canvas is set up.
            CacheData.Inst.IsChangeLanguage = false;
            _character.Initialization();
            _backgroundCloseActor = RootTransformCache.Select(transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            RootTransformCache
                .Select(transform, "btn_ChangeLanguage")
                .AddComponent<ClickEventWithSound>().OnClickCall = OnChangeLanguage;
            // Clicking the tip itself cancels the change; its Frame child gets a plain ClickEvent
            // with no OnClickCall set here.
            _tip.AddComponent<ClickEventWithSound>().OnClickCall = OnCancelTip;
            _tip.transform.Find("Frame").gameObject.AddComponent<ClickEvent>();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SettingEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SettingEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Items are built once under _content, and each reports a pick through
            // OnSelectLanguage.
            foreach (var languageID in LANGUAGE_IDS)
            {
                var languageItem = Instantiate(_prefab, _content).GetComponent<LanguageItem>();
                languageItem.Init(languageID);

                languageItem.callback = OnSelectLanguage;
                _languageItems.Add(languageItem);
            }

            _tip.SetActive(false);

            HideCanvas();
        }

        #endregion

        /// <summary>
        /// 切換語言回調
        /// </summary>
        /// <param name="index"></param>
        private void ChangeCallback(int index)
        {
            // Stores the pick and passes the same index to every item's SetSelect.
            _changeLanguageID = index;
            foreach (var item in _languageItems)
            {
                item.SetSelect(index);
            }
        }

        /// <summary>
        /// 選擇語言
        /// </summary>
        /// <param name="index"></param>
        private void OnSelectLanguage(int index)
        {
            ChangeCallback(index);
            OnSetLanguage();
        }

        /// <summary>
        /// 退出動畫
        /// </summary>
        private void OnClose()
        {
            // While the tip is open, a background close only dismisses the tip and keeps the
            // canvas, opening the background close again for a further tap.
            if (_tip.activeSelf)
            {
                OnCancelTip();
                _backgroundCloseActor.OpenBackgroundClose();
            }
            else
            {
                OnQuitCanvas();
            }
        }

        /// <summary>
        /// 取消改变语言
        /// </summary>
        private void OnCancelTip()
        {
            _tip.SetActive(false);
            // Restores the mark to the active locale, discarding the unconfirmed pick.
            ChangeCallback(GetCurrentLanguageID());
            foreach (var characterModule in _character.FindModules<CharacterScale>())
            {
                if (characterModule.CharacterModuleID == 1)
                {
                    characterModule.ResetModule();
                }
            }
        }

        /// <summary>
        /// 设置语言
        /// </summary>
        private void OnSetLanguage()
        {
            // Ignored while a switch is already in progress.
            if (CacheData.Inst.IsLanguageSwitching)
            {
                return;
            }

            // Picking the active locale saves it and closes the canvas; any other pick waits for
            // confirmation in the tip.
            if (_changeLanguageID == GetCurrentLanguageID())
            {
                LocalConfig.Inst.SetLanguage(_changeLanguageID);
                OnQuitCanvas().Forget();
            }
            else
            {
                _tip.SetActive(true);
                foreach (var characterModule in _character.FindModules<CharacterScale>())
                {
                    if (characterModule.CharacterModuleID == 1)
                    {
                        characterModule.DoScale();
                    }
                }
            }
        }

        private static int GetCurrentLanguageID()
        {
            // Returns -1 when the locale list or the selected locale is missing; IndexOf also
            // gives -1 when the selected locale is not in the list.
            var availableLocales = LocalizationSettings.AvailableLocales?.Locales;
            if (availableLocales == null || LocalizationSettings.SelectedLocale == null)
            {
                return -1;
            }

            return availableLocales.IndexOf(LocalizationSettings.SelectedLocale);
        }

        /// <summary>
        /// 语言改变
        /// </summary>
        private void OnChangeLanguage()
        {
            // The flag is set before any other work and is not cleared in this method, so repeated
            // clicks and OnSetLanguage do nothing once a switch has begun.
            if (CacheData.Inst.IsLanguageSwitching)
            {
                return;
            }

            CacheData.Inst.IsLanguageSwitching = true;

            LocalConfig.Inst.SetLanguage(_changeLanguageID);
            CacheData.Inst.IsChangeLanguage = true;
            CacheData.Inst.GoLogin = true;
            CacheData.Inst.IsLogOut = true;
            BlockEvent.Trigger(BlockEventType.ShowBlock);
            _tip.SetActive(false);
            HideCanvas();

            // The socket is closed first (a close on purpose raises no close callback, and the
            // reconnect manager skips while logging out), so the language is applied and the
            // loading leads back to the title screen, which logs in again by the token.
            WebSocketService.Inst.CloseWebsocket();
            // If the socket reports it is not connected right after closing, the change flag is
            // cleared, the saved language is applied and loading is shown; otherwise this method
            // does nothing further.
            if (!WebSocketService.Inst.IsConnectWs)
            {
                CacheData.Inst.IsChangeLanguage = false;
                LocalizationMGR.Inst.SetLanguage(LocalConfig.Inst.GetData().Language);
                BaseService.BaseServiceEvent.Trigger(BaseService.BaseServiceEventType.ShowLoading);
            }
        }
    }
}
