/*
 * Drives one cell of the paid track of the pass reward list. Initialization binds child nodes by
 * name and subscribes the cell to SP1PassEvent, so it must run before SetData, Reset or Refresh,
 * all of which touch those nodes. SetData stores an item's flags and Refresh draws them. A click
 * sends a redeem request with the cell's levels as the buy list. A CloseBattlePassGift event whose
 * buy levels match the cell plays the claim animation and then shows the claimed mask. A
 * ResetSpineExp event restarts the two purchase Spine animations, and OnDestroy unsubscribes.
 */
using System.Collections.Generic;
using System.Linq;
using Spine;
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
    /// Receives SP1PassEvent through IEventListener, but registration happens in InitializeUI
    /// rather than in a Unity callback, so a cell that never gets Initialization receives no
    /// events.
    /// </summary>
    public class SP1PassBuyGitItem : UnityEngine.MonoBehaviour,IEventListener<SP1PassEvent>
    {
        #region 常量

        /// <summary>
        /// Child node names looked up with Utilities.Select in InitializeUI; each must match a node
        /// name in the cell's hierarchy, spelling included.
        /// </summary>
        private const string NodeImgAmountMaskOk = "img_AmountMaskOk";
        private const string NodeImgLevelIcon = "img_LevelIcon";
        private const string NodeImgMaxAwardCount = "img_MaxAwardCount";
        private const string NodeTxtLevelAmonut = "txt_LevelAmonut";
        private const string NodeSpineAmountMask = "spine_AmountMask";
        private const string NodeSpineBuyTop = "spine_BuyTop";
        private const string NodeSpineBuyDown = "spine_BuyDown";
        private const string NodeImgAmountON = "img_AmountON";
        private const string NodeTxtMaxAwardCount = "txt_MaxAwardCount";
        private const string NodeImgLicenseBG = "img_LicenseBG";
        private const string NodeBtnAward = "btn_Award";
        /// <summary>
        /// Spine animation played once when a claim is confirmed; the free cell uses a different
        /// animation name.
        /// </summary>
        private const string SpineAnimClaimRewards = "claim_rewards_02";
        /// <summary>
        /// Localization key for the tip shown when the cell is clicked while the license background
        /// is still visible.
        /// </summary>
        private const string LocalizationKeyNoLicense = "934";

        #endregion
        
        /// <summary>
        /// Cache passed to every Utilities.Select call in InitializeUI, keyed by node name.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new();
        private readonly Color _colorShow = Color.white;
        /// <summary>
        /// Transparent white; Refresh puts it on the icon when the item has no sprite, hiding the
        /// image without deactivating it.
        /// </summary>
        private readonly Color _colorClose = new Color(1f, 1f, 1f, 0f);

        /// <summary>
        /// Copied from the item in SetData and set true by OnSpineMask; while true, clicks do
        /// nothing.
        /// </summary>
        private bool _isReceived;
        /// <summary>
        /// Only a cell at or below the current level shows img_AmountON and can be claimed.
        /// </summary>
        private bool _isAtOrBelowCurrentLevel;
        private BattlePassAwardItemInfo _battlePassAwardItemInfo;
        /// <summary>
        /// Text for the max-award badge; an empty string keeps the badge hidden.
        /// </summary>
        private string _maxAwardCount;
        private Image _imgAmountON;
        private GameObject _objLicenseBG;
        private GameObject _objAward;
        private GameObject _imgAmountMaskOk;
        private Image _imgLevelIcon;
        private Image _imgMaxAwardCount;
        private Text _txtMaxAwardCount;
        private Text _txtLevelAmonut;
        private SkeletonGraphic _spineMask;
        private SkeletonGraphic _spineBuyDown;
        private SkeletonGraphic _spineBuyTop;
       
        /// <summary>
        /// Pairs with RegisterEvent in InitializeUI so a destroyed cell stops receiving events.
        /// </summary>
        private void OnDestroy()
        {
            UnregisterEvent();
        }
        /// <summary>
        /// Call once before SetData, Reset or Refresh, since those dereference the node fields
        /// bound here.
        /// </summary>
        public void Initialization() 
        {
            InitializeUI();
        }
        /// <summary>
        /// Reset runs first so a reused cell keeps nothing from its previous item; a null info
        /// leaves the cell cleared with btn_Award hidden. Nothing is redrawn here, so Refresh must
        /// follow.
        /// </summary>
        public void SetData(BattlePassAwardItemInfo info) 
        {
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
        /// Returns the cell to its empty look: the license background is shown, which also blocks
        /// claiming, and the award button, claimed mask, badges and Spine mask are hidden.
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
            // The item is already null at this point, so this only re-shows the amount's parent
            // node and leaves the text as it was.
            ShowLevelAward();
        }
        /// <summary>
        /// 刷新显示
        /// </summary>
        public void Refresh()
        {
            // An empty cell keeps the look that Reset gave it.
            if (_battlePassAwardItemInfo == null)
            {
                return;
            }
            // 更新图标
            if (_imgLevelIcon && _battlePassAwardItemInfo.SpriteLevelIcon != null)
            {
                // With a sprite, the icon is made opaque before BattlePassItem.ApplyPassIcon fills
                // it from the item.
                _imgLevelIcon.color = _colorShow;
                BattlePassItem.ApplyPassIcon(_imgLevelIcon, _battlePassAwardItemInfo);
            }
            else
            {
                // With no sprite, the pending icon request is cancelled through ResourceService
                // and the image is hidden by alpha.
                ResourceService.Inst.CancelItemIcon(_imgLevelIcon);
                _imgLevelIcon.color = _colorClose;
            }

            // 更新奖励数量
            if (_txtLevelAmonut)
            {
                _txtLevelAmonut.text = BattlePassItem.FormatAmount(_battlePassAwardItemInfo.LevelAmonut);
            }
            // 更新状态
            if (_battlePassAwardItemInfo.IsLicense)
            {
                // A licensed item hides the background. Both the claimed check below and
                // OnClickAmountON test this background's active state.
                _objLicenseBG.SetActive(false);
            }
            // 领取状态
            if (_isReceived && !_objLicenseBG.activeSelf)
            {
                // The claimed mask shows only once the background is hidden, so a received item
                // whose license background is still shown gets no mask.
                _imgAmountMaskOk.SetActive(true);
            }

            if (_isAtOrBelowCurrentLevel)
            {
                // Refresh only ever turns this on and relies on Reset to turn it off.
                _imgAmountON.gameObject.SetActive(true);
            }

            if (string.IsNullOrEmpty(_maxAwardCount) == false)
            {
                // Any non-empty count shows the badge; for example "3" shows the badge with the
                // text "3".
                _imgMaxAwardCount.gameObject.SetActive(true);
                _txtMaxAwardCount.text = _maxAwardCount;
            }
        }
        
        /// <summary>
        /// EventMGR calls this for every SP1PassEvent. For CloseBattlePassGift only BuyItems is
        /// read. A positive Level matches a listed level directly, while a negative Level matches
        /// if any of its LevelsRedeem levels is listed, and Level 0 matches neither. Example: Level
        /// -1 with redeem levels 4 and 5 and buy levels [5] plays the mask once.
        /// </summary>
        public void OnEventTrigger(SP1PassEvent events)
        {
            switch (events.Type)
            {
                case SP1PassType.CloseBattlePassGift:
                    if (events.BuyItems != null && events.BuyItems.Levels.Count > 0 && _battlePassAwardItemInfo != null)
                    {
                        foreach (var value in events.BuyItems.Levels)
                        { 
                            if (_battlePassAwardItemInfo.Level>0 && _battlePassAwardItemInfo.Level == value)
                            {
                                OnSpineMask();
                            }
                            else if (_battlePassAwardItemInfo.Level<0 && _battlePassAwardItemInfo.LevelsRedeem.Count > 0)
                            {
                                foreach (var levelRedeem in _battlePassAwardItemInfo.LevelsRedeem)
                                {
                                    if (levelRedeem.Level == value)
                                    {
                                        OnSpineMask();
                                        // Returning ends the whole handler, so a grouped cell
                                        // animates at most once per event.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    break;
                // This ignores the cell's data, so every subscribed buy cell restarts its Spine
                // animations.
                case SP1PassType.ResetSpineExp:
                    ResetSpineExp();
                    break;
            }
        }

        /// <summary>
        /// Toggles the parent of the level amount text. When showing with an item bound, it also
        /// rewrites the text using the same formatting as Refresh.
        /// </summary>
        public void ShowLevelAward(bool isShow = true) {
            _txtLevelAmonut.transform.parent.gameObject.SetActive(isShow); 
            if (_txtLevelAmonut && isShow&& _battlePassAwardItemInfo != null)
            {
                _txtLevelAmonut.text = BattlePassItem.FormatAmount(_battlePassAwardItemInfo.LevelAmonut);
            }
        }

        #region 私有方法

        /// <summary>
        /// Binds every cached field by node name under this transform, wires the click and
        /// subscribes last, so events only reach a cell whose fields are already bound.
        /// </summary>
        private void InitializeUI()
        {
            _imgAmountMaskOk = Utilities.Select(RootTransformCache, transform, NodeImgAmountMaskOk);
            _imgLevelIcon = Utilities.Select(RootTransformCache, transform, NodeImgLevelIcon).GetComponent<Image>();
            _imgMaxAwardCount = Utilities.Select(RootTransformCache, transform, NodeImgMaxAwardCount).GetComponent<Image>();
            _txtLevelAmonut = Utilities.Select(RootTransformCache, transform, NodeTxtLevelAmonut).GetComponent<Text>();
            _spineMask = Utilities.Select(RootTransformCache, transform, NodeSpineAmountMask).GetComponent<SkeletonGraphic>();
            _spineBuyTop = Utilities.Select(RootTransformCache, transform, NodeSpineBuyTop).GetComponent<SkeletonGraphic>();
            _spineBuyDown = Utilities.Select(RootTransformCache, transform, NodeSpineBuyDown).GetComponent<SkeletonGraphic>();
            _imgAmountON = Utilities.Select(RootTransformCache, transform, NodeImgAmountON).GetComponent<Image>();
            _txtMaxAwardCount = Utilities.Select(RootTransformCache, transform, NodeTxtMaxAwardCount).GetComponent<Text>();
            _objLicenseBG = Utilities.Select(RootTransformCache, transform, NodeImgLicenseBG);
            _objAward = Utilities.Select(RootTransformCache, transform, NodeBtnAward);
            // btn_Award is looked up again only to attach ClickEventWithSound, added if absent,
            // with OnClickAmountON as its click call.
            Utilities.Select(RootTransformCache, transform, NodeBtnAward).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAmountON;
            RegisterEvent();
        }
        private void RegisterEvent()
        {
            EventMGR.Subscribe(this);
        }
        private void UnregisterEvent()
        {
            EventMGR.UnSubscribe(this);
        }

        /// <summary>
        /// 单项领取
        /// </summary>
        private void OnClickAmountON()
        {
            // A visible license background means the paid track is not unlocked, so a fading tip
            // with the localized text is shown and nothing is sent.
            if (_objLicenseBG.activeSelf)
            {
                var str = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyNoLicense);
                TipEvent.Trigger(TipEventType.Fade, str);
                return;
            }
            // Only an unclaimed item, at or below the current level, with data bound can be
            // claimed.
            if (!_isAtOrBelowCurrentLevel || _isReceived || _battlePassAwardItemInfo == null)
            {
                return;
            }
            var items = new RedemptionItemsList();
            items.Levels =new List<int>();
            // A positive Level sends just that level. Otherwise only positive LevelsRedeem levels
            // are collected; for example, levels 0, 6 and 7 send [6, 7].
            if (_battlePassAwardItemInfo.Level > 0)
            {
                items.Levels.Add(_battlePassAwardItemInfo.Level);
            }
            else
            {
                foreach (var value in _battlePassAwardItemInfo.LevelsRedeem)
                {
                    if (value.Level > 0)
                    {
                        items.Levels.Add(value.Level);
                    }
                }
            }
            // Starts the waiting indicator. The cell itself changes only when a matching
            // CloseBattlePassGift event arrives.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, true);
            // Levels go in the third argument as the buy list and the free list is null, the
            // reverse of the free cell.
            ClientSend.Inst.PassticketRedeemAll(_battlePassAwardItemInfo.PassTicketID, null, items);
        }

        /// <summary>
        /// Marks the item received at once so further clicks are ignored, then plays the claim
        /// animation once on track 0 from a reinitialized skeleton. On completion the Spine node
        /// hides and the claimed mask shows.
        /// </summary>
        private void OnSpineMask()
        {
            _isReceived = true;
            _spineMask.gameObject.SetActive(true);
            _spineMask.Initialize(true);
            _spineMask.AnimationState.SetAnimation(0, SpineAnimClaimRewards, false).Complete += _ =>
            {
                _spineMask.gameObject.SetActive(false);
                _imgAmountMaskOk.SetActive(true);
            };
        }

        /// <summary>
        /// Clears track 0 on both purchase Spine nodes and reinitializes them so they restart from
        /// their initial state.
        /// </summary>
        private void ResetSpineExp()
        {
            _spineBuyDown.AnimationState.ClearTrack(0);
            _spineBuyTop.AnimationState.ClearTrack(0);
            _spineBuyDown.Initialize(true);
            _spineBuyTop.Initialize(true);
        }

        #endregion
    }
}
