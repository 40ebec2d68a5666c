/*
 * Handles the events that drive the student skill tab and redraws its character, passive, deck,
 * pool and detail sections from table and cache data. The OnEventTrigger overloads set the current
 * character and trial flag on open and route level-up, deck, purchase and navigation events to
 * refresh helpers. Several of them return early unless IsShow is true. RefreshPool rebuilds
 * _skillPool through BuildSkillPool, and FindEntry, IsWaitingSkillData and the shard helpers read
 * whatever that list currently holds. Asynchronous Spine and sprite loads capture the requested
 * character or skill ID, and they drop results that arrive after the selection changed or the
 * target was destroyed.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Lobby;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;

/// <summary>
/// 學生技能 Tab 的 Controller。
/// 只處理技能 Tab 自己的內容、事件與資料刷新。
/// </summary>
public partial class CanvasStudentSkill : BaseUIController,
    IEventListener<StudentSkillEvent>,
    IEventListener<LobbyCharacterEvent>,
    IEventListener<LobbyEvent>,
    IEventListener<BackEvent>,
    IEventListener<Lobby.StoreEvent>,
    IEventListener<BaseService.BaseServiceEvent>
{
    #region 事件處理

    /// <summary>
    /// 學生技能狀態機事件入口。
    /// 只更新技能 Tab，不處理角色列表、補充介面等其他 Tab。
    /// </summary>
    public void OnEventTrigger(StudentSkillEvent events)
    {
        // The three open variants differ in two ways. Open keeps the caller's back callback and
        // clears trial mode. BackFromPractice clears the callback and sets trial mode. OpenToSkin
        // clears the callback and then opens the skin page.
        switch (events.Type)
        {
            case StudentSkillEventType.Open:
                _characterID = events.CharacterID;
                _isTrialMode = false;
                _onBack = events.OnBack;
                // The lobby position and target are recorded only when a back callback was
                // supplied; without one these fields keep whatever values they held before.
                if (_onBack != null)
                {
                    _onBackPosition = CacheData.Inst.GetNowPosition();
                    _onBackLobbyTarget = CacheData.Inst.NowLobbyTarget;
                }
                EnterNavigationState();
                ShowCanvas();
                break;
            case StudentSkillEventType.BackFromPractice:
                _onBack = null;
                _characterID = events.CharacterID;
                _isTrialMode = true;
                EnterNavigationState();
                ShowCanvas();
                break;
            case StudentSkillEventType.OpenToSkin:
                _onBack = null;
                _characterID = events.CharacterID;
                _isTrialMode = false;
                EnterNavigationState();
                ShowCanvas();
                // The skin page is opened only after the tab has been shown, using the SkinID
                // carried by the event.
                OpenSkinPage(events.SkinID);
                break;
            // 角色資料就緒 → 刷新右側技能區
            case StudentSkillEventType.CharacterDataReady:
                OnCharacterDataReady(events.CharacterID);
                break;
            case StudentSkillEventType.SkillLevelUpResult:
                // A level-up result that arrives while the tab is hidden is dropped, so
                // OnSkillLevelUpResult(false) only ever runs on a visible tab.
                if (!IsShow) break;
                OnSkillLevelUpResult(false);
                break;

            // 出戰編隊更新：依出戰格統一重算技能欄與技能池。
            // 仍有待送出的編輯或需補預設編隊時先不刷新。
            case StudentSkillEventType.DeckUpdated:
                if (!IsShow) break;

                // This early exit leaves _pendingDeckList untouched, so the locally pending deck
                // stays in use until a later DeckUpdated passes both checks.
                if (CharacterRemarkTool.Inst.HasPendingSet(_characterID))
                    break;

                // When EnsureDefaultRemark reports true, handling also stops here and the deck and
                // pool keep their current contents.
                if (EnsureDefaultRemark())
                    break;

                // RefreshDeck runs before RefreshPool here, so deck cells look up entries in the
                // _skillPool built by the previous refresh.
                _pendingDeckList = null;
                RefreshDeck();
                RefreshPool();
                break;
            case StudentSkillEventType.Close:
                HideCanvas();
                break;
        }
    }

    /// <summary>
    /// 監聽外部角色事件，僅在技能 Tab 可見時處理。
    /// </summary>
    public void OnEventTrigger(LobbyCharacterEvent events)
    {
        // BackCharacterInfo is handled even while hidden. It hides the skin canvas if that service
        // is registered, marks the position as CharacterInfo, shows this tab and removes the block
        // overlay.
        if (events.Type == LobbyCharacterEventType.BackCharacterInfo)
        {
            if (LobbyServiceLocator.Inst.TryGetService<CanvasSkin>(out CanvasSkin skin))
                skin.HideCanvas();

            CacheData.Inst.SetNowPosition(NowPosition.CharacterInfo);
            ShowCanvas();
            BlockEvent.Trigger(BlockEventType.HideBlock);
            return;
        }

        // Visibility picks between the two level-up paths: when hidden, ConsumePendingLevelUp runs
        // instead of OnSkillLevelUpPacket.
        if (events.Type == LobbyCharacterEventType.SkillLevelUp && !IsShow)
        {
            ConsumePendingLevelUp();
            return;
        }

        // From here on, every character event is ignored while the tab is hidden.
        if (!IsShow)
            return;

        switch (events.Type)
        {
            case LobbyCharacterEventType.ReloadCharacterList:
                // A character list reload only refreshes the tab after a purchase set the wait
                // flag. The flag is reset before RefreshAll, so one purchase yields one full
                // refresh.
                if (_waitCharacterListAfterPurchase)
                {
                    _waitCharacterListAfterPurchase = false;
                    RefreshAll();
                }

                break;
            case LobbyCharacterEventType.ReloadSkillList:
                if (!IsShow)
                    break;

                // An owned character with no unlocked skill goes through RefreshAll. Otherwise the
                // pool is rebuilt first so that the deck, affordable count, selection, detail and
                // footer all read the fresh _skillPool.
                if (IsWaitingSkillData())
                {
                    RefreshAll();
                }
                else
                {
                    RefreshPool();
                    RefreshDeck();
                    RecalculateAffordableCount();
                    RefreshSelectionVisual();
                    RefreshDetail();
                    RefreshFooter();
                }
                break;
            case LobbyCharacterEventType.SkillLevelUp:
                OnSkillLevelUpPacket(events.SkillUpLvInfo);
                break;
            // A finished deployment leaves the tab entirely. It drops the back callback, sets the
            // position to Lobby, shows the lobby, goes to the Lobby target, closes character info
            // and then hides this canvas.
            case LobbyCharacterEventType.FightDeployFinish:
                BlockEvent.Trigger(BlockEventType.HideBlock);
                _onBack = null;
                CacheData.Inst.SetNowPosition(NowPosition.Lobby);
                LobbyEvent.Trigger(LobbyEventType.ShowLobby, LobbyTarget.None, StoreTarget.None, null, null, null, 0, 0f, null, false);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby, StoreTarget.None, null, null, null, 0, 0f, null, true);
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.CloseCharacterInfo, 0, 0, null, null, null, null, 0, 0,
                    CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null, 0, null, null, null);
                HideCanvas();
                break;
            case LobbyCharacterEventType.SkillInfoBuffTipMessage:
                // The buff tip loads asynchronously and its task is not awaited; nothing happens
                // when the tip view is absent.
                if (_buffTipView != null)
                    _buffTipView.SetData(events.Sprite, events.LanguageKey, events.AnchorTarget).Forget();
                break;
        }
    }

    /// <summary>
    /// 監聽大廳事件，僅在技能 Tab 可見時處理。
    /// </summary>
    public void OnEventTrigger(LobbyEvent events)
    {
        // A hidden tab ignores all lobby events.
        if (!IsShow)
            return;

        switch (events.Type)
        {
            case LobbyEventType.HideLobby:
                _onBack = null;
                HideCanvas();
                break;
            case LobbyEventType.GoTo:
                // Moving to a mall target while this tab is visible hands off to
                // LeaveForGetSource; other GoTo targets do nothing here.
                if (MallRoom.IsMallTarget(events.LobbyTarget))
                    LeaveForGetSource();
                break;
        }
    }

    /// <summary>
    /// 返回事件：技能 Tab 目前不在此處理。
    /// </summary>
    public void OnEventTrigger(BackEvent events)
    {
        _ = IsShow;
    }

    /// <summary>
    /// 監聽商城購買結果，依事件類型交由對應處理。
    /// </summary>
    public void OnEventTrigger(Lobby.StoreEvent events)
    {
        // Store events are routed without any IsShow check; store types not listed are ignored.
        switch (events.Type)
        {
            case Lobby.StoreType.StorePurchaseSelectInfo:  OnStorePurchaseSelectInfo(events); break;
            case Lobby.StoreType.StorePurchaseSelectFail:  OnStorePurchaseSelectFail(events); break;
            case Lobby.StoreType.StorePurchaseFinish:      OnStorePurchaseFinish(events); break;
            case Lobby.StoreType.StorePurchaseFail:        OnStorePurchaseFail(events); break;
        }
    }

    #endregion

    #region 區塊刷新（私有）

    /// <summary>
    /// 重新取得並刷新目前角色的基礎資訊。
    /// </summary>
    private void RefreshCharacterInfo()
    {
        // A character ID missing from CharacterTable returns null here, so no Spine load is
        // attempted for it.
        CharacterClass character = RefreshCharacterStats();
        if (character == null)
            return;

        LoadCharacterSpine(character);
    }

    /// <summary>
    /// 刷新角色名稱、屬性、經驗與等級。
    /// 回傳角色資料；查無資料回傳 null。
    /// </summary>
    private CharacterClass RefreshCharacterStats()
    {
        CharacterClass character = CharacterTable.Inst.FindDataByID(_characterID);
        if (character == null)
            return null;

        int level = GetCharacterLevel(_characterID);
        // The name is localized by the numeric CHARACTERS_NAME_ID converted to a string key.
        SetText(UI_TXT_CHAR_NAME, MonoSingleton<LocalizationMGR>.Inst
            .GetLocalizedString(character.CHARACTERS_NAME_ID.ToString()));
        RefreshProperty(character);
        SetText(UI_TXT_LEVEL, string.Format(LEVEL_FORMAT, level));

        // HP 顯示與經驗條共用當前等級資料列。
        CharacterLevelClass levelData = CharacterLevelTable.Inst.FindDataByID(_characterID, level);
        MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOCALIZATION_KEY_HP);
        // HP shows 0 when there is no level row for the current level.
        SetText(UI_TXT_HP, (levelData != null ? levelData.HP : 0).ToString() ?? "");

        // 經驗條與碎片共用同一組填充遮罩：未滿級顯示碎片進度，滿級則填滿並顯示 MAX。
        bool isMax = level >= CharacterLevelTable.Inst.FindMaxLevel(_characterID);
        // Example: at a level below the maximum with exp 30 and a row EXP of 50, the text is
        // SHARD_FORMAT with 30 and 50, and the mask fill is 0.6.
        int exp = GetCharacterExp();
        int expMax = levelData != null ? levelData.EXP : 0;
        SetText(UI_TXT_LEVEL_MAX, isMax
            ? CHARACTER_EXP_MAX_TEXT
            : string.Format(SHARD_FORMAT, exp, expMax));

        Image mask = GetCachedComponent<Image>(UI_CHARACTER_EXP_FILL_MASK);
        if (mask != null)
            mask.fillAmount = isMax ? 1f
                : expMax <= 0 ? 0f : Mathf.Clamp01((float)exp / expMax);

        return character;
    }

    private void RefreshProperty(CharacterClass character)
    {
        List<int> tags = character.TAG;
        // Exactly three property slots are drawn, named by the format with a 1-based index. Slot i
        // uses tags[i] as the sprite name in the attribute atlas. A missing tag, a missing atlas
        // or a missing sprite hides that slot, and tags beyond the third are never shown.
        for (int i = 0; i < 3; i++)
        {
            Image propertyImage = GetCachedComponent<Image>(string.Format(UI_IMG_PROPERTY_FORMAT, i + 1));
            if (propertyImage == null)
                continue;

            Sprite propertySprite = tags != null && i < tags.Count && _spriteAtlasAttribute != null
                ? _spriteAtlasAttribute.GetSprite(tags[i].ToString())
                : null;
            propertyImage.sprite = propertySprite;
            SetActive(propertyImage.gameObject, propertySprite != null);
        }
    }

    /// <summary>
    /// 角色經驗（碎片）：本地 CacheData 角色列表的 Exp。
    /// </summary>
    private int GetCharacterExp()
    {
        List<CharacterDataInfo> characters = CacheData.Inst.CharacterListInfo?.Characters;
        if (characters == null)
            return 0;

        // The first non-null entry with a matching CharacterID supplies Exp; a missing list or no
        // match gives 0.
        for (int i = 0; i < characters.Count; i++)
        {
            if (characters[i] != null && characters[i].CharacterID == _characterID)
                return characters[i].Exp;
        }

        return 0;
    }

    /// <summary>
    /// 技能碎片：持有數量僅限已解鎖技能；未滿級時另取升級需求，滿級需求為 0。
    /// </summary>
    private void GetSkillShard(SkillEntry entry, out int owned, out int need)
    {
        // Both outputs are zeroed first, so a null entry reports 0 owned and 0 needed.
        owned = 0;
        need = 0;
        if (entry == null)
            return;

        // Locked skills report 0 owned regardless of the shard count held.
        owned = entry.IsUnlocked ? (int)GetOwnedShard(entry.SkillID) : 0;
        if (entry.Level >= MAX_SKILL_LEVEL)
            return;

        // Level 0 is costed as level 1. Example: a level 0 entry asks for the level 1 cost, while
        // a level 3 entry asks for the level 3 cost.
        need = GetUpgradeShardCost(entry, entry.Level > 0 ? entry.Level : 1);
    }

    /// <summary>
    /// 載入角色 Spine；回呼時若角色已切換則略過。
    /// </summary>
    private void LoadCharacterSpine(CharacterClass character)
    {
        SkeletonGraphic spine = GetCachedComponent<SkeletonGraphic>(UI_SPINE_CHARACTER);
        if (spine == null)
            return;

        // A skin ID of 0 or less leaves the Spine component as it was.
        int skinID = ResolveSkinID(character);
        if (skinID <= 0)
            return;

        // The character ID is captured at request time. If another character was opened, or this
        // component was destroyed (Unity's null check), before the callback runs, the asset is
        // discarded.
        int requestID = _characterID;
        SpineCacheData.Inst.LoadData(string.Format(SPINE_KEY_FORMAT, skinID), (asset) =>
        {
            if (this == null || spine == null || asset == null || _characterID != requestID)
                return;

            // The skeleton is re-initialized with the new asset before the offset and idle
            // animation are applied. The object is activated last.
            spine.skeletonDataAsset = asset;
            spine.Initialize(true);
            ApplyCharacterSpineOffset(spine, requestID);
            PlayIdleAnimation(spine);
            if (!spine.gameObject.activeSelf)
                spine.gameObject.SetActive(true);
        }, true);
    }

    // 角色 Skin 解析：以伺服器目前配戴的 SkinID 為準，未持有時退回角色表預設 Skin。
    private int ResolveSkinID(CharacterClass character)
    {
        List<CharacterDataInfo> characters = CacheData.Inst.CharacterListInfo?.Characters;
        if (characters != null)
        {
            for (int i = 0; i < characters.Count; i++)
            {
                // The server's SkinID is used only when it is positive. Otherwise the first entry
                // of CHARACTERS_SKINS is used, and 0 is returned when that list is empty.
                if (characters[i] != null && characters[i].CharacterID == _characterID && characters[i].SkinID > 0)
                    return characters[i].SkinID;
            }
        }

        return character?.CHARACTERS_SKINS is { Count: > 0 } ? character.CHARACTERS_SKINS[0] : 0;
    }

    // Spine 待機動畫命名不固定，依候選名逐一探查；都找不到時播放第一個動畫。
    private static void PlayIdleAnimation(SkeletonGraphic spine)
    {
        Spine.SkeletonData skeletonData = spine.SkeletonData;
        if (skeletonData == null)
            return;

        // Candidates are tried in array order, and the first one the skeleton contains loops on
        // track 0.
        for (int i = 0; i < SPINE_IDLE_CANDIDATES.Length; i++)
        {
            if (skeletonData.FindAnimation(SPINE_IDLE_CANDIDATES[i]) == null)
                continue;

            spine.AnimationState.SetAnimation(0, SPINE_IDLE_CANDIDATES[i], true);
            return;
        }

        // When no candidate matches and the skeleton has no animations, nothing is played.
        if (skeletonData.Animations is { Count: > 0 })
            spine.AnimationState.SetAnimation(0, skeletonData.Animations.Items[0], true);
    }

    private void RefreshPassive()
    {
        // If the character is not in CharacterTable, the passive section keeps its previous text
        // and icon.
        if (CharacterTable.Inst.FindDataByID(_characterID) == null)
            return;

        CharacterLevelClass character = CharacterLevelTable.Inst.FindDataByID(_characterID, GetCharacterLevel(_characterID));
        // Only the first passive ID of the current level row is used. An ID of 0, or a missing
        // buff, leaves the title and description empty.
        int passiveID = character?.CHARACTERS_PASSIVE is { Count: > 0 } ? character.CHARACTERS_PASSIVE[0] : 0;
        string title = string.Empty;
        string description = string.Empty;

        if (passiveID > 0)
        {
            BuffClass passive = BuffTable.Inst.FindDataByID(passiveID);
            if (passive != null)
            {
                title = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(passive.BUFF_NAME.ToString());
                description = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(passive.TIP.ToString());
            }
        }

        // The title is still formatted with the localized passive label (or its fallback) even
        // when the buff name is empty.
        SetText(UI_PASSIVE_TITLE, string.Format(PASSIVE_TITLE_FORMAT, Loc(LOC_KEY_PASSIVE, FALLBACK_PASSIVE), title));
        SetText(UI_PASSIVE_DESC, description);
        // The height is recalculated after the description text is set, so preferredHeight
        // measures the new text.
        RefreshPassiveHeight();

        Image icon = GetCachedComponent<Image>(UI_PASSIVE_ICON);
        if (icon == null)
            return;

        // The icon name uses the character ID modulo CHARACTER_ID_MOD_BASE padded to three digits;
        // for example, a remainder of 7 is formatted as "007".
        string iconName = string.Format(PASSIVE_ICON_FORMAT, (_characterID % CHARACTER_ID_MOD_BASE).ToString("D3"));

        TextureCacheData.Inst.LoadData(iconName, (sprite) =>
        {
            // 避免 Async 返回時，icon 已被銷毀
            if (icon == null)
                return;

            // On a null sprite the old sprite stays assigned, but the icon object is hidden.
            if (sprite != null)
            {
                icon.sprite = sprite;
            }
            // 等圖真的讀回來後再顯示，避免出現空白 Image 或舊殘留圖案
            icon.gameObject.SetActive(sprite != null);
        }, true);
    }

    /// <summary>
    /// [PassiveDescription] 高度隨文字量變化，父物件 [PassiveSection] 隨之調整，
    /// 區塊高度不低於 PASSIVE_MIN_HEIGHT。
    /// </summary>
    private void RefreshPassiveHeight()
    {
        Text desc = GetCachedComponent<Text>(UI_PASSIVE_DESC);
        RectTransform descRt = GetCachedComponent<RectTransform>(UI_PASSIVE_DESC);
        RectTransform sectionRt = GetCachedComponent<RectTransform>(UI_SECTION_PASSIVE);
        if (desc == null || descRt == null || sectionRt == null)
            return;

        float preferred = desc.preferredHeight;
        descRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferred);

        // 區塊高度 = 上方空間 + 文字 + 下方留白。
        float anchoredY = -descRt.anchoredPosition.y;
        float sectionHeight = anchoredY + preferred + PASSIVE_BOTTOM_PADDING;
        sectionRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(sectionHeight, PASSIVE_MIN_HEIGHT));

        // 重建整體內容佈局。
        RectTransform contentRt = GetCachedComponent<RectTransform>(UI_CONTENT);
        if (contentRt != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentRt);
    }

    #endregion

    #region 技能池 / 技能欄（已裝備與未裝備兩種格子）

    /// <summary>
    /// 技能欄：依星等逐格刷新已裝備技能，空欄隱藏。
    /// </summary>
    private void RefreshDeck()
    {
        List<int> deck = GetDeckSkillList();
        // The deck covers ranks 1 to 4, each with RANK_SLOT_COUNT slots. ToFlatSlotIndex maps rank
        // and slot to one index, which is used both for the deck list and for _deckCells.
        for (int rank = 1; rank <= 4; rank++)
        {
            int slotCount = RANK_SLOT_COUNT[rank - 1];
            for (int classLayer = 0; classLayer < slotCount; classLayer++)
            {
                int index = ToFlatSlotIndex(rank, classLayer);
                if (!_deckCells.TryGetValue(index, out SkillCellActor cell) || cell == null)
                    continue;

                // An index past the end of the deck list counts as an empty slot.
                int skillID = index < deck.Count ? deck[index] : 0;
                if (skillID <= 0)
                {
                    cell.Clear();
                    // 空欄停用 GameObject。
                    if (cell.gameObject.activeSelf)
                        cell.gameObject.SetActive(false);

                    continue;
                }

                // A skill missing from _skillPool gives a null entry. It is then drawn as level 1,
                // unlocked, not at maximum, with 0 owned and 0 needed shards.
                SkillEntry entry = FindEntry(skillID);
                // 已佔格技能需恢復啟用狀態。
                if (!cell.gameObject.activeSelf)
                    cell.gameObject.SetActive(true);

                GetSkillShard(entry, out int owned, out int need);
                // 預覽態（預設編隊）一律以已解鎖顯示。
                bool preview = IsDefaultDeckPreview;
                // In default-deck preview every skill is drawn as unlocked; otherwise a null entry
                // also counts as unlocked.
                bool unlocked = preview ? true : entry?.IsUnlocked ?? true;
                cell.SetData(_characterID, skillID, entry?.Level ?? 1, unlocked,
                    (entry?.Level ?? 0) >= MAX_SKILL_LEVEL, owned, need, entry?.Rarity);
                cell.SetSelected(skillID == _selectedSkillID);
            }
        }

        // 替換目標星等的欄框亮起，等待技能池選技能或離開替換模式。
        if (_replaceRank > 0 && _replaceFromSlot < 0)
            SetRankSlotsGlow(_replaceRank, true);
    }

    /// <summary>
    /// 角色已擁有卻尚無任何解鎖技能 → 視為技能資料尚未就緒。
    /// </summary>
    private bool IsWaitingSkillData()
    {
        // A character that is not owned is never treated as waiting for skill data.
        if (!IsCharacterOwned(_characterID))
            return false;

        for (int i = 0; i < _skillPool.Count; i++)
        {
            if (_skillPool[i].IsUnlocked)
                return false;
        }

        // This also returns true for an owned character whose pool is empty.
        return true;
    }

    /// <summary>
    /// Linear search that returns the first entry with the ID, or null if none matches.
    /// </summary>
    private SkillEntry FindEntry(int skillID)
    {
        for (int i = 0; i < _skillPool.Count; i++)
        {
            if (_skillPool[i].SkillID == skillID)
                return _skillPool[i];
        }
        return null;
    }

    /// <summary>
    /// 技能欄格子點擊
    /// </summary>
    private void OnClickDeckCell(int rank, int slotIndex)
    {
        List<int> deck = GetDeckSkillList();
        int index = ToFlatSlotIndex(rank, slotIndex);
        // Clicks on an out-of-range index or an empty slot are ignored.
        if (index < 0 || index >= deck.Count)
            return;

        int skillID = deck[index];
        if (skillID <= 0)
            return;

        // 等待選欄期間，點同星等的技能欄格子即為換入目標
        if (IsWaitingSlotPick)
        {
            // While a slot is being picked, clicks on other ranks are ignored, and this branch
            // returns without redrawing.
            if (rank == _replaceRank)
                FinishReplace(_replaceSkillID, rank, slotIndex);

            return;
        }

        // Clicking the slot that started the replacement cancels replace mode.
        if (_replaceRank == rank && _replaceFromSlot == slotIndex)
        {
            ExitReplaceMode();
            return;
        }

        // When the deck is editable the click starts a replacement from this slot; otherwise it
        // selects the rank and skill. In both cases the deck and pool are redrawn afterward.
        if (CanEditDeck)
            BeginReplaceFromSlot(rank, slotIndex, skillID);
        else
        {
            SelectRank(rank, false);
            SelectSkill(skillID, true);
        }

        RefreshDeck();
        RefreshPool();
    }

    /// <summary>
    /// 技能池格子點擊：選取技能
    /// </summary>
    private void OnClickPoolCell(int skillID)
    {
        // A pool click cancels a pending slot pick. During a replacement from a slot, it also
        // cancels when the skill is not a candidate for that rank. The clicked skill is selected
        // in every case.
        if (IsWaitingSlotPick)
            ExitReplaceMode();
        else if (_replaceFromSlot >= 0 && !IsReplaceCandidate(skillID, _replaceRank))
            ExitReplaceMode();
        SelectSkill(skillID, true);
    }

    /// <summary>
    /// 技能池目前星等的所有技能。
    /// </summary>
    private void RefreshPool()
    {
        // The pool data is rebuilt even when the spawner or content is missing, so _skillPool
        // stays current for the other refreshes.
        BuildSkillPool();

        if (_cellPool == null || _poolContent == null)
            return;

        // Every previous cell is cleared and returned to the spawner before new ones are spawned.
        for (int i = 0; i < _poolCells.Count; i++)
        {
            _poolCells[i].Clear();
            _cellPool.Despawn(_poolCells[i]);
        }
        _poolCells.Clear();

        for (int i = 0; i < _skillPool.Count; i++)
        {
            SkillEntry entry = _skillPool[i];
            // Only skills of _currentRank get cells, and SetAsLastSibling keeps them in _skillPool
            // order.
            if (entry.Rank != _currentRank)
                continue;

            SkillCellActor cell = _cellPool.Spawn(true);
            if (cell == null)
                continue;

            cell.transform.SetParent(_poolContent, false);
            cell.transform.SetAsLastSibling();
            cell.Initialize(OnClickPoolCell);
            GetSkillShard(entry, out int owned, out int need);
            cell.SetData(_characterID, entry.SkillID, entry.Level, entry.IsUnlocked, entry.Level >= MAX_SKILL_LEVEL, owned, need, entry.Rarity);
            cell.SetEquipped(IsEquipped(entry.SkillID));
            cell.SetSelected(entry.SkillID == _selectedSkillID);
            _poolCells.Add(cell);
        }
    }

    #endregion

    #region 右側詳情

    /// <summary>
    /// 右側詳情內容刷新。
    /// 未解鎖或滿等預覽時以滿等資料顯示，否則顯示目前等級並帶入下一級資料。
    /// </summary>
    private void RefreshDetail()
    {
        // The max-preview button is updated before the selection check, so this happens even when
        // no skill is selected.
        SetActive(_btnMaxPreview, ShouldShowMaxPreviewButton());

        SkillEntry entry = GetSelectedEntry();
        if (entry == null)
            return;

        // 未解鎖或滿等預覽時，顯示等級固定為 MAX。
        bool isMax = !entry.IsUnlocked || _isMaxPreviewing;
        int displayLevel = isMax ? MAX_SKILL_LEVEL : entry.Level;
        bool isEditableNext = !isMax && entry.Level < MAX_SKILL_LEVEL;

        SkillClass currentSkill = SkillTable.Inst.FindDataByIDLevel(entry.SkillID, displayLevel);
        // If the table has no row for the display level, the detail keeps its previous contents.
        if (currentSkill == null)
            return;

        SkillClass nextSkill = isEditableNext ? SkillTable.Inst.FindDataByIDLevel(entry.SkillID, displayLevel + 1) : null;

        SetText(UI_TXT_SKILL_NAME, SkillTipTable.Inst.FindName(entry.SkillID, displayLevel));
        SetText(UI_CHIP_RANK, string.Format(RANK_CHIP_FORMAT, entry.Rank));
        SetText(UI_CHIP_RARITY, ToRarityText(entry.Rarity));
        SetText(UI_CHIP_SKILL_TYPE, ToSkillTypeText(currentSkill.SKILL_TYPE));
        ApplyChipColor(UI_CHIP_RARITY_BG, UI_CHIP_RARITY, GetRarityHex(entry.Rarity));
        ApplyChipColor(UI_CHIP_SKILL_TYPE_BG, UI_CHIP_SKILL_TYPE, GetSkillTypeHex(currentSkill.SKILL_TYPE));
        SetActive(GetCachedGameObject(UI_BTN_SKILL_TYPE_HINT),
            IsShieldTypeSkill(currentSkill.SKILL_TYPE));
        ApplyBuffTip(currentSkill.BUFF_TIP);

        // The layout is rebuilt last so it measures the updated texts and large-cell content.
        RefreshDetailStats(entry.SkillID, displayLevel, currentSkill, nextSkill);
        RefreshLargeCell(entry, displayLevel);
        RebuildDetailLayout();
    }

    /// <summary>
    /// 詳情大框：負責 Lv / 碎片 / 類型角標 / 提示圖 / 背景 / 技能圖片。
    /// </summary>
    private void RefreshLargeCell(SkillEntry entry, int displayLevel)
    {
        SetText(UI_LARGE_LEVEL, string.Format(LEVEL_FORMAT, displayLevel));
        RefreshLargeShard(entry, displayLevel);
        RefreshLargeTypeBadge(entry.SkillID, displayLevel);
        RefreshLargeHint(entry.SkillID, displayLevel);
        RefreshLargeBk(entry);

        Image icon = GetCachedComponent<Image>(UI_LARGE_ICON);
        if (icon == null)
            return;

        // 不同稀有度圖片比例不同，依稀有度縮放。
        icon.rectTransform.localScale = GetLargeIconScale(entry.Rarity);

        // A sprite that arrives after the selection changed, or a null sprite, leaves the current
        // icon unchanged.
        int requestID = entry.SkillID;
        System.Action<Sprite> applySprite = (sprite) =>
        {
            if (icon == null || sprite == null || _selectedSkillID != requestID)
                return;

            icon.sprite = sprite;
        };

        // SSR skills load the foreground sprite, and every other rarity loads the left sprite.
        if (entry.Rarity == RARITY_SSR)
            SkillTextureCacheData.Inst.LoadSkillFgSprite(_characterID, requestID, applySprite);
        else
            SkillTextureCacheData.Inst.LoadSkillLeftSprite(_characterID, requestID, applySprite);
    }

    private static Vector3 GetLargeIconScale(string rarity)
    {
        // Any rarity other than SSR or SR uses the R scale.
        float scale = rarity == RARITY_SSR ? LARGE_ICON_SCALE_SSR
            : rarity == RARITY_SR ? LARGE_ICON_SCALE_SR
            : LARGE_ICON_SCALE_R;
        return new Vector3(scale, scale, 1f);
    }

    private void RefreshLargeBk(SkillEntry entry)
    {
        GameObject bkNode = GetCachedGameObject(UI_LARGE_BK);
        if (bkNode == null)
            return;

        Image bk = bkNode.GetComponent<Image>();
        if (bk == null)
            return;

        // The background is hidden first. Non-SSR skills keep it hidden, and SSR skills show it
        // only when the loaded sprite is non-null.
        SetActive(bkNode, false);
        if (entry.Rarity != RARITY_SSR)
            return;

        bk.rectTransform.localScale = GetLargeIconScale(entry.Rarity);

        int requestID = entry.SkillID;
        SkillTextureCacheData.Inst.LoadSkillBkSprite(_characterID, requestID, (sprite) =>
        {
            if (bk == null || _selectedSkillID != requestID)
                return;

            bk.sprite = sprite;
            SetActive(bkNode, sprite != null);
        });
    }

    private void RefreshLargeTypeBadge(int skillID, int displayLevel)
    {
        GameObject badgeNode = GetCachedGameObject(UI_LARGE_TYPE_BADGE);
        if (badgeNode == null)
            return;

        Image badge = badgeNode.GetComponent<Image>();
        if (badge == null)
            return;

        // The mark is looked up at level 1 or above, and an empty or blank mark hides the badge.
        string vKey = SkillTable.Inst.FindMarkByIDLevel(skillID, Mathf.Max(displayLevel, 1));
        if (string.IsNullOrWhiteSpace(vKey))
        {
            SetActive(badgeNode, false);
            return;
        }

        int requestID = skillID;
        SkillTextureCacheData.Inst.LoadTagSprite(vKey, (sprite) =>
        {
            if (badge == null || _selectedSkillID != requestID)
                return;

            badge.sprite = sprite;
            SetActive(badgeNode, sprite != null);
        });
    }

    /// <summary>
    /// 大框碎片區：滿級（已解鎖或角色未擁有）時隱藏經驗條並顯示 MAX；
    /// 其餘顯示碎片進度條，需求大於 0 時顯示「持有/需求」。
    /// </summary>
    private void RefreshLargeShard(SkillEntry entry, int displayLevel)
    {
        // Example: an unlocked skill displayed at the maximum level shows MAX, as does any skill
        // of an unowned character at that level. A locked skill of an owned character shows shard
        // progress even when displayed at the maximum level.
        bool isMax = (entry.IsUnlocked || !IsCharacterOwned(_characterID)) && displayLevel >= MAX_SKILL_LEVEL;
        GetSkillShard(entry, out int owned, out int need);

        SetActive(GetCachedGameObject(UI_LARGE_EXP_BAR), !isMax);
        var expMask = GetCachedComponent<Image>(UI_LARGE_EXP_FILL_MASK);
        if (!isMax && expMask != null)
            expMask.fillAmount = need <= 0 ? 0f : Mathf.Clamp01((float)owned / need);
        if (!isMax)
            ApplyLargeShardColor(owned, need);

        GameObject expValueNode = GetCachedGameObject(UI_LARGE_EXP_VALUE);
        if (expValueNode == null)
            return;

        // The value text is hidden when the skill is not at maximum and no shards are needed.
        bool showValue = isMax || need > 0;
        SetActive(expValueNode, showValue);
        if (!showValue)
            return;

        Text expValue = expValueNode.GetComponent<Text>();
        if (expValue != null)
            expValue.text = isMax ? MAX_TEXT : string.Format(SHARD_FORMAT, owned, need);
    }

    /// <summary>
    /// 大框碎片條：依持有與需求切換可升級／收集中的填充圖。
    /// </summary>
    private void ApplyLargeShardColor(int owned, int need)
    {
        Image fill = GetCachedComponent<Image>(UI_LARGE_EXP_FILL);
        if (fill == null)
            return;

        // 第一次使用時記下場景中的原圖作為可升級圖。
        if (_spriteLargeExpFillCanUpgrade == null)
            _spriteLargeExpFillCanUpgrade = fill.sprite;

        // SkillCellActor picks between the upgrade sprite and the collecting sprite from the owned
        // and needed counts.
        SkillCellActor.ApplyShardFillSprite(fill, owned, need, _spriteLargeExpFillCanUpgrade, _spriteLargeExpFillCollecting);
    }

    /// <summary>
    /// 大框提示圖：依技能類型顯示角色的攻擊或防禦圖示。
    /// </summary>
    private void RefreshLargeHint(int skillID, int displayLevel)
    {
        GameObject hintNode = GetCachedGameObject(UI_LARGE_HINT);
        if (hintNode == null)
            return;

        Image hintImg = hintNode.GetComponent<Image>();
        if (hintImg == null)
            return;

        // Without a character resource item the hint is hidden.
        CharacterItem ci = ResourceService.Inst.GetCharacterItem(_characterID);
        if (ci == null)
        {
            SetActive(hintNode, false);
            return;
        }

        SkillClass skill = SkillTable.Inst.FindDataByIDLevel(skillID, Mathf.Max(displayLevel, 1));
        // A missing skill row falls to the defense sprite, and a null sprite hides the hint.
        Sprite hintSprite = skill != null && skill.SKILL_TYPE == MAX_SKILL_LEVEL
            ? ci.Sprite_Skill_Attack
            : ci.Sprite_Skill_Defense;
        hintImg.sprite = hintSprite;
        SetActive(hintNode, hintSprite != null);
    }

    /// <summary>
    /// 依序重建描述、詳情區塊與整體內容的佈局。
    /// </summary>
    private void RebuildDetailLayout()
    {
        // Layouts are rebuilt from the innermost to the outermost: description, then the detail
        // section, then the content, so each parent measures its already updated children.
        RectTransform description = GetCachedComponent<RectTransform>(UI_TXT_DESCRIPTION);
        if (description != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(description);

        RectTransform skillInfo = _sectionDetail == null ? null : _sectionDetail.transform as RectTransform;
        if (skillInfo != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(skillInfo);

        RectTransform content = GetCachedComponent<RectTransform>(UI_CONTENT);
        if (content != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
    }

    #endregion
}
