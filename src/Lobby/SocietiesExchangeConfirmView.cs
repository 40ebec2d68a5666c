/*
 * Drives the confirmation panel for listing a skill exchange order. `Bind` runs first: it finds
 * the panel's nodes by name under the given root, stores the submit, remove-offer and add-offer
 * callbacks, wires the click handlers, and hides the offer template and the board. `Render` takes
 * a snapshot and fills the panel in order: the wanted-skill card, the offer count, the pooled
 * offer cells with the add row, the badge cost card, and then the submit button's disabled look.
 * The click handlers read `_snapshot` when clicked, so they act on the latest rendered snapshot.
 * `_iconReqId` stops icon loads started by an earlier `Render` from overwriting newer ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    public class SocietiesExchangeConfirmView
    {
        /// <summary>
        /// `Find` searches every descendant, inactive ones included, and returns the first name
        /// match, so these node names must be unique under the board.
        /// </summary>
        private const string NodeBoard = "ExConfirmBoard";
        private const string NodeOfferRoot = "ExConfirmOfferRoot";
        private const string NodeOfferTemplate = "ExConfirmOfferTemplate";
        private const string NodeAddRow = "ExConfirmAddRow";
        private const string NodeSubmit = "btn_ExConfirmSubmit";
        // 候補列間距（cell pitch）。
        private const float OfferPitch = 214f;
        /// <summary>
        /// Generation counter for async icon loads. `Render` increments it, and `ApplySkillIcon`
        /// captures the current value so its callback can drop a result whose captured value no
        /// longer matches.
        /// </summary>
        private int _iconReqId = 0;
        private GameObject _board;
        private RectTransform _offerRoot;
        private GameObject _offerTemplate;
        private RectTransform _addRow;
        private Text _addNo;
        /// <summary>
        /// Y of the template's anchored position, read in `Bind`. Offer cell i is placed at
        /// `_offerTopY - i * OfferPitch`; for i = 2 that is `_offerTopY - 428`.
        /// </summary>
        private float _offerTopY;
        private GameObject _submit;
        private Image _submitImage;
        private Text _submitLabel;
        /// <summary>
        /// Pool of cloned offer cells reused across renders; it only grows, and cells beyond the
        /// current offer count are deactivated.
        /// </summary>
        private readonly List<GameObject> _offerCells = new List<GameObject>();

        /// <summary>
        /// Labels `txt_ExConfirmRule1` to `txt_ExConfirmRule3`. `_ruleTopY` keeps their prefab
        /// tops, captured once by `LayoutRules`, which then sets `_hasRuleTopY`.
        /// </summary>
        private readonly Text[] _rules = new Text[3];
        private readonly float[] _ruleTopY = new float[3];
        // 規則列的行間距。
        private const float RuleSpacing = 2f;

        private Image _wantBox;
        private Image _wantIcon;
        private Text _wantAmount;
        private Text _wantName;
        private Text _wantOwner;
        private Image _wantChip;
        private Text _wantChipText;
        private Text _wantDelta;
        private Text _wantAfter;
        private Text _offerCount;
        private Image _ticket;
        private Text _badge;
        private Text _costDelta;
        /// <summary>
        /// Prefab font size of the cost delta, read in `Bind` and restored when badges are enough;
        /// it is 0 if the label is missing, and `SetCostDeltaFontSize` ignores 0.
        /// </summary>
        private int _costDeltaFontSize;
        private Text _wantTitle;
        private Text _wantOwnedLabel;
        private Text _offerTitle;
        private Text _offerHint;
        private Text _costLabel;
        private Text _addLabel;
        private bool _hasRuleTopY;
        private const string LocBadgeNotEnough = "695";
        private const string LocOwnedNeed = "31725";
        private const string ArrowRich = "<color=#677B85>→</color>";
        private const string OverRichFormat = "<color=#D83A3A>{0}</color>";
        /// <summary>
        /// `{0}` is the owned/needed line at size 30 and `{1}` is the reason on the next line, both
        /// in the same red.
        /// </summary>
        private const string ShortRichFormat = "<color=#D83A3A><size=30>{0}</size>\n{1}</color>";
        // 成本卡不足：字較小較紅的「持有／需」（31725，過寬時斜線處換行）
        // + 第二行沿用紅色「技能交換證不足」。
        private const int ShortReasonSize = 26;
        /// <summary>
        /// Passed to `WrapAtSlash` so the width is measured at the same size the size tag renders
        /// the owned/needed line.
        /// </summary>
        private const int ShortNeedSize = 30;
        private const string ShortNeedSizeText = "30";

        /// <summary>
        /// Each property asks the localization manager on every read and falls back to the inline
        /// text. `TxtBadgeCost` takes a rarity label and a count; `TxtRuleKeep` takes hours.
        /// </summary>
        private static string TxtWant => Localized("31757", "我想要");
        private static string TxtWantOwned => Localized("31758", "持有碎片");
        private static string TxtOfferTitle => Localized("31759", "我能提供");
        private static string TxtOfferHint => Localized("31760", "對方擇一交換");
        private static string TxtOfferAfter => Localized("31761", "預留後");
        private static string TxtAddOffer => Localized("31762", "新增候選技能");
        private static string TxtCostLabel => Localized("31763", "上架消耗");
        private static string TxtBadgeCost => Localized("31764", "{0} 交換證 × {1}");
        private static string TxtSubmit => Localized("31765", "確認上架");
        private static string TxtRuleKeep => Localized("31766", "掛單保留 {0} 小時");
        private static string TxtRuleReturn => Localized("31767", "成交退還未選碎片；逾期或取消退還全部碎片與交換證。");

        private SocietiesExchangeSkin _skin;
        private SocietiesExchangeConfirmSnapshot _snapshot;
        private Action _onSubmit;
        private Action<long> _onRemoveOffer;
        private Action _onAddOffer;

        /// <summary>
        /// True only after `Bind` found the board and the board is active.
        /// </summary>
        public bool IsVisible => _board != null && _board.activeSelf;

        /// <summary>
        /// If the board is not found, `Bind` returns before any other lookup, leaving the board
        /// null so `Show` and `Render` do nothing.
        /// </summary>
        public void Bind(Transform root, SocietiesExchangeSkin skin, Action onSubmit, Action<long> onRemoveOffer, Action onAddOffer)
        {
            _skin = skin;
            _onSubmit = onSubmit;
            _onRemoveOffer = onRemoveOffer;
            _onAddOffer = onAddOffer;

            _board = Find(root, NodeBoard);
            if (_board == null) return;
            Transform canvas = _board.transform;

            _offerTemplate = Find(canvas, NodeOfferTemplate);
            if (_offerTemplate != null)
            {
                // The cast assumes the template sits under a UI canvas and so has a
                // `RectTransform`.
                _offerTopY = ((RectTransform)_offerTemplate.transform).anchoredPosition.y;
            }
            GameObject offerRoot = Find(canvas, NodeOfferRoot);
            _offerRoot = offerRoot != null ? offerRoot.GetComponent<RectTransform>() : null;
            GameObject addRow = Find(canvas, NodeAddRow);
            _addRow = addRow != null ? addRow.GetComponent<RectTransform>() : null;
            _addNo = Text(canvas, "txt_ExConfirmAddNo");

            _submit = Find(canvas, NodeSubmit);
            _submitImage = _submit != null ? _submit.GetComponent<Image>() : null;
            _wantBox = Image(canvas, "img_ExConfirmWantBox");
            _wantIcon = Image(canvas, "img_ExConfirmWantIcon");
            _wantAmount = Text(canvas, "txt_ExConfirmWantAmount");
            _wantName = Text(canvas, "txt_ExConfirmWantName");
            _wantOwner = Text(canvas, "txt_ExConfirmWantOwner");
            _wantChip = Image(canvas, "img_ExConfirmWantChip");
            _wantChipText = Text(canvas, "txt_ExConfirmWantChip");
            _wantDelta = Text(canvas, "txt_ExConfirmWantDelta");
            _wantAfter = Text(canvas, "txt_ExConfirmWantAfter");
            _offerCount = Text(canvas, "txt_ExConfirmOfferCount");
            _ticket = Image(canvas, "img_ExConfirmTicket");
            _badge = Text(canvas, "txt_ExConfirmBadge");
            _costDelta = Text(canvas, "txt_ExConfirmCostDelta");
            _costDeltaFontSize = _costDelta != null ? _costDelta.fontSize : 0;
            _wantTitle = Text(canvas, "txt_ExConfirmWantTitle");
            _wantOwnedLabel = Text(canvas, "txt_ExConfirmWantOwnedLabel");
            _offerTitle = Text(canvas, "txt_ExConfirmOfferTitle");
            _offerHint = Text(canvas, "txt_ExConfirmOfferHint");
            _costLabel = Text(canvas, "txt_ExConfirmCostLabel");
            _addLabel = Text(canvas, "txt_ExConfirmAdd");
            _submitLabel = Text(canvas, "txt_ExConfirmSubmit");
            // 字體繼承 prefab 的 Text；確認頁不在運行時換字型。
            for (int i = 0; i < _rules.Length; i++)
            {
                // Prefab rule labels are numbered from 1, so index i maps to the name suffix i +
                // 1.
                _rules[i] = Text(canvas, string.Format("txt_ExConfirmRule{0}", i + 1));
            }

            // `BindClick` reuses or adds a `ClickEventWithSound` and overwrites its `OnClickCall`,
            // so binding the same node again replaces the handler rather than stacking it.
            BindClick(_submit, OnClickSubmit);
            BindClick(Find(canvas, "btn_ExConfirmAdd"), () => _onAddOffer?.Invoke());
            // 兩個面板圖示都綁定物品資訊；成本面板代表物是交換證（_ticket）。
            if (_wantIcon != null)
            {
                // The lambda reads `_snapshot` at click time, so before the first `Render` a click
                // does nothing.
                SocietiesAwardInfo.BindItemInfo(_wantIcon.gameObject,
                    () => { if (_snapshot != null) SocietiesAwardInfo.ShowSkillInfo(_snapshot.WantSkillID); });
            }
            if (_ticket != null)
            {
                SocietiesAwardInfo.BindItemInfo(_ticket.gameObject,
                    () => { if (_snapshot != null) SocietiesAwardInfo.ShowItemInfo("ClubSkillExchangeVoucher", ((int)_snapshot.Rarity).ToString(), false); });
            }

            // The template is kept hidden and serves only as the source for clones; the board
            // stays hidden until `Show(true)`.
            if (_offerTemplate != null) _offerTemplate.SetActive(false);
            _board.SetActive(false);
        }

        public void Show(bool visible)
        {
            if (_board != null) _board.SetActive(visible);
        }

        /// <summary>
        /// Order matters here. Static texts come first so `LayoutRules` measures the current
        /// strings. The snapshot is stored before `ApplySubmit` reads it, and the counter is bumped
        /// before `RenderWant` and `RenderOffers` start new icon loads.
        /// </summary>
        public void Render(SocietiesExchangeConfirmSnapshot snapshot)
        {
            if (_board == null || snapshot == null) return;
            ApplyStaticTexts();
            _snapshot = snapshot;
            // 使舊的非同步載圖回呼失效
            _iconReqId++;

            RenderWant(snapshot);
            // For example, 2 offers with a maximum of 3 shows "2 / 3".
            SetText(_offerCount, string.Format("{0} / {1}", snapshot.Offers.Count, snapshot.MaxOffers));
            RenderOffers(snapshot);
            RenderCost(snapshot);
            ApplySubmit();
        }

        private void ApplyStaticTexts()
        {
            // 標題、段落標籤與短提示走 Localization；第三條規則留空。
            SetText(_wantTitle, TxtWant);
            SetText(_wantOwnedLabel, TxtWantOwned);
            SetText(_offerTitle, TxtOfferTitle);
            SetText(_offerHint, TxtOfferHint);
            SetText(_costLabel, TxtCostLabel);
            SetText(_addLabel, TxtAddOffer);
            SetText(_submitLabel, TxtSubmit);
            // The first rule shows the hour count from
            // `CanvasSocietiesExchange.OrderExpireHours()`.
            SetText(_rules[0], string.Format(TxtRuleKeep, CanvasSocietiesExchange.OrderExpireHours()));
            SetText(_rules[1], TxtRuleReturn);
            // The third rule is emptied; `LayoutRules` skips empty rules, so it takes no vertical
            // space.
            SetText(_rules[2], string.Empty);
            LayoutRules();
        }

        /// <summary>
        /// 規則區排版：由 prefab 原頂端位置起依實際高度往下依序排列，避免文字重疊。
        /// </summary>
        private void LayoutRules()
        {
            // Tops are captured only once because later passes move these rects, and recapturing
            // would read the shifted positions.
            if (!_hasRuleTopY)
            {
                for (int i = 0; i < _rules.Length; i++)
                {
                    if (_rules[i] != null) _ruleTopY[i] = _rules[i].rectTransform.anchoredPosition.y;
                }
                _hasRuleTopY = true;
            }
            // Starting at `float.MaxValue` lets the first non-empty rule keep its prefab top.
            float nextTop = float.MaxValue;
            for (int i = 0; i < _rules.Length; i++)
            {
                Text rule = _rules[i];
                if (rule == null) continue;
                if (string.IsNullOrEmpty(rule.text)) continue;
                RectTransform rt = rule.rectTransform;
                float height = Mathf.Ceil(rule.preferredHeight);
                // A rule can only move down from its prefab top. With tops 0 and -30, a first rule
                // 50 high sets `nextTop` to -52, so the second rule moves to -52.
                float top = Mathf.Min(_ruleTopY[i], nextTop);
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, top);
                // 本條 bottom = top - height；下一條（在下方）最多從 bottom - spacing 開始
                nextTop = top - height - RuleSpacing;
            }
        }

        private void RenderWant(SocietiesExchangeConfirmSnapshot snapshot)
        {
            if (_wantBox != null && _skin != null) _wantBox.sprite = _skin.SkillBox(snapshot.Rarity);
            // 想要技能的 skill icon
            ApplySkillIcon(_wantIcon, snapshot.WantSkillID);
            SetText(_wantAmount, string.Format("x{0}", snapshot.WantPieces));
            SetText(_wantName, SocietiesExchangeDefine.SkillName(snapshot.WantSkillID));
            SetText(_wantOwner, SocietiesExchangeDefine.SkillOwnerName(snapshot.WantSkillID));
            ApplyChip(_wantChip, _wantChipText, snapshot.Rarity);
            SetText(_wantDelta, string.Format("{0} {1}", snapshot.WantOwned, ArrowRich));
            // For example, owning 3 and wanting 5 pieces shows "3 →" and then "8".
            SetText(_wantAfter, (snapshot.WantOwned + snapshot.WantPieces).ToString());
        }

        private void RenderCost(SocietiesExchangeConfirmSnapshot snapshot)
        {
            // 成本卡代表物：交換證圖示隨稀有度更換。
            if (_ticket != null && _skin != null)
            {
                Sprite potion = _skin.Ticket(snapshot.Rarity);
                if (potion != null) _ticket.sprite = potion;
            }
            SetText(_badge, string.Format(TxtBadgeCost, SocietiesExchangeDefine.RarityLabel(snapshot.Rarity), snapshot.BadgeCost));
            // `IsOver` only decides whether the owned count is colored red in the enough-badges
            // branch.
            string owned = SocietiesExchangeCoin.IsOver(snapshot.BadgeOwned)
                ? string.Format(OverRichFormat, snapshot.BadgeOwned)
                : snapshot.BadgeOwned.ToString();
            // The same threshold as `ApplySubmit` and `OnClickSubmit`: owning exactly the cost
            // counts as enough.
            if (snapshot.BadgeOwned < snapshot.BadgeCost)
            {
                // 持有／需 以紅色小字顯示，過寬時於「／」後換行；下方「技能交換證不足」
                // 第二行原紅色沿用。條件門檻與提交按鈕一致（持有 >= 需求即可）。
                string need = string.Format(Localized(LocOwnedNeed, "持有 {0}／需 {1}"),
                    snapshot.BadgeOwned, snapshot.BadgeCost);
                string reason = Localized(LocBadgeNotEnough, "技能交換證不足");
                // The smaller size applies to the reason line; the owned/needed line gets its own
                // size through the size tag in `ShortRichFormat`.
                SetCostDeltaFontSize(ShortReasonSize);
                SetText(_costDelta, string.Format(ShortRichFormat,
                    WrapAtSlash(_costDelta, need, ShortNeedSize), reason));
            }
            else
            {
                SetCostDeltaFontSize(_costDeltaFontSize);
                // For example, owning 5 badges with a cost of 2 shows "5 → 3".
                SetText(_costDelta, string.Format("{0} {1} {2}", owned, ArrowRich,
                    snapshot.BadgeOwned - snapshot.BadgeCost));
            }
        }

        /// <summary>
        /// Sizes of 0 or below are ignored, so a missing prefab size never sets the font size to
        /// zero.
        /// </summary>
        private void SetCostDeltaFontSize(int size)
        {
            if (_costDelta != null && size > 0)
            {
                _costDelta.fontSize = size;
            }
        }

        // 只有在單行放不下時才於「／」後換行。
        private static string WrapAtSlash(Text target, string value, int size)
        {
            // The text is measured at the given size with best fit off, then divided by
            // `pixelsPerUnit` to compare with the rect width in the same units. A zero width, such
            // as before layout, leaves the text unchanged.
            if (target == null || string.IsNullOrEmpty(value)) return value;
            float width = target.rectTransform.rect.width;
            if (width <= 0f) return value;
            TextGenerationSettings settings = target.GetGenerationSettings(Vector2.zero);
            settings.fontSize = size;
            settings.resizeTextForBestFit = false;
            float oneLineWidth = target.cachedTextGeneratorForLayout.GetPreferredWidth(value, settings)
                                 / target.pixelsPerUnit;
            // 一行放得下就不換行。
            if (oneLineWidth <= width) return value;
            // Looks for the full-width slash '／', not the ASCII '/'. With none, or with it as the
            // last character, the text stays on one line.
            int slash = value.IndexOf('／');
            if (slash < 0 || slash >= value.Length - 1) return value;
            // "A／ B" becomes "A／", a line break, then "B"; `TrimStart` drops the space after the
            // slash.
            return value.Substring(0, slash + 1) + "\n" + value.Substring(slash + 1).TrimStart();
        }

        private void RenderOffers(SocietiesExchangeConfirmSnapshot snapshot)
        {
            IReadOnlyList<SocietiesExchangeConfirmOffer> offers = snapshot.Offers;
            if (_offerTemplate == null || _offerRoot == null) return;

            // Clones are made only when the offers outnumber the pooled cells; each gets its pool
            // index as a name suffix.
            while (_offerCells.Count < offers.Count)
            {
                GameObject cell = UnityEngine.Object.Instantiate(_offerTemplate, _offerRoot);
                cell.name = string.Format("{0}_{1}", NodeOfferTemplate, _offerCells.Count);
                _offerCells.Add(cell);
            }

            for (int i = 0; i < _offerCells.Count; i++)
            {
                GameObject cell = _offerCells[i];
                bool active = i < offers.Count;
                cell.SetActive(active);
                if (!active) continue;
                var o = offers[i];
                var pos = (RectTransform)cell.transform;
                pos.anchoredPosition = new Vector2(pos.anchoredPosition.x, _offerTopY - i * OfferPitch);
                Transform t = cell.transform;
                // Slot numbers are two digits: "01", "02" and so on.
                SetText(Text(t, "txt_ExConfirmOfferNo"), (i + 1).ToString("00"));
                Image box = Image(t, "img_ExConfirmOfferBox");
                if (box != null && _skin != null) box.sprite = _skin.SkillBox(snapshot.Rarity);
                // 候補 skill 的 skill icon
                ApplySkillIcon(Image(t, "img_ExConfirmOfferIcon"), o.SkillID);
                SetText(Text(t, "txt_ExConfirmOfferAmount"), string.Format("x{0}", o.Pieces));
                SetText(Text(t, "txt_ExConfirmOfferOwner"), SocietiesExchangeDefine.SkillOwnerName(o.SkillID));
                SetText(Text(t, "txt_ExConfirmOfferName"), SocietiesExchangeDefine.SkillName(o.SkillID));
                ApplyChip(Image(t, "img_ExConfirmOfferChip"), Text(t, "txt_ExConfirmOfferChip"), snapshot.Rarity);
                SetText(Text(t, "txt_ExConfirmOfferAfterLabel"), TxtOfferAfter);
                // Shows owned pieces before and after reserving, e.g. owning 10 and offering 4
                // shows "10 → 6".
                SetText(Text(t, "txt_ExConfirmOfferDelta"), string.Format("{0} {1} {2}", o.Owned, ArrowRich, o.Owned - o.Pieces));
                // Copied to a local so the lambdas capture this offer's ID rather than the loop
                // variable.
                long skillID = o.SkillID;
                // Rebound on every `Render`; `BindClick` overwrites the handler, so a reused cell
                // removes the offer it now shows.
                BindClick(Find(t, "btn_ExConfirmOfferRemove"), () => _onRemoveOffer?.Invoke(skillID));
                // 候補技能圖示點擊顯示技能資訊
                Image offerIcon = Image(t, "img_ExConfirmOfferIcon");
                if (offerIcon != null) SocietiesAwardInfo.BindItemInfo(offerIcon.gameObject, () => SocietiesAwardInfo.ShowSkillInfo(skillID));
            }

            // The add row takes the next slot and is hidden when the list is full. For example,
            // with 2 offers out of 3 it sits at `_offerTopY - 428` and is numbered "03".
            bool canAdd = offers.Count < snapshot.MaxOffers;
            if (_addRow != null)
            {
                _addRow.gameObject.SetActive(canAdd);
                if (canAdd)
                {
                    _addRow.anchoredPosition = new Vector2(_addRow.anchoredPosition.x, _offerTopY - offers.Count * OfferPitch);
                    SetText(_addNo, (offers.Count + 1).ToString("00"));
                }
            }
        }

        private static void ApplyChip(Image chip, Text label, SocietiesSkillRarity rarity)
        {
            if (chip != null) chip.color = SocietiesExchangeSkin.RarityChip(rarity);
            if (label != null)
            {
                label.text = SocietiesExchangeDefine.RarityLabel(rarity);
                label.color = SocietiesExchangeSkin.RarityText(rarity);
            }
        }

        private void ApplySubmit()
        {
            if (_submit == null || _snapshot == null) return;
            // This only sets the disabled look; the button still takes clicks, so `OnClickSubmit`
            // checks again and shows a tip.
            bool ready = _snapshot.BadgeOwned >= _snapshot.BadgeCost;
            SocietiesDisabledMask.Apply(_submitImage, !ready);
        }

        private void OnClickSubmit()
        {
            if (_snapshot == null) return;
            if (_snapshot.BadgeOwned < _snapshot.BadgeCost)
            {
                Utility.TipEvent.Trigger(TipEventType.Fade, Localized(LocBadgeNotEnough, "技能交換證不足"));
                return;
            }
            _onSubmit?.Invoke();
        }

        // 以 SkillCurrency 類型非同步載入技能圖示。
        private void ApplySkillIcon(Image target, long skillID)
        {
            // IDs of 0 or below, or ones that map to no target ID, hide the image. Otherwise the
            // sprite is cleared so a reused cell does not show its old icon while the load runs.
            if (target == null) return;
            if (skillID <= 0)
            {
                target.enabled = false;
                return;
            }
            string id = SocietiesExchangeDefine.SkillTargetID(skillID);
            if (string.IsNullOrEmpty(id))
            {
                target.enabled = false;
                return;
            }
            target.sprite = null;
            int reqId = _iconReqId;
            Singleton<ResourceService>.Inst.GetSkillIconByType("SkillCurrency", id, sprite =>
            {
                // target 在 Show/Hide 之間可能被 destroy；先確認存活
                if (target == null || reqId != _iconReqId) return;
                target.sprite = sprite;
                // A load that returns no sprite hides the image.
                target.enabled = sprite != null;
            });
        }

        private static T Ensure<T>(GameObject go) where T : Component
        {
            T c = go.GetComponent<T>();
            return c != null ? c : go.AddComponent<T>();
        }

        private static string Localized(string id, string fallback)
        {
            // A null or empty localized string falls back to the inline text.
            string text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(id);
            return string.IsNullOrEmpty(text) ? fallback : text;
        }

        private static GameObject Find(Transform root, string name)
        {
            if (root == null) return null;
            // Searches the root itself and every descendant, inactive ones included, on each call.
            Transform[] children = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                if (children[i].name == name) return children[i].gameObject;
            }
            return null;
        }

        private static Text Text(Transform root, string name)
        {
            GameObject go = Find(root, name);
            return go != null ? go.GetComponent<Text>() : null;
        }

        private static Image Image(Transform root, string name)
        {
            GameObject go = Find(root, name);
            return go != null ? go.GetComponent<Image>() : null;
        }

        private static void SetText(Text target, string value)
        {
            // A null value clears the label.
            if (target != null) target.text = value ?? string.Empty;
        }

        private static void BindClick(GameObject go, Action call)
        {
            if (go == null) return;
            Ensure<ClickEventWithSound>(go).OnClickCall = call;
        }
    }
}
