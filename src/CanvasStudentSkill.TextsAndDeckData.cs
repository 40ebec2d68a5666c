/*
 * Fills the skill screen's text and deck data for one character: localized static labels, the stat
 * rows for a selected skill (attack or heal value, cast time, flight or duration, interruption and
 * anti-break), each with a delta toward the next level, and colored rarity and type chips. Deck
 * reads go through GetDeckSkillList, which prefers the unsaved _pendingDeckList over stored remark
 * data. WriteDeckSlot edits only that pending copy until SaveDeck or MarkCurrentDeckAsUsing writes
 * through CharacterRemarkTool, with separate stores for trial and normal mode. The pool region
 * builds and sorts the character's skill list and checks gold and shard costs for level-ups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Singleton;

public partial class CanvasStudentSkill : BaseUIController,
    Utility.Event.IEventListener<StudentSkillEvent>,
    Utility.Event.IEventListener<LobbyCharacterEvent>,
    Utility.Event.IEventListener<LobbyEvent>,
    Utility.Event.IEventListener<BackEvent>,
    Utility.Event.IEventListener<StoreEvent>,
    Utility.Event.IEventListener<BaseService.BaseServiceEvent>
{
    #region TextWriter

    /// <summary>
    /// Writes to a cached Text by node name; a missing node is skipped silently, and a null value
    /// is shown as an empty string.
    /// </summary>
    private void SetText(string nodeName, string value)
    {
        var text = GetCachedComponent<Text>(nodeName);
        if (text != null)
            text.text = value ?? string.Empty;
    }

    /// <summary>
    /// STATIC_TEXTS entries show the raw localized string, while NEW_STATIC_TEXTS entries go
    /// through Loc and fall back to their own text when the key has no translation.
    /// </summary>
    private void ApplyStaticTexts()
    {
        foreach (var item in STATIC_TEXTS)
            SetText(item.nodeName, LocalizationMGR.Inst.GetLocalizedString(item.key));

        foreach (var item in NEW_STATIC_TEXTS)
            SetText(item.nodeName, Loc(item.key, item.fallback));
    }

    /// <summary>
    /// Returns the fallback whenever localization yields null or an empty string, so a missing key
    /// never leaves a blank label.
    /// </summary>
    private static string Loc(string key, string fallback)
    {
        string value = LocalizationMGR.Inst.GetLocalizedString(key);
        return !string.IsNullOrEmpty(value) ? value : fallback;
    }

    /// <summary>
    /// Turns table values into display units and feeds the four stat rows and the long description.
    /// Attack and healing come from the character's level row divided by 100, so ATTACK 12345
    /// becomes 123.45. BuildSkillTipText repeats the same derivations on its own, so any change
    /// here must be mirrored there.
    /// </summary>
    private void RefreshDetailStats(int skillID, int displayLevel,
        SkillClass now, SkillClass next)
    {
        CharacterLevelClass levelData = GetCharacterLevelData();
        float atk = (levelData?.ATTACK ?? 0) / 100f;
        float hp = (levelData?.HEALING ?? 0) / 100f;

        float baseValue = now.BASE_VALUE / BASE_VALUE_SCALE;
        float castTime = now.CAST_TIME / MS_TO_SECOND;
        float flightTime = now.FLIGHT_DURATION / MS_TO_SECOND;
        float channelingCast = 0f;
        bool isPositiveChanneling = true;
        var ch = now.CHANNELING_SKILL;
        int channelingCount = ch?.Count ?? 0;
        // Overtime buff and value skill types keep their normal flight and cast times even when
        // they have channeling entries.
        bool isTimedSupport = now.SKILL_TYPE == (int)Const.E_SKILL_TYPE.BUFF_OVERTIME || now.SKILL_TYPE == (int)Const.E_SKILL_TYPE.VALUE_OVERTIME;
        if (channelingCount > 0 && !isTimedSupport)
        {
            isPositiveChanneling = false;
            // For channeled skills, flight time becomes the span between the first entry's [1] and
            // [2] fields, and the extra cast time is the last entry's [1] field, both converted
            // from milliseconds.
            flightTime = (ch[0][2] - ch[0][1]) / MS_TO_SECOND;
            channelingCast = ch[channelingCount - 1][1] / MS_TO_SECOND;
        }

        RefreshAtkStat(now, next, atk, hp, baseValue, channelingCount, isPositiveChanneling);
        RefreshCastStat(now, next, castTime, channelingCast, channelingCount);
        RefreshHitStat(now, next, flightTime, channelingCount);
        RefreshBreakStats(now, next);

        // The description is built for the displayed level and the current stats only; the next
        // level's stats do not affect it.
        LegacyTextWrap.SetText(GetCachedComponent<Text>(UI_TXT_DESCRIPTION),
            BuildSkillTipText(skillID, displayLevel, now, atk, hp));
    }

    /// <summary>
    /// Recomputes base value, cast, flight and channeling figures the same way RefreshDetailStats
    /// does, then fills the long tip template for this skill and level. Null energy fluctuation
    /// lists are replaced with empty lists before conversion.
    /// </summary>
    private static string BuildSkillTipText(int skillID, int level, SkillClass skill,
        float atk, float hp)
    {
        float baseValue = skill.BASE_VALUE / BASE_VALUE_SCALE;
        float castTime = skill.CAST_TIME / MS_TO_SECOND;
        float flightTime = skill.FLIGHT_DURATION / MS_TO_SECOND;
        float channelingCast = 0f;
        var ch = skill.CHANNELING_SKILL;
        int channelingCount = ch?.Count ?? 0;
        bool isTimedSupport = skill.SKILL_TYPE == (int)Const.E_SKILL_TYPE.BUFF_OVERTIME || skill.SKILL_TYPE == (int)Const.E_SKILL_TYPE.VALUE_OVERTIME;
        if (channelingCount > 0 && !isTimedSupport)
        {
            flightTime = (ch[0][2] - ch[0][1]) / MS_TO_SECOND;
            channelingCast = ch[channelingCount - 1][1] / MS_TO_SECOND;
        }
        return SkillTipConverter.Convert(
            Singleton<SkillTipTable>.Inst.FindLongTip(skillID, level),
            baseValue, atk, hp, castTime, channelingCast, flightTime,
            channelingCount,
            skill.ENEMY_ENERGY_FLUCTUATIONS ?? new List<int>(),
            skill.SELF_ENERGY_FLUCTUATIONS ?? new List<int>());
    }

    /// <summary>
    /// Picks the row title from the skill type and shows floor(source × base value). The source is
    /// attack for attack skills and healing for all others. For example, attack 123.45 and base
    /// value 1.5 give floor(185.175) = 185.
    /// </summary>
    private void RefreshAtkStat(SkillClass now, SkillClass next, float atk, float hp,
        float baseValue, int channelingCount, bool isPositive)
    {
        SetText(UI_STAT_TITLE_ATK, LocalizationMGR.Inst.GetLocalizedString(GetAtkTitleKey(now.SKILL_TYPE)));

        // Any skill whose SPECIAL_EFFECT list contains 7 shows ∞ and skips the numeric value and
        // delta.
        if (now.SPECIAL_EFFECT != null && now.SPECIAL_EFFECT.Contains(7))
        {
            SetText(UI_STAT_ATK, "∞");
            return;
        }

        float source = now.SKILL_TYPE == SkillType.Attack ? atk : hp;
        float current = Mathf.Floor(source * baseValue);
        // Because isPositive is false only for channeled skills outside the two overtime types,
        // this is true exactly when a channeled, non-overtime skill is shown.
        bool isMultiHit = !isPositive && now.SKILL_TYPE != (int)Const.E_SKILL_TYPE.BUFF_OVERTIME && now.SKILL_TYPE != (int)Const.E_SKILL_TYPE.VALUE_OVERTIME;
        string currentText = current.ToString("0");
        float deltaValue = 0f;
        if (next != null)
        {
            // The delta is measured against the next level's floored value. If the next level
            // gives 200 and this one 185, the delta is 15; with no next level it stays 0.
            deltaValue = Mathf.Floor(source * (next.BASE_VALUE / BASE_VALUE_SCALE)) - current;
        }

        if (isMultiHit)
        {
            // Multi-hit text always shows the hit count: with a positive delta it uses
            // MULTI_HIT_DELTA_FORMAT (value, delta, count), otherwise plain text such as "185x3".
            currentText = deltaValue > 0
                ? string.Format(MULTI_HIT_DELTA_FORMAT, currentText, deltaValue.ToString("0"), channelingCount)
                : currentText + "x" + channelingCount.ToString();
            SetText(UI_STAT_ATK, currentText);
        }
        else
        {
            // Single-hit values only show gains; a lower next-level value shows no delta.
            SetText(UI_STAT_ATK, WithDelta(currentText, deltaValue, "0", false));
        }
    }

    /// <summary>
    /// Shows the cast time with four cases: cast plus channeling time, channeling time only, cast
    /// time only, or the localized instant-cast text when both are zero.
    /// </summary>
    private void RefreshCastStat(SkillClass now, SkillClass next,
        float castTime, float channelingCast, int channelingCount)
    {
        SetText(UI_STAT_TITLE_CAST, LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_TITLE_CAST));

        string valueText;
        if (castTime != 0f && channelingCast > 0f)
            valueText = FormatSeconds(castTime) + " + " + FormatSeconds(channelingCast);
        else if (castTime == 0f && channelingCast > 0f)
            valueText = FormatSeconds(channelingCast);
        else if (castTime != 0f)
            valueText = FormatSeconds(castTime);
        else
            valueText = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_INSTANT_CAST);

        float deltaTime = 0f;
        if (next != null)
        {
            deltaTime = next.CAST_TIME / MS_TO_SECOND - now.CAST_TIME / MS_TO_SECOND;
            // When both levels have the same number of channeling entries, the delta uses the last
            // entry's [1] field instead of CAST_TIME. Requiring equal counts keeps the index valid
            // in next's list.
            if (channelingCount > 0 && next.CHANNELING_SKILL != null
                                    && next.CHANNELING_SKILL.Count == channelingCount)
            {
                deltaTime = (next.CHANNELING_SKILL[channelingCount - 1][1]
                             - now.CHANNELING_SKILL[channelingCount - 1][1]) / MS_TO_SECOND;
            }
        }
        SetText(UI_STAT_CAST, WithDelta(valueText, deltaTime, SECOND_NUMBER_FORMAT, true));
    }

    /// <summary>
    /// Depending on the check below, this either hands the row to RefreshDurationStat or shows
    /// flight time under the flight title.
    /// </summary>
    private void RefreshHitStat(SkillClass now, SkillClass next,
        float flightTime, int channelingCount)
    {
        if (now.SKILL_TYPE != MAX_SKILL_LEVEL)
        {
            RefreshDurationStat(now, next);
            return;
        }

        SetText(UI_STAT_TITLE_HIT, LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_TITLE_FLIGHT));

        string valueText = flightTime != 0f
            ? FormatSeconds(flightTime)
            : LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_INSTANT_HIT);

        float deltaTime = 0f;
        if (next != null)
        {
            deltaTime = next.FLIGHT_DURATION / MS_TO_SECOND - now.FLIGHT_DURATION / MS_TO_SECOND;
            // With channeling on both levels, the delta compares the first entries' [1] fields
            // rather than FLIGHT_DURATION.
            if (channelingCount > 0 && next.CHANNELING_SKILL != null && next.CHANNELING_SKILL.Count > 0)
            {
                deltaTime = (next.CHANNELING_SKILL[0][1] - now.CHANNELING_SKILL[0][1]) / MS_TO_SECOND;
            }
        }
        SetText(UI_STAT_HIT, WithDelta(valueText, deltaTime, SECOND_NUMBER_FORMAT, true));
    }

    /// <summary>
    /// Uses SkillInfoView.GetDurationSeconds for both levels; a zero duration shows a dash, and the
    /// delta allows negative values.
    /// </summary>
    private void RefreshDurationStat(SkillClass now, SkillClass next)
    {
        SetText(UI_STAT_TITLE_HIT, Loc(LOC_KEY_TITLE_DURATION, DURATION_FALLBACK));

        float duration = SkillInfoView.GetDurationSeconds(now);
        string valueText = duration != 0f ? FormatSeconds(duration) : "—";
        float deltaSeconds = next == null ? 0f : SkillInfoView.GetDurationSeconds(next) - duration;

        SetText(UI_STAT_HIT, WithDelta(valueText, deltaSeconds, SECOND_NUMBER_FORMAT, true));
    }

    private void RefreshBreakStats(SkillClass now, SkillClass next)
    {
        SetText(UI_STAT_TITLE_BREAK, LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_TITLE_INTERRUPT));
        SetText(UI_STAT_TITLE_ANTI_BREAK, LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_TITLE_ANTI_BREAK));

        // Interruption and anti-break are stored scaled by 100 and floored for display, so 1250
        // shows as 12.
        float interruptValue = Mathf.Floor(now.INTERRUPTION_VALUE / 100f);
        float deltaInterrupt = next == null
            ? 0f
            : Mathf.Floor(next.INTERRUPTION_VALUE / 100f) - interruptValue;
        SetText(UI_STAT_BREAK, WithDelta(interruptValue.ToString("0"), deltaInterrupt, "0", false));

        float antiBreakValue = Mathf.Floor(now.ANTI_BREAK_VALUE / 100f);
        // At or above ANTI_BREAK_MAX_DISPLAY the row shows ∞ and no delta.
        if (antiBreakValue >= ANTI_BREAK_MAX_DISPLAY)
        {
            SetText(UI_STAT_ANTI_BREAK, "∞");
            return;
        }

        float deltaAntiBreak = next == null
            ? 0f
            : Mathf.Floor(next.ANTI_BREAK_VALUE / 100f) - antiBreakValue;
        SetText(UI_STAT_ANTI_BREAK, WithDelta(antiBreakValue.ToString("0"), deltaAntiBreak, "0", false));
    }

    /// <summary>
    /// A positive delta is always added through DELTA_FORMAT. A negative delta is added through
    /// DELTA_SIGNED_FORMAT only when allowNegative is set. A zero delta returns the value
    /// unchanged. Invariant culture keeps '.' as the decimal separator in every locale.
    /// </summary>
    private static string WithDelta(string value, float delta, string numberFormat, bool allowNegative)
    {
        if (delta > 0f)
            return string.Format(DELTA_FORMAT, value, delta.ToString(numberFormat, CultureInfo.InvariantCulture));
        if (allowNegative && delta < 0f)
            return string.Format(DELTA_SIGNED_FORMAT, value, delta.ToString(numberFormat, CultureInfo.InvariantCulture));
        return value;
    }

    /// <summary>
    /// Formats with invariant culture so second values do not switch to a comma decimal separator
    /// under some system locales.
    /// </summary>
    private static string FormatSeconds(float seconds)
    {
        return string.Format(CultureInfo.InvariantCulture, SECOND_FORMAT, seconds);
    }

    /// <summary>
    /// Types 20 and 24 share the heal title, and any unlisted type falls back to the attack title.
    /// </summary>
    private static string GetAtkTitleKey(int skillType)
    {
        switch (skillType)
        {
            case 10: return LOC_KEY_TITLE_ATTACK;
            case 20:
            case 24: return LOC_KEY_TITLE_HEAL;
            case 21: return LOC_KEY_TITLE_SHIELD;
            case 22: return LOC_KEY_TITLE_RAISE_SHIELD;
            case 23: return LOC_KEY_TITLE_STAND_SHIELD;
            default: return LOC_KEY_TITLE_ATTACK;
        }
    }

    /// <summary>
    /// A level of zero or less is looked up as level 1, so a character with no level data still
    /// gets a row if the table has one.
    /// </summary>
    private CharacterLevelClass GetCharacterLevelData()
    {
        int level = GetCharacterLevel(_characterID);
        return Singleton<CharacterLevelTable>.Inst.FindDataByID(_characterID, level > 0 ? level : 1);
    }

    /// <summary>
    /// Only the hue is taken from the hex color; saturation and value come from fixed constants, so
    /// the background and label share one hue at set strengths. An unparsable hex leaves both
    /// colors unchanged.
    /// </summary>
    private void ApplyChipColor(string bgNodeName, string labelNodeName, string hueHex)
    {
        if (!ColorUtility.TryParseHtmlString(hueHex, out Color reference))
            return;

        Color.RGBToHSV(reference, out float h, out float _, out _);

        Image bgImg = GetCachedComponent<Image>(bgNodeName);
        if (bgImg != null)
            bgImg.color = Color.HSVToRGB(h, CHIP_BG_SATURATION, CHIP_BG_VALUE);

        Text labelTxt = GetCachedComponent<Text>(labelNodeName);
        if (labelTxt != null)
            labelTxt.color = Color.HSVToRGB(h, CHIP_LABEL_SATURATION, CHIP_LABEL_VALUE);
    }

    /// <summary>
    /// Ranks other than SSR and SR get the fixed light color.
    /// </summary>
    private static string GetRarityHex(string rarity)
    {
        switch (rarity)
        {
            case RARITY_SSR: return CHIP_HEX_RARITY_SSR;
            case RARITY_SR: return CHIP_HEX_RARITY_SR;
            default: return "#bbedff";
        }
    }

    /// <summary>21/22/23 屬護盾類。</summary>
    private static bool IsShieldTypeSkill(int skillType)
    {
        return skillType == 21
            || skillType == 22
            || skillType == 23;
    }

    /// <summary>
    /// Like GetAtkTitleKey, types 20 and 24 share the heal color and unlisted types use the attack
    /// color.
    /// </summary>
    private static string GetSkillTypeHex(int skillType)
    {
        switch (skillType)
        {
            case 10: return CHIP_HEX_TYPE_ATTACK;
            case 20:
            case 24: return CHIP_HEX_TYPE_HEAL;
            case 21: return CHIP_HEX_TYPE_SHIELD;
            case 22: return "#bbedff";
            case 23: return CHIP_HEX_TYPE_STAND;
            default: return CHIP_HEX_TYPE_ATTACK;
        }
    }

    /// <summary>
    /// Any rarity other than SSR or SR is shown with the R label.
    /// </summary>
    private static string ToRarityText(string rarity)
    {
        switch (rarity)
        {
            case RARITY_SSR: return LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_RARITY_SSR);
            case RARITY_SR: return LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_RARITY_SR);
            default: return LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_RARITY_R);
        }
    }

    /// <summary>
    /// Type 10 has no case here and, like any unknown type, gets the attack label through the
    /// default branch.
    /// </summary>
    private static string ToSkillTypeText(int skillType)
    {
        switch (skillType)
        {
            case 20:
            case 24: return LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_TYPE_HEAL);
            case 21: return LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_TYPE_SHIELD);
            case 22: return LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_TYPE_RAISE);
            case 23: return LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_TYPE_STAND);
            default: return LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_TYPE_ATTACK);
        }
    }

    /// <summary>
    /// Shown only for an unlocked selected skill that is still below MAX_SKILL_LEVEL.
    /// </summary>
    private bool ShouldShowMaxPreviewButton()
    {
        SkillEntry entry = GetSelectedEntry();
        if (entry == null)
            return false;
        return entry.IsUnlocked && entry.Level < MAX_SKILL_LEVEL;
    }

    private void SetSlotSourceHighlight(int rank, int slotIndex, bool value)
    {
        if (_deckCells.TryGetValue(ToFlatSlotIndex(rank, slotIndex), out SkillCellActor cell) && cell != null)
            cell.SetSourceHighlight(value);
    }

    /// <summary>
    /// Ranks are 1 to 4 and index RANK_SLOT_COUNT at rank − 1; out-of-range ranks are ignored. Each
    /// cell also receives its slot index within the rank.
    /// </summary>
    private void SetRankSlotsGlow(int rank, bool value)
    {
        if (rank < 1 || rank > 4)
            return;

        for (int i = 0; i < RANK_SLOT_COUNT[rank - 1]; i++)
        {
            if (_deckCells.TryGetValue(ToFlatSlotIndex(rank, i), out SkillCellActor cell) && cell != null)
                cell.SetReplaceGlow(value, i);
        }
    }

    private void SetLevelUpButtonDim(bool value)
    {
        Image image = GetCachedComponent<Image>(UI_BTN_LEVEL_UP);
        if (image != null)
            image.color = value ? LEVEL_UP_DIM_COLOR : Color.white;
    }

    /// <summary>
    /// Lookup order: the entry whose Index equals _currentDeck, then, unless the deck was chosen
    /// explicitly, the first entry marked isUsing, then the first entry. Trial mode reads
    /// TrySkillDatas instead of SkillDatas.
    /// </summary>
    private RemarkShortCutData GetCurrentDeckData()
    {
        RemarkCharacterGetClass remark = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(_characterID);
        if (remark == null)
            return null;

        List<RemarkShortCutData> skillDatas = _isTrialMode ? remark.TrySkillDatas : remark.SkillDatas;
        if (skillDatas == null || skillDatas.Count == 0)
            return null;

        for (int i = 0; i < skillDatas.Count; i++)
        {
            if (skillDatas[i] != null && skillDatas[i].Index == _currentDeck)
                return skillDatas[i];
        }

        // An explicitly chosen deck that has no stored entry returns null, so callers fall back to
        // defaults instead of showing another deck.
        if (_isDeckExplicit)
            return null;

        for (int i = 0; i < skillDatas.Count; i++)
        {
            if (skillDatas[i] != null && skillDatas[i].isUsing)
                return skillDatas[i];
        }

        return skillDatas[0];
    }

    /// <summary>
    /// Returns the isUsing deck's index, or the first entry's, clamped to the available groups. For
    /// example, index 7 with 3 groups gives 2. No data gives 0.
    /// </summary>
    private int ResolveCurrentDeckIndex()
    {
        RemarkCharacterGetClass remark = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(_characterID);
        var skillDatas = _isTrialMode ? remark?.TrySkillDatas : remark?.SkillDatas;
        if (skillDatas == null || skillDatas.Count == 0)
            return 0;

        for (int i = 0; i < skillDatas.Count; i++)
        {
            if (skillDatas[i] != null && skillDatas[i].isUsing)
                return ClampDeckIndex(skillDatas[i].Index);
        }

        return skillDatas[0] != null ? ClampDeckIndex(skillDatas[0].Index) : 0;
    }

    private int ClampDeckIndex(int index)
    {
        return Mathf.Clamp(index, 0, CurrentDeckGroupCount - 1);
    }

    private void RefreshDeckLabel()
    {
        Text label = GetCachedComponent<Text>(UI_DECK_SELECT_LABEL);
        if (label != null)
            label.text = GetDeckDisplayName(_currentDeck);
    }

    /// <summary>
    /// Adds up the slot counts of all earlier ranks. With 2 and 3 slots in ranks 1 and 2, rank 2
    /// slot 1 maps to 2 + 1 = 3. Ranks past the table stop adding.
    /// </summary>
    private static int ToFlatSlotIndex(int rank, int slotIndex)
    {
        int flat = 0;
        for (int r = 0; r < rank - 1 && r < RANK_SLOT_COUNT.Length; r++)
            flat += RANK_SLOT_COUNT[r];
        return flat + slotIndex;
    }

    /// <summary>
    /// Pending edits win and are returned as a copy, so callers can change the result without
    /// touching _pendingDeckList.
    /// </summary>
    private List<int> GetDeckSkillList()
    {
        int totalSlots = 0;
        for (int i = 0; i < RANK_SLOT_COUNT.Length; i++) totalSlots += RANK_SLOT_COUNT[i];

        if (_pendingDeckList != null)
            return new List<int>(_pendingDeckList);

        var list = new List<int>(totalSlots);
        RemarkShortCutData entry = GetCurrentDeckData();
        if (entry?.SkillList != null)
            list.AddRange(entry.SkillList);

        // An all-empty stored deck is replaced by the character's default trial deck in trial
        // mode, or by the default deck in default-deck preview.
        if (_isTrialMode && IsEmptyDeck(list))
        {
            list.Clear();
            list.AddRange(Singleton<NewCharacterTool>.Inst.GetDefaultTryDeckSkills(_characterID, _currentDeck));
        }
        else if (IsDefaultDeckPreview && IsEmptyDeck(list))
        {
            list.Clear();
            list.AddRange(Singleton<NewCharacterTool>.Inst.GetDefaultDeckSkills(_characterID));
        }

        while (list.Count < totalSlots) list.Add(0);
        return list;
    }

    /// <summary>
    /// A null list, or one with no positive skill ID, counts as empty.
    /// </summary>
    private static bool IsEmptyDeck(List<int> list)
    {
        if (list == null)
            return true;

        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] > 0)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the first free slot index within the rank, not the flat index. It returns −1 for an
    /// invalid rank or a full rank, and an ID of 0 or below counts as free.
    /// </summary>
    private int FindEmptySlotIndex(int rank)
    {
        if (rank < 1 || rank > 4)
            return -1;

        List<int> deck = GetDeckSkillList();
        int scanLen = RANK_SLOT_COUNT[rank - 1];
        for (int i = 0; i < scanLen; i++)
        {
            int flat = ToFlatSlotIndex(rank, i);
            if (deck[flat] <= 0)
                return i;
        }
        return -1;
    }

    /// <summary>把 skillID 寫到指定 (rank, slotIndex)；若該 skill 在其他位置重複，先清掉舊位置。</summary>
    private void WriteDeckSlot(int rank, int slotIndex, int skillID)
    {
        // Works on a copy from GetDeckSkillList; if the target index is out of range, the cleared
        // copy is dropped and the pending list stays unchanged.
        List<int> list = GetDeckSkillList();

        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == skillID)
                list[i] = 0;
        }

        int flat = ToFlatSlotIndex(rank, slotIndex);
        if (flat < 0 || flat >= list.Count)
            return;

        list[flat] = skillID;
        // The edit is held only in memory until SaveDeck writes it.
        _pendingDeckList = list;
    }

    /// <summary>
    /// Does nothing without pending edits or edit rights, and writes to the trial or normal store
    /// to match the mode.
    /// </summary>
    private void SaveDeck()
    {
        if (_pendingDeckList == null)
            return;
        if (!CanEditDeck)
            return;

        ResolveDeckNameForSave(out string name, out int nameCode);

        if (_isTrialMode)
            Singleton<CharacterRemarkTool>.Inst.SaveTrySkill(_characterID, _pendingDeckList, _currentDeck, name, nameCode, true);
        else
            Singleton<CharacterRemarkTool>.Inst.SaveSkill(_characterID, _pendingDeckList, _currentDeck, name, nameCode, true);
    }

    /// <summary>
    /// Keeps the stored name and code when the matching deck has either a code other than −1 or a
    /// non-empty name. Otherwise the name is empty and the code is −1 in trial mode, or
    /// _currentDeck + 5 in normal mode, so deck 2 gets 7.
    /// </summary>
    private void ResolveDeckNameForSave(out string groupName, out int nameCode)
    {
        RemarkCharacterGetClass remark = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(_characterID);
        var skillDatas = _isTrialMode ? remark?.TrySkillDatas : remark?.SkillDatas;
        if (skillDatas != null)
        {
            for (int i = 0; i < skillDatas.Count; i++)
            {
                if (skillDatas[i] == null || skillDatas[i].Index != _currentDeck)
                    continue;

                if (skillDatas[i].NameCode != -1 || !string.IsNullOrEmpty(skillDatas[i].Name))
                {
                    groupName = skillDatas[i].Name ?? string.Empty;
                    nameCode = skillDatas[i].NameCode;
                    return;
                }
                break;
            }
        }

        groupName = string.Empty;
        nameCode = _isTrialMode ? -1 : _currentDeck + 5;
    }

    /// <summary>
    /// Writes the current deck back with the same name rules, putting in the default skills when
    /// the deck is empty, so a deck with no stored skills is saved with defaults.
    /// </summary>
    private void MarkCurrentDeckAsUsing()
    {
        if (!CanEditDeck)
            return;

        ResolveDeckNameForSave(out string name, out int nameCode);
        List<int> deck = GetDeckSkillList();
        if (IsEmptyDeck(deck))
        {
            deck = _isTrialMode
                ? Singleton<NewCharacterTool>.Inst.GetDefaultTryDeckSkills(_characterID, _currentDeck)
                : Singleton<NewCharacterTool>.Inst.GetDefaultDeckSkills(_characterID);
        }

        if (_isTrialMode)
            Singleton<CharacterRemarkTool>.Inst.SaveTrySkill(_characterID, deck, _currentDeck, name, nameCode, true);
        else
            Singleton<CharacterRemarkTool>.Inst.SaveSkill(_characterID, deck, _currentDeck, name, nameCode, true);
    }

    /// <summary>
    /// The Conditional attributes remove calls to this method from builds where neither
    /// UNITY_EDITOR nor DEVELOPMENT_BUILD is defined.
    /// </summary>
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
    private void LogDeck(string stage, List<int> list)
    {
        if (list != null)
            string.Join(",", list);

        RemarkCharacterGetClass remark = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(_characterID);
        var skillDatas = _isTrialMode ? remark?.TrySkillDatas : remark?.SkillDatas;
        if (skillDatas != null)
        {
            string.Join(" | ", skillDatas.ConvertAll(d => d != null
                ? $"Index={d.Index} isUsing={d.isUsing} skills={(d.SkillList == null ? "null" : string.Join(",", d.SkillList))}"
                : "null"));
        }
    }

    /// <summary>
    /// Reads through GetDeckSkillList, so unsaved pending edits count as equipped.
    /// </summary>
    private bool IsEquipped(int skillID)
    {
        List<int> deck = GetDeckSkillList();
        for (int i = 0; i < deck.Count; i++)
        {
            if (deck[i] == skillID)
                return true;
        }
        return false;
    }

    #endregion

    #region Pool

    /// <summary>
    /// Rebuilds _skillPool from the skill table, keeping only the first row per SKILL_ID and taking
    /// level and unlock state from cached owned skills.
    /// </summary>
    private void BuildSkillPool()
    {
        _skillPool.Clear();

        List<SkillClass> rows = Singleton<SkillTable>.Inst.FindDataByCharacter(_characterID);
        if (rows == null)
            return;

        SkillsObj skillObj = Singleton<CacheData>.Inst.GetSkillObj(_characterID);
        bool hasGame = skillObj?.Datas != null;

        // For a character the player does not own, outside trial mode, skills are shown at max
        // level but stay locked.
        bool previewAllForCollection = !_isTrialMode && !IsCharacterOwned(_characterID);

        var seen = new HashSet<int>();
        for (int i = 0; i < rows.Count; i++)
        {
            SkillClass s = rows[i];
            if (s == null || !seen.Add(s.SKILL_ID))
                continue;

            int level = 0;
            bool unlocked = false;
            if (hasGame)
            {
                foreach (SkillsInfo owned in skillObj.Datas)
                {
                    if (owned != null && owned.ID == s.SKILL_ID) { level = owned.Level; unlocked = true; break; }
                }
            }
            // Trial mode unlocks every skill at MAX_SKILL_LEVEL, overriding owned data.
            if (_isTrialMode)
            {
                unlocked = true;
                level = MAX_SKILL_LEVEL;
            }
            else if (previewAllForCollection)
            {
                level = MAX_SKILL_LEVEL;
            }

            // Locked skills outside preview show level 1, whatever was read earlier.
            _skillPool.Add(new SkillEntry
            {
                SkillID = s.SKILL_ID,
                Rank = s.SKILL_RANK,
                Level = (unlocked || previewAllForCollection) ? level : 1,
                IsUnlocked = unlocked,
                Rarity = s.RARITY,
            });
        }

        // Sort order: unlocked and unequipped first, then equipped, then locked, with ties ordered
        // by skill ID.
        _skillPool.Sort((a, b) =>
        {
            int rankA = GetPoolSortGroup(a);
            int rankB = GetPoolSortGroup(b);
            return rankA != rankB ? rankA.CompareTo(rankB) : a.SkillID.CompareTo(b.SkillID);
        });
    }

    private int GetPoolSortGroup(SkillEntry entry)
    {
        if (!entry.IsUnlocked)
            return 2;
        if (!IsEquipped(entry.SkillID))
            return 0;
        return 1;
    }

    /// <summary>
    /// The cost to go up from the given level, looked up by rarity, rank and level; a missing row
    /// counts as free (0).
    /// </summary>
    private int GetUpgradeGoldCost(SkillEntry entry, int level)
    {
        SkillUpLevelData rarityCost = Singleton<SkillUpLevelTable>.Inst.FindDataByID(entry.Rarity, entry.Rank, level);
        return rarityCost?.GOLD ?? 0;
    }

    private int GetUpgradeShardCost(SkillEntry entry, int level)
    {
        SkillUpLevelData rarityCost = Singleton<SkillUpLevelTable>.Inst.FindDataByID(entry.Rarity, entry.Rank, level);
        return rarityCost?.SKILL_CURRENCY ?? 0;
    }

    private long GetOwnedGold()
    {
        return Singleton<ItemTool>.Inst.GetItem("GoldCoin", "0");
    }

    /// <summary>
    /// Shards are stored per skill and character under the key "skillID-characterID", such as
    /// "301-12" for skill 301 on character 12. Negative counts are clamped to 0.
    /// </summary>
    private long GetOwnedShard(int skillID)
    {
        return Math.Max(0L, Singleton<ItemTool>.Inst.GetItem("SkillCurrency", skillID + "-" + _characterID));
    }

    /// <summary>
    /// Returns false only when shards are the shortage; a gold-only shortage still passes.
    /// </summary>
    private bool HasEnoughShard(SkillEntry entry)
    {
        return GetLevelUpShortage(entry, GetPendingLevelUpCount(entry.SkillID)) != LevelUpShortage.Shard;
    }

    /// <summary>
    /// Deducts the costs of the pending level-ups from what the player owns, then checks whether
    /// the next step is affordable. Shards are checked first, so Shard is returned when both run
    /// short. For example, 1000 gold with two pending 300-gold steps leaves 400, enough for a third
    /// 300 step.
    /// </summary>
    private LevelUpShortage GetLevelUpShortage(SkillEntry entry, int pending)
    {
        long goldLeft = GetOwnedGold();
        long shardLeft = GetOwnedShard(entry.SkillID);
        int startLevel = entry.Level;
        int targetLevel = entry.Level + pending;

        for (int level = startLevel; level < targetLevel; level++)
        {
            goldLeft -= GetUpgradeGoldCost(entry, level);
            shardLeft -= GetUpgradeShardCost(entry, level);
        }

        if (shardLeft < GetUpgradeShardCost(entry, targetLevel))
            return LevelUpShortage.Shard;
        if (goldLeft < GetUpgradeGoldCost(entry, targetLevel))
            return LevelUpShortage.Gold;
        return LevelUpShortage.None;
    }

    /// <summary>
    /// Counts how many levels in a row can be bought, up to MAX_SKILL_LEVEL, stopping at the first
    /// unaffordable step. With 1000 gold and costs 300, 300 and 500, the count is 2, since 400
    /// remains for the 500 step. No selection or a locked skill gives 0.
    /// </summary>
    private void RecalculateAffordableCount()
    {
        _affordableCount = 0;
        SkillEntry entry = GetSelectedEntry();
        if (entry == null || !entry.IsUnlocked)
            return;

        long goldLeft = GetOwnedGold();
        long shardLeft = GetOwnedShard(entry.SkillID);
        for (int level = entry.Level; level < MAX_SKILL_LEVEL; level++)
        {
            long costGold = GetUpgradeGoldCost(entry, level);
            long costShard = GetUpgradeShardCost(entry, level);
            if (goldLeft < costGold || shardLeft < costShard)
                break;
            goldLeft -= costGold;
            shardLeft -= costShard;
            _affordableCount++;
        }
    }

    /// <summary>
    /// Sends a single-skill level-up request with Crystal set to 0.
    /// </summary>
    private void SendSkillLevelUp(int skillID)
    {
        long crystal = 0;
        var items = new List<CharacterSkillLevelUpItem>
        {
            new CharacterSkillLevelUpItem { SkillID = skillID, Crystal = crystal },
        };
        Singleton<ClientSend>.Inst.CharacterSkillLevelUp(_characterID, items, false, string.Empty);
    }

    /// <summary>
    /// Falls back to FALLBACK_SHARD_NOT_ENOUGH when localization returns nothing, so the tip is
    /// never blank.
    /// </summary>
    private void ShowShardNotEnoughTip()
    {
        string message = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_SHARD_NOT_ENOUGH);
        TipEvent.Trigger(TipEventType.Fade,
            string.IsNullOrEmpty(message) ? FALLBACK_SHARD_NOT_ENOUGH : message);
    }

    /// <summary>
    /// Starts the async gold-shortage flow without awaiting it; UniTask's Forget lets this method
    /// return right away.
    /// </summary>
    private void ShowGoldNotEnoughTipAndGoStore()
    {
        ShowGoldNotEnoughAsync().Forget();
    }

    #endregion
}
