/*
 * Defines a single recyclable cell of the pass instructions list and the data record it shows. The
 * scroll initializer creates each cell, calls Initialization once, then fills it with SetData
 * followed by Refresh and calls Reset when recycling it. Clicking a cell either opens the item
 * info popup for a named item or shows a tip text. To show it, the cell's tip object is moved
 * under the shared Parent. Reset, ResetTip and a ClosePassInstructionsTip event move it back under
 * the cell and hide it.
 */
using System;
using System.Collections.Generic;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    public class PassInstructionsItem : MonoBehaviour, ICell, IEventListener<BattlePassEvent>
    {
        #region Constant values
        
        private const string NodeImgIcon        = "img_Icon";
        private const string NodeTxtCount       = "txt_Count";
        private const string NodeTxtTip         = "txt_Tip";
        private const string NodeImgTip         = "img_Tip";
        private const string NodeImgPassInstructions = "img_PassInstructions";
        
        #endregion

        #region parameter
        
        /// <summary>
        /// Shared object that the tip is moved under while it is open; the scroll initializer sets
        /// it when the cell is created.
        /// </summary>
        public GameObject           Parent;
        public Action               OpenTip;
        
        private Image               _imgIcon;
        private Text                _txtCount;
        private GameObject          _objTip;
        private Text                _txtTip;
        /// <summary>
        /// Resolved tip text for the current data; an empty string when the data has neither
        /// TipText nor Tip.
        /// </summary>
        private string              _tip = "";
        private PassInstructionsItemInfo _info;
        
        /// <summary>
        /// Lookup cache handed to the Select extension when finding child nodes by name.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        #endregion
        
        #region initialization
        
        private void OnDestroy()
        {
            UnregisterEvent();
        }
        
        /// <summary>
        /// InitializeUI must come first, because the fade step skips graphics under _objTip and
        /// Reset dereferences _objTip.
        /// </summary>
        public void Initialization(LoopScrollRect parentScrollRect)
        {
            InitializeUI();
            ApplyScrollFade(parentScrollRect);
            Reset();
        }
        
        #endregion
        #region public function
        /**
         * 設定完整資料
         */
        public void SetData(PassInstructionsItemInfo info)
        {
            // Reset runs before the null check, so a recycled cell never keeps the previous row's
            // tip or info, even when the new info is null.
            Reset();
            
            if (info == null)
            {
                return;
            }

            _info = info;

            // Text that is already resolved wins over the localization key. With both empty, _tip
            // stays "".
            if (!string.IsNullOrEmpty(info.TipText))
            {
                _tip = info.TipText;
            }
            else if (!string.IsNullOrEmpty(info.Tip))
            {
                _tip = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(info.Tip);
            }
        }
        
        /**
         * 重置資料
         */
        public void Reset()
        {
            // Puts the tip back under this cell in case it was left open under Parent, so the tip
            // stays with the cell when it is pooled.
            _objTip.transform.SetParent(gameObject.transform);
            _objTip.SetActive(false);
            _tip = "";
            _info = null;
        }

        public void SetPlate(Sprite plate)
        {
            RootTransformCache.Select(transform, NodeImgPassInstructions).GetOrAddComponent<Image>().sprite = plate;
        }

        public void ResetTip()
        {
            _objTip.transform.SetParent(gameObject.transform);
            _objTip.SetActive(false);
        }
        #endregion
        #region private function
        
        /**
         * 刷新介面
         */
        public void Refresh()
        {
            // Does nothing for a cell that received null info, so the icon and count from before
            // stay as they were.
            if (_info == null)
            {
                return;
            }

            ItemClass passItem = string.IsNullOrEmpty(_info.ItemName)
                ? null
                : Singleton<ItemTable>.Inst.FindDataByName(_info.ItemName);
            BattlePassItem.ApplyPassIcon(_imgIcon, _info.SpriteIcon, passItem);
            // The icon Image is hidden whenever the row has no sprite, whatever ApplyPassIcon did
            // with the looked-up item.
            _imgIcon.enabled = _info.SpriteIcon != null;

            _txtCount.text = _info.Count;
        }
        #endregion

        #region event
        
        public void OnEventTrigger(BattlePassEvent events)
        {
            // Every live cell receives this event, so all open tips close at once.
            if (events.Type == BattlePassType.ClosePassInstructionsTip)
            {
                _objTip.transform.SetParent(gameObject.transform);
                _objTip.SetActive(false);
            }
        }
        #endregion
        #region Initialize
        
        private void InitializeUI()
        {
            _imgIcon  = RootTransformCache.Select(transform, NodeImgIcon).GetOrAddComponent<Image>();
            _txtCount = RootTransformCache.Select(transform, NodeTxtCount).GetOrAddComponent<Text>();
            _txtTip = RootTransformCache.Select(transform, NodeTxtTip).GetOrAddComponent<Text>();
            _objTip = RootTransformCache.Select(transform, NodeImgTip);
            
            // The whole cell is the click target; the click goes to OnPassInstructions.
            gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnPassInstructions;
            gameObject.GetOrAddComponent<ButtonScaleEffect>();
            RegisterEvent();
        }

        /// <summary>
        /// Gives every graphic in the cell, inactive ones included, the fade material from the
        /// viewport's ScrollFadeController. Graphics under the tip keep their own material. If
        /// there is no viewport, controller or material, nothing changes.
        /// </summary>
        private void ApplyScrollFade(LoopScrollRect parentScrollRect)
        {
            if (parentScrollRect == null || parentScrollRect.viewport == null)
            {
                return;
            }

            ScrollFadeController controller = parentScrollRect.viewport.GetComponent<ScrollFadeController>();
            if (controller == null || controller.FadeMaterial == null)
            {
                return;
            }

            Graphic[] graphics = GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                if (_objTip != null && graphics[i].transform.IsChildOf(_objTip.transform))
                {
                    continue;
                }

                graphics[i].material = controller.FadeMaterial;
            }
        }
        #endregion
        #region RegisterEvent

        private void RegisterEvent()
        {
            EventMGR.Subscribe<BattlePassEvent>(this);
        }

        private void UnregisterEvent()
        {
            EventMGR.UnSubscribe<BattlePassEvent>(this);
        }
        #endregion

        #region Function

        /// <summary>
        /// A named item takes priority and opens the item info popup without touching the tip. Only
        /// rows without an item name show the tip text.
        /// </summary>
        private void OnPassInstructions()
        {
            if (!string.IsNullOrEmpty(_info?.ItemName))
            {
                Singleton<BaseCreate>.Inst.ShowItemInfo(0, _info.ItemName, null, null, null, false, ItemInfoButtonState.None, false);
                return;
            }

            _objTip.SetActive(true);
            // Moved under Parent after activation. The tip stays there until Reset, ResetTip or
            // the close event returns it.
            _objTip.transform.SetParent(Parent.transform);
            _txtTip.text = _tip;
            OpenTip?.Invoke();
        }
        #endregion
    }
    
    /** 完整資料 */
    [Serializable]
    public class PassInstructionsItemInfo
    {
        public Sprite SpriteIcon;       // 物品Icon
        public string Count;            // 數量
        public string Tip;              // 提示文字
        /// <summary>
        /// Used as is, without localization, and takes priority over Tip.
        /// </summary>
        public string TipText;          // 已解析的提示文字
        public string ItemName;         // 物品名稱
    }
}
