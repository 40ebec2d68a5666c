/*
 * Folds a player's per-skill and per-effect statistics into the rows that CanvasResultData builds.
 * It also fills the player's sword, shield and block totals. A statistic with a positive SkillID
 * adds into the matching skill row. A negative SkillID is an effect code that becomes a skill
 * column, a buff column or a labelled special value. The effect goes on the row of its source
 * skill or on a passive row for the character, which is created on demand at the front of the
 * list. Every row that is touched also receives the player's totals. All values are added to
 * existing ones, so running Apply twice on the same rows doubles them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utility.Singleton;

namespace Utility
{
    public static class ResultStatisticsBuilder
    {
        /// <summary>
        /// These values are written to a passive row's SkillType according to its buff's type.
        /// </summary>
        private const int SkillTypeAttack = 10;
        private const int SkillTypeDefense = 20;

        /// <summary>
        /// Maps effect codes whose amount comes from HitValue to a special kind. Its keys do not
        /// overlap with EffectKindByAtkValue.
        /// </summary>
        private static readonly Dictionary<int, ResultSpecialKind> EffectKindByHitValue =
            new()
            {
                { -2, ResultSpecialKind.SelfHarm },
                { -5, ResultSpecialKind.IncreaseHeal },
                { -6, ResultSpecialKind.DecreaseHeal },
                { -24, ResultSpecialKind.ArmorIncrease },
                { -25, ResultSpecialKind.ArmorDecrease },
                { -26, ResultSpecialKind.ShieldIncrease },
                { -27, ResultSpecialKind.ShieldDecrease },
                { -7, ResultSpecialKind.EnemyEnergy },
                { -8, ResultSpecialKind.Energy },
                { -20, ResultSpecialKind.Interrupt },
                { -12, ResultSpecialKind.Dispel },
                { -13, ResultSpecialKind.Board },
                { -14, ResultSpecialKind.CreateCard },
                { -16, ResultSpecialKind.Miss }
            };

        /// <summary>
        /// Maps effect codes whose amount comes from AtkValue rather than HitValue.
        /// </summary>
        private static readonly Dictionary<int, ResultSpecialKind> EffectKindByAtkValue =
            new()
            {
                { -9, ResultSpecialKind.Control },
                { -22, ResultSpecialKind.BoardCover },
                { -23, ResultSpecialKind.Taunt }
            };

        public static void FillTotal(TotalInfo totalInfo, Player player)
        {
            // Hit totals are used when present, otherwise attack totals. For example, a null
            // damage-hit total with a damage-attack total of 120 gives Sword 120 and HasHitTotal
            // false.
            totalInfo.Sword = player.StatisticsTotalDmgHitValue ?? player.StatisticsTotalDmgAtkValue;
            totalInfo.Shield = player.StatisticsTotalDefHitValue ?? player.StatisticsTotalDefAtkValue;
            totalInfo.Block = player.StatisticsTotalBlockValue ?? 0;
            totalInfo.HasHitTotal = player.StatisticsTotalDmgHitValue != null;
        }

        public static bool IsInvincibleDisplay(SkillClass skillClass)
        {
            // Returns false when the skill or its SPECIAL_EFFECT list is null. Otherwise it is
            // true only if the list contains 7.
            return skillClass?.SPECIAL_EFFECT != null && skillClass.SPECIAL_EFFECT.Contains(7);
        }

        public static void Apply(List<ResultDataInfo> resultDataInfos, Player player, TotalInfo totalInfo)
        {
            if (player.Statistics == null)
                return;

            foreach (var statistic in player.Statistics)
            {
                // A statistic with a SkillID of 0 matches neither branch and is ignored.
                if (statistic.SkillID > 0)
                {
                    ApplySkillStatistic(resultDataInfos, statistic, totalInfo);
                }
                else if (statistic.SkillID < 0)
                {
                    ApplyEffectStatistic(resultDataInfos, statistic, player, totalInfo);
                }
            }
        }

        private static void ApplySkillStatistic(List<ResultDataInfo> resultDataInfos, Statistic statistic,
            TotalInfo totalInfo)
        {
            // A statistic for a skill that has no row built in advance is dropped.
            var target = resultDataInfos.FirstOrDefault(info => info.SkillID == statistic.SkillID);
            if (target == null)
                return;

            SetRowTotal(target, totalInfo);
            // The card count keeps the largest value reported, while the other values are summed.
            target.CardCount = Math.Max(target.CardCount, statistic.CardCount);

            // A BuffID of -1 adds to the skill's own columns. Any other non-zero BuffID adds to
            // the buff columns. A BuffID of 0 only updates the totals and the card count.
            if (statistic.BuffID == -1)
            {
                target.SkillAtkValue += statistic.AtkValue;
                target.SkillHitValue += statistic.HitValue;
                target.SkillBlockValue += statistic.BlockValue;
                return;
            }

            if (statistic.BuffID != 0)
            {
                // If several buffs report for one skill, the last BuffID seen is the one shown.
                target.BuffID = statistic.BuffID;
                target.BuffAtkValue += statistic.AtkValue;
                target.BuffHitValue += statistic.HitValue;
                target.BuffBlockValue += statistic.BlockValue;
            }
        }

        private static void ApplyEffectStatistic(List<ResultDataInfo> resultDataInfos, Statistic statistic, Player player,
            TotalInfo totalInfo)
        {
            // Effect codes not listed in IsDisplayedEffect are discarded before any row is
            // created.
            if (!IsDisplayedEffect(statistic))
                return;

            var target = statistic.SourceSkillID > 0
                ? resultDataInfos.FirstOrDefault(info => info.SkillID == statistic.SourceSkillID)
                : null;
            // Falls back to the character's passive row when the source skill has no row or there
            // is no source skill. This can still give null if the buff's type removes the passive
            // row.
            target ??= GetPassiveRow(resultDataInfos, statistic, player);
            if (target == null)
                return;

            SetRowTotal(target, totalInfo);

            var value = statistic.HitValue;
            switch (statistic.SkillID)
            {
                case -1:
                    ApplyTalentEffect(target, statistic);
                    break;
                // For code -3, a positive value adds to the reduction column. A negative value is
                // recorded as damage taken, and AddSpecial drops a zero.
                case -3:
                    if (value > 0)
                    {
                        target.ReductionHitValue += value;
                    }
                    else
                    {
                        AddSpecial(target, ResultSpecialKind.DamageTaken, value);
                    }

                    break;
                case -4:
                    // The sign alone chooses between increase and decrease. AddSpecial stores the
                    // absolute value.
                    AddSpecial(target, value > 0 ? ResultSpecialKind.IncreaseReduction : ResultSpecialKind.DecreaseReduction, value);
                    break;
                default:
                    // The attack-keyed map is checked first. Because the two maps share no keys,
                    // the order does not change the result.
                    if (EffectKindByAtkValue.TryGetValue(statistic.SkillID, out var atkKind))
                    {
                        AddSpecial(target, atkKind, statistic.AtkValue);
                    }
                    else if (EffectKindByHitValue.TryGetValue(statistic.SkillID, out var hitKind))
                    {
                        AddSpecial(target, hitKind, value);
                    }

                    break;
            }
        }

        private static void ApplyTalentEffect(ResultDataInfo target, Statistic statistic)
        {
            // On a real skill row, a talent effect counts as buff output. On the passive row,
            // whose SkillID is -1, it goes into the skill columns instead.
            if (target.SkillID > 0)
            {
                target.BuffID = statistic.BuffID;
                target.BuffAtkValue += statistic.AtkValue;
                target.BuffHitValue += statistic.HitValue;
                target.BuffBlockValue += statistic.BlockValue;
                return;
            }

            target.SkillAtkValue += statistic.AtkValue;
            target.SkillHitValue += statistic.HitValue;
            target.SkillBlockValue += statistic.BlockValue;
        }

        private static bool IsDisplayedEffect(Statistic statistic)
        {
            switch (statistic.SkillID)
            {
                case -27:
                case -26:
                case -25:
                case -24:
                case -23:
                case -22:
                case -20:
                case -16:
                case -14:
                case -13:
                case -12:
                case -9:
                case -7:
                case -6:
                case -5:
                case -4:
                case -3:
                case -2:
                case -1:
                    return true;
                case -8:
                    // Code -8 is shown only when the buff's absolute ID differs from its source
                    // skill. For example, BuffID -305 with source 305 is hidden, while BuffID -400
                    // with source 305 is kept.
                    return Math.Abs(statistic.BuffID) != statistic.SourceSkillID;
                default:
                    return false;
            }
        }

        private static ResultDataInfo GetPassiveRow(List<ResultDataInfo> resultDataInfos, Statistic statistic, Player player)
        {
            // A character has at most one passive row, found by PassiveID. If none exists, a new
            // row is created and put at index 0, which places it ahead of the skill rows.
            var target = resultDataInfos.FirstOrDefault(info => info.PassiveID == player.CharacterID);
            if (target == null)
            {
                target = CreatePassiveDataInfo(player);
                resultDataInfos.Insert(0, target);
            }

            // Only codes -3, -2 and -1 look at the buff table to set the row's type. The other
            // effects use the passive row as it is.
            return statistic.SkillID switch
            {
                -3 or -2 or -1 => ApplyBuffSkillType(target, resultDataInfos, statistic.BuffID),
                _ => target
            };
        }

        private static ResultDataInfo ApplyBuffSkillType(ResultDataInfo passive, List<ResultDataInfo> resultDataInfos, int buffID)
        {
            var buffClass = BuffTable.Inst.FindDataByID(buffID);
            // A buff missing from BuffTable, or one with an unlisted type, leaves the row
            // unchanged.
            if (buffClass == null)
                return passive;

            switch (buffClass.BUFF_TYPE)
            {
                case "正性攻擊":
                case "正性防禦":
                case "天賦正性攻擊":
                case "天賦正性防禦":
                    // The last statistic processed decides the passive row's SkillType.
                    passive.SkillType = SkillTypeDefense;
                    break;
                case "負性攻擊":
                case "負性防禦":
                case "天賦負性攻擊":
                case "天賦負性防禦":
                    passive.SkillType = SkillTypeAttack;
                    break;
                // This buff type takes the passive row out of the list and returns null, so the
                // caller drops the statistic.
                case "場景":
                    resultDataInfos.Remove(passive);
                    return null;
            }

            return passive;
        }

        private static ResultDataInfo CreatePassiveDataInfo(Player player)
        {
            // The skin ID is copied only onto passive rows. The rows built in SetSkillIDs do not
            // set it.
            return new ResultDataInfo
            {
                Account = player.Account,
                CharacterID = player.CharacterID,
                CharacterSkinID = player.CharacterSkinID,
                PassiveID = player.CharacterID,
                SkillID = -1,
                BuffID = -1
            };
        }

        private static void AddSpecial(ResultDataInfo target, ResultSpecialKind kind, int value)
        {
            // Zero amounts are ignored, so no empty special entries are created.
            if (value == 0)
                return;

            // Keeps one entry per kind and adds absolute values. For example, -30 and then -20 for
            // the same kind gives one entry of 50.
            var absValue = Math.Abs(value);
            var special = target.Specials.FirstOrDefault(item => item.Kind == kind);
            if (special == null)
            {
                target.Specials.Add(new ResultSpecialValue { Kind = kind, Value = absValue });
                return;
            }

            special.Value += absValue;
        }

        private static void SetRowTotal(ResultDataInfo target, TotalInfo totalInfo)
        {
            // Copies the player's totals onto each row that a statistic touches. Rows that are
            // never touched keep their default totals.
            target.TotalShieldValue = totalInfo.Shield;
            target.TotalAtkValue = totalInfo.Sword;
        }
    }
}
