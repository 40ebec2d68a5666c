/*
 * Renders one recycled row of the skill exchange scroll list, switching between a header layout
 * and a four-slot card layout based on a SocietiesExchangeBlockRow. Child nodes are looked up by
 * name once in Resolve, which both Initialize and ConfigureCell call, so either may come first.
 * ConfigureCell resets the row height, fills each slot through ApplyCard, then grows the height by
 * the largest extra line needed when a count text wraps. Skill icons load asynchronously, and a
 * counter bumped on every ConfigureCell lets late callbacks for a previous row be dropped. Slot
 * clicks report that slot's current card through OnPickCall.
 */
using System;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 技能兌換 LoopScrollRect 的列元件；依該列資料顯示為標題列或卡片列（每列 4 格）。
    /// </summary>
    public class SocietiesExchangeBlockRowActor : MonoBehaviour, ICell
    {
        /// <summary>
        /// Slots are found as ExCardSlot_0 to ExCardSlot_3. Cards past the fourth in a row's list
        /// are never shown.
        /// </summary>
        public const int CardsPerRow = 4;
        /// <summary>
        /// Used only for slots without a block image. Otherwise ResolveSlot derives the factor from
        /// that image's alpha.
        /// </summary>
        private const float DefaultDimFactor = 0.38f;

        /// <summary>
        /// Cached references for one card slot. Any of them may be null when its node is missing,
        /// and each use checks for that.
        /// </summary>
        private class CardSlot
        {
            public GameObject Root;
            public Text Count;
            public Vector2 CountBasePos;

            public Text Level;
            public GameObject LevelBg;

            public Image Box;

            public Transform Max;

            public Image Icon;

            public Transform Check;

            // 已被選取時顯示的外框與遮罩。
            public Transform PickedFrame;
            public Image PickedDim;

            public Image Block;
            public Text BlockReason;

            // 受限時要壓暗的圖層。
            public Graphic[] DimTargets;
            /// <summary>
            /// Colors captured at resolve time, index-aligned with DimTargets, so undimming
            /// restores exactly these values.
            /// </summary>
            public Color[] DimBaseColors;
            /// <summary>
            /// Current dim state. ApplyDim rewrites colors only when this changes, so repeated dims
            /// never compound.
            /// </summary>
            public bool Dimmed;

            public float DimFactor = DefaultDimFactor;

            public ClickEventWithSound Click;
            /// <summary>
            /// Card bound to this slot, or null while the slot is hidden. The click handler reads
            /// it at click time.
            /// </summary>
            public SocietiesExchangeCard Card;

            // -1 表示尚未顯示過。
            public int ShownLevel = -1;
        }

        private readonly CardSlot[] _slots = new CardSlot[CardsPerRow];
        /// <summary>
        /// Bumped on every ConfigureCell. An icon callback applies its sprite only if this still
        /// equals the value captured when the request was made.
        /// </summary>
        private int _iconReqId;

        private RectTransform _self;
        /// <summary>
        /// Template heights of the header and card nodes, read once in Resolve. A value of 0, from
        /// a missing node, turns off height changes for that row type.
        /// </summary>
        private float _headerHeight;
        private float _cardRowHeight;

        private GameObject _headerRoot;
        private Image _headerBg;
        private Text _headerTitle;
        private Text _headerNote;

        private GameObject _cardRoot;

        private bool _resolved;

        /// <summary>
        /// Assigned by the list's per-cell callback before ConfigureCell, and read when a slot is
        /// clicked rather than when it is resolved.
        /// </summary>
        public Action<SocietiesExchangeCard> OnPickCall;

        /// <summary>
        /// The scroll rect argument is not used; only the lazy lookup runs.
        /// </summary>
        public void Initialize(LoopScrollRect parentScrollRect)
        {
            Resolve();
        }

        /// <summary>
        /// ICell 呼叫：依資料填入標題列或卡片列。
        /// </summary>
        public void ConfigureCell(SocietiesExchangeBlockRow data, int cellIndex)
        {
            Resolve();
            if (data == null)
                return;

            // Incremented for header rows too, so an icon request still pending from this cell's
            // previous card row is discarded.
            _iconReqId++;

            // 先用模板原高，卡片列在填完槽位後依實際內容調整。
            ApplyRowHeight(data.IsHeader, 0f);

            SetActive(_headerRoot, data.IsHeader);
            SetActive(_cardRoot, !data.IsHeader);

            if (data.IsHeader)
            {
                SetText(_headerTitle, data.Title);
                SetText(_headerNote, data.Note);
                if (_headerTitle != null)
                    _headerTitle.color = SocietiesExchangeSkin.RarityText(data.Rarity);
                if (_headerBg != null && data.HeaderBar != null)
                    _headerBg.sprite = data.HeaderBar;
                return;
            }

            // Holds the largest wrap height among the filled slots. For example, counts needing 0
            // and 24 extra units give 24, which is added once to the card row height.
            float extra = 0f;
            for (int i = 0; i < CardsPerRow; i++)
            {
                var slot = _slots[i];
                if (slot == null)
                    continue;

                // Slots beyond the row's card count are hidden and unbound, so clicks on them
                // report nothing.
                bool has = i < data.Cards.Count;
                SetActive(slot.Root, has);
                slot.Card = has ? data.Cards[i] : null;
                if (has)
                {
                    // The row's box sprite is set before ApplyCard, because a picked card copies
                    // it onto its picked overlay.
                    if (slot.Box != null && data.CardBox != null)
                        slot.Box.sprite = data.CardBox;
                    extra = Mathf.Max(extra, ApplyCard(slot, data.Cards[i]));
                }
            }

            ApplyRowHeight(false, extra);
        }

        /// <summary>
        /// 依列型設定目前儲存格高度（模板原高 + extra）。
        /// </summary>
        private void ApplyRowHeight(bool isHeader, float extra)
        {
            // Resizing needs the cell's RectTransform and a non-zero template height; otherwise
            // the size is left as it is.
            if (_self == null)
                return;
            float baseHeight = isHeader ? _headerHeight : _cardRowHeight;
            if (baseHeight <= 0f)
                return;
            // For example, a card row template of 180 with a wrapped count line of 24 becomes 204.
            // The next ConfigureCell first sets it back to 180.
            float target = baseHeight + extra;
            var size = _self.sizeDelta;
            // Skips writing sizeDelta when the height already matches within float tolerance.
            if (Mathf.Approximately(size.y, target))
                return;
            _self.sizeDelta = new Vector2(size.x, target);
        }

        /// <summary>
        /// 填入一個卡片格，回傳數量文字換行所需的額外高度（未換行時為 0）。
        /// </summary>
        private float ApplyCard(CardSlot slot, SocietiesExchangeCard card)
        {
            float countExtra = ApplyCountText(slot, card.CountText);

            // ShownLevel starts at -1, so the first card always writes the level; after that, the
            // text and background change only when the level differs. A level of 0 or less shows
            // empty text and hides the background.
            if (slot.ShownLevel != card.Level)
            {
                slot.ShownLevel = card.Level;
                SetText(slot.Level, card.Level > 0 ? $"Lv.{card.Level}" : string.Empty);
                SetActive(slot.LevelBg, card.Level > 0);
            }

            SetActive(slot.Max, card.MaxLevel);
            ApplySkillIcon(slot.Icon, card.SkillID);

            bool picked = card.State == SocietiesExchangeCardState.Picked;
            bool blocked = card.State == SocietiesExchangeCardState.Blocked;
            SetActive(slot.Check, picked);
            SetActive(slot.PickedFrame, picked);
            // The overlay is reshaped only while picked, after this row's box sprite has been
            // applied.
            if (picked)
                SyncPickedDimShape(slot);
            if (slot.PickedDim != null)
                SetActive(slot.PickedDim.gameObject, picked);

            // The block Image stays disabled from ResolveSlot. Toggling its GameObject only shows
            // or hides the reason text beneath it, while the darkening is done by ApplyDim.
            if (slot.Block != null)
            {
                SetActive(slot.Block.gameObject, blocked);
                SetText(slot.BlockReason, card.BlockedReason);
            }

            // 受限的格壓暗。
            ApplyDim(slot, blocked);

            return countExtra;
        }

        /// <summary>
        /// 數量文字超出寬度時在「／」之後換行，文字下移半行，並回傳增加的行高。
        /// </summary>
        private static float ApplyCountText(CardSlot slot, string value)
        {
            var t = slot.Count;
            if (t == null)
                return 0f;

            string text = value ?? string.Empty;
            float width = t.rectTransform.rect.width;
            float extra = 0f;

            // Wrapping is tried only when the rect already has a width and the text, measured at
            // its current font settings, is wider than that.
            if (width > 0f && MeasureWidth(t, text) > width)
            {
                int split = text.IndexOf('／');
                // The split needs a full-width slash that is not the last character. For example,
                // a too-wide "12／30" becomes "12／" and "30" on two lines, and extra becomes one
                // line height. Without such a slash, the text stays as one line and extra stays 0.
                if (split >= 0 && split < text.Length - 1)
                {
                    text = text.Substring(0, split + 1) + "\n" + text.Substring(split + 1).TrimStart();
                    extra = LineHeight(t);
                }
            }

            t.text = text;
            // The offset is measured from the recorded base position, so repeated calls never
            // accumulate. An extra line of 24 moves the text down by 12, half the added height.
            t.rectTransform.anchoredPosition = slot.CountBasePos - new Vector2(0f, extra * 0.5f);
            return extra;
        }

        /// <summary>
        /// 以文字目前設定量測字串所需寬度。
        /// </summary>
        private static float MeasureWidth(Text target, string value)
        {
            var settings = target.GetGenerationSettings(Vector2.zero);
            // Dividing by pixelsPerUnit converts the generator's result into the same units as
            // rect.width, so the two can be compared.
            return target.cachedTextGeneratorForLayout.GetPreferredWidth(value, settings) / target.pixelsPerUnit;
        }

        /// <summary>
        /// 單行行高：兩行與一行所需高度之差。
        /// </summary>
        private static float LineHeight(Text target)
        {
            // Unlimited width keeps each sample on its own lines. Subtracting the one-line height
            // from the two-line height leaves the height one more line adds, in rect units.
            var settings = target.GetGenerationSettings(new Vector2(float.MaxValue, 0f));
            var generator = target.cachedTextGeneratorForLayout;
            float two = generator.GetPreferredHeight("0\n0", settings);
            float one = generator.GetPreferredHeight("0", settings);
            return (two - one) / target.pixelsPerUnit;
        }

        private static void ApplyDim(CardSlot slot, bool dim)
        {
            // Returns when the state is unchanged, which also keeps an already dimmed slot from
            // being darkened twice.
            if (slot.Dimmed == dim || slot.DimTargets == null)
                return;

            slot.Dimmed = dim;
            float factor = slot.DimFactor;
            for (int i = 0; i < slot.DimTargets.Length; i++)
            {
                var graphic = slot.DimTargets[i];
                if (graphic == null)
                    continue;
                var baseColor = slot.DimBaseColors[i];
                // For example, with factor 0.38 a white base becomes (0.38, 0.38, 0.38) with its
                // alpha kept. Undimming writes the stored base color back.
                graphic.color = dim ? new Color(baseColor.r * factor, baseColor.g * factor, baseColor.b * factor, baseColor.a) : baseColor;
            }
        }

        private void ApplySkillIcon(Image target, long skillID)
        {
            if (target == null)
                return;

            // No skill, or no target ID, hides the icon instead of leaving a sprite from an
            // earlier card visible.
            if (skillID <= 0)
            {
                target.enabled = false;
                return;
            }

            string skillTargetID = SocietiesExchangeDefine.SkillTargetID(skillID);
            if (string.IsNullOrEmpty(skillTargetID))
            {
                target.enabled = false;
                return;
            }

            // The old sprite is cleared while the new one loads; the Image's enabled flag is
            // decided in the callback.
            target.sprite = null;
            int requestID = _iconReqId;
            ResourceService.Inst.GetSkillIconByType("SkillCurrency", skillTargetID, (sprite) =>
            {
                // Drops the result if the Image was destroyed or this cell has been reconfigured
                // since the request.
                if (target == null || requestID != _iconReqId)
                    return;
                target.sprite = sprite;
                target.enabled = sprite != null;
            });
        }

        private void Resolve()
        {
            if (_resolved)
                return;
            // Set before the lookups, so resolving runs only once per component even when some
            // nodes are missing.
            _resolved = true;

            _self = transform as RectTransform;

            var header = FindIn<Transform>(transform, "ExRowHeader");
            var cards = FindIn<Transform>(transform, "ExRowCards");
            _headerRoot = header != null ? header.gameObject : null;
            _cardRoot = cards != null ? cards.gameObject : null;
            _headerBg = FindIn<Image>(transform, "img_ExRowHeaderBg");
            _headerTitle = FindIn<Text>(transform, "txt_ExRowTitle");
            _headerNote = FindIn<Text>(transform, "txt_ExRowNote");
            // These are the child nodes' own heights, later applied to the cell's RectTransform.
            // Reading them once keeps them as fixed template values.
            _headerHeight = (header as RectTransform) != null ? ((RectTransform)header).sizeDelta.y : 0f;
            _cardRowHeight = (cards as RectTransform) != null ? ((RectTransform)cards).sizeDelta.y : 0f;

            // A missing ExCardSlot_i node leaves a null slot, which ConfigureCell skips.
            for (int i = 0; i < CardsPerRow; i++)
                _slots[i] = ResolveSlot(FindIn<Transform>(transform, $"ExCardSlot_{i}"));
        }

        private CardSlot ResolveSlot(Transform root)
        {
            if (root == null)
                return null;

            var slot = new CardSlot
            {
                Root = root.gameObject,
                Count = FindIn<Text>(root, "txt_ExCardCount"),
                Level = FindIn<Text>(root, "txt_ExCardLevel"),
                Box = FindIn<Image>(root, "img_ExCardBox"),
                Max = FindIn<Transform>(root, "img_ExCardMaxBg"),
                Icon = FindIn<Image>(root, "img_ExCardIcon"),
                Check = FindIn<Transform>(root, "img_ExCardCheck"),
                PickedFrame = FindIn<Transform>(root, "img_ExCardPickedFrame"),
                PickedDim = FindIn<Image>(root, "img_ExCardPickedDim"),
                Block = FindIn<Image>(root, "img_ExCardBlock")
            };

            // 記錄數量文字的原始位置
            if (slot.Count != null)
                slot.CountBasePos = slot.Count.rectTransform.anchoredPosition;

            var levelBg = FindIn<Transform>(root, "img_ExCardLevelBg");
            slot.LevelBg = levelBg != null ? levelBg.gameObject : null;

            if (slot.Block != null)
            {
                // The block image is excluded from raycasts and its own Image is disabled. Its
                // alpha only sets the dim factor, so an alpha of 0.62 gives 0.38, and its
                // GameObject later carries the reason text.
                slot.Block.raycastTarget = false;
                slot.BlockReason = FindIn<Text>(slot.Block.transform, "txt_ExCardBlockReason");
                // 壓暗倍率取受限遮罩不透明度的補數。
                slot.DimFactor = 1f - slot.Block.color.a;
                slot.Block.enabled = false;
            }

            // Layers darkened for a blocked card. Entries for missing nodes stay as null so
            // indexes line up with DimBaseColors.
            slot.DimTargets = new Graphic[]
            {
                slot.Box,
                slot.Icon,
                levelBg != null ? levelBg.GetComponent<Graphic>() : null,
                slot.Level,
                slot.Max != null ? slot.Max.GetComponent<Graphic>() : null,
                FindIn<Text>(root, "txt_ExCardMax")
            };
            slot.DimBaseColors = new Color[slot.DimTargets.Length];
            for (int i = 0; i < slot.DimTargets.Length; i++)
                slot.DimBaseColors[i] = slot.DimTargets[i] != null ? slot.DimTargets[i].color : Color.white;

            // Reuses a click component already on the slot root, otherwise adds one.
            slot.Click = root.GetComponent<ClickEventWithSound>();
            if (slot.Click == null)
                slot.Click = root.gameObject.AddComponent<ClickEventWithSound>();

            // The closure reads slot.Card and OnPickCall at click time, so a recycled cell reports
            // its current card and an empty slot reports nothing.
            slot.Click.OnClickCall = () =>
            {
                if (slot.Card != null)
                    OnPickCall?.Invoke(slot.Card);
            };

            return slot;
        }

        /// <summary>
        /// Searches all descendants, the root and inactive nodes included. It returns the component
        /// on the first node with that name, or null if that node lacks the component, without
        /// looking further.
        /// </summary>
        private static T FindIn<T>(Transform root, string nodeName) where T : Component
        {
            if (root == null)
                return null;

            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == nodeName)
                    return t.GetComponent<T>();
            }

            return null;
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
                target.text = value ?? string.Empty;
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active)
                target.SetActive(active);
        }

        /// <summary>已選取格的遮罩形狀與材料框一致。</summary>
        private static void SyncPickedDimShape(CardSlot slot)
        {
            // Copies sprite, image type and pixels-per-unit multiplier from the box, including a
            // box sprite swapped in by ConfigureCell for this row.
            if (slot.PickedDim == null || slot.Box == null)
                return;
            slot.PickedDim.sprite = slot.Box.sprite;
            slot.PickedDim.type = slot.Box.type;
            slot.PickedDim.pixelsPerUnitMultiplier = slot.Box.pixelsPerUnitMultiplier;
        }

        private static void SetActive(Transform target, bool active)
        {
            if (target != null && target.gameObject.activeSelf != active)
                target.gameObject.SetActive(active);
        }
    }
}
