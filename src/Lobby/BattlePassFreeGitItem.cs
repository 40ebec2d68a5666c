/*
 * Draws one free battle-pass reward slot and lets the player claim it. Initialization caches the
 * child nodes, wires the icon and whole-slot clicks, and subscribes to BattlePassEvent; OnDestroy
 * unsubscribes. SetData Resets to a blank look and copies the entry's sprite, amount, flags and
 * max-count text into fields, which Refresh then draws, so Refresh must follow SetData. Unlike the
 * paid slot, there is no license check. A claim sends its levels as the free list, and a
 * CloseBattlePassGift event that lists a matching level in FreeItems plays the claim animation.
 */
using System.Collections.Generic;
using System.Linq;
using Spine.Unity;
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
    /// <summary>
    /// Battle Pass - Item - Free claim and redemption
    /// </summary>
    public class BattlePassFreeGitItem : MonoBehaviour, IEventListener<BattlePassEvent>
    {
        private const string NodeImgAmountMaskOk = "img_AmountMaskOk";
        private const string NodeImgLevelIcon = "img_LevelIcon";
        private const string NodeImgAmountON = "img_AmountON";
        private const string NodeImgAmountOFF = "img_AmountOFF";
        private const string NodeImgMaxAwardCount = "img_MaxAwardCount";
        private const string NodeImgLevelAward = "img_LevelAward";
        private const string NodeTxtLevelAward = "txt_LevelAward";
        private const string NodeTxtItemName = "txt_ItemName";
        private const string NodeTxtMaxAwardCount = "txt_MaxAwardCount";
        private const string NodeSpineAmountMask = "spine_AmountMask";

        /// <summary>
        /// One-shot animation for the free slot's claim mask.
        /// </summary>
        private const string SpineAnimClaimRewards = "claim_rewards_01";

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// Color.white keeps the sprite's own colors, while _colorClose, white with zero alpha,
        /// hides the icon without deactivating its Image.
        /// </summary>
        private readonly Color _colorShow = Color.white;
        private readonly Color _colorClose = new Color(1, 1, 1, 0);

        /// <summary>
        /// Copies of entry fields taken in SetData; Refresh reads these copies, not the entry, for
        /// the sprite, amount, flags and badge.
        /// </summary>
        private Sprite _spriteLevelIcon;
        private string _amount;
        private string _maxAwardCount;
        private bool _isReceived;
        private bool _isAtOrBelowCurrentLevel;
        private BattlePassAwardItemInfo _battlePassAwardItemInfo;
        /// <summary>
        /// Largest font size for the auto-sized name, read from resizeTextMaxSize; it stays 0 when
        /// the name node is absent.
        /// </summary>
        private int _itemNameMaxSize = 0;

        // UI elements
        private Image _imgLevelIcon;
        private GameObject _imgAmountMaskOk;
        private Image _imgAmountON;
        private Image _imgAmountOFF;
        private Image _imgMaxAwardCount;
        private Text _txtLevelAward;
        private Text _txtItemName;
        private Text _txtMaxAwardCount;
        private GameObject _objLevelAward;
        private SkeletonGraphic _spineMask;

        private void OnDestroy()
        {
            UnregisterEvent();
        }

        /// <summary>
        /// Must run before SetData or Reset, since both dereference the cached nodes.
        /// </summary>
        public void Initialization()
        {
            InitializeUI();
        }

        public void SetData(BattlePassAwardItemInfo freeGitItemInfo)
        {
            // Reset runs even for null input, which leaves a blank slot with every indicator
            // hidden.
            Reset();
            if (freeGitItemInfo == null)
            {
                return;
            }

            _battlePassAwardItemInfo = freeGitItemInfo;
            _spriteLevelIcon = freeGitItemInfo.SpriteLevelIcon;
            _amount = freeGitItemInfo.LevelAmonut;
            _isReceived = freeGitItemInfo.IsReceived;
            _isAtOrBelowCurrentLevel = freeGitItemInfo.IsAtOrBelowCurrentLevel;
            _maxAwardCount = freeGitItemInfo.MaxAwardCount;
        }

        /// <summary>
        /// Leaves the icon transparent and the amount container hidden, so Refresh only has to turn
        /// on what the new entry needs.
        /// </summary>
        public void Reset()
        {
            _spriteLevelIcon = null;
            _amount = "";
            _maxAwardCount = "";
            _isReceived = false;
            _isAtOrBelowCurrentLevel = false;

            _spineMask.gameObject.SetActive(false);
            _imgAmountON.gameObject.SetActive(false);
            _txtLevelAward.text = BattlePassItem.FormatAmount(_amount);
            if (_txtItemName)
            {
                _txtItemName.text = string.Empty;
            }
            _battlePassAwardItemInfo = null;
            _txtMaxAwardCount.text = "";
            _imgMaxAwardCount.gameObject.SetActive(false);
            _imgLevelIcon.color = _colorClose;
            _objLevelAward.SetActive(false);
            _imgAmountOFF.gameObject.SetActive(false);
            _imgAmountMaskOk.SetActive(false);
        }

        public void Refresh()
        {
            if (_txtItemName && _battlePassAwardItemInfo != null)
            {
                BattlePassItem.SetFitName(_txtItemName, _battlePassAwardItemInfo.GetItemName(), _itemNameMaxSize);
            }

            // Without a sprite, the icon keeps the transparent color from Reset and only
            // CancelItemIcon is called. The entry is non-null whenever a sprite is set, because
            // SetData copies the sprite only after its null check.
            if (_spriteLevelIcon)
            {
                _imgLevelIcon.color = _colorShow;
                BattlePassItem.ApplyPassIcon(
                    _imgLevelIcon,
                    passIcon:           _spriteLevelIcon,
                    itemClass:          _battlePassAwardItemInfo?.ItemClass,
                    prizeInfo:          _battlePassAwardItemInfo?.PrizeInfo
                );
            }
            else
            {
                ResourceService.Inst.CancelItemIcon(_imgLevelIcon);
            }

            // The amount container appears only for a non-empty amount; Reset hid it.
            if (!string.IsNullOrEmpty(_amount))
            {
                _objLevelAward.SetActive(true);
                _txtLevelAward.text = BattlePassItem.FormatAmount(_amount);
            }

            if (!_isReceived && _isAtOrBelowCurrentLevel)
            {
                _imgAmountON.gameObject.SetActive(true);
            }

            if (!string.IsNullOrEmpty(_maxAwardCount))
            {
                _imgMaxAwardCount.gameObject.SetActive(true);
                _txtMaxAwardCount.text = _maxAwardCount;
            }

            // A received slot shows the received mark and the off image instead of the claim
            // indicator, and a visible max-count badge is set to 0 and hidden.
            if (_isReceived)
            {
                _imgAmountMaskOk.SetActive(true);
                _imgAmountON.gameObject.SetActive(false);
                _imgAmountOFF.gameObject.SetActive(true);

                if (_imgMaxAwardCount.gameObject.activeSelf)
                {
                    _txtMaxAwardCount.text = "0";
                    _imgMaxAwardCount.gameObject.SetActive(false);
                }
            }
        }

        public void OnEventTrigger(BattlePassEvent events)
        {
            switch (events.Type)
            {
                case BattlePassType.CloseBattlePassGift:
                    // Same matching as the paid slot, but against FreeItems. A slot with Level 7
                    // and Levels [7] plays the mask. A group slot whose LevelsRedeem includes 7
                    // plays the mask, sets the badge text to 0 and stops looking. A Level of 0
                    // matches neither branch.
                    if (events.FreeItems?.Levels.Count > 0 && _battlePassAwardItemInfo != null)
                    {
                        foreach (var sendLevel in events.FreeItems.Levels)
                        {
                            if (_battlePassAwardItemInfo.Level > 0 && _battlePassAwardItemInfo.Level == sendLevel)
                            {
                                OnSpineMask();
                            }
                            else if (_battlePassAwardItemInfo.Level < 0 && _battlePassAwardItemInfo.LevelsRedeem.Count > 0)
                            {
                                foreach (var levelsRedeem in _battlePassAwardItemInfo.LevelsRedeem)
                                {
                                    if (levelsRedeem.Level == sendLevel)
                                    {
                                        OnSpineMask();
                                        _txtMaxAwardCount.text = "0";
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
        }

        private void InitializeUI()
        {
            _imgAmountMaskOk = Utilities.Select(RootTransformCache, transform, NodeImgAmountMaskOk);
            _imgLevelIcon = Utilities.Select(RootTransformCache, transform, NodeImgLevelIcon).GetComponent<Image>();
            _imgAmountON = Utilities.Select(RootTransformCache, transform, NodeImgAmountON).GetComponent<Image>();
            _imgAmountOFF = Utilities.Select(RootTransformCache, transform, NodeImgAmountOFF).GetComponent<Image>();
            _imgMaxAwardCount = Utilities.Select(RootTransformCache, transform, NodeImgMaxAwardCount).GetComponent<Image>();
            _objLevelAward = Utilities.Select(RootTransformCache, transform, NodeImgLevelAward);
            _txtLevelAward = Utilities.Select(RootTransformCache, transform, NodeTxtLevelAward).GetComponent<Text>();
            // The item-name node is optional, so its lookup is null-conditional; the other nodes
            // are read without that check.
            _txtItemName = Utilities.Select(RootTransformCache, transform, NodeTxtItemName)?.GetComponent<Text>();
            if (_txtItemName)
            {
                _itemNameMaxSize = _txtItemName.resizeTextMaxSize;
            }

            _txtMaxAwardCount = Utilities.Select(RootTransformCache, transform, NodeTxtMaxAwardCount).GetComponent<Text>();
            _spineMask = Utilities.Select(RootTransformCache, transform, NodeSpineAmountMask).GetComponent<SkeletonGraphic>();

            // The icon's click opens item info, and the claim click sits on the slot's own object.
            _imgLevelIcon.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickIcon;
            _imgLevelIcon.gameObject.GetOrAddComponent<ButtonScaleEffect>();
            gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAmountON;

            RegisterEvent();
        }

        private void RegisterEvent()
        {
            EventMGR.Subscribe<BattlePassEvent>(this);
        }

        private void UnregisterEvent()
        {
            EventMGR.UnSubscribe<BattlePassEvent>(this);
        }

        private void OnClickIcon()
        {
            if (_battlePassAwardItemInfo == null)
            {
                return;
            }

            // Falls back to id 0 and a null name when PrizeInfo or ItemClass is missing.
            var itemId = _battlePassAwardItemInfo.PrizeInfo?.PRIZE_ID ?? 0;
            var itemName = _battlePassAwardItemInfo.ItemClass?.ITEM_NAME;
            BaseCreate.Inst.ShowItemInfo(itemId, itemName);
        }

        private void OnClickAmountON()
        {
            // No license check here: only the level flag, the received flag and the entry gate the
            // claim.
            if (!_isAtOrBelowCurrentLevel || _isReceived || _battlePassAwardItemInfo == null)
            {
                return;
            }

            var redemptionItemsList = new RedemptionItemsList { Levels = new List<int>() };

            // A positive Level sends itself; otherwise each positive LevelsRedeem level is sent,
            // so redeem levels 3, -1 and 6 become [3, 6].
            if (_battlePassAwardItemInfo.Level > 0)
            {
                redemptionItemsList.Levels.Add(_battlePassAwardItemInfo.Level);
            }
            else
            {
                foreach (var levelsRedeem in _battlePassAwardItemInfo.LevelsRedeem)
                {
                    if (levelsRedeem.Level > 0)
                    {
                        redemptionItemsList.Levels.Add(levelsRedeem.Level);
                    }
                }
            }

            redemptionItemsList.Levels = redemptionItemsList.Levels.Where(level => level >= 0).ToList();

            // The waiting indicator starts before the request. The levels travel as the free list,
            // and the paid list is null.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);

            ClientSend.Inst.PassticketRedeemAll(_battlePassAwardItemInfo.PassTicketID, redemptionItemsList, null);
        }

        private void OnSpineMask()
        {
            // Set before the animation starts, so OnClickAmountON rejects a click made while it
            // plays.
            _isReceived = true;
            _spineMask.gameObject.SetActive(true);
            _spineMask.Initialize(true);
            // On completion the slot takes the same received look that Refresh gives: mask hidden,
            // received mark and off image on, claim indicator off, and a visible badge zeroed and
            // hidden.
            _spineMask.AnimationState.SetAnimation(0, SpineAnimClaimRewards, false).Complete += delegate
            {
                _spineMask.gameObject.SetActive(false);
                _imgAmountMaskOk.SetActive(true);
                _imgAmountON.gameObject.SetActive(false);
                _imgAmountOFF.gameObject.SetActive(true);

                if (_imgMaxAwardCount.gameObject.activeSelf)
                {
                    _txtMaxAwardCount.text = "0";
                    _imgMaxAwardCount.gameObject.SetActive(false);
                }
            };
        }
    }
}
