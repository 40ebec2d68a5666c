/*
 * Builds and drives the student skill screen's selection layer. It caches the rank tabs, deck
 * popup, rename field and deck slots, then wires every button through a shared click gate that
 * rejects input while a character loads or within 0.3 s of the last accepted click. ShowCanvas
 * resets transient state and calls RefreshAll, which rebuilds the skill pool, deck and pool cells
 * and then picks a default skill. Choosing a skill updates the selection highlight, detail panel
 * and footer buttons. Trial mode re-runs the same rebuild through EnterModeCommon. The set-fight
 * button's label, price and sprite follow ResolveSetFightState.
 */
using BaseService;
using DG.Tweening;
using Lobby;
using System.Collections.Generic;
using System.Globalization;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;

public partial class CanvasStudentSkill : BaseUIController, IEventListener<StudentSkillEvent>, IEventListener<LobbyCharacterEvent>, IEventListener<LobbyEvent>, IEventListener<BackEvent>, IEventListener<StoreEvent>, IEventListener<BaseServiceEvent>
{
    /// <summary>
    /// For each of the four ranks, fills three parallel lists: the node to lift, its resting Y and
    /// its raised Y. They share one index, so entries must be added to all three together. A
    /// missing label or row is skipped, so a rank can hold zero, one or two targets. Resting Y is
    /// read at cache time, so this must run before any lift moves the nodes. The label rises to the
    /// fixed RANK_TAB_LABEL_ON_Y, while the row rises 12 units above its own position; a row at y =
    /// -40 gets a raised Y of -28.
    /// </summary>
    private void CacheRankTabs()
    {
        for (var rank = 1; rank <= 4; rank++)
        {
            var targets = new List<RectTransform>();
            var fromY = new List<float>();
            var highY = new List<float>();
            var label = GetCachedComponent<RectTransform>(string.Format(UI_RANK_TAB_LABEL_FORMAT, rank));
            var row = GetCachedComponent<RectTransform>(string.Format(UI_SLOT_ROW_FORMAT, rank));
            if (label != null)
            {
                targets.Add(label);
                fromY.Add(label.anchoredPosition.y);
                highY.Add(RANK_TAB_LABEL_ON_Y);
            }

            if (row != null)
            {
                targets.Add(row);
                fromY.Add(row.anchoredPosition.y);
                highY.Add(row.anchoredPosition.y + 12f);
            }

            _rankLiftTargets[rank - 1] = targets;
            _rankLiftBaseY[rank - 1] = fromY;
            _rankLiftOnY[rank - 1] = highY;
        }
    }
    /// <summary>
    /// Stores the popup list's full height from sizeDelta.y for later use. With no popup list it
    /// returns at once, leaving the rect, layout and height unset.
    /// </summary>
    private void CacheDeckPopup()
    {
        if (_popupDeckList == null)
        {
            return;
        }

        _popupDeckListRect = _popupDeckList.GetComponent<RectTransform>();
        _popupDeckListLayout = _popupDeckList.GetComponent<VerticalLayoutGroup>();
        if (_popupDeckListRect != null)
        {
            _deckPopupFullHeight = _popupDeckListRect.sizeDelta.y;
        }
    }
    /// <summary>
    /// Limits deck names to 12 characters on a single line and filters each typed character through
    /// ValidateDeckNameChar. The field stays hidden until a rename begins.
    /// </summary>
    private void CacheDeckRenameInput()
    {
        _inputDeckRename = GetCachedComponent<InputField>(UI_INPUT_DECK_RENAME);
        if (_inputDeckRename == null)
        {
            return;
        }

        _inputDeckRename.characterLimit = 12;
        _inputDeckRename.onValidateInput = ValidateDeckNameChar;
        _inputDeckRename.lineType = InputField.LineType.SingleLine;
        // Clearing onEndEdit first keeps repeated caching from stacking duplicate rename handlers.
        _inputDeckRename.onEndEdit.RemoveAllListeners();
        _inputDeckRename.onEndEdit.AddListener(OnDeckRenameEndEdit);

        SetActive(_inputDeckRename.gameObject, false);
    }
    /// <summary>
    /// Flattens slots in rank order, then slot order, with RANK_SLOT_COUNT giving the count per
    /// rank. The list is cleared first so a second call doesn't duplicate entries. A missing node
    /// is skipped, which shifts every later index.
    /// </summary>
    private void CacheDeckSlots()
    {
        _deckSlots.Clear();
        for (var rank = 1; rank <= 4; rank++)
        {
            for (var i = 1; i <= RANK_SLOT_COUNT[rank - 1]; i++)
            {
                var go = GetCachedGameObject(string.Format(UI_SLOT_FORMAT, rank, i));
                if (go != null)
                {
                    _deckSlots.Add(go.transform);
                }
            }
        }
    }
    /// <summary>
    /// Most buttons go through Bind and so share the CanClick gate. The exceptions are the
    /// background, the rank "on" nodes and the level-up button, which attach handlers directly and
    /// are not debounced.
    /// </summary>
    protected override void InitializeUIClickEvent()
    {
        base.InitializeUIClickEvent();

        Bind(UI_BTN_CLOSE, OnClickBack);
        Bind(UI_BTN_EMOJI, OnClickEmoji);
        Bind(UI_BTN_SKILL_TYPE_HINT, OnClickSkillTypeHint);
        Bind(UI_BTN_CLOSE_SKILL_TYPE_TIP, OnCloseSkillTypeHint);
        Bind(UI_BTN_CLOSE_BUFF_TIP, OnCloseBuffTip);
        Bind(UI_BTN_SKIN, OnClickSkin);
        Bind(UI_PREV_CHAR, () => SwitchCharacter(-1));
        Bind(UI_NEXT_CHAR, () => SwitchCharacter(1));
        Bind(UI_BTN_TRIAL, OnClickTrial);
        Bind(UI_BTN_PROPERTY, OnClickProperty);
        var setFightGo = GetCachedGameObject(UI_BTN_SET_FIGHT);
        if (setFightGo != null)
        {
            // Uses a plain ClickEvent rather than the sounding variant, but keeps the same
            // CanClick check.
            var e = setFightGo.AddComponent<ClickEvent>();
            e.OnClickCall = () =>
            {
                if (!CanClick())
                {
                    return;
                }

                OnClickSetFight();
            };
        }

        // 编队选单按钮；点遮罩关闭选单
        Bind(UI_DECK_SELECT, OnClickDeckSelect);
        Bind(UI_BTN_USE_SKILL, OnClickUseSkill);
        Bind(UI_DECK_POPUP_MASK, ClosePopupDeckList);

        // 点背景空白处
        var background = GetCachedGameObject(UI_IMG_BACKGROUND);
        if (background != null)
        {
            background.AddComponent<ClickEvent>().OnClickCall = OnClickBlankArea;
        }

        Bind(UI_BTN_PRACTICE, OnClickPractice);
        var cs = GetCachedGameObject(UI_BTN_LEVEL_UP);
        if (cs != null)
        {
            cs.AddComponent<ClickEventWithSound>().OnClickCall = OnClickLevelUp;
        }

        for (var r = 1; r <= 4; r++)
        {
            // The for-loop variable is shared across iterations, so each lambda needs its own
            // copy. Without it, every tab would see the final value 5.
            var captured = r;
            Bind(string.Format(UI_RANK_TAB_LABEL_FORMAT, r), () => OnClickRankTab(captured));
            Bind(string.Format(UI_RANK_TAB_OFF_FORMAT, r), () => OnClickRankTabArea(captured));
            var on = GetCachedGameObject(string.Format(UI_RANK_TAB_ON_FORMAT, r));
            if (on != null)
            {
                on.AddComponent<ClickEvent>().OnClickCall = OnClickBlankArea;
            }
        }

        // Six deck rows, each with a select action and a rename/row action.
        for (var i = 1; i <= 6; i++)
        {
            var captured = i;
            Bind(string.Format(UI_DECK_OPTION_FORMAT, i), () => SelectDeck(captured));
            Bind(string.Format(UI_DECK_RENAME_FORMAT, i), () => OnClickDeckRowAction(captured));
        }

        // The max preview responds to press and release rather than a click, so it skips the
        // CanClick gate.
        if (_btnMaxPreview != null)
        {
            var actor = _btnMaxPreview.GetOrAddComponent<MaxInfoActor>();
            actor.DownCallback = OnMaxPreviewDown;
            actor.UpCallback = OnMaxPreviewUp;
        }
    }
    /// <summary>
    /// Adds a sounding click handler that runs the callback only when CanClick allows it. Returns
    /// null when the node is missing, and tolerates a null callback.
    /// </summary>
    private ClickEventWithSound Bind(string nodeName, System.Action callback)
    {
        var go = GetCachedGameObject(nodeName);
        if (go == null)
        {
            return null;
        }

        var e = go.AddComponent<ClickEventWithSound>();
        e.OnClickCall = () =>
        {
            if (!CanClick())
            {
                return;
            }

            callback?.Invoke();
        };
        return e;
    }
    /// <summary>
    /// Blocks all gated clicks while a character loads. Otherwise it accepts one click per 0.3 s of
    /// unscaled time, so it still works when timeScale is 0. Only an accepted click moves the
    /// timestamp: with clicks at 10.0, 10.2 and 10.35, the first passes, the second is rejected and
    /// the third passes. Calling it consumes the window, so call it only when a click will really
    /// act.
    /// </summary>
    private bool CanClick()
    {
        if (_isCharacterLoading)
        {
            return false;
        }
        var now = Time.unscaledTime;
        if (now - _lastClickTime < 0.3f)
        {
            return false;
        }

        _lastClickTime = now;
        return true;
    }
    /// <summary>
    /// Subscribes to the same six event types that UnregisterEvent removes; the two lists must stay
    /// in step.
    /// </summary>
    protected override void RegisterEvent()
    {
        base.RegisterEvent();
        EventMGR.Subscribe<StudentSkillEvent>(this);
        EventMGR.Subscribe<LobbyCharacterEvent>(this);
        EventMGR.Subscribe<LobbyEvent>(this);
        EventMGR.Subscribe<BackEvent>(this);
        EventMGR.Subscribe<StoreEvent>(this);
        EventMGR.Subscribe<BaseServiceEvent>(this);
    }
    protected override void UnregisterEvent()
    {
        base.UnregisterEvent();
        EventMGR.UnSubscribe<StudentSkillEvent>(this);
        EventMGR.UnSubscribe<LobbyCharacterEvent>(this);
        EventMGR.UnSubscribe<LobbyEvent>(this);
        EventMGR.UnSubscribe<BackEvent>(this);
        EventMGR.UnSubscribe<StoreEvent>(this);
        EventMGR.UnSubscribe<BaseServiceEvent>(this);
    }
    protected override void OnDestroy()
    {
        // Disposes the store before the base teardown runs.
        _store?.Dispose();
        base.OnDestroy();
    }
    /// <summary>
    /// 回傳指定 skillID 在列表中可見的技能 Cell；沒有可見時回傳 null。
    /// </summary>
    public RectTransform GetVisibleSkillCellRect(int skillID)
    {
        // Searches pool cells before deck cells, so a skill visible in both returns its pool cell.
        // Inactive cells are ignored.
        for (var i = 0; i < _poolCells.Count; i++)
        {
            var cell = _poolCells[i];
            if (cell != null && cell.gameObject.activeInHierarchy && cell.SkillID == skillID)
            {
                return cell.transform as RectTransform;
            }
        }

        foreach (var kv in _deckCells)
        {
            var cell = kv.Value;
            if (cell != null && cell.gameObject.activeInHierarchy && cell.SkillID == skillID)
            {
                return cell.transform as RectTransform;
            }
        }

        return null;
    }
    /// <summary>
    /// 回傳角色經驗條。
    /// </summary>
    public RectTransform GetCharacterExpBarRect()
    {
        return GetCachedComponent<RectTransform>(UI_SLIDER_EXP);
    }
    /// <summary>
    /// 回傳升級按鈕。
    /// </summary>
    public RectTransform GetLevelUpButtonRect()
    {
        return _btnLevelUp != null ? _btnLevelUp.transform as RectTransform : null;
    }
    /// <summary>
    /// 引導直接選取指定技能：切到所屬階並選中該技能。
    /// 找到技能時回傳 true。
    /// </summary>
    public bool SelectSkillForGuide(int skillID)
    {
        // Finds the first pool entry with this ID and returns false if there is none.
        SkillEntry entry = null;
        for (var i = 0; i < _skillPool.Count; i++)
        {
            if (_skillPool[i].SkillID == skillID)
            {
                entry = _skillPool[i];
                break;
            }
        }

        if (entry == null)
        {
            return false;
        }

        if (entry.Rank != _currentRank)
        {
            // Switches rank first so that OnClickPoolCell runs against the rank that holds the
            // skill. This path bypasses CanClick.
            SelectRank(entry.Rank, false);
        }

        OnClickPoolCell(skillID);
        return true;
    }
    public override void ShowCanvas()
    {
        base.ShowCanvas();
        IsShow = true;
        // Closes any tips left open from the last visit before turning their raycasters back on.
        if (_skillTypeTipView != null)
        {
            _skillTypeTipView.OnClose();
        }
        if (_buffTipView != null)
        {
            _buffTipView.HideImmediate();
        }
        SetTipRaycastersEnabled(true);
        // Clearing this flag lets Practice run again after returning from a try fight, even inside
        // the 5-second guard.
        _isEnteringTryFight = false;
        ClearPendingLevelUps();
        ApplyStaticTexts();
        EnsureDefaultRemark();
        // RefreshAll must run before ScrollBodyToTop so the scroll reset applies to the rebuilt
        // content.
        RefreshAll();
        ScrollBodyToTop();
        PreloadSkillAssets(_characterID);
    }
    /// <summary>
    /// Undoes the transient state of a visit: stops the scroll tween, leaves replace mode, closes
    /// the deck popup and ends character loading. Ending the load also keeps CanClick from staying
    /// blocked.
    /// </summary>
    public override void HideCanvas()
    {
        base.HideCanvas();
        IsShow = false;
        if (_skillTypeTipView != null)
        {
            _skillTypeTipView.OnClose();
        }
        if (_buffTipView != null)
        {
            _buffTipView.HideImmediate();
        }
        SetTipRaycastersEnabled(false);
        KillScrollPush();
        ExitReplaceMode();
        ClosePopupDeckList();
        EndCharacterLoading();

        if (_expTip != null)
        {
            _expTip.Reset();
        }

        _upgradeFx?.Cancel();
        // Drops any pending wait for the character list after a purchase, so it can't fire once
        // the canvas is hidden.
        _waitCharacterListAfterPurchase = false;
    }
    private void SetTipRaycastersEnabled(bool isEnabled)
    {
        if (_skillTypeTipRaycaster != null)
        {
            _skillTypeTipRaycaster.enabled = isEnabled;
        }

        if (_buffTipRaycaster != null)
        {
            _buffTipRaycaster.enabled = isEnabled;
        }
    }
    /// <summary>
    /// Performs a full reset. Deck state is cleared before ResolveCurrentDeckIndex runs, and the
    /// rank returns to 1 before the tabs are set. BuildSkillPool must come before RefreshDeck,
    /// RefreshPool and SelectDefaultSkill, because they read _skillPool. SelectDefaultSkill can
    /// still move to another rank if rank 1 has no fitting skill.
    /// </summary>
    private void RefreshAll()
    {
        ExitReplaceMode();
        _pendingDeckList = null;
        _isDeckExplicit = false;
        _currentRank = 1;
        ClearSelection();
        RefreshCharacterInfo();
        RefreshPassive();
        _currentDeck = ResolveCurrentDeckIndex();
        RefreshDeckLabel();
        BuildSkillPool();
        RefreshDeck();
        RefreshPool();
        SetRankTabOn(_currentRank, false);
        RefreshCharacterArrows();
        RefreshModeVisual();
        SelectDefaultSkill();
    }
    /// <summary>
    /// 選取技能：刷新選中態、詳情與底部按鈕。
    /// </summary>
    /// <param name="scrollToDeck">true = 捲動到被動技能區塊頂端。</param>
    private void SelectSkill(int skillID, bool scrollToDeck = true)
    {
        // The ID is stored first because the helpers below, such as RefreshFooter through
        // GetSelectedEntry, read it.
        _selectedSkillID = skillID;
        _upgradeFx?.OnSelectionChanged(_characterID, skillID);
        RecalculateAffordableCount();
        if (_sectionDetail != null)
        {
            _sectionDetail.SetActive(true);
        }

        RefreshSelectionVisual();
        // Sizes the detail filler after the detail section is activated and before its content is
        // refreshed.
        ApplyDetailFillHeight();
        RefreshDetail();
        RefreshFooter();
        if (scrollToDeck)
        {
            ScrollPassiveToTop();
        }
    }
    /// <summary>
    /// 預設選中技能：必要時先切到該技能所屬的階，再選中（不捲動）。
    /// </summary>
    private void SelectDefaultSkill()
    {
        var entry = FindDefaultSkill();
        if (entry == null)
        {
            return;
        }

        // Switches to the skill's rank, then forces a layout rebuild so the section heights read
        // by ApplyDetailFillHeight inside SelectSkill match the new rank.
        if (entry.Rank != _currentRank)
        {
            SelectRank(entry.Rank, false);
        }
        var content = GetCachedComponent<RectTransform>(UI_CONTENT);
        if (content != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        }
        SelectSkill(entry.SkillID, false);
    }
    /// <summary>
    /// 預設選中：目前階中第一個已解鎖技能；沒有則取該階第一個技能；該階沒技能則取池中第一個技能。
    /// </summary>
    private SkillEntry FindDefaultSkill()
    {
        // Returns the first unlocked skill of the current rank, else its first locked one, else
        // the pool's first entry, else null. For a current rank of 2 with [A locked, B unlocked],
        // B is chosen. With [A locked, C locked], A is chosen. With no rank-2 entries, pool[0] is
        // chosen even if it belongs to another rank.
        SkillEntry firstLocked = null;
        for (var i = 0; i < _skillPool.Count; i++)
        {
            var entry = _skillPool[i];
            if (entry.Rank == _currentRank)
            {
                if (entry.IsUnlocked)
                {
                    return entry;
                }

                if (firstLocked == null)
                {
                    firstLocked = entry;
                }
            }
        }

        return firstLocked != null ? firstLocked : _skillPool.Count > 0 ? _skillPool[0] : null;
    }
    private void ClearSelection()
    {
        // An ID of 0 means nothing is selected. Clearing the selection also ends any max-level
        // preview.
        _selectedSkillID = 0;
        _isMaxPreviewing = false;
        if (_sectionDetail != null)
        {
            _sectionDetail.SetActive(false);
        }

        RefreshSelectionVisual();
        RefreshFooter();
    }
    /// <summary>
    /// 同步编队与技能池各格子的选中态。
    /// </summary>
    private void RefreshSelectionVisual()
    {
        // The check against 0 keeps cells whose SkillID is 0 from being highlighted when nothing
        // is selected.
        var hasSelection = _selectedSkillID != 0;
        for (var i = 0; i < _poolCells.Count; i++)
        {
            var cell = _poolCells[i];
            if (cell != null)
            {
                cell.SetSelected(hasSelection && cell.SkillID == _selectedSkillID);
            }
        }

        foreach (var kv in _deckCells)
        {
            var cell = kv.Value;
            if (cell != null)
            {
                cell.SetSelected(hasSelection && cell.SkillID == _selectedSkillID);
            }
        }
    }
    /// <summary>
    /// 把内容捲動到被動技能區塊頂端。
    /// </summary>
    private void ScrollPassiveToTop()
    {
        if (_scrollBody == null)
        {
            return;
        }

        var content = _scrollBody.content;
        var viewport = _scrollBody.viewport;
        var passive = GetCachedComponent<RectTransform>(UI_SECTION_PASSIVE);
        if (content == null || viewport == null || passive == null)
        {
            return;
        }

        // Rebuilds first so the section's position and height reflect the current layout.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        // Top edge of the passive section in content space is its anchored Y plus the part of its
        // height above the pivot. Content must move up by the negative of that, clamped to the
        // scrollable range. For example, a section at y = -300 with height 200 and pivot 0.5 has
        // its top at -200, giving a target of 200. With content 1500 tall and a viewport 1000
        // tall, the limit is 500, so the target stays at 200.
        var passiveTop = passive.anchoredPosition.y + passive.rect.height * (1f - passive.pivot.y);
        var maxScroll = Mathf.Max(0f, content.rect.height - viewport.rect.height);
        var target = Mathf.Clamp(-passiveTop, 0f, maxScroll);
        KillScrollPush();
        // Zeroing velocity stops scroll inertia from fighting the tween. SetLink ends the tween
        // along with this GameObject.
        _scrollBody.velocity = Vector2.zero;
        _scrollPushTween = content.DOAnchorPosY(target, 0.3f).SetEase(Ease.OutCubic).SetLink(gameObject);
    }
    /// <summary>
    /// 把内容捲动回最上方。
    /// </summary>
    private void ScrollBodyToTop()
    {
        if (_scrollBody == null || _scrollBody.content == null)
        {
            return;
        }

        // Jumps straight to the top with no tween and keeps the current X.
        KillScrollPush();
        _scrollBody.velocity = Vector2.zero;
        var position = _scrollBody.content.anchoredPosition;
        _scrollBody.content.anchoredPosition = new Vector2(position.x, 0f);
    }
    private void KillScrollPush()
    {
        if (_scrollPushTween == null)
        {
            return;
        }

        // Kill(false) stops the tween where it is instead of snapping to its end value.
        _scrollPushTween.Kill(false);
        _scrollPushTween = null;
    }
    /// <summary>
    /// 詳情面板的最小高度 = 可視區高 − （被動 + 編隊 + 技能池） − 三段間距，不小於 0。
    /// </summary>
    private void ApplyDetailFillHeight()
    {
        if (_detailFill == null || _scrollBody == null)
        {
            return;
        }

        var viewport = _scrollBody.viewport;
        var passive = GetCachedComponent<RectTransform>(UI_SECTION_PASSIVE);
        var deck = GetCachedComponent<RectTransform>(UI_SECTION_DECK);
        var pool = GetCachedComponent<RectTransform>(UI_SECTION_POOL);
        if (viewport == null || passive == null || deck == null || pool == null)
        {
            return;
        }

        var spacing = _contentLayout != null ? _contentLayout.spacing : 0f;
        // Subtracts three layout gaps between the stacked sections. With a viewport of 1600,
        // sections of 300, 400 and 500, and a spacing of 20, the fill is 1600 − 1200 − 60 = 340.
        // When the sections already fill the viewport, the result clamps to 0.
        var fill = viewport.rect.height - passive.rect.height - deck.rect.height - pool.rect.height - spacing * 3f;
        _detailFill.minHeight = Mathf.Max(0f, fill);
    }
    /// <summary>
    /// Returns null when nothing is selected or when the selected ID no longer exists in the
    /// rebuilt pool.
    /// </summary>
    private SkillEntry GetSelectedEntry()
    {
        if (_selectedSkillID == 0)
        {
            return null;
        }

        for (var i = 0; i < _skillPool.Count; i++)
        {
            if (_skillPool[i].SkillID == _selectedSkillID)
            {
                return _skillPool[i];
            }
        }

        return null;
    }
    /// <summary>
    /// 更新詳情底部按鈕（使用/練習/升級）的狀態。
    /// </summary>
    private void RefreshFooter()
    {
        var waitingSlot = IsWaitingSlotPick;
        var entry = GetSelectedEntry();

        // Use follows CanUseSelectedSkill in every mode. Change is always hidden here.
        SetActive(_btnUseSkill, CanUseSelectedSkill(entry));
        SetActive(_btnChangeSkill, false);

        // In trial mode, level-up is hidden and Practice shows unless a slot pick is pending.
        if (_isTrialMode)
        {
            SetActive(_btnLevelUp, false);
            SetActive(_btnPractice, !waitingSlot);
            return;
        }

        SetActive(_btnPractice, false);
        // Level-up appears only for an unlocked skill below MAX_SKILL_LEVEL with no slot pick
        // pending. Its price and state are refreshed only when it is shown.
        var showLevel = entry != null && entry.IsUnlocked && !waitingSlot && entry.Level < MAX_SKILL_LEVEL;
        SetActive(_btnLevelUp, showLevel);

        if (showLevel)
        {
            RefreshLevelUpButton(entry);
        }
    }
    /// <summary>
    /// 選中技能能否使用：須已解鎖且可編輯編隊、不在等待選格；
    /// 替換模式中已選格時須為替換候選，否則須尚未配備。
    /// </summary>
    private bool CanUseSelectedSkill(SkillEntry entry)
    {
        if (entry == null || !entry.IsUnlocked)
        {
            return false;
        }

        if (!CanEditDeck)
        {
            return false;
        }
        if (IsWaitingSlotPick)
        {
            return false;
        }

        // A replace rank with a chosen source slot means the skill must be a valid replacement for
        // that rank. A replace rank with no slot yet is the waiting state handled above.
        if (_replaceRank > 0 && _replaceFromSlot >= 0)
        {
            return IsReplaceCandidate(entry.SkillID, _replaceRank);
        }
        return !IsEquipped(entry.SkillID);
    }
    /// <summary>
    /// The waiting-for-slot state is a replace rank set with no source slot picked yet
    /// (_replaceFromSlot below 0).
    /// </summary>
    private bool IsWaitingSlotPick => _replaceRank > 0 && _replaceFromSlot < 0;
    private void OnClickUseSkill()
    {
        var entry = GetSelectedEntry();
        // Rechecks the rules, since state may have changed after the footer was last refreshed.
        if (!CanUseSelectedSkill(entry))
        {
            return;
        }

        if (_replaceRank > 0 && _replaceFromSlot >= 0)
        {
            FinishReplace(entry.SkillID, _replaceRank, _replaceFromSlot);
            return;
        }

        BeginReplaceFromPool(entry);
    }
    /// <summary>
    /// Skips the call when the object is null or already in the requested state.
    /// </summary>
    private static void SetActive(GameObject target, bool value)
    {
        if (target != null && target.activeSelf != value)
        {
            target.SetActive(value);
        }
    }
    /// <summary>
    /// Entering trial mode is refused while a slot pick is pending. Entering and leaving both
    /// rebuild through EnterModeCommon.
    /// </summary>
    private void OnClickTrial()
    {
        if (IsWaitingSlotPick)
        {
            return;
        }

        _isTrialMode = true;
        EnterModeCommon();
    }
    private void ExitTrialMode()
    {
        _isTrialMode = false;
        EnterModeCommon();
    }
    /// <summary>
    /// 切換模式的共同收尾：退出替換、重設編隊、按新模式重拉資料。
    /// </summary>
    private void EnterModeCommon()
    {
        ExitReplaceMode();
        _pendingDeckList = null;
        _isDeckExplicit = false;
        _currentDeck = ResolveCurrentDeckIndex();
        RefreshDeckLabel();
        ClearSelection();
        RefreshModeVisual();
        RefreshCharacterStats();
        RefreshPassive();
        BuildSkillPool();
        RefreshDeck();
        RefreshPool();
        SelectDefaultSkill();
    }
    private void OnClickPractice()
    {
        // Ignores repeat presses for 5 seconds after a try fight starts. The flag is cleared again
        // in ShowCanvas.
        if (_isEnteringTryFight && Time.unscaledTime - _enterTryFightTime < 5f)
        {
            return;
        }

        if (_characterID == 0)
        {
            return;
        }

        var deck = GetDeckSkillList();
        // Any deck entry of 0 or less stops the launch and shows a fade tip instead.
        for (var i = 0; i < deck.Count; i++)
        {
            if (deck[i] <= 0)
            {
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("4"));
                return;
            }
        }

