/*
 * Wires this canvas into the scene. It finds named UI objects under the canvas root, subscribes to
 * gacha, lobby and wallet events, and hooks up click handlers. It also defines show and hide:
 * ShowCanvas prepares for playback with the skip overlay on and Close off, while HideCanvas stops
 * playback, returns rows to the pool and hides both. InitializeData hides the canvas at start, so
 * it stays hidden until a ResultDetail event arrives.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Other;
using Debug = UnityEngine.Debug;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public partial class CanvasGachaResult3 : BaseUIController,
        Event.IEventListener<GachaEvent>,
        Event.IEventListener<LobbyEvent>,
        Event.IEventListener<WalletEvent>
    {
        #region UI Hierarchy 名稱
        // 下列名稱必須與 Unity Editor 中 Canvas 下的 Hierarchy 物件名稱一致，
        // 由 Utilities.Select 相對於 Canvas 根節點查找。
        private const string UiNameBtnClose = "btn_Close";
        private const string UiNameImgCloseFrame = "img_CloseFrame";
        private const string UiNameImgSkipFrame = "img_SkipFrame";
        private const string UiNameBtnGacha1 = "btn_Gacha1";
        private const string UiNameBtnGacha10 = "btn_Gacha10";
        private const string UiNameTxtGachaCost1 = "txt_GachaCost_1";
        private const string UiNameTxtGachaCost10 = "txt_GachaCost_10";
        private const string UiNameTxtGacha1 = "txt_Gacha1";
        private const string UiNameTxtGacha10 = "txt_Gacha10";
        private const string UiNameImgIconCost1 = "img_icon_cost_1";
        private const string UiNameImgIconCost10 = "img_icon_cost_10";
        #endregion

        #region 常數
        /// <summary>ScrollRect 捲至「頂部」的 normalized position（畫面頂端 = 1.0f）</summary>
        private const float ScrollTop = 1f;
        /// <summary>ScrollRect 捲至「底部」的 normalized position（畫面底端 = 0.0f）</summary>
        private const float ScrollBottom = 0f;
        /// <summary>比較 normalized position 是否相等時的容許誤差，避免捲動收斂時的浮點精度誤差導致迴圈無法 break</summary>
        private const float ScrollEpsilon = 0.0005f;
        /// <summary>按鈕框「開啟後呼吸閃爍」動畫半個週期的時間（秒）</summary>
        private const float FrameBreathFadeDuration = 0.8f;
        #endregion

        #region 初始化 UI

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // GetOrAddComponent adds the component when the found object lacks it.
            _btnClose = Utilities.Select(RootTransformCache, transform, UiNameBtnClose).GetOrAddComponent<Button>();
            // The frames use ?. so a missing object leaves the field null; the CanvasGroup drives
            // the pulsing alpha.
            _imgCloseFrame = Utilities.Select(RootTransformCache, transform, UiNameImgCloseFrame)?.GetComponent<CanvasGroup>();
            _imgSkipFrame = Utilities.Select(RootTransformCache, transform, UiNameImgSkipFrame)?.GetComponent<CanvasGroup>();
            _btnGacha1 = Utilities.Select(RootTransformCache, transform, UiNameBtnGacha1).GetOrAddComponent<Button>();
            _btnGacha10 = Utilities.Select(RootTransformCache, transform, UiNameBtnGacha10).GetOrAddComponent<Button>();
            _txtGachaCost1 = Utilities.Select(RootTransformCache, transform, UiNameTxtGachaCost1).GetOrAddComponent<Text>();
            _txtGachaCost10 = Utilities.Select(RootTransformCache, transform, UiNameTxtGachaCost10).GetOrAddComponent<Text>();
            _txtGacha1 = Utilities.Select(RootTransformCache, transform, UiNameTxtGacha1).GetOrAddComponent<Text>();
            _txtGacha10 = Utilities.Select(RootTransformCache, transform, UiNameTxtGacha10).GetOrAddComponent<Text>();
            // GetComponent is used here instead of GetOrAdd, so an object without an Image leaves
            // the field null.
            _imgIconCost1 = Utilities.Select(RootTransformCache, transform, UiNameImgIconCost1).GetComponent<Image>();
            _imgIconCost10 = Utilities.Select(RootTransformCache, transform, UiNameImgIconCost10).GetComponent<Image>();

        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            Event.EventMGR.Subscribe<GachaEvent>(this);
            Event.EventMGR.Subscribe<LobbyEvent>(this);
            Event.EventMGR.Subscribe<WalletEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            // Each unsubscribe mirrors a subscription in RegisterEvent.
            Event.EventMGR.UnSubscribe<GachaEvent>(this);
            Event.EventMGR.UnSubscribe<LobbyEvent>(this);
            Event.EventMGR.UnSubscribe<WalletEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The full-screen skip button drives skipping, while a tap on the scroll area's blank
            // space acts as Close once finished.
            if (_btnSkip != null)
                _btnSkip.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnSkipClick;
            if (_btnClose != null)
                _btnClose.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClose;
            if (_scrollRect != null)
                _scrollRect.gameObject.GetOrAddComponent<GachaResult3BlankClick>().OnBlankClick = OnBlankClick;
            if (_btnGacha1 != null)
                _btnGacha1.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = Gacha1;
            if (_btnGacha10 != null)
                _btnGacha10.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = Gacha10;
        }


        /// <summary>
        /// Close hidden, skip overlay shown, then layout rebuilt, because rows may have been built
        /// while the canvas was hidden.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            SetCloseButtonVisible(false);
            SetBackgroundButtonVisible(true);

            if (_scrollContent != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollContent);
            }
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Cancelling before DestroyGroups ensures no playback step touches rows after they are
            // reset. DestroyGroups also clears _isFinished, so a pending character wait stops.
            CancelSequence();
            DestroyGroups();
            SetBackgroundButtonVisible(false);
            SetCloseButtonVisible(false);
        }

        #endregion
    }
}
