/*
 * Battle pass panel. Initialization caches the child nodes and must run before any other member.
 * After that, SetData fills a title row and the reward list, ShowCanvas and HideCanvas drive the
 * character movement modules in and out, and Refresh re-syncs the list after progress changes. The
 * get-all button is enabled only when an unreceived free reward, or an unreceived licensed paid
 * reward, sits at or below the current level. OnGetAllReward gathers those levels into a single
 * PassticketRedeemAll request. _isShow links the movement completion callbacks to the show path,
 * so the buy animation opens only after the panel is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    public class SP1PassView : MonoBehaviour
    {
        // Text and component node paths
        private const string NodeTxtGoToMission = "txt_GoToMission";
        private const string NodeImgTitleInfo = "img_TitleInfo";
        private const string NodePassLoopVerticalScroll = "PassLoopVerticalScroll";
        private const string NodeBtnGetAllReward = "btn_GetAllReward";
        private const string NodeTxtGetAllReward = "txt_GetAllReward";
        private const string NodeImgGetAllReward = "img_GetAllReward";
        
        // Button node paths
        private const string NodeBtnBackground = "btn_Background";
        private const string NodeBtnBack = "btn_CloseView";
        
        // Rank constants
        private const string RankFree = "PassTicketRankFree";
        private const string RankBuy = "PassTicketRankBuy";
        private const string RankBuyHigh = "PassTicketRankBuyHigh";
        
        // Timing and scroll constants
        private const int HideAnimationDelayMs = 400;
        /// <summary>
        /// Refresh repositions the scroll only when the current level is above this value.
        /// </summary>
        private const int ScrollRefillLevelThreshold = 5;
        
        // Localization keys
        private const string LocalizationKeyGoToMission = "2028";
        private const string LocalizationKeyMissionCompleted = "83";
        private const string LocalizationKeyGetAllReward = "122";

        public Action Back;
        public Action HideCallback;

        private BattlePassTitleInfo _titleInfo;
        private SP1PassScrollInitialize _battlePassScrollInitialize;
        private GameObject _objGetAllReward;
        [SerializeField] private Sprite _spriteGetAllOn;
        [SerializeField] private Sprite _spriteGetAllOff;
        private Image _imgGetAllReward;
        private bool _canGetAll;
        private BattlePassInfo _battlePassInfo;
        private Text _txtGetAllReward;
        private Text _txtGoToMission;
        private Character _character;
        private LoopScrollRect _scrollRect;
        /// <summary>
        /// True between ShowCanvas and HideCanvas. OnComplete checks it because one completion
        /// listener fires for both in and out movements.
        /// </summary>
        private bool _isShow;

        public BattlePassTitleInfo TitleInfo => _titleInfo;

        protected readonly Dictionary<string, GameObject> RootTransformCache = new();
        
        public void Initialization()
        {
            _character = GetComponent<Character>();
            _character.Initialization();
            _txtGoToMission = RootTransformCache.Select(transform, NodeTxtGoToMission).GetOrAddComponent<Text>();
            _titleInfo = RootTransformCache.Select(transform, NodeImgTitleInfo).GetComponent<BattlePassTitleInfo>();
            _battlePassScrollInitialize = RootTransformCache.Select(transform, NodePassLoopVerticalScroll).GetComponent<SP1PassScrollInitialize>();
            _objGetAllReward = RootTransformCache.Select(transform, NodeBtnGetAllReward);
            _imgGetAllReward = RootTransformCache.Select(transform, NodeImgGetAllReward).GetComponent<Image>();
            _txtGetAllReward = RootTransformCache.Select(transform, NodeTxtGetAllReward).GetComponent<Text>();
            _scrollRect = _battlePassScrollInitialize.GetComponent<LoopScrollRect>();
            
            RootTransformCache.Select(transform, NodeBtnBackground).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnBack;
            RootTransformCache.Select(transform, NodeBtnBack).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnBack;
            // The close button plays the cancel sound; the background button's sound type is not
            // set here.
            RootTransformCache.Select(transform, NodeBtnBack).GetOrAddComponent<ClickEventWithSound>().SoundType = SoundType.Cancel;
            RootTransformCache.Select(transform, NodeBtnGetAllReward).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickGetAllReward;
            _titleInfo.Initialization();
            _battlePassScrollInitialize.Initialization();
            // The out movement runs first, so the view stays in its hidden pose until ShowCanvas;
            // because _isShow is false, its completion does not open the buy animation.
            foreach (var module in _character.FindModules<CharacterMovement>())
            {
                module.DoOutMovement(null);
            }
            _scrollRect.onValueChanged.AddListener(OnScrollValueChanged);
            foreach (var module in _character.FindModules<CharacterMovement>())
            {
                module.OnComplete.AddListener(OnComplete);
            }

            _isShow = false;
        }

        public void ShowCanvas()
        {
            _isShow = true;
            foreach (var module in _character.FindModules<CharacterMovement>())
            {
                module.ResetModule();
                module.DoMovement(null);
            }
        }

        public async UniTaskVoid HideCanvas()
        {
            // _isShow is cleared before the out movement starts, so that movement's completion
            // cannot trigger OpenBuyDotween.
            _isShow = false;
            SP1PassEvent.Trigger(SP1PassType.ResetBuyDotween);
            foreach (var module in _character.FindModules<CharacterMovement>())
            {
                module.DoOutMovement(null);
            }
            
            // HideCallback runs after a fixed 400 ms wait, not on the movement's own completion;
            // as a UniTaskVoid, this method cannot be awaited by callers.
            await UniTask.Delay(HideAnimationDelayMs);
            HideCallback?.Invoke();
        }
        
        public void SetData(BattlePassInfo battlePassInfo)
        {
            if (battlePassInfo == null) return;
            
            // Set "go to mission" text based on rank
            switch (battlePassInfo.Rank)
            {
                case RankFree:
                case RankBuy:
                    _txtGoToMission.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyGoToMission);
                    break;
                case RankBuyHigh:
                    _txtGoToMission.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyMissionCompleted);
                    break;
            }
            
            _txtGetAllReward.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyGetAllReward);
            _objGetAllReward.SetActive(true);
            _battlePassInfo = battlePassInfo;
            var battlePassTitleData = battlePassInfo.BattlePassTitleData;
            var listBank = new List<BattlePassItemInfo>();
            // Index 0 of the scroll list is a placeholder with IsTitle set, followed by the item
            // infos in their given order.
            var battlePassItemInfo = new BattlePassItemInfo { IsTitle = true };
            listBank.Add(battlePassItemInfo);
            listBank.AddRange(battlePassInfo.BattlePassItemInfos);
            if (battlePassTitleData != null)
            {
                // Without title data, the title keeps whatever it last showed.
                _titleInfo.SetData(battlePassTitleData);
            }

            _battlePassScrollInitialize.SetListBank(listBank);
            // The button state is recomputed from the whole list on every SetData.
            SetGetAllState(HasClaimable(listBank));
        }

        private static bool HasClaimable(List<BattlePassItemInfo> items)
        {
            foreach (var item in items)
            {
                // The property pattern is false when FreeGitItemInfo is null, so items without a
                // free reward fall through to the paid check.
                if (item.FreeGitItemInfo is { IsAtOrBelowCurrentLevel: true, IsReceived: false })
                {
                    return true;
                }

                if (item.BuyGitItemInfos == null) continue;
                foreach (var awardItem in item.BuyGitItemInfos)
                {
                    // Paid rewards also need IsLicense; the first claimable reward of either kind
                    // returns true.
                    if (awardItem.IsAtOrBelowCurrentLevel && awardItem.IsLicense && !awardItem.IsReceived)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void SetGetAllState(bool canGet)
        {
            _canGetAll = canGet;
            
            // _canGetAll is stored before this check, so clicks stay gated by the real state even
            // when the image was not found.
            if (_imgGetAllReward == null) return;
            
            var targetSprite = canGet ? _spriteGetAllOn : _spriteGetAllOff;
            // An unassigned sprite leaves the current sprite in place; the white or gray tint
            // below still marks the state.
            if (targetSprite != null)
            {
                _imgGetAllReward.sprite = targetSprite;
            }
            // Tint by state as well
            _imgGetAllReward.color = canGet ? Color.white : Color.gray;
        }

        private void OnClickGetAllReward()
        {
            if (!_canGetAll) return;
            OnGetAllReward();
        }

        public void Refresh()
        {
            _titleInfo.Refresh();
            
            // The title refreshes even when the list refresh is skipped.
            if (ShouldSkipRefresh()) return;
            
            // Level is text; int.Parse throws unless it holds a whole number.
            var currentLevel = int.Parse(_battlePassInfo.BattlePassTitleData.Level);
            _battlePassScrollInitialize.RefillData();
            
            if (currentLevel > ScrollRefillLevelThreshold)
            {
                // Example: at level 3 the list stays as RefillData left it, while at level 12
                // RefillCells gets 12 as its start index.
                _scrollRect.RefillCells(currentLevel);
                
                // Reset scroll position when beyond max level
                if (_battlePassInfo.BattlePassTitleData.OriginalLevel > _battlePassInfo.BattlePassTitleData.MaxLevel)
                {
                    // A verticalNormalizedPosition of 1 is the top of a vertical scroll.
                    _scrollRect.verticalNormalizedPosition = 1;
                }
            }
        }

        private void OnComplete(Character arg0)
        {
            // Completions of both in and out movements arrive here; only one that arrives while
            // shown opens the buy animation.
            if (_isShow)
                SP1PassEvent.Trigger(SP1PassType.OpenBuyDotween);
        }

        private void OnBack()
        {
            Back?.Invoke();
        }
        
        private void OnScrollValueChanged(Vector2 arg0)
        {
            // Runs on every scroll change: the first content child gets OpenFirst and the second
            // gets ResetFirst. With fewer than two children, nothing happens.
            if (_battlePassScrollInitialize.Content.childCount >= 2)
            {
                Transform firstChild = _battlePassScrollInitialize.Content.GetChild(0);
                Transform secondChild = _battlePassScrollInitialize.Content.GetChild(1);
                firstChild.GetComponent<SP1PassItem>().OpenFirst();
                secondChild.GetComponent<SP1PassItem>().ResetFirst();
            }
        }

        private void OnGetAllReward()
        {
            if (_battlePassInfo == null) return;
            
            // Stays 0 until a claimable reward is found; each match overwrites it, so the ticket
            // id of the last matching item is the one sent.
            int passTicketId = 0;
            var levelsAcquired = new List<int>();
            var levelsAcquiredBuy = new List<int>();
            
            // Collect all claimable rewards
            foreach (var battlePassItemInfo in _battlePassInfo.BattlePassItemInfos)
            {
                // Process free rewards
                if (battlePassItemInfo.FreeGitItemInfo != null && 
                    battlePassItemInfo.FreeGitItemInfo.IsAtOrBelowCurrentLevel && 
                    !battlePassItemInfo.FreeGitItemInfo.IsReceived)
                {
                    // A free reward with a positive Level claims that one level; otherwise every
                    // level in LevelsRedeem is claimed. Free levels are not checked for
                    // duplicates.
                    if (battlePassItemInfo.FreeGitItemInfo.Level > 0)
                    {
                        passTicketId = battlePassItemInfo.FreeGitItemInfo.PassTicketID;
                        levelsAcquired.Add(battlePassItemInfo.FreeGitItemInfo.Level);
                    }
                    else if (battlePassItemInfo.FreeGitItemInfo.LevelsRedeem != null)
                    {
                        passTicketId = battlePassItemInfo.FreeGitItemInfo.PassTicketID;
                        foreach (var levelRedeem in battlePassItemInfo.FreeGitItemInfo.LevelsRedeem)
                        {
                            levelsAcquired.Add(levelRedeem.Level);
                        }
                    }
                }

                // Process purchased rewards
                if (battlePassItemInfo.BuyGitItemInfos == null) continue;
                foreach (var awardItemInfo in battlePassItemInfo.BuyGitItemInfos)
                {
                    if (awardItemInfo.IsAtOrBelowCurrentLevel && awardItemInfo.IsLicense && !awardItemInfo.IsReceived)
                    {
                        // The ticket id for a paid reward comes from the same item's free reward;
                        // when there is none, the id keeps its earlier value.
                        if (battlePassItemInfo.FreeGitItemInfo != null)
                        {
                            passTicketId = battlePassItemInfo.FreeGitItemInfo.PassTicketID;
                        }
                        
                        if (awardItemInfo.Level > 0)
                        {
                            // Each paid level is added only once, even when several paid rewards
                            // or LevelsRedeem entries share it.
                            if (!levelsAcquiredBuy.Contains(awardItemInfo.Level))
                            {
                                levelsAcquiredBuy.Add(awardItemInfo.Level);
                            }
                        }
                        else if (awardItemInfo.LevelsRedeem != null)
                        {
                            foreach (var levelRedeem in awardItemInfo.LevelsRedeem)
                            {
                                if (!levelsAcquiredBuy.Contains(levelRedeem.Level))
                                {
                                    levelsAcquiredBuy.Add(levelRedeem.Level);
                                }
                            }
                        }
                    }
                }
            }
            
            // filter out invalid levels
            var redemptionItemsListFreeItem = new RedemptionItemsList
            {
                Levels = levelsAcquired.Where(level => level > 0).ToList()
            };
            // Levels of 0 or less are dropped from both lists. Example: free levels 1 and 2 plus
            // paid level 2, all claimable, send free [1, 2] and paid [2].
            var redemptionItemsListBuyItem = new RedemptionItemsList
            {
                Levels = levelsAcquiredBuy.Where(level => level > 0).ToList()
            };
            
            // only send request if we have valid rewards to claim
            if (passTicketId != 0 && (redemptionItemsListFreeItem.Levels.Count > 0 || redemptionItemsListBuyItem.Levels.Count > 0))
            {
                // Start waiting for response before sending request
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, true);
                // When nothing was claimable or the ticket id stayed 0, no request is sent and no
                // waiting indicator is raised.
                Singleton<ClientSend>.Inst.PassticketRedeemAll(passTicketId, redemptionItemsListFreeItem, redemptionItemsListBuyItem);
            }
        }
        
        private bool ShouldSkipRefresh()
        {
            bool isMissingRequiredData = _battlePassInfo == null || 
                                         _battlePassInfo.BattlePassTitleData == null || 
                                         _scrollRect == null;
            // The null-conditional makes this false when _battlePassInfo is null, a case the
            // missing-data check already covers.
            bool isStopRefreshType = _battlePassInfo?.Type == "StopRefresh";
            
            return isMissingRequiredData || isStopRefreshType;
        }
    }
}
