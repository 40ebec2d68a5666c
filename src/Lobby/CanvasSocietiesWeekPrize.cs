/*
 * Shows the weekly society prize popup. Open has LobbyCreate clone the canvas, resolves it through
 * the service locator, and calls Show. Show settles any earlier callback, clears old sections, and
 * builds one section per entry with merged and sorted item cells. It then sizes the card to the
 * content and plays a staggered intro. The popup can close through confirm, a BACK or CloseInfo
 * event, or destruction. In each case _onClosed is taken and cleared before it is invoked, so a
 * callback fires at most once, with true only for confirm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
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
    /// 工會週獎勵說明。
    /// 依各分區的獎勵複製區段模板與物品格模板，同分區同物品合併後排序顯示；
    /// 依內容高度挑選面板尺寸（Small→Medium→Large），套用到卡片與 MainScroll；
    /// 每次開啟各區段依序淡入、滑入。
    /// </summary>
    public class CanvasSocietiesWeekPrize: BaseUIController,
        IEventListener<LobbyEvent>,
        IEventListener<SocietiesEvent>
    {
        /// <summary>
        /// Names resolved through Select at initialisation. The section and cell names below are
        /// looked up with Transform.Find inside each clone, so "Header/..." is a child path.
        /// </summary>
        private const string NodeTitle = "txt_Title";
        private const string NodeMask = "img_Mask";
        private const string NodeCard = "img_Card";
        private const string NodeScroll = "MainScroll";
        private const string NodeContent = "MainContent";
        private const string NodeConfirm = "btn_Confirm";
        private const string NodeConfirmText = "txt_Confirm";
        private const string NodeFooterRule = "img_FooterRule";
        private const string NodeSectionTemplate = "SectionTemplate";
        private const string NodeCellTemplate = "ItemCellTemplate";
        private const string NodeSectionTitle = "Header/txt_SectionTitle";
        private const string NodeSectionDate = "Header/txt_SectionDate";
        private const string NodeGrid = "Grid";
        // 物品格外框：高階獎勵用 img_FrameGold，其餘用 img_Frame。
        private const string NodeFrame = "img_Frame";
        private const string NodeFrameGold = "img_FrameGold";
        private const string NodeIcon = "img_Icon";
        private const string NodeSkillBk = "img_SkillMask/img_SkillBk";
        private const string NodeAmount = "txt_Amount";

        private const string SectionName = "Section";
        private const string CellName = "Cell";
        private const string AmountFormat = "x{0}";

        /// <summary>
        /// Worked timing with these values: 5 sections give a stagger of min(0.2, 0.75/4) = 0.1875
        /// s, so the last one starts at 0.75 s and ends at 1.0 s. With 3 sections, 0.375 is capped
        /// to 0.2, so the last one starts at 0.4 s.
        /// </summary>
        private const float IntroItemDuration = 0.25f;
        private const float IntroTotalStagger = 0.75f;
        private const float IntroMaxStagger = 0.2f;
        private const float IntroOffsetX = 80f;

        /// <summary>
        /// Ordered from smallest to largest, because PickCardSize returns the first size that fits.
        /// _cardSprites is indexed by the integer value of these enum members.
        /// </summary>
        private static readonly SocietiesPopupSize[] CardSizes =
        {
            SocietiesPopupSize.Small,
            SocietiesPopupSize.Medium,
            SocietiesPopupSize.Large,
        };

        private Text _title;
        private Text _confirmText;
        private ScrollRect _scroll;
        private RectTransform _content;
        private VerticalLayoutGroup _contentLayout;
        private RectTransform _card;
        private Image _cardImage;
        private RectTransform _scrollRect;
        private RectTransform _footerRule;
        /// <summary>
        /// _cardChrome is the card height not taken by the scroll area, measured once from the
        /// prefab (card 900 and scroll 700 give 200). _footerRuleGap keeps the rule's distance
        /// below the scroll's bottom edge, found as the anchored y minus the height.
        /// </summary>
        private float _cardChrome;
        private float _footerRuleGap;
        /// <summary>
        /// Prefab padding, saved so each fit starts from it rather than from slack added on an
        /// earlier open.
        /// </summary>
        private int _defaultPaddingTop;
        private int _defaultPaddingBottom;

        private GameObject _sectionTemplate;
        private GameObject _cellTemplate;
        /// <summary>
        /// Holds only section clones. Cells are children of a section and are destroyed with it.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();

        private readonly List<Tween> _introTweens = new List<Tween>();

        [SerializeField] private Sprite[] _cardSprites = new Sprite[3];

        /// <summary>
        /// Callback for the popup currently shown. Show replaces it, and every close path takes it
        /// and nulls it before invoking.
        /// </summary>
        private Action<bool> _onClosed;
        /// <summary>依 sections 組裝區段並顯示；onClosed 於玩家按確認或關閉時回呼(true=確認)。</summary>
        public static void Open(List<SocietiesWeekPrizeSection> sections, Action<bool> onClosed = null)
        {
            // When the canvas cannot be resolved, the caller is still told, with false.
            LobbyCreate.Inst.CloneSocietiesWeekPrize(() =>
            {
                var canvas = MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasSocietiesWeekPrize>();
                if (canvas == null)
                {
                    onClosed?.Invoke(false);
                    return;
                }

                canvas.Show(sections, onClosed);
            });
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type != LobbyEventType.BACK)
            {
                return;
            }

            Close(false);
        }

        public void OnEventTrigger(SocietiesEvent events)
        {
            if (events.Type != SocietiesEventType.CloseInfo)
            {
                return;
            }

            Close(false);
        }

        /// <summary>
        /// Intro tweens are completed first, so sections sit at full alpha and their final position
        /// while hidden.
        /// </summary>
        public override void HideCanvas()
        {
            KillTweens();
            base.HideCanvas();
        }

        /// <summary>
        /// Every lookup tolerates a missing node. The sizes are measured here, before
        /// FitCardToContent ever resizes the card.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _title = Select(NodeTitle)?.GetComponent<Text>();
            _confirmText = Select(NodeConfirmText)?.GetComponent<Text>();
            _scroll = Select(NodeScroll)?.GetComponent<ScrollRect>();
            _content = Select(NodeContent)?.GetComponent<RectTransform>();
            _sectionTemplate = Select(NodeSectionTemplate);
            _cellTemplate = Select(NodeCellTemplate);
            _contentLayout = _content != null ? _content.GetComponent<VerticalLayoutGroup>() : null;
            if (_contentLayout != null)
            {
                _defaultPaddingTop = _contentLayout.padding.top;
                _defaultPaddingBottom = _contentLayout.padding.bottom;
            }

            var card = Select(NodeCard);
            _card = card != null ? card.GetComponent<RectTransform>() : null;
            _cardImage = card != null ? card.GetComponent<Image>() : null;
            _scrollRect = _scroll != null ? _scroll.GetComponent<RectTransform>() : null;
            _footerRule = Select(NodeFooterRule)?.GetComponent<RectTransform>();
            if (_card != null && _scrollRect != null)
            {
                _cardChrome = _card.sizeDelta.y - _scrollRect.sizeDelta.y;
                if (_footerRule != null)
                {
                    // Example: a scroll at y -120 with height 700 has its bottom at -820. A rule
                    // at -840 gives a gap of -20, which is reapplied after each resize.
                    _footerRuleGap = _footerRule.anchoredPosition.y - (_scrollRect.anchoredPosition.y - _scrollRect.sizeDelta.y);
                }
            }
            if (_sectionTemplate != null)
            {
                // Templates stay inactive so they never render. Clones are activated individually.
                _sectionTemplate.SetActive(false);
            }
            if (_cellTemplate != null)
            {
                _cellTemplate.SetActive(false);
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick(Select(NodeConfirm), OnClickConfirm, SoundType.ButtonClick);
            // 點遮罩或卡片只結束入場動畫，不關窗
            BindSilentClick(Select(NodeMask), SkipIntro);
            BindSilentClick(Select(NodeCard), SkipIntro);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
        }

        /// <summary>
        /// The canvas stays hidden until Show is called.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            KillTweens();
            // Destruction while open reports false once. Clearing the field first keeps a later
            // close from repeating the callback.
            var onClosed = _onClosed;
            _onClosed = null;
            onClosed?.Invoke(false);
            base.OnDestroy();
        }

        private void Show(List<SocietiesWeekPrizeSection> sections, Action<bool> onClosed)
        {
            // 上一份尚未關閉時，先以未確認結束它的回呼，再換上這份的。
            var previous = _onClosed;
            _onClosed = onClosed;
            previous?.Invoke(false);

            if (_title != null)
            {
                _title.text = SocietiesWeekPrizeDefine.Title;
            }

            if (_confirmText != null)
            {
                _confirmText.text = SocietiesWeekPrizeDefine.Confirm;
            }

            // Order matters here. Old sections go before new ones are built. Fitting runs after
            // ShowCanvas, and PlayIntro runs last because it reads each section's laid-out x as
            // the end point of its slide.
            Clear();
            var groups = Build(sections);
            ShowCanvas();
            FitCardToContent();
            if (_scroll != null)
            {
                _scroll.StopMovement();
                // A value of 1 is the top of the list.
                _scroll.verticalNormalizedPosition = 1f;
            }
            PlayIntro(groups);
        }

        /// <summary>
        /// 依內容調整面板長度：先以預設 padding 重排取得內容高度，
        /// 挑出最小能裝下的尺寸，套用到卡片、MainScroll 與底線；
        /// 內容比捲動區矮時，多出的高度平分到上下 padding，只有放不下時才可捲動。
        /// </summary>
        private void FitCardToContent()
        {
            if (_content == null)
            {
                return;
            }

            // Padding is reset and the layout rebuilt, so prefH measures the content without slack
            // from a previous fit.
            SetContentPadding(_defaultPaddingTop, _defaultPaddingBottom);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            if (_card == null || _scrollRect == null)
            {
                return;
            }

            float prefH = LayoutUtility.GetPreferredHeight(_content);
            // The content height plus the chrome is the card height needed. If Small were 600 and
            // Medium 800, content of 500 with chrome 200 would need 700 and would pick Medium.
            SocietiesPopupSize size = PickCardSize(prefH + _cardChrome);

            Vector2 popupSize = SocietiesPopupSizeTable.Get(size);
            float scrollH = popupSize.y - _cardChrome;
            _card.sizeDelta = new Vector2(_card.sizeDelta.x, popupSize.y);
            _scrollRect.sizeDelta = new Vector2(_scrollRect.sizeDelta.x, scrollH);
            if (_footerRule != null)
            {
                _footerRule.anchoredPosition = new Vector2(_footerRule.anchoredPosition.x,
                    _scrollRect.anchoredPosition.y - scrollH + _footerRuleGap);
            }
            ApplyCardSprite(size);

            if (prefH < scrollH)
            {
                // Example: scrollH 600 and prefH 451.5 give slack floor(148.5) = 148, split 74 top
                // and 74 bottom. A slack of 149 splits 74 top and 75 bottom, so the odd pixel goes
                // to the bottom.
                int slack = Mathf.FloorToInt(scrollH - prefH);
                SetContentPadding(_defaultPaddingTop + slack / 2, _defaultPaddingBottom + slack - slack / 2);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            }
            if (_scroll != null)
            {
                // Scrolling is enabled only when content is strictly taller than the area. Equal
                // heights do not scroll.
                _scroll.vertical = prefH > scrollH;
            }
        }

        /// <summary>
        /// When no size is tall enough, Large is returned anyway, and the overflow scrolls.
        /// </summary>
        private static SocietiesPopupSize PickCardSize(float needHeight)
        {
            for (var i = 0; i < CardSizes.Length; i++)
            {
                if (SocietiesPopupSizeTable.Get(CardSizes[i]).y >= needHeight)
                {
                    return CardSizes[i];
                }
            }

            return CardSizes[CardSizes.Length - 1];
        }

        private void SetContentPadding(int top, int bottom)
        {
            if (_contentLayout == null)
            {
                return;
            }

            RectOffset padding = _contentLayout.padding;
            // Equal values return early. Otherwise a new RectOffset replaces the padding, keeping
            // left and right.
            if (padding.top == top && padding.bottom == bottom)
            {
                return;
            }

            _contentLayout.padding = new RectOffset(padding.left, padding.right, top, bottom);
        }

        // 依面板尺寸換卡片底圖
        private void ApplyCardSprite(SocietiesPopupSize size)
        {
            int index = (int)size;
            // Only the upper bound is checked. A null sprite slot leaves the current sprite in
            // place.
            if (_cardImage == null || _cardSprites == null || index >= _cardSprites.Length)
            {
                return;
            }

            Sprite sprite = _cardSprites[index];
            if (sprite != null)
            {
                _cardImage.sprite = sprite;
            }
        }

        private void OnClickConfirm()
        {
            Close(true);
        }

        private void Close(bool confirmed)
        {
            // 先取出並置空，重入 Close 時不會重複回呼
            var onClosed = _onClosed;
            _onClosed = null;

            // Hides only when shown, then reports. The callback runs after the canvas is already
            // hidden.
            if (IsShow)
            {
                HideCanvas();
            }
            onClosed?.Invoke(confirmed);
        }

        /// <summary>
        /// Null entries are skipped. The returned groups are in section order, which PlayIntro uses
        /// for the stagger order.
        /// </summary>
        private List<CanvasGroup> Build(List<SocietiesWeekPrizeSection> sections)
        {
            var groups = new List<CanvasGroup>();
            if (_content == null || _sectionTemplate == null || sections == null)
            {
                return groups;
            }

            for (var i = 0; i < sections.Count; i++)
            {
                if (sections[i] == null)
                {
                    continue;
                }

                var group = AddSection(sections[i]);
                if (group != null)
                {
                    groups.Add(group);
                }
            }
            return groups;
        }

        private CanvasGroup AddSection(SocietiesWeekPrizeSection section)
        {
            var go = Instantiate(_sectionTemplate, _content);
            go.name = SectionName;
            go.SetActive(true);
            // Recorded so Clear can destroy the section on the next Show.
            _spawned.Add(go);

            var block = go.transform;
            var title = block.Find(NodeSectionTitle)?.GetComponent<Text>();
            if (title != null)
            {
                title.text = SocietiesWeekPrizeDefine.SectionName(section);
            }

            var date = block.Find(NodeSectionDate)?.GetComponent<Text>();
            if (date != null)
            {
                date.text = SocietiesWeekPrizeDefine.SectionDate(section);
            }

            var grid = block.Find(NodeGrid);
            if (grid != null)
            {
                var cellTemplate = grid.Find(NodeCellTemplate);
                if (cellTemplate != null)
                {
                    // 區段模板內自帶的物品格模板不顯示，移除
                    Destroy(cellTemplate.gameObject);
                }

                var rows = SortLikeGetItem(MergeSame(section.Awards));
                for (var i = 0; i < rows.Count; i++)
                {
                    AddCell(grid, rows[i]);
                }
            }

            var group = go.GetComponent<CanvasGroup>();
            // Added when missing, so the intro always has an alpha to fade.
            if (group == null)
            {
                group = go.AddComponent<CanvasGroup>();
            }
            return group;
        }

        private void AddCell(Transform grid, SocietiesAwardInfo award)
        {
            if (_cellTemplate == null)
            {
                return;
            }

            var go = Instantiate(_cellTemplate, grid);
            go.name = CellName;
            go.SetActive(true);

            var cell = go.transform;

            // 高階獎勵用金框，其餘用一般框
            var highTier = SocietiesWeekPrizeDefine.IsHighTier(award.PrizeType, award.TargetID);
            var frameGold = cell.Find(NodeFrameGold);
            if (frameGold != null)
            {
                frameGold.gameObject.SetActive(highTier);
            }
            var frame = cell.Find(NodeFrame);
            if (frame != null)
            {
                frame.gameObject.SetActive(!highTier);
            }

            var icon = cell.Find(NodeIcon)?.GetComponent<Image>();
            var skillBk = cell.Find(NodeSkillBk)?.GetComponent<Image>();
            // The background starts hidden. Only a successful SSR background load shows it again.
            if (skillBk != null)
            {
                skillBk.gameObject.SetActive(false);
            }
            if (icon != null)
            {
                // 技能碎片圖示尺寸由技能決定，圖示與背景層同尺寸
                if (award.PrizeType == "SkillCurrency")
                {
                    var skillSize = SocietiesWeekPrizeDefine.SkillIconSize(award.TargetID);
                    icon.rectTransform.sizeDelta = skillSize;
                    if (skillBk != null)
                    {
                        skillBk.rectTransform.sizeDelta = skillSize;
                    }

                    Singleton<ResourceService>.Inst.CancelItemIcon(icon);
                    SetSkillIcon(icon, skillBk, award.TargetID);
                }
                else
                {
                    Singleton<ResourceService>.Inst.SetItemIcon(icon, award.PrizeType, award.TargetID);
                }
            }

            var amount = cell.Find(NodeAmount)?.GetComponent<Text>();
            if (amount != null)
            {
                // An Amount of 3 shows "x3".
                amount.text = string.Format(AmountFormat, award.Amount);
            }

            // 項目說明重用 SocietiesAwardInfo 的 BindItemInfo/ShowItemInfo
            var prizeType = award.PrizeType;
            var targetID = award.TargetID;
            SocietiesAwardInfo.BindItemInfo(go, () =>
            {
                SkipIntro();
                SocietiesAwardInfo.ShowItemInfo(prizeType, targetID, false);
            });
        }

        /// <summary>
        /// 技能碎片格的圖示：
        /// <para>一般技能：左側圖 → img_Icon。</para>
        /// <para>SSR 技能：前景圖 → img_Icon，背景圖 → img_SkillBk（取得圖後才顯示）。</para>
        /// </summary>
        private static void SetSkillIcon(Image icon, Image skillBk, string targetID)
        {
            int unitClass, lgType;
            // On a parse failure the error is logged and the icon is left as the template had it.
            if (!SocietiesWeekPrizeDefine.TryParseSkillTarget(targetID, out unitClass, out lgType))
            {
                Debug.LogError($"[CanvasSocietiesWeekPrize] 技能碎片 TargetID 格式異常: {targetID}");
                return;
            }

            // 回呼時格子可能已被銷毀
            System.Action<Sprite> apply = sprite =>
            {
                if (icon != null)
                {
                    icon.sprite = sprite;
                }
            };

            // A normal skill loads one sprite. An SSR skill loads a foreground for the icon and,
            // when the background image exists, a separate background sprite.
            if (!SocietiesWeekPrizeDefine.IsSsrSkill(targetID))
            {
                Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(lgType, unitClass, apply);
                return;
            }

            Singleton<SkillTextureCacheData>.Inst.LoadSkillFgSprite(lgType, unitClass, apply);
            if (skillBk == null)
            {
                return;
            }
            Singleton<SkillTextureCacheData>.Inst.LoadSkillBkSprite(lgType, unitClass, sprite =>
            {
                if (skillBk == null)
                {
                    return;
                }

                skillBk.sprite = sprite;
                // The background is shown only when a sprite actually arrived.
                skillBk.gameObject.SetActive(sprite != null);
            });
        }

        /// <summary>
        /// 同一分區內同物品合併：判定鍵 = prizeType|targetID。保留首次出現順序，數量相加，不改動原資料。
        /// </summary>
        private static List<SocietiesAwardInfo> MergeSame(List<SocietiesAwardInfo> awards)
        {
            // Example: Gold|1 x100, Gem|2 x5, Gold|1 x50 becomes Gold|1 x150 and Gem|2 x5. Null
            // entries are dropped. A null list gives an empty result.
            var merged = new List<SocietiesAwardInfo>();
            if (awards == null)
            {
                return merged;
            }

            var mergeIndex = new Dictionary<string, SocietiesAwardInfo>();
            for (var i = 0; i < awards.Count; i++)
            {
                var src = awards[i];
                if (src == null)
                {
                    continue;
                }

                var key = src.PrizeType + '|' + src.TargetID;
                SocietiesAwardInfo existing;
                if (mergeIndex.TryGetValue(key, out existing))
                {
                    existing.Amount += src.Amount;
                    continue;
                }

                // New objects are built so that summing Amount never changes section.Awards.
                var copy = new SocietiesAwardInfo
                {
                    PrizeType = src.PrizeType,
                    TargetID = src.TargetID,
                    Amount = src.Amount,
                };
                mergeIndex.Add(key, copy);
                merged.Add(copy);
            }

            return merged;
        }

        /// <summary>
        /// 格子排序：技能碎片排在其他物品之後；同類依數量由大到小（穩定排序）。
        /// </summary>
        private static List<SocietiesAwardInfo> SortLikeGetItem(List<SocietiesAwardInfo> awards)
        {
            // OrderBy on a bool puts false before true, so non-skill items come first. LINQ
            // ordering is stable, so equal amounts keep their merge order.
            return awards.OrderBy(a => a.PrizeType == "SkillCurrency")
                .ThenByDescending(a => a.Amount)
                .ToList();
        }

        // 各段依序延遲 min(0.2, 0.75/(n-1)) 秒，各以 0.25 秒淡入並由右滑入
        private void PlayIntro(List<CanvasGroup> groups)
        {
            // Leftover tweens are killed where they stand, because each group's alpha and position
            // are reset right after.
            KillIntro(false);
            int count = groups.Count;
            if (count == 0)
            {
                return;
            }

            float stagger = count > 1 ? Mathf.Min(IntroMaxStagger, IntroTotalStagger / (count - 1)) : 0f;
            for (var i = 0; i < count; i++)
            {
                var group = groups[i];
                var rect = (RectTransform)group.transform;
                float endX = rect.anchoredPosition.x;
                float delay = i * stagger;

                // Each section starts transparent and 80 units to the right of its laid-out x.
                group.alpha = 0f;
                rect.anchoredPosition = new Vector2(endX + IntroOffsetX, rect.anchoredPosition.y);

                _introTweens.Add(group.DOFade(1f, IntroItemDuration).SetDelay(delay));
                _introTweens.Add(rect.DOAnchorPosX(endX, IntroItemDuration).SetDelay(delay).SetEase(Ease.OutCubic));
            }
        }

        // 入場動畫立刻結束（Complete=true 落到終態）
        private void SkipIntro()
        {
            KillIntro(true);
        }

        private void KillIntro(bool complete)
        {
            // With complete set to true, each live tween jumps to its end value before being
            // killed. The list is emptied either way.
            for (var i = 0; i < _introTweens.Count; i++)
            {
                var tween = _introTweens[i];
                if (tween != null && tween.IsActive())
                {
                    tween.Kill(complete);
                }
            }
            _introTweens.Clear();
        }

        private void KillTweens()
        {
            KillIntro(true);
        }

        private void Clear()
        {
            KillTweens();
            for (var i = 0; i < _spawned.Count; i++)
            {
                var go = _spawned[i];
                if (go == null)
                {
                    continue;
                }
                // Deactivating first drops the section from the layout group immediately. Destroy
                // is deferred, so without this the following fit in the same frame would still
                // count old sections.
                go.SetActive(false);
                Destroy(go);
            }
            _spawned.Clear();
        }

        private GameObject Select(string node)
        {
            return Utilities.Select(RootTransformCache, transform, node);
        }

        // 無音效的點擊
        private static void BindSilentClick(GameObject go, Action call)
        {
            if (go == null)
            {
                return;
            }

            // Assigning OnClickCall replaces any earlier handler instead of adding another. The
            // component is reused when already present.
            go.GetOrAddComponent<ClickEvent>().OnClickCall = call;
        }

        private static void BindClick(GameObject go, Action call, SoundType soundType)
        {
            if (go == null)
            {
                return;
            }

            // Same reuse as above, with the given sound type set before the handler.
            var clickEvent = go.GetOrAddComponent<ClickEventWithSound>();
            clickEvent.SoundType = soundType;
            clickEvent.OnClickCall = call;
        }
    }
}
