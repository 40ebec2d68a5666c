/*
 * Fills one recycled row of a result list for a single skill, passive or buff entry. Initialize
 * caches the row's child objects and sets up its four ResultDataActor bars, and must run before
 * ConfigureCell or Reset. ConfigureCell clears the row first, then shows only the bars whose
 * values apply, all scaled against the same total of attack plus shield, and fills the sorted
 * special-effect lines, the card-count label and the icon. The passive icon loads through a
 * callback that checks the row's current IDs before applying the sprite, because the row may have
 * been reused for another entry in the meantime.
 */
using Lobby;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using PolyAndCode.UI;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// One extra effect for the special text: Kind selects the localized template and Value goes
    /// through the currency converter before insertion.
    /// </summary>
    [System.Serializable]
    public class ResultSpecialValue
    {
        public ResultSpecialKind Kind;
        public int Value;
    }

    /// <summary>
    /// Data for one result row. A SkillID above zero marks a skill row, and -1 with a positive
    /// PassiveID marks a passive row; a BuffID above zero or below -1 counts as a buff.
    /// </summary>
    [System.Serializable]
    public class ResultDataInfo
    {
        public string Account;
        public int CharacterID;
        public int CharacterSkinID;
        public int SkillID;
        public int BuffID;
        public int PassiveID;
        public int SkillAtkValue;
        public int SkillHitValue;
        public int SkillBlockValue;
        public int BuffAtkValue;
        public int BuffHitValue;
        public int BuffBlockValue;
        public int ReductionHitValue;
        public int CardCount;
        public int TotalAtkValue;
        public int TotalShieldValue;
        public int SkillType;
        public bool IsInvincibleDisplay;
        public List<ResultSpecialValue> Specials = new List<ResultSpecialValue>();
    }
    
    public class ResultDataItem : MonoBehaviour, ICell
    {
        /// <summary>
        /// Passive icons are named with this prefix plus the last three digits of the character ID,
        /// as built in SetPassive.
        /// </summary>
        private const string PassiveSpritePrefix = "character_passive_";
        private const string MessageIdStandUpShieldBlocked = "8456";
        private const string MessageIdReduction = "8458";
        private const string MessageIdIncreaseDamage = "8459";
        private const string MessageIdCost = "8460";
        private const string MessageIdDamageTaken = "8482";
        private const string MessageIdSelfHarm = "8461";
        private const string MessageIdIncreaseHeal = "8462";
        private const string MessageIdDecreaseHeal = "8463";
        private const string MessageIdEnergyDrain = "8464";
        private const string MessageIdEnergy = "8465";
        private const string MessageIdInterrupt = "8466";
        private const string MessageIdTalent = "8467";
        private const string MessageIdCardCount = "8470";
        private const string MessageIdControl = "8471";
        private const string MessageIdDispel = "8473";
        private const string MessageIdBoard = "8474";
        private const string MessageIdCreateCard = "8475";
        private const string MessageIdMiss = "8476";
        private const string MessageIdBoardCover = "8483";
        private const string MessageIdTaunt = "8484";
        private const string MessageIdArmorIncrease = "8490";
        private const string MessageIdArmorDecrease = "8491";
        private const string MessageIdShieldIncrease = "8492";
        private const string MessageIdShieldDecrease = "8493";
        private ResultDataActor _skill;
        private ResultDataActor _buff;
        private ResultDataActor _selfHarm;
        private ResultDataActor _reduction;
        private Text _txtSpecial;
        private Text _txtCardCount;
        private Image _imgIcon;
        private RectTransform _rectTransform;
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Reused for every row fill, so SetSpecialText clears it first.
        /// </summary>
        private readonly StringBuilder _specialBuilder = new StringBuilder();
        private int _skillID;
        private int _passiveID;
        private int _buffID;
        private bool _isBuff;

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            _rectTransform = GetComponent<RectTransform>();
            _imgIcon = Utilities.Select(RootTransformCache, transform, "img_Icon").GetOrAddComponent<Image>();
            _skill = Utilities.Select(RootTransformCache, transform, "Skill").GetOrAddComponent<ResultDataActor>();
            _buff = Utilities.Select(RootTransformCache, transform, "Buff").GetOrAddComponent<ResultDataActor>();
            _selfHarm = Utilities.Select(RootTransformCache, transform, "SelfHarm").GetOrAddComponent<ResultDataActor>();
            _reduction = Utilities.Select(RootTransformCache, transform, "Reduction").GetOrAddComponent<ResultDataActor>();
            _txtSpecial = Utilities.Select(RootTransformCache, transform, "txt_Special").GetOrAddComponent<Text>();
            _txtCardCount = Utilities.Select(RootTransformCache, transform, "txt_CardCount").GetOrAddComponent<Text>();

            _skill.Initialize();
            _buff.Initialize();
            _selfHarm.Initialize();
            _reduction.Initialize();

            // With a parent scroll rect, the row is registered with ScrollFadeController against
            // its viewport; without one, this step is skipped.
            if (parentScrollRect != null)
                ScrollFadeController.ApplyTo(parentScrollRect.viewport, this);
        }

        public void ConfigureCell(ResultDataInfo info, int cellIndex)
        {
            // Clearing first means an early return below leaves an empty row rather than the
            // previous entry's data in a recycled cell.
            Reset();
            // In per-round skin mode the row stays empty while GameData has no TableFinishInfo.
            if (IsPerRoundSkinMode() && Singleton<GameData>.Inst.TableFinishInfo == null)
                return;
            if (info == null)
                return;

            // Every bar uses this sum as its scale, so the bar widths in one row are relative to
            // the same total.
            var totalValue = info.TotalAtkValue + info.TotalShieldValue;

            _skillID = info.SkillID;
            _passiveID = info.PassiveID;
            _buffID = info.SkillID;
            if (info.SkillID > 0)
            {
                SetSkillBar(info, totalValue);
            }
            // Passive rows use the skill bar only when there is an attack or hit value to show.
            if (info.PassiveID > 0 && info.SkillID == -1)
            {
                if (info.SkillAtkValue > 0 || info.SkillHitValue > 0)
                {
                    _skill.gameObject.SetActive(true);
                    _skill.SetData(info.SkillAtkValue, info.SkillHitValue, totalValue, info.SkillBlockValue);
                }
            }
            if (info.ReductionHitValue > 0)
            {
                _reduction.gameObject.SetActive(true);
                // Reduction passes the same value as atk and hit, so it shows one number inside
                // the localized reduction template, with full fills.
                _reduction.SetData(info.ReductionHitValue, info.ReductionHitValue, totalValue, format: MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(MessageIdReduction));
            }

            // BuffID values 0 and -1 both count as no buff.
            _isBuff = info.BuffID > 0 || info.BuffID < -1;
            // The buff bar only appears on skill rows.
            if (info.SkillID > 0 && _isBuff)
            {
                _buff.gameObject.SetActive(true);
                _buff.SetData(info.BuffAtkValue, info.BuffHitValue, totalValue, info.BuffBlockValue);
            }

            SetSpecialText(info.Specials);
            SetCardCountText(info);
            SetIconForCell(info);
            // Rebuilding immediately makes the row's layout match the bars and text just shown or
            // hidden, within the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);
        }

        public void Reset()
        {
            if (_skill.gameObject.activeSelf)
                _skill.Reset();
            if (_buff.gameObject.activeSelf)
                _buff.Reset();
            if (_selfHarm.gameObject.activeSelf)
                _selfHarm.Reset();
            if(_reduction.gameObject.activeSelf)
                _reduction.Reset();
            
            // Every bar is hidden here, so ConfigureCell must reactivate each bar it fills.
            _skill.gameObject.SetActive(false);
            _buff.gameObject.SetActive(false);
            _selfHarm.gameObject.SetActive(false);
            _reduction.gameObject.SetActive(false);
            _txtSpecial.text = "";
            _txtSpecial.gameObject.SetActive(false);
            _txtCardCount.text = "";
        }

        private static bool IsPerRoundSkinMode()
        {
            var gameType = Singleton<CacheData>.Inst.GetCardGameType();
            // Game types 5 and 8 take skill icons from the skin performance table and require
            // TableFinishInfo before a row is filled.
            return gameType == 5 || gameType == 8;
        }

        private void SetSkillBar(ResultDataInfo info, int totalValue)
        {
            // Invincible display shows the hit value as a shield-blocked amount with a barrier
            // value of 0, so the bar is not clickable; with no hit, the skill bar stays hidden.
            if (info.IsInvincibleDisplay)
            {
                if (info.SkillHitValue <= 0)
                    return;

                _skill.gameObject.SetActive(true);
                _skill.SetBarrierData(info.SkillHitValue, 0, totalValue, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(MessageIdStandUpShieldBlocked));
                return;
            }

            _skill.gameObject.SetActive(true);
            switch (info.SkillType)
            {
                // With hit 30 and atk 50, the bar shows 30 in the shield-blocked template, and
                // clicking toggles a tip for 50. With hit 0 and atk 50, it falls back to a plain
                // bar whose fills are empty and whose width reflects 50.
                case (int)BattleSkillKind.BarrierShield:
                    if (info.SkillHitValue == 0 && info.SkillAtkValue > 0)
                    {
                        _skill.SetData(info.SkillAtkValue, 0, totalValue);
                    }
                    else
                    {
                        _skill.SetBarrierData(info.SkillHitValue, info.SkillAtkValue, totalValue, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(MessageIdStandUpShieldBlocked));
                    }
                    break;
                case (int)BattleSkillKind.RecoverShield:
                case (int)BattleSkillKind.ReduceShield:
                    // Shield recovery and reduction show only the hit value, as a single number
                    // with full fills.
                    _skill.SetData(info.SkillHitValue, info.SkillHitValue, totalValue);
                    break;
                default:
                    _skill.SetData(info.SkillAtkValue, info.SkillHitValue, totalValue, info.SkillBlockValue);
                    break;
            }
        }

        private void SetSpecialText(List<ResultSpecialValue> specials)
        {
            // With no specials, the text stays empty and hidden, as Reset left it.
            if (specials == null || specials.Count == 0)
                return;

            _specialBuilder.Clear();
            // OrderBy sorts by the enum's value and is stable, so entries of the same kind keep
            // their list order. Lines are separated by newlines, with none at the end.
            foreach (var special in specials.OrderBy(item => item.Kind))
            {
                if (_specialBuilder.Length > 0)
                    _specialBuilder.Append('\n');

                _specialBuilder.Append(FormatSpecial(special));
            }

            _txtSpecial.text = _specialBuilder.ToString();
            _txtSpecial.gameObject.SetActive(true);
        }

        private static string FormatSpecial(ResultSpecialValue special)
        {
            var value = Singleton<CurrencyConverter>.Inst.FormatConversion(special.Value);
            var messageID = GetSpecialMessageId(special.Kind);
            // Kinds without a message ID show just the converted number.
            return messageID != null
                ? MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(messageID, value)
                : value;
        }

        private static string GetSpecialMessageId(ResultSpecialKind kind)
        {
            switch (kind)
            {
                case ResultSpecialKind.IncreaseDamage: return MessageIdIncreaseDamage;
                case ResultSpecialKind.Cost: return MessageIdCost;
                case ResultSpecialKind.DamageTaken: return MessageIdDamageTaken;
                case ResultSpecialKind.SelfHarm: return MessageIdSelfHarm;
                case ResultSpecialKind.IncreaseHeal: return MessageIdIncreaseHeal;
                case ResultSpecialKind.DecreaseHeal: return MessageIdDecreaseHeal;
                case ResultSpecialKind.ArmorIncrease: return MessageIdArmorIncrease;
                case ResultSpecialKind.ArmorDecrease: return MessageIdArmorDecrease;
                case ResultSpecialKind.ShieldIncrease: return MessageIdShieldIncrease;
                case ResultSpecialKind.ShieldDecrease: return MessageIdShieldDecrease;
                case ResultSpecialKind.EnemyEnergy: return MessageIdEnergyDrain;
                case ResultSpecialKind.Energy: return MessageIdEnergy;
                case ResultSpecialKind.Interrupt: return MessageIdInterrupt;
                case ResultSpecialKind.Control: return MessageIdControl;
                case ResultSpecialKind.Dispel: return MessageIdDispel;
                case ResultSpecialKind.Board: return MessageIdBoard;
                case ResultSpecialKind.CreateCard: return MessageIdCreateCard;
                case ResultSpecialKind.Miss: return MessageIdMiss;
                case ResultSpecialKind.BoardCover: return MessageIdBoardCover;
                case ResultSpecialKind.Taunt: return MessageIdTaunt;
                default: return null;
            }
        }

        private void SetCardCountText(ResultDataInfo info)
        {
            // Skill rows show the card count and passive rows a fixed talent label; other rows
            // keep the empty text left by Reset.
            if (info.SkillID > 0)
            {
                _txtCardCount.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(MessageIdCardCount, info.CardCount);
            }
            else if (info.PassiveID > 0)
            {
                _txtCardCount.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(MessageIdTalent);
            }
        }

        private void SetIconForCell(ResultDataInfo info)
        {
            if (info.SkillID > 0)
            {
                _imgIcon.enabled = true;
                // The entry counts as the user's only when its account matches the user and not
                // the enemy; this chooses which side's skin info supplies the icon.
                var isUserPlayer = (info.Account == Singleton<GameData>.Inst.UserPlayerData.Account) && (info.Account != Singleton<GameData>.Inst.EnemyPlayerData.Account);
                if (IsPerRoundSkinMode())
                {
                    var skinID = info.CharacterSkinID;
                    var perfomance = Singleton<SkillPerformanceTable>.Inst.FindDataBySkinAndSkillID(skinID, info.SkillID);
                    // A missing performance entry or a blank icon name hides the icon and logs a
                    // warning instead of loading.
                    if (perfomance == null || string.IsNullOrWhiteSpace(perfomance.SKILL_ICON))
                    {
                        Debug.LogWarning($"[ResultDataItem] 查無技能表演圖示 skinID={skinID} SkillID={info.SkillID}");
                        _imgIcon.enabled = false;
                        return;
                    }

                    // The sprite is requested under the icon name with a _UI suffix and arrives
                    // through the callback.
                    Singleton<TextureCacheData>.Inst.LoadData(perfomance.SKILL_ICON + "_UI", sprite =>
                    {
                        _imgIcon.sprite = sprite;
                    });
                    return;
                }

                var gameSkinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(isUserPlayer);
                if (gameSkinInfo != null)
                {
                    // Searches the side's skeleton info in order for the entry whose ID matches
                    // SkillID; the first match wins.
                    foreach (var skill in gameSkinInfo.SkillSkeletonInfo)
                    {
                        if (skill.ID == info.SkillID)
                        {
                            _imgIcon.sprite = skill.Icon_UI;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Rows without a positive SkillID load the passive icon for the character.
                SetPassive(info.CharacterID);
            }
        }

        private void SetPassive(int characterID)
        {
            // Only the last three digits pick the sprite: character 12007 gives 7, which D3
            // formats as 007, so the name is character_passive_007.
            var id = characterID % 1000;
            var spriteName = PassiveSpritePrefix + id.ToString("D3");
            var passiveID = _passiveID;
            // The icon stays hidden until the sprite loads, and passiveID records this row's
            // passive for the check in the callback.
            _imgIcon.enabled = false;

            Singleton<TextureCacheData>.Inst.LoadData(spriteName, sprite =>
            {
                // The load can finish after the row was reused, so the result is dropped if the
                // image was destroyed, the row now shows a skill, or its passive changed. A null
                // sprite leaves the icon hidden.
                if (_imgIcon == null || _skillID > 0 || _passiveID != passiveID)
                    return;

                _imgIcon.sprite = sprite;
                _imgIcon.enabled = sprite != null;
            });
        }
    }
}
