/*
 * Previews the local player's combo result on one of sixteen tip boxes. Table GameEvents keep a
 * copy of the local player's cards. A SelectCombo ComboEvent then looks up the card at the first
 * selected position and resolves its skill row at the current skill level. It scales damage, heal
 * or defence and the interrupt and anti-break values by per-combo config lists, and shows them on
 * the box whose CharacterModuleID equals the last selected entry. Reset events, a table result, or
 * a one-entry selection hide every box, and Initialize must run before events arrive because the
 * box list starts empty.
 */
using System.Collections.Generic;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Handles two event channels; RegisterEvent adds both subscriptions and UnregisterEvent
    /// removes them.
    /// </summary>
    public class CanvasCombo : BaseUIController, 
        IEventListener<ComboEvent>, 
        IEventListener<GameEvent>
    {
        /// <summary>
        /// Must equal the number of children named comboTipBox (0) to comboTipBox (15), since
        /// Initialize looks each one up by that name.
        /// </summary>
        private const int COMBO_TIP_BOX_COUNT = 16;
        private const int DEFAULT_SKILL_LEVEL = 10;
        private const int STAT_DIVISOR = 10000;
        /// <summary>
        /// Anti-break value sent for super armour or immunity skills; ComboTipCharacter prints a
        /// caret instead of this number.
        /// </summary>
        private const int ANTI_BREAK_UNBREAKABLE = 9999;
        private const int CARD_GAME_TYPE_SOLO = 2;
        
        /// <summary>
        /// Codes compared with SkillClass.SKILL_TYPE; a type outside this set leaves damage, heal
        /// and defence all at 0.
        /// </summary>
        private const int SKILL_TYPE_ATTACK = 10;
        private const int SKILL_TYPE_HEAL = 20;
        private const int SKILL_TYPE_DEF = 21;
        private const int SKILL_TYPE_DODGE = 22;
        private const int SKILL_TYPE_REFLECT = 23;
        private const int SKILL_TYPE_REVIVAL = 24;
        
        /// <summary>
        /// Codes looked for in SkillClass.SPECIAL_EFFECT; ComboTipCharacter declares the same two
        /// values, and both copies must stay equal.
        /// </summary>
        private const int SPECIAL_EFFECT_SUPERARMOR = 1;
        private const int SPECIAL_EFFECT_IMMUNITY = 7;
        
        /// <summary>
        /// Filled once by Initialize in name order, so index i holds comboTipBox (i).
        /// </summary>
        private readonly List<ComboTipCharacter> _comboTipCharacters = new List<ComboTipCharacter>();
        /// <summary>
        /// Local player's cards from the latest table event; replaced as a whole, never merged.
        /// </summary>
        private readonly List<CardInfo> _cardInfoList = new List<CardInfo>();

        public void OnEventTrigger(ComboEvent events)
        {
            switch (events.Type)
            {
                // The first selected entry is treated as the card position and the last as the
                // target box's module ID; with an empty list every box stays hidden after the
                // reset.
                case ComboEventType.SelectCombo:
                    ResetTipBox();
                    if (events.SelectList.Count > 0)
                    {
                        SelectCombo(
                            events.SelectList[0], 
                            events.SelectList[events.SelectList.Count - 1], 
                            events.SelectList.Count);
                    }
                    break;
                
                case ComboEventType.ResetCombo:
                    ResetTipBox();
                    break;
            }
        }

        public void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                case GameEventType.TableCardInfo:
                    // The null-conditional chain passes null for an event without a payload, and
                    // UpdateCardInfoFromPlayers then keeps the previous card list.
                    UpdateCardInfoFromPlayers(events.TableCardInfo?.Players);
                    break;
                
                case GameEventType.TableFight:
                    UpdateCardInfoFromPlayers(events.TableFight?.Players);
                    break;
                
                case GameEventType.UserReset:
                    UpdateCardInfoFromPlayers(events.UserResetInfo?.TableInit?.Players);
                    break;
                
                case GameEventType.TableResult:
                    ResetTipBox();
                    break;
            }
        }

        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            
            for (int i = 0; i < COMBO_TIP_BOX_COUNT; i++)
            {
                // Each box's Initialization caches its icon and text objects; ShowTip and ResetTip
                // rely on those fields being set.
                var comboTipBox = Utilities
                    .Select(RootTransformCache, transform, $"comboTipBox ({i})")
                    .GetComponent<ComboTipCharacter>();
                
                comboTipBox.Initialization();
                _comboTipCharacters.Add(comboTipBox);
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<ComboEvent>(this);
            EventMGR.Subscribe<GameEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<ComboEvent>(this);
            EventMGR.UnSubscribe<GameEvent>(this);
        }

        /// <summary>
        /// Copies the cards of the first player whose Account equals the local user's and stops
        /// there. If no player matches, the old list is kept; if the match has null CardInfo, the
        /// list ends up empty.
        /// </summary>
        private void UpdateCardInfoFromPlayers(IEnumerable<Player> players)
        {
            if (players == null)
            {
                return;
            }

            foreach (var player in players)
            {
                if (player.Account != GameData.Inst.UserPlayerData.Account)
                {
                    continue;
                }

                _cardInfoList.Clear();
                if (player.CardInfo != null)
                {
                    _cardInfoList.AddRange(player.CardInfo);
                }
                return;
            }
        }

        #region Combo Logic

        private void ResetTipBox()
        {
            for (int i = 0; i < _comboTipCharacters.Count; i++)
            {
                _comboTipCharacters[i].ResetTip();
            }
        }

        /// <summary>
        /// Runs after ResetTipBox, so only the matching boxes can end up visible. A failed skill or
        /// character lookup returns early with every box still hidden, and a single selected entry
        /// counts as no combo.
        /// </summary>
        private void SelectCombo(int skillID, int selectIndex, int comboCount)
        {
            if (comboCount <= 1)
            {
                ResetTipBox();
                return;
            }

            SkillClass skillClass;
            int skillType;
            
            if (!TryGetSkillData(skillID, out skillClass, out skillType))
            {
                return;
            }

            int damage, heal, defend;
            if (!CalculateDamageValues(skillClass, skillType, comboCount, out damage, out heal, out defend))
            {
                return;
            }

            int interrupt, antiBreak;
            CalculateBreakValues(skillClass, skillType, comboCount, out interrupt, out antiBreak);

            // Every box with a matching module ID gets the same tip; if none matches, nothing is
            // shown.
            for (int i = 0; i < _comboTipCharacters.Count; i++)
            {
                if (_comboTipCharacters[i].CharacterModuleID == selectIndex)
                {
                    _comboTipCharacters[i].ShowTip(skillClass, damage, heal, defend, interrupt, antiBreak);
                }
            }
        }

        /// <summary>
        /// Linear scan for the first card whose PosID matches. Returns false when no card matches
        /// or the skill table has no row for that ID and level; skillType then stays 0.
        /// </summary>
        private bool TryGetSkillData(int posID, out SkillClass skillClass, out int skillType)
        {
            skillClass = null;
            skillType = 0;

            foreach (var card in _cardInfoList)
            {
                if (card.PosID == posID)
                {
                    int skillLevel = GetCurrentSkillLevel(card);
                    skillClass = SkillTable.Inst.FindDataByIDLevel(card.SkillID, skillLevel);
                    
                    if (skillClass != null)
                    {
                        skillType = skillClass.SKILL_TYPE;
                    }
                    break;
                }
            }

            return skillClass != null;
        }

        /// <summary>
        /// Level precedence: the tutorial level, then a fixed level in solo games, then the
        /// character's saved level for this skill. It falls back to DEFAULT_SKILL_LEVEL when the
        /// skill data or the entry is missing.
        /// </summary>
        private int GetCurrentSkillLevel(CardInfo card)
        {
            // 튜토리얼
            if (TutorialData.Inst.IsTutorial)
            {
                return TutorialData.Inst.SkillLevel;
            }

            // 솔로게임
            if (CacheData.Inst.GetCardGameType() == CARD_GAME_TYPE_SOLO)
            {
                return DEFAULT_SKILL_LEVEL;
            }

            // 일반 게임
            var skillData = CacheData.Inst.GetSkillObj(GameData.Inst.UserPlayerData.CharacterID);
            var skill = skillData?.Datas?.Find(x => x.ID == card.SkillID);
            
            return skill?.Level ?? DEFAULT_SKILL_LEVEL;
        }

        /// <summary>
        /// Reads the config entry for a one-based combo count. With five entries, comboCount 3
        /// reads index 2 and comboCount 9 is clamped to index 4; null or empty configs give 0,
        /// which zeroes every value scaled by it.
        /// </summary>
        private static int GetComboConfig(List<int> configs, int comboCount)
        {
            if (configs == null || configs.Count == 0)
            {
                return 0;
            }
            return configs[Mathf.Clamp(comboCount - 1, 0, configs.Count - 1)];
        }

        /// <summary>
        /// Values are fixed-point with STAT_DIVISOR as 1.0, and integer division truncates at each
        /// step. Example: ATTACK 2000 and BASE_VALUE 15000 give 2000*15000/10000 = 3000; a combo
        /// multiplier of 12000 then gives 3000*12000/10000 = 3600 damage. Only the output matching
        /// the skill type is set. Returns false only when the character level row is missing.
        /// </summary>
        private bool CalculateDamageValues(SkillClass skillClass, int skillType, int comboCount, out int damage, out int heal, out int defend)
        {
            damage = 0;
            heal = 0;
            defend = 0;

            int comboMultiplier = GetComboConfig(GameData.Inst.SettingLineConfing, comboCount);
            var characterLevel = CharacterLevelTable.Inst.FindDataByID(
                GameData.Inst.UserPlayerData.CharacterID, 
                GameData.Inst.UserPlayerData.CharacterLv);

            if (characterLevel == null)
            {
                return false;
            }

            switch (skillType)
            {
                case SKILL_TYPE_ATTACK:
                    int baseAttack = characterLevel.ATTACK * skillClass.BASE_VALUE / STAT_DIVISOR;
                    damage = baseAttack * comboMultiplier / STAT_DIVISOR;
                    break;

                case SKILL_TYPE_HEAL:
                case SKILL_TYPE_REVIVAL:
                    int baseHealing = characterLevel.HEALING * skillClass.BASE_VALUE / STAT_DIVISOR;
                    heal = baseHealing * comboMultiplier / STAT_DIVISOR;
                    break;

                case SKILL_TYPE_DEF:
                case SKILL_TYPE_DODGE:
                case SKILL_TYPE_REFLECT:
                    int baseDefense = characterLevel.HEALING * skillClass.BASE_VALUE / STAT_DIVISOR;
                    defend = baseDefense * comboMultiplier / STAT_DIVISOR;
                    break;
            }

            return true;
        }

        /// <summary>
        /// The combo bonus is added before dividing by 100, so INTERRUPTION_VALUE 250 with a bonus
        /// of 50 gives 300/100 = 3. An interruption value of 0 yields 0 whatever the bonus.
        /// </summary>
        private void CalculateBreakValues(SkillClass skillClass, int skillType, int comboCount, out int interrupt, out int antiBreak)
        {
            int interruptCombo = GetComboConfig(GameData.Inst.SettingInterruptionConfig, comboCount);
            int antiBreakCombo = GetComboConfig(GameData.Inst.SettingAntiBreakConfig, comboCount);

            // Interrupt calculation
            interrupt = skillClass.INTERRUPTION_VALUE != 0 
                ? (skillClass.INTERRUPTION_VALUE + interruptCombo) / 100 
                : 0;

            // AntiBreak calculation
            if (skillType == SKILL_TYPE_DODGE || skillType == SKILL_TYPE_REFLECT)
            {
                // This test comes first, so dodge and reflect skills get 0 even when they carry
                // super armour or immunity.
                antiBreak = 0;
            }
            else if (skillClass.SPECIAL_EFFECT.Contains(SPECIAL_EFFECT_SUPERARMOR) ||
                     skillClass.SPECIAL_EFFECT.Contains(SPECIAL_EFFECT_IMMUNITY))
            {
                // The special effect overrides the table value and its combo bonus.
                antiBreak = ANTI_BREAK_UNBREAKABLE;
            }
            else
            {
                antiBreak = (skillClass.ANTI_BREAK_VALUE + antiBreakCombo) / 100;
            }
        }

        #endregion
    }

    /// <summary>
    /// Event payload sent through EventMGR. Trigger reuses one static instance and overwrites Type
    /// and SelectList on every call.
    /// </summary>
    public struct ComboEvent
    {
        private static ComboEvent _event;
        
        public ComboEventType Type;
        public List<int> SelectList;

        /// <summary>
        /// SelectList defaults to null. The ResetCombo handler never reads it, but a SelectCombo
        /// trigger must pass a list because its handler reads Count.
        /// </summary>
        public static void Trigger(ComboEventType type, List<int> selectList = null)
        {
            _event.Type = type;
            _event.SelectList = selectList;
            EventMGR.SendNotify(_event);
        }
    }
}
