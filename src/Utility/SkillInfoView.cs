/*
 * Fills in a skill detail panel from table data and the player's cached character and skill state.
 * Bind must run first: it looks up every widget under a root by path and initializes the child tip
 * views, and BindButtons then attaches the caller's callbacks. DisplayInfo works out the skill's
 * current figures from the character's level row and the skill's raw values, and
 * DisplayUpgradeDelta works out the gains against the next skill row. The attack value and hit
 * count are kept in two fields, so SetAtkValue has to run before any SetAtkUp call that redraws
 * them. The remaining methods style the panel by skill type and rarity, load sprites through
 * callbacks, drive the experience bar, and put widgets back to a neutral state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using DG.Tweening;
using Utility.Singleton;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    internal sealed class SkillInfoView
    {
        /// <summary>
        /// Bind assigns the widget fields below by looking up scene paths. RankTypeSprites, the
        /// Upgrade sprites, the two Select spines and the four Sprite fields are not assigned
        /// there, so they must be set before the methods that read them run.
        /// </summary>
        internal Image ImgSkillIcon;
        internal Image ImgProperty;
        internal Image ImgTitle;
        internal Image ImgRank;
        internal Image ImgRarityBase;
        internal Image ImgUpgrade;
        internal Image ImgExpValue;
        internal Image ImgExpFill;
        internal Image ImgUpSkillLvUp2TopAtk;
        internal Image ImgDetailAtk;

        internal Text txt_FlightCurrentTitle;
        internal Text txt_CastCurrentTitle;
        internal Text txt_RankType;
        internal Text txt_RankTypeTitle;
        internal Text txt_SkillTypeTitle;
        internal Text TxtName;
        internal Text TxtCost;
        internal Text TxtExpCount;
        internal Text TxtExp;
        internal Text TxtLevel;
        internal Text TxtSkillType;
        internal Text TxtAtk;
        internal Text TxtAtkUp;
        internal Text TxtAtkCurrent;
        internal Text TxtFlight;
        internal Text TxtFlightUp;
        internal Text TxtFlightCurrent;
        internal Text TxtAntibreak;
        internal Text TxtAntibreakUp;
        internal Text TxtAntibreakCurrent;
        internal Text TxtCast;
        internal Text TxtCastUp;
        internal Text TxtCastCurrent;
        internal Text TxtInterrupt;
        internal Text TxtInterruptUp;
        internal Text TxtInterruptCurrent;
        internal Text TxtTip;
        internal Text txt_one;
        internal Text txt_all;
        internal Text txt_LevelUpTip;
        internal Text txt_Upgrade;
        internal Text txt_Use;

        internal Button BtnUpgrade;
        internal GameObject GoBtnMax;
        internal GameObject GoBtnUse;
        internal GameObject GoCost;
        internal GameObject GoSpineUpgrade;
        internal GameObject GoBlockUpLevel;
        internal GameObject GoImgLevelMask;
        internal GameObject GoBtnSkillTypeTip;
        internal GameObject GoBtnLevelUpAll;
        internal GameObject GoImgLevelBG;
        internal SkeletonGraphic SpineRarityLight;
        /// <summary>
        /// Indexed by SKILL_RANK minus one in DisplayInfo. For example, rank 3 picks index 2.
        /// </summary>
        internal List<Sprite> RankTypeSprites;
        internal Sprite UpgradeUpSprite;
        internal Sprite UpgradeNoSprite;
        internal SkeletonGraphic SelectLvUpSpine;
        internal SkeletonGraphic SelectExpMaxSpine;

        /// <summary>
        /// ApplySkillTypeStyle picks one of these four for ImgDetailAtk, based on the skill type.
        /// </summary>
        internal Sprite SpriteAtk;
        internal Sprite SpriteDef;
        internal Sprite SpriteBarrier;
        internal Sprite SpriteHeal;

        internal MaxInfoActor MaxInfoActor;
        internal SkillInfoBuffMGR BuffMGR;
        internal SkillInfoBuffTipView BuffTipView;
        internal SkillInfoSkillTypeView SkillTypeView;
        internal CharacterExpTip CharacterExpTip;
        internal BackgroundCloseActor BackgroundCloseActor;
        internal MultipleLevelUpView MultipleLevelUpView;

        /// <summary>
        /// Format string that wraps a localized stat title in a rich-text color tag.
        /// </summary>
        private const string ColorTitle = "<color=#276695>{0}</color>";
        private const string Second = " s";
        private const string LOC_KEY_DURATION = "8411";
        private const string DURATION_FALLBACK = "持續時間";
        private const string NO_DURATION_TEXT = "—";
        private const string COLOR_SKILL_ATTACK = "#ffb7b7";
        private const string COLOR_SKILL_HEAL = "#8cff9c";
        private const string COLOR_SKILL_SHIELD = "#efd2bb";
        private const string COLOR_SKILL_RAISE = "#bbedff";
        private const string COLOR_SKILL_STAND = "#bbd1ff";
        /// <summary>
        /// Ranks outside 1..MAX_SKILL_RANK leave ImgRank unchanged.
        /// </summary>
        private const int MAX_SKILL_RANK = 4;
        /// <summary>
        /// Floored anti-break values at or above this are shown as "^" instead of a number.
        /// </summary>
        private const double ANTIBREAK_MAX_DISPLAY = 99d;
        private const float EXP_FILL_TWEEN_SEC = 0.4f;

        /// <summary>
        /// The hit count and the formatted base value are shared state. SetAtkValue writes them,
        /// and every SetAtkUp call reads them to rebuild TxtAtkCurrent.
        /// </summary>
        private int _atkHitCount;
        private string _atkValueText = "";

        /// <summary>
        /// Most widgets go through GetOrAddComponent. The Upgrade button uses plain GetComponent,
        /// and the two title texts use `?.`, so those two stay null when Select finds nothing. Each
        /// child view gets InitializeUI right after its lookup.
        /// </summary>
        internal void Bind(Transform root, Dictionary<string, GameObject> cache, MaxInfoActor maxInfoActor)
        {
            MaxInfoActor = maxInfoActor;

            txt_RankType = Utilities.Select(cache, root, "txt_RankType").GetOrAddComponent<Text>();
            txt_RankTypeTitle = Utilities.Select(cache, root, "img_RankType_bk/txt_RankTypeTitle")?.GetComponent<Text>();
            txt_SkillTypeTitle = Utilities.Select(cache, root, "img_SkillType_bk/txt_SkillTypeTitle")?.GetComponent<Text>();
            txt_FlightCurrentTitle = Utilities.Select(cache, root, "txt_flight_currentTitle").GetOrAddComponent<Text>();
            txt_CastCurrentTitle = Utilities.Select(cache, root, "txt_cast_currentTitle").GetOrAddComponent<Text>();
            txt_one = Utilities.Select(cache, root, "txt_one").GetOrAddComponent<Text>();
            txt_all = Utilities.Select(cache, root, "txt_all").GetOrAddComponent<Text>();
            txt_LevelUpTip = Utilities.Select(cache, root, "txt_LevelUpTip").GetOrAddComponent<Text>();
            txt_Upgrade = Utilities.Select(cache, root, "txt_Upgrade").GetOrAddComponent<Text>();
            txt_Use = Utilities.Select(cache, root, "txt_Use").GetOrAddComponent<Text>();

            ImgSkillIcon = Utilities.Select(cache, root, "img_skill_Icon").GetOrAddComponent<Image>();
            ImgProperty = Utilities.Select(cache, root, "img_property").GetOrAddComponent<Image>();
            TxtName = Utilities.Select(cache, root, "txt_Name").GetOrAddComponent<Text>();
            TxtCost = Utilities.Select(cache, root, "txt_cost").GetOrAddComponent<Text>();

            GoBtnMax = Utilities.Select(cache, root, "btn_Max");
            BtnUpgrade = Utilities.Select(cache, root, "btn_Upgrade").GetComponent<Button>();
            GoBtnUse = Utilities.Select(cache, root, "btn_Use");
            GoBlockUpLevel = Utilities.Select(cache, root, "block_upLevel");

            SpineRarityLight = Utilities.Select(cache, root, "spine_RarityLight").GetOrAddComponent<SkeletonGraphic>();
            ImgExpValue = Utilities.Select(cache, root, "img_exp_mask").GetOrAddComponent<Image>();
            ImgExpFill = Utilities.Select(cache, root, "img_exp_value").GetOrAddComponent<Image>();
            TxtExp = Utilities.Select(cache, root, "txt_exp").GetOrAddComponent<Text>();
            TxtLevel = Utilities.Select(cache, root, "txt_Level").GetOrAddComponent<Text>();
            TxtSkillType = Utilities.Select(cache, root, "txt_SkillType").GetOrAddComponent<Text>();
            TxtAtk = Utilities.Select(cache, root, "txt_atk").GetOrAddComponent<Text>();
            TxtAtkUp = Utilities.Select(cache, root, "txt_atk_up").GetOrAddComponent<Text>();
            TxtFlight = Utilities.Select(cache, root, "txt_flight").GetOrAddComponent<Text>();
            TxtFlightUp = Utilities.Select(cache, root, "txt_flight_up").GetOrAddComponent<Text>();
            TxtAntibreak = Utilities.Select(cache, root, "txt_antibreak").GetOrAddComponent<Text>();
            TxtAntibreakUp = Utilities.Select(cache, root, "txt_antibreak_up").GetOrAddComponent<Text>();
            TxtCast = Utilities.Select(cache, root, "txt_cast").GetOrAddComponent<Text>();
            TxtCastUp = Utilities.Select(cache, root, "txt_cast_up").GetOrAddComponent<Text>();
            TxtInterrupt = Utilities.Select(cache, root, "txt_interrupt").GetOrAddComponent<Text>();
            TxtInterruptUp = Utilities.Select(cache, root, "txt_interrupt_up").GetOrAddComponent<Text>();
            TxtTip = Utilities.Select(cache, root, "txt_Tip").GetOrAddComponent<Text>();
            TxtExpCount = Utilities.Select(cache, root, "txt_ExpCount").GetOrAddComponent<Text>();
            ImgTitle = Utilities.Select(cache, root, "img_title").GetOrAddComponent<Image>();
            GoCost = Utilities.Select(cache, root, "Cost");
            ImgRank = Utilities.Select(cache, root, "img_Rank").GetOrAddComponent<Image>();
            TxtAtkCurrent = Utilities.Select(cache, root, "txt_atk_current").GetOrAddComponent<Text>();
            TxtAntibreakCurrent = Utilities.Select(cache, root, "txt_antibreak_current").GetOrAddComponent<Text>();
            TxtInterruptCurrent = Utilities.Select(cache, root, "txt_interrupt_current").GetOrAddComponent<Text>();
            TxtFlightCurrent = Utilities.Select(cache, root, "txt_flight_current").GetOrAddComponent<Text>();
            TxtCastCurrent = Utilities.Select(cache, root, "txt_cast_current").GetOrAddComponent<Text>();
            ImgUpgrade = Utilities.Select(cache, root, "img_Upgrade").GetOrAddComponent<Image>();
            ImgRarityBase = Utilities.Select(cache, root, "img_Rarity_Base").GetOrAddComponent<Image>();
            ImgUpSkillLvUp2TopAtk = Utilities.Select(cache, root, "img_up_skill_lv_up2_top_atk").GetOrAddComponent<Image>();
            GoSpineUpgrade = Utilities.Select(cache, root, "spine_Upgrade");
            GoImgLevelMask = Utilities.Select(cache, root, "img_LevelMask");
            ImgDetailAtk = Utilities.Select(cache, root, "img_detail_atk").GetOrAddComponent<Image>();
            GoBtnSkillTypeTip = Utilities.Select(cache, root, "btn_SkillTypeTip");
            GoBtnLevelUpAll = Utilities.Select(cache, root, "btn_LevelUpAll");
            GoImgLevelBG = Utilities.Select(cache, root, "img_levelBG");

            BuffMGR = Utilities.Select(cache, root, "img_detail_field_bk_buff").GetOrAddComponent<SkillInfoBuffMGR>();
            BuffMGR.InitializeUI();
            BuffTipView = Utilities.Select(cache, root, "Buff_Tip").GetOrAddComponent<SkillInfoBuffTipView>();
            BuffTipView.InitializeUI();
            SkillTypeView = Utilities.Select(cache, root, "SkillType_Tip").GetOrAddComponent<SkillInfoSkillTypeView>();
            SkillTypeView.InitializeUI();
            CharacterExpTip = Utilities.Select(cache, root, "Exp_Tip").GetOrAddComponent<CharacterExpTip>();
            // FadeOut is called only after InitializeUI, so the experience tip starts faded on a
            // set-up view.
            CharacterExpTip.InitializeUI();
            CharacterExpTip.FadeOut();
            BackgroundCloseActor = Utilities.Select(cache, root, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            BackgroundCloseActor.InitializeUI();
            MultipleLevelUpView = Utilities.Select(cache, root, "MultipleLevelUp").GetOrAddComponent<MultipleLevelUpView>();
            MultipleLevelUpView.InitializeUI();
        }

        /// <summary>
        /// Upgrade clicks are routed through a LongPressButton on ImgUpgrade. The button's own
        /// ClickEvent is disabled first, so that handler does not run as well.
        /// </summary>
        internal void BindButtons(Action onUpgrade, Action onUpgradeLongPress, Action onUse, Action onSkillTypeTip, Action onMultipleLevelUp)
        {
            var buttonClick = BtnUpgrade.GetComponent<ClickEvent>();
            if (buttonClick != null) buttonClick.enabled = false;

            var longPress = ImgUpgrade.gameObject.GetOrAddComponent<LongPressButton>();
            // The duration is set to float.MaxValue, and only OnClick receives a callback here.
            longPress.LongPressDuration = float.MaxValue;
            longPress.OnClick = onUpgrade;

            GoBtnUse.GetOrAddComponent<ClickEventWithSound>().OnClickCall = onUse;
            GoBtnSkillTypeTip.GetOrAddComponent<ClickEventWithSound>().OnClickCall = onSkillTypeTip;
            GoBtnLevelUpAll.GetOrAddComponent<ClickEventWithSound>().OnClickCall = onMultipleLevelUp;
        }

        /// <summary>
        /// Writes the skill's current stats into the panel. Attack comes from the character's
        /// ATTACK divided by 100, and healing from HEALING divided by 100 with integer division.
        /// Both are multiplied by BASE_VALUE/10000. For example, ATTACK 12345 and BASE_VALUE 15000
        /// give floor(123.45 × 1.5) = 185.
        /// </summary>
        internal void DisplayInfo(SkillClass skillClass, int characterID, bool isMax)
        {
            // If the character is not in the cached list, level 1 data is used instead.
            var characterLevel = CacheData.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == characterID);
            var characterClass = characterLevel != null
                ? CharacterLevelTable.Inst.FindDataByID(characterID, characterLevel.Level)
                : CharacterLevelTable.Inst.FindDataByID(characterID, 1);
            float ATK = characterClass.ATTACK / 100f;
            int HP = characterClass.HEALING / 100;

            int currentSkillID = skillClass.SKILL_ID;
            // When isMax is false, the cached skill list must contain an entry with this skill ID,
            // because its Level is read directly.
            int lv = isMax
                ? StaticData.Inst.SkillMaxLevel
                : CacheData.Inst.GetSkillObj(characterID).Datas.Find(x => x.ID == currentSkillID).Level;

            TxtName.text = SkillTipTable.Inst.FindName(currentSkillID, lv);
            TxtLevel.text = string.Format("LV.{0}", lv);
            string baseText = SkillTipTable.Inst.FindLongTip(currentSkillID, lv);

            // Table times are in milliseconds. For example, CAST_TIME 1500 becomes 1.5 s.
            float castTime = skillClass.CAST_TIME / 1000f;
            float durationStat = skillClass.FLIGHT_DURATION / 1000f;
            float powerScale = skillClass.BASE_VALUE / 10000f;
            bool noChanneling = true;
            int channeledHitCount = skillClass.CHANNELING_SKILL.Count;
            float lastChannelEnd = 0f;

            // Channel entries change the shown duration and cast end, but not for PartyAtkBuff or
            // FlightStandBuff skills. For example, a first entry of [_, 500, 2500] gives a
            // duration of (2500 − 500)/1000 = 2 s. A last entry whose index 1 holds 3000 gives a
            // channel end of 3 s.
            if (channeledHitCount > 0 && skillClass.SKILL_TYPE != SkillType.PartyAtkBuff && skillClass.SKILL_TYPE != SkillType.FlightStandBuff)
            {
                noChanneling = false;
                durationStat = (skillClass.CHANNELING_SKILL[0][2] - skillClass.CHANNELING_SKILL[0][1]) / 1000f;
                lastChannelEnd = skillClass.CHANNELING_SKILL[channeledHitCount - 1][1] / 1000f;
            }

            baseText = SkillTipConverter.Convert(
                baseText, powerScale, ATK, HP, castTime, lastChannelEnd, durationStat,
                channeledHitCount, skillClass.ENEMY_ENERGY_FLUCTUATIONS, skillClass.SELF_ENERGY_FLUCTUATIONS);

            if (RankTypeSprites != null && RankTypeSprites.Count > 0 && skillClass.SKILL_RANK >= 1 && skillClass.SKILL_RANK <= MAX_SKILL_RANK)
                ImgRank.sprite = RankTypeSprites[skillClass.SKILL_RANK - 1];

            double atk = Math.Floor(ATK * powerScale);
            double heal = Math.Floor(HP * powerScale);
            TxtAtk.text = string.Format(ColorTitle, GetAtkTitle(skillClass.SKILL_TYPE));
            int skillTypeId = skillClass.SKILL_TYPE;
            // The special effect takes priority over the skill type. Types not listed here do not
            // call SetAtkValue, so the value stored by an earlier call stays in place. Channeled
            // attack and heal skills pass their entry count as the hit count, so the value is
            // shown as "185x3".
            if (skillClass.SPECIAL_EFFECT.Contains(SkillSpecialEffect.FullHealthStandConstantHit))
                SetAtkValue("^", 0);
            else if (skillTypeId == SkillType.AttackSingle)
                SetAtkValue($"{atk}", noChanneling ? 0 : channeledHitCount);
            else if (skillTypeId == SkillType.MaxHpHeal || skillTypeId == SkillType.FlightWaveBuff || skillTypeId == SkillType.ShieldSingle)
                SetAtkValue($"{heal}", noChanneling ? 0 : channeledHitCount);
            else if (skillTypeId == SkillType.PartyAtkBuff || skillTypeId == SkillType.FlightStandBuff)
                SetAtkValue($"{heal}", 0);

            // These titles are filled in here but kept hidden. SetFlightStat and the cast branch
            // below show them only when the value text is empty.
            txt_FlightCurrentTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("93");
            txt_CastCurrentTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("94");
            SetFlightStat(skillClass, durationStat);

            // Anti-break is divided by 100 and floored. For example, 9950 gives 99.5, which floors
            // to 99 and reaches the cap, so "^" is shown.
            double antiBreak = Math.Floor(skillClass.ANTI_BREAK_VALUE / 100f);
            TxtAntibreak.text = string.Format(ColorTitle, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("91"));
            TxtAntibreakCurrent.text = antiBreak >= ANTIBREAK_MAX_DISPLAY ? "^" : $"{antiBreak}";

            TxtCast.text = string.Format(ColorTitle, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("88"));
            txt_CastCurrentTitle.gameObject.SetActive(false);
            // The invariant culture keeps a dot as the decimal mark in every locale.
            string castSecStr = castTime.ToString(CultureInfo.InvariantCulture);
            string channelEndSecStr = lastChannelEnd.ToString(CultureInfo.InvariantCulture);
            // Cast time plus channel end, for example 1.5 and 3 give "1.5 s + 3 s". If only one of
            // them is set, only that one is shown. If both are zero, the text is left empty and
            // the title object is shown instead.
            if (castTime != 0 && lastChannelEnd > 0)
                TxtCastCurrent.text = castSecStr + " s + " + channelEndSecStr + Second;
            else if (castTime == 0 && lastChannelEnd > 0)
                TxtCastCurrent.text = channelEndSecStr + Second;
            else if (castTime != 0)
                TxtCastCurrent.text = castSecStr + Second;
            else
            {
                TxtCastCurrent.text = "";
                txt_CastCurrentTitle.gameObject.SetActive(true);
            }

            double interrupt = Math.Floor(skillClass.INTERRUPTION_VALUE / 100f);
            TxtInterrupt.text = string.Format(ColorTitle, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("90"));
            TxtInterruptCurrent.text = $"{interrupt}";

            TxtTip.text = baseText;

            // At max level there is nothing to upgrade to, so the attack up indicator is hidden.
            if (isMax)
                ImgUpSkillLvUp2TopAtk.gameObject.SetActive(false);
        }

        /// <summary>
        /// Writes the gains from skill row `now` to row `next`. The character stats are derived
        /// exactly as in DisplayInfo. Attack, anti-break and interrupt gains are differences of
        /// floored values. For example, anti-break 1050 → 1120 gives floor(11.2) − floor(10.5) =
        /// +1.
        /// </summary>
        internal void DisplayUpgradeDelta(SkillClass now, SkillClass next, int characterID, bool isLevel)
        {
            txt_one.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("14");
            txt_all.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("71");
            txt_LevelUpTip.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("303");
            txt_Upgrade.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("67");
            txt_Use.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("68");

            var characterLevel = CacheData.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == characterID);
            var characterClass = characterLevel != null
                ? CharacterLevelTable.Inst.FindDataByID(characterID, characterLevel.Level)
                : CharacterLevelTable.Inst.FindDataByID(characterID, 1);
            float ATK = characterClass.ATTACK / 100f;
            int HP = characterClass.HEALING / 100;

            float castTime = now.CAST_TIME / 1000f;
            float castTimeNext = next.CAST_TIME / 1000f;
            float durationStat = now.FLIGHT_DURATION / 1000f;
            float durationStatNext = next.FLIGHT_DURATION / 1000f;
            float powerScale = now.BASE_VALUE / 10000f;
            float powerScaleNext = next.BASE_VALUE / 10000f;
            float antiBreak = now.ANTI_BREAK_VALUE / 100f;
            float antiBreakNext = next.ANTI_BREAK_VALUE / 100f;
            float interrupt = now.INTERRUPTION_VALUE / 100f;
            float interruptNext = next.INTERRUPTION_VALUE / 100f;

            float castDelta = castTimeNext - castTime;
            float statDelta = durationStatNext - durationStat;
            double antiBreakDelta = Math.Floor(antiBreakNext) - Math.Floor(antiBreak);
            double interruptDelta = Math.Floor(interruptNext) - Math.Floor(interrupt);
            int channelCount = now.CHANNELING_SKILL.Count;
            // With channeling, the cast gain compares index 1 of the last entry, as the cast shows,
            // and the duration gain compares index 1 of the first entry.
            if (channelCount > 0)
            {
                // Both rows are indexed with the entry count of `now`, so `next` needs at least
                // that many entries.
                castDelta = next.CHANNELING_SKILL[channelCount - 1][1] / 1000f - now.CHANNELING_SKILL[channelCount - 1][1] / 1000f;
                statDelta = next.CHANNELING_SKILL[0][1] / 1000f - now.CHANNELING_SKILL[0][1] / 1000f;
            }

            double atkDelta = 0;
            int skillTypeId = now.SKILL_TYPE;
            // AttackSingle scales ATK. Every other listed type scales HP. For example, ATK 123.45
            // with power 1.5 → 1.6 gives 197 − 185 = 12.
            if (skillTypeId == SkillType.AttackSingle)
                atkDelta = Math.Floor(ATK * powerScaleNext) - Math.Floor(ATK * powerScale);
            else if (skillTypeId == SkillType.MaxHpHeal || skillTypeId == SkillType.ShieldSingle || skillTypeId == SkillType.PartyAtkBuff)
                atkDelta = Math.Floor(HP * powerScaleNext) - Math.Floor(HP * powerScale);
            else if (skillTypeId == SkillType.FlightWaveBuff || skillTypeId == SkillType.FlightStandBuff)
                atkDelta = Math.Floor(HP * powerScaleNext) - Math.Floor(HP * powerScale);

            // The indicator is hidden first, so it shows only when this call finds an attack gain
            // during a level change.
            ImgUpSkillLvUp2TopAtk.gameObject.SetActive(false);
            if (now.SPECIAL_EFFECT.Contains(SkillSpecialEffect.FullHealthStandConstantHit))
            {
                SetAtkUp(0);
            }
            else
            {
                SetAtkUp(atkDelta);
                if (atkDelta > 0 && isLevel)
                    ImgUpSkillLvUp2TopAtk.gameObject.SetActive(true);
            }

            // For non-attack types, the duration gain is recomputed from GetDurationSeconds of
            // both rows. The channel-based value above then applies only to AttackSingle.
            if (skillTypeId != SkillType.AttackSingle)
                statDelta = GetDurationSeconds(next) - GetDurationSeconds(now);

            string statStr = statDelta.ToString(CultureInfo.InvariantCulture);
            string castStr = castDelta.ToString(CultureInfo.InvariantCulture);
            // Flight and cast gains show their sign in both directions, and zero shows nothing.
            // Anti-break and interrupt show only positive gains.
            TxtFlightUp.text = statDelta > 0 ? "+" + statStr : (statDelta < 0 ? statStr : "");
            TxtAntibreakUp.text = antiBreakDelta > 0 ? $"+{antiBreakDelta}" : "";
            TxtCastUp.text = castDelta > 0 ? "+" + castStr : (castDelta < 0 ? castStr : "");
            TxtInterruptUp.text = interruptDelta > 0 ? $"+{interruptDelta}" : "";
        }

        /// <summary>
        /// Clears every gain text. SetAtkUp(0) also rewrites the current attack value without any
        /// gain.
        /// </summary>
        internal void ClearUpgradeDelta()
        {
            SetAtkUp(0);
            TxtFlightUp.text = "";
            TxtAntibreakUp.text = "";
            TxtCastUp.text = "";
            TxtInterruptUp.text = "";
        }

        /// <summary>
        /// Stores the attack base text and hit count, then draws them with no gain. A hit count of
        /// 0 means the value is shown without a multiplier.
        /// </summary>
        internal void SetAtkValue(string valueText, int hitCount)
        {
            _atkValueText = valueText;
            _atkHitCount = hitCount;
            SetAtkUp(0);
        }

        /// <summary>
        /// With hits, the gain is placed inside TxtAtkCurrent, tinted with TxtAtkUp's color, and
        /// TxtAtkUp is cleared. For example, "185", 4 and 3 hits give
        /// "185&lt;color=#…&gt;+4&lt;/color&gt; x3". Without hits, the value and the "+4" go into
        /// separate texts. A gain of zero or below is never shown.
        /// </summary>
        internal void SetAtkUp(double perHitUp)
        {
            if (_atkHitCount > 0)
            {
                TxtAtkUp.text = "";
                TxtAtkCurrent.text = perHitUp > 0
                    ? $"{_atkValueText}<color=#{ColorUtility.ToHtmlStringRGB(TxtAtkUp.color)}>+{perHitUp}</color> x{_atkHitCount}"
                    : $"{_atkValueText}x{_atkHitCount}";
            }
            else
            {
                TxtAtkCurrent.text = _atkValueText;
                TxtAtkUp.text = perHitUp > 0 ? $"+{perHitUp}" : "";
            }
        }

        /// <summary>
        /// Any running tween on the mask is stopped first, so only one tween drives fillAmount. The
        /// target is clamped to 0..1, so 1.3 animates to 1 over EXP_FILL_TWEEN_SEC.
        /// </summary>
        internal void AnimateExpFill(float target)
        {
            ImgExpValue.DOKill();
            ImgExpValue.DOFillAmount(Mathf.Clamp01(target), EXP_FILL_TWEEN_SEC);
        }

        /// <summary>
        /// Stops any running tween before setting the value, so an older tween cannot overwrite it
        /// afterwards.
        /// </summary>
        internal void SetExpFillImmediate(float value)
        {
            ImgExpValue.DOKill();
            ImgExpValue.fillAmount = Mathf.Clamp01(value);
        }

        /// <summary>
        /// The flag chooses between two hex colors. The current alpha is kept, so only the RGB of
        /// the fill changes.
        /// </summary>
        internal void SetExpMaskColor(bool canUpgradeOrMax)
        {
            if (ImgExpFill == null) return;
            if (ColorUtility.TryParseHtmlString(canUpgradeOrMax ? "#80C269" : "#32B4FF", out var c))
            {
                c.a = ImgExpFill.color.a;
                ImgExpFill.color = c;
            }
        }

        /// <summary>
        /// Sets sprites, type label, text color and tip button visibility for the skill type.
        /// ImgTitle is enabled only when the attack info sprite exists, whatever the type. A null
        /// textureInfo sets null sprites and disables the rarity base. Types without a case leave
        /// every field as it was.
        /// </summary>
        internal void ApplySkillTypeStyle(SkillClass skillClass, CharacterItem textureInfo)
        {
            txt_RankTypeTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8163");
            txt_SkillTypeTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8164");
            ImgTitle.enabled = textureInfo?.Sprite_Info_Skill_Attack != null;
            ImgRarityBase.enabled = textureInfo != null;

            switch (skillClass.SKILL_TYPE)
            {
                case SkillType.AttackSingle:
                    ImgRarityBase.sprite = textureInfo?.Sprite_Skill_Attack;
                    ImgTitle.sprite = textureInfo?.Sprite_Info_Skill_Attack;
                    ImgDetailAtk.sprite = SpriteAtk;
                    TxtSkillType.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("108");
                    ApplySkillTypeColor(COLOR_SKILL_ATTACK);
                    GoBtnSkillTypeTip.SetActive(false);
                    break;
                case SkillType.MaxHpHeal:
                case SkillType.FlightWaveBuff:
                    ImgRarityBase.sprite = textureInfo?.Sprite_Skill_Defense;
                    ImgTitle.sprite = textureInfo?.Sprite_Info_Skill_Defense;
                    ImgDetailAtk.sprite = SpriteHeal;
                    TxtSkillType.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("111");
                    ApplySkillTypeColor(COLOR_SKILL_HEAL);
                    GoBtnSkillTypeTip.SetActive(false);
                    break;
                case SkillType.ShieldSingle:
                    ImgRarityBase.sprite = textureInfo?.Sprite_Skill_Defense;
                    ImgTitle.sprite = textureInfo?.Sprite_Info_Skill_Defense;
                    ImgDetailAtk.sprite = SpriteDef;
                    TxtSkillType.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("110");
                    ApplySkillTypeColor(COLOR_SKILL_SHIELD);
                    // Only the shield, party attack buff and flight stand buff types show the
                    // skill type tip button.
                    GoBtnSkillTypeTip.SetActive(true);
                    break;
                case SkillType.PartyAtkBuff:
                    ImgRarityBase.sprite = textureInfo?.Sprite_Skill_Defense;
                    ImgTitle.sprite = textureInfo?.Sprite_Info_Skill_Defense;
                    ImgDetailAtk.sprite = SpriteBarrier;
                    TxtSkillType.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("109");
                    ApplySkillTypeColor(COLOR_SKILL_RAISE);
                    GoBtnSkillTypeTip.SetActive(true);
                    break;
                case SkillType.FlightStandBuff:
                    ImgRarityBase.sprite = textureInfo?.Sprite_Skill_Defense;
                    ImgTitle.sprite = textureInfo?.Sprite_Info_Skill_Defense;
                    ImgDetailAtk.sprite = SpriteBarrier;
                    TxtSkillType.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("51");
                    ApplySkillTypeColor(COLOR_SKILL_STAND);
                    GoBtnSkillTypeTip.SetActive(true);
                    break;
            }
        }

        /// <summary>
        /// The text color is left unchanged when the hex string fails to parse.
        /// </summary>
        private void ApplySkillTypeColor(string hex)
        {
            if (ColorUtility.TryParseHtmlString(hex, out Color c))
                TxtSkillType.color = c;
        }

        /// <summary>
        /// "R" and "SR" show the level background and hide the rarity light spine, and "SSR" does
        /// the reverse. Any other rarity changes nothing except setting the rank text color to
        /// white.
        /// </summary>
        internal void ApplyRarityStyle(string rarity, int skillId)
        {
            string rankColor = "#ffffff";
            switch (rarity)
            {
                case "R":
                    GoImgLevelBG.SetActive(true);
                    SpineRarityLight.gameObject.SetActive(false);
                    TxtName.color = new Color32(0x56, 0x9A, 0xCA, 0xFF);
                    txt_RankType.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("105");
                    rankColor = COLOR_SKILL_RAISE;
                    break;
                case "SR":
                    GoImgLevelBG.SetActive(true);
                    SpineRarityLight.gameObject.SetActive(false);
                    TxtName.color = new Color32(0xB8, 0x56, 0xCA, 0xFF);
                    txt_RankType.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("106");
                    rankColor = "#d4b7ff";
                    break;
                case "SSR":
                    GoImgLevelBG.SetActive(false);
                    SpineRarityLight.gameObject.SetActive(true);
                    TxtName.color = new Color32(0xD3, 0x92, 0x15, 0xFF);
                    txt_RankType.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("107");
                    rankColor = "#ffe96c";
                    break;
            }
            if (ColorUtility.TryParseHtmlString(rankColor, out Color c))
                txt_RankType.color = c;
        }

        /// <summary>
        /// The icon is shown only when the loader's callback supplies a sprite. A null sprite hides
        /// it.
        /// </summary>
        internal void LoadSkillIcon(int characterID, int skillID)
        {
            SkillTextureCacheData.Inst.LoadSkillLeftSprite(characterID, skillID, (sprite) =>
            {
                ImgSkillIcon.sprite = sprite;
                if (sprite != null)
                    ImgSkillIcon.gameObject.SetActive(true);
                else
                    ImgSkillIcon.gameObject.SetActive(false);
            });
        }

        /// <summary>
        /// Same pattern as LoadSkillIcon, but for the property tag: hidden when the callback
        /// supplies null.
        /// </summary>
        internal void LoadTagSprite(string mark)
        {
            SkillTextureCacheData.Inst.LoadTagSprite(mark, (sprite) =>
            {
                ImgProperty.sprite = sprite;
                if (sprite != null)
                    ImgProperty.gameObject.SetActive(true);
                else
                    ImgProperty.gameObject.SetActive(false);
            });
        }

        /// <summary>
        /// buffTip must not be null. An empty list resets the buff panel instead of filling it.
        /// </summary>
        internal void ApplyBuffTip(List<List<string>> buffTip)
        {
            if (buffTip.Count > 0)
                BuffMGR.SetData(buffTip);
            else
                BuffMGR.Reset();
        }

        /// <summary>
        /// Puts the upgrade control into its non-upgradable state. The Button is disabled, the "no"
        /// sprite is applied, the scale effect stops reacting, and the upgrade, level-up and
        /// experience-max effects are hidden.
        /// </summary>
        internal void ResetSpine()
        {
            ImgUpSkillLvUp2TopAtk.gameObject.SetActive(false);
            SelectLvUpSpine.gameObject.SetActive(false);
            SelectExpMaxSpine.gameObject.SetActive(false);
            BtnUpgrade.enabled = false;
            ImgUpgrade.sprite = UpgradeNoSprite;
            // ImgUpgrade must carry a ButtonScaleEffect, because its result is used without a null
            // check.
            ImgUpgrade.GetComponent<ButtonScaleEffect>().isInteractable = false;
            GoSpineUpgrade.SetActive(false);
        }

        /// <summary>
        /// Clears gains, the experience count, effects, the empty-value titles and the level
        /// blockers. The stored attack value is not cleared, so ClearUpgradeDelta redraws the last
        /// one.
        /// </summary>
        internal void ResetOnClose()
        {
            ClearUpgradeDelta();
            TxtExpCount.text = "";
            SelectLvUpSpine.gameObject.SetActive(false);
            SelectExpMaxSpine.gameObject.SetActive(false);
            txt_FlightCurrentTitle.gameObject.SetActive(false);
            txt_CastCurrentTitle.gameObject.SetActive(false);
            GoBlockUpLevel.SetActive(false);
            GoImgLevelMask.SetActive(false);
            CharacterExpTip.Reset();
        }

        /// <summary>
        /// AttackSingle shows the passed flight time under its own title. Other types show
        /// GetDurationSeconds under the duration title, falling back to the built-in label when
        /// localization returns an empty string. A zero non-attack duration shows a dash. A zero
        /// attack value leaves the text empty and shows the title object instead.
        /// </summary>
        public void SetFlightStat(SkillClass skill, float flightTime)
        {
            bool isAttack = skill.SKILL_TYPE == SkillType.AttackSingle;
            TxtFlight.text = string.Format(ColorTitle,
                isAttack
                    ? MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("89")
                    : GetLocalizedOrFallback(LOC_KEY_DURATION, DURATION_FALLBACK));

            txt_FlightCurrentTitle.gameObject.SetActive(false);
            float stat = isAttack ? flightTime : GetDurationSeconds(skill);
            if (stat != 0)
                TxtFlightCurrent.text = stat.ToString(CultureInfo.InvariantCulture) + Second;
            else if (!isAttack)
                TxtFlightCurrent.text = NO_DURATION_TEXT;
            else
            {
                TxtFlightCurrent.text = "";
                txt_FlightCurrentTitle.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// 取 CHANNELING_SKILL 最後一組的第三個值（毫秒）換算為持續秒數。
        /// </summary>
        public static float GetDurationSeconds(SkillClass skill)
        {
            // A null skill, a null or empty list, or a last entry with fewer than three values all
            // return 0. For example, a last entry of [_, 500, 3000] returns 3.
            var list = skill?.CHANNELING_SKILL;
            if (list == null || list.Count == 0)
                return 0;
            var last = list[list.Count - 1];
            if (last == null || last.Count <= 2)
                return 0;
            return last[2] / 1000f;
        }

        /// <summary>
        /// A null or empty localized string is replaced by the given fallback.
        /// </summary>
        private static string GetLocalizedOrFallback(string key, string fallback)
        {
            string s = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
            return string.IsNullOrEmpty(s) ? fallback : s;
        }

        /// <summary>
        /// Maps each of the five handled skill types to its localized attack-row title. Any other
        /// type gets an empty title.
        /// </summary>
        private static string GetAtkTitle(int skillType)
        {
            if (skillType == SkillType.AttackSingle) return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("84");
            if (skillType == SkillType.MaxHpHeal || skillType == SkillType.FlightWaveBuff) return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("85");
            if (skillType == SkillType.ShieldSingle) return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("86");
            if (skillType == SkillType.PartyAtkBuff) return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("87");
            if (skillType == SkillType.FlightStandBuff) return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("50");
            return "";
        }
    }
}
