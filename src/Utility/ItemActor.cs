/*
 * Drives one reward or item cell: the Set methods look up table data, load the icon, pick the
 * rarity frame, localize the name and write a count, then activate the cell. Initialized snapshots
 * the default look and hooks the button once. ResetForReuse restores that snapshot and bumps a
 * version number, so an icon load still in flight for the old contents is dropped. OnClick passes
 * on whatever the last Set call stored, and a _prizeID of zero means the details lookup goes by
 * item name instead.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using UnityEngine.U2D;
using Utility.Event;
using Utility.Singleton;
using Utility.Localization;
using Utility.Extensions;
using Utility.UI;
using System;
using System.Text.RegularExpressions;

namespace Utility
{
    public class ItemActor : MonoBehaviour
    {
        /// <summary>
        /// With the anchors and pivot on the bottom-right corner, this puts the count 22 units left
        /// of and 16 units above that corner.
        /// </summary>
        private static readonly Vector2 RewardCountOffset = new Vector2(-22f, 16f);
        private static readonly Vector2 RewardCountSize = new Vector2(170f, 44f);

        public Action<int, int> actionPrize;
        public Action<int, string> actionItem;

        [SerializeField]
        private SpriteAtlas _showSpriteAtlas;
        [SerializeField]
        private Image _imgItem;
        [SerializeField]
        private Image _imgBg;
        [SerializeField]
        private Text _txtCount;
        [SerializeField]
        private Button _btnClick;
        [SerializeField]
        private Text _txtName;
        private bool _isInitialized = false;

        /// <summary>
        /// Nonzero after SetAwardInfo or SetPrizeInfo; SetItemInfo and ResetForReuse set it to 0,
        /// which makes OnClick send _itemName instead.
        /// </summary>
        private int _prizeID;
        private string _itemName;

        /// <summary>
        /// 回收後預設外觀（道具圖、尺寸與底框）；於首次 Initialized() 或 ResetForReuse() 時快照。
        /// </summary>
        private bool _hasDefaults;
        private Sprite _defaultItemSprite;
        private Vector2 _defaultItemSize;
        private Sprite _defaultBgSprite;

        /// <summary>
        /// 回收時遞增，避免慢速載入的圖示回調蓋掉新格。
        /// </summary>
        private int _iconVersion;

        public int Index { get; set; }

        private const string CountPrefix = "x";
        /// <summary>
        /// SSR skill icons use 241 by 225; other rarities multiply both by 1.3, giving about 313.3
        /// by 292.5.
        /// </summary>
        private const float SkillIconSizeSSR = 241f;
        private const float SkillIconHeightSSR = 225f;
        private const float SkillIconNonSsrScale = 1.3f;
        private const float NormalIconSize = 153f;

        /// <summary>依稀有度使用的底框圖名稱。</summary>
        private const string SpriteBoxSsr = "system_item_box_ssr";
        private const string SpriteBoxSr = "system_item_box_sr";
        private const string SpriteBoxR = "system_item_box_r";
        private const string SpriteBoxN = "system_item_box_n";

        /// <summary>
        /// 初始化
        /// </summary>
        public void Initialized()
        {
            // Runs first so the first call records the prefab's untouched sprites and size; later
            // calls leave the snapshot alone.
            CaptureDefaults();

            // The flag keeps repeat calls from adding the click listener a second time.
            if (_btnClick != null && !_isInitialized)
            {
                _isInitialized = true;
                _btnClick.onClick.AddListener(OnClick);
            }
        }

        /// <summary>
        /// 設定商品資訊
        /// </summary>
        /// <param name="id">PrizeTable ID</param>
        /// <param name="count">數量</param>
        public void SetAwardInfo(int id, int count)
        {
            _prizeID = id;

            // The count is shown unabbreviated, e.g. 1500 becomes x1500.
            _txtCount.text = $"{CountPrefix}{count}";

            gameObject.SetActive(true);
        }

        /// <summary>
        /// 設定獎品顯示資訊（圖示、名稱與縮寫數量）
        /// </summary>
        /// <param name="prizeID">獎品 ID（用於點擊時顯示 ItemInfo）</param>
        /// <param name="prizeType">道具類型</param>
        /// <param name="targetID">目標 ID</param>
        /// <param name="count">原始數量</param>
        public void SetPrizeInfo(int prizeID, string prizeType, string targetID, long count)
        {
            _prizeID = prizeID;

            // The icon comes from the prize id alone; type and target id only appear in the
            // warning below.
            ResourceService.Inst.SetPrizeIcon(_imgItem, prizeID);

            // 獎品名稱：有資料才設 SetName
            PrizeInfo cfg = PrizeTable.Inst.FindDataByID(prizeID);
            if (cfg != null)
            {
                SetName(cfg.NAME_ID.ToString());
            }
            else
            {
                Debug.LogWarning($"[ItemActor] PrizeTable 查無 PrizeID={prizeID}（PrizeType={prizeType}, TargetID={targetID}）");
                // Clears the name so a reused cell does not keep the previous prize's name.
                if (_txtName != null)
                    _txtName.text = string.Empty;
            }

            _txtCount.text = $"x{CurrencyConverter.Inst.FormatAbbreviation(count)}";

            gameObject.SetActive(true);
        }

        /// <summary>切換名稱顯示。</summary>
        public void ShowName(bool visible)
        {
            if (_txtName != null) _txtName.gameObject.SetActive(visible);
        }

        /// <summary>套用獎勵格的數量樣式（靠右下對齊）。</summary>
        public void UseRewardCountStyle()
        {
            if (_txtCount == null) return;
            RectTransform rect = _txtCount.rectTransform;
            // Vector2.right is (1, 0), so anchors and pivot sit on the bottom-right corner of the
            // parent.
            rect.anchorMin = Vector2.right;
            rect.anchorMax = Vector2.right;
            rect.pivot = Vector2.right;
            rect.anchoredPosition = RewardCountOffset;
            rect.sizeDelta = RewardCountSize;
            _txtCount.alignment = TextAnchor.MiddleRight;
        }

        /// <summary>
        /// 設定道具資訊
        /// </summary>
        /// <param name="itemName">道具名</param>
        /// <param name="prizeType">道具類型</param>
        /// <param name="targetID">目標 ID</param>
        /// <param name="count">數量</param>
        public void SetItemInfo(string itemName = null, string prizeType = null, string targetID = null, long count = 0)
        {
            _prizeID = 0;
            _itemName = itemName;

            ItemClass itemClass = new ItemClass();
            // A given name takes priority; only without one is the item found by prize type and
            // target id.
            if (itemName != null)
            {
                itemClass = ItemTable.Inst.FindDataByName(itemName);
            }
            else
            {
                itemClass = ItemTable.Inst.FindDataByType(prizeType, targetID);
            }
            if (itemClass != null)
            {
                if (itemClass.PRIZE_TYPE == "SkillCurrency")
                {
                    ResourceService.Inst.CancelItemIcon(_imgItem);
                    // Captures the current version; ResetForReuse increments the field, so a
                    // callback arriving after a recycle sees a mismatch and leaves the sprite
                    // alone.
                    int iconVersion = _iconVersion;
                    ResourceService.Inst.GetSkillIconByType(itemClass.PRIZE_TYPE, itemClass.TARGET_ID, (sprite) =>
                    {
                        // this == null is Unity's check for a destroyed component, so a late
                        // callback after destruction does nothing.
                        if (this == null || iconVersion != _iconVersion)
                            return;
                        _imgItem.sprite = sprite;
                    });

                    // The part before the first dash is the skill id, e.g. a TARGET_ID of "12-3"
                    // looks up skill 12.
                    string[] data = itemClass.TARGET_ID.Split("-");
                    SkillClass skillClass = SkillTable.Inst.FindDataByID(int.Parse(data[0]));
                    if (skillClass != null)
                    {
                        // Any rarity containing SSR gets 241 by 225; all others get the 1.3x size.
                        if (skillClass.RARITY.Contains("SSR"))
                        {
                            _imgItem.GetComponent<RectTransform>().sizeDelta = new Vector2(SkillIconSizeSSR, SkillIconHeightSSR);
                        }
                        else
                        {
                            _imgItem.GetComponent<RectTransform>().sizeDelta = new Vector2(SkillIconSizeSSR * SkillIconNonSsrScale, SkillIconHeightSSR * SkillIconNonSsrScale);
                        }
                    }
                }
                else
                {
                    ResourceService.Inst.SetItemIcon(_imgItem, itemClass.PRIZE_TYPE, itemClass.TARGET_ID);
                    _imgItem.GetComponent<RectTransform>().sizeDelta = new Vector2(NormalIconSize, NormalIconSize);
                }
                // Frame and name both need a non-null itemClass, so when the lookup fails the
                // icon, frame and name keep whatever they showed before.
                SetItemClass(itemClass);
                SetName(itemClass.MESSAGE_ID.ToString());
            }

            // Falls back to the table's ITEM_NAME when no name was passed, so a click after a
            // type-based lookup still has a name to send.
            if (_itemName == null || _itemName == "")
            {
                if (itemClass != null)
                    _itemName = itemClass.ITEM_NAME;
            }

            _txtCount.text = $"{CountPrefix}{CurrencyConverter.Inst.FormatConversion(count)}";

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Hides and clears Index only; unlike ResetForReuse it leaves icon, frame, name and ids as
        /// they were.
        /// </summary>
        public void Reset()
        {
            Index = 0;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// 回到物件池前還原預設顯示。
        /// </summary>
        public void ResetForReuse()
        {
            // Also snapshots if none exists yet, taking whatever sprites and size the cell has at
            // that moment.
            CaptureDefaults();
            _iconVersion++;

            _prizeID = 0;
            _itemName = null;

            if (_imgItem != null)
            {
                ResourceService.Inst.CancelItemIcon(_imgItem);
                _imgItem.sprite = _defaultItemSprite;
                _imgItem.rectTransform.sizeDelta = _defaultItemSize;
            }

            if (_imgBg != null)
            {
                _imgBg.sprite = _defaultBgSprite;
            }

            // The count text and active state are not touched here.
            if (_txtName != null)
            {
                _txtName.text = string.Empty;
            }
        }

        private void CaptureDefaults()
        {
            // One snapshot per instance; the flag is set even when both images are unassigned.
            if (_hasDefaults)
                return;

            _hasDefaults = true;
            if (_imgItem != null)
            {
                _defaultItemSprite = _imgItem.sprite;
                _defaultItemSize = _imgItem.rectTransform.sizeDelta;
            }
            if (_imgBg != null)
            {
                _defaultBgSprite = _imgBg.sprite;
            }
        }

        private void SetName(string messageID)
        {
            if (_txtName == null) return;
            _txtName.text = LocalizationMGR.Inst.GetLocalizedString(messageID);
        }

        /// <summary>
        /// 點擊事件
        /// </summary>
        private void OnClick()
        {
            // 透過 BaseCreate.ShowItemInfo 顯示道具資訊
            BaseCreate.Inst.ShowItemInfo(_prizeID, _prizeID == 0 ? _itemName : null, null, null, null, false, ItemInfoButtonState.None, false);
        }

        private void SetItemClass(ItemClass itemClass)
        {
            if (itemClass == null) return;
            if (_imgBg == null) return;

            // For names matching 技能 followed by digits, the digits are a skill id and that skill's
            // RARITY replaces the name as the text tested below; otherwise the item name itself is
            // tested.
            string itemName = itemClass.ITEM_NAME;
            string SkillNumber = "";
            var match = Regex.Match(itemName, @"技能(\d+)");
            if (match.Success)
            {
                SkillNumber = match.Groups[1].Value;
            }
            // The rarity tests below run from SSR down because SSR contains SR and SR contains R;
            // e.g. "SR" fails the SSR test and matches the SR one before the R test is reached.
            if (SkillNumber != "")
            {
                itemName = SkillTable.Inst.FindDataByID(int.Parse(SkillNumber)).RARITY;
            }

            // 用稀有度判斷底圖：SSR > SR > R > N
            if (itemName.Contains("SSR"))
                _imgBg.sprite = _showSpriteAtlas.GetSprite(SpriteBoxSsr);
            else if (itemName.Contains("SR"))
                _imgBg.sprite = _showSpriteAtlas.GetSprite(SpriteBoxSr);
            else if (itemName.Contains("R"))
                _imgBg.sprite = _showSpriteAtlas.GetSprite(SpriteBoxR);
            else
                _imgBg.sprite = _showSpriteAtlas.GetSprite(SpriteBoxN);
        }


    }



}