        SoundEvent.Trigger(SoundEventType.Click,
            SceneType.SkillSet, SoundStateType.Tap,
            "BattleButton");
        // The cache fields are written before the clone callback fires, and the current deck list
        // is passed along to the fight match event.
        Singleton<CacheData>.Inst.SetCardGameType(2);
        Singleton<CacheData>.Inst.RecordTryFightCharacter = _characterID;
        Singleton<CacheData>.Inst.IsEnterTryFight = true;
        _isEnteringTryFight = true;
        _enterTryFightTime = Time.unscaledTime;

        Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
        {
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter,
                _characterID, false, false, true, 0, false, 0f, deck);
        });
    }
    private void RefreshModeVisual()
    {
        // In trial mode, each listed button gets a disabled look, and the set-fight button is made
        // non-interactive.
        foreach (var buttonName in TRIAL_DISABLED_BUTTONS)
        {
            SetButtonDisabledLook(buttonName, _isTrialMode);
        }
        var setFightButton = GetCachedComponent<Button>(UI_BTN_SET_FIGHT);
        if (setFightButton != null)
        {
            setFightButton.interactable = !_isTrialMode;
        }

        // 不可編輯編隊時，編隊選單與箭頭一起顯示為停用
        SetButtonDisabledLook(UI_DECK_SELECT, !CanEditDeck, LEVEL_UP_DIM_COLOR);
        ApplyDisabledTint(GetCachedComponent<Graphic>(UI_DECK_ARROW), !CanEditDeck, LEVEL_UP_DIM_COLOR);
        RefreshDeckOptions();

        RefreshSetFightVisual();
        RefreshFooter();
    }
    /// <summary>
    /// 按角色狀態更新設陣按鈕的文字、價格與底圖。
    /// </summary>
    private void RefreshSetFightVisual()
    {
        // The label is set and fitted before the price, because PlacePriceBeforeLabel measures the
        // label's preferred width after fitting.
        var state = ResolveSetFightState();
        if (_txtSetFightLabel != null)
        {
            _txtSetFightLabel.text = GetSetFightLabel(state, _characterID);
        }
        FitSetFightLabelToOneLine();
        RefreshSetFightPrice(state);

        var image = GetCachedComponent<Image>(UI_BTN_SET_FIGHT);
        var sprite = GetSetFightSprite(state);
        // A null sprite leaves the current image in place.
        if (image != null && sprite != null)
        {
            image.sprite = sprite;
        }
    }
    /// <summary>
    /// 按鈕文字過長時等比縮小字號以放進一行。
    /// 縮小量 = 區域寬度 ÷ 文字完整寬度，並設下限。
    /// </summary>
    private void FitSetFightLabelToOneLine()
    {
        if (_txtSetFightLabel == null || _setFightLabelFontSize <= 0)
        {
            return;
        }

        // Resets to the cached base size first, so repeated calls measure the full width and don't
        // keep shrinking the text.
        _txtSetFightLabel.fontSize = _setFightLabelFontSize;
        var width = _txtSetFightLabel.rectTransform.rect.width;
        var preferred = _txtSetFightLabel.preferredWidth;
        if (width <= 0f || preferred <= width)
        {
            return;
        }

        // Scales the font by the ratio of available width to text width. With a base size of 30, a
        // width of 200 and a preferred width of 300, floor(30 × 200 / 300) gives 20.
        // SET_FIGHT_LABEL_MIN_FONT_SIZE sets the floor.
        var fitted = Mathf.FloorToInt(_setFightLabelFontSize * width / preferred);
        _txtSetFightLabel.fontSize = Mathf.Max(SET_FIGHT_LABEL_MIN_FONT_SIZE, fitted);
    }
    /// <summary>
    /// 待解鎖時在按鈕上顯示價格（圖示＋金額）；其他狀態不顯示。
    /// </summary>
    private void RefreshSetFightPrice(SetFightState state)
    {
        // The store row is looked up only in the Unlock and NotUnlock states. A missing row or an
        // unknown price unit hides the whole price layout.
        var store = state == SetFightState.Unlock || state == SetFightState.NotUnlock
            ? Singleton<StoreTable>.Inst.FindCharacter(_characterID) : null;
        var icon = store == null ? null : GetPriceIcon(store.PRICE_UNIT);
        var hasPrice = icon != null;

        var layout = GetCachedGameObject(UI_LAYOUT_PRICE);
        SetActive(layout, hasPrice);
        if (!hasPrice || layout == null)
        {
            return;
        }

        var iconImage = GetCachedComponent<Image>(UI_IMG_PRICE_ICON);
        if (iconImage != null)
        {
            iconImage.sprite = icon;
        }

        var text = GetCachedComponent<Text>(UI_TXT_PRICE);
        if (text != null)
        {
            // Formats the price with invariant group separators, so 12500 shows as "12,500".
            text.text = store.ITEM_PRICE.ToString("N0", CultureInfo.InvariantCulture);
        }

        var layoutRect = layout.transform as RectTransform;
        if (text != null)
        {
            // Rebuilds the text and then the layout, so the layout's preferred width includes the
            // new price text before it is positioned.
            LayoutRebuilder.ForceRebuildLayoutImmediate(text.rectTransform);
        }
        LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRect);
        PlacePriceBeforeLabel(layoutRect);
    }
    /// <summary>
    /// 把價格放到文字左側：價格右緣停在文字實際左緣往左 SET_FIGHT_PRICE_GAP 處，垂直與文字中線對齊。
    /// </summary>
    private void PlacePriceBeforeLabel(RectTransform layout)
    {
        if (_txtSetFightLabel == null || layout == null)
        {
            return;
        }

        var labelRect = _txtSetFightLabel.rectTransform;
        // Treats the rendered text as ending at the label rect's right edge, so its left edge is
        // xMax minus the preferred width. For example, a label at x = 0 with xMax 100 and a
        // preferred width of 120 gives textLeft = -20. A price 60 wide is then centered at -20 −
        // gap − 30, which puts its right edge at the gap when the layout's pivot is centered.
        var textLeft = labelRect.localPosition.x + labelRect.rect.xMax - _txtSetFightLabel.preferredWidth;
        var priceWidth = LayoutUtility.GetPreferredWidth(layout);
        var textCenterY = labelRect.localPosition.y + labelRect.rect.center.y;
        layout.localPosition = new Vector3(
            textLeft - SET_FIGHT_PRICE_GAP - priceWidth * 0.5f, textCenterY, 0f);
    }
    /// <summary>
    /// 價格單位（PRICE_UNIT）的圖示：鑽石或金幣；其他單位不顯示。
    /// </summary>
    private static Sprite GetPriceIcon(string priceUnit)
    {
        // Only these two unit strings map to icons; any other unit returns null, and no price is
        // shown.
        switch (priceUnit)
        {
            case "鑽石":
                return Singleton<ResourceService>.Inst.GetItem(ITEM_ICON_DIAMOND);
            case "金幣":
                return Singleton<ResourceService>.Inst.GetItem(ITEM_ICON_GOLD);
            default:
                return null;
        }
    }
    /// <summary>
    /// 依按鈕狀態取得設陣按鈕底圖。
    /// </summary>
    private Sprite GetSetFightSprite(SetFightState state)
    {
        // Choose is the fallback sprite, used for every state not listed, including Unlock.
        switch (state)
        {
            case SetFightState.Drill:
                return _spriteSetFightDrill;
            case SetFightState.InBattle:
                return _spriteSetFightInBattle;
            case SetFightState.Get:
                return _spriteSetFightGet;
            case SetFightState.NotUnlock:
                return _spriteSetFightNotUnlock;
            default:
                return _spriteSetFightChoose;
        }
    }
}
