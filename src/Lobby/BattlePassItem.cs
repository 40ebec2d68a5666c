/*
 * Drives one row of a recycled battle-pass level list, which can be a title row, an ordinary level
 * row or the loop row shown past the top level. Initialization must run once before anything else:
 * it caches the child nodes and subscribes to BattlePassEvent. After that, each reuse calls
 * SetData to reset the row and store a BattlePassItemInfo, then Refresh to pick the row height and
 * draw the level badge, progress bars and rewards. The loop row counts unclaimed loop levels,
 * tints its plate, and sends a single redeem-all request. When a gift closes, OnEventTrigger marks
 * those levels claimed. Static helpers for icons, name fitting and amount formatting are shared
 * with other reward views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using PolyAndCode.UI;

namespace Lobby
{
   /// <summary>
   /// 等級道具物件
   /// </summary>
   public class BattlePassItem : MonoBehaviour, IEventListener<BattlePassEvent>, ICell
   {
      /*====== 結構 值 相關 ======*/
      #region ▶結構/值

      // 通行證進度條對應結點
      private const string NodeObjPass = "Pass";
      /// <summary>
      /// Node names here and below are looked up under this row's transform only once, in
      /// InitializeUI, and are cached in RootTransformCache.
      /// </summary>
      private const string NodeImgFirstBG = "img_FirstBG";
      private const string NodeImgPassLevelBarBG = "img_PassLevelBarBG";
      private const string NodeImgBG = "img_BG";
      private const string NodeImgPassLevelBar = "img_PassLevelBar";
      private const string NodeImgPassLevelBarFirst = "img_PassLevelBarFirst";
      private const string NodeImgPassLevelBarBGActive = "img_PassLevelBarBGActive";
      private const string NodeImgPassLevelBarActive = "img_PassLevelBarActive";
      private const string NodeImgLevelBGIcon = "img_LevelBGIcon";
      private const string NodeTxtLevelBGIcon = "txt_LevelBGIcon";
      private const string NodeTxtLV = "txt_LV";
      private const string NodeTxtLevelCount = "txt_LevelCount";
      private const string NodeBtnLevel = "btn_Level";
      // 每第 10 級的里程碑徽章
      private const int MilestoneLevelStep = 10;
      // 經驗數字簡化門檻：≥1,000,000 顯示 xX.XXM、≥1,000 顯示 xX.XXK、否則維持 x###
      private const long AmountThousand = 1000L;
      /// <summary>
      /// FormatAmount compares the parsed value against these units in descending order, so a value
      /// of 1,000,000 or more gets the M suffix and never the K suffix.
      /// </summary>
      private const long AmountMillion = 1000000L;
      // 名牌寬度扣除的左右內距
      private const float NameWidthPadding = 6f;
      // 名牌文字縮字的最小字級（按規格：最小縮至 14，不強制自動換行）
      private const int NameMinFontSize = 14;
      // 等級標籤外框：最小寬度（規格：小於 170 顯示 170）與左右留白（規格：數字寬度 + 112）
      private const float LevelTagMinWidth = 170f;
      /// <summary>
      /// FitLevelTag adds this padding to the cost text's preferred width and then raises the
      /// result to at least LevelTagMinWidth.
      /// </summary>
      private const float LevelTagPadding = 112f;

      // 通行證獎勵對應結點
      private const string NodeBtnBattlePassFreeGitItem = "btn_BattlePassFreeGitItem";
      /// <summary>
      /// The left and right paid-reward cells are filled from BuyGitItemInfos[0] and [1] by
      /// SetBuyData.
      /// </summary>
      private const string NodeBuyGiftLeft = "BuyGiftLeft";
      private const string NodeBuyGiftRight = "BuyGiftRight";
      /// <summary>
      /// This node is shown only by ShowAsTitle and hidden again by Reset.
      /// </summary>
      private const string NodePassPicAwardAll = "PassPicAwardAll";
      /// <summary>
      /// This node animates swapping between two paid rewards, and is started only when a level has
      /// two or more paid items.
      /// </summary>
      private const string NodeBattlePassBuyDoTween = "BattlePassBuyDoTween";

      // 最大獎勵相關
      private const string NodeBtnMaxAward = "btn_MaxAward";
      /// <summary>
      /// Displays the number of distinct unclaimed loop levels computed in SetMaxAward, not the raw
      /// MaxAwardCount string.
      /// </summary>
      private const string NodeTxtTotleMaxAwardCount = "txt_TotleMaxAwardCount";
      private const string NodeTxtMaxAwardTitle = "txt_MaxAwardTitle";
      /// <summary>
      /// Clicking this icon opens the item info for the free reward's prize.
      /// </summary>
      private const string NodeImgMaxAwardIcon = "img_Chest_0310"; // 最大獎勵圖示
      private const string NodeTxtLoopRule = "txt_LoopRule";          // 「每 {0} 經驗，獲得寶箱」
      private const string NodeImgLoopProgressFill = "img_LoopProgressFill"; // 經驗進度條 Fill
      private const string NodeTxtLoopExp = "txt_LoopExp";            // 本次迴圈進度「i / total」
      private const string NodeTxtChestTitle = "txt_ChestTitle";      // 含寶箱圖示的欄位名「幸運寶箱」
      private const string NodeTxtLoopReward = "txt_LoopReward";      // 「循環獎勵」
      /// <summary>
      /// Clicking this plate claims every pending loop level at once; SetLoopPlateClaimable dims it
      /// and disables the click when nothing is pending.
      /// </summary>
      private const string NodeImgLoopPlate = "img_LoopPlate";      // 「循環獎勵 x{n}」底座
      // 循環底座無可領時變暗的染色
      private static readonly Color LoopPlateDisabledTint = new Color(0.5f, 0.5f, 0.5f, 1f);
      /// <summary>
      /// Localization keys for the chest title and loop-reward label; each is passed to
      /// FallbackText.Get together with three literal strings.
      /// </summary>
      private const string LocKeyChestTitle = "8432";
      private const string LocKeyLoopReward = "8433";

      /// <summary>
      /// SetTextColor parses these hex strings; it keeps the previous color when a string fails to
      /// parse.
      /// </summary>
      private const string ColorActive = "#353535"; // 選擇後的等級文字顏色
      private const string ColorDefault = "#F2F2F2"; // 一般等級文字顏色
      private const string ColorLVActive = "#476752"; // 目前等級「LV」字樣色
      private const string ColorLVMilestone = "#7B6538"; // 里程碑—已達成「LV」字樣色
      private const string ColorLVMilestoneFuture = "#D3D9DC"; // 里程碑—未達成「LV」字樣色
      /// <summary>
      /// ApplyLevelBadgeLayout switches between these two sizes, picking the milestone size for
      /// every tenth level that has a milestone sprite.
      /// </summary>
      private const int LevelFontSize = 37; // 一般等級文字字級
      private const int LevelFontSizeMilestone = 45; // 里程碑等級文字字級
      // 等級文字「LV」相對等級編號的中心 Y 偏移（數值向上）；里程碑數字較大故需較大間距
      private const float LVOffsetY = 26f;
      private const float LVOffsetYMilestone = 33f;
      /// <summary>
      /// Image.fillAmount runs from 0 to 1, so half-filled means the bar stops mid-row at the
      /// current level's marker.
      /// </summary>
      private const float HalfFillAmount = 0.5f; // 進度條填充比例（半滿）
      private const float FullFillAmount = 1f;   // 進度條填充比例（全滿）

      // 列高（規格：列至少 282px 才能容納兩格獎勵，否則會貼到下一列）
      private const float RowHeight = 282f;
      // 可發獎勵區標題列高度（規格：固定 191px，寬度維持螢幕寬）
      private const float TitleRowHeight = 191f;
      // 達最高層後的循環列高度
      private const float LoopRowHeight = 550f;
      // 經驗進度條 Fill 橫跨寬度
      private const float LoopFillImageWidth = 575f;
      // 進度條「起點」對應的橫跨像素偏移
      private const float LoopFillStart = 14f;
      // 進度條可行進的總像素跨距
      private const float LoopFillSpan = 545f;

      /// <summary>
      /// On and off sprites are swapped by RefreshLevelBar according to _isCurrent; Reset puts back
      /// the off sprites.
      /// </summary>
      [SerializeField] private Sprite _spriteLevelIconOn; // 等級徽章選取圖示
      [SerializeField] private Sprite _spriteLevelIconOff; // 等級徽章未選取圖示
      [SerializeField] private Sprite _spriteLevelIconBgOn; // 容器選取平塊圖示
      [SerializeField] private Sprite _spriteLevelIconBgOff; // 容器未選取平塊圖示
      [SerializeField] private Sprite _spriteLevelIconMilestone; // 里程碑等級徽章圖示（每 10 級；未指定時沿用一般徽章）
      [SerializeField] private Sprite _spriteLevelIconMilestoneOff; // 里程碑未達成等級徽章圖示（未指定時沿用里程碑已達成徽章）
      /// <summary>
      /// Although it is serialized, Reset sets this to 0 and SetLevelData overwrites it from the
      /// data, so the value in the inspector is not kept after SetData.
      /// </summary>
      [SerializeField] private int _selfLevel; // 級別
      /// <summary>道具是否在背景</summary>
      private bool _isBGActive = false;
      /// <summary>是否為選選後項目</summary>
      private bool _isActive = false;
      /// <summary>是否為目前經驗值所在的道具地方</summary>
      private bool _isCurrent = false;
      /// <summary>升等花費Amount</summary>
      private int _amount = 0;
      /// <summary>升等花費票券</summary>
      private int _passTicketID = 0;
      /// <summary>每組道具資訊</summary>
      private BattlePassItemInfo _battlePassItemInfo;
      /// <summary>通行證進度條底圖</summary>
      private Image _imgPassLevelBar;
      /// <summary>通行證進度條背景</summary>
      private Image _imgPassLevelBarBGActive;
      /// <summary>通行證進度條</summary>
      private Image _imgPassLevelBarActive;
      /// <summary>通行證進度條最左側位置</summary>
      private Image _imgPassLevelBarFirst;
      /// <summary>小容器等級圖示</summary>
      private Image _imgLevelIcon;
      /// <summary>容器背景</summary>
      private Image _imgBG;
      /// <summary>容器背影</summary>
      private Image _imgPass;
      /// <summary>列高</summary>
      private LayoutElement _layoutElement;
      /// <summary>容器背影編號字</summary>
      private Text _txtLevelIcon;
      /// <summary>「LV」字樣</summary>
      private Text _txtLV;
      /// <summary>等級價錢</summary>
      private Text _txtLevelCount;
      /// <summary>通行證總最大獎勵次數</summary>
      private Text _txtMaxAward;
      /// <summary>通行證最大獎勵開啟的字幕文字</summary>
      private Text _txtMaxAwardTitle;
      /// <summary>
      /// The chest title and loop-reward label are rewritten on each SetData, since Reset does not
      /// touch them.
      /// </summary>
      private Text _txtChestTitle;
      private Text _txtLoopReward;
      /// <summary>通行證最大獎勵條件說明文字</summary>
      private Text _txtLoopRule;
      /// <summary>通行證最大獎勵經驗說明文字</summary>
      private Text _txtLoopExp;
      /// <summary>通行證最大獎勵條件說明 進度條 Fill</summary>
      private Image _imgLoopProgressFill;
      /// <summary>循環列底座（img_LoopPlate；點擊一鍵全領）</summary>
      private Image _imgLoopPlate;
      /// <summary>循環列底座點擊元件</summary>
      private ClickEventWithSound _clickLoopPlate;
      /// <summary>循環列底座縮放回饋元件</summary>
      private ButtonScaleEffect _scaleLoopPlate;
      /// <summary>循環底座/獎勵文字原始色（SetLoopPlateClaimable 依此套染色）</summary>
      private Color _colorLoopPlate;
      /// <summary>
      /// The original colors are captured once in InitializeUI before any tint, so re-enabling
      /// restores them exactly rather than compounding the halving.
      /// </summary>
      private Color _colorLoopReward;
      /// <summary>通行證進度條底圖對應結點</summary>
      private GameObject _objPassLevelBarBG;
      /// <summary>通行證等級購買提示按鈕對應結點</summary>
      private GameObject _objLevel;
      /// <summary>通行證最左方頭的圖對應結點</summary>
      private GameObject _objFirstBG;
      /// <summary>通行證主的圖對應結點</summary>
      private GameObject _objPassPicAwardAll;
      /// <summary>通行證容器對應結點</summary>
      private GameObject _objPass;
      /// <summary>通行證最大獎勵對應結點</summary>
      private GameObject _objMaxAward;
      /// <summary>通行證免費道具實裝</summary>
      private BattlePassFreeGitItem _battlePassFreeGitItem;
      /// <summary>通行證付費道左側具</summary>
      private BattlePassBuyGitItem _battlePassBuyGitItemLeft;
      /// <summary>通行證付費道右側具</summary>
      private BattlePassBuyGitItem _battlePassBuyGitItemRight;
      /// <summary>通行證付費黃框</summary>
      private BattlePassBuyDoTween _battlePassBuyDoTween;
      /// <summary>是否已初始化</summary>
      private bool _isInitialization;

      /// <summary>子結點快取</summary>
      protected readonly Dictionary<string, GameObject> RootTransformCache = new();

      /// <summary>道具圖示覆寫表（隨機技能碎片改用一般道具圖示）</summary>
      private static readonly Dictionary<string, string> PassIconOverrides = new Dictionary<string, string>
      {
         { "system_item_random_skill_shard_r", "system_item_common_r" },
         { "system_item_random_skill_shard_sr", "system_item_common_sr" },
         { "system_item_random_skill_shard_ssr", "system_item_common_ssr" }
      };

      #endregion

      /*====== MonoBehaviour 相關 ======*/
      #region ▶MonoBehaviour 相關

      /// <summary>
      /// 銷毀 物件前事件
      /// </summary>
      private void OnDestroy()
      {
         // Unsubscribing only when initialized matches the Subscribe call in InitializeUI, so a
         // row that was never initialized does not unsubscribe.
         if (_isInitialization == true)
         {
            EventMGR.UnSubscribe<BattlePassEvent>(this);
         }
      }

      #endregion

      /*====== 方法 ======*/
      #region ▶方法

      /// <summary>
      /// 初始化戰鬥通行證等級條目
      /// </summary>
      public void Initialization(LoopScrollRect parentScrollRect)
      {
         // Guards against subscribing twice and re-adding click handlers when a recycled cell is
         // initialized again.
         if (_isInitialization == true)
         {
            return;
         }

         _isInitialization = true;
         // Must run before SetData, Reset or Refresh, since those dereference the components
         // cached here.
         InitializeUI();
      }

      /// <summary>
      /// 設定 BattlePass 等級條目顯示資料（狀態/進度/獎勵）
      /// </summary>
      public void SetData(BattlePassItemInfo battlePassItemInfo)
      {
         // Resetting first clears flags, bars and rewards left over from the data this recycled
         // cell showed before.
         Reset();
         _txtChestTitle.text = FallbackText.Get(LocKeyChestTitle, "幸運寶箱", "幸运宝箱", "Lucky Chest");
         _txtLoopReward.text = FallbackText.Get(LocKeyLoopReward, "循環獎勵", "循环奖励", "Repeat Rewards");
         // With null data the row stays in its reset state and _battlePassItemInfo stays null, so
         // Refresh then uses the ordinary row height.
         if (battlePassItemInfo != null)
         {
            _battlePassItemInfo = battlePassItemInfo;
            _battlePassFreeGitItem.SetData(battlePassItemInfo.FreeGitItemInfo);
            // Order matters: SetLevelData sets _selfLevel and the current/active flags that
            // OpenFirst and Refresh read, and SetMaxAward decides whether the loop view replaces
            // the pass view.
            SetBuyData(battlePassItemInfo);
            SetLevelData(battlePassItemInfo);
            SetMaxAward(battlePassItemInfo);
         }
      }

      /// <summary>
      /// 回到初始狀態
      /// </summary>
      public void Reset()
      {
         // Each visual is returned to its default here, for example empty level text, zero fills,
         // hidden cost tag and hidden loop view, so SetData only has to switch on what applies.
         _selfLevel = 0;
         _isBGActive = false;
         _isActive = false;
         _isCurrent = false;
         _imgLevelIcon.sprite = _spriteLevelIconOff;
         _txtLevelIcon.text = "";
         _imgPassLevelBar.fillAmount = 0;
         _imgPassLevelBarActive.fillAmount = 0;
         _imgPassLevelBarBGActive.fillAmount = 0;
         _battlePassFreeGitItem.Reset();
         _battlePassBuyGitItemRight.Reset();
         _battlePassBuyGitItemRight.gameObject.SetActive(true);
         _objPassLevelBarBG.SetActive(true);
         _objLevel.SetActive(false);
         _passTicketID = 0;
         _amount = 0;
         _battlePassItemInfo = null;
         // The paid cells are cleared with SetData(null), so a level that has one or no paid items
         // shows nothing stale.
         _battlePassBuyGitItemLeft.SetData(null);
         _battlePassBuyGitItemRight.SetData(null);
         _objFirstBG.SetActive(false);
         _imgPassLevelBarFirst.fillAmount = 0;
         _objPassPicAwardAll.SetActive(false);
         _objPass.SetActive(true);
         // _imgBG starts full; RefreshBGState empties it only for rows whose level is 0 or below.
         _imgBG.fillAmount = FullFillAmount;
         _battlePassBuyDoTween.Reset();
         SetTextColor();
         _txtMaxAward.text = "0";
         _objMaxAward.SetActive(false);
         // Restores the undimmed plate and re-enables its click; SetMaxAward then dims it again if
         // nothing is claimable.
         SetLoopPlateClaimable(true);
         _imgPass.sprite = _spriteLevelIconBgOff;
      }

      /// <summary>
      /// 通行證第一個的時間軸特別設定
      /// </summary>
      public void OpenFirst()
      {
         // Needs non-null data from SetData. For example, row 5 with current level 7 gets a
         // half-filled lead-in bar, while row 5 with current level 3 keeps the 0 set by Reset.
         if (_selfLevel <= _battlePassItemInfo.CurrentLevel)
         {
            _imgPassLevelBarFirst.fillAmount = _selfLevel == 1 ? FullFillAmount : HalfFillAmount;
         }

         // Level 1 is always drawn full, whatever the current level, because the timeline starts
         // there.
         if (_selfLevel == 1)
         {
            _imgPassLevelBarFirst.fillAmount = FullFillAmount;
         }

         _objFirstBG.SetActive(true);
      }

      /// <summary>
      /// 重置通行證第一個的時間軸設定
      /// </summary>
      public void ResetFirst()
      {
         // Level 1 keeps its lead-in background, so only rows shown as first elsewhere are
         // cleared.
         if (_selfLevel == 1)
         {
            return;
         }
         _objFirstBG.SetActive(false);
         _imgPassLevelBarFirst.fillAmount = 0;
      }

      public void Refresh()
      {
         var isTitle = _battlePassItemInfo != null && _battlePassItemInfo.IsTitle;
         // Heights: a title row is 191, a loop row (non-empty MaxAwardCount) is 550, and any other
         // row is 282, applied before the content is drawn.
         ApplyRowHeight(isTitle ? TitleRowHeight : (IsLoopRow() ? LoopRowHeight : RowHeight));
         // A title row skips the level bar, background and reward refresh, because it shows only
         // the title picture.
         if (isTitle)
         {
            ShowAsTitle();
            return;
         }
         RefreshLevelBar();
         RefreshBGState();
         RefreshRewardItems();
      }

      /// <summary>
      /// 通行證禮物關閉時回寫 LoopLevelsRedeem 已領狀態，有變動時刷新循環列
      /// </summary>
      public void OnEventTrigger(BattlePassEvent events)
      {
         // Only the gift-close event is handled; every other BattlePassEvent type is ignored.
         if (events.Type != BattlePassType.CloseBattlePassGift)
         {
            return;
         }

         var loop = _battlePassItemInfo?.LoopLevelsRedeem;
         if (loop == null || loop.Count == 0)
         {
            return;
         }

         var dirty = false;
         foreach (var item in loop)
         {
            if (item == null)
            {
               continue;
            }
            // A level is marked claimed when its number appears in the event's free or buy list.
            // Already-claimed flags are never set back to false.
            if (item.Free == false && ContainsLevel(events.FreeItems, item.Level))
            {
               item.Free = true;
               dirty = true;
            }
            if (item.Buy == false && ContainsLevel(events.BuyItems, item.Level))
            {
               item.Buy = true;
               dirty = true;
            }
         }

         // Re-running SetMaxAward recounts the pending levels, updates the count text and re-tints
         // the plate only when at least one flag changed.
         if (dirty == true)
         {
            SetMaxAward(_battlePassItemInfo);
         }
      }

      private static bool ContainsLevel(RedemptionItemsList items, int level)
      {
         // A null list or null Levels counts as not containing the level.
         return items?.Levels != null && items.Levels.Contains(level);
      }

      private void ApplyRowHeight(float height)
      {
         if (_layoutElement != null)
         {
            // Sets the preferred height for the layout system and also resizes the RectTransform
            // directly, so the height changes even when no layout group drives it.
            _layoutElement.preferredHeight = height;
         }
         ((RectTransform)transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
      }

      private void SetMaxAward(BattlePassItemInfo battlePassItemInfo)
      {
         if (battlePassItemInfo == null)
         {
            return;
         }
         var info = battlePassItemInfo.FreeGitItemInfo;
         if (info == null)
         {
            return;
         }
         // 循環底座僅在有可領等級時可按
         SetLoopPlateClaimable(TryGetMaxAwardLevels(out var freeLevels, out var buyLevels));
         if (string.IsNullOrEmpty(info.MaxAwardCount) == false)
         {
            // The out lists are always allocated, even when TryGetMaxAwardLevels returns false.
            // For example, free {52} and buy {51, 52} union to {51, 52}, so the count is "2".
            var count = $"{Enumerable.Count(freeLevels.Levels.Union(buyLevels.Levels))}";
            // The loop view replaces the normal pass container for this row.
            _objPass.SetActive(false);
            _objMaxAward.SetActive(true);
            _txtMaxAward.text = count;
            SetLoopInfo(battlePassItemInfo, count);
         }
      }

      /// <summary>是否為達最高層後的循環列（由 MaxAwardCount 判斷，不依賴列索引）</summary>
      private bool IsLoopRow()
      {
         return string.IsNullOrEmpty(_battlePassItemInfo?.FreeGitItemInfo?.MaxAwardCount) == false;
      }

      /// <summary>循環列文字區：標題 / 規則說明 / 本次迴圈進度 i / total / 進度條 / 循環獎勵 xn</summary>
      private void SetLoopInfo(BattlePassItemInfo info, string loopCount)
      {
         // TotalExp is used as the experience needed per loop chest.
         var perLoop = info.TotalExp;
         // 超過最高層時才顯示本次迴圈經驗，否則為 0
         var loopExp = info.CurrentLevel > info.MaxLevel ? Mathf.Clamp(info.CurrentExp, 0, perLoop) : 0;
         _txtMaxAwardTitle.text = string.Format(
            FallbackText.Get(string.Empty, "{0} 層之後，獎勵繼續！", "{0} 层之后，奖励继续！", "More rewards after Lv.{0}!"),
            info.MaxLevel);
         _txtLoopRule.text = string.Format(
            FallbackText.Get(string.Empty, "每累積 {0} 經驗，可獲得幸運寶箱", "每累积 {0} 经验，可获得幸运宝箱", "Earn a Lucky Chest for every {0} XP"),
            perLoop);
         _txtLoopExp.text = $"{loopExp} / {perLoop}";
         // A perLoop of 0 or less gives a progress of 0, which avoids dividing by zero and hides
         // the fill.
         var progress = perLoop > 0 ? (float)loopExp / perLoop : 0f;
         _imgLoopProgressFill.gameObject.SetActive(progress > 0);
         // Maps progress onto the drawn track. For example, 250/1000 gives (14 + 545 × 0.25) / 575
         // ≈ 0.261, and full progress gives 559/575 ≈ 0.972.
         _imgLoopProgressFill.fillAmount = (LoopFillStart + LoopFillSpan * progress) / LoopFillImageWidth;
         _txtLoopReward.text = FallbackText.Get(LocKeyLoopReward, "循環獎勵", "循环奖励", "Repeat Rewards") + " x" + loopCount;
      }

      /// <summary>
      /// 設定付費獎勵資料
      /// </summary>
      private void SetBuyData(BattlePassItemInfo battlePassItemInfo)
      {
         // The swap animation flag is cleared first, so a recycled row with fewer than two paid
         // items does not keep animating.
         _battlePassBuyDoTween.IsRunning = false;
         if (battlePassItemInfo.BuyGitItemInfos == null)
         {
            return;
         }

         // Only the first two paid items are shown. With two or more, the left/right swap
         // animation starts for this level.
         if (battlePassItemInfo.BuyGitItemInfos.Count >= 2)
         {
            _battlePassBuyGitItemLeft.SetData(battlePassItemInfo.BuyGitItemInfos[0]);
            _battlePassBuyGitItemRight.SetData(battlePassItemInfo.BuyGitItemInfos[1]);
            _battlePassBuyDoTween.SelfLevel = battlePassItemInfo.SelfLevel;
            _battlePassBuyDoTween.IsRunning = true;
            _battlePassBuyDoTween.StartLoopSwap();
         }
         else if (battlePassItemInfo.BuyGitItemInfos.Count == 1)
         {
            // With exactly one paid item the right cell is emptied; with zero items both cells
            // stay as Reset left them.
            _battlePassBuyGitItemLeft.SetData(battlePassItemInfo.BuyGitItemInfos[0]);
            _battlePassBuyGitItemRight.SetData(null);
         }
      }

      /// <summary>
      /// 設定等級資料
      /// </summary>
      private void SetLevelData(BattlePassItemInfo battlePassItemInfo)
      {
         _selfLevel = battlePassItemInfo.SelfLevel;
         // Level 1 always counts as reached, so its badge and bar start lit even at current level
         // 0.
         if (battlePassItemInfo.SelfLevel == 1)
         {
            _isCurrent = true;
         }
         else
         {
            _isCurrent = battlePassItemInfo.SelfLevel <= battlePassItemInfo.CurrentLevel;
         }
         // _isBGActive is false for levels 0 and below; RefreshBGState then clears every bar on
         // the row.
         _isBGActive = battlePassItemInfo.SelfLevel > 0;
         _isActive = battlePassItemInfo.SelfLevel < battlePassItemInfo.CurrentLevel && battlePassItemInfo.SelfLevel < battlePassItemInfo.TotalLevel;
         // levelMax is the next level to buy, capped at MaxLevel. For example, current 4 with max
         // 50 gives 5, and current 50 with max 50 gives 50.
         var levelMax = battlePassItemInfo.CurrentLevel < battlePassItemInfo.MaxLevel ? battlePassItemInfo.CurrentLevel + 1 : battlePassItemInfo.CurrentLevel;
         // The buy-experience tag appears only on that row while experience is short. For example,
         // 300 of 500 sets _amount to 200 and shows GetLevelUpCost(200).
         if (_selfLevel == levelMax && battlePassItemInfo.CurrentExp < battlePassItemInfo.CurrentLevelNeedExp)
         {
            _amount = battlePassItemInfo.CurrentLevelNeedExp - battlePassItemInfo.CurrentExp;
            _passTicketID = battlePassItemInfo.PassTicketID;
            _txtLevelCount.text = $"{battlePassItemInfo.GetLevelUpCost(_amount)}";
            _objLevel.SetActive(true);
            // Resizing has to follow the text update, because FitLevelTag reads the cost text's
            // preferred width.
            FitLevelTag();
         }
      }

      /// <summary>
      /// 顯示為標題列
      /// </summary>
      private void ShowAsTitle()
      {
         _objPass.SetActive(false);
         _objPassPicAwardAll.SetActive(true);
      }

      /// <summary>
      /// 通行證等級列
      /// </summary>
      private void RefreshLevelBar()
      {
         // Levels below zero show no number. isEnd compares nullable ints, so it is false when no
         // data is set.
         var isNotLevel = _selfLevel < 0;
         var isEnd = _battlePassItemInfo?.CurrentLevel > _battlePassItemInfo?.TotalLevel;

         if (_isCurrent == true)
         {
            if (isNotLevel == true)
            {
               _txtLevelIcon.text = "";
               // A negative-level row gets the lit look only after the current level has passed
               // TotalLevel.
               if (isEnd == true)
               {
                  SetPassLevelBar();
                  _imgLevelIcon.sprite = _spriteLevelIconOn;
                  _imgPass.sprite = _spriteLevelIconBgOn;
                  SetTextColor(ColorActive);
               }
            }
            else
            {
               SetPassLevelBar();
               _imgLevelIcon.sprite = _spriteLevelIconOn;
               _imgPass.sprite = _spriteLevelIconBgOn;
               _txtLevelIcon.text = _selfLevel.ToString();
               SetTextColor(ColorActive);
            }
         }
         else
         {
            _imgPass.sprite = _spriteLevelIconBgOff;
            SetTextColor(ColorDefault);
            _txtLevelIcon.text = _selfLevel.ToString();
         }

         // 每 10 級里程碑徽章：已達成用里程碑圖示，未達成用未達成圖示（未指定時沿用已達成圖示）
         var isMilestone = _selfLevel > 0 && _selfLevel % MilestoneLevelStep == 0 && _spriteLevelIconMilestone != null;
         if (isMilestone == true)
         {
            // Without an unreached milestone sprite, the reached sprite and colors are used even
            // for future milestones.
            var reached = _isCurrent || _spriteLevelIconMilestoneOff == null;
            _imgLevelIcon.sprite = reached ? _spriteLevelIconMilestone : _spriteLevelIconMilestoneOff;
            if (reached == true)
            {
               SetTextColor(ColorActive, ColorLVMilestone);
            }
            else
            {
               SetTextColor(ColorDefault, ColorLVMilestoneFuture);
            }
         }
         // Native size is reapplied after each sprite change, because milestone badges are larger
         // than ordinary ones.
         _imgLevelIcon.SetNativeSize();
         ApplyLevelBadgeLayout(isMilestone);
      }

      /// <summary>里程碑徽章較大：放大等級數字並調整「LV」字樣位置；無數字時隱藏「LV」</summary>
      private void ApplyLevelBadgeLayout(bool isMilestone)
      {
         _txtLevelIcon.fontSize = isMilestone ? LevelFontSizeMilestone : LevelFontSize;
         _txtLV.rectTransform.anchoredPosition = new Vector2(0f, isMilestone ? LVOffsetYMilestone : LVOffsetY);
         // "LV" is hidden whenever the number text is empty, for example on negative levels or
         // right after Reset.
         _txtLV.gameObject.SetActive(!string.IsNullOrEmpty(_txtLevelIcon.text));
      }

      /// <summary>
      /// 通行證底對應的進度條刷新狀態
      /// </summary>
      private void RefreshBGState()
      {
         // Rows at level 0 or below have all bar fills and the background fill zeroed; other rows
         // get a full background bar.
         if (_isBGActive == true)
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

         if (_isActive == true && _selfLevel <= _battlePassItemInfo.CurrentLevel)
         {
            _imgPassLevelBarActive.fillAmount = FullFillAmount;
         }
      }

      /// <summary>
      /// 礼物刷新狀態
      /// </summary>
      private void RefreshRewardItems()
      {
         // Each reward cell refreshes itself from the data given to it in SetData.
         _battlePassFreeGitItem.Refresh();
         _battlePassBuyGitItemLeft.Refresh();
         _battlePassBuyGitItemRight.Refresh();
      }

      #endregion

      /*====== 按鈕事件 相關 ======*/
      #region ▶按鈕事件 相關

      /// <summary>
      /// 初始化結點位置
      /// </summary>
      private void InitializeUI()
      {
         // Each lookup goes by node name under this transform through the cache; this row's
         // component fields start null until this runs.
         _objPass = Utilities.Select(RootTransformCache, transform, NodeObjPass);
         _imgPass = _objPass.GetComponent<Image>();
         _layoutElement = GetComponent<LayoutElement>();
         _objFirstBG = Utilities.Select(RootTransformCache, transform, NodeImgFirstBG);
         _objPassLevelBarBG = Utilities.Select(RootTransformCache, transform, NodeImgPassLevelBarBG);
         _imgBG = Utilities.Select(RootTransformCache, transform, NodeImgBG).GetComponent<Image>();
         _imgPassLevelBar = Utilities.Select(RootTransformCache, transform, NodeImgPassLevelBar).GetComponent<Image>();
         _imgPassLevelBarFirst = Utilities.Select(RootTransformCache, transform, NodeImgPassLevelBarFirst).GetComponent<Image>();
         _imgPassLevelBarBGActive = Utilities.Select(RootTransformCache, transform, NodeImgPassLevelBarBGActive).GetComponent<Image>();
         _imgPassLevelBarActive = Utilities.Select(RootTransformCache, transform, NodeImgPassLevelBarActive).GetComponent<Image>();
         _imgLevelIcon = Utilities.Select(RootTransformCache, transform, NodeImgLevelBGIcon).GetComponent<Image>();
         _txtLevelIcon = Utilities.Select(RootTransformCache, transform, NodeTxtLevelBGIcon).GetComponent<Text>();
         _txtLV = Utilities.Select(RootTransformCache, transform, NodeTxtLV).GetComponent<Text>();
         _txtLevelCount = Utilities.Select(RootTransformCache, transform, NodeTxtLevelCount).GetComponent<Text>();
         _txtMaxAwardTitle = Utilities.Select(RootTransformCache, transform, NodeTxtMaxAwardTitle).GetComponent<Text>();
         _txtChestTitle = Utilities.Select(RootTransformCache, transform, NodeTxtChestTitle).GetComponent<Text>();
         _txtLoopReward = Utilities.Select(RootTransformCache, transform, NodeTxtLoopReward).GetComponent<Text>();
         _txtLoopRule = Utilities.Select(RootTransformCache, transform, NodeTxtLoopRule).GetComponent<Text>();
         _txtLoopExp = Utilities.Select(RootTransformCache, transform, NodeTxtLoopExp).GetComponent<Text>();
         _imgLoopProgressFill = Utilities.Select(RootTransformCache, transform, NodeImgLoopProgressFill).GetComponent<Image>();
         _objLevel = Utilities.Select(RootTransformCache, transform, NodeBtnLevel);
         _battlePassFreeGitItem = Utilities.Select(RootTransformCache, transform, NodeBtnBattlePassFreeGitItem).GetComponent<BattlePassFreeGitItem>();
         // Child reward cells are initialized here once, so later SetData and Reset calls can rely
         // on their own cached nodes.
         _battlePassFreeGitItem.Initialization();
         _battlePassBuyGitItemLeft = Utilities.Select(RootTransformCache, transform, NodeBuyGiftLeft).GetComponent<BattlePassBuyGitItem>();
         _battlePassBuyGitItemLeft.Initialization();
         _battlePassBuyGitItemRight = Utilities.Select(RootTransformCache, transform, NodeBuyGiftRight).GetComponent<BattlePassBuyGitItem>();
         _battlePassBuyGitItemRight.Initialization();
         // The right paid cell always hides its level award label.
         _battlePassBuyGitItemRight.ShowLevelAward(false);
         _objPassPicAwardAll = Utilities.Select(RootTransformCache, transform, NodePassPicAwardAll);
         _battlePassBuyDoTween = Utilities.Select(RootTransformCache, transform, NodeBattlePassBuyDoTween).GetComponent<BattlePassBuyDoTween>();
         _battlePassBuyDoTween.Initialize();
         _objMaxAward = Utilities.Select(RootTransformCache, transform, NodeBtnMaxAward);
         _txtMaxAward = Utilities.Select(RootTransformCache, transform, NodeTxtTotleMaxAwardCount).GetComponent<Text>();
         Utilities.Select(RootTransformCache, transform, NodeBtnLevel).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickLevel;
         var loopPlateGo = Utilities.Select(RootTransformCache, transform, NodeImgLoopPlate);
         _imgLoopPlate = loopPlateGo.GetComponent<Image>();
         // The colors are captured before the first Reset tints them, because
         // SetLoopPlateClaimable multiplies from these values.
         _colorLoopPlate = _imgLoopPlate.color;
         _colorLoopReward = _txtLoopReward.color;
         _scaleLoopPlate = loopPlateGo.GetComponent<ButtonScaleEffect>();
         _clickLoopPlate = loopPlateGo.GetOrAddComponent<ClickEventWithSound>();
         _clickLoopPlate.OnClickCall = OnClickMaxAward;
         // Subscribing after all nodes are cached ensures OnEventTrigger never sees null
         // components; OnDestroy undoes it.
         EventMGR.Subscribe<BattlePassEvent>(this);
         Utilities.Select(RootTransformCache, transform, NodeImgMaxAwardIcon).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickMaxAwardIcon;
      }

      /// <summary>
      /// 點擊等級提示按鈕
      /// </summary>
      private void OnClickLevel()
      {
         // Both values are set only by SetLevelData on the row showing the buy-experience tag, so
         // clicks on other rows do nothing.
         if (_passTicketID == 0 || _amount == 0)
         {
            return;
         }
         BattlePassEvent.Trigger(BattlePassType.OpenLevelBuyExp, null, null, null);
      }

      /// <summary>
      /// 點擊最大獎勵圖示
      /// </summary>
      private void OnClickMaxAwardIcon()
      {
         var info = _battlePassItemInfo?.FreeGitItemInfo;
         if (info == null)
         {
            return;
         }
         // Missing prize info or item class falls back to prize ID 0 and a null name.
         Singleton<BaseCreate>.Inst.ShowItemInfo(info.PrizeInfo?.PRIZE_ID ?? 0, info.ItemClass?.ITEM_NAME);
      }

      /// <summary>
      /// 迴圈獎勵列（img_LoopPlate）點擊：一鍵領取所有未領的循環獎勵等級（免費與已購付費）
      /// </summary>
      private void OnClickMaxAward()
      {
         // 無可領等級時不處理
         if (TryGetMaxAwardLevels(out var freeLevels, out var buyLevels) == false)
         {
            return;
         }
         // The waiting indicator is started before the request; the redeem call gets the ticket ID
         // and both level lists.
         WaitingEvent.Trigger(WaitingEventType.StartWaiting, true);
         Singleton<ClientSend>.Inst.PassticketRedeemAll(_battlePassItemInfo.FreeGitItemInfo.PassTicketID, freeLevels, buyLevels);
      }

      /// <summary>
      /// 計算一鍵領取的循環獎勵待領等級：免費未領者一律列入；付費未領者僅在已購買付費通行證時列入。
      /// 有通行證 ID 且至少一個待領等級時回傳 true
      /// </summary>
      private bool TryGetMaxAwardLevels(out RedemptionItemsList free, out RedemptionItemsList buy)
      {
         // Both lists are created before any early return, so callers can always read Levels.
         free = new RedemptionItemsList();
         buy = new RedemptionItemsList();
         free.Levels = new List<int>();
         buy.Levels = new List<int>();
         var info = _battlePassItemInfo?.FreeGitItemInfo;
         var loop = _battlePassItemInfo?.LoopLevelsRedeem;
         if (info == null || loop == null)
         {
            return false;
         }
         // Paid levels count only when some paid item has IsLicense set. Without one, a loop item
         // with Buy false still adds nothing to the buy list.
         var hasPaidTicket = _battlePassItemInfo.BuyGitItemInfos != null && _battlePassItemInfo.BuyGitItemInfos.Any(b => b != null && b.IsLicense); // 已購買付費通行證才列入付費等級
         foreach (var item in loop)
         {
            if (item.Free == false)
            {
               free.Levels.Add(item.Level);
            }
            if (hasPaidTicket == true && item.Buy == false)
            {
               buy.Levels.Add(item.Level);
            }
         }
         // Pending levels without a ticket ID still return false. For example, free [52] with
         // PassTicketID 0 leaves the plate dimmed.
         return info.PassTicketID != 0 && (free.Levels.Count > 0 || buy.Levels.Count > 0);
      }

      /// <summary>
      /// 依是否有可領循環獎勵切換底座與文字的染色、點擊及縮放回饋
      /// </summary>
      private void SetLoopPlateClaimable(bool claimable)
      {
         // Multiplying by the tint halves RGB and keeps alpha, so (1, 0.8, 0.6, 1) becomes (0.5,
         // 0.4, 0.3, 1).
         _imgLoopPlate.color = claimable ? _colorLoopPlate : _colorLoopPlate * LoopPlateDisabledTint;
         _txtLoopReward.color = claimable ? _colorLoopReward : _colorLoopReward * LoopPlateDisabledTint;
         // Turning off the click component stops OnClickMaxAward from firing while nothing is
         // claimable.
         _clickLoopPlate.enabled = claimable;
         // 無縮放元件時略過
         if (_scaleLoopPlate != null)
         {
            // The scale effect is optional on the plate, and is toggled with the click.
            _scaleLoopPlate.isInteractable = claimable;
         }
      }

      /// <summary>
      /// 設定通行證進度條填充
      /// </summary>
      private void SetPassLevelBar()
      {
         // 如果當下等級就是自己本身, 而且該等級的經驗就是該等級的總經驗
         if (_selfLevel == _battlePassItemInfo.CurrentLevel && _battlePassItemInfo.CurrentExp == _battlePassItemInfo.TotalExp)
         {
            // 第一塊道具進度條處理
            if (_selfLevel == 1)
            {
               // The row at the current level with CurrentExp equal to TotalExp is half filled, so
               // the bar ends at its marker; level 1 uses its own lead-in bar.
               _imgPassLevelBarFirst.fillAmount = HalfFillAmount;
            }
            else
            {
               _imgPassLevelBar.fillAmount = HalfFillAmount;
            }
         }
         else // 當下等級不是那個經驗所在位置
         {
            // 第一塊道具進度條處理
            if (_selfLevel == 1)
            {
               // Every other reached row is filled completely.
               _imgPassLevelBarFirst.fillAmount = FullFillAmount;
            }
            else
            {
               _imgPassLevelBar.fillAmount = FullFillAmount;
            }
         }
      }

      /// <summary>
      /// 由 type/targetID 取得通行證道具圖示（套用覆寫表）
      /// </summary>
      public static Sprite GetPassItemIcon(string prizeType, string targetID)
      {
         // A missing table entry or empty icon name results in a null sprite.
         return GetPassIcon(Singleton<ItemTable>.Inst.FindDataByType(prizeType, targetID)?.ICON);
      }

      /// <summary>
      /// 由 PrizeID 取得通行證道具圖示（套用覆寫表）
      /// </summary>
      public static Sprite GetPassPrizeIcon(int prizeID)
      {
         return GetPassIcon(Singleton<PrizeTable>.Inst.FindDataByID(prizeID)?.ICON_ID);
      }

      /// <summary>
      /// 通行證道具圖示：
      /// ・道具有皮膚者 → 顯示道具（皮膚）圖示
      /// ・無道具但獎勵為單一皮膚者 → 顯示獎勵圖示
      /// ・其餘 → 先取消進行中的圖示載入（避免回收格被舊載入覆寫），再顯示 passIcon
      /// </summary>
      public static void ApplyPassIcon(Image img, Sprite passIcon, ItemClass itemClass, PrizeInfo prizeInfo = null)
      {
         if (img == null)
         {
            return;
         }

         if (itemClass != null)
         {
            // Skin items use the resource service's own icon loader instead of passIcon.
            if (ResourceService.TryGetSkinID(itemClass.PRIZE_TYPE, itemClass.TARGET_ID, out _))
            {
               Singleton<ResourceService>.Inst.SetItemIcon(img, itemClass);
               return;
            }
         }
         else if (prizeInfo != null && ResourceService.FindSingleSkinID(prizeInfo.PRIZE_SETTING) > 0)
         {
            Singleton<ResourceService>.Inst.SetPrizeIcon(img, prizeInfo.PRIZE_ID);
            return;
         }

         // The pending load is cancelled before the sprite is assigned, so an earlier load on this
         // recycled image cannot overwrite passIcon later.
         Singleton<ResourceService>.Inst.CancelItemIcon(img);
         img.sprite = passIcon;
      }

      /// <summary>
      /// 將通行證獎勵項目圖示套到 Image；規格見 ApplyPassIcon（皮膚優先）
      /// </summary>
      public static void ApplyPassIcon(Image img, BattlePassAwardItemInfo info)
      {
         // Null info passes null everywhere, so the image gets a null sprite after any pending
         // load is cancelled.
         ApplyPassIcon(img, info?.SpriteLevelIcon, info?.ItemClass, info?.PrizeInfo);
      }

      /// <summary>
      /// 依覆寫表取得道具圖示
      /// </summary>
      private static Sprite GetPassIcon(string icon)
      {
         if (string.IsNullOrEmpty(icon) == true)
         {
            return null;
         }
         // Random skill-shard icons are replaced with the common icon of the same rarity; any
         // other name is loaded as is.
         return Singleton<ResourceService>.Inst.GetItem(PassIconOverrides.TryGetValue(icon, out var visual) ? visual : icon);
      }

      /// <summary>
      /// 名牌文字：有多寬寫多寬；超出則「縮字」至不超過外框（規格：最小縮至 14，不強制自動換行）
      /// </summary>
      public static void SetFitName(Text text, string value, int maxSize)
      {
         if (text == null)
         {
            return;
         }
         // The usable width is the text rect minus 6, measured at call time, so the rect must
         // already have its final width.
         var width = text.rectTransform.rect.width - NameWidthPadding;
         // The minimum size never exceeds maxSize; for example, a maxSize of 12 gives a minimum of
         // 12.
         LegacyTextSingleLine.Set(text, value, maxSize, Mathf.Min(NameMinFontSize, maxSize), width);
      }

      /// <summary>
      /// 經驗提示數字簡化顯示：≥1,000,000 → xX.XXM、≥1,000 → xX.XXK
      /// 小數兩位無條件捨去（例 9.999K → 9.99）；<1,000 → x###；非數字原樣
      /// </summary>
      public static string FormatAmount(string raw)
      {
         // Non-numeric input, including null or an empty string, is returned unchanged.
         if (long.TryParse(raw, out var amount) == false)
         {
            return raw;
         }
         if (amount >= AmountMillion)
         {
            // For example, 1,234,567 becomes 123.4567, which is floored to 1.23 and shown as
            // "x1.23M".
            return "x" + FloorAmount(amount, AmountMillion) + "M";
         }
         if (amount >= AmountThousand)
         {
            return "x" + FloorAmount(amount, AmountThousand) + "K";
         }
         // Values below 1,000, negatives included, are shown whole, for example "x999" or
         // "x-5000".
         return $"x{amount}";
      }

      /// <summary>整數除以單位、保留兩位小數「無條件捨去」（9.9985 → 9.99）</summary>
      private static string FloorAmount(long value, long unit)
      {
         // Decimal math avoids float rounding. "0.##" drops trailing zeros, so 1,000 gives "1" and
         // 9,999 gives "9.99".
         return (Math.Floor(value * 100m / unit) / 100m).ToString("0.##", CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// 等級標籤外框寬度：有多寬寫多寬，但文字較短時撐到最小寬度 170
      /// </summary>
      private void FitLevelTag()
      {
         // For example, a text width of 40 gives 152, raised to 170, while a width of 80 gives
         // 192.
         var width = Mathf.Max(LevelTagMinWidth, _txtLevelCount.preferredWidth + LevelTagPadding);
         ((RectTransform)_objLevel.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
      }

      /// <summary>
      /// 設定等級數字與「LV」字樣顏色
      /// </summary>
      private void SetTextColor(string colorStr = ColorDefault, string lvColorStr = null)
      {
         // With no LV color given, the active number color pairs with the green LV color, and any
         // other color is reused for LV; so Reset's call makes both #F2F2F2.
         lvColorStr ??= colorStr == ColorActive ? ColorLVActive : colorStr;
         if (ColorUtility.TryParseHtmlString(colorStr, out var color) == true)
         {
            _txtLevelIcon.color = color;
         }
         if (ColorUtility.TryParseHtmlString(lvColorStr, out var lvColor) == true)
         {
            _txtLV.color = lvColor;
         }
      }

      #endregion
   }
}
