/*
 * Draws one paid battle-pass reward slot and lets the player claim it. Initialization caches the
 * child nodes, wires the claim button and icon clicks, and subscribes to BattlePassEvent;
 * OnDestroy unsubscribes. SetData first Resets the slot to its locked, empty look and then stores
 * the entry's flags, and Refresh turns those flags into visible state, so Refresh must follow
 * SetData. A claim sends the slot's level or levels to the server. The claim animation plays
 * later, when a CloseBattlePassGift event lists a matching level in BuyItems.
 */
using System.Collections.Generic;
using System.Linq;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// Battle Pass - Item - Buy redemption
    /// </summary>
    public class BattlePassBuyGitItem : MonoBehaviour, IEventListener<BattlePassEvent>
    {
        private const string NodeImgAmountMaskOk = "img_AmountMaskOk";
        private const string NodeImgLevelIcon = "img_LevelIcon";
        private const string NodeImgMaxAwardCount = "img_MaxAwardCount";
        private const string NodeTxtLevelAmonut = "txt_LevelAmonut";
        private const string NodeTxtItemName = "txt_ItemName";
        private const string NodeSpineAmountMask = "spine_AmountMask";
        private const string NodeSpineBuyTop = "spine_BuyTop";
        private const string NodeSpineBuyDown = "spine_BuyDown";
        private const string NodeImgAmountON = "img_AmountON";
        private const string NodeTxtMaxAwardCount = "txt_MaxAwardCount";
        private const string NodeImgLicenseBG = "img_LicenseBG";
        private const string NodeBtnAward = "btn_Award";

        /// <summary>
        /// Non-looping animation played on the mask once a claim is confirmed.
        /// </summary>
        private const string SpineAnimClaimRewards = "claim_rewards_02";
        /// <summary>
        /// Localization key for the tip shown when claim is clicked while the license overlay is
        /// up.
        /// </summary>
        private const string LocalizationKeyNoLicense = "934";

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private readonly Color _colorShow = Color.white;
        private readonly Color _colorClose = new Color(1, 1, 1, 0);

        /// <summary>
        /// Copied from the entry, and also forced true by OnSpineMask, so a second click during the
        /// claim animation is ignored.
        /// </summary>
        private bool _isReceived;
        private bool _isAtOrBelowCurrentLevel;
        private BattlePassAwardItemInfo _battlePassAwardItemInfo;
        /// <summary>
        /// Text for the max-count badge; Refresh shows the badge only when this is non-empty.
        /// </summary>
        private string _maxAwardCount;
        private int _itemNameMaxSize;

        private Image _imgAmountON;
        /// <summary>
        /// Overlay shown while the entry is unlicensed; its activeSelf doubles as the license flag
        /// for clicks and for the received mark.
        /// </summary>
        private GameObject _objLicenseBG;
        private GameObject _objAward;

        // UI elements
        private GameObject _imgAmountMaskOk;
        private Image _imgLevelIcon;
        private Image _imgMaxAwardCount;
        private Text _txtMaxAwardCount;
        private Text _txtLevelAmonut;
        private Text _txtItemName;
        private SkeletonGraphic _spineMask;
        private SkeletonGraphic _spineBuyDown;
        private SkeletonGraphic _spineBuyTop;

        private void OnDestroy()
        {
            UnregisterEvent();
        }

        /// <summary>
        /// Must run before SetData, Reset or Refresh, since all three dereference the cached nodes.
        /// </summary>
        public void Initialization()
        {
            InitializeUI();
        }

        public void SetData(BattlePassAwardItemInfo info)
        {
            // Reset runs even for null, so SetData(null) leaves a blank, locked slot with the
            // award button hidden.
            Reset();
            if (info == null)
            {
                return;
            }

            _objAward.SetActive(true);

            _battlePassAwardItemInfo = info;
            _isReceived = info.IsReceived;
            _isAtOrBelowCurrentLevel = info.IsAtOrBelowCurrentLevel;
            _maxAwardCount = info.MaxAwardCount;
        }

        /// <summary>
        /// Returns the slot to its defaults: no entry, not received, license overlay on, award
        /// button and badges hidden. The closing ShowLevelAward call only re-enables the amount
        /// container, because the entry is already null at that point.
        /// </summary>
        public void Reset()
        {
            _battlePassAwardItemInfo = null;
            _isReceived = false;
            _isAtOrBelowCurrentLevel = false;

            _spineMask.gameObject.SetActive(false);
            _imgAmountON.gameObject.SetActive(false);
            _objLicenseBG.SetActive(true);
            _objAward.SetActive(false);
            _txtMaxAwardCount.text = "";
            _imgMaxAwardCount.gameObject.SetActive(false);
            _maxAwardCount = "";
            _imgAmountMaskOk.SetActive(false);

            if (_txtItemName)
            {
                _txtItemName.text = string.Empty;
            }

            ShowLevelAward();
        }

        public void Refresh()
        {
            // Nothing is drawn without an entry, so after SetData(null) the slot keeps the look
            // Reset gave it.
            if (_battlePassAwardItemInfo == null)
            {
                return;
            }

            // Award icon
            if (_imgLevelIcon && _battlePassAwardItemInfo.SpriteLevelIcon)
            {
                _imgLevelIcon.color = _colorShow;
                BattlePassItem.ApplyPassIcon(_imgLevelIcon, _battlePassAwardItemInfo);
            }
            else
            {
                ResourceService.Inst.CancelItemIcon(_imgLevelIcon);
                _imgLevelIcon.color = _colorClose;
            }

            // Award amount
            if (_txtLevelAmonut)
            {
                _txtLevelAmonut.text = BattlePassItem.FormatAmount(_battlePassAwardItemInfo.LevelAmonut);
            }

            // Item name
            if (_txtItemName)
            {
                BattlePassItem.SetFitName(_txtItemName, _battlePassAwardItemInfo.GetItemName(), _itemNameMaxSize);
            }

            // License
            if (_battlePassAwardItemInfo.IsLicense)
            {
                // Only a licensed entry changes the overlay; an unlicensed one keeps the active
                // overlay that Reset set.
                _objLicenseBG.SetActive(false);
            }

            // Indicator recovery
            if (_isReceived && !_objLicenseBG.activeSelf)
            {
                // The received mark needs both the received flag and a hidden license overlay, so
                // a received but unlicensed slot shows no mark.
                _imgAmountMaskOk.SetActive(true);
            }

            if (!_isReceived && _isAtOrBelowCurrentLevel && _battlePassAwardItemInfo.IsLicense)
            {
                // Example: an entry that is not received, whose level is reached and that is
                // licensed turns on the claim indicator; if any of the three fails, it stays off
                // as Reset left it.
                _imgAmountON.gameObject.SetActive(true);
            }

            // MaxAwardCountText
            if (!string.IsNullOrEmpty(_maxAwardCount))
            {
                _imgMaxAwardCount.gameObject.SetActive(true);
                _txtMaxAwardCount.text = _maxAwardCount;
            }
        }

        public void OnEventTrigger(BattlePassEvent events)
        {
            switch (events.Type)
            {
                case BattlePassType.CloseBattlePassGift:
                    // Matches this slot against the paid levels in BuyItems. A slot with a
                    // positive Level matches its own level: with Levels [3, 5] and Level 5, the
                    // second pass plays the mask. A slot with a negative Level is matched through
                    // LevelsRedeem: with entries for levels 4 and 5, sendLevel 5 plays the mask
                    // and returns at once. A Level of 0 matches neither branch.
                    if (events.BuyItems?.Levels.Count > 0 && _battlePassAwardItemInfo != null)
                    {
                        foreach (var sendLevel in events.BuyItems.Levels)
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
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    break;

                case BattlePassType.ResetSpineExp:
                    ResetSpineExp();
                    break;
            }
        }

        /// <summary>
        /// Shows or hides the amount's parent container; the amount text is rewritten only when
        /// showing and an entry is set.
        /// </summary>
        public void ShowLevelAward(bool isShow = true)
        {
            _txtLevelAmonut.transform.parent.gameObject.SetActive(isShow);
            if (_txtLevelAmonut &&
                isShow &&
                _battlePassAwardItemInfo != null)
            {
                _txtLevelAmonut.text = BattlePassItem.FormatAmount(_battlePassAwardItemInfo.LevelAmonut);
            }
        }

        private void InitializeUI()
        {
            _imgAmountMaskOk = Utilities.Select(RootTransformCache, transform, NodeImgAmountMaskOk);
            _imgLevelIcon = Utilities.Select(RootTransformCache, transform, NodeImgLevelIcon).GetComponent<Image>();
            _imgMaxAwardCount = Utilities.Select(RootTransformCache, transform, NodeImgMaxAwardCount).GetComponent<Image>();
            _txtLevelAmonut = Utilities.Select(RootTransformCache, transform, NodeTxtLevelAmonut).GetComponent<Text>();
            // The item-name node is optional, so its lookup is null-conditional and the name steps
            // elsewhere check _txtItemName first.
            _txtItemName = Utilities.Select(RootTransformCache, transform, NodeTxtItemName)?.GetComponent<Text>();
            if (_txtItemName)
            {
                _itemNameMaxSize = _txtItemName.resizeTextMaxSize;
            }

            _spineMask = Utilities.Select(RootTransformCache, transform, NodeSpineAmountMask).GetComponent<SkeletonGraphic>();
            _spineBuyTop = Utilities.Select(RootTransformCache, transform, NodeSpineBuyTop).GetComponent<SkeletonGraphic>();
            _spineBuyDown = Utilities.Select(RootTransformCache, transform, NodeSpineBuyDown).GetComponent<SkeletonGraphic>();

            _imgAmountON = Utilities.Select(RootTransformCache, transform, NodeImgAmountON).GetComponent<Image>();
            _txtMaxAwardCount = Utilities.Select(RootTransformCache, transform, NodeTxtMaxAwardCount).GetComponent<Text>();
            _objLicenseBG = Utilities.Select(RootTransformCache, transform, NodeImgLicenseBG);
            _objAward = Utilities.Select(RootTransformCache, transform, NodeBtnAward);

            // The btn_Award node cached as _objAward carries the claim click; the icon has its own
            // click, which opens item info.
            Utilities.Select(RootTransformCache, transform, NodeBtnAward).GetOrAddComponent<ClickEventWithSound>().OnClickCall
                = OnClickAmountON;
            _imgLevelIcon.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickIcon;
            _imgLevelIcon.gameObject.GetOrAddComponent<ButtonScaleEffect>();

            // Subscribes last, after every node is cached, because the event handler and
            // OnSpineMask use those nodes.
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

            // A missing PrizeInfo sends id 0, and a missing ItemClass sends a null name.
            var itemId = _battlePassAwardItemInfo.PrizeInfo?.PRIZE_ID ?? 0;
            var itemName = _battlePassAwardItemInfo.ItemClass?.ITEM_NAME;
            BaseCreate.Inst.ShowItemInfo(itemId, itemName);
        }

        private void OnClickAmountON()
        {
            // An active license overlay blocks the claim: a fading localized tip is shown and
            // nothing is sent.
            if (_objLicenseBG.activeSelf)
            {
                var str = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyNoLicense);
                TipEvent.Trigger(TipEventType.Fade, str);
                return;
            }

            // Slots that are already claimed, not yet reached or empty do nothing.
            if (!_isAtOrBelowCurrentLevel || _isReceived || _battlePassAwardItemInfo == null)
            {
                return;
            }

            var redemptionItemsList = new RedemptionItemsList { Levels = new List<int>() };

            // A positive Level sends that one level; otherwise every positive level in
            // LevelsRedeem is sent, so redeem levels 2, 0 and 4 send [2, 4].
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

            // Starts the waiting indicator before the request. The paid list goes as the third
            // argument, and the free list is null.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);

            ClientSend.Inst.PassticketRedeemAll(_battlePassAwardItemInfo.PassTicketID, null, redemptionItemsList);
        }

        private void OnSpineMask()
        {
            // Marked received at once rather than on completion, so OnClickAmountON rejects clicks
            // during the animation.
            _isReceived = true;
            _spineMask.gameObject.SetActive(true);
            _spineMask.Initialize(true);
            // When the one-shot animation completes, the mask hides and the slot swaps the claim
            // indicator for the received mark.
            _spineMask.AnimationState.SetAnimation(0, SpineAnimClaimRewards, false).Complete += delegate
            {
                _spineMask.gameObject.SetActive(false);
                _imgAmountMaskOk.SetActive(true);
                _imgAmountON.gameObject.SetActive(false);
            };
        }

        /// <summary>
        /// Clears track 0 on both purchase spines and re-initializes them, so they return to their
        /// setup pose.
        /// </summary>
        private void ResetSpineExp()
        {
            _spineBuyDown.AnimationState.ClearTrack(0);
            _spineBuyTop.AnimationState.ClearTrack(0);
            _spineBuyDown.Initialize(true);
            _spineBuyTop.Initialize(true);
        }
    }
}
