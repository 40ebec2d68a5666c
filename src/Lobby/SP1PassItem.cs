/*
 * Drives one row of a pass level list inside a recycled scroll list: the row's level icon and
 * number, its progress bars, its free and paid reward slots, a level-up purchase button and a
 * claim-all button. Initialization looks up the child nodes by name once and wires the two
 * buttons. SetData begins with Reset, so each reuse of a row first clears the previous row's
 * state. It then stores the info and derives the flags _isCurrent, _isActive and _isBGActive, plus
 * the pending purchase. Refresh only reads those flags and the stored info to paint the row.
 * OpenFirst and ResetFirst adjust the first-row background separately and read the stored info, so
 * they must come after SetData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using CommonUtility = Utility.Other.Utilities;

namespace Lobby
{
    /// <summary>
    /// 戰通項目
    /// </summary>
    public class SP1PassItem : MonoBehaviour, ICell
    {
        #region 常數

        /// <summary>
        /// Child node names looked up under this row's transform in InitializeUI; renaming a node
        /// in the prefab requires changing the matching constant here.
        /// </summary>
        private const string NodeObjPass = "Pass";
        private const string NodeImgFirstBG = "img_FirstBG";
        private const string NodeImgPassLevelBarBG = "img_PassLevelBarBG";
        private const string NodeImgBG = "img_BG";
        private const string NodeImgPassLevelBar = "img_PassLevelBar";
        private const string NodeImgPassLevelBarFirst = "img_PassLevelBarFirst";
        private const string NodeImgPassLevelBarBGActive = "img_PassLevelBarBGActive";
        private const string NodeImgPassLevelBarActive = "img_PassLevelBarActive";
        private const string NodeImgLevelBGIcon = "img_LevelBGIcon";
        private const string NodeTxtLevelBGIcon = "txt_LevelBGIcon";
        private const string NodeTxtLevelCount = "txt_LevelCount";
        private const string NodeBtnLevel = "btn_Level";
        private const string NodeBtnBattlePassFreeGitItem = "btn_BattlePassFreeGitItem";
        private const string NodeBuyGiftLeft = "BuyGiftLeft";
        private const string NodeBuyGiftRight = "BuyGiftRight";
        private const string NodePassPicAwardAll = "PassPicAwardAll";
        private const string NodeBattlePassBuyDoTween = "BattlePassBuyDoTween";
        private const string NodeBtnMaxAward = "btn_MaxAward";
        private const string NodeTxtTotleMaxAwardCount = "txt_TotleMaxAwardCount";

        /// <summary>
        /// HTML hex colours parsed by SetTextColor for the level number: ColorActive for lit rows,
        /// ColorDefault for the rest.
        /// </summary>
        private const string ColorActive = "#000000";
        private const string ColorDefault = "#979797";

        /// <summary>
        /// Fill amounts for the bar images; apart from zero, these two are the only fills this
        /// class assigns.
        /// </summary>
        private const float HalfFillAmount = 0.5f;
        private const float FullFillAmount = 1f;

        #endregion

        #region 可設定

        [SerializeField] private Sprite _spriteLevelIconOn;
        [SerializeField] private Sprite _spriteLevelIconOff;
        [SerializeField] private Sprite _spriteLevelIconBgOn;
        [SerializeField] private Sprite _spriteLevelIconBgOff;
        /// <summary>
        /// Serialized, but Reset sets it to 0 and SetLevelData overwrites it from the info, so an
        /// Inspector value does not survive SetData.
        /// </summary>
        [SerializeField] private int _selfLevel;

        #endregion

        #region 私有變數

        /// <summary>
        /// Set by SetLevelData when the row's level is above 0; when false, RefreshBGState empties
        /// every bar and the background.
        /// </summary>
        private bool _isBGActive;
        /// <summary>
        /// True only when the row's level is below both the current level and the total level
        /// count; gates the active bar fill in RefreshBGState.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// True for level 1, for levels below the current level, and for the current level once its
        /// experience is full; decides whether RefreshLevelBar lights the icon.
        /// </summary>
        private bool _isCurrent;
        /// <summary>
        /// Experience still missing on the current level. Together with _passTicketID it is
        /// non-zero only when SetLevelData shows the level button, and OnClickLevel does nothing
        /// while either is 0.
        /// </summary>
        private int _amount;
        private int _passTicketID;
        private BattlePassItemInfo _battlePassItemInfo;
        private Image _imgPassLevelBar;
        private Image _imgPassLevelBarBGActive;
        private Image _imgPassLevelBarActive;
        private Image _imgPassLevelBarFirst;
        private Image _imgLevelIcon;
        private Image _imgBG;
        private Image _imgPass;
        private Text _txtLevelIcon;
        private Text _txtLevelCount;
        private Text _txtMaxAward;
        private GameObject _objPassLevelBarBG;
        private GameObject _objLevel;
        private GameObject _objFirstBG;
        private GameObject _objPassPicAwardAll;
        private GameObject _objPass;
        private GameObject _objMaxAward;
        private SP1PassFreeGitItem _battlePassFreeGitItem;
        private SP1PassBuyGitItem _battlePassBuyGitItemLeft;
        private SP1PassBuyGitItem _battlePassBuyGitItemRight;
        private SP1PassBuyDoTween _battlePassBuyDoTween;
        /// <summary>
        /// Guards Initialization so node lookups, child setup and button wiring happen once per
        /// instance, even if it is called again.
        /// </summary>
        private bool _isInitialization;

        #endregion

        #region 保護變數

        /// <summary>
        /// Name-to-node cache handed to every CommonUtility.Select call in InitializeUI.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        #endregion

        #region 公開方法

        /// <summary>
        /// 初始化
        /// </summary>
        public void Initialization(LoopScrollRect parentScrollRect)
        {
            if (_isInitialization) return;
            
            _isInitialization = true;
            InitializeUI();
        }

        /// <summary>
        /// 設定戰通資料
        /// </summary>
        public void SetData(BattlePassItemInfo battlePassItemInfo)
        {
            // Reset runs even for null info, so a null entry leaves a default row with no stored
            // info; Refresh then paints it from the defaults.
            Reset();

            if (battlePassItemInfo != null)
            {
                // The info must be stored before SetMaxAward, because SetMaxAward reads
                // _battlePassItemInfo through TryGetMaxAwardLevels.
                _battlePassItemInfo = battlePassItemInfo;
                // 設定免費物品(贈送)
                _battlePassFreeGitItem.SetData(battlePassItemInfo.FreeGitItemInfo);
                // 解鎖物品(贈送)
                SetBuyData(battlePassItemInfo);
                // 設定等級資料
                SetLevelData(battlePassItemInfo);
                // 設定最大獎勵
                SetMaxAward(battlePassItemInfo);
            }
        }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // Reset uses every looked-up component, so Initialization must have run first. It
            // restores the defaults that SetData and Refresh build on: level 0, empty bars, icons
            // off, level button hidden, pass icon shown and max award hidden.
            _selfLevel = 0;
            _isBGActive = false;
            _isActive = false;
            _isCurrent = false;
            _imgLevelIcon.sprite = _spriteLevelIconOff;
            _txtLevelIcon.text = "";
            _imgPassLevelBar.fillAmount = 0f;
            _imgPassLevelBarActive.fillAmount = 0f;
            _imgPassLevelBarBGActive.fillAmount = 0f;
            _battlePassFreeGitItem.Reset();
            _battlePassBuyGitItemRight.Reset();
            _battlePassBuyGitItemRight.gameObject.SetActive(true);
            _objPassLevelBarBG.SetActive(true);
            _objLevel.SetActive(false);
            // Clearing these disables OnClickLevel until SetLevelData finds a current level with
            // experience missing.
            _passTicketID = 0;
            _amount = 0;
            _battlePassItemInfo = null;
            _battlePassBuyGitItemLeft.SetData(null);
            _battlePassBuyGitItemRight.SetData(null);
            _objFirstBG.SetActive(false);
            _imgPassLevelBarFirst.fillAmount = 0f;
            _objPassPicAwardAll.SetActive(false);
            _objPass.SetActive(true);
            // The background starts full; RefreshBGState empties it again for rows whose level is
            // 0 or below.
            _imgBG.fillAmount = FullFillAmount;
            _battlePassBuyDoTween.Reset();
            SetTextColor(ColorDefault);
            _txtMaxAward.text = "0";
            _objMaxAward.SetActive(false);
            _imgPass.sprite = _spriteLevelIconBgOff;
        }

        /// <summary>
        /// 開啟第一個
        /// </summary>
        public void OpenFirst()
        {
            // Reads _battlePassItemInfo, so it needs a prior SetData with non-null info. A passed
            // level, or the current level with full experience, gets a half first bar; for
            // example, level 3 with current level 5 gives 0.5. Level 1 is forced to full below,
            // and a current level with experience missing keeps its existing fill.
            if (_selfLevel < _battlePassItemInfo.CurrentLevel)
            {
                _imgPassLevelBarFirst.fillAmount = _selfLevel == 1 ? FullFillAmount : HalfFillAmount;
            }
            else if (_selfLevel == _battlePassItemInfo.CurrentLevel && _battlePassItemInfo.CurrentExp == _battlePassItemInfo.TotalExp)
            {
                _imgPassLevelBarFirst.fillAmount = _selfLevel == 1 ? FullFillAmount : HalfFillAmount;
            }

            if (_selfLevel == 1)
            {
                _imgPassLevelBarFirst.fillAmount = FullFillAmount;
            }

            // The first-row background is shown in every case; ResetFirst only hides it again on
            // rows other than level 1.
            _objFirstBG.SetActive(true);
        }

        /// <summary>
        /// 重置第一個
        /// </summary>
        public void ResetFirst()
        {
            // Level 1 keeps its first-row background and first bar fill, so only the other rows
            // are cleared.
            if (_selfLevel == 1) return;
            
            _objFirstBG.SetActive(false);
            _imgPassLevelBarFirst.fillAmount = 0f;
        }

        /// <summary>
        /// 刷新
        /// </summary>
        public void Refresh()
        {
            // Title rows skip all bar and reward painting and only swap the pass icon for the
            // all-awards picture.
            if (_battlePassItemInfo != null && _battlePassItemInfo.IsTitle)
            {
                // 如果為標題，則顯示成標題
                ShowAsTitle();
                return;
            }

            // These paint from the flags set by SetData; without a prior SetData they paint from
            // the Reset defaults.
            RefreshLevelBar();
            RefreshBGState();
            RefreshRewardItems();
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 設定最大獎勵
        /// </summary>
        /// <param name="battlePassItemInfo">戰通等級資料</param>
        private void SetMaxAward(BattlePassItemInfo battlePassItemInfo)
        {
            if (battlePassItemInfo == null) return;
            var freeGitItemInfo = battlePassItemInfo.FreeGitItemInfo;
            if (freeGitItemInfo == null) return;
            // The claim-all button replaces the pass icon only when the free item carries a
            // MaxAwardCount. Its label counts distinct claimable levels; for example, free levels
            // [2,3] and paid levels [3,4] union to {2,3,4} and show 3.
            if (!string.IsNullOrEmpty(freeGitItemInfo.MaxAwardCount))
            {
                // The return value is ignored here: both lists are always non-null, so the label
                // shows their combined size even when claiming would be refused.
                TryGetMaxAwardLevels(out var free,out var buy);
                _objPass.SetActive(false);
                _objMaxAward.SetActive(true);
                _txtMaxAward.text = $"{free.Levels.Union(buy.Levels).Count()}";
            }
        }
        
        /// <summary>
        /// 設定解鎖項目
        /// </summary>
        /// <param name="battlePassItemInfo">戰通等級資料</param>
        private void SetBuyData(BattlePassItemInfo battlePassItemInfo)
        {
            // 關閉動畫
            _battlePassBuyDoTween.IsRunning = false;
            
            // 如果沒項目則離開
            if (battlePassItemInfo.BuyGitItemInfos == null) return;

            // 多個則輪播
            if (battlePassItemInfo.BuyGitItemInfos.Count >= 2)
            {
                // 設定項目
                _battlePassBuyGitItemLeft.SetData(battlePassItemInfo.BuyGitItemInfos[0]);
                // Only the first two paid items are shown; entries after index 1 are never
                // displayed. The tween receives the row's level before its loop is started.
                _battlePassBuyGitItemRight.SetData(battlePassItemInfo.BuyGitItemInfos[1]);
                // 設定狀態
                _battlePassBuyDoTween.SelfLevel = battlePassItemInfo.SelfLevel;
                // 開啟動畫
                _battlePassBuyDoTween.IsRunning = true;
                // 開始輪播動畫
                _battlePassBuyDoTween.StartLoopSwap();
            }
            // 一個
            else if (battlePassItemInfo.BuyGitItemInfos.Count == 1)
            {
                // With a single item, the right slot is cleared and the tween stays stopped. With
                // a null or empty list, both slots keep the null data that Reset set.
                _battlePassBuyGitItemLeft.SetData(battlePassItemInfo.BuyGitItemInfos[0]);
                _battlePassBuyGitItemRight.SetData(null);
            }
        }
        
        /// <summary>
        /// 設定等級資料
        /// </summary>
        /// <param name="battlePassItemInfo">戰通等級資料</param>
        private void SetLevelData(BattlePassItemInfo battlePassItemInfo)
        {
            // RefreshLevelBar, RefreshBGState, SetPassLevelBar and OpenFirst read _selfLevel
            // instead of the info.
            _selfLevel = battlePassItemInfo.SelfLevel;

            // Example with current level 5 and experience 30/100: levels 1 to 4 are current, and
            // level 5 becomes current only when experience reaches 100.
            if (battlePassItemInfo.SelfLevel == 1)
            {
                _isCurrent = true;
            }
            else if (battlePassItemInfo.SelfLevel < battlePassItemInfo.CurrentLevel)
            {
                _isCurrent = true;
            }
            else if (battlePassItemInfo.SelfLevel == battlePassItemInfo.CurrentLevel && battlePassItemInfo.CurrentExp == battlePassItemInfo.TotalExp)
            {
                _isCurrent = true;
            }
            else
            {
                _isCurrent = false;
            }

            // A level of 0 or below leaves the background inactive, and RefreshBGState then
            // empties every bar.
            _isBGActive = battlePassItemInfo.SelfLevel > 0;
            // Example with current level 5 and 10 total levels: levels up to 4 are active. With
            // total 10 and current 11, level 10 is not active, because it is not below TotalLevel.
            _isActive = battlePassItemInfo.SelfLevel < battlePassItemInfo.CurrentLevel && battlePassItemInfo.SelfLevel < battlePassItemInfo.TotalLevel;

            // Only the level being worked on, with experience still missing, gets the purchase
            // button. For example, 30 of 100 experience gives _amount 70, and the label shows
            // GetLevelUpCost(70). Otherwise the button stays hidden from Reset.
            if (_selfLevel == battlePassItemInfo.CurrentLevel && battlePassItemInfo.CurrentExp < battlePassItemInfo.TotalExp)
            {
                _amount = battlePassItemInfo.TotalExp - battlePassItemInfo.CurrentExp;
                _passTicketID = battlePassItemInfo.PassTicketID;
                _txtLevelCount.text = $"{battlePassItemInfo.GetLevelUpCost(_amount)}";
                _objLevel.SetActive(true);
            }
        }

        /// <summary>
        /// 顯示成標題
        /// </summary>
        private void ShowAsTitle()
        {
            _objPass.SetActive(false);
            _objPassPicAwardAll.SetActive(true);
        }

        /// <summary>
        /// 刷新等級條
        /// </summary>
        private void RefreshLevelBar()
        {
            // isZero is true only for negative levels. isFull is true when the current level
            // exceeds the total level count; with no stored info, the lifted comparison yields
            // false.
            bool isZero = _selfLevel < 0;
            bool isFull = _battlePassItemInfo?.CurrentLevel > _battlePassItemInfo?.TotalLevel;
            
            if (_isCurrent)
            {
                // A current row with a negative level never shows a number. It lights up only when
                // the current level is past the total level count.
                if (isZero)
                {
                    _txtLevelIcon.text = "";
                    if (isFull)
                    {
                        SetPassLevelBar();
                        _imgLevelIcon.sprite = _spriteLevelIconOn;
                        _imgPass.sprite = _spriteLevelIconBgOn;
                        SetTextColor(ColorActive);
                    }
                }
                else
                {
                    // SetPassLevelBar reads _battlePassItemInfo; this branch is reached only when
                    // _isCurrent is true, which SetLevelData sets only for non-null info.
                    SetPassLevelBar();
                    _imgLevelIcon.sprite = _spriteLevelIconOn;
                    _imgPass.sprite = _spriteLevelIconBgOn;
                    _txtLevelIcon.text = _selfLevel.ToString();
                    SetTextColor(ColorActive); 
                }
            }
            else
            {
                // The level icon sprite is left as Reset set it; only the background sprite, the
                // colour and the number change.
                _imgPass.sprite = _spriteLevelIconBgOff;
                SetTextColor(ColorDefault);
                _txtLevelIcon.text = _selfLevel.ToString();
            }
        }
        
        /// <summary>
        /// 刷新背景狀態
        /// </summary>
        private void RefreshBGState()
        {
            // Rows with level 0 or below get every bar and the background emptied.
            if (_isBGActive)
            {
                _imgPassLevelBarBGActive.fillAmount = FullFillAmount;
            }
            else
            {
                _imgPassLevelBarBGActive.fillAmount = 0f;
                _imgPassLevelBarActive.fillAmount = 0f;
                _imgPassLevelBarFirst.fillAmount = 0f;
                _imgPassLevelBar.fillAmount = 0f;
                _imgBG.fillAmount = 0f;
            }

            // The info is read only when _isActive is true, which needs non-null info. The active
            // bar stays empty for the level just before the current one while the current
            // experience is not full, for example level 4 with current level 5 at 30/100.
            // Otherwise it is full, for example level 3 with current level 5.
            if (_isActive && _selfLevel <= _battlePassItemInfo.CurrentLevel)
            {
                if (_selfLevel + 1 == _battlePassItemInfo.CurrentLevel && _battlePassItemInfo.CurrentExp < _battlePassItemInfo.TotalExp)
                {
                    _imgPassLevelBarActive.fillAmount = 0f;
                }
                else
                {
                    _imgPassLevelBarActive.fillAmount = FullFillAmount;
                }
            }
        }

        /// <summary>
        /// 刷新獎勵項目
        /// </summary>
        private void RefreshRewardItems()
        {
            // Each reward slot repaints from the data it received in SetData or Reset.
            _battlePassFreeGitItem.Refresh();
            _battlePassBuyGitItemLeft.Refresh();
            _battlePassBuyGitItemRight.Refresh();
        }

        /// <summary>
        /// 初始化UI
        /// </summary>
        private void InitializeUI()
        {
            // Each node is looked up once. The child reward items and the tween are initialized
            // right after they are found, before SetData can reach them.
            _objPass = CommonUtility.Select(RootTransformCache, transform, NodeObjPass);
            _imgPass = _objPass.GetComponent<Image>();
            _objFirstBG = CommonUtility.Select(RootTransformCache, transform, NodeImgFirstBG);
            _objPassLevelBarBG = CommonUtility.Select(RootTransformCache, transform, NodeImgPassLevelBarBG);
            _imgBG = CommonUtility.Select(RootTransformCache, transform, NodeImgBG).GetComponent<Image>();
            _imgPassLevelBar = CommonUtility.Select(RootTransformCache, transform, NodeImgPassLevelBar).GetComponent<Image>();
            _imgPassLevelBarFirst = CommonUtility.Select(RootTransformCache, transform, NodeImgPassLevelBarFirst).GetComponent<Image>();
            _imgPassLevelBarBGActive = CommonUtility.Select(RootTransformCache, transform, NodeImgPassLevelBarBGActive).GetComponent<Image>();
            _imgPassLevelBarActive = CommonUtility.Select(RootTransformCache, transform, NodeImgPassLevelBarActive).GetComponent<Image>();
            _imgLevelIcon = CommonUtility.Select(RootTransformCache, transform, NodeImgLevelBGIcon).GetComponent<Image>();
            _txtLevelIcon = CommonUtility.Select(RootTransformCache, transform, NodeTxtLevelBGIcon).GetComponent<Text>();
            _txtLevelCount = CommonUtility.Select(RootTransformCache, transform, NodeTxtLevelCount).GetComponent<Text>();
            _objLevel = CommonUtility.Select(RootTransformCache, transform, NodeBtnLevel);
            _battlePassFreeGitItem = CommonUtility.Select(RootTransformCache, transform, NodeBtnBattlePassFreeGitItem).GetComponent<SP1PassFreeGitItem>();
            _battlePassFreeGitItem.Initialization();
            _battlePassBuyGitItemLeft = CommonUtility.Select(RootTransformCache, transform, NodeBuyGiftLeft).GetComponent<SP1PassBuyGitItem>();
            _battlePassBuyGitItemLeft.Initialization();
            _battlePassBuyGitItemRight = CommonUtility.Select(RootTransformCache, transform, NodeBuyGiftRight).GetComponent<SP1PassBuyGitItem>();
            _battlePassBuyGitItemRight.Initialization();
            // ShowLevelAward(false) is applied only to the right paid slot, once at setup; Reset
            // does not change it.
            _battlePassBuyGitItemRight.ShowLevelAward(false);
            _objPassPicAwardAll = CommonUtility.Select(RootTransformCache, transform, NodePassPicAwardAll);
            _battlePassBuyDoTween = CommonUtility.Select(RootTransformCache, transform, NodeBattlePassBuyDoTween).GetComponent<SP1PassBuyDoTween>();
            _battlePassBuyDoTween.Initialize();
            _objMaxAward = CommonUtility.Select(RootTransformCache, transform, NodeBtnMaxAward);
            _txtMaxAward = CommonUtility.Select(RootTransformCache, transform, NodeTxtTotleMaxAwardCount).GetComponent<Text>();
            
            // Wires the level button to the purchase handler and the max award button to the
            // claim-all handler; these two handlers are where this row sends requests.
            CommonUtility.Select(RootTransformCache, transform, NodeBtnLevel).GetOrAddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickLevel;
            CommonUtility.Select(RootTransformCache, transform, NodeBtnMaxAward).GetOrAddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickMaxAward;
        }

        #region 事件處理

        /// <summary>
        /// 點擊等級扣除折換
        /// </summary>
        private void OnClickLevel()
        {
            // Both values are non-zero only while SetLevelData shows the level button. The waiting
            // indicator is started before the request is sent.
            if (_passTicketID == 0 || _amount == 0) return;
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            ClientSend.Inst.PassTicketBuyExp(_passTicketID);
        }
        
        /// <summary>
        /// 點擊最大獎勵
        /// </summary>
        private void OnClickMaxAward()
        {
            // Recomputes the claimable levels at click time from the stored info and sends nothing
            // when claiming is refused. The free item's ticket id is sent together with both level
            // lists.
            if (!TryGetMaxAwardLevels(out var free,out var buy)) return;
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            ClientSend.Inst.PassticketRedeemAll(_battlePassItemInfo.FreeGitItemInfo.PassTicketID, free, buy);
        }
        
        /// <summary>
        /// 嘗試取得可領取獎勵(免費、購買)
        /// </summary>
        /// <param name="free">免費獎勵</param>
        /// <param name="buy">購買獎勵</param>
        private bool TryGetMaxAwardLevels(out RedemptionItemsList free,out RedemptionItemsList buy)
        {
            // Both lists are created before any early return, so callers always get non-null
            // lists, which are empty when the info is missing.
            free = new RedemptionItemsList();
            buy = new RedemptionItemsList();
            free.Levels = new List<int>();
            buy.Levels = new List<int>();
            var freeGitItemInfo = _battlePassItemInfo?.FreeGitItemInfo;
            var loopLevelsRedeem = _battlePassItemInfo?.LoopLevelsRedeem;
            if (freeGitItemInfo == null || loopLevelsRedeem == null) return false;
            // 購買戰通了才有購買資料
            var isBuyPassTicket = _battlePassItemInfo.BuyGitItemInfos != null && _battlePassItemInfo.BuyGitItemInfos.Any(x => x != null && x.IsLicense);
            // 檢查各等級是否有可領取的獎勵
            foreach (var levelsRedeem in loopLevelsRedeem)
            {
                // A level goes to the free list when its Free flag is false. It goes to the paid
                // list only when some paid item is licensed and its Buy flag is false. For
                // example, {Level 2, Free false, Buy true} lands only in the free list.
                if (!levelsRedeem.Free)
                {
                    // 免費等級可領取
                    free.Levels.Add(levelsRedeem.Level);
                }

                if(isBuyPassTicket && !levelsRedeem.Buy)
                {
                    // 購買等級可領取
                    buy.Levels.Add(levelsRedeem.Level);
                }
            }

            // Even with levels found, a ticket id of 0 reports failure.
            return freeGitItemInfo.PassTicketID != 0 && (free.Levels.Count > 0 || buy.Levels.Count > 0);
        }

        #endregion

        /// <summary>
        /// 設定戰通等列條
        /// </summary>
        private void SetPassLevelBar()
        {
            
            // Only called for current rows. The current level with full experience gets a half
            // bar, and every other current row gets a full one. Level 1 uses the separate first
            // bar image; other levels use the normal bar.
            if (_selfLevel == _battlePassItemInfo.CurrentLevel && _battlePassItemInfo.CurrentExp == _battlePassItemInfo.TotalExp)
            {
                if (_selfLevel == 1)
                {
                    _imgPassLevelBarFirst.fillAmount = HalfFillAmount;
                }
                else
                {
                    _imgPassLevelBar.fillAmount = HalfFillAmount;
                }
            }
            else
            {
                if (_selfLevel == 1)
                {
                    _imgPassLevelBarFirst.fillAmount = FullFillAmount;
                }
                else
                {
                    _imgPassLevelBar.fillAmount = FullFillAmount;
                }
            }
        }

        /// <summary>
        /// 設定文本顏色
        /// </summary>
        /// <param name="colorStr">顏色字串</param>
        private void SetTextColor(string colorStr = "#979797")
        {
            // An unparsable string leaves the colour unchanged; the default argument equals
            // ColorDefault.
            if (ColorUtility.TryParseHtmlString(colorStr, out var newColor))
            {
                _txtLevelIcon.color = newColor;
            }
        }

        #endregion
    }
}
