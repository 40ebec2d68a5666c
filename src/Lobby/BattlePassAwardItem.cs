/*
 * Draws one reward cell inside a recycled scroll list. The list calls Initialization to cache the
 * icon and amount nodes and hook the click, then SetData followed by Refresh to draw an entry, or
 * Reset to blank it. Refresh shows the sprite through BattlePassItem.ApplyPassIcon or makes the
 * icon fully transparent, and formats the amount text. A click fires the OpenTip callback when the
 * entry carries tip text; otherwise it opens the shared item-info popup.
 */
using System;
using System.Collections.Generic;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// Implements ICell so LoopScrollRect can reuse one instance for different entries; all
    /// per-entry state lives in _battlePassAwardItemInfo.
    /// </summary>
    public class BattlePassAwardItem : MonoBehaviour, ICell
    {
        private const string NodeImgLevelIcon = "img_LevelIcon";
        private const string NodeTxtLevelAmonut = "txt_LevelAmonut";

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private readonly Color _colorShow = Color.white;
        private readonly Color _colorClose = new Color(1, 1, 1, 0);

        private BattlePassAwardItemInfo _battlePassAwardItemInfo;
        private Image _imgLevelIcon;
        private Text _txtLevelAmonut;
        /// <summary>
        /// Guards Initialization so a reused cell looks up its nodes and attaches click components
        /// only the first time.
        /// </summary>
        private bool _isInitialization;

        /// <summary>
        /// Set by the owning view; it receives this cell's RectTransform as the anchor and the tip
        /// text to show.
        /// </summary>
        public Action<RectTransform, string> OpenTip;

        public void Initialization(LoopScrollRect parentScrollRect)
        {
            if (_isInitialization)
            {
                return;
            }

            _isInitialization = true;
            InitializeUI();
        }

        public void SetData(BattlePassAwardItemInfo battlePassAwardItemInfo)
        {
            _battlePassAwardItemInfo = battlePassAwardItemInfo;
        }

        public void Reset()
        {
            // Uses a fresh info object rather than null, so Refresh and the click handler still
            // have an instance to read.
            _battlePassAwardItemInfo = new BattlePassAwardItemInfo();
            Refresh();
        }

        public void Refresh()
        {
            // Puts the scale back to one before drawing, so a reused cell never keeps a scale from
            // its earlier use.
            transform.localScale = Vector3.one;

            // Award icon
            if (_imgLevelIcon && _battlePassAwardItemInfo.SpriteLevelIcon)
            {
                _imgLevelIcon.color = _colorShow;
                BattlePassItem.ApplyPassIcon(_imgLevelIcon, _battlePassAwardItemInfo);
            }
            else
            {
                if (_imgLevelIcon)
                {
                    ResourceService.Inst.CancelItemIcon(_imgLevelIcon);
                }

                _imgLevelIcon.color = _colorClose;
            }

            // Award amount
            if (_txtLevelAmonut)
            {
                _txtLevelAmonut.text = BattlePassItem.FormatAmount(_battlePassAwardItemInfo.LevelAmonut);
            }
        }

        private void InitializeUI()
        {
            _imgLevelIcon = Utilities.Select(RootTransformCache, transform, NodeImgLevelIcon).GetComponent<Image>();
            _txtLevelAmonut = Utilities.Select(RootTransformCache, transform, NodeTxtLevelAmonut).GetComponent<Text>();

            gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAward;
            gameObject.GetOrAddComponent<ButtonScaleEffect>();
        }

        private void OnClickAward()
        {
            if (_battlePassAwardItemInfo == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(_battlePassAwardItemInfo.TipText))
            {
                OpenTip?.Invoke((RectTransform)transform, _battlePassAwardItemInfo.TipText);
                return;
            }

            var itemId = _battlePassAwardItemInfo.PrizeInfo?.PRIZE_ID ?? 0;
            var itemName = _battlePassAwardItemInfo.ItemClass?.ITEM_NAME;
            BaseCreate.Inst.ShowItemInfo(itemId, itemName);
        }
    }
}
