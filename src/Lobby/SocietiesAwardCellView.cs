/*
 * Fills one prize cell from a SocietiesAwardInfo: the high-tier glow, the rarity frame, the icon,
 * the "xN" amount text, and a click handler that opens the item info panel. Fill does the work and
 * calls the helpers below. It first gets a per-cell state record from a static dictionary keyed by
 * instance ID. It then resets the frame and icon to the sprites the cell had when it was first
 * seen, and draws the current prize over them. Rarity comes from the skill table for
 * "SkillCurrency" prizes and from the item table for all others. It selects either an entry of the
 * caller's four-sprite array or a named atlas sprite. Each fill raises the record's IconVersion,
 * so a late async skill-icon callback for a reused cell is dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.UI;
using Utility.Singleton;

namespace Lobby
{

    /// <summary>社員獎勵物件外觀共用 helper：獎勵格、里程碑滾動、副本結算領獎共用同一份商品格。</summary>
    public static class SocietiesAwardCellView
    {
        /// <summary>
        /// Child names looked up with Transform.Find directly under the cell root; a missing node
        /// just skips that part of the fill.
        /// </summary>
        public const string NodeGlow  = "img_Glow";
        public const string NodeFrame = "img_Frame";
        public const string NodeIcon  = "img_Icon";
        public const string NodeAmount = "txt_Amount";

        // 商品格數量前綴：x12
        private const string AmountFormat = "x{0}";


        // amount 4 位數以上改「XK」（1234 → 1.2K、12000 → 12K、999999 → 999.9K）；fullAmount 時一律用完整數字
        private const long ThousandUnit       = 1000L;
        /// <summary>
        /// Used with a decimal already cut to tenths, so "0.#" drops a trailing zero: 12.0 prints
        /// as "12K" and 1.2 as "1.2K".
        /// </summary>
        private const string ThousandFormat   = "{0:0.#}K";
        private const string FullAmountFormat = "N0";

        // 高階商品格外發光韻律
        private const float GlowMinAlpha     = 0.35f;
        /// <summary>
        /// The glow fades from alpha 1 down to 0.35 over 0.8 s and back (Yoyo), looping without
        /// end.
        /// </summary>
        private const float GlowLoopDuration = 0.8f;

        // 稀有度幀精靈名（稀有度幀 atlas 裡的）
        private const string SpriteBoxSsr = "system_item_box_ssr";
        private const string SpriteBoxSr  = "system_item_box_sr";
        private const string SpriteBoxR   = "system_item_box_r";
        private const string SpriteBoxN   = "system_item_box_n";

        // 稀有度幀張數：Fill 的 rarityFrames 陣列長度（N / R / SR / SSR 固定順序），呼叫端自己負責湊滿。
        public const int RarityFrameCount    = 4;
        // 格子狀態暫存；超過門檻即清理失效項
        private const int CellStatePruneThreshold = 256;

        // ==================== 單格填充 ====================
        /// <summary>
        /// 填一個商品格（grid 裡的 Cell 或模板複本皆可）：圖示、「xN」數量、高階發光、稀有度幀。
        /// 幀：rarityFrames 長度足夠時用其中對應稀有度的幀；否則 frameAtlas 取對應 system_item_box_*。
        /// </summary>
        /// <returns>高階發光的呼吸 Tween（null = 非高階或缺 Glow 節點）</returns>
        public static Tween Fill(GameObject cell, SocietiesAwardInfo award, SpriteAtlas frameAtlas, Sprite[] rarityFrames = null, bool hexShardIcon = false, bool highTierGlow = true, bool fullAmount = false)
        {
            // Returns null and leaves the cell untouched when either argument is null.
            if (cell == null || award == null)
                return null;

            var root = cell.transform;
            Tween glowTween = null;

            var glow = root.Find(NodeGlow)?.GetComponent<Image>();
            if (glow != null)
            {
                // Passing highTierGlow = false hides the glow node even for a high-tier prize.
                var isHighTier = highTierGlow && SocietiesWeekPrizeDefine.IsHighTier(award.PrizeType, award.TargetID);
                glow.gameObject.SetActive(isHighTier);
                if (isHighTier)
                {
                    var glowColor = glow.color;
                    // Alpha is reset to 1 so every refill starts the fade from full opacity.
                    // Otherwise a tween killed mid-fade would leave a dimmer starting value.
                    glowColor.a = 1f;
                    glow.color = glowColor;
                    // The loop count is -1, so the tween never completes by itself; Fill returns
                    // it so the caller can kill it.
                    glowTween = glow.DOFade(GlowMinAlpha, GlowLoopDuration)
                        .SetLoops(-1, LoopType.Yoyo)
                        .SetEase(Ease.InOutSine);
                }
            }

            var frameImg = root.Find(NodeFrame)?.GetComponent<Image>();
            var img = root.Find(NodeIcon)?.GetComponent<Image>();
            // Must run before any sprite is assigned, because the first call records the cell's
            // current sprites as its template sprites.
            var state = GetCellState(cell, frameImg, img);
            // Raising the version makes any skill-icon callback still pending from an earlier fill
            // of this cell ignore its result.
            state.IconVersion++;

            var pageFrame = PageFrame(rarityFrames, award.PrizeType, award.TargetID);
            if (frameImg != null)
            {
                // Resetting to the template first means a reused cell whose new prize has no
                // matching frame shows the template, not the previous prize's frame.
                frameImg.sprite = state.TemplateFrame;
                if (pageFrame != null)
                    frameImg.sprite = pageFrame;
                else if (frameAtlas != null)
                {
                    // Atlas fallback, used when rarityFrames has fewer than four entries; if the
                    // atlas lacks the named sprite, the template frame stays.
                    var frameSpr = frameAtlas.GetSprite(FrameSpriteName(award.PrizeType, award.TargetID));
                    if (frameSpr != null)
                        frameImg.sprite = frameSpr;
                }
            }

            if (img != null)
            {
                // Same reset-then-overlay order as the frame, so a failed icon lookup shows the
                // template icon.
                img.sprite = state.TemplateIcon;
                SetIcon(img, state, award.PrizeType, award.TargetID, hexShardIcon);
            }

            var amountText = root.Find(NodeAmount)?.GetComponent<Text>();
            if (amountText != null)
                amountText.text = string.Format(AmountFormat, fullAmount ? FormatFullAmount(award.Amount) : FormatAmount(award.Amount));

            // 點格看商品說明
            string prizeType = award.PrizeType;
            // Copying to locals makes the click show the prize read at fill time, even if the
            // award's fields change later.
            string targetID = award.TargetID;
            // The handler is reassigned on every fill, so a reused cell opens the info for its
            // current prize.
            SocietiesAwardInfo.BindItemInfo(cell, () => SocietiesAwardInfo.ShowItemInfo(prizeType, targetID, hexShardIcon));

            return glowTween;
        }

        /// <summary>數量格式：≥1000 顯示為 XK（十分位無條件捨去：999999 → 999.9K），以下原樣。</summary>
        private static string FormatAmount(long amount)
        {
            // Values below 1000, including zero and negatives, print as plain integers.
            if (amount < ThousandUnit)
                return amount.ToString();

            // 無條件捨去到十分位再除，避免 {0:0.#} 四捨五入（999999 → 999.9K 不會變 1000K）
            var tenths = amount * 10 / ThousandUnit;
            // Integer division cuts to tenths before formatting. For 999999: 9999990 / 1000 =
            // 9999, and 9999 / 10m = 999.9, giving "999.9K". For 12000: 120 / 10m = 12, giving
            // "12K".
            return string.Format(CultureInfo.InvariantCulture, ThousandFormat, tenths / 10m);
        }

        /// <summary>完整數量格式（N0），不走 XK。</summary>
        private static string FormatFullAmount(long amount)
        {
            // Invariant culture always uses a comma group separator: 1234567 gives "1,234,567".
            return amount.ToString(FullAmountFormat, CultureInfo.InvariantCulture);
        }

        // ==================== 獎勵格 Icon ====================
        private static void SetIcon(Image icon, CellState state, string prizeType, string targetID, bool hexShardIcon)
        {
            // Skill icons load asynchronously, unlike the item icons in the branch below.
            if (prizeType == "SkillCurrency")
            {
                // Cancels any request still pending for this Image before starting a new one.
                Singleton<Utility.ResourceService>.Inst.CancelItemIcon(icon);
                // 捲動重用會讓同一格在非同步回調前改顯示別的技能，版本比對防止舊回調覆蓋。
                var version = state.IconVersion;
                Singleton<Utility.ResourceService>.Inst.GetSkillIconByType(prizeType, targetID, sprite =>
                {
                    // The null check also covers an Image destroyed before the callback runs. A
                    // null sprite leaves whatever is shown, normally the template icon.
                    if (icon == null || version != state.IconVersion)
                        return;
                    if (sprite != null)
                        icon.sprite = sprite;
                });
                return;
            }

            // The shard lookup happens only when hexShardIcon is set. A null shard sprite falls
            // through to the normal item icon.
            var shardSprite = hexShardIcon ? HexShardSprite(prizeType, targetID) : null;
            if (shardSprite != null)
            {
                Singleton<Utility.ResourceService>.Inst.SetSkinAvatarIcon(icon, 0, shardSprite);
            }
            else
            {
                Singleton<Utility.ResourceService>.Inst.SetItemIcon(icon, prizeType, targetID);
                // If SetItemIcon left no sprite, the template icon is restored so the cell is not
                // blank.
                if (icon.sprite == null)
                    icon.sprite = state.TemplateIcon;
            }
        }

        private static CellState GetCellState(GameObject cell, Image frame, Image icon)
        {
            var id = cell.GetInstanceID();
            // The reference check guards against an instance ID that now belongs to a different
            // object; such an entry is replaced.
            if (CellStates.TryGetValue(id, out var state) && state.Cell == cell)
                return state;

            // Pruning runs only when the map holds 256 or more entries. It removes only entries
            // whose cell has been destroyed, so with all cells alive the map keeps growing.
            if (CellStates.Count >= CellStatePruneThreshold)
                PruneCellStates();

            // The template sprites are captured once, when a cell is first seen, and reused on
            // every later fill.
            state = new CellState
            {
                Cell = cell,
                TemplateFrame = frame != null ? frame.sprite : null,
                TemplateIcon = icon != null ? icon.sprite : null,
            };
            CellStates[id] = state;
            return state;
        }

        private static void PruneCellStates()
        {
            // The list is created only when the first dead entry is found, so a pass with no dead
            // entries allocates nothing.
            List<int> removeKeys = null;
            foreach (var pair in CellStates)
            {
                // Unity's overloaded == reports destroyed GameObjects as null.
                if (pair.Value.Cell == null)
                    (removeKeys ?? (removeKeys = new List<int>())).Add(pair.Key);
            }
            if (removeKeys == null)
                return;

            // Removal happens after the scan, because changing a Dictionary while enumerating it
            // throws.
            foreach (var key in removeKeys)
                CellStates.Remove(key);
        }

        /// <summary>碎片圖：依道具表 ICON 向 ResourceService 取碎片圖示。</summary>
        private static Sprite HexShardSprite(string prizeType, string targetID)
        {
            // A missing table or row passes a null icon name on to GetHexShardIcon.
            var icon = Singleton<Utility.ItemTable>.Inst?.FindDataByType(prizeType, targetID)?.ICON;
            return Singleton<Utility.ResourceService>.Inst.GetHexShardIcon(icon);
        }

        /// <summary>稀有度幀精靈：依商品稀有度取 rarityFrames 的 N/R/SR/SSR（順序固定，長度 RarityFrameCount）。</summary>
        private static Sprite PageFrame(Sprite[] frames, string prizeType, string targetID)
        {
            // Returning null makes Fill fall back to the atlas.
            if (frames == null || frames.Length < RarityFrameCount)
                return null;

            // Uses the same rarity-to-name mapping as the atlas path, so both paths agree. An
            // unknown rarity maps to N, which is frames[0].
            switch (FrameSpriteName(prizeType, targetID))
            {
                case SpriteBoxSsr: return frames[3];
                case SpriteBoxSr:  return frames[2];
                case SpriteBoxR:   return frames[1];
                default:           return frames[0];
            }
        }

        /// <summary>依商品稀有度回傳幀精靈名（SSR / SR / R / N）。</summary>
        private static string FrameSpriteName(string prizeType, string targetID)
        {
            // 技能格：稀有度來自技能表；其餘來自道具表
            var rarity = prizeType == "SkillCurrency"
                ? SkillRarity(targetID)
                : Singleton<Utility.ItemTable>.Inst?.FindDataByType(prizeType, targetID)?.RARITY;

            // A null or unrecognised rarity string gets the N frame.
            switch (rarity)
            {
                case "SSR": return SpriteBoxSsr;
                case "SR": return SpriteBoxSr;
                case "R": return SpriteBoxR;
                default: return SpriteBoxN;
            }
        }

        /// <summary>技能 ID → 技能表 RARITY（targetID 取 '-' 前的整數段查表）。</summary>
        private static string SkillRarity(string targetID)
        {
            if (string.IsNullOrEmpty(targetID)) return null;
            // "1234-5" looks up skill 1234; a non-numeric first segment returns null, which gives
            // the N frame.
            if (!int.TryParse(targetID.Split('-')[0], out var skillID)) return null;

            return Singleton<Utility.SkillTable>.Inst?.FindDataByID(skillID)?.RARITY;
        }

        /// <summary>
        /// Static and shared by every cell this class fills, across all rows and screens.
        /// </summary>
        private static readonly Dictionary<int, CellState> CellStates = new Dictionary<int, CellState>();

        /// <summary>
        /// Per-cell record: the sprites the cell had when first seen, and a counter for discarding
        /// stale async icon results.
        /// </summary>
        private sealed class CellState
        {
            public GameObject Cell;
            public Sprite TemplateFrame;
            public Sprite TemplateIcon;
            /// <summary>
            /// Raised by each Fill; the skill-icon callback compares it with the value it captured.
            /// </summary>
            public int IconVersion;
        }
    }
}
