/*
 * Runs the ether workshop canvas, a screen with three tabs: one for decomposing skill currency,
 * one for skill exchange and one for gold exchange. It listens for EtherWorkshopEvent and
 * LobbyEvent and hands list display to an EtherDecompositionViewMGR and an EtherExchangeViewMGR.
 * It keeps two kinds of state itself: the pending decomposition selections in decompositionAll,
 * and five filter flags (R, SR, SSR, Atk, Def). A decomposition starts with
 * DecompositionSkillCount events, which fill decompositionAll. DoSkillDecomposition then either
 * sends the fragments at once or raises a warning first, and the DecompositionFinish or
 * DecompositionFail events release the send lock. InitializeUI has to run before any tab, theme or
 * filter method, because every widget reference is looked up there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

using Utility.Singleton;
using Utility.UI;
using Utility.Extensions;
using Utility.Other;
using Utility.Localization;
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// RegisterEvent subscribes to both event types and UnregisterEvent removes both, so besides
    /// the button handlers the two OnEventTrigger overloads are how work reaches this class.
    /// </summary>
    public class CanvasEtherWorkshop : BaseUIController, IEventListener<EtherWorkshopEvent>, IEventListener<LobbyEvent>
    {
        private EtherDecompositionViewMGR etherDecompositionViewMGR = null;
        private EtherExchangeViewMGR etherExchangeViewMGR = null;
        private GameObject btn_SkillDecomposition = null;
        /// <summary>
        /// Set by TryLockDecomposition and cleared only by the DecompositionFail and
        /// DecompositionFinish events, so while a send waits for its result every further send
        /// attempt is dropped.
        /// </summary>
        private bool _isDecompositionSending = false; // 防止連點重複送出拆解
        /// <summary>
        /// Off-state tab buttons; each Show...View method hides the one for its own tab and shows
        /// the other two.
        /// </summary>
        private GameObject _btnDecompositionTagOff = null;
        private GameObject _btnSkillTagOff = null;
        private GameObject _btnGoldTagOff = null;

        /// <summary>
        /// On-state images of the five filters, shown only while the matching _isShow flag is true.
        /// </summary>
        private GameObject _objR = null;
        private GameObject _objSR = null;
        private GameObject _objSSR = null;
        private GameObject _objAtk = null;
        private GameObject _objDef = null;

        /// <summary>
        /// The five filter flags sent to the decomposition view; they start false here, but
        /// InitializeData calls HideCanvas, whose ResetSelect sets all of them true.
        /// </summary>
        private bool _isShowR = false;
        private bool _isShowSR = false;
        private bool _isShowSSR = false;
        private bool _isShowAtk = false;
        private bool _isShowDef = false;

        private Text txt_select_skill_shards = null;
        private Text txt_fullTitle = null;
        private Text txt_redeem_items_exchange = null;
        private Text txt_redeem_items_gold = null;
        private Text txt_SkillDecompositionTitle = null;
        private Text txt_Decomposition_title_on = null;
        private Text txt_Decomposition_title_off = null;
        private Text txt_Skill_title_on = null;
        private Text txt_Skill_title_off = null;
        private Text txt_Gold_title_on = null;
        private Text txt_Gold_title_off = null;
        // 三個分頁的主題底圖與標題圖（由 Inspector 設定，未設定則略過）
        [SerializeField] private Sprite[] _themeFieldSprites = null;
        [SerializeField] private Sprite[] _themeTitleSprites = null;
        private Image _imgThemeField;
        private Image _imgThemeTitle;
        private Image _imgThemeFill;
        private Image _imgTabLine;
        private Image _imgDecompositionTag;
        private Image _imgSkillTag;
        private Image _imgGoldTag;
        /// <summary>
        /// Indexed by theme number in ApplyTheme without a bounds check, so, like ThemeLineColors,
        /// it needs one entry for each of themes 0, 1 and 2.
        /// </summary>
        private static readonly Color[] ThemeFillColors = new Color[]
        {
            new Color32(0xF5, 0xF0, 0xFB, 0xFF),
            new Color32(0xEF, 0xF9, 0xF1, 0xFF),
            new Color32(0xEE, 0xF8, 0xFD, 0xFF),
        };
        private static readonly Color[] ThemeLineColors = new Color[]
        {
            new Color32(0x9A, 0x80, 0xB2, 0xFF),
            new Color32(0x6E, 0xAA, 0x8C, 0xFF),
            new Color32(0x67, 0xA2, 0xBD, 0xFF),
        };
        /// <summary>
        /// Added to the active tag's left edge to get the tab line's x position in ApplyTheme.
        /// </summary>
        private const float TabLineOffsetX = 180f;
        private Text _txtWorkshopTitle = null;
        /// <summary>
        /// Motions on the five off-state filter buttons, in the order R, SR, SSR, Atk, Def that
        /// SetFilterLit indexes 0 to 4.
        /// </summary>
        private EtherUIMotion[] _filterMotions = null;
        /// <summary>
        /// Base scale of an unlit filter button; a lit one uses 1.
        /// </summary>
        private const float FilterOffScale = 0.87f;
        /// <summary>
        /// Font size range and box size that ApplyTabTitles forces on every tab title before
        /// fitting them together.
        /// </summary>
        private const int TabTitleMaxFontSize = 38;
        private const int TabTitleMinFontSize = 20;
        private static readonly Vector2 TabTitleSize = new Vector2(300f, 70f);

        // 對教學引導開放：取得以金幣兌換的引導兌換包 ID，找不到時回傳 0。
        public int GetGuideGoldExchangeID()
        {
            // Returns 0 both when the exchange view manager is null and when it finds no guide
            // exchange, so a caller cannot tell the two cases apart.
            EtherExchangeGoldClass goldClass = (etherExchangeViewMGR != null)
                ? etherExchangeViewMGR.FindGuideGoldExchange()
                : null;
            return (goldClass != null) ? goldClass.GachaExchangeClass.EXCHANGE_ID : 0;
        }

        // 供教學引導「打開兌換介面」步驟呼叫：找到目標兌換包即開啟對應的兌換確認，找不到則回傳 false。
        public bool TryOpenGuideGoldExchange()
        {
            // Does the same lookup as GetGuideGoldExchangeID, and returns false in both of its
            // not-found cases.
            var goldClass = (etherExchangeViewMGR != null) ? etherExchangeViewMGR.FindGuideGoldExchange() : null;
            if (goldClass == null)
            {
                return false;
            }
            // Only the found gold class is meaningful among the arguments; this class's own
            // OnEventTrigger sends ExchangeGold to its default branch, so any response comes from
            // other subscribers.
            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ExchangeGold, 0L, 0, 0, null, 0, null, null, goldClass);
            return true;
        }
        #region Event
        /// <summary>
        /// Pending decomposition selections, one entry per skill ID. UpdateDecomposition fills it;
        /// DoSkillDecomposition, UnWarning and the view manager read it. It is cleared on character
        /// change, on finish and on hide.
        /// </summary>
        private List<EtherSkillClass> decompositionAll = new List<EtherSkillClass>();
        /// <summary>
        /// Position that CloseEther restores. ShowCanvas records only GachaDefault or GachaEvent,
        /// so opening from any other position keeps the last recorded value, which starts as
        /// GachaDefault.
        /// </summary>
        private NowPosition _returnPosition = NowPosition.GachaDefault;

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.CanvasHide:
                    {
                        // HideCanvas already resets the filters, drops the selections and raises
                        // DecompositionFinish, which this class also handles.
                        HideCanvas();
                        etherDecompositionViewMGR.Clear();
                        break;
                    }
            }
        }

        public void OnEventTrigger(EtherWorkshopEvent events)
        {
            switch (events.Type)
            {
                case EtherWorkshopEventType.ShowCanvas:
                    {
                        // Example: opening while the position is GachaEvent stores GachaEvent;
                        // opening while it is already EtherWorkshop leaves _returnPosition as it
                        // was.
                        NowPosition current = CacheData.Inst.GetNowPosition();
                        if (current == NowPosition.GachaDefault || current == NowPosition.GachaEvent)
                        {
                            _returnPosition = current;
                        }
                        CacheData.Inst.SetNowPosition(NowPosition.EtherWorkshop);
                        ShowCanvas();
                        break;
                    }
                case EtherWorkshopEventType.SkillDecompositionConfirm:
                    {
                        // Runs the same method as the decomposition button, so the low-level
                        // warning check and the send lock apply here as well.
                        DoSkillDecomposition();
                        break;
                    }
                case EtherWorkshopEventType.ShowSkillExchangeView:
                    {
                        ShowSkillView();
                        break;
                    }
                case EtherWorkshopEventType.ShowGoldExchangeView:
                    {
                        ShowGoldView();
                        break;
                    }
                case EtherWorkshopEventType.DecompositionCharacterSelect:
                    {
                        // Pending counts are dropped before the character changes, so selections
                        // for the previous character cannot be sent with the new one; the emptied
                        // list goes to the view.
                        decompositionAll.Clear();
                        etherDecompositionViewMGR.UpdateDecompositionCharacterSelect(events.CharacterID, decompositionAll);
                        UpdateSkillFilter();
                        break;
                    }
                case EtherWorkshopEventType.DecompositionSkillCount:
                    {
                        // Each count change for a single skill updates its entry in
                        // decompositionAll, or adds one.
                        UpdateDecomposition(events.EtherSkillClass, events.SkillID, events.DecompositionCount, events.CharacterID, events.IsFullCurrency);
                        break;
                    }
                case EtherWorkshopEventType.ExchangeCharacterSelect:
                    {
                        etherExchangeViewMGR.SetExchangeCharacterID(events.CharacterID);
                        break;
                    }
                case EtherWorkshopEventType.ReloadExchangeSkill:
                    {
                        etherExchangeViewMGR.ReloadExchangeSkill();
                        break;
                    }
                case EtherWorkshopEventType.ReloadExchangeItem:
                    {
                        etherExchangeViewMGR.ReloadExchangeItem();
                        break;
                    }
                case EtherWorkshopEventType.ReloadExchangeGold:
                    {
                        etherExchangeViewMGR.ReloadExchangeGold();
                        break;
                    }
                case EtherWorkshopEventType.Unwarning:
                    {
                        // Raised once the low-level warning is accepted; it sends without
                        // repeating the warning check.
                        UnWarning();
                        break;
                    }
                case EtherWorkshopEventType.DecompositionFail:
                    {
                        // 拆解送出失敗，解除送出鎖供重新送出
                        _isDecompositionSending = false;
                        break;
                    }
                case EtherWorkshopEventType.DecompositionFinish:
                    {
                        // Runs after a successful send and also from HideCanvas. It releases the
                        // lock, drops all selections, pushes the empty list to the view and
                        // reapplies the filters.
                        _isDecompositionSending = false;
                        decompositionAll.Clear();
                        etherDecompositionViewMGR.UpdateMoreCurrency(decompositionAll);
                        etherDecompositionViewMGR.UpdateResult(decompositionAll, false);
                        etherDecompositionViewMGR.ClearFull();
                        UpdateSkillFilter();
                        break;
                    }
                case EtherWorkshopEventType.ReloadSkillList:
                    {
                        // Reapplies the character only while the canvas is shown and the
                        // decomposition view still has no skills for it, for example once a list
                        // asked for by RequestSkillListIfEmpty arrives, so a view that already has
                        // skills is not reset.
                        if (IsShow && !etherDecompositionViewMGR.HasCharacterSkill)
                        {
                            etherDecompositionViewMGR.SetCharacter();
                        }
                        break;
                    }
                case EtherWorkshopEventType.RefreshSkillCurrency:
                    {
                        // 依最新庫存刷新各技能顯示
                        if (IsShow)
                        {
                            etherDecompositionViewMGR.RefreshSkillCurrency(decompositionAll);
                        }
                        break;
                    }
                default:
                    break;
            }
        }
        #endregion
        #region API
        public override void ShowCanvas()
        {
            // All localized titles are set again each time the canvas opens; each tab's on and off
            // titles share one key.
            txt_select_skill_shards.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8193");
            txt_fullTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8197");
            txt_redeem_items_exchange.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8191");
            txt_redeem_items_gold.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8191");
            txt_SkillDecompositionTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8250");
            _txtWorkshopTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("57");
            txt_Decomposition_title_on.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8189");
            txt_Decomposition_title_off.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8189");
            txt_Skill_title_on.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8190");
            txt_Skill_title_off.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8190");
            txt_Gold_title_on.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("186");
            txt_Gold_title_off.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("186");
            ApplyTabTitles(txt_Decomposition_title_on, txt_Decomposition_title_off,
                txt_Skill_title_on, txt_Skill_title_off,
                txt_Gold_title_on, txt_Gold_title_off);
            // Order matters here: the base show runs first, then the skill request, then both view
            // managers pick their character, and last the decomposition tab opens, applying theme
            // 0 and the filters.
            base.ShowCanvas();
            RequestSkillListIfEmpty();
            etherDecompositionViewMGR.SetCharacter();
            etherExchangeViewMGR.SetCharacter();
            ShowDecompositionView();
        }

        // 統一標題框大小與字級範圍，再讓所有分頁標題以同一字級單行顯示
        private void ApplyTabTitles(params Text[] titles)
        {
            foreach (Text title in titles)
            {
                if (title == null)
                {
                    continue;
                }
                // Every title gets the same truncation, box size and font range, so the shared
                // one-line fit starts from identical settings.
                title.verticalOverflow = VerticalWrapMode.Truncate;
                title.rectTransform.sizeDelta = TabTitleSize;
                title.resizeTextMaxSize = TabTitleMaxFontSize;
                title.resizeTextMinSize = TabTitleMinFontSize;
            }
            Lobby.SocietiesRaceGroupUiKit.FitOneLineSameSize(titles);
        }

        public override void HideCanvas()
        {
            // The base hide runs first, then the filters are set back to lit and the selections
            // and view are cleared; the DecompositionFinish raised at the end is handled by this
            // class and releases the send lock.
            base.HideCanvas();
            ResetSelect();
            decompositionAll.Clear();
            etherDecompositionViewMGR.Clear();
            // 通知拆解 UI 關閉：觸發 DecompositionFinish 以執行清理（解除送出鎖、清空選擇與碎片顯示）
            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionFinish);
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Every widget is found by its object name under RootTransformCache, so renaming an
            // object in the hierarchy means changing its string here.
            txt_select_skill_shards = Utilities.Select(RootTransformCache, transform, "txt_select_skill_shards").GetComponent<Text>();
            txt_fullTitle = Utilities.Select(RootTransformCache, transform, "txt_fullTitle").GetComponent<Text>();
            txt_redeem_items_exchange = Utilities.Select(RootTransformCache, transform, "txt_redeem_items_exchange").GetComponent<Text>();
            txt_redeem_items_gold = Utilities.Select(RootTransformCache, transform, "txt_redeem_items_gold").GetComponent<Text>();
            txt_SkillDecompositionTitle = Utilities.Select(RootTransformCache, transform, "txt_SkillDecompositionTitle").GetComponent<Text>();
            txt_Decomposition_title_on = Utilities.Select(RootTransformCache, transform, "txt_Decomposition_title_on").GetComponent<Text>();
            txt_Decomposition_title_off = Utilities.Select(RootTransformCache, transform, "txt_Decomposition_title_off").GetComponent<Text>();
            txt_Skill_title_on = Utilities.Select(RootTransformCache, transform, "txt_Skill_title_on").GetComponent<Text>();
            txt_Skill_title_off = Utilities.Select(RootTransformCache, transform, "txt_Skill_title_off").GetComponent<Text>();
            txt_Gold_title_on = Utilities.Select(RootTransformCache, transform, "txt_Gold_title_on").GetComponent<Text>();
            txt_Gold_title_off = Utilities.Select(RootTransformCache, transform, "txt_Gold_title_off").GetComponent<Text>();
            btn_SkillDecomposition = Utilities.Select(RootTransformCache, transform, "btn_SkillDecomposition");
            etherDecompositionViewMGR = Utilities.Select(RootTransformCache, transform, "EtherDecompositionView").GetComponent<EtherDecompositionViewMGR>();
            etherExchangeViewMGR = Utilities.Select(RootTransformCache, transform, "EtherExchangeView").GetComponent<EtherExchangeViewMGR>();
            _btnDecompositionTagOff = Utilities.Select(RootTransformCache, transform, "btn_DecompositionTag_off");
            _btnSkillTagOff = Utilities.Select(RootTransformCache, transform, "btn_SkillTag_off");
            _btnGoldTagOff = Utilities.Select(RootTransformCache, transform, "btn_GoldTag_off");
            _objR = Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_on_r");
            _objSR = Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_on_sr");
            _objSSR = Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_on_ssr");
            _objAtk = Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_on_atk");
            _objDef = Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_on_def");
            _imgThemeField = Utilities.Select(RootTransformCache, transform, "img_theme_field").GetComponent<Image>();
            _imgThemeTitle = Utilities.Select(RootTransformCache, transform, "img_theme_title").GetComponent<Image>();
            _imgThemeFill = Utilities.Select(RootTransformCache, transform, "img_theme_fill").GetComponent<Image>();
            _imgTabLine = Utilities.Select(RootTransformCache, transform, "img_tab_line").GetComponent<Image>();
            _imgDecompositionTag = Utilities.Select(RootTransformCache, transform, "btn_DecompositionTag").GetComponent<Image>();
            _imgSkillTag = Utilities.Select(RootTransformCache, transform, "btn_SkillTag").GetComponent<Image>();
            _imgGoldTag = Utilities.Select(RootTransformCache, transform, "btn_GoldTag").GetComponent<Image>();
            _txtWorkshopTitle = Utilities.Select(RootTransformCache, transform, "txt_ether_workshop_title").GetComponent<Text>();
            // This order must match the indices 0 to 4 used by UpdateActive and SetFilterLit.
            _filterMotions = new EtherUIMotion[]
            {
                Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_off_r").GetOrAddComponent<EtherUIMotion>(),
                Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_off_sr").GetOrAddComponent<EtherUIMotion>(),
                Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_off_ssr").GetOrAddComponent<EtherUIMotion>(),
                Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_off_atk").GetOrAddComponent<EtherUIMotion>(),
                Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_off_def").GetOrAddComponent<EtherUIMotion>(),
            };
            // These two buttons get a motion component, but no reference to it is kept.
            Utilities.Select(RootTransformCache, transform, "btn_FullSkill").GetOrAddComponent<EtherUIMotion>();
            Utilities.Select(RootTransformCache, transform, "btn_SkillDecomposition").GetOrAddComponent<EtherUIMotion>();
            // The view managers are initialized last, after this class has found their components.
            etherDecompositionViewMGR.InitializeUI();
            etherExchangeViewMGR.InitializeUI();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // Each off-state filter button toggles its own flag; the on-state image is shown over
            // it while the flag is lit.
            Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_off_r").GetOrAddComponent<ClickEventWithSound>().OnClickCall = ShowR;
            Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_off_sr").GetOrAddComponent<ClickEventWithSound>().OnClickCall = ShowSR;
            Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_off_ssr").GetOrAddComponent<ClickEventWithSound>().OnClickCall = ShowSSR;
            Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_off_atk").GetOrAddComponent<ClickEventWithSound>().OnClickCall = ShowATK;
            Utilities.Select(RootTransformCache, transform, "img_skill_ selection_options_off_def").GetOrAddComponent<ClickEventWithSound>().OnClickCall = ShowDef;
            Utilities.Select(RootTransformCache, transform, "btn_CloseView").GetOrAddComponent<ClickEventWithSound>().OnClickCall = CloseEther;
            // The button press and the SkillDecompositionConfirm event both lead to
            // DoSkillDecomposition.
            Utilities.Select(RootTransformCache, transform, "btn_SkillDecomposition").GetOrAddComponent<ClickEventWithSound>().OnClickCall = DoSkillDecomposition;
            Utilities.Select(RootTransformCache, transform, "btn_DecompositionTag").GetOrAddComponent<ClickEventWithSound>().OnClickCall = ShowDecompositionView;
            Utilities.Select(RootTransformCache, transform, "btn_SkillTag").GetOrAddComponent<ClickEventWithSound>().OnClickCall = ShowSkillView;
            Utilities.Select(RootTransformCache, transform, "btn_GoldTag").GetOrAddComponent<ClickEventWithSound>().OnClickCall = ShowGoldView;
            Utilities.Select(RootTransformCache, transform, "img_shop_icon_hint3").GetOrAddComponent<ClickEventWithSound>().OnClickCall = ShowInfo;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<EtherWorkshopEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<EtherWorkshopEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }
        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas starts hidden; this HideCanvas call also sets all filters lit and raises
            // DecompositionFinish.
            HideCanvas();
        }
        #endregion API

        private void RequestSkillListIfEmpty()
        {
            // Any non-empty cached skill list skips the request altogether.
            if (CacheData.Inst.SkillListInfo != null && CacheData.Inst.SkillListInfo.Skills != null && CacheData.Inst.SkillListInfo.Skills.Count > 0)
            {
                return;
            }

            // Without a cached character list there is nothing to ask for.
            if (CacheData.Inst.CharacterListInfo == null || CacheData.Inst.CharacterListInfo.Characters == null)
            {
                return;
            }

            // Skills are requested for every cached character in one call, tagged with the
            // "EtherWorkshop" source string.
            List<int> characterIDs = new List<int>();
            foreach (CharacterDataInfo info in CacheData.Inst.CharacterListInfo.Characters)
            {
                characterIDs.Add(info.CharacterID);
            }

            // An empty character list sends no request.
            if (characterIDs.Count > 0)
            {
                ClientSend.Inst.GetCharacterSkill(characterIDs, "EtherWorkshop");
            }
        }

        private void CloseEther()
        {
            // The remembered gacha position is restored before hiding, and the gacha listeners are
            // told last.
            CacheData.Inst.SetNowPosition(_returnPosition);
            HideCanvas();
            GachaEvent.Trigger(GachaEventType.OnCloseEtherWorkshop);
        }

        private void ResetSelect()
        {
            // All flags true means every filter is lit.
            _isShowR = true;
            _isShowSR = true;
            _isShowSSR = true;
            _isShowAtk = true;
            _isShowDef = true;
            UpdateActive();
            UpdateSkillFilter();
        }

        private void DoSkillDecomposition()
        {
            SoundEvent.Trigger(SoundEventType.PlayUISE, SceneType.Lobby, SoundStateType.IGG, "ButtonClick");
            // Every entry with a non-zero count becomes a fragment and adds to the total count and
            // sell value; any such entry below level 10 is also copied into the warning list.
            List<EtherSkillfragment> etherSkillfragments = new List<EtherSkillfragment>();
            List<EtherWarningSkillClass> etherWarningSkillClasses = new List<EtherWarningSkillClass>();
            int allCount = 0;
            long total = 0;
            foreach (EtherSkillClass info in decompositionAll)
            {
                if (info.DecompositionCount != 0)
                {
                    EtherSkillfragment fragment = new EtherSkillfragment();
                    fragment.CharacterID = info.CharacterID;
                    fragment.SkillID = info.SkillID;
                    fragment.UseCurrency = info.DecompositionCount;
                    etherSkillfragments.Add(fragment);
                    allCount += info.DecompositionCount;
                    // The item key joins skill ID and character ID, so skill 12 of character 3 is
                    // looked up as "12-3"; if no item is found, nothing is added to the sell
                    // total.
                    var sellItem = Singleton<ItemTable>.Inst.FindDataByType("SkillCurrency", $"{info.SkillID}-{info.CharacterID}");
                    if (sellItem != null)
                    {
                        // The price is cast to long before multiplying, so a large count cannot
                        // overflow int; a price of 20 with a count of 5 adds 100.
                        total += (long)sellItem.SELL_PRICE * info.DecompositionCount;
                    }

                    // Only entries whose level is below 10 produce a warning item, and the warning
                    // copies all of the entry's stock fields.
                    if (info.Level < 10)
                    {
                        EtherWarningSkillClass warningSkill = new EtherWarningSkillClass();
                        warningSkill.CharacterID = info.CharacterID;
                        warningSkill.SkillID = info.SkillID;
                        warningSkill.Currency = info.Currency;
                        warningSkill.Level = info.Level;
                        warningSkill.LockCurrency = info.LockCurrency;
                        warningSkill.DecompositionCount = info.DecompositionCount;
                        warningSkill.SkillClass = info.SkillClass;
                        warningSkill.MoreCurrency = info.MoreCurrency;
                        etherWarningSkillClasses.Add(warningSkill);
                    }
                }
            }

            // With no warnings the fragments are sent at once, but only if something is selected
            // and the lock is free; an empty selection sends nothing.
            if (etherWarningSkillClasses.Count == 0)
            {
                if (etherSkillfragments.Count > 0 && TryLockDecomposition())
                {
                    ClientSend.Inst.SkilletherSkillfragment("", etherSkillfragments);
                }
            }
            else
            {
                // With warnings nothing is sent here. The event carries the sell total, the count
                // total and the warning list, and a later Unwarning event does the send.
                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionWarning, total, 0, 0, null, allCount, null, null, null, null, etherWarningSkillClasses);
            }
        }
        private void UnWarning()
        {
            // The fragments are rebuilt from the current selections instead of reusing those built
            // in DoSkillDecomposition, so the send reflects the list as it stands when the warning
            // is accepted.
            List<EtherSkillfragment> etherSkillfragments = new List<EtherSkillfragment>();
            foreach (EtherSkillClass info in decompositionAll)
            {
                if (info.DecompositionCount != 0)
                {
                    EtherSkillfragment fragment = new EtherSkillfragment();
                    fragment.CharacterID = info.CharacterID;
                    fragment.SkillID = info.SkillID;
                    fragment.UseCurrency = info.DecompositionCount;
                    etherSkillfragments.Add(fragment);
                }
            }
            if (etherSkillfragments.Count > 0 && TryLockDecomposition())
            {
                ClientSend.Inst.SkilletherSkillfragment("", etherSkillfragments);
            }
        }
        private bool TryLockDecomposition()
        {
            // Returns false while a send is pending; otherwise it takes the lock and returns true.
            if (_isDecompositionSending)
            {
                return false;
            }
            _isDecompositionSending = true;
            return true;
        }
        private void ShowDecompositionView()
        {
            SoundEvent.Trigger(SoundEventType.PlayUISE, SceneType.Lobby, SoundStateType.IGG, "ButtonClick");
            // Only the decomposition tab shows the decomposition button; its own off tab is hidden
            // and the other two are shown.
            etherDecompositionViewMGR.ShowCanvas();
            etherExchangeViewMGR.HideCanvas();
            btn_SkillDecomposition.SetActive(true);
            _btnDecompositionTagOff.SetActive(false);
            _btnSkillTagOff.SetActive(true);
            _btnGoldTagOff.SetActive(true);
            ApplyTheme(0, _imgDecompositionTag);
            // The pending selections and current filters are pushed to the view each time this tab
            // opens.
            etherDecompositionViewMGR.UpdateMoreCurrency(decompositionAll);
            UpdateSkillFilter();
        }

        private void ShowSkillView()
        {
            SoundEvent.Trigger(SoundEventType.PlayUISE, SceneType.Lobby, SoundStateType.IGG, "ButtonClick");
            etherDecompositionViewMGR.HideCanvas();
            // The skill tab uses exchange tag 0 and the gold tab uses tag 2; SwitchTag runs before
            // ShowCanvas in both.
            etherExchangeViewMGR.SwitchTag(0);
            etherExchangeViewMGR.ShowCanvas();
            btn_SkillDecomposition.SetActive(false);
            _btnDecompositionTagOff.SetActive(true);
            _btnSkillTagOff.SetActive(false);
            _btnGoldTagOff.SetActive(true);
            ApplyTheme(1, _imgSkillTag);
        }

        private void ShowGoldView()
        {
            SoundEvent.Trigger(SoundEventType.PlayUISE, SceneType.Lobby, SoundStateType.IGG, "ButtonClick");
            etherDecompositionViewMGR.HideCanvas();
            etherExchangeViewMGR.SwitchTag(2);
            etherExchangeViewMGR.ShowCanvas();
            btn_SkillDecomposition.SetActive(false);
            _btnDecompositionTagOff.SetActive(true);
            _btnSkillTagOff.SetActive(true);
            _btnGoldTagOff.SetActive(false);
            ApplyTheme(2, _imgGoldTag);
        }

        // 分頁主題（0 = 拆解、1 = 技能、2 = 金幣）
        // 套用主題：切換底圖/標題背景、底紋填色、當前分頁標籤、底線位置與顏色
        private void ApplyTheme(int theme, Image activeTag)
        {
            // Sprites are optional: a null array, a short array or a null entry leaves the current
            // sprite as it is.
            if (_themeFieldSprites != null && theme < _themeFieldSprites.Length && _themeFieldSprites[theme] != null)
            {
                _imgThemeField.sprite = _themeFieldSprites[theme];
            }
            if (_themeTitleSprites != null && theme < _themeTitleSprites.Length && _themeTitleSprites[theme] != null)
            {
                _imgThemeTitle.sprite = _themeTitleSprites[theme];
            }
            // The fill color is indexed without a check, so theme must be 0, 1 or 2.
            _imgThemeFill.color = ThemeFillColors[theme];
            // 僅當前分頁顯示 on 標籤圖與 on 標題，其餘隱藏
            SetTagVisible(_imgDecompositionTag, txt_Decomposition_title_on, theme == 0);
            SetTagVisible(_imgSkillTag, txt_Skill_title_on, theme == 1);
            SetTagVisible(_imgGoldTag, txt_Gold_title_on, theme == 2);
            // 每次切換都要重新強制置頂，否則之後才新增/異動的子物件會蓋到底線
            activeTag.transform.SetAsLastSibling();
            // The line is moved to last after the tag, so it ends up drawn above the tag.
            _imgTabLine.transform.SetAsLastSibling();
            // 底線隨當前分頁水平移動並換成主題色
            RectTransform tagRect = activeTag.rectTransform;
            RectTransform lineRect = _imgTabLine.rectTransform;
            _imgTabLine.color = ThemeLineColors[theme];
            // The x is the tag's x minus half its width, which is its left edge when the pivot is
            // centered, plus TabLineOffsetX. A tag at x 200 with width 240 gives 200 - 120 + 180 =
            // 260. The line's y is left unchanged.
            lineRect.anchoredPosition = new Vector2(
                tagRect.anchoredPosition.x - tagRect.sizeDelta.x * 0.5f + TabLineOffsetX,
                lineRect.anchoredPosition.y);
        }

        // 顯示/隱藏單一分頁的 on 標籤圖（透明度）與 on 標題
        private static void SetTagVisible(Image tag, Text titleOn, bool visible)
        {
            // The tag is hidden by setting alpha to 0 instead of deactivating it, so its object
            // stays active; its on title is shown or hidden by enabling or disabling the Text.
            Color c = tag.color;
            c.a = visible ? 1f : 0f;
            tag.color = c;
            titleOn.enabled = visible;
        }

        private void ShowInfo()
        {
            // Only raises OpenInfo; this class's own handler sends it to the default branch.
            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.OpenInfo);
        }
        private void UpdateDecomposition(EtherSkillClass etherSkillClass, int skillID, int count, int characterID, bool isFullCurrency)
        {
            // Entries are matched by skill ID alone. The first match takes the new count, even 0,
            // so entries are never removed here.
            bool isFind = false;
            foreach (EtherSkillClass info in decompositionAll)
            {
                if (info.SkillID == skillID)
                {
                    isFind = true;
                    info.DecompositionCount = count;
                    break;
                }
            }
            if (!isFind)
            {
                // A new entry copies the level and skill class from the event's skill;
                // DoSkillDecomposition uses that level for its warning check.
                EtherSkillClass newEntry = new EtherSkillClass();
                newEntry.CharacterID = characterID;
                newEntry.SkillID = skillID;
                newEntry.Level = etherSkillClass.Level;
                newEntry.DecompositionCount = count;
                newEntry.SkillClass = etherSkillClass.SkillClass;
                decompositionAll.Add(newEntry);
            }

            // The view gets the single character/skill count first, then the whole list for its
            // result display.
            etherDecompositionViewMGR.UpdateDic(characterID, skillID, count);
            etherDecompositionViewMGR.UpdateResult(decompositionAll, false);
            // When isFullCurrency is false and all counts add up to 0, the full state is cleared.
            // Example: counts 3 and 2 lowered to 0 and 0 give a total of 0, so ClearFull runs.
            if (!isFullCurrency)
            {
                int total = 0;
                foreach (EtherSkillClass info in decompositionAll)
                {
                    total += info.DecompositionCount;
                }
                if (total == 0)
                {
                    etherDecompositionViewMGR.ClearFull();
                }
            }
        }

        private void UpdateActive()
        {
            // The indices must follow the _filterMotions order built in InitializeUI.
            SetFilterLit(0, _objR, _isShowR);
            SetFilterLit(1, _objSR, _isShowSR);
            SetFilterLit(2, _objSSR, _isShowSSR);
            SetFilterLit(3, _objAtk, _isShowAtk);
            SetFilterLit(4, _objDef, _isShowDef);
        }

        // 過濾條件的「亮 / 暗」共用同一個鈕體，暗的狀態視覺縮小以明確區分
        // 亮（isLit）= 設定中；暗 = 已取消設定
        private void SetFilterLit(int index, GameObject objOn, bool isLit)
        {
            // Lit shows the on-image and sets the off button's base scale to 1; unlit hides the
            // image and shrinks the button to FilterOffScale.
            objOn.SetActive(isLit);
            _filterMotions[index].SetBaseScale(isLit ? 1f : FilterOffScale);
        }

        private void ShowR()
        {
            // Each toggle flips one flag, refreshes the lit state and refilters the view at once;
            // ShowSR through ShowDef do the same for their own flags.
            _isShowR = !_isShowR;
            UpdateActive();
            UpdateSkillFilter();
        }

        private void ShowSR()
        {
            _isShowSR = !_isShowSR;
            UpdateActive();
            UpdateSkillFilter();
        }

        private void ShowSSR()
        {
            _isShowSSR = !_isShowSSR;
            UpdateActive();
            UpdateSkillFilter();
        }

        private void ShowATK()
        {
            _isShowAtk = !_isShowAtk;
            UpdateActive();
            UpdateSkillFilter();
        }

        private void ShowDef()
        {
            _isShowDef = !_isShowDef;
            UpdateActive();
            UpdateSkillFilter();
        }

        private void UpdateSkillFilter()
        {
            // All five flags are passed to the view in the order R, SR, SSR, Atk, Def.
            etherDecompositionViewMGR.UpdateSkillFilter(_isShowR, _isShowSR, _isShowSSR, _isShowAtk, _isShowDef);
        }
    }
}
