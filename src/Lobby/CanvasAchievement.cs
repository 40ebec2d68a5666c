/*
 * Keeps server collection-mission progress grouped by character and shows it as a scrolling grid
 * of character rows, with a "collected / total" header. Progress comes in through
 * AchievementEvent. CacheAchievementProgress resolves each mission to a character ID through the
 * mission and item tables. RebuildCharacterGrid then merges that cache with the character table
 * and passes the rows to the scroll initializer, and ApplyHeaderStats recounts the header. A
 * one-shot flag lets a caller open the panel when the next progress response arrives; GoTo,
 * logout, reconnect and a failed load all clear it. Claimed rewards are written straight into the
 * cache.
 */
using BaseService;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.UI;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    public class CanvasAchievement : BaseUIController, IEventListener<AchievementEvent>, IEventListener<LobbyEvent>, IEventListener<BaseServiceEvent>
    {
        /// <summary>
        /// Found by name in InitializeUI without a null check; it must carry an
        /// AchievementLoopScrollInitialize component.
        /// </summary>
        LoopScrollRectMulti scrollView_Terms;
        /// <summary>
        /// Receives the finished row list through SetListBank on every grid rebuild.
        /// </summary>
        AchievementLoopScrollInitialize _scrollInitializer;
        /// <summary>角色 ID → 該角色的收藏任務進度（MissionsClass「收藏角色」）。</summary>
        readonly Dictionary<int, List<MissionCollectInfo>> _missionCollectsByCharacter =
            new Dictionary<int, List<MissionCollectInfo>>();

        /// <summary>
        /// Reused on each rebuild: cleared and refilled from BuildCharacterGridRows, then handed to
        /// the scroll initializer.
        /// </summary>
        readonly List<AchieveItemInfo> _characterGroupedRows = new List<AchieveItemInfo>();

        /// <summary>「已收集 角色數 / 角色總數」文字。</summary>
        Text _txtCharacterCountTitle;
        /// <summary>
        /// Moved horizontally by ApplyCollectedLabel so the label sits left of the count text; null
        /// if the node is absent.
        /// </summary>
        RectTransform _collectedLabelRt;
        /// <summary>
        /// Resized and recentred per locale in ApplyLocalizedHeader; null if img_line is absent.
        /// </summary>
        RectTransform _lineRt;
        const string LocKeyLoadFailed = "7009";
        const string CardKeyStudentList = "03_ui_home_txt_collection_outline_1171";
        const string CardKeyCollected = "03_ui_home_txt_collection_span_0039";
        const string CardKeyLockedToast = "03_ui_home_txt_collection_span_1195";
        /// <summary>
        /// Only the collected count gets the larger, coloured markup; for example 12 of 30 renders
        /// "12" styled, then " / 30".
        /// </summary>
        const string CountNumeratorFormat = "<size=42><color=#4C8096>{0}</color></size> / {1}";
        const float CollectedLabelGap = 0f;
        /// <summary>
        /// Font size for the achievement title, picked by LocalizationMGR.IsCjkLocale in
        /// ShowCanvas.
        /// </summary>
        const int TitleFontSizeCjk = 88;
        const int TitleFontSizeEn = 72;
        /// <summary>
        /// Left end of img_line for each locale; the right end is always LineRight.
        /// </summary>
        const float LineLeftCjk = 218f;
        const float LineLeftEn = 369f;
        const float LineRight = 1034f;
        /// <summary>
        /// Hold and fade times are in unscaled seconds, so the toast ignores Time.timeScale.
        /// </summary>
        const float LockedToastHoldSeconds = 1.2f;
        const float LockedToastFadeSeconds = 0.3f;
        /// <summary>
        /// 僅在打 GetCollectMissionInfoRequest 前設為 true，收到回應後再 ShowCanvas。
        /// </summary>
        bool _showCanvasOnNextProgressInfo;

        #region Fields
        /// <summary>
        /// true 時，本次開面板後重建列表會保留上次捲動，而不是自動捲到第一個未領取。
        /// 只在 ShowCanvasKeepGridScroll() 路徑開啟。
        /// </summary>
        bool _keepGridScrollOnce;
        #endregion

        #region UI Elements
        Text txt_achievementTitle;
        #endregion

        #region UI References
        /// <summary>
        /// Re-read on every ShowCanvas so the title follows the current language.
        /// </summary>
        private static string TxtAchievementTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8200");
        #endregion

        #region Implement Functions
        /// <summary>
        /// The dictionary is read-only to callers, but the lists inside it are the cache's own
        /// instances.
        /// </summary>
        public IReadOnlyDictionary<int, List<MissionCollectInfo>> MissionCollectsByCharacter =>
            _missionCollectsByCharacter;

        public void RequestShowCanvasOnNextProgressInfo() => _showCanvasOnNextProgressInfo = true;
        public void CancelShowCanvasOnNextProgressInfo() => _showCanvasOnNextProgressInfo = false;

        /// <summary>斷線重登後須取消自動補開面板。</summary>
        public static void OnReconnected()
        {
            if (Singleton<CacheData>.Inst == null || Singleton<CacheData>.Inst.NowState != BaseServiceState.Lobby)
                return;
            if (MonoSingleton<LobbyServiceLocator>.Inst != null &&
                MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasAchievement>(out var componentInScene))
                componentInScene.CancelShowCanvasOnNextProgressInfo();
        }
        #endregion

        #region Event Functions
        /// <summary>
        /// Any GoTo clears the pending open request and hides the panel, including the GoTo that
        /// ShowCanvas raises for itself.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.GoTo)
            {
                _showCanvasOnNextProgressInfo = false;
                HideCanvas();
            }
        }

        public void OnEventTrigger(BaseServiceEvent events)
        {
            if (events.Type == BaseServiceEventType.TriggerLogOut)
            {
                _showCanvasOnNextProgressInfo = false;
                HideCanvas();
            }
        }

        /// <summary>
        /// SetAchievementListInfo always refreshes cache, grid and header.
        /// SetAchievementProgressInfo opens the panel only if a request is pending; otherwise it
        /// just refreshes.
        /// </summary>
        public void OnEventTrigger(AchievementEvent events)
        {
            switch (events.Type)
            {
                case AchievementEventType.SetAchievementListInfo:
                    ApplyAchievementProgress(events.MissionCollectInfoList);
                    break;
                case AchievementEventType.SetAchievementProgressInfo:
                    if (_showCanvasOnNextProgressInfo)
                    {
                        // Clear the flag before ShowCanvas. Only the cache is filled here, because
                        // ShowCanvas rebuilds the grid and header stats itself.
                        _showCanvasOnNextProgressInfo = false;
                        CacheAchievementProgress(events.MissionCollectInfoList);
                        ShowCanvas();
                    }
                    else
                    {
                        ApplyAchievementProgress(events.MissionCollectInfoList);
                    }
                    break;
                case AchievementEventType.ProgressInfoFailed:
                    // 背景資料預載時靜默略過；只有「主動開成就面板」的那一發才彈 toast。
                    if (_showCanvasOnNextProgressInfo)
                    {
                        _showCanvasOnNextProgressInfo = false;
                        Singleton<BaseCreate>.Inst.CloneFastTip(() =>
                        {
                            FastTipEvent.Trigger(FastTipEventType.Tip, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyLoadFailed));
                        });
                    }
                    break;
                case AchievementEventType.MissionRewardClaimed:
                    // 即領即拿：伺服器確認後把這次批次領取的 missionID 同步寫回快取，
                    // 不重打 GetCollectMissionInfoRequest。
                    ApplyClaimedToCache(events.ClaimedMissionIDs);
                    break;
                case AchievementEventType.MissionRewardClaimFailed:
                    // 領取失敗不做任何動作。
                    break;
            }
        }

        /// <summary>把名單內的 missionID 快取標成已領取（純 client 端、不重打 server）。
        /// 下次登入或正常 GetCollectMissionInfoRequest 回來時仍以 server 最新設定為準。</summary>
        void ApplyClaimedToCache(List<int> claimedIds)
        {
            // Null or empty input leaves the cache untouched.
            if (claimedIds == null || claimedIds.Count == 0)
                return;

            // A set gives constant-time lookups and makes repeated IDs in the input harmless.
            var claimedSet = new HashSet<int>(claimedIds);
            foreach (var list in _missionCollectsByCharacter.Values)
            {
                if (list == null) continue;
                for (int i = 0; i < list.Count; i++)
                {
                    var info = list[i];
                    if (info != null && claimedSet.Contains(info.MissionID))
                        info.Geted = true;
                }
            }
        }

        /// <summary>開啟面板並保留上次的列表捲動位置。</summary>
        public void ShowCanvasKeepGridScroll()
        {
            // RebuildCharacterGrid, reached through ShowCanvas, reads this flag and then resets
            // it.
            _keepGridScrollOnce = true;
            ShowCanvas();
        }

        public override void ShowCanvas()
        {
            // OnEventTrigger(LobbyEvent) reacts to this GoTo too, clearing
            // _showCanvasOnNextProgressInfo and calling HideCanvas.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Achievement);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Achievement);
            txt_achievementTitle.text = TxtAchievementTitle;
            txt_achievementTitle.fontSize = LocalizationMGR.IsCjkLocale ? TitleFontSizeCjk : TitleFontSizeEn;
            ApplyLocalizedHeader();
            base.ShowCanvas();
            // The grid is rebuilt before the header stats. ApplyCollectedLabel, run last, measures
            // the preferredWidth of the count text that was just set.
            RebuildCharacterGrid();
            ApplyHeaderStats();
        }

        public override void HideCanvas()
        {
            // Stops any running toast coroutine so it cannot stay visible or restart after the
            // panel closes.
            HideLockedToast();
            base.HideCanvas();
        }
        
        /// <summary>收藏獎（<see cref="MissionsClass.CATEGORY"/> 為「收藏角色」）依伺服器 <see cref="MissionCollectInfo.Amount"/> 與表內 <see cref="MissionsClass.ACHIEVED_QUANTITY"/> 是否達標。</summary>
        public bool IsCharacterCollected(int characterId)
        {
            // A character with no cache entry or an empty list counts as not collected.
            if (!_missionCollectsByCharacter.TryGetValue(characterId, out var chapterList))
                return false;
            if (chapterList == null || chapterList.Count == 0)
                return false;

            // Only "收藏角色" missions decide the result. Entries that are null, absent from the table
            // or in another category are skipped. If every entry is skipped, this returns false.
            bool anyCollectMission = false;
            for (int i = 0; i < chapterList.Count; i++)
            {
                var info = chapterList[i];
                if (info == null)
                    continue;
                var missionData = Singleton<MissionsTable>.Inst.FindDataByID(info.MissionID);
                if (missionData == null)
                    continue;
                if (missionData.CATEGORY != "收藏角色")
                    continue;
                anyCollectMission = true;
                // A table quantity of zero or less makes the character uncollected. For example,
                // amounts 3 and 2 against quantities 3 and 3 give false; 3 and 3 give true.
                if (missionData.ACHIEVED_QUANTITY <= 0)
                    return false;
                if (info.Amount < missionData.ACHIEVED_QUANTITY)
                    return false;
            }
            return anyCollectMission;
        }

        /// <summary>依語系套用標題 / 列 / 提示圖的在地化圖片，並調整 img_line 的長度與位置。</summary>
        void ApplyLocalizedHeader()
        {
            // Each header image is swapped for its localized sprite by key.
            ApplyLocalizedSpriteNativeSize("img_StudentListLabel", CardKeyStudentList);
            ApplyLocalizedSpriteNativeSize("img_CollectedLabel", CardKeyCollected);
            ApplyLocalizedSpriteNativeSize("img_LockedToast", CardKeyLockedToast);

            if (_lineRt == null)
                return;

            float leftX = LocalizationMGR.IsCjkLocale ? LineLeftCjk : LineLeftEn;

            // 右端固定在 LineRight，左端依語系變動，中心點隨之移動。
            _lineRt.sizeDelta = new Vector2(LineRight - leftX, _lineRt.sizeDelta.y);
            // CJK gives width 1034-218=816 and x (218+1034)/2-540=86. English gives width 665 and
            // x 161.5.
            _lineRt.anchoredPosition = new Vector2((leftX + LineRight) / 2f - 540f, _lineRt.anchoredPosition.y);
        }

        /// <summary>
        /// Uses the same filter as BuildCharacterGridRows (enabled, at least one skin, each ID
        /// once), so the total matches the number of grid rows. A missing character table shows "0
        /// / 0".
        /// </summary>
        void ApplyHeaderStats()
        {
            int collectedCount = 0;
            int totalCount = 0;
            var allCharacters = Singleton<CharacterTable>.Inst != null
                ? Singleton<CharacterTable>.Inst.GetAllCharacters()
                : null;
            if (allCharacters != null)
            {
                var countedIds = new HashSet<int>();
                for (int i = 0; i < allCharacters.Count; i++)
                {
                    var character = allCharacters[i];
                    // 分母：啟用 + 含至少一套 Skins；同一角色只計一次。
                    if (character == null || character.ENABLED != "啟用")
                        continue;
                    if (character.CHARACTERS_SKINS == null || character.CHARACTERS_SKINS.Count == 0)
                        continue;
                    // HashSet.Add returns false for an ID already counted, which skips duplicate
                    // table rows.
                    if (!countedIds.Add(character.CHARACTERS_ID))
                        continue;

                    totalCount++;
                    if (IsCharacterCollected(character.CHARACTERS_ID))
                        collectedCount++;
                }
            }

            if (_txtCharacterCountTitle != null)
                _txtCharacterCountTitle.text = string.Format(CountNumeratorFormat, collectedCount, totalCount);
            // Called after the text changes, because the label position depends on the new text
            // width.
            ApplyCollectedLabel();
        }

        /// <summary>以 txt_CharaterCountTitle 的內容寬度 preferredWidth 決定 img_CollectedLabel 的 X，使其貼在數字左側。</summary>
        void ApplyCollectedLabel()
        {
            // Either reference missing skips positioning.
            if (_collectedLabelRt == null || _txtCharacterCountTitle == null)
                return;
            float fractionX = _txtCharacterCountTitle.rectTransform.anchoredPosition.x;
            // With a text x of 900, a preferred width of 150 and a gap of 0, the label's x becomes
            // 750.
            float x = fractionX - _txtCharacterCountTitle.preferredWidth - CollectedLabelGap;
            _collectedLabelRt.anchoredPosition = new Vector2(x, _collectedLabelRt.anchoredPosition.y);
        }

        #region LockedToast
        CanvasGroup _lockedToast;
        Coroutine _lockedToastRoutine;

        public void ShowLockedToast()
        {
            // Coroutines cannot start on an inactive object, so the call is ignored while the
            // panel is hidden or the toast node is missing.
            if (_lockedToast == null || !gameObject.activeInHierarchy)
                return;
            // A repeated call restarts the hold and fade from full opacity instead of stacking
            // coroutines.
            if (_lockedToastRoutine != null)
                StopCoroutine(_lockedToastRoutine);
            _lockedToastRoutine = StartCoroutine(LockedToastRoutine());
        }

        IEnumerator LockedToastRoutine()
        {
            _lockedToast.gameObject.SetActive(true);
            _lockedToast.alpha = 1f;
            yield return new WaitForSecondsRealtime(LockedToastHoldSeconds);
            // Fades alpha linearly to zero; for example, at t=0.15 of 0.3 seconds the alpha is
            // 0.5.
            for (float t = 0f; t < LockedToastFadeSeconds; t += Time.unscaledDeltaTime)
            {
                _lockedToast.alpha = 1f - t / LockedToastFadeSeconds;
                yield return null;
            }
            // Ends with alpha 0, the object deactivated and the routine reference cleared.
            HideLockedToast();
        }

        void HideLockedToast()
        {
            if (_lockedToastRoutine != null)
                StopCoroutine(_lockedToastRoutine);
            _lockedToastRoutine = null;
            // The coroutine handle is cleared even when no toast node exists.
            if (_lockedToast == null)
                return;
            _lockedToast.alpha = 0f;
            _lockedToast.gameObject.SetActive(false);
        }
        #endregion
        #endregion

        #region Internal Functions
        /// <summary>
        /// The scroll view, its initializer and the title text are required nodes. Count text,
        /// label, line and toast are optional and stay null when absent.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            scrollView_Terms = Utilities
                .Select(RootTransformCache, transform, "LoopVerticalScroll")
                .GetComponent<LoopScrollRectMulti>();
            // The initializer is set up once here, before any SetListBank call from a rebuild.
            _scrollInitializer = scrollView_Terms.GetComponent<AchievementLoopScrollInitialize>();
            _scrollInitializer.Initialize();
            
            var txtCharacterCountTitle = Utilities.Select(RootTransformCache, transform, "txt_CharaterCountTitle");
            if (txtCharacterCountTitle != null)
                _txtCharacterCountTitle = txtCharacterCountTitle.GetComponent<Text>();
            
            var imgCollectedLabelGo = Utilities.Select(RootTransformCache, transform, "img_CollectedLabel");
            if (imgCollectedLabelGo != null)
                _collectedLabelRt = imgCollectedLabelGo.transform as RectTransform;

            var imgLineGo = Utilities.Select(RootTransformCache, transform, "img_line");
            if (imgLineGo != null)
                _lineRt = imgLineGo.transform as RectTransform;

            var lockedToastGo = Utilities.Select(RootTransformCache, transform, "img_LockedToast");
            if (lockedToastGo != null)
                _lockedToast = lockedToastGo.GetComponent<CanvasGroup>();
            txt_achievementTitle = Utilities.Select(RootTransformCache, transform, "txt_achievementTitle").GetOrAddComponent<Text>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, "btn_CloseView").AddComponent<ClickEventWithSound>().OnClickCall = CloseView;
            // The ClickEventWithSound added on the line above is fetched again to set its Cancel
            // sound.
            Utilities.Select(RootTransformCache, transform, "btn_CloseView")
                .GetOrAddComponent<ClickEventWithSound>()
                .SoundType = SoundType.Cancel;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Subscriptions route all three event types into the OnEventTrigger overloads above.
            EventMGR.Subscribe<AchievementEvent>(this);     // ServerMSG_GetCollectMissionInfoResponse
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BaseServiceEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<AchievementEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BaseServiceEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The panel starts hidden; it opens later through ShowCanvas or a pending progress
            // response.
            HideCanvas();
        }

        void ApplyAchievementProgress(List<MissionCollectInfo> achievementList)
        {
            // 必須先 Cache 再 Rebuild：BuildCharacterGridRows 讀的是 _missionCollectsByCharacter。
            CacheAchievementProgress(achievementList);
            RebuildCharacterGrid();
            ApplyHeaderStats();
        }
        /// <summary>Fill <see cref="_missionCollectsByCharacter"/> from a progress list. Does not touch the grid.</summary>
        void CacheAchievementProgress(List<MissionCollectInfo> achievementList)
        {
            // 每次進入/刷新成就面板都從伺服器 progress 全量重建，避免殘留舊條目或重複。
            _missionCollectsByCharacter.Clear();
            // A null list still clears the cache, so every character then shows as locked.
            if (achievementList == null)
                return;
            for (int i = 0; i < achievementList.Count; i++)
            {
                var list = achievementList[i];
                if (list == null)
                    continue;
                if (!TryResolveCharacterIdFromMissionId(list.MissionID, out int characterId))
                    continue;
                if (!_missionCollectsByCharacter.TryGetValue(characterId, out var chapterList))
                {
                    chapterList = new List<MissionCollectInfo>();
                    _missionCollectsByCharacter[characterId] = chapterList;
                }
                chapterList.Add(list);
            }
        }

        void RebuildCharacterGrid()
        {
            // Reading the flag and then resetting it makes the keep-scroll request apply to
            // exactly one rebuild.
            bool keepScroll = _keepGridScrollOnce;
            _keepGridScrollOnce = false;

            _characterGroupedRows.Clear();
            _characterGroupedRows.AddRange(BuildCharacterGridRows());

            if (_scrollInitializer != null)
                _scrollInitializer.SetListBank(_characterGroupedRows, keepScroll);
        }

        /// <summary>
        /// Mission ID → mission CONDITION → item looked up by name → TARGET_ID. Any missing link
        /// returns false with characterId 0.
        /// </summary>
        static bool TryResolveCharacterIdFromMissionId(int missionId, out int characterId)
        {
            characterId = 0;
            var missionData = Singleton<MissionsTable>.Inst.FindDataByID(missionId);
            if (missionData == null)
                return false;
            if (string.IsNullOrEmpty(missionData.CONDITION))
                return false;
            var itemData = Singleton<ItemTable>.Inst.FindDataByName(missionData.CONDITION);
            if (itemData == null)
                return false;
            if (string.IsNullOrEmpty(itemData.TARGET_ID))
                return false;
            var parts = itemData.TARGET_ID.Split('-');
            // Takes the part after the first '-' when there is one: "A-105" gives 105, "105" gives
            // 105, and "a-7-c" gives 7. A non-numeric part fails parsing.
            string key = parts.Length > 1 ? parts[1] : itemData.TARGET_ID;
            return int.TryParse(key, out characterId);
        }

        /// <summary>Merge cache with full character list: enabled + has skins; 有任務進度者在前，無進度者（鎖定）在後。</summary>
        List<AchieveItemInfo> BuildCharacterGridRows()
        {
            var withMission = new List<AchieveItemInfo>();
            var withoutMission = new List<AchieveItemInfo>();

            var allCharacters = Singleton<CharacterTable>.Inst != null
                ? Singleton<CharacterTable>.Inst.GetAllCharacters()
                : null;
            if (allCharacters == null)
                return withMission;

            var sorted = new List<CharacterClass>(allCharacters);
            sorted.Sort((a, b) =>
            {
                int idA = a != null ? a.CHARACTERS_ID : int.MaxValue;
                int idB = b != null ? b.CHARACTERS_ID : int.MaxValue;
                return idA.CompareTo(idB);
            });

            var charactersId = new HashSet<int>();
            for (int i = 0; i < sorted.Count; i++)
            {
                var character = sorted[i];
                if (character == null || character.ENABLED != "啟用")
                    continue;
                if (character.CHARACTERS_SKINS == null || character.CHARACTERS_SKINS.Count == 0)
                    continue;

                int id = character.CHARACTERS_ID;
                if (!charactersId.Add(id))
                    continue;

                // A character counts as having progress only with a non-empty cached mission list;
                // all others become locked rows with zero counts.
                if (_missionCollectsByCharacter.TryGetValue(id, out var missions) &&
                    missions != null &&
                    missions.Count > 0)
                {
                    int currentQuantity = 0;
                    int achievedQuantity = 0;
                    for (int j = 0; j < missions.Count; j++)
                    {
                        var missionInfo = missions[j];
                        if (missionInfo == null)
                            continue;
                        // currentQuantity counts claimed (Geted) missions. The local
                        // achievedQuantity counts missions whose Amount reached a positive table
                        // quantity.
                        if (missionInfo.Geted)
                            currentQuantity++;
                        var md = Singleton<MissionsTable>.Inst.FindDataByID(missionInfo.MissionID);
                        if (md != null && md.ACHIEVED_QUANTITY > 0 && missionInfo.Amount >= md.ACHIEVED_QUANTITY)
                            achievedQuantity++;
                    }

                    // The row's achievedQuantity holds the total mission count, and missionId
                    // holds the character ID. For example, 3 missions with 1 claimed and all 3
                    // reached give 1 / 3 with isGeted true.
                    withMission.Add(new AchieveItemInfo
                    {
                        content = $"角色 {id}",
                        currentQuantity = currentQuantity,
                        achievedQuantity = missions.Count,
                        missionId = id,
                        isGeted = missions.Count > 0 && achievedQuantity == missions.Count,
                        isLock = false
                    });
                }
                else
                {
                    withoutMission.Add(new AchieveItemInfo
                    {
                        content = $"角色 {id}",
                        currentQuantity = 0,
                        achievedQuantity = 0,
                        missionId = id,
                        isGeted = false,
                        isLock = true
                    });
                }
            }

            // Unlocked rows come first and locked rows after, each group in ascending ID order.
            var result = new List<AchieveItemInfo>(withMission.Count + withoutMission.Count);
            result.AddRange(withMission);
            result.AddRange(withoutMission);
            for (int i = 0; i < result.Count; i++)
                result[i].index = i + 1;
            return result;
        }

        #endregion
        #region External Functions
        /// <summary>
        /// Sends the lobby back to its main view and records the position before hiding the panel.
        /// </summary>
        private void CloseView()
        {
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }
        #endregion
    }
}
