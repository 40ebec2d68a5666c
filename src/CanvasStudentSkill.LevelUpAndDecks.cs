/*
 * Drives the skill-editing screen's level-up flow, rank tabs and deck picker for the current
 * character. Level-up requests are tracked twice: a per-skill count map gives the level a skill
 * will reach once its requests land, and a FIFO queue lets each parameterless result retire the
 * oldest request before a full refresh is scheduled one frame later. Choosing a rank tab exits
 * replace mode and clears the selection before the pool is rebuilt, and choosing a deck also
 * discards any unsaved deck list and returns to rank 1. The deck popup trims itself to 3 trial or
 * 6 regular groups, and each row's side button either opens a filtered rename field for a player
 * deck or restores a trial deck's default skills. Switching characters holds a loading flag and a
 * waiting overlay until OnCharacterDataReady clears pending level-ups and refreshes everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Event;
using Utility.Singleton;
using Cysharp.Threading.Tasks;
using Lobby;
using SuperScrollView;
using DG.Tweening;
using BaseService;

public partial class CanvasStudentSkill : BaseUIController,
                                          IEventListener<StudentSkillEvent>,
                                          IEventListener<LobbyCharacterEvent>,
                                          IEventListener<LobbyEvent>,
                                          IEventListener<BackEvent>,
                                          IEventListener<StoreEvent>,
                                          IEventListener<BaseServiceEvent>
{
    // "x17" 形式的 hit 數後綴。沒有 CHANNELING_SKILL 時回傳空字串。
    // BUFF_OVERTIME (#22) / VALUE_OVERTIME (#23) 的 hit 數等於 DurationTime,
    // 已顯示在「持續 Ns」屬性列,不再疊加 xN。
    private static string GetHitCountSuffix(SkillClass skill)
    {
        int hitCount = skill.CHANNELING_SKILL?.Count ?? 0;
        bool isOverTime = skill.SKILL_TYPE == (int)Const.E_SKILL_TYPE.BUFF_OVERTIME ||
                          skill.SKILL_TYPE == (int)Const.E_SKILL_TYPE.VALUE_OVERTIME;
        // A skill with a single channeling entry still gets "x1"; only zero entries or one of the
        // two over-time types suppress the suffix.
        if (hitCount <= 0 || isOverTime)
        {
            return string.Empty;
        }
        return "x" + hitCount;
    }

    /// <summary>
    /// Exactly one queued request is retired, oldest first, before the refresh is scheduled, so the
    /// pending count drops even when the delayed refresh later bails out because the canvas was
    /// hidden.
    /// </summary>
    private void OnSkillLevelUpResult(bool isCharacterLevelChanged = false)
    {
        ConsumePendingLevelUp();
        RefreshAfterLevelUpAsync(isCharacterLevelChanged).Forget();
    }

    private async UniTaskVoid RefreshAfterLevelUpAsync(bool refreshPassive = false)
    {
        // 延後一幀再刷新畫面。
        await UniTask.NextFrame();
        // After the awaited frame the component may have been destroyed, which Unity's overloaded
        // equality reports as null, or it may have been hidden; either way nothing is refreshed.
        if (this == null || !IsShow)
        {
            return;
        }
        RefreshCharacterStats();
        RefreshPool();
        RefreshDeck();
        RecalculateAffordableCount();
        RefreshDetail();
        RefreshFooter();
        // Passive skills are redrawn only when the caller reports that the character's own level
        // changed.
        if (refreshPassive)
        {
            RefreshPassive();
        }
    }

    /// <summary>
    /// Number of level-up requests for this skill that have no server result yet; 0 when the skill
    /// has none.
    /// </summary>
    private int GetPendingLevelUpCount(int skillID)
    {
        int count;
        return _pendingLevelUpCounts.TryGetValue(skillID, out count) ? count : 0;
    }

    /// <summary>
    /// The map gives per-skill totals for display, and the queue keeps request order for
    /// ConsumePendingLevelUp, which gets no skill ID. Example: A, A, B gives counts {A:2, B:1} and
    /// queue A, A, B.
    /// </summary>
    private void AddPendingLevelUp(int skillID)
    {
        _pendingLevelUpCounts[skillID] = GetPendingLevelUpCount(skillID) + 1;
        _pendingLevelUpOrder.Enqueue(skillID);
    }

    private void ConsumePendingLevelUp()
    {
        // With nothing queued, an extra result is ignored, so counts never go below zero.
        if (_pendingLevelUpOrder.Count <= 0)
        {
            return;
        }
        int skillID = _pendingLevelUpOrder.Dequeue();
        int count = GetPendingLevelUpCount(skillID) - 1;
        // Trace with queue A, A, B: the first call leaves A:1, and the second removes A entirely,
        // so the map never keeps a zero entry.
        if (count > 0)
        {
            _pendingLevelUpCounts[skillID] = count;
            return;
        }
        _pendingLevelUpCounts.Remove(skillID);
    }

    private void ClearPendingLevelUps()
    {
        _pendingLevelUpCounts.Clear();
        _pendingLevelUpOrder.Clear();
    }

    private void ResetPendingLevelUpsAfterReconnect()
    {
        // Nothing to reconcile when no request was outstanding, so a reconnect with an empty queue
        // sends no requests.
        if (_pendingLevelUpOrder.Count <= 0)
        {
            return;
        }
        // Outstanding requests are discarded, and when the screen is showing, the player info and
        // this character's skill data are requested again and the affordable count and footer are
        // recomputed from data already held.
        ClearPendingLevelUps();
        if (!IsShow)
        {
            return;
        }
        ClientSend.Inst.SelfInfo("StudentSkillReconnect");
        ClientSend.Inst.GetCharacterSkill(new List<int>() { _characterID }, "StudentSkillReconnect");
        RecalculateAffordableCount();
        RefreshFooter();
    }

    private void RefreshLevelUpButton(SkillEntry entry)
    {
        if (_txtCost == null)
        {
            return;
        }

        // Cost is priced for the level the skill will have after its pending requests, e.g. level
        // 3 with 2 pending is priced at level 5. At MAX_SKILL_LEVEL or above the cost text is left
        // unchanged.
        int displayLevel = entry.Level + GetPendingLevelUpCount(entry.SkillID);
        if (displayLevel < MAX_SKILL_LEVEL)
        {
            int cost = GetUpgradeGoldCost(entry, displayLevel);
            // Zero or negative cost shows the localized free label; otherwise invariant-culture
            // thousands separators are used, so 12500 shows as "12,500" in every locale.
            _txtCost.text = cost <= 0
                ? LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_FREE)
                : cost.ToString("N0",
                                System.Globalization.CultureInfo.InvariantCulture);
        }
        FitLevelUpContent();

        // The dim state depends only on HasEnoughShard for this entry, not on the gold cost shown.
        SetLevelUpButtonDim(!HasEnoughShard(entry));
    }

    /// <summary>
    /// Records the designer-set font sizes, coin position, coin alignment and label rect once, so
    /// FitLevelUpContent can restore them before every measurement. Without a label, its baselines
    /// are not recorded, and FitLevelUpContent then returns early because it also needs the label.
    /// </summary>
    private void CacheLevelUpLayout()
    {
        _txtLevelUpLabel = GetCachedComponent<Text>(UI_BTN_LEVEL_UP_LABEL);
        _layoutCoinGroup = _layoutCoin == null ? null
                                               : _layoutCoin.GetComponent<HorizontalLayoutGroup>();
        if (_layoutCoin != null)
        {
            _layoutCoinBasePos = _layoutCoin.anchoredPosition;
        }
        if (_layoutCoinGroup != null)
        {
            _layoutCoinBaseAlign = _layoutCoinGroup.childAlignment;
        }
        if (_txtCost != null)
        {
            _costBaseFontSize = _txtCost.fontSize;
        }
        if (_txtLevelUpLabel == null)
        {
            return;
        }

        _levelUpLabelBaseFontSize = _txtLevelUpLabel.fontSize;
        _levelUpLabelBasePos = _txtLevelUpLabel.rectTransform.anchoredPosition;
        _levelUpLabelBaseSize = _txtLevelUpLabel.rectTransform.sizeDelta;
        _levelUpLabelBaseAlign = _txtLevelUpLabel.alignment;
    }

    /// <summary>
    /// Picks a one-line layout (coin group then label, centered as a pair) or a two-line layout
    /// (label above, coin below, both centered). Fonts are reset to their base sizes first, so
    /// widths are never measured at a size shrunk by an earlier call.
    /// </summary>
    private void FitLevelUpContent()
    {
        if (_layoutCoin == null || _layoutCoinGroup == null ||
            _txtLevelUpLabel == null || _btnLevelUp == null)
        {
            return;
        }

        _txtLevelUpLabel.fontSize = _levelUpLabelBaseFontSize;
        _txtCost.fontSize = _costBaseFontSize;
        // The coin group's width depends on the cost text, so that text is rebuilt at base size
        // before GetLayoutCoinContentWidth reads child widths.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_txtCost.rectTransform);

        RectTransform labelRect = _txtLevelUpLabel.rectTransform;
        float coinWidth = GetLayoutCoinContentWidth();
        float labelWidth = _txtLevelUpLabel.preferredWidth;
        // The button width minus 80 units is the space both layouts must fit in.
        float availableWidth = ((RectTransform)_btnLevelUp.transform).rect.width - 80f;

        // The one-line test includes a fixed 12-unit gap. Example: coin 100, label 150, available
        // 300 gives 262, which fits; groupLeft is -131, the coin's right edge lands at -31 and the
        // label starts at -19.
        if (coinWidth + 12f + labelWidth <= availableWidth)
        {
            float groupLeft = -(coinWidth + 12f + labelWidth) * 0.5f;
            _layoutCoinGroup.childAlignment = _layoutCoinBaseAlign;
            _layoutCoin.anchoredPosition = new Vector2(groupLeft + coinWidth - _layoutCoin.rect.width * 0.5f,
                                                       _layoutCoinBasePos.y);
            _txtLevelUpLabel.alignment = _levelUpLabelBaseAlign;
            labelRect.sizeDelta = _levelUpLabelBaseSize;
            labelRect.anchoredPosition = new Vector2(groupLeft + coinWidth + 12f +
                                                     labelRect.rect.width * 0.5f,
                                                     _levelUpLabelBasePos.y);
        }
        else
        {
            // The two lines are spread apart by LEVEL_UP_LINE_OFFSET in opposite directions, and
            // both fonts are capped at their two-line sizes, never enlarged past base.
            _layoutCoinGroup.childAlignment = TextAnchor.MiddleCenter;
            _layoutCoin.anchoredPosition = new Vector2(0f, _layoutCoinBasePos.y - LEVEL_UP_LINE_OFFSET);
            _txtCost.fontSize = Mathf.Min(_costBaseFontSize, LEVEL_UP_TWO_LINE_COST_FONT_SIZE);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_txtCost.rectTransform);
            _txtLevelUpLabel.alignment = TextAnchor.MiddleCenter;
            _txtLevelUpLabel.fontSize = Mathf.Min(_levelUpLabelBaseFontSize,
                                                  LEVEL_UP_TWO_LINE_LABEL_FONT_SIZE);
            float preferredWidth = _txtLevelUpLabel.preferredWidth;
            // Scales the label down proportionally, floored and clamped to the minimum. Example:
            // font 30, available 200, preferred 250 gives floor(30*200/250) = 24.
            if (preferredWidth > availableWidth)
            {
                _txtLevelUpLabel.fontSize = Mathf.Max(LEVEL_UP_LABEL_MIN_FONT_SIZE,
                    Mathf.FloorToInt(_txtLevelUpLabel.fontSize * availableWidth / preferredWidth));
            }
            // In two-line mode the label rect spans the whole available width so centered text can
            // use it.
            labelRect.sizeDelta = new Vector2(availableWidth, _levelUpLabelBaseSize.y);
            labelRect.anchoredPosition = new Vector2(0f, _levelUpLabelBasePos.y + LEVEL_UP_LINE_OFFSET);
        }
        LayoutRebuilder.ForceRebuildLayoutImmediate(_layoutCoin);
    }

    /// <summary>
    /// Sums the widths of children whose own active flag is on, plus horizontal padding and one
    /// spacing between each adjacent pair. Example: padding 10, children 40 and 60, spacing 5 gives
    /// 115. With no active child only the padding is returned.
    /// </summary>
    private float GetLayoutCoinContentWidth()
    {
        float width = _layoutCoinGroup.padding.horizontal;
        int activeCount = 0;
        foreach (Transform child in _layoutCoin)
        {
            if (!child.gameObject.activeSelf)
            {
                continue;
            }
            width += ((RectTransform)child).rect.width;
            activeCount++;
        }
        return width + Mathf.Max(0, activeCount - 1) * _layoutCoinGroup.spacing;
    }


    // 按住：數值顯示為滿等；放開即回到目前等級。
    private void OnMaxPreviewDown()
    {
        _isMaxPreviewing = true;
        RefreshDetail();
    }

    private void OnMaxPreviewUp()
    {
        _isMaxPreviewing = false;
        RefreshDetail();
    }

    // ================================================================
    // Tab / 組合切換
    // ================================================================

    private void SelectRank(int rank, bool autoSelect = true)
    {
        // Re-picking the current rank does nothing, so it neither rebuilds the pool nor re-runs
        // default selection.
        if (_currentRank == rank)
        {
            return;
        }
        _currentRank = rank;
        SetRankTabOn(rank);
        // 換屬性列表不換牌組；自己的選取一律清空。
        ExitReplaceMode();
        ClearSelection();
        RefreshPool();
        // Callers pass false when they will choose the selected skill themselves.
        if (autoSelect)
        {
            SelectDefaultSkill();
        }
    }

    // Tab 點擊（排隊上陣中忽略）
    private void OnClickRankTab(int rank)
    {
        if (IsWaitingSlotPick)
        {
            return;
        }
        SelectRank(rank);
    }

    // Tab 區塊點擊（排隊上陣中則取消排隊）
    private void OnClickRankTabArea(int rank)
    {
        if (IsWaitingSlotPick)
        {
            // 排隊時點 tab 區塊只取消排隊，不切換
            ExitReplaceMode();
            return;
        }
        SelectRank(rank);
    }

    // 切換 Tab 的 ON / OFF / 背景，並移動對應物件的 Y 位置；
    // animate 為 false 時直接就位。
    private void SetRankTabOn(int rank, bool animate = true)
    {
        // Tabs are numbered 1 to 4, while the lift lists and Y arrays are zero-based per rank and
        // indexed in step with each target. A rank whose target list is null only toggles its tab
        // graphics.
        for (int i = 1; i <= 4; i++)
        {
            bool on = i == rank;
            SetActive(GetCachedGameObject(string.Format(UI_RANK_TAB_ON_FORMAT, i)), on);
            SetActive(GetCachedGameObject(string.Format(UI_RANK_TAB_OFF_FORMAT, i)), !on);
            SetActive(GetCachedGameObject(string.Format(UI_POOL_BG_FORMAT, i)), on);

            List<RectTransform> targets = _rankLiftTargets[i - 1];
            if (targets == null)
            {
                continue;
            }
            for (int t = 0; t < targets.Count; t++)
            {
                RectTransform target = targets[t];
                float toY = on ? _rankLiftOnY[i - 1][t] : _rankLiftBaseY[i - 1][t];
                // Any running tween on the target is killed first, so rapid tab switches don't
                // leave two tweens pulling the same object.
                target.DOKill();
                if (animate)
                {
                    target.DOAnchorPosY(toY, RANK_TAB_LIFT_DURATION)
                          .SetEase(Ease.OutCubic);
                }
                else
                {
                    target.anchoredPosition = new Vector2(target.anchoredPosition.x, toY);
                }
            }
        }
    }

    // ================================================================
    // 牌組下拉選單
    // ================================================================

    private int CurrentDeckGroupCount
    {
        // Trial mode exposes 3 deck groups, otherwise 6; every loop and range check over decks
        // uses this bound.
        get { return _isTrialMode ? 3 : 6; }
    }

    private void RefreshDeckOptions()
    {
        int groupCount = CurrentDeckGroupCount;
        float removedHeight = 0f;
        // Options past the group count are hidden and the popup is shortened by each hidden
        // option's height plus one spacing. Example: trial mode with 60-unit options and spacing 4
        // removes 3 * 64 = 192. The height is only changed once a positive full height has been
        // recorded.
        for (int i = 1; i <= 6; i++)
        {
            GameObject optionObj = GetCachedGameObject(string.Format(UI_DECK_OPTION_FORMAT, i));
            if (optionObj == null)
            {
                continue;
            }
            bool visible = i <= groupCount;
            SetActive(optionObj, visible);
            if (!visible)
            {
                removedHeight += GetDeckOptionHeight(optionObj) + GetDeckPopupSpacing();
            }
        }
        if (_popupDeckListRect != null && _deckPopupFullHeight > 0f)
        {
            _popupDeckListRect.sizeDelta = new Vector2(_popupDeckListRect.sizeDelta.x,
                                                       _deckPopupFullHeight - removedHeight);
        }
    }

    /// <summary>
    /// A positive LayoutElement preferred height wins; otherwise the rect's sizeDelta height is
    /// used, and 0 without a RectTransform.
    /// </summary>
    private static float GetDeckOptionHeight(GameObject option)
    {
        LayoutElement layoutElement = option.GetComponent<LayoutElement>();
        if (layoutElement != null && layoutElement.preferredHeight > 0f)
        {
            return layoutElement.preferredHeight;
        }

        RectTransform rect = option.GetComponent<RectTransform>();
        return rect == null ? 0f : rect.sizeDelta.y;
    }

    private float GetDeckPopupSpacing()
    {
        return _popupDeckListLayout == null ? 0f : _popupDeckListLayout.spacing;
    }

    private void OnClickDeckSelect()
    {
        if (IsWaitingSlotPick)
        {
            // 排隊上陣中不開下拉選單
            return;
        }
        if (_popupDeckList == null)
        {
            return;
        }
        // The selector acts as a toggle: clicking it while the popup is open closes it.
        if (_popupDeckList.activeSelf)
        {
            ClosePopupDeckList();
            return;
        }
        // 開啟前先退出替換模式。
        ExitReplaceMode();
        // Labels, current-deck highlight, row buttons and position are all refreshed before the
        // popup is shown, so it never appears with stale content.
        RefreshDeckOptionLabels();
        RefreshDeckOptionCurrent();
        RefreshDeckRenameButtons();
        PlaceDeckPopupUnderButton();
        SetDeckPopupVisible(true);
    }

    private void SetDeckPopupVisible(bool open)
    {
        SetActive(_popupDeckList, open);
        SetActive(_deckPopupMask, open);
        if (_deckArrow != null)
        {
            // The arrow's y scale sign comes from the cached base scale, so repeated open/close
            // calls flip it without drifting.
            Vector3 scale = _deckArrowScale;
            scale.y = open ? -Mathf.Abs(scale.y) : Mathf.Abs(scale.y);
            _deckArrow.localScale = scale;
        }
    }

    private void PlaceDeckPopupUnderButton()
    {
        RectTransform deckSelect = GetCachedComponent<RectTransform>(UI_DECK_SELECT);
        if (deckSelect == null || _popupDeckListRect == null)
        {
            return;
        }

        // Unity returns world corners as bottom-left, top-left, top-right, bottom-right, so index
        // 3 is the button's bottom-right and index 2 the popup's top-right; the popup is shifted
        // so those two points meet.
        deckSelect.GetWorldCorners(_cornerBuffer);
        Vector3 buttonRightBottom = _cornerBuffer[3];
        _popupDeckListRect.GetWorldCorners(_cornerBuffer);
        Vector3 popupRightTop = _cornerBuffer[2];
        _popupDeckListRect.position += buttonRightBottom - popupRightTop;
    }

    private void ClosePopupDeckList()
    {
        // Any rename in progress is ended before the popup hides, so the input field never stays
        // visible over a closed list.
        EndDeckRename();
        SetDeckPopupVisible(false);
    }

    // 牌組名稱：預設為「牌組1~6」，可由玩家改名。
    private void RefreshDeckOptionLabels()
    {
        for (int i = 1; i <= CurrentDeckGroupCount; i++)
        {
            Text label = GetCachedComponent<Text>(string.Format(UI_DECK_OPTION_LABEL_FORMAT, i));
            if (label != null)
            {
                label.text = GetDeckDisplayName(i - 1);
            }
        }
    }

    private void RefreshDeckOptionCurrent()
    {
        // Each option's original sprite is cached the first time it is seen (the array is indexed
        // by display number 1 to 6), so the current-deck sprite can be swapped back out. With no
        // current sprite configured, all options keep their base sprite.
        for (int i = 1; i <= 6; i++)
        {
            Image optionImage = GetCachedComponent<Image>(string.Format(UI_DECK_OPTION_FORMAT, i));
            if (optionImage == null)
            {
                continue;
            }
            if (_deckOptionBaseSprites[i] == null)
            {
                _deckOptionBaseSprites[i] = optionImage.sprite;
            }
            bool isCurrent = i - 1 == _currentDeck && _spriteDeckOptionCurrent != null;
            optionImage.sprite = isCurrent ? _spriteDeckOptionCurrent : _deckOptionBaseSprites[i];
        }
    }

    private void RefreshDeckRenameButtons()
    {
        // Row buttons appear for trial decks or owned characters; in trial mode each also shows
        // the reset overlay on top.
        bool visible = _isTrialMode || IsCharacterOwned(_characterID);
        for (int i = 1; i <= 6; i++)
        {
            GameObject button = GetCachedGameObject(string.Format(UI_DECK_RENAME_FORMAT, i));
            SetActive(button, visible);
            if (button != null)
            {
                SetActive(GetOrCreateDeckResetOverlay(button.transform), _isTrialMode);
            }
        }
    }


    /// <summary>
    /// The overlay is built once per button and found by name afterwards; without a reset sprite
    /// nothing is built and null is returned. Neither image takes raycasts, so clicks still reach
    /// the button underneath.
    /// </summary>
    private GameObject GetOrCreateDeckResetOverlay(Transform button)
    {
        if (button == null || _spriteDeckReset == null)
        {
            return null;
        }
        Transform old = button.Find(UI_DECK_RESET_COVER);
        if (old != null)
        {
            return old.gameObject;
        }

        GameObject cover = new GameObject(UI_DECK_RESET_COVER, typeof(RectTransform), typeof(Image));
        RectTransform coverRect = (RectTransform)cover.transform;
        coverRect.SetParent(button, false);
        coverRect.anchorMin = coverRect.anchorMax = coverRect.pivot = new Vector2(0.5f, 0.5f);
        coverRect.anchoredPosition = DECK_RESET_COVER_OFFSET;
        coverRect.sizeDelta = DECK_RESET_COVER_SIZE;
        Image coverImage = cover.GetComponent<Image>();
        coverImage.sprite = null;
        coverImage.color = Color.white;
        coverImage.raycastTarget = false;

        GameObject icon = new GameObject(UI_DECK_RESET_ICON, typeof(RectTransform), typeof(Image));
        RectTransform iconRect = (RectTransform)icon.transform;
        iconRect.SetParent(coverRect, false);
        iconRect.anchorMin = iconRect.anchorMax = iconRect.pivot = new Vector2(0.5f, 0.5f);
        iconRect.anchoredPosition = DECK_RESET_ICON_OFFSET;
        iconRect.sizeDelta = DECK_RESET_ICON_SIZE;
        Image iconImage = icon.GetComponent<Image>();
        iconImage.sprite = _spriteDeckReset;
        iconImage.preserveAspect = true;
        iconImage.raycastTarget = false;

        return cover;
    }

    // 右側按鈕：玩家牌組 = 改名；試用牌組 = 還原預設牌組。
    private void OnClickDeckRowAction(int displayIndex)
    {
        if (_isTrialMode)
        {
            ResetTrialDeck(displayIndex);
        }
        else
        {
            BeginDeckRename(displayIndex);
        }
    }

    // 試用牌組還原預設：恢復預設技能列表與名稱。
    private void ResetTrialDeck(int displayIndex)
    {
        // Only works in trial mode while editing is allowed, and only for display numbers 1 to 3.
        if (!_isTrialMode || !CanEditDeck)
        {
            return;
        }
        if (displayIndex < 1 || displayIndex > CurrentDeckGroupCount)
        {
            return;
        }
        int deckIndex = displayIndex - 1;
        bool isCurrentGroup = deckIndex == _currentDeck;
        List<int> defaultSkills = NewCharacterTool.Inst.GetDefaultTryDeckSkills(_characterID, deckIndex);
        // Defaults are saved with an empty custom name and the trial name code, and flagged as
        // current only for the open group. Labels refresh for every group, but the deck view only
        // for the current one.
        CharacterRemarkTool.Inst.SaveTrySkill(_characterID,
                                              defaultSkills,
                                              deckIndex,
                                              string.Empty,
                                              GetTrialDeckNameCode(deckIndex),
                                              isCurrentGroup);
        RefreshDeckOptionLabels();
        if (!isCurrentGroup)
        {
            return;
        }
        // The default list is padded with zeros (empty slots) up to the total slot count over all
        // ranks. Example: slot counts summing to 10 and 7 default IDs add three zeros.
        int total = 0;
        for (int i = 0; i < RANK_SLOT_COUNT.Length; i++)
        {
            total += RANK_SLOT_COUNT[i];
        }
        List<int> padded = new List<int>(defaultSkills);
        while (padded.Count < total)
        {
            padded.Add(0);
        }
        // The padded list becomes the pending deck list that the refreshes below draw from.
        _pendingDeckList = padded;
        ExitReplaceMode();
        RefreshDeckLabel();
        RefreshDeck();
        RefreshPool();
        RefreshFooter();
    }

    private string GetTrialDeckNameKey(int deckIndex)
    {
        CharacterClass character = CharacterTable.Inst.FindDataByID(_characterID);
        if (character == null)
        {
            return string.Empty;
        }
        // Deck indexes 0 to 2 map to the three trial name fields; a missing character or any other
        // index gives an empty key.
        switch (deckIndex)
        {
            case 0: return character.TRY_NAME_1 ?? string.Empty;
            case 1: return character.TRY_NAME_2 ?? string.Empty;
            case 2: return character.TRY_NAME_3 ?? string.Empty;
            default: return string.Empty;
        }
    }

    private int GetTrialDeckNameCode(int deckIndex)
    {
        int code;
        // A name key that is empty or not numeric yields -1, the same value used for a custom
        // name.
        return int.TryParse(GetTrialDeckNameKey(deckIndex), out code) ? code : -1;
    }

    // 改名：在該列位置顯示輸入框，Enter 或點擊其他處結束（OnEndEdit）存檔。
    private void BeginDeckRename(int displayIndex)
    {
        if (_inputDeckRename == null)
        {
            return;
        }
        if (_isTrialMode)
        {
            return; // 試用牌組不可改名
        }
        if (displayIndex < 1 || displayIndex > CurrentDeckGroupCount)
        {
            return;
        }
        if (!IsCharacterOwned(_characterID))
        {
            return; // 未解鎖角色不可改名
        }
        // The field is placed at the option's anchored position plus DECK_RENAME_INPUT_SHIFT_X and
        // prefilled with the custom name only, so a deck still using its default name starts
        // empty.
        RectTransform optionRect = GetCachedComponent<RectTransform>(
            string.Format(UI_DECK_OPTION_FORMAT, displayIndex));
        if (optionRect == null)
        {
            return;
        }
        // A rename already open on another row is ended first, so only one deck is edited at a
        // time.
        EndDeckRename();
        _renamingDeck = displayIndex - 1;
        _inputDeckRename.transform.GetComponent<RectTransform>().anchoredPosition =
            optionRect.anchoredPosition + new Vector2(DECK_RENAME_INPUT_SHIFT_X, 0f);
        _inputDeckRename.text = GetCustomDeckName(_renamingDeck);
        SetActive(_inputDeckRename.gameObject, true);
        _inputDeckRename.ActivateInputField();
    }

    private void EndDeckRename()
    {
        if (_inputDeckRename == null || !_inputDeckRename.gameObject.activeSelf)
        {
            return;
        }
        _inputDeckRename.DeactivateInputField();
        _renamingDeck = -1;
        SetActive(_inputDeckRename.gameObject, false);
    }

    private void OnDeckRenameEndEdit(string input)
    {
        // The deck index is read and cleared first, so a second end-edit for the same session
        // finds -1 and returns. A cancelled edit saves nothing.
        int deckIndex = _renamingDeck;
        _renamingDeck = -1;
        SetActive(_inputDeckRename.gameObject, false);
        if (deckIndex < 0 || _inputDeckRename.wasCanceled)
        {
            return;
        }
        string cleanName = SanitizeDeckName(input);
        // Comparing the sanitized text, not raw input, means input that cleans down to the current
        // custom name saves nothing.
        if (cleanName == GetCustomDeckName(deckIndex))
        {
            return; // 未輸入或名稱未改變：維持原本設定
        }
        string groupName = string.Empty;
        // Empty cleaned text reverts to the default name code (deckIndex + 5); non-empty text is
        // stored with code -1, which marks a custom name. Example: "A b!12" is saved as "Ab12".
        int nameCode = GetDefaultDeckNameCode(deckIndex);
        if (!string.IsNullOrEmpty(cleanName))
        {
            groupName = cleanName;
            nameCode = -1;
        }
        SaveDeckName(deckIndex, groupName, nameCode);
        RefreshDeckOptionLabels();
        RefreshDeckLabel();
    }

    /// <summary>
    /// Accepts the CJK Unified Ideographs range U+4E00 to U+9FA5 plus ASCII letters and digits;
    /// spaces, punctuation and everything else are rejected.
    /// </summary>
    private static bool IsDeckNameChar(char c)
    {
        return (c >= 0x4E00 && c <= 0x9FA5) ||     // 常用漢字
               (c >= 'a' && c <= 'z') ||
               (c >= 'A' && c <= 'Z') ||
               (c >= '0' && c <= '9');
    }

    private static int GetDeckNameCharWidth(char c)
    {
        return (c >= 0x4E00 && c <= 0x9FA5) ? 2 : 1;
    }

    private static int GetDeckNameWidth(string text)
    {
        int width = 0;
        for (int i = 0; i < text.Length; i++)
        {
            width += GetDeckNameCharWidth(text[i]);
        }
        return width;
    }

    // 漢字算兩格，數字和英文算一格，總寬上限 12 格。
    private char ValidateDeckNameChar(string text, int charIndex, char addedChar)
    {
        // Returning '\0' makes the input field drop the typed character. Example: text of 5 Hanzi
        // (width 10) still takes one more Hanzi (12), but at width 11 a Hanzi (13) is refused
        // while a letter (12) is allowed.
        if (!IsDeckNameChar(addedChar))
        {
            return '\0';
        }
        if (GetDeckNameWidth(text) + GetDeckNameCharWidth(addedChar) > 12)
        {
            return '\0';
        }
        return addedChar;
    }

    // 貼上等途徑不吃 onValidateInput，存檔前一律過同一套規則。
    private static string SanitizeDeckName(string input)
    {
        // Null or empty input gives an empty string, which OnDeckRenameEndEdit treats as a return
        // to the default name.
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }
        var sb = new System.Text.StringBuilder(input.Length);
        int width = 0;
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (!IsDeckNameChar(c))
            {
                continue;
            }
            int charWidth = GetDeckNameCharWidth(c);
            // Stops at the first character that would pass 12, rather than skipping it, so no
            // narrower character is added after a wide one was cut. Example: seven Hanzi keep only
            // the first six.
            if (width + charWidth > 12)
            {
                break;
            }
            width += charWidth;
            sb.Append(c);
        }
        return sb.ToString();
    }

    // 玩家自訂的牌組名稱（未自訂或用預設名稱回傳空字串）。
    private string GetCustomDeckName(int deckIndex)
    {
        RemarkShortCutData data = FindDeckData(deckIndex);
        // A NameCode other than -1 means a table name, not player text, so it counts as having no
        // custom name.
        if (data == null || data.NameCode != -1)
        {
            return string.Empty;
        }
        return data.Name ?? string.Empty;
    }

    private void SaveDeckName(int deckIndex, string groupName, int nameCode)
    {
        // Nothing is saved for a character the player doesn't own; the last argument flags whether
        // the renamed deck is the current one.
        if (!IsCharacterOwned(_characterID))
        {
            return;
        }
        CharacterRemarkTool.Inst.SaveSkillName(_characterID,
                                               deckIndex,
                                               groupName,
                                               nameCode,
                                               _isTrialMode,
                                               deckIndex == _currentDeck);
    }

    // 牌組名稱顯示：玩家自訂名稱優先（顯示原字串）；預設為「牌組N」（CSV 編號 5~10）。
    private string GetDeckDisplayName(int deckIndex)
    {
        // Priority: localized trial name (the raw key when localization is empty), then the stored
        // name code, then the custom text, then the default for deckIndex + 5. A stored code with
        // empty localization falls through to the default.
        if (_isTrialMode)
        {
            string nameKey = GetTrialDeckNameKey(deckIndex);
            if (!string.IsNullOrEmpty(nameKey))
            {
                string trialName = LocalizationMGR.Inst.GetLocalizedString(nameKey);
                return string.IsNullOrEmpty(trialName) ? nameKey : trialName;
            }
        }
        RemarkShortCutData data = FindDeckData(deckIndex);
        if (data != null)
        {
            if (data.NameCode != -1)
            {
                string localized = LocalizationMGR.Inst.GetLocalizedString(data.NameCode.ToString());
                if (!string.IsNullOrEmpty(localized))
                {
                    return localized;
                }
            }
            else if (!string.IsNullOrEmpty(data.Name))
            {
                return data.Name;
            }
        }
        return LocalizationMGR.Inst.GetLocalizedString((deckIndex + 5).ToString());
    }

    // 一般牌組的預設名稱編號；試用牌組回傳 -1。
    private int GetDefaultDeckNameCode(int deckIndex)
    {
        if (_isTrialMode)
        {
            return -1;
        }
        return deckIndex + 5;
    }

    private RemarkShortCutData FindDeckData(int deckIndex)
    {
        RemarkCharacterGetClass characterData =
            CharacterRemarkTool.Inst.GetCharacterRemarkData(_characterID);
        // Trial mode searches the try-skill list and otherwise the normal skill list, matching on
        // each entry's Index; missing character data gives null.
        List<RemarkShortCutData> list = _isTrialMode
            ? characterData?.TrySkillDatas
            : characterData?.SkillDatas;
        if (list == null)
        {
            return null;
        }
        for (int i = 0; i < list.Count; i++)
        {
            RemarkShortCutData data = list[i];
            if (data != null && data.Index == deckIndex)
            {
                return data;
            }
        }
        return null;
    }

    private void SelectDeck(int displayIndex)
    {
        if (displayIndex < 1 || displayIndex > CurrentDeckGroupCount)
        {
            return;
        }
        // Picking a deck throws away any unsaved deck list and marks the choice as explicit before
        // it is recorded as in use.
        _currentDeck = displayIndex - 1;
        _isDeckExplicit = true;
        _pendingDeckList = null;
        MarkCurrentDeckAsUsing();
        ClosePopupDeckList();
        ExitReplaceMode();
        ClearSelection();
        // The rank is reset to 1, and the tab graphics only move when the rank actually changed.
        if (_currentRank != 1)
        {
            _currentRank = 1;
            SetRankTabOn(_currentRank);
        }
        RefreshDeckLabel();
        RefreshDeck();
        RefreshPool();
        SelectDefaultSkill();
    }

    private void SwitchCharacter(int offset)
    {
        // Ignored while a slot pick is queued or a previous character load is still running, which
        // keeps requests from overlapping.
        if (IsWaitingSlotPick)
        {
            return;
        }
        if (_isCharacterLoading)
        {
            return;
        }
        int target = GetNeighborOwnedCharacterID(_characterID, offset);
        // A target of 0 or the same ID means there is no other owned neighbor to switch to.
        if (target == _characterID || target == 0)
        {
            // 沒有已解鎖的相鄰角色（唯一角色），忽略切換
            return;
        }
        // The loading flag and waiting overlay stay until EndCharacterLoading runs from
        // OnCharacterDataReady.
        _isCharacterLoading = true;
        WaitingEvent.Trigger(WaitingEventType.StartWaiting);
        RequestCharacterData(target);
    }

    private void OnCharacterDataReady(int characterID)
    {
        _characterID = characterID;
        // Pending level-up counts are keyed by skill ID and belong to the previous character, so
        // they are cleared before RefreshAll.
        ClearPendingLevelUps();
        EndCharacterLoading();
        RefreshAll();
    }

    private void EndCharacterLoading()
    {
        // Guarded by the loading flag, so EndWaiting fires at most once per StartWaiting even when
        // data arrives without a switch.
        if (!_isCharacterLoading)
        {
            return;
        }
        _isCharacterLoading = false;
        WaitingEvent.Trigger(WaitingEventType.EndWaiting);
    }

    private void OnClickBack()
    {
        // Back is handled in priority order: leave replace mode, leave trial mode, run a one-shot
        // custom handler, or by default return to the character list.
        if (_replaceRank > 0)
        {
            // 替換模式中：只退出替換模式
            ExitReplaceMode();
            return;
        }
        if (_isTrialMode)
        {
            ExitTrialMode();
            return;
        }

        if (_onBack != null)
        {
            // The handler is cleared before it runs, so it fires at most once; navigation state is
            // restored and the canvas hidden before it is called.
            Action handler = _onBack;
            _onBack = null;
            CacheData.Inst.SetNowPosition(_onBackPosition);
            CacheData.Inst.NowLobbyTarget = _onBackLobbyTarget;
            HideCanvas();
            handler();
            return;
        }

        // The default return is wrapped in show/hide block events around the canvas swap.
        BlockEvent.Trigger(BlockEventType.ShowBlock);
        CacheData.Inst.SetNowPosition(NowPosition.CharacterList);

        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.BackCharacterList,
                                    characterID: _characterID);
        LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom,
                           LobbyTarget.None,
                           StoreTarget.None);
        CanvasCharacterUI characterUI;
        if (LobbyServiceLocator.Inst.TryGetService(out characterUI))
        {
            characterUI.ShowCanvas();
        }
        HideCanvas();

        BlockEvent.Trigger(BlockEventType.HideBlock);
    }

    /// <summary>
    /// Sets the shared navigation state to character info with the skill editor as lobby target;
    /// being static, it touches no instance state.
    /// </summary>
    private static void EnterNavigationState()
    {
        CacheData.Inst.SetNowPosition(NowPosition.CharacterInfo);
        CacheData.Inst.NowLobbyTarget = LobbyTarget.CharacterEditorSkill;
    }
}
