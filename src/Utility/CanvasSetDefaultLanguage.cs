/*
 * Shows the default language picker when a LaunchEvent of type ShowDefaultLanguageSelect arrives.
 * InitializeUI wires every child of Content except the second to OnLanguageSelected through its
 * DefaultLanguageItem, and every ShowCanvas refreshes the confirm text and item labels. A click
 * hides the canvas, passes the item's index to LocalConfig.SetLanguage and raises
 * SetLanguageFinish so the launch flow continues.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    #region Canvas_SetDefaultLanguage

    /// <summary>
    /// 預設語系選擇 Canvas（繁中/簡中/英文）
    /// </summary>
    public class CanvasSetDefaultLanguage : BaseUIController, IEventListener<LaunchEvent>, IEventBase
    {
        //UI Node Names
        private const string ContentNodeName = "Content";
        /// <summary>
        /// The path is resolved below this canvas's transform and may not exist; _txtConfirm then
        /// stays null.
        /// </summary>
        private const string ConfirmTextNodeName = "Button (Legacy)/Text (Legacy)";
        private const string LocKeyConfirm = "71";   //確認

        //Component References
        private RectTransform _content;
        private DefaultLanguageItem[] _languageItems;
        private Text _txtConfirm;

        /// <summary>
        /// 語系選項文字，依選項 index 取用
        /// </summary>
        private static readonly List<string> LanguageKeys = new List<string>
        {
            "繁中",
            "简中",
            "英文",
        };

        #region Event Handling

        /// <summary>
        /// 實作 IEventHandler 介面 - 處理啟動事件
        /// </summary>
        public void OnEventTrigger(LaunchEvent events)
        {
            // Any other launch event type is ignored by this canvas.
            if (events.Type == LaunchEventType.ShowDefaultLanguageSelect)
            {
                ShowCanvas();
            }
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// 顯示時套用國際化文字
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // Labels are refreshed on every show so they follow the language active at that
            // moment.
            ApplyLanguageNames();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _content = RootTransformCache.Select(transform, ContentNodeName).GetComponent<RectTransform>();

            //確認按鈕文字
            var confirmGo = RootTransformCache.Select(transform, ConfirmTextNodeName);
            _txtConfirm = confirmGo != null ? confirmGo.GetComponent<Text>() : null;

            //初始化選項 DefaultLanguageItem
            _languageItems = new DefaultLanguageItem[_content.childCount];

            // The array has one slot per child, so slot i matches child i and the skipped second
            // child leaves slot 1 null. Every other child must carry a DefaultLanguageItem, or
            // item is null and setting Callback throws.
            for (int i = 0; i < _content.childCount; i++)
            {
                //第二個子物件不顯示
                if (i == 1)
                {
                    _content.GetChild(i).gameObject.SetActive(false);
                    continue;
                }

                DefaultLanguageItem item = _content.GetChild(i).GetComponent<DefaultLanguageItem>();
                item.Callback = OnLanguageSelected;
                _languageItems[i] = item;
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LaunchEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LaunchEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// 套用國際化文字（確認按鈕 + 語系選項）
        /// </summary>
        private void ApplyLanguageNames()
        {
            //確認按鈕（key 71）
            string confirm = LocalizationMGR.Inst.GetLocalizedString(LocKeyConfirm);
            // The confirm label is replaced only when the node exists and the lookup returns
            // non-empty text; otherwise it keeps its prefab text.
            if (_txtConfirm != null && !string.IsNullOrEmpty(confirm))
            {
                _txtConfirm.text = confirm;
            }

            if (_languageItems == null) return;
            for (int i = 0; i < _languageItems.Length; i++)
            {
                if (_languageItems[i] == null) continue;
                // Index i selects the LanguageKeys entry used as the localization key and is
                // stored in the item, so a click reports the child index; slots past the list get
                // an empty key.
                string key = i < LanguageKeys.Count ? LanguageKeys[i] : string.Empty;
                _languageItems[i].SetData(i, LocalizationMGR.Inst.GetLocalizedString(key));
            }
        }

        /// <summary>
        /// 語系選項被點選
        /// </summary>
        /// <param name="index">選項 index</param>
        private void OnLanguageSelected(int index)
        {
            // The canvas is hidden first; the chosen child index goes to LocalConfig unchanged
            // before SetLanguageFinish continues the launch flow.
            HideCanvas();

            //設定語系後續走啟動流程
            LocalConfig.Inst.SetLanguage(index);
            LaunchEvent.Trigger(LaunchEventType.SetLanguageFinish);

        }


        #endregion

    }

    #endregion
}
