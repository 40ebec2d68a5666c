/*
 * Shows a one-field dialog for renaming the player's own nickname, cloned from an addressable
 * prefab. Open does nothing unless NickNameChangeLimit.CanChange is true. It initializes a fresh
 * instance once, then calls Show, which refreshes the texts, fills in the current nickname and
 * focuses the input. OnConfirm rejects blank, invalid or unchanged names locally. Otherwise it
 * hands the name to NickNameChangeLimit.ConfirmAndSend with Close as the completion callback.
 * Close restores the cached position and hides the dialog; a CloseCurrUI lobby event hides it
 * directly.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// [小工坊] 本人改名框。開框時帶入目前暱稱；確認時先檢查空白、
    /// 名稱合法與是否與原暱稱相同，再交由 NickNameChangeLimit.ConfirmAndSend
    /// 送出，成功後關閉本框。
    ///
    /// name="Cav_AcademyRename.prefab"，沿用 BaseUIController 的
    /// RootTransformCache 綁定。
    /// </summary>
    public class CanvasAcademyRename : BaseUIController, IEventListener<LobbyEvent>
    {
        public const string ADDRESS = "Cav_AcademyRename.prefab";
        private const string TITLE_KEY = "449";
        private const string CANCEL_KEY = "14";
        private const string CONFIRM_KEY = "71";
        private const string NICKNAME_SAME_KEY = "453";
        private const string NICKNAME_EMPTY_KEY = "450";

        private InputField _input;
        /// <summary>
        /// Set only in InitializeData, so an instance that CloneThemeMiniGame hands back again
        /// skips Initialize and goes straight to Show.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// 可改名時 Clone Cav_AcademyRename.prefab，首次開啟先初始化，再顯示本框。
        /// </summary>
        public static void Open()
        {
            if (!NickNameChangeLimit.CanChange)
            {
                return;
            }

            Singleton<LobbyCreate>.Inst.CloneThemeMiniGame(ADDRESS, o =>
            {
                // A null object or a root without this component is logged and the open is
                // abandoned, because Show would have nothing to act on.
                CanvasAcademyRename canvas = o != null ? o.GetComponent<CanvasAcademyRename>() : null;
                if (canvas == null)
                {
                    Debug.LogError("[AcademyRename] Cav_AcademyRename.prefab 載入失敗或根節點沒有 CanvasAcademyRename");
                    return;
                }
                if (!canvas._isInitialized)
                {
                    // Show dereferences _input, which is assigned in InitializeUI, so a fresh
                    // instance must be initialized before it is shown.
                    canvas.Initialize(null);
                }
                canvas.Show();
            });
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Acts only while shown. Unlike Close, this path does not call SetNowPosition.
            if (events.Type == LobbyEventType.CloseCurrUI && IsShow)
            {
                HideCanvas();
            }
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // The null check lets HideCanvas run before InitializeUI has cached the field.
            // Clearing the text drops any unsent name when the dialog closes.
            if (_input != null)
            {
                _input.text = string.Empty;
            }
        }

        #region UI初始化 (壓框 Spec:#UI初始化)

        /// <summary>InitializeUI()：緩存範本內節點引用（壓框 Spec:#InitializeUI()）。</summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _input = Select("input_NickName").GetComponent<InputField>();
        }

        /// <summary>InitializeUIClickEvent()：繫結範本內元件的點擊委派（壓框 Spec:#InitializeUIClickEvent()）。Dim 點擊關閉。</summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            ClickEvent cancel = Select("btn_Cancel").GetComponent<ClickEvent>();
            // Only a ClickEventWithSound gets the cancel sound; a plain ClickEvent is still wired
            // to Close.
            ClickEventWithSound cancelSound = cancel as ClickEventWithSound;
            if (cancelSound != null)
            {
                cancelSound.SoundType = SoundType.Cancel;
            }
            cancel.OnClickCall = Close;
            Select("btn_Confirm").GetComponent<ClickEvent>().OnClickCall = OnConfirm;
            Select("img_Dim").GetComponent<ClickEvent>().OnClickCall = Close;
        }

        /// <summary>RegisterEvent()：訂閱大廳事件（壓框 Spec:#RegisterEvent()）。</summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe(this);
        }

        /// <summary>UnregisterEvent()：退訂大廳事件（壓框 Spec:#UnregisterEvent()）。</summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe(this);
        }

        /// <summary>InitializeData()：標記已初始化並隱藏本框（壓框 Spec:#InitializeData()）。</summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            _isInitialized = true;
            HideCanvas();
        }

        #endregion

        #region 主流程

        private void Show()
        {
            // Labels are re-read from localization on every Show rather than once at
            // initialization.
            Select("txt_Title").GetComponent<Text>().text =
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(TITLE_KEY);
            Select("txt_Caption").GetComponent<Text>().text = AcademyText.NickCaption;
            Select("txt_CostHint").GetComponent<Text>().text = NickNameChangeLimit.CostHint;
            Select("btn_Cancel").GetComponentInChildren<Text>().text =
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(CANCEL_KEY);
            Select("btn_Confirm").GetComponentInChildren<Text>().text =
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(CONFIRM_KEY);

            CloseHintFlash.AttachIn(Select("ScaledContentWrapper").transform);
            // Close switches the position back to NowPosition.UserProfile.
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.UserProfileEditorName);
            ShowCanvas();

            // The field starts with the current nickname, which is also what the unchanged-name
            // check compares against.
            _input.text = Singleton<CacheData>.Inst.SelfInfo.NickName;
            _input.Select();
            _input.ActivateInputField();
        }

        /// <summary>OK：本地驗證名稱後送出改名；成功則關閉本框。</summary>
        private void OnConfirm()
        {
            // Ignores clicks that arrive while the dialog is hidden.
            if (!IsShow)
            {
                return;
            }

            string name = _input.text;
            // Both an empty string and whitespace only, such as "   ", are rejected with a message
            // box that has an empty title.
            if (string.IsNullOrWhiteSpace(name))
            {
                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                    .ShowOKWindowResult("", MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(NICKNAME_EMPTY_KEY), false)
                    .Forget();
                return;
            }

            // A name that fails CheckName returns here without showing a message box from this
            // method.
            if (!Singleton<NameValidator>.Inst.CheckName(name))
            {
                return;
            }

            // This is an exact comparison with no trimming, so "Bob " against a current name of
            // "Bob" counts as a change and is sent.
            if (name == Singleton<CacheData>.Inst.SelfInfo.NickName)
            {
                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                    .ShowOKWindowResult("", MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(NICKNAME_SAME_KEY), false)
                    .Forget();
                return;
            }

            // Close is passed as the callback, so the dialog stays open until ConfirmAndSend
            // invokes it.
            NickNameChangeLimit.ConfirmAndSend(name, Close);
        }

        /// <summary>Cancel / Dim：關閉本框。</summary>
        private void Close()
        {
            if (!IsShow)
            {
                return;
            }
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.UserProfile);
            HideCanvas();
        }

        #endregion

        private GameObject Select(string name)
        {
            // Node names are resolved through RootTransformCache from BaseUIController.
            return Utility.Other.Utilities.Select(RootTransformCache, transform, name);
        }
    }
}
