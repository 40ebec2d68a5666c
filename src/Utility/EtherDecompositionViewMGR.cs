/*
 * Drives the skill-card decomposition panel: it builds the character strip from cached character
 * data, builds the selected character's card list from cached skill data (working out each card's
 * surplus currency beyond what its level needs), and filters that list by rarity and
 * attack/defence flags into rows of four. Selections are stored per character in _decCurrencyDic,
 * and UpdateResult sums every character's entries into per-rarity card counts and yields shown in
 * the result area. The result area slides open when anything is selected and collapses when
 * nothing is, moving the frame's parent and shortening the skill scroller to match. Callers set
 * the character through UpdateDecompositionCharacterSelect before UpdateSkillFilter, OnClickFull
 * or RefreshSkillCurrency, since those work on characterID and characterSkill.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// Inspector-wired view component; apart from the serialized references, its state covers the
    /// one currently selected character plus the selection totals kept for every character.
    /// </summary>
    public class EtherDecompositionViewMGR : MonoBehaviour
    {
        /// <summary>
        /// Arrow on the result toggle; SetArrow either swaps its Image sprite or flips it
        /// vertically through localScale.
        /// </summary>
        [SerializeField] RectTransform _imgArrow;
        /// <summary>
        /// Optional art for the expanded and collapsed states; if the sprite for the current state
        /// is unset, SetArrow falls back to flipping the scale.
        /// </summary>
        [SerializeField] Sprite _spriteArrowExpand;
        [SerializeField] Sprite _spriteArrowCollapse;
        /// <summary>
        /// Shown and hidden through alpha and raycast flags rather than SetActive, so the
        /// GameObject and its state stay alive while hidden.
        /// </summary>
        public CanvasGroup canvasGroup;
        /// <summary>
        /// Character strip; its cells are instantiated straight under its content by
        /// SetEtherCharacterList, not recycled.
        /// </summary>
        public ScrollRect etherCharacter_loopScrollRect;
        public LoopScrollRect etherSkill_loopScrollRect;
        /// <summary>
        /// Only its Prefab is used here, as the template for each character cell.
        /// </summary>
        public EtherCharacterLoopScrollInitialize etherCharacter_LoopScrollInitialize;
        /// <summary>
        /// Skill list driver; it receives rows of SkillsPerRow cards, either rebuilt through
        /// SetListBank or updated in place through RefreshListBank.
        /// </summary>
        public EtherSkillLoopScrollInitialize etherSkill_LoopScrollInitialize;

        /// <summary>
        /// sprite_on and sprite_off are swapped onto img_button to show whether the one-click
        /// select-all is on.
        /// </summary>
        public Sprite sprite_on;
        public Sprite sprite_off;
        public Image img_button;

        /// <summary>
        /// Result texts receive the per-rarity yield; the Count texts below receive the number of
        /// cards selected for that rarity.
        /// </summary>
        public Text txt_DecompositionResult_R;
        public Text txt_DecompositionResult_SR;
        public Text txt_DecompositionResult_SSR;
        public Text txt_DecompositionCount_R;
        public Text txt_DecompositionCount_SR;
        public Text txt_DecompositionCount_SSR;

        /// <summary>
        /// Live character cells, kept so the next rebuild can destroy them before creating new
        /// ones.
        /// </summary>
        private List<EtherCharacterCell> _characterCells = new List<EtherCharacterCell>();

        /// <summary>
        /// Per-rarity result rows, hidden whenever that rarity has no selected cards.
        /// </summary>
        public GameObject obj_Result_R;
        public GameObject obj_Result_SR;
        public GameObject obj_Result_SSR;

        /// <summary>
        /// Cards of the selected character only, rebuilt by UpdateMoreCurrency; each card's
        /// DecompositionCount is the amount chosen for decomposition.
        /// </summary>
        private List<EtherSkillClass> characterSkill = new List<EtherSkillClass>();
        /// <summary>
        /// A characterID of 0 means no character is selected, so the answer is false then even if
        /// old cards remain.
        /// </summary>
        public bool HasCharacterSkill => characterID != 0 && characterSkill.Count > 0;
        /// <summary>
        /// Totals summed over every character in _decCurrencyDic: SelectCount_* is the number of
        /// cards and DecompositionCount_* is SELL_PRICE times that number.
        /// </summary>
        private int SelectCount_R;
        private int SelectCount_SR;
        private int SelectCount_SSR;
        private int DecompositionCount_R;
        private int DecompositionCount_SR;
        private int DecompositionCount_SSR;
        /// <summary>
        /// Currently selected character; 0 until one is chosen.
        /// </summary>
        private int characterID;
        /// <summary>
        /// State of the one-click select-all toggle for the current character.
        /// </summary>
        private bool isFullAll;

        /// <summary>
        /// Selections keyed by character ID, one DecompositionSkillCurrency per skill, so totals
        /// can span several characters.
        /// </summary>
        private Dictionary<int, List<DecompositionSkillCurrency>> _decCurrencyDic = new Dictionary<int, List<DecompositionSkillCurrency>>();
        /// <summary>
        /// Whether the result area is expanded; ShowDecompositionData and AutoExpandResult both
        /// keep it in step with SetResultExpand.
        /// </summary>
        private bool _isShowDecomposition;
        /// <summary>
        /// Filter flags last passed to UpdateSkillFilter; FilterState reads them and OnClickFull
        /// reuses them when it rebuilds the list.
        /// </summary>
        private bool _isShowR;
        private bool _isShowSR;
        private bool _isShowSSR;
        private bool _isShowAtk;
        private bool _isShowDef;

        /// <summary>
        /// Result frame; its parent is the RectTransform that gets moved and animated, not the
        /// frame itself.
        /// </summary>
        public RectTransform _rectFrame;
        /// <summary>
        /// NaN marks that the skill scroller's original bottom offset has not been captured yet.
        /// </summary>
        private float _skillScrollBottom = float.NaN;
        /// <summary>
        /// Parent anchoredPosition.y in the collapsed and expanded states.
        /// </summary>
        private const float ResultCollapseY = -98f;
        private const float ResultExpandY = 180f;
        /// <summary>
        /// Distance handed to PlaySlideUp each time the result area opens.
        /// </summary>
        private const float ResultSlideDistance = 240f;
        /// <summary>
        /// Created on first use on the frame's parent and cached afterwards.
        /// </summary>
        private EtherUIMotion _resultMotion;
        /// <summary>
        /// A y scale of -1 turns the arrow upside down for the expanded state.
        /// </summary>
        private static readonly Vector3 ArrowExpand = new Vector3(1f, -1f, 1f);
        private static readonly Vector3 ArrowCollapse = new Vector3(1f, 1f, 1f);

        // 我的爆灵卡Tab：结算区与标题的间距、其与分解文字的间距
        private const float ResultHintGap = 30f;
        /// <summary>
        /// Space between the hint icon's outer edge and the inner end of each coloured line.
        /// </summary>
        private const float ResultLineGap = 4f;
        /// <summary>
        /// Cards per row in the skill list; BuildFilteredRows starts a new row every time this many
        /// have been placed.
        /// </summary>
        private const int SkillsPerRow = 4;
        private const string MsgEmptyOverflowKey = "dismantleShards";
        /// <summary>
        /// Passed with every child path to Utilities.Select in ShowCanvas.
        /// </summary>
        private readonly Dictionary<string, GameObject> _localizeCache
            = new Dictionary<string, GameObject>();

        /// <summary>
        /// 初始化UI
        /// </summary>
        public void InitializeUI()
        {
            // Horizontal 0 puts the character strip at its left start; vertical 1 puts the skill
            // list at its top.
            etherCharacter_loopScrollRect.horizontalNormalizedPosition = 0;
            etherSkill_loopScrollRect.verticalNormalizedPosition = 1;
            etherSkill_LoopScrollInitialize.Initialize();
            // Zeroes every total and hides all three result rows.
            ResetSelect();
        }

        /// <summary>
        /// Builds one entry per cached character, in cache order, each marked as decomposable, and
        /// rebuilds the strip from them.
        /// </summary>
        public void SetCharacter()
        {
            List<EtherCharacterClass> characterClasses = new List<EtherCharacterClass>();
            foreach (CharacterDataInfo characterDataInfo in CacheData.Inst.CharacterListInfo.Characters)
            {
                EtherCharacterClass etherCharacterClass = new EtherCharacterClass();
                etherCharacterClass.CharacterID = characterDataInfo.CharacterID;
                etherCharacterClass.IsDecomposition = true;// 设置为true代表這裡顯示的都是可以分解的
                characterClasses.Add(etherCharacterClass);
            }

            // Destroys any previous cells before instantiating new ones.
            SetEtherCharacterList(characterClasses);
        }

        /// <summary>
        /// 显示视图
        /// </summary>
        public void ShowCanvas()
        {
            // All three flags are set together so the view is visible and accepts clicks.
            canvasGroup.alpha = 1;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
            // 左右线图依彩度补值标题的中文版宽，切语言时套到对应宽度
            Text title1 = Utilities.Select(_localizeCache, transform,
                "ResultLayout/Frame/txt_SelectTitle (1)")?.GetComponent<Text>();
            // Titles are refreshed on each show so a language change takes effect; a missing child
            // is simply skipped.
            if (title1 != null)
                title1.text = LocalizationMGR.Inst.GetLocalizedString("8165");
            Text title2 = Utilities.Select(_localizeCache, transform,
                "ResultLayout/Frame/txt_SelectTitle (2)")?.GetComponent<Text>();
            if (title2 != null)
                title2.text = LocalizationMGR.Inst.GetLocalizedString("8166");
            Text resultTitle = Utilities.Select(_localizeCache, transform,
                "ResultLayout/Frame/txt_DecompositionResultTitle")?.GetComponent<Text>();
            if (resultTitle != null)
                resultTitle.text = LocalizationMGR.Inst.GetLocalizedString("8198");
            // 「分解結果」标题与左右彩度线的位置依文字宽置中
            GameObject hint = Utilities.Select(_localizeCache, transform,
                "ResultLayout/Frame/img_shop_icon_hint3");
            // Positioning needs both the title and the hint icon; if either is missing, the lines
            // keep their current layout.
            if (resultTitle != null && hint != null)
            {
                RectTransform hintRT = (RectTransform)hint.transform;
                RectTransform titleRT = resultTitle.rectTransform;
                // Example: a title centred at x 0 with preferredWidth 100 gives halfW 50 and a
                // left edge at -50; a hint 40 wide is then centred at -50 - 30 - 20 = -100.
                float halfW = resultTitle.preferredWidth * 0.5f;
                float titleLeft = titleRT.anchoredPosition.x - halfW;
                hintRT.anchoredPosition = new Vector2(
                    titleLeft - ResultHintGap - hintRT.sizeDelta.x * 0.5f,
                    hintRT.anchoredPosition.y);
                // Continuing the example: innerGap = 50 + 30 + 40 + 4 = 124, so the left line's
                // inner end goes to -124 and the right line's to +124, mirrored about the title
                // centre.
                float innerGap = halfW + ResultHintGap + hintRT.sizeDelta.x + ResultLineGap;
                // The left line takes the negative side; a missing line object is ignored inside
                // FitResultLine.
                FitResultLine(Utilities.Select(_localizeCache, transform, "ResultLayout/Frame/img_line"),
                    titleRT.anchoredPosition.x - innerGap, false);
                FitResultLine(Utilities.Select(_localizeCache, transform, "ResultLayout/Frame/img_line_r"),
                    titleRT.anchoredPosition.x + innerGap, true);
            }
        }

        /// <summary>依「分解結果」的间距重拉彩度线：长度要刚好、彩度的反射光不可跟文字重叠，中文版特短的字串也要铺满一条</summary>
        private static void FitResultLine(GameObject line, float innerX, bool isRight)
        {
            // The line's outer end stays fixed and only its inner end moves to innerX, so calling
            // this on every ShowCanvas gives the same result.
            if (line == null) return;
            RectTransform lineRT = (RectTransform)line.transform;
            // Outer end from the current centre and width: the right edge for the right line, the
            // left edge for the left line.
            float outerX = isRight
                ? lineRT.anchoredPosition.x + lineRT.sizeDelta.x * 0.5f
                : lineRT.anchoredPosition.x - lineRT.sizeDelta.x * 0.5f;
            // Example (left line): centre -200, width 100 gives outer -250; with innerX -124 the
            // new width is 126. If the title is so wide that innerX passes the outer end, the
            // width is clamped to 0.
            float gap = Mathf.Max(0f, isRight ? outerX - innerX : innerX - outerX);
            lineRT.sizeDelta = new Vector2(gap, lineRT.sizeDelta.y);
            // The new centre is half the new width in from the fixed outer end; in the example
            // -250 + 63 = -187.
            lineRT.anchoredPosition = new Vector2(
                isRight ? outerX - gap * 0.5f : outerX + gap * 0.5f,
                lineRT.anchoredPosition.y);
        }

        /// <summary>
        /// 隐藏视图
        /// </summary>
        public void HideCanvas()
        {
            // Fully transparent and ignored by raycasts; the panel's data is left untouched.
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        /// <summary>
        /// 清空
        /// </summary>
        public void ClearFull()
        {
            // Turns the select-all toggle off and drops the stored selections of every character;
            // the displayed totals are not redrawn here.
            isFullAll = false;
            img_button.sprite = sprite_off;
            _decCurrencyDic.Clear();
        }

        /// <summary>
        /// 清空
        /// </summary>
        public void Clear()
        {
            // Full reset: the filters are turned off, the result area is collapsed, the selections
            // are dropped and the totals are zeroed and hidden.
            characterSkill = new List<EtherSkillClass>();
            _isShowR = false;
            _isShowSR = false;
            _isShowSSR = false;
            _isShowAtk = false;
            _isShowDef = false;
            // Set to false together with the collapse so a later AutoExpandResult sees the state
            // change and expands again.
            _isShowDecomposition = false;
            SetResultExpand(false);
            ClearFull();
            ResetSelect();
        }

        /// <summary>  
        /// 打开或关闭分解详细页面  
        /// </summary>  
        public void ShowDecompositionData()
        {
            // Manual toggle; the slide animation plays only when the area opens.
            _isShowDecomposition = !_isShowDecomposition;
            SetResultExpand(_isShowDecomposition);
            if (_isShowDecomposition)
            {
                PlayResultSlide();
            }
        }

        /// <summary>选取爆灵卡时结算区自动弹出（R/SR/SSR任一有选取即弹出），全部取消才收起</summary>
        private void AutoExpandResult()
        {
            // Example: 0 R, 2 SR and 0 SSR selected sum to 2, so the area should be open; it
            // closes only when all three counts are 0.
            bool shouldExpand = SelectCount_R + SelectCount_SR + SelectCount_SSR > 0;
            // Returning when nothing changes keeps the slide from replaying on every selection
            // change while the area is already open.
            if (shouldExpand == _isShowDecomposition)
                return;
            _isShowDecomposition = shouldExpand;
            SetResultExpand(shouldExpand);
            if (shouldExpand)
            {
                PlayResultSlide();
            }
        }

        private void PlayResultSlide()
        {
            // Without a RectTransform parent nothing is animated.
            RectTransform parent = _rectFrame.parent as RectTransform;
            if (parent == null) return;
            // The motion component is fetched or added once on the parent and configured before
            // its first use.
            if (_resultMotion == null)
            {
                _resultMotion = parent.gameObject.GetOrAddComponent<EtherUIMotion>();
                _resultMotion.PressOnClick = false;
            }
            _resultMotion.PlaySlideUp(ResultSlideDistance);
        }

        private void SetResultExpand(bool isExpand)
        {
            // Arrow first, then the frame's parent position, then the skill scroller's bottom
            // edge, all for the same state.
            SetArrow(isExpand);
            RectTransform parent = _rectFrame.parent as RectTransform;
            if (parent != null)
            {
                // 结算缓动可能有滑入动画尚未结束，立即移到静止终点避免与本次位移互相覆盖
                if (_resultMotion != null) _resultMotion.Stop();
                Vector2 position = parent.anchoredPosition;
                // Snaps y to 180 when expanded or -98 when collapsed, keeping x.
                parent.anchoredPosition = new Vector2(position.x, isExpand ? ResultExpandY : ResultCollapseY);
            }

            // Skill scroller whose bottom edge rises when the result area opens, so the two do not
            // overlap.
            RectTransform skillScrollRT = etherSkill_loopScrollRect.transform as RectTransform;
            // 首次记下基准bottom，避免展开时以已经差移过的值再计算
            if (float.IsNaN(_skillScrollBottom)) _skillScrollBottom = skillScrollRT.offsetMin.y;
            // The offset is always taken from the captured baseline, so repeated calls do not add
            // up; for example, a baseline of 20 gives 298 when expanded and 20 when collapsed.
            float bottomY = isExpand ? _skillScrollBottom + 278f : _skillScrollBottom;
            skillScrollRT.offsetMin = new Vector2(skillScrollRT.offsetMin.x, bottomY);
        }

        private void SetArrow(bool isExpand)
        {
            // 优先用美术层给的贴图（向上／向下箭头PNG）
            Sprite artSprite = isExpand ? _spriteArrowExpand : _spriteArrowCollapse;
            // The Image is looked up on each call; without one, only the scale fallback is used.
            Image arrowImage = _imgArrow.GetComponent<Image>();
            if (artSprite != null && arrowImage != null)
            {
                arrowImage.sprite = artSprite;
                // 贴图已区分展开／收起，箭头本身不翻转
                _imgArrow.localScale = ArrowCollapse;
            }
            else
            {
                // No art sprite: a vertical flip marks the expanded state.
                _imgArrow.localScale = isExpand ? ArrowExpand : ArrowCollapse;
            }
        }

        /// <summary>
        /// 更新选中角色
        /// </summary>
        /// <param name="characterID"></param>
        public void UpdateDecompositionCharacterSelect(int characterID, List<EtherSkillClass> decompositionAll)
        {
            // Stored selections for every character are dropped when the selected character
            // changes.
            _decCurrencyDic.Clear();

            // Must be set before UpdateMoreCurrency, which builds characterSkill from this ID.
            this.characterID = characterID;
            if (_decCurrencyDic.ContainsKey(characterID))
            {
                foreach (DecompositionSkillCurrency decCurrency in _decCurrencyDic[characterID])
                {
                    if (decCurrency.Full)
                    {
                        img_button.sprite = sprite_on;
                        isFullAll = true;
                        break;
                    }
                }
            }
            else
            {
                img_button.sprite = sprite_off;
                isFullAll = false;
            }

            // Rebuilds the character's cards, carrying over any DecompositionCount already chosen
            // in decompositionAll.
            UpdateMoreCurrency(decompositionAll);

            // With select-all off, the totals are zeroed and rebuilt from decompositionAll, which
            // also opens or closes the result area.
            if (!isFullAll)
            {
                ResetSelect();
                UpdateResult(decompositionAll);
            }
        }

        /// <summary>
        /// 更新多个货币清单
        /// </summary>
        /// <param name="decompositionAll">Decomposition all.</param>
        public void UpdateMoreCurrency(List<EtherSkillClass> decompositionAll)
        {
            // Works only for an ID found in CharacterTable; otherwise characterSkill keeps its
            // previous contents.
            if (CharacterTable.Inst.FindDataByID(characterID) != null)
            {
                characterSkill.Clear();
                // With no cached skill data, characterSkill stays empty after the clear above.
                if(CacheData.Inst.SkillListInfo != null)
                {
                // Every character's skills are examined, but only those belonging to characterID
                // are kept further down.
                foreach (SkillsObj skillsObj in CacheData.Inst.SkillListInfo.Skills)
                {
                    foreach (SkillsInfo skillsInfo in skillsObj.Datas)
                    {
                        EtherSkillClass etherSkillClass = new EtherSkillClass();
                        SkillClass skillClass = SkillTable.Inst.FindDataByID(skillsInfo.ID);
                        etherSkillClass.CharacterID = skillsObj.CharacterID;
                        etherSkillClass.SkillID = skillsInfo.ID;
                        etherSkillClass.Level = skillsInfo.Level;
                        // Owned card count, read from the item keyed by type "SkillCurrency" and
                        // "skillID-characterID", then cast to int.
                        etherSkillClass.Currency = (int)ItemTool.Inst.GetItem("SkillCurrency", $"{skillsInfo.ID}-{skillsObj.CharacterID}");
                        etherSkillClass.LockCurrency = 0;
                        etherSkillClass.SkillClass = skillClass;
                        long totalCurrency = 0;
                        // Amount needed for the current level, looked up by rarity, rank and
                        // level; with no table entry it stays 0, so every owned card counts as
                        // surplus.
                        if (skillClass != null)
                        {
                            totalCurrency = SkillUpLevelTable.Inst.FindTotalCurrency(skillClass.RARITY, skillClass.SKILL_RANK, skillsInfo.Level);
                        }
                        // Example: 12 owned with 10 needed gives MoreCurrency 2; with 8 owned,
                        // MoreCurrency keeps its default.
                        if (etherSkillClass.Currency - totalCurrency > 0)
                        {
                            long moreCurrency = etherSkillClass.Currency - totalCurrency;
                            if (moreCurrency > 0)
                            {
                                etherSkillClass.MoreCurrency = (int)moreCurrency;
                            }
                        }

                        // Matching is by SkillID only; if several entries match, the last one
                        // wins.
                        foreach (EtherSkillClass etherSkillClass1 in decompositionAll)
                        {
                            if (etherSkillClass1.SkillID == skillsInfo.ID)
                            {
                                etherSkillClass.DecompositionCount = etherSkillClass1.DecompositionCount;
                            }
                        }
                        if (skillsObj.CharacterID == characterID)
                        {
                            characterSkill.Add(etherSkillClass);
                        }
                    }
                }
                }
            }
        }

        /// <summary>
        /// 更新技能清单
        /// </summary>
        /// <param name="isShowR"></param>
        /// <param name="isShowSR"></param>
        /// <param name="isShowSSR"></param>
        /// <param name="isShowAtk"></param>
        /// <param name="isShowDef"></param>
        public void UpdateSkillFilter(bool isShowR, bool isShowSR, bool isShowSSR, bool isShowAtk, bool isShowDef)
        {
            // The flags are stored first because FilterState reads them while the rows are built.
            _isShowR = isShowR;
            _isShowSR = isShowSR;
            _isShowSSR = isShowSSR;
            _isShowAtk = isShowAtk;
            _isShowDef = isShowDef;
            if (characterSkill != null)
            {
                // Full rebuild: the list is refilled and given new rows.
                SetEtherSkillList(BuildFilteredRows());
            }
        }

        /// <summary>更新角色時用：貨幣數會變動時，只把舊容器的技能格資料原地更新，cell不重建、捲動位置維持原本</summary>
        public void RefreshSkillCurrency(List<EtherSkillClass> decompositionAll)
        {
            // With no character selected there is nothing to refresh.
            if (characterID == 0)
                return;
            UpdateMoreCurrency(decompositionAll);
            // Same filter, but RefreshListBank updates the existing rows in place instead of
            // SetListBank's rebuild.
            etherSkill_LoopScrollInitialize.RefreshListBank(BuildFilteredRows());
        }

        /// <summary>
        /// 一键点击Button
        /// </summary>
        public void OnClickFull()
        {
            // The toggle flips first; everything below acts on the new value.
            isFullAll = !isFullAll;
            SoundEvent.Trigger(SoundEventType.PlayUISound, SceneType.None, SoundStateType.UIClick, "ButtonClick");

            // Cards chosen by this click; it stays empty when the toggle is turning off.
            List<EtherSkillClass> decompositionAll = new List<EtherSkillClass>();
            // Becomes true once any card of the character has surplus; if it stays false, the
            // no-surplus message is shown.
            bool isNoCurrency = false;
            foreach (EtherSkillClass etherSkillClass in characterSkill)
            {
                if (etherSkillClass.CharacterID == characterID)
                {
                    if (etherSkillClass.MoreCurrency > 0)
                    {
                        if (!isNoCurrency)
                        {
                            // 只是角色至少有一张可以分解
                            isNoCurrency = true;
                        }
                        // Turning on: cards passing the current filter get their whole surplus
                        // selected, and the others are set to 0, each reported through
                        // EtherWorkshopEvent.
                        if (isFullAll)
                        {
                            if (FilterState(etherSkillClass.SkillClass))
                            {
                                // Example: a card with MoreCurrency 5 gets DecompositionCount 5,
                                // and the event carries the same 5.
                                etherSkillClass.DecompositionCount = etherSkillClass.MoreCurrency;
                                decompositionAll.Add(etherSkillClass);

                                // 通知下層寫入選取的爆靈卡
                                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.UpdateSelectEtherSkill, 0, etherSkillClass.CharacterID, etherSkillClass.SkillID, null, etherSkillClass.MoreCurrency, etherSkillClass, isFinish: true);
                            }
                            else
                            {
                                etherSkillClass.DecompositionCount = 0;
                                // 通知下層清除選取的爆靈卡
                                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.UpdateSelectEtherSkill, 0, etherSkillClass.CharacterID, etherSkillClass.SkillID, null, 0, etherSkillClass, isFinish: true);
                            }
                        }
                        else
                        {
                            // Turning off: every entry with this SkillID is zeroed and the event
                            // reports a count of 0.
                            foreach (EtherSkillClass etherSkillClass1 in characterSkill)
                            {
                                if (etherSkillClass1.SkillID == etherSkillClass.SkillID)
                                {
                                    etherSkillClass1.DecompositionCount = 0;
                                }
                            }
                            // 通知下層清除選取的爆靈卡
                            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.UpdateSelectEtherSkill, 0, etherSkillClass.CharacterID, etherSkillClass.SkillID, null, 0, etherSkillClass, isFinish: true);
                        }
                    }
                    else
                    {
                        // A card with no surplus is zeroed and reported as 0 whichever way the
                        // toggle went.
                        foreach (EtherSkillClass etherSkillClass1 in characterSkill)
                        {
                            if (etherSkillClass1.SkillID == etherSkillClass.SkillID)
                            {
                                etherSkillClass1.DecompositionCount = 0;
                            }
                        }
                        // 通知下層清除選取的爆靈卡
                        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.UpdateSelectEtherSkill, 0, etherSkillClass.CharacterID, etherSkillClass.SkillID, null, 0, etherSkillClass, isFinish: true);
                    }
                }
            }

            if (!isNoCurrency)
            {
                OnNoCurrency();
            }

            // If the filter hid every card with surplus, nothing was selected, so the toggle falls
            // back to off.
            if (decompositionAll.Count == 0)
            {
                isFullAll = false;
            }
            if (isFullAll)
            {
                img_button.sprite = sprite_on;
            }
            else
            {
                // On the off path, the list is rebuilt so the zeroed counts show in the cells.
                UpdateSkillFilter(_isShowR, _isShowSR, _isShowSSR, _isShowAtk, _isShowDef);
                img_button.sprite = sprite_off;
            }
            // When on, UpdateResult counts each card's MoreCurrency; when off, the empty list
            // leaves the current character with no stored selection.
            UpdateResult(decompositionAll, isFullAll);
        }

        /// <summary>
        /// 更新分解数据
        /// </summary>
        /// <param name="characterID"></param>
        /// <param name="skillID"></param>
        /// <param name="count"></param>
        public void UpdateDic(int characterID, int skillID, int count)
        {
            // Records one card's selection for a character without recomputing totals or the UI;
            // UpdateResult later replaces the list stored for the current characterID.
            SkillClass skillClass = SkillTable.Inst.FindDataByID(skillID);
            ItemClass itemClass = ItemTable.Inst.FindDataByType("SkillCurrency", $"{skillID}-{characterID}");
            // An existing entry for the skill is updated in place; otherwise a new one is appended
            // to the character's list.
            if (_decCurrencyDic.ContainsKey(characterID))
            {
                bool isfind = false;
                foreach (DecompositionSkillCurrency decCurrencys in _decCurrencyDic[characterID])
                {
                    if (decCurrencys.SkillID == skillID)
                    {
                        isfind = true;
                        // Only the fields for the skill's rarity are written; an entry's other
                        // rarities keep their values, and an unknown rarity writes nothing.
                        switch (skillClass.RARITY)
                        {
                            case "R":
                                {
                                    decCurrencys.SelectCount_R = count;
                                    // Yield is SELL_PRICE times count; for example, price 5 and 3
                                    // cards give 15.
                                    decCurrencys.DecompositionCount_R = itemClass.SELL_PRICE * count;
                                }
                                break;
                            case "SR":
                                {
                                    decCurrencys.SelectCount_SR = count;
                                    decCurrencys.DecompositionCount_SR = itemClass.SELL_PRICE * count;
                                }
                                break;
                            case "SSR":
                                {
                                    decCurrencys.SelectCount_SSR = count;
                                    decCurrencys.DecompositionCount_SSR = itemClass.SELL_PRICE * count;
                                }
                                break;
                        }
                    }
                }
                // No entry for this skill yet, so one is created for it.
                if (!isfind)
                {
                    DecompositionSkillCurrency decCurrencys = new DecompositionSkillCurrency();
                    decCurrencys.SkillID = skillID;
                    switch (skillClass.RARITY)
                    {
                        case "R":
                            {
                                decCurrencys.SelectCount_R = count;
                                decCurrencys.DecompositionCount_R = itemClass.SELL_PRICE * count;
                            }
                            break;
                        case "SR":
                            {
                                decCurrencys.SelectCount_SR = count;
                                decCurrencys.DecompositionCount_SR = itemClass.SELL_PRICE * count;
                            }
                            break;
                        case "SSR":
                            {
                                decCurrencys.SelectCount_SSR = count;
                                decCurrencys.DecompositionCount_SSR = itemClass.SELL_PRICE * count;
                            }
                            break;
                    }
                    _decCurrencyDic[characterID].Add(decCurrencys);
                }
            }
            else
            {
                // First selection for this character, so its list is created with a single entry.
                List<DecompositionSkillCurrency> decCurrencys = new List<DecompositionSkillCurrency>();
                DecompositionSkillCurrency decCurrency = new DecompositionSkillCurrency();
                decCurrency.SkillID = skillID;
                switch (skillClass.RARITY)
                {
                    case "R":
                        {
                            decCurrency.SelectCount_R = count;
                            decCurrency.DecompositionCount_R = itemClass.SELL_PRICE * count;
                        }
                        break;
                    case "SR":
                        {
                            decCurrency.SelectCount_SR = count;
                            decCurrency.DecompositionCount_SR = itemClass.SELL_PRICE * count;
                        }
                        break;
                    case "SSR":
                        {
                            decCurrency.SelectCount_SSR = count;
                            decCurrency.DecompositionCount_SSR = itemClass.SELL_PRICE * count;
                        }
                        break;
                    default:
                        break;
                }
                decCurrencys.Add(decCurrency);

                _decCurrencyDic.Add(characterID, decCurrencys);
            }
        }

        /// <summary>
        /// 更新分解结果
        /// </summary>
        /// <param name="decompositionAll"></param>
        public void UpdateResult(List<EtherSkillClass> decompositionAll, bool isMore = false)
        {
            // Totals are zeroed first because they are re-summed from scratch below.
            SelectCount_R = 0;
            SelectCount_SR = 0;
            SelectCount_SSR = 0;
            DecompositionCount_R = 0;
            DecompositionCount_SR = 0;
            DecompositionCount_SSR = 0;

            List<DecompositionSkillCurrency> decCurrencysList = new List<DecompositionSkillCurrency>();
            foreach (EtherSkillClass etherSkillClass in decompositionAll)
            {
                // An entry is included if it has a nonzero count, or for every card when isMore is
                // set.
                if (etherSkillClass.DecompositionCount != 0 | isMore)
                {
                    SkillClass skillClass = SkillTable.Inst.FindDataByID(etherSkillClass.SkillID);
                    ItemClass itemClass = ItemTable.Inst.FindDataByType("SkillCurrency", $"{etherSkillClass.SkillID}-{etherSkillClass.CharacterID}");
                    int count = 0;
                    // isMore counts each card's whole surplus; otherwise the chosen
                    // DecompositionCount is used.
                    if (isMore)
                    {
                        count = etherSkillClass.MoreCurrency;
                    }
                    else
                    {
                        count = etherSkillClass.DecompositionCount;
                    }
                    // Cards missing from either table are left out of the totals.
                    if (skillClass != null && itemClass != null)
                    {
                        DecompositionSkillCurrency decCurrency = new DecompositionSkillCurrency();
                        decCurrency.SkillID = etherSkillClass.SkillID;
                        // Marks entries recorded while select-all is on.
                        if (isFullAll)
                        {
                            decCurrency.Full = true;
                        }
                        switch (skillClass.RARITY)
                        {
                            case "R":
                                {
                                    decCurrency.SelectCount_R = count;
                                    decCurrency.DecompositionCount_R = itemClass.SELL_PRICE * count;
                                }
                                break;
                            case "SR":
                                {
                                    decCurrency.SelectCount_SR = count;
                                    decCurrency.DecompositionCount_SR = itemClass.SELL_PRICE * count;
                                }
                                break;
                            case "SSR":
                                {
                                    decCurrency.SelectCount_SSR = count;
                                    decCurrency.DecompositionCount_SSR = itemClass.SELL_PRICE * count;
                                }
                                break;
                            default:
                                break;
                        }
                        decCurrencysList.Add(decCurrency);
                    }
                }
            }
            // Only the current character's list is replaced; other characters' stored selections
            // remain.
            if (_decCurrencyDic.ContainsKey(characterID))
            {
                _decCurrencyDic[characterID] = decCurrencysList;
            }
            else
            {
                _decCurrencyDic.Add(characterID, decCurrencysList);
            }
            // Example: character A with 2 R cards at price 5 and character B with 1 R card at
            // price 5 give SelectCount_R 3 and DecompositionCount_R 15.
            foreach (KeyValuePair<int, List<DecompositionSkillCurrency>> decCurrencys in _decCurrencyDic)
            {
                foreach (DecompositionSkillCurrency decCurrency in decCurrencys.Value)
                {
                    SelectCount_R += decCurrency.SelectCount_R;
                    SelectCount_SR += decCurrency.SelectCount_SR;
                    SelectCount_SSR += decCurrency.SelectCount_SSR;
                    DecompositionCount_R += decCurrency.DecompositionCount_R;
                    DecompositionCount_SR += decCurrency.DecompositionCount_SR;
                    DecompositionCount_SSR += decCurrency.DecompositionCount_SSR;
                }
            }
            // The texts are updated first, then the result area opens or closes to match the new
            // counts.
            UpdateSelect();
            AutoExpandResult();
        }

        /// <summary>
        /// Decides whether a card is shown: a null card never is. If any rarity flag is on, the
        /// card's rarity must be on, and it then passes when its type flag is on or when both type
        /// flags are off. If no rarity flag is on, the type flags alone decide, so with all five
        /// flags off nothing is shown.
        /// </summary>
        private bool FilterState(SkillClass SkillClass)
        {
            bool isShow = false;
            if (SkillClass != null)
            {
                // Skills with SKILL_TYPE 10 are matched by the Atk flag; all others are matched by
                // the Def flag.
                bool isAtk = SkillClass.SKILL_TYPE == 10;
                // Example: with R and Atk on, an R card of type 10 passes, an R card of another
                // type fails, and an SR card fails because SR is off while a rarity flag is on.
                if (SkillClass.RARITY == "R" && _isShowR)
                {
                    if (isAtk && _isShowAtk)
                    {
                        isShow = true;
                    }
                    if (!isAtk && _isShowDef)
                    {
                        isShow = true;
                    }
                    if (!_isShowAtk && !_isShowDef)
                    {
                        isShow = true;
                    }
                }
                if (SkillClass.RARITY == "SR" && _isShowSR)
                {
                    if (isAtk && _isShowAtk)
                    {
                        isShow = true;
                    }
                    if (!isAtk && _isShowDef)
                    {
                        isShow = true;
                    }
                    if (!_isShowAtk && !_isShowDef)
                    {
                        isShow = true;
                    }
                }
                if (SkillClass.RARITY == "SSR" && _isShowSSR)
                {
                    if (isAtk && _isShowAtk)
                    {
                        isShow = true;
                    }
                    if (!isAtk && _isShowDef)
                    {
                        isShow = true;
                    }
                    if (!_isShowAtk && !_isShowDef)
                    {
                        isShow = true;
                    }
                }
                // No rarity flag on: for example, with only Def on, every card not of type 10
                // passes, whatever its rarity.
                if (!_isShowR && !_isShowSR && !_isShowSSR)
                {
                    if (isAtk && _isShowAtk)
                    {
                        isShow = true;
                    }
                    if (!isAtk && _isShowDef)
                    {
                        isShow = true;
                    }
                }
            }

            return isShow;
        }

        /// <summary>
        /// 重置
        /// </summary>
        private void ResetSelect()
        {
            // Zeroes the totals and redraws, which hides all three result rows; _decCurrencyDic is
            // not touched.
            SelectCount_R = 0;
            SelectCount_SR = 0;
            SelectCount_SSR = 0;
            DecompositionCount_R = 0;
            DecompositionCount_SR = 0;
            DecompositionCount_SSR = 0;
            UpdateSelect();
        }

        /// <summary>
        /// 已选取数量、预计获得调查点结果
        /// </summary>
        private void UpdateSelect()
        {
            // One call per rarity, each with its own row, texts, count and yield.
            UpdateSelectResultActive(
              obj_Result_R,
              txt_DecompositionCount_R,
              txt_DecompositionResult_R,
              SelectCount_R,
              $"{DecompositionCount_R}");
            UpdateSelectResultActive(
              obj_Result_SR,
              txt_DecompositionCount_SR,
              txt_DecompositionResult_SR,
              SelectCount_SR,
              $"{DecompositionCount_SR}");
            UpdateSelectResultActive(
              obj_Result_SSR,
              txt_DecompositionCount_SSR,
              txt_DecompositionResult_SSR,
              SelectCount_SSR,
              $"{DecompositionCount_SSR}");
        }

        /// <summary>
        /// 当前选择状态
        /// </summary>
        /// <param name="obj_Result"></param>
        /// <param name="txt_DecompositionCount"></param>
        /// <param name="txt_DecompositionResult"></param>
        /// <param name="selectCount"></param>
        /// <param name="result"></param>
        private void UpdateSelectResultActive(GameObject obj_Result, Text txt_DecompositionCount, Text txt_DecompositionResult, int selectCount, string result)
        {
            // A missing row object skips that rarity; the two texts are expected to be assigned
            // whenever the row is.
            if (obj_Result != null)
            {
                // A rarity with no selection is hidden and its texts blanked, so no stale numbers
                // show.
                if (selectCount > 0)
                {
                    obj_Result.SetActive(true);
                    txt_DecompositionCount.text = $"{selectCount}";
                    txt_DecompositionResult.text = result ?? "";
                }
                else
                {
                    obj_Result.SetActive(false);
                    txt_DecompositionCount.text = "";
                    txt_DecompositionResult.text = "";
                }
            }
        }

        /// <summary>
        /// 设置角色容器
        /// </summary>
        /// <param name="lists"></param>
        private void SetEtherCharacterList(List<EtherCharacterClass> lists)
        {
            // Old cells are destroyed first so a rebuild never duplicates the strip.
            ClearCharacterCells();

            for (int i = 0; i < lists.Count; i++)
            {
                // Each cell is created under the strip's content and configured with its list
                // index.
                EtherCharacterCell cell = Instantiate(
                    etherCharacter_LoopScrollInitialize.Prefab,
                    etherCharacter_loopScrollRect.content).GetComponent<EtherCharacterCell>();
                cell.ApplyScrollFade(etherCharacter_loopScrollRect);
                cell.Initialize();
                cell.ConfigureCell(lists[i], i);
                _characterCells.Add(cell);
            }

            // Forces an immediate layout so the reset scroll position below applies to the new
            // content size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(
                etherCharacter_loopScrollRect.content.GetComponent<RectTransform>());
            etherCharacter_loopScrollRect.horizontalNormalizedPosition = 0;
        }

        private void ClearCharacterCells()
        {
            foreach (EtherCharacterCell cell in _characterCells)
            {
                // Skips cells whose objects were already destroyed elsewhere.
                if (cell != null)
                {
                    Destroy(cell.gameObject);
                }
            }

            _characterCells.Clear();
        }

        /// <summary>
        /// Filters characterSkill and splits the result into rows; for example, 10 matching cards
        /// give rows of 4, 4 and 2, and none gives an empty list.
        /// </summary>
        private List<List<EtherSkillClass>> BuildFilteredRows()
        {
            List<EtherSkillClass> filteredSkills = new List<EtherSkillClass>();
            foreach (EtherSkillClass etherSkillClass in characterSkill)
            {
                if (FilterState(etherSkillClass.SkillClass))
                    filteredSkills.Add(etherSkillClass);
            }
            List<List<EtherSkillClass>> lists = new List<List<EtherSkillClass>>();
            for (int i = 0; i < filteredSkills.Count; i++)
            {
                // A new row starts at each multiple of SkillsPerRow, and the card goes into the
                // last row.
                if (i % SkillsPerRow == 0)
                    lists.Add(new List<EtherSkillClass>());
                lists[lists.Count - 1].Add(filteredSkills[i]);
            }
            return lists;
        }

        /// <summary>
        /// 设置爆灵卡容器
        /// </summary>
        /// <param name="lists"></param>
        private void SetEtherSkillList(List<List<EtherSkillClass>> lists)
        {
            // The list is refilled before the new rows are assigned.
            etherSkill_LoopScrollInitialize.RefillData();
            etherSkill_LoopScrollInitialize.SetListBank(lists);
        }

        /// <summary>
        /// Shows an OK message, waits for the reply, then closes the same box through the service.
        /// </summary>
        private async UniTaskVoid OnNoCurrencyAsync()
        {
            MessageBox messageBox = BaseServiceLocator.Inst.GetService<CanvasMessageBox>().ShowOKWindow(
                LocalizationMGR.Inst.GetLocalizedString("8198")
                , LocalizationMGR.Inst.GetLocalizedString("7130")
                , false
                , true
                , ""
                , false
            );
            await messageBox.GetReplyAsync();
            BaseServiceLocator.Inst.GetService<CanvasMessageBox>().Close(messageBox);
        }

        private void OnNoCurrency()
        {
            // Runs the message without waiting, so OnClickFull carries on immediately.
            OnNoCurrencyAsync().Forget();
        }
    }

    /// <summary>
    /// 分解技能簇类
    /// </summary>
    [System.Serializable]
    public class DecompositionSkillCurrency
    {
        /// <summary>
        /// Selection for one skill; it is filled by rarity, so normally only one rarity's pair of
        /// fields is nonzero.
        /// </summary>
        public int SkillID;
        /// <summary>
        /// Set when the entry was recorded with select-all on.
        /// </summary>
        public bool Full;
        public int SelectCount_R;
        public int SelectCount_SR;
        public int SelectCount_SSR;
        public int DecompositionCount_R;
        public int DecompositionCount_SR;
        public int DecompositionCount_SSR;
    }
}
