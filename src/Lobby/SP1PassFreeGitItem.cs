/*
 * Drives one cell of the free track of the pass reward list, working like the buy cell but with no
 * license gate. Initialization binds child nodes and subscribes to SP1PassEvent. SetData copies
 * the item's sprite, amount, flags and max-count text into fields, and Refresh draws from those
 * copies. Clicking anywhere on the cell sends a redeem request with its levels as the free list. A
 * CloseBattlePassGift event whose FreeItems match the cell plays the claim animation and then
 * switches the cell to its claimed look.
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
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// Unlike the buy cell, this keeps its own copies of the sprite and amount, so Refresh runs
    /// even when no item is bound.
    /// </summary>
    public class SP1PassFreeGitItem : UnityEngine.MonoBehaviour,IEventListener<SP1PassEvent>
    {
         #region 常量
        /// <summary>
        /// Child node names resolved with Utilities.Select in InitializeUI; each must match a node
        /// in the cell's hierarchy.
        /// </summary>
        private const string NodeImgAmountMaskOk = "img_AmountMaskOk";
        private const string NodeImgLevelIcon = "img_LevelIcon";
        private const string NodeImgAmountON = "img_AmountON";
        private const string NodeImgAmountOFF = "img_AmountOFF";
        private const string NodeImgMaxAwardCount = "img_MaxAwardCount";
        private const string NodeImgLevelAward = "img_LevelAward";
        private const string NodeTxtLevelAward = "txt_LevelAward";
        private const string NodeTxtMaxAwardCount = "txt_MaxAwardCount";
        private const string NodeSpineAmountMask = "spine_AmountMask";
        /// <summary>
        /// Claim animation for the free track; the buy cell plays a different one.
        /// </summary>
        private const string SpineAnimClaimRewards = "claim_rewards_01";
        #endregion
        /// <summary>
        /// Copied in SetData; Refresh decides whether the icon shows from this field, not from the
        /// item.
        /// </summary>
        private Sprite _spriteLevelIcon;
        /// <summary>
        /// Raw amount text; an empty value keeps img_LevelAward hidden.
        /// </summary>
        private string _amount;
        private string _maxAwardCount;
        /// <summary>
        /// Set by SetData, or set true by OnSpineMask after a matching event; true blocks clicks
        /// and gives the claimed look.
        /// </summary>
        private bool _isReceived;
        private bool _isAtOrBelowCurrentLevel; 
        private BattlePassAwardItemInfo _battlePassAwardItemInfo;
        private Image _imgLevelIcon;
        private GameObject _imgAmountMaskOk;
        private Image _imgAmountON;
        private Image _imgAmountOFF;
        private Image _imgMaxAwardCount;
        private Text _txtLevelAward;
        private Text _txtMaxAwardCount;
        private GameObject _objLevelAward;
        private SkeletonGraphic _spineMask;
        
        /// <summary>
        /// Cache passed to every Utilities.Select call in InitializeUI, keyed by node name.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new ();
        private readonly Color _colorShow = Color.white;
        /// <summary>
        /// Transparent white; Reset applies it so the icon stays hidden until Refresh finds a
        /// sprite.
        /// </summary>
        private readonly Color _colorClose = new Color(1f, 1f, 1f, 0f);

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
        /// Reset runs first, so a null item leaves a blank cell. Fields are only copied here, and
        /// Refresh must follow to draw them.
        /// </summary>
        public void SetData(BattlePassAwardItemInfo freeGitItemInfo)
        {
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
        /// Clears the copies and hides every state image. The icon is made transparent here because
        /// Refresh only cancels the load when there is no sprite.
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
            // _amount was just set to empty, so this clears the text.
            _txtLevelAward.text = _amount;
            _battlePassAwardItemInfo = null;
            _txtMaxAwardCount.text = "";
            _imgMaxAwardCount.gameObject.SetActive(false);
            _imgLevelIcon.color = _colorClose;
            _objLevelAward.SetActive(false);
            _imgAmountOFF.gameObject.SetActive(false);
            _imgAmountMaskOk.SetActive(false);
        }
        /// <summary>
        /// There is no null-item early exit. With nothing bound, the cleared fields keep every
        /// element hidden and only the icon load is cancelled.
        /// </summary>
        public void Refresh()
        {
            // 更新图标
            if (_spriteLevelIcon != null)
            {
                _imgLevelIcon.color = _colorShow;
                // The ?. operator passes the item class and prize info as null when no item is
                // bound.
                BattlePassItem.ApplyPassIcon(_imgLevelIcon, _spriteLevelIcon, _battlePassAwardItemInfo?.ItemClass, _battlePassAwardItemInfo?.PrizeInfo);
            }
            else
            {
                ResourceService.Inst.CancelItemIcon(_imgLevelIcon);
            }

            if (string.IsNullOrEmpty(_amount) == false)
            {
                _objLevelAward.SetActive(true);
                _txtLevelAward.text = BattlePassItem.FormatAmount(_amount);
            }

            // The on image marks a claimable cell, one that is reached but not yet received.
            if (!_isReceived && _isAtOrBelowCurrentLevel)
            {
                _imgAmountON.gameObject.SetActive(true);
            }
            
            if (string.IsNullOrEmpty(_maxAwardCount) == false)
            {
                _imgMaxAwardCount.gameObject.SetActive(true);
                _txtMaxAwardCount.text = _maxAwardCount;
            }

            // Received overrides the earlier steps: the mask and off image turn on and the on
            // image turns off. A visible max-count badge is set to "0" and hidden, so "5" becomes
            // "0" before disappearing.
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

        /// <summary>
        /// Reads only FreeItems and matches like the buy cell: a positive Level matches a listed
        /// level directly, a negative Level matches through any LevelsRedeem level, and Level 0
        /// never matches.
        /// </summary>
        public void OnEventTrigger(SP1PassEvent events)
        {
            switch (events.Type)
            {
                case SP1PassType.CloseBattlePassGift:
                    if (events.FreeItems != null && events.FreeItems.Levels.Count > 0 && _battlePassAwardItemInfo != null)
                    {
                        foreach (var value in events.FreeItems.Levels)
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
                                        // Zeroes the max-count text at once for a grouped cell;
                                        // the animation's completion hides the badge if it is
                                        // visible.
                                        _txtMaxAwardCount.text = "0";
                                        // Returning ends the handler at the first grouped match,
                                        // so the mask plays at most once per event.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
        }

        #region 私有方法

        /// <summary>
        /// Binds the fields by node name, then puts the click handler on this GameObject itself so
        /// a tap anywhere on the cell claims; subscribing comes last.
        /// </summary>
        private void InitializeUI()
        {
            _imgAmountMaskOk = Utilities.Select(RootTransformCache, transform, NodeImgAmountMaskOk);
            _imgLevelIcon = Utilities.Select(RootTransformCache, transform, NodeImgLevelIcon).GetComponent<Image>();
            _imgAmountON = Utilities.Select(RootTransformCache, transform, NodeImgAmountON).GetComponent<Image>();
            _imgAmountOFF = Utilities.Select(RootTransformCache, transform, NodeImgAmountOFF).GetComponent<Image>();
            _imgMaxAwardCount = Utilities.Select(RootTransformCache, transform, NodeImgMaxAwardCount).GetComponent<Image>();
            _objLevelAward = Utilities.Select(RootTransformCache, transform, NodeImgLevelAward);
            _txtLevelAward = Utilities.Select(RootTransformCache, transform, NodeTxtLevelAward).GetComponent<Text>();
            _txtMaxAwardCount = Utilities.Select(RootTransformCache, transform, NodeTxtMaxAwardCount).GetComponent<Text>();
            _spineMask = Utilities.Select(RootTransformCache, transform, NodeSpineAmountMask).GetComponent<SkeletonGraphic>();
             gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAmountON;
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
        /// 点击领取
        /// </summary>
        private void OnClickAmountON()
        {
            // There is no license check on the free track: any unclaimed item at or below the
            // current level with data bound can be claimed.
            if (!_isAtOrBelowCurrentLevel || _isReceived || _battlePassAwardItemInfo == null)
            {
                return;
            }
            var items = new RedemptionItemsList();
            items.Levels =new List<int>();
            // A positive Level sends just that level. Otherwise only positive LevelsRedeem levels
            // go; for example, levels 0, 2 and 3 send [2, 3].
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
            items.Levels = items.Levels.Where(level => level >= 0).ToList();
            // Starts the waiting indicator; the cell's own change waits for a matching
            // CloseBattlePassGift event.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, true);
            // Levels go in the second argument as the free list and the buy list is null, the
            // reverse of the buy cell.
            ClientSend.Inst.PassticketRedeemAll(_battlePassAwardItemInfo.PassTicketID, items, null);
        }

        /// <summary>
        /// Marks the item received at once, then plays the claim animation once on track 0 from a
        /// reinitialized skeleton. The Complete callback applies the same claimed look as Refresh's
        /// received branch.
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
                _imgAmountON.gameObject.SetActive(false);
                _imgAmountOFF.gameObject.SetActive(true);
                if (_imgMaxAwardCount.gameObject.activeSelf)
                {
                    _txtMaxAwardCount.text = "0";
                    _imgMaxAwardCount.gameObject.SetActive(false);
                }
            };
        }
        #endregion
    }
}
