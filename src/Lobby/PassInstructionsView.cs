/*
 * Shows a two-column summary of battle pass rewards, free on one side and purchased on the other.
 * Initialization must run first: it binds child nodes, wires the confirm and tip-window buttons,
 * hooks both scroll lists' OpenTip to one shared tip window, and ends in Reset, which empties the
 * lists and hides the view. SetData then sets the titles, builds each column by summing rewards
 * across levels per prize type and target id, and plays the Character scale-in. HideCanvas closes
 * tips, scales out and invokes CloseCallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
    /// <summary>
    /// 通行證獲獎說明主畫面：顯示免費與購買兩種通行證分別的獎賞列表
    /// </summary>
    public class PassInstructionsView : MonoBehaviour
    {
        /// <summary>
        /// Child node names, each looked up under this transform through Utilities.Select during
        /// Initialization.
        /// </summary>
        private const string NodePassFreeLoopVerticalScroll = "PassFreeLoopVerticalScroll";
        private const string NodePassBuyLoopVerticalScroll = "PassBuyLoopVerticalScroll";
        private const string NodeTxtPassTitle = "txt_PassTitle";
        private const string NodeTxtTitleLeft = "txt_TitleLeft";
        private const string NodeTxtTitleRight = "txt_TitleRight";
        private const string NodeBtnPassPicAward = "btn_PassPicAward";
        private const string NodeBtnConfirm = "btn_Confirm";
        /// <summary>
        /// Keys passed to LocalizationMGR in SetData for the main title and the left and right
        /// column headers.
        /// </summary>
        private const string LocalizationKeyTitle = "32";
        private const string LocalizationKeyTitleLeft = "183";
        private const string LocalizationKeyTitleRight = "185";

        // 通行證項目浮窗
        private GameObject _objPassPicAward;
        private PassInstructionsScrollInitialize _passFreeLoopVerticalScroll;
        private PassInstructionsScrollInitialize _passBuyLoopVerticalScroll;
        private Text _txtPassTitle;
        private Text _txtTitleLeft;
        private Text _txtTitleRight;
        /// <summary>
        /// Cache handed to every Utilities.Select lookup in Initialization.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new();

        /// <summary>
        /// Fetched from this GameObject in Initialization; its CharacterScale modules drive both
        /// the show and the hide animations.
        /// </summary>
        private Character _character;
        /// <summary>隱藏主畫面時呼叫</summary>
        public Action CloseCallback;

        /// <summary>購買通行證「每月獎勵」條目顯示的圖示，於 Inspector 指定</summary>
        [SerializeField]
        private Sprite _monthlySignPerkIcon;

        /// <summary>
        /// Must run before any other public method, because Reset, SetData, ShowCanvas and
        /// HideCanvas all read fields assigned here.
        /// </summary>
        public void Initialization()
        {
            _character = GetComponent<Character>();
            _character.Initialization();

            _passFreeLoopVerticalScroll = Utilities.Select(RootTransformCache, transform, NodePassFreeLoopVerticalScroll)
                .GetOrAddComponent<PassInstructionsScrollInitialize>();
            _passBuyLoopVerticalScroll = Utilities.Select(RootTransformCache, transform, NodePassBuyLoopVerticalScroll)
                .GetOrAddComponent<PassInstructionsScrollInitialize>();
            _txtPassTitle = Utilities.Select(RootTransformCache, transform, NodeTxtPassTitle).GetOrAddComponent<Text>();
            _txtTitleLeft = Utilities.Select(RootTransformCache, transform, NodeTxtTitleLeft).GetOrAddComponent<Text>();
            _txtTitleRight = Utilities.Select(RootTransformCache, transform, NodeTxtTitleRight).GetOrAddComponent<Text>();
            Utilities.Select(RootTransformCache, transform, NodeBtnPassPicAward).GetOrAddComponent<ClickEventWithSound>().OnClickCall =
                OnPassPicAward;
            // The tip window is the btn_PassPicAward node itself, so a click anywhere on it closes
            // it through OnPassPicAward.
            _objPassPicAward = Utilities.Select(RootTransformCache, transform, NodeBtnPassPicAward);
            Utilities.Select(RootTransformCache, transform, NodeBtnConfirm).GetOrAddComponent<ClickEventWithSound>().OnClickCall
                = HideCanvas;
            _passFreeLoopVerticalScroll.Initialization();
            _passBuyLoopVerticalScroll.Initialization();
            // Both columns open the same tip window, so a tip from either list reuses one popup.
            _passFreeLoopVerticalScroll.OpenTip = OnOpenTip;
            _passBuyLoopVerticalScroll.OpenTip = OnOpenTip;
            // Reset needs the lists and the tip window assigned above, so it stays last; it runs
            // HideCanvas, which also invokes CloseCallback if one is already set.
            Reset();
        }

        /// <summary>
        /// 整理免費、購買兩份通行證的獎品列表，塞入兩個 ScrollRect 並顯示畫面
        /// </summary>
        public void SetData(List<BattlePassItemInfo> battlePassItemInfos)
        {
            _txtPassTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyTitle);
            _txtTitleLeft.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyTitleLeft);
            _txtTitleRight.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyTitleRight);
            
            // The titles are refreshed even for null input, but then both lists keep their
            // previous rows and the view is not shown.
            if (battlePassItemInfos is null)
                return;

            // Both columns read the same list: the free column uses each entry's FreeGitItemInfo,
            // the buy column walks its BuyGitItemInfos.
            SetDataFree(battlePassItemInfos);
            SetDataBuy(battlePassItemInfos);
            ShowCanvas();
        }

        /// <summary>
        /// Clears both columns with empty lists, hides the tip window and then runs the whole
        /// HideCanvas path.
        /// </summary>
        public void Reset()
        {
            _passFreeLoopVerticalScroll.SetListBank(new List<PassInstructionsItemInfo>());
            _passBuyLoopVerticalScroll.SetListBank(new List<PassInstructionsItemInfo>());
            _objPassPicAward.SetActive(false);
            HideCanvas();
        }

        public void ShowCanvas()
        {
            // Requires Initialization, since _character is assigned there; if no CharacterScale
            // module is found, nothing animates.
            CharacterScale[] characterScales = _character.FindModules<CharacterScale>();

            foreach (CharacterScale characterScale in characterScales)
            {
                characterScale.ResetModule();
                characterScale.DoScale();
            }
        }

        /// <summary>
        /// 關閉主畫面：先關閉兩邊的道具說明浮窗，再播放 Character 模組的出場動畫
        /// </summary>
        public void HideCanvas()
        {
            // Both columns' tips are cleared first, and CloseCallback runs only after DoScaleOut
            // has been called on every module.
            _passBuyLoopVerticalScroll.ResetTip();
            _passFreeLoopVerticalScroll.ResetTip();

            CharacterScale[] characterScales = _character.FindModules<CharacterScale>();
            foreach (CharacterScale characterScale in characterScales)
                characterScale.DoScaleOut();

            CloseCallback?.Invoke();
        }

        /// <summary>
        /// 關閉通行證獎勵說明浮窗
        /// </summary>
        private void OnPassPicAward()
        {
            // BattlePassEvent listeners are told the tip closed, and the window is then
            // deactivated.
            BattlePassEvent.Trigger(BattlePassType.ClosePassInstructionsTip);
            _objPassPicAward.SetActive(false);
        }

        /// <summary>
        /// 把免費通行證的獎勵疊起來（相同 PRIZE_TYPE｜TARGET_ID 相加），送進免費清單
        /// </summary>
        private void SetDataFree(List<BattlePassItemInfo> battlePassItemInfos)
        {
            // The list is created before the null check, but on null nothing is sent, so the free
            // column keeps its old rows.
            List<PassInstructionsItemInfo> data = new();
            if (battlePassItemInfos is null)
                return;

            // All three maps share the (PrizeType, TargetId) key: amounts are summed, while the
            // tip and the name keep the first value seen.
            Dictionary<(string PrizeType, string TargetId), string> tipDict = new();
            Dictionary<(string PrizeType, string TargetId), long> amountDict = new();
            Dictionary<(string PrizeType, string TargetId), string> itemNameDict = new();
            foreach (BattlePassItemInfo battlePassItemInfo in battlePassItemInfos)
            {
                // Entries with a SelfLevel of zero or below are left out of the totals.
                if (battlePassItemInfo.SelfLevel <= 0) continue;
                if (battlePassItemInfo.FreeGitItemInfo == null) continue;

                string prizeType = battlePassItemInfo.FreeGitItemInfo.ItemClass?.PRIZE_TYPE;
                // A missing TARGET_ID becomes "", so rewards with no target merge under one key
                // per prize type.
                string targetId = battlePassItemInfo.FreeGitItemInfo.ItemClass?.TARGET_ID ?? "";
                string amount = battlePassItemInfo.FreeGitItemInfo.LevelAmonut;
                int? tip = battlePassItemInfo.FreeGitItemInfo.ItemClass?.TIP_ID;
                // A null ItemClass leaves prizeType null, so this skip also guards the ITEM_NAME
                // read further down.
                if (string.IsNullOrEmpty(prizeType) || string.IsNullOrEmpty(amount)) continue;

                var key = (prizeType, targetId);
                // Example: amounts "100" and "250" for key ("Coin", "") sum to 350, shown as
                // "x350"; a non-integer amount such as "1.5" is logged and skipped.
                if (!long.TryParse(amount, out long value))
                {
                    Debug.LogWarning($"[SetDataFree] LevelAmonut 解析失敗: {amount}");
                    continue;
                }

                if (amountDict.ContainsKey(key))
                    amountDict[key] += value;
                else
                    amountDict[key] = value;

                if (!tipDict.ContainsKey(key))
                    tipDict[key] = tip.ToString();
                
                if (!itemNameDict.ContainsKey(key))
                    itemNameDict[key] = battlePassItemInfo.FreeGitItemInfo.ItemClass.ITEM_NAME;
            }

            // Builds one row per distinct key, with the icon from BattlePassItem.GetPassItemIcon
            // for that prize type and target id.
            foreach (var kv in amountDict)
            {
                var (prizeType, targetId) = kv.Key;
                Sprite sprite = BattlePassItem.GetPassItemIcon(prizeType, targetId);
                
                tipDict.TryGetValue(kv.Key, out string tip);

                itemNameDict.TryGetValue(kv.Key, out string itemName);
              
                data.Add(new PassInstructionsItemInfo
                {
                    SpriteIcon = sprite,
                    Count = FormatOverviewCount(kv.Value),
                    Tip = tip,
                    ItemName = itemName
                });
            }

            // The free column's list is replaced even when data is empty, e.g. when every level
            // has a SelfLevel of 0.
            _passFreeLoopVerticalScroll.SetListBank(data);
        }

        /// <summary>
        /// 同上但讀取 BuyGitItemInfos（購買通行證專用的加碼獎勵）
        /// </summary>
        private void SetDataBuy(List<BattlePassItemInfo> battlePassItemInfos)
        {
            // As in SetDataFree, null input returns before anything is sent, so the buy column
            // keeps its old rows.
            List<PassInstructionsItemInfo> data = new();
            if (battlePassItemInfos is null)
                return;

            Dictionary<(string PrizeType, string TargetId), string> tipDict = new();
            Dictionary<(string PrizeType, string TargetId), long> amountDict = new();
            Dictionary<(string PrizeType, string TargetId), string> itemNameDict = new();

            foreach (BattlePassItemInfo battlePassItemInfo in battlePassItemInfos)
            {
                if (battlePassItemInfo.SelfLevel <= 0) continue;
                if (battlePassItemInfo.BuyGitItemInfos == null) continue;
                // A level can hold several purchased gifts; each one is added to the same keyed
                // totals, so an item combines within one level and across levels.
                foreach (BattlePassAwardItemInfo gift in battlePassItemInfo.BuyGitItemInfos)
                {
                    // Null gifts and gifts without an ItemClass are skipped, which lets ItemClass
                    // be read directly below.
                    if (gift?.ItemClass == null) continue;

                    string prizeType = gift.ItemClass?.PRIZE_TYPE;
                    string targetId = gift.ItemClass?.TARGET_ID ?? "";
                    string amount = gift.LevelAmonut;
                    // Unlike the free path, TIP_ID is read here as a plain int.
                    int tip = gift.ItemClass.TIP_ID;

                    if (string.IsNullOrEmpty(prizeType) || string.IsNullOrEmpty(amount)) continue;

                    var key = (prizeType, targetId);
                    if (!long.TryParse(amount, out long value))
                    {
                        Debug.LogWarning($"[SetDataBuy] LevelAmonut 解析失敗: {amount}");
                        continue;
                    }

                    if (amountDict.ContainsKey(key))
                        amountDict[key] += value;
                    else
                        amountDict[key] = value;

                    if (!tipDict.ContainsKey(key))
                        tipDict[key] = tip.ToString();

                    if (!itemNameDict.ContainsKey(key))
                        itemNameDict[key] = gift.ItemClass.ITEM_NAME;
                }
            }

            foreach (var kv in amountDict)
            {
                var (prizeType, targetId) = kv.Key;
                Sprite sprite = BattlePassItem.GetPassItemIcon(prizeType, targetId);

                tipDict.TryGetValue(kv.Key, out string tip);

                itemNameDict.TryGetValue(kv.Key, out string itemName);

                data.Add(new PassInstructionsItemInfo
                {
                    SpriteIcon = sprite,
                    Count = FormatOverviewCount(kv.Value),
                    Tip = tip,
                    ItemName = itemName
                });
            }

            // The monthly sign-in row, when added, comes after all summed rewards, so it sits last
            // in the buy column.
            AddMonthlySignPerk(data);
            _passBuyLoopVerticalScroll.SetListBank(data);
        }

        /// <summary>
        /// 購買通行證之「每月獎勵」條目：簽到啟用時顯示 SIGN_MAKEUP_FREE_PASS 的數量與說明文字
        /// </summary>
        private void AddMonthlySignPerk(List<PassInstructionsItemInfo> data)
        {
            // Adds nothing when the setting is missing, sign-in is disabled, or
            // SIGN_MAKEUP_FREE_PASS is zero or less.
            SignInviteSettingClass setting = Singleton<SignInviteSettingTable>.Inst.Setting;
            if (setting == null || !setting.SIGN_ENABLE || setting.SIGN_MAKEUP_FREE_PASS <= 0)
                return;

            // This row takes the Inspector sprite and fills TipText from
            // MonthlySignDefine.PassPerk in place of Tip, with no ItemName.
            data.Add(new PassInstructionsItemInfo
            {
                SpriteIcon = _monthlySignPerkIcon,
                Count = FormatOverviewCount(setting.SIGN_MAKEUP_FREE_PASS),
                TipText = MonthlySignDefine.PassPerk(setting.SIGN_MAKEUP_FREE_PASS)
            });
        }

        /// <summary>
        /// Invariant N0 adds comma group separators and no decimals whatever the device locale, so
        /// 1234567 becomes "x1,234,567".
        /// </summary>
        private static string FormatOverviewCount(long count)
            => "x" + count.ToString("N0", CultureInfo.InvariantCulture);
        
        /// <summary>
        /// Set as OpenTip on both scroll lists in Initialization.
        /// </summary>
        private void OnOpenTip()
        {
            _objPassPicAward.SetActive(true);
        }
    }
}
