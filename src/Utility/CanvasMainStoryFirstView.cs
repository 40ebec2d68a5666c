/*
 * Shows a chapter info popup with a kicker, title, description, clear rewards and a claim button.
 * Two MainStoryEvents drive it in order: UpdateMainStoryFirst stores the chapter key and fills
 * texts and rewards, then ShowMainStoryFirst applies static texts, refreshes the claim state,
 * re-enables background close and shows. Claim state is derived from CacheData's done and red key
 * sets for the stored key. It is re-evaluated on UpdateRed and after a local claim. Font sizes
 * switch between CJK and non-CJK values each time texts are applied.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.UI;
using Utility.Extensions;
using Utility.Singleton;
using Utility.Other;
using Utility.Localization;
using System.Collections.Generic;
namespace Utility
{
    /// <summary>
    /// 主線章節資訊畫面：標題「章節資訊」、章節提示、章節標題與描述、「通關獎勵」與領取按鈕
    /// （可領／已領取／尚未通關）。點背景關閉。
    /// </summary>
    public class CanvasMainStoryFirstView : BaseUIController, IEventListener<MainStoryEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Text nodes are looked up with null-conditional access and may be null; every write to
        /// them is guarded.
        /// </summary>
        private Text _txtDialogHeading;
        private Text _txtKicker;
        private Text _txtMainStoryTitle;
        private Text _txtMainStoryContent;
        /// <summary>
        /// Content rect rebuilt after text changes. The ScrollRect is searched among its parents
        /// and may be absent.
        /// </summary>
        private RectTransform _rect;
        private ScrollRect _contentScroll;

        // 通關獎勵節點
        private Text txt_award_Title;
        private HorizontalLayoutGroup _awardLayout;
        /// <summary>
        /// Includes inactive children in hierarchy order. Reward index i always fills actor i, and
        /// the layout group is taken from the first actor's parent.
        /// </summary>
        private PlotStoryAwardActor[] _awardActors;

        // 點背景關閉
        private BackgroundCloseActor _backgroundCloseActor;

        // 領取按鈕狀態節點
        private Text _txtGetTitle;
        private GameObject _claimDisabled;
        /// <summary>
        /// Empty when no chapter was given; RefreshGetButton treats an empty key as neither claimed
        /// nor claimable.
        /// </summary>
        private string _currentChapterKey;
        private bool _isGeted;
        /// <summary>
        /// Cached by RefreshGetButton; OnClickGet relies on _canGet being current.
        /// </summary>
        private bool _canGet;

        // 靜態文字 loc key
        private const string LOC_KEY_DIALOG_HEADING = "8518";   // 「章節資訊」
        private const string LOC_KEY_CLEAR_REWARDS = "8240";    // 「通關獎勵」
        private const string LOC_KEY_CLAIMED = "79";            // 「已领取」
        private const string LOC_KEY_CLAIM = "8244";            // 「领取」
        private const string LOC_KEY_NOT_CLEARED = "";          // 「尚未通關」
        private const int HEADING_FONT_SIZE = 54;                // 章節資訊標題；非 CJK 用 49
        private const int HEADING_FONT_SIZE_EN = 49;
        private const int TITLE_FONT_SIZE = 49;                  // 章節標題
        private const int TITLE_FONT_SIZE_EN = 45;               // 非 CJK
        private const int DESCRIPTION_FONT_SIZE = 36;            // 章節描述
        private const int DESCRIPTION_FONT_SIZE_EN = 32;         // 非 CJK
        private const float DESCRIPTION_LINE_SPACING = 1.24f;    // CJK 內文行距
        private const float DESCRIPTION_LINE_SPACING_EN = 1.14f; // 非 CJK 內文行距
        private const int REWARDS_HEADING_FONT_SIZE = 37;        // 通關獎勵標題
        private const int REWARDS_HEADING_FONT_SIZE_EN = 35;     // 非 CJK
        private const int CLAIM_FONT_SIZE = 42;                  // 領取按鈕文字
        private const int CLAIM_FONT_SIZE_EN = 35;               // 非 CJK
        private const float REWARD_ITEM_WIDTH = 174f;      // 一獎勵元素寬
        private const float REWARD_FRAME_WIDTH = 193f;     // 一獎勵元素框寬
        private const float REWARD_GAP_FEW = 26f;          // ≤3 獎勵間距
        private const float REWARD_GAP_MANY = 20f;         // ≥4 獎勵間距（收緊）
        private const int REWARD_MANY_THRESHOLD = 4;       // 獎勵數 ≥ 此值視為多獎勵

        /// <summary>
        /// UpdateRed refreshes the claim button even while hidden, so the button matches the caches
        /// when next shown.
        /// </summary>
        public void OnEventTrigger(MainStoryEvent events)
        {
            switch (events.Type)
            {
                case MainStoryEventType.UpdateMainStoryFirst:
                    UpdateData(events.ChapterMainsClass);
                    break;
                case MainStoryEventType.ShowMainStoryFirst:
                    ShowCanvas();
                    break;
                case MainStoryEventType.UpdateRed:
                    // 已完成章節變化——刷新領取按鈕
                    RefreshGetButton();
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.CloseAll:
                    HideCanvas();
                    break;
            }
        }

        public override void ShowCanvas()
        {
            // Static texts and claim state are refreshed before the base show, so the popup never
            // appears with stale labels.
            ApplyStaticTexts();
            RefreshGetButton();
            // 恢復點擊關閉事件
            _backgroundCloseActor.OpenBackgroundClose();
            base.ShowCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // The actor is added if missing, and its close callback hides this canvas when the
            // background is tapped.
            _backgroundCloseActor = Utilities
                .Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler")
                .GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = HideCanvas;

            _txtDialogHeading = Utilities.Select(RootTransformCache, transform, "txt_DialogHeading")?.GetComponent<Text>();
            _txtKicker = Utilities.Select(RootTransformCache, transform, "txt_Kicker")?.GetComponent<Text>();
            _txtMainStoryTitle = Utilities.Select(RootTransformCache, transform, "txt_MainStoryTitle")?.GetComponent<Text>();
            _txtMainStoryContent = Utilities.Select(RootTransformCache, transform, "txt_MainStoryContent")?.GetComponent<Text>();

            _rect = Utilities.Select(RootTransformCache, transform, "Content").GetOrAddComponent<RectTransform>();
            _contentScroll = _rect.GetComponentInParent<ScrollRect>(true);

            txt_award_Title = Utilities.Select(RootTransformCache, transform, "txt_award_Title")?.GetComponent<Text>();
            _awardActors = GetComponentsInChildren<PlotStoryAwardActor>(true);
            if (_awardActors.Length > 0)
                _awardLayout = _awardActors[0].transform.parent.GetComponent<HorizontalLayoutGroup>();
            // Hidden at init so no template reward items show before a chapter is loaded.
            HideAllAwards();

            _txtGetTitle = Utilities.Select(RootTransformCache, transform, "txt_getTitle")?.GetComponent<Text>();
            _claimDisabled = Utilities.Select(RootTransformCache, transform, "img_ClaimDisabled");
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // The claim button is optional; its clicks go through ClickEventWithSound to
            // OnClickGet.
            GameObject btnGet = Utilities.Select(RootTransformCache, transform, "btn_Get");
            if (btnGet != null)
                btnGet.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickGet;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<MainStoryEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<MainStoryEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        /// <summary>
        /// With a null chapter the key becomes empty and the texts keep their previous values.
        /// Rewards are hidden, and the claim area shows the not-cleared state with the disabled
        /// mask.
        /// </summary>
        private void UpdateData(ChapterMainsClass chapter)
        {
            // 記住目前章節（領取以此章為單位）
            _currentChapterKey = chapter != null ? chapter.CHAPTER_MAIN_KEY : string.Empty;

            if (chapter != null)
            {
                // CJK 用原字號；非 CJK 縮小
                bool en = !LocalizationMGR.IsCjkLocale;

                if (_txtKicker != null)
                    _txtKicker.text = CanvasMainStoryChapter.BuildChapterKicker(chapter);

                if (_txtMainStoryTitle != null)
                {
                    // 章節名有第二行時標題只取第二行，否則用整句
                    string localized = LocalizationMGR.Inst.GetLocalizedString(chapter.NAME) ?? string.Empty;
                    // Example: "<Intro>\nThe Gate" gives title "The Gate", while the kicker shows
                    // "Intro". A one-line name is used whole, brackets included.
                    string[] lines = localized.Split('\n');
                    _txtMainStoryTitle.text = lines.Length > 1 ? lines[1] : localized;
                    SetFontSize(_txtMainStoryTitle, en ? TITLE_FONT_SIZE_EN : TITLE_FONT_SIZE);
                }

                if (_txtMainStoryContent != null)
                {
                    _txtMainStoryContent.text = LocalizationMGR.Inst.GetLocalizedString(chapter.CONTENT) ?? string.Empty;
                    _txtMainStoryContent.fontSize = en ? DESCRIPTION_FONT_SIZE_EN : DESCRIPTION_FONT_SIZE;
                    _txtMainStoryContent.lineSpacing = en ? DESCRIPTION_LINE_SPACING_EN : DESCRIPTION_LINE_SPACING;
                }

                // Layout is rebuilt immediately so the content size reflects the new text before
                // the scroll is reset to the top (1).
                LayoutRebuilder.ForceRebuildLayoutImmediate(_rect);
                if (_contentScroll != null)
                    _contentScroll.verticalNormalizedPosition = 1f;
            }

            UpdateAward(chapter);
            RefreshGetButton();
        }

        #region [靜態文字]

        /// <summary>
        /// 套用靜態文字與依語系的字號
        /// </summary>
        private void ApplyStaticTexts()
        {
            // CJK 用原字號；非 CJK 縮小
            bool en = !LocalizationMGR.IsCjkLocale;

            if (_txtDialogHeading != null)
            {
                _txtDialogHeading.text = FallbackText.Get(LOC_KEY_DIALOG_HEADING, "章節資訊", "章节资讯", "Chapter Info");
                SetFontSize(_txtDialogHeading, en ? HEADING_FONT_SIZE_EN : HEADING_FONT_SIZE);
            }
            if (txt_award_Title != null)
            {
                txt_award_Title.text = FallbackText.Get(LOC_KEY_CLEAR_REWARDS, "通關獎勵", "通关奖励", "Rewards");
                SetFontSize(txt_award_Title, en ? REWARDS_HEADING_FONT_SIZE_EN : REWARDS_HEADING_FONT_SIZE);
            }
            if (_txtGetTitle != null)
            {
                SetFontSize(_txtGetTitle, en ? CLAIM_FONT_SIZE_EN : CLAIM_FONT_SIZE);
            }
            // txt_getTitle 顯示領取/已領取 於 RefreshGetButton 設定
        }

        /// <summary>同時設 fontSize 與 resizeTextMaxSize（單設 fontSize 會被較大的 max 壓回）。</summary>
        private static void SetFontSize(Text text, int size)
        {
            // Both values are set so best-fit text cannot grow past the chosen size.
            text.fontSize = size;
            text.resizeTextMaxSize = size;
        }

        /// <summary>
        /// 更新領取區：已領取（MainChapterDoneKeys 含目前章）、可領取（MainChapterRedKeys 含目前章）、
        /// 其餘為尚未通關；不可領時顯示灰化遮罩。
        /// </summary>
        private void RefreshGetButton()
        {
            bool hasKey = !string.IsNullOrEmpty(_currentChapterKey);

            // Claimed takes priority: a key in both sets counts as claimed, and _canGet is false.
            _isGeted = hasKey && CacheData.Inst.MainChapterDoneKeys.Contains(_currentChapterKey);
            _canGet = hasKey && !_isGeted && CacheData.Inst.MainChapterRedKeys.Contains(_currentChapterKey);

            if (_txtGetTitle != null)
            {
                if (_isGeted)
                    _txtGetTitle.text = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_CLAIMED);
                else if (_canGet)
                    _txtGetTitle.text = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_CLAIM);
                else
                    _txtGetTitle.text = FallbackText.Get(LOC_KEY_NOT_CLEARED, "尚未通關", "尚未通关", "Not Cleared");
            }
            // img_ClaimDisabled：可領時隱藏，否則顯示
            if (_claimDisabled != null && _claimDisabled.activeSelf == _canGet)
                _claimDisabled.SetActive(!_canGet);
        }

        private void OnClickGet()
        {
            // 可領時送出領取，並在本地改為已領取
            if (!_canGet)
                return;
            // The claim is sent, and then the local caches are updated immediately without waiting
            // for a reply. Removing the red key also drops the chapter's red dot the next time the
            // chapter list reloads.
            ClientSend.Inst.ChapterMainDone(_currentChapterKey, new List<int> { 0 }, "");
            CacheData.Inst.MainChapterDoneKeys.Add(_currentChapterKey);
            CacheData.Inst.MainChapterRedKeys.Remove(_currentChapterKey);
            RefreshGetButton();
        }

        #endregion

        #region [Award]

        /// <summary>
        /// 通關獎勵：依 CHAPTER_REWARD（道具名 + 數量）逐項填入 PlotStoryAwardActor，
        /// 並依獎勵數調整間距。
        /// </summary>
        private void UpdateAward(ChapterMainsClass chapter)
        {
            // Everything is hidden first, so a chapter with fewer rewards than the previous one
            // leaves no stale items.
            HideAllAwards();
            if (chapter == null || _awardActors == null)
                return;

            // 以表內資料為主；查不到時用傳入的章節資料
            ChapterMainsClass resolved = ChapterMainsTable.Inst.FindDataByKey(chapter.CHAPTER_MAIN_KEY) ?? chapter;
            List<List<string>> rewards = resolved.CHAPTER_REWARD;
            if (rewards == null || rewards.Count == 0)
                return;

            int count = 0;
            // Rewards beyond the actor count are dropped. Each entry is [item name, amount]; short
            // entries, unknown names or non-numeric amounts leave that actor hidden and are not
            // counted.
            for (int i = 0; i < rewards.Count && i < _awardActors.Length; i++)
            {
                List<string> entry = rewards[i];
                if (entry == null || entry.Count < 2)
                    continue;

                ItemClass item = ItemTable.Inst.FindDataByName(entry[0]);
                if (item == null)
                    continue;

                if (!int.TryParse(entry[1], out int amount))
                    continue;

                _awardActors[i].SetItemAwardInfo(item.ITEM_NAME, amount);
                _awardActors[i].gameObject.SetActive(true);
                count++;
            }

            // 獎勵 ≥ 4 時收緊間距；≤ 3 時保留原間距（26）
            if (_awardLayout != null)
            {
                float gap = (count >= REWARD_MANY_THRESHOLD) ? REWARD_GAP_MANY : REWARD_GAP_FEW;
                // Spacing subtracts the 19-unit difference between frame and item width. With 4 or
                // more shown rewards: 20 − 19 = 1. With 3 or fewer: 26 − 19 = 7.
                _awardLayout.spacing = gap - (REWARD_FRAME_WIDTH - REWARD_ITEM_WIDTH);
            }
        }

        private void HideAllAwards()
        {
            // Called from InitializeUI and UpdateAward; each actor is null-checked individually.
            if (_awardActors == null) return;
            for (int i = 0; i < _awardActors.Length; i++)
            {
                if (_awardActors[i] != null)
                    _awardActors[i].gameObject.SetActive(false);
            }
        }

        #endregion
    }
}
