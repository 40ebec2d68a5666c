/*
 * Keeps the player side's character state as CharacterState bit flags in one singleton, tagged
 * with the fixed target "1p" that its skill events and skin refreshes carry. State changes update
 * the bits before acting: AddState and RemoveState go on to SetData, which raises
 * CharacterSkillEvent triggers for stun, sleep, poison and burning, while SetForm replaces the
 * form bits and calls CharacterFormSkin.Refresh. CharacterFormSkin reads HasState here only when
 * the target is "1p", to turn form flags into a skin index. ResetBuff turns a list of buff names
 * into RemoveState calls and reset events.
 */
using System.Collections.Generic;
using GameCharacter;
using Utility.Singleton;

namespace Utility
{
    public class CharacterUserStatus : Singleton<CharacterUserStatus>
    {
        /// <summary>
        /// Matches CharacterFormSkin's user target, which is what routes its form lookups and
        /// kept-buff checks to this singleton and UserKeepBuffReleaseID.
        /// </summary>
        private string target = "1p";
        /// <summary>
        /// Bits are combined with | and cleared with &amp; ~; an empty result is replaced by Idle
        /// in RemoveState and SetForm.
        /// </summary>
        private CharacterState currentState = CharacterState.Idle;

        /// <summary>
        /// Clears all flags, forms included, then refreshes the user's bound skins, which can still
        /// show skin 2 or 3 if entangle or tear buffs are active.
        /// </summary>
        public void Initialize()
        {
            currentState = CharacterState.Idle;
            CharacterFormSkin.Refresh(target);
        }
        /// <summary>
        /// The event fires on every call, even for bits already set; form flags added this way
        /// reach skins only at the next Refresh.
        /// </summary>
        public void AddState(CharacterState state)
        {
            currentState |= state;
            SetData(state, true);
        }
        // 型態切換：覆蓋整組型態 flag（型態 1–3 為互斥組），不清掉其他狀態。
        public void SetForm(CharacterState form)
        {
            // Example: Sleep|Type_02 with form Type_01 becomes Sleep, then Sleep|Type_01; non-form
            // bits in form are ignored.
            currentState &= ~CharacterFormSkin.FormMask;
            currentState |= form & CharacterFormSkin.FormMask;

            if (currentState == CharacterState.None)
            {
                currentState = CharacterState.Idle;
            }
            // Refresh must come after the bit change, since the skin index is derived from
            // HasState here.
            CharacterFormSkin.Refresh(target);
        }
        public void RemoveState(CharacterState state)
        {
            // Without this guard, removing an absent stun or sleep would still send an Idle event.
            if (!HasState(state))
            {
                return;
            }

            currentState &= ~state;
            if (currentState == CharacterState.None)
            {
                currentState = CharacterState.Idle;
            }
            SetData(state, false);
        }
        /// <summary>
        /// Stun and Sleep send their own event when added and an Idle event when removed, Poison
        /// and Burning only when added; combined masks and other flags fall through with no event.
        /// </summary>
        public void SetData(CharacterState state, bool type)
        {
            switch (state)
            {
                case CharacterState.Stun: // 眩暈
                    if (type)
                        CharacterSkillEvent.Trigger(CharacterSkillEventType.Daze, 0, 0, 0, 0, false, target);
                    else
                        CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, 0, 0, 0, 0, true, target);
                    break;
                case CharacterState.Sleep: // 睡眠
                    if (type)
                        CharacterSkillEvent.Trigger(CharacterSkillEventType.Sleep, 0, 0, 0, 0, false, target);
                    else
                        CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, 0, 0, 0, 0, true, target);
                    break;
                case CharacterState.Poison: // 中毒
                    if (type)
                        CharacterSkillEvent.Trigger(CharacterSkillEventType.Poison, 0, 0, 0, 0, false, target);
                    break;
                case CharacterState.Burning: // 燃燒
                    if (type)
                        CharacterSkillEvent.Trigger(CharacterSkillEventType.Burning, 0, 0, 0, 0, false, target);
                    break;
            }
        }
        // 是否暈眩中
        public bool IsStun()
        {
            if (HasState(CharacterState.Stun))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        // 是否睡眠中
        public bool IsSleep()
        {
            if (HasState(CharacterState.Sleep))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        // 是否施法中
        public bool IsCasting()
        {
            if (HasState(CharacterState.Casting))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        // 是否逆讀條中
        public bool IsChanneling()
        {
            if (HasState(CharacterState.Channeling))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        // 檢查指定状态
        public bool HasState(CharacterState state)
        {
            // Any overlapping bit counts, so a mask of several flags is true when just one of them
            // is active.
            return (currentState & state) != 0;
        }
        // 获取当前所有状态的字符串表示
        public string GetCurrentStates()
        {
            // The output order is fixed by the checks below; e.g. Idle|Casting gives the Idle
            // text, then the casting text.
            if (currentState == CharacterState.None)
                return CharacterStateStr.Stateless; // 無狀態

            var states = new List<string>();

            if (HasState(CharacterState.Idle))
                states.Add(CharacterStateStr.Idle);
            if (HasState(CharacterState.Stun))
                states.Add(CharacterStateStr.Daze); // 暈眩
            if (HasState(CharacterState.Sleep))
                states.Add(CharacterStateStr.Sleep); // 睡眠
            if (HasState(CharacterState.Freeze))
                states.Add(CharacterStateStr.Frozen); // 冰凍
            if (HasState(CharacterState.Casting))
                states.Add(CharacterStateStr.Casting); // 施法
            if (HasState(CharacterState.Channeling))
                states.Add(CharacterStateStr.Reverse_Casting); // 逆讀條
            if (HasState(CharacterState.Shield))
                states.Add(CharacterStateStr.Raise_Shield); // 舉盾
            if (HasState(CharacterState.Action_07_A))
                states.Add(CharacterStateStr.Attack_Actions_007); // 007攻擊動作
            if (HasState(CharacterState.Action_07_B))
                states.Add(CharacterStateStr.Defensive_Actions_007); // 007防禦動作
            if (HasState(CharacterState.Action_07_C))
                states.Add(CharacterStateStr.Concerto_Actions_007); // 007協奏動作
            if (HasState(CharacterState.Action_07_Finish))
                states.Add(CharacterStateStr.Finish_Actions_007); // 007動作結束
            if (HasState(CharacterState.Type_01))
                states.Add(CharacterStateStr.Type_01); // 型態1
            if (HasState(CharacterState.Type_02))
                states.Add(CharacterStateStr.Type_02); // 型態2
            if (HasState(CharacterState.Type_03))
                states.Add(CharacterStateStr.Type_03); // 型態3
            return states.Count > 0 ? string.Join(", ", states) : CharacterStateStr.Stateless;
        }
        // 重置 Buff
        // attributes：属性值
        public void ResetBuff(List<string> attributes, string target)
        {
            // Names are handled one by one in list order; unknown names and names with empty
            // branches change nothing.
            foreach (var data in attributes)
            {
                switch (data)
                {
                    case "暈眩":
                        RemoveState(CharacterState.Stun);
                        // Events here take the parameter target, and IsSleep and IsStun are read
                        // after the removal, so they give the remaining flags.
                        GameCharacter.GameCharacterEvent.Trigger(GameCharacter.GameCharacterEventType.ResetStun, false, GameCharacter.EnergyBarPowerType.Basic, null, IsSleep(), IsStun(), target);
                        break;
                    case "冰凍":
                        RemoveState(CharacterState.Freeze);
                        // The freeze reset event always passes false for both sleep and stun.
                        GameCharacter.GameCharacterEvent.Trigger(GameCharacter.GameCharacterEventType.ResetFreeze, false, GameCharacter.EnergyBarPowerType.Basic, null, false, false, target);
                        break;
                    case "燃燒":
                        // No event follows these removals, because SetData ignores Burning and
                        // Poison on removal.
                        RemoveState(CharacterState.Burning);
                        break;
                    case "中毒":
                        RemoveState(CharacterState.Poison);
                        break;
                    case "睡眠":
                        RemoveState(CharacterState.Sleep);
                        GameCharacter.GameCharacterEvent.Trigger(GameCharacter.GameCharacterEventType.ResetSleep, false, GameCharacter.EnergyBarPowerType.Basic, null, IsSleep(), IsStun(), target);
                        break;
                    case "沈默":
                        break;
                    case "反傷":
                        break;
                    case "被反傷":
                        break;
                    case "持續傷害":
                        break;
                    case "持續治療":
                        break;
                    case "其他":
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
