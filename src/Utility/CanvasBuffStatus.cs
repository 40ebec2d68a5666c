/*
 * Keeps a fixed row of buff icon slots and the per-side kept-buff registries on GameData in step
 * with table buff events for the single account held in _account. TableBuff and UserReset data
 * flow into ConvertTableBuff. There, icons for removed release IDs are cleared. SetData then fills
 * slots, registers new buffs through RegisterKeepBuff with their action, form, deafen and
 * layer-skin effects, and gathers the statuses still active. Finally, ProcessKeepBuffRemovals
 * undoes removed kept buffs while sparing those statuses. TableInit and TableResult wipe the
 * registries, layer stacks, deafen state and every slot. _account is not set in this class;
 * subclasses assign it on TableInit.
 */
using System.Collections.Generic;
using QUAMEDOR;
using UnityEngine;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// OnEventTrigger is virtual so a subclass can choose the account before this shared handling
    /// runs; events arrive only while subscribed through RegisterEvent.
    /// </summary>
    public class CanvasBuffStatus : BaseUIController, IEventListener<GameEvent>
    {
        /// <summary>
        /// Side keys for status, layer-skin and skill-event calls; RegisterKeepBuff returns one of
        /// them so ApplyBuffStatusEffects knows which side to affect.
        /// </summary>
        private const string UserTarget = "1p";
        private const string PlayerTarget = "2p";
        /// <summary>
        /// A BUFF_ICON equal to this value gets no slot, the same as an empty BUFF_ICON.
        /// </summary>
        private const string BuffIconNoDisplayValue = "1";
        /// <summary>
        /// A BUFF_FLAG containing this text skips the icon slot only; the buff is still registered
        /// and its statuses applied.
        /// </summary>
        private const string BuffFlagHideIcon = "隱藏圖示";
        /// <summary>
        /// A BUFF_FLAG containing this text keeps the slot but passes hideDuration true when the
        /// sprite arrives.
        /// </summary>
        private const string BuffFlagHideDuration = "隱藏持續時間";

        /// <summary>
        /// Parent found by the name "BuffStatus" under this transform; each of its children is one
        /// icon slot.
        /// </summary>
        protected RectTransform _buffStatus;
        /// <summary>
        /// Slot pool built once in InitializeUI in child order; nothing adds to it later, so when
        /// no slot is free a new icon is skipped with a warning.
        /// </summary>
        private List<BuffItemActor> _buffItemActors = new List<BuffItemActor>();
        /// <summary>
        /// Compared with the Account of each Player entry, and with GameData's user and enemy
        /// accounts, to pick which side's registry and states are touched.
        /// </summary>
        protected string _account = "";

        /// <summary>
        /// UserReset resets only the slots before rebuilding them from the snapshot and keeps the
        /// registries, so buffs already registered are not added again and their action, form and
        /// deafen effects are not reapplied.
        /// </summary>
        public virtual void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                case GameEventType.TableInit:
                    ClearBuffState();
                    break;

                case GameEventType.TableBuff:
                    ConvertTableBuff(events.TableBuff);
                    break;

                case GameEventType.UserReset:
                    // A reset without TableBuff data leaves slots and state untouched.
                    if (events.UserResetInfo?.TableBuff != null)
                    {
                        ResetActor();
                        ConvertTableBuff(events.UserResetInfo.TableBuff);
                    }
                    break;

                case GameEventType.TableResult:
                    ClearBuffState();
                    break;
            }
        }

        /// <summary>
        /// Each child gets a BuffItemActor, added when missing, and is reset so every slot starts
        /// empty.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _buffStatus = RootTransformCache.Select(transform, "BuffStatus").GetOrAddComponent<RectTransform>();
            for (int i = 0; i < _buffStatus.childCount; i++)
            {
                BuffItemActor itemActor = _buffStatus.GetChild(i).GetOrAddComponent<BuffItemActor>();
                itemActor.Reset();
                _buffItemActors.Add(itemActor);
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<GameEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<GameEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            ShowCanvas();
        }

        /// <summary>
        /// Order matters for each matching player: icons of removed IDs are cleared first, SetData
        /// then fills or updates slots and registers buffs, and kept-buff removals run last so they
        /// know which statuses are still held by surviving buffs. Null data, null Players and
        /// entries for other accounts are skipped.
        /// </summary>
        private void ConvertTableBuff(TableBuff data)
        {
            if (data?.Players == null)
            {
                return;
            }

            foreach (Player player in data.Players)
            {
                if (player == null || player.Account != _account)
                {
                    continue;
                }

                if (player.RemoveBuffReleaseIDs != null)
                {
                    Remove(player.RemoveBuffReleaseIDs);
                }

                List<TableBuffInfo> stateItemInfos = new List<TableBuffInfo>();

                // Null entries are dropped, and an entry with BuffID 0 passes only when its Status
                // list is non-null; all other entries pass unchanged.
                player.BuffInfo?.ForEach(element =>
                {
                    if (element == null)
                    {
                        return;
                    }

                    if (element.BuffID == 0)
                    {
                        if (element.Status != null)
                        {
                            stateItemInfos.Add(element);
                        }
                        return;
                    }
                    stateItemInfos.Add(element);
                });

                // Status names of buffs that stay on after this update; attributes listed here are
                // not reset when a removed buff shares them.
                HashSet<string> activeStatus = new HashSet<string>();
                SetData(stateItemInfos, player.RemoveBuffReleaseIDs, activeStatus);

                if (player.RemoveBuffReleaseIDs != null)
                {
                    ProcessKeepBuffRemovals(player.RemoveBuffReleaseIDs, activeStatus);
                }
            }
        }

        /// <summary>
        /// Assigns new empty dictionaries instead of running removals, so no ResetBuff, state
        /// removal or form change is done for the dropped entries; anything still holding the old
        /// dictionary objects keeps their contents.
        /// </summary>
        private void ClearBuffState()
        {
            Singleton<GameData>.Inst.UserKeepBuffReleaseID = new Dictionary<int, BuffClass>();
            Singleton<GameData>.Inst.PlayerKeepBuffReleaseID = new Dictionary<int, BuffClass>();
            CharacterFormSkin.ClearLayerStacks();
            DeafenController.Reset();
            ResetActor();
        }

        /// <summary>
        /// For each removed release ID found in this side's registry, the steps run in order. First
        /// its attributes are reset, minus still-active statuses. Next its 007 action is finished
        /// unless another kept buff has the same action. Then its form is cleared and deafen is
        /// popped on the user side. Last, the registry entry and layer stack are dropped and a
        /// layer-skin buff is refreshed. IDs absent from the registry are ignored, and an _account
        /// matching neither side changes nothing.
        /// </summary>
        private void ProcessKeepBuffRemovals(List<int> removeIds, HashSet<string> activeStatus)
        {
            foreach (int releaseId in removeIds)
            {
                if (_account == Singleton<GameData>.Inst.UserPlayerData.Account)
                {
                    if (Singleton<GameData>.Inst.UserKeepBuffReleaseID.ContainsKey(releaseId))
                    {
                        BuffClass removeBuffClass = Singleton<GameData>.Inst.UserKeepBuffReleaseID[releaseId];
                        Singleton<CharacterUserStatus>.Inst.ResetBuff(GetReleasedAttributes(removeBuffClass.BUFF_ATTRIBUTES, activeStatus), UserTarget);
                        // Checked while the entry is still in the registry, which is why
                        // HasOtherKeepBuffAction skips removedID itself.
                        if (!HasOtherKeepBuffAction(Singleton<GameData>.Inst.UserKeepBuffReleaseID, releaseId, removeBuffClass.ACTION))
                        {
                            TriggerAction07Finish(removeBuffClass.ACTION, true);
                        }
                        RemoveForm(removeBuffClass, true);
                        if (removeBuffClass.BUFF_ATTRIBUTES.Contains("隔音"))
                        {
                            // Popped by release ID, matching the Push done when RegisterKeepBuff
                            // first added this ID.
                            DeafenController.Pop(releaseId);
                        }
                        Singleton<GameData>.Inst.UserKeepBuffReleaseID.Remove(releaseId);
                        // The stack is removed before Refresh so the redrawn skin no longer counts
                        // this buff.
                        CharacterFormSkin.RemoveLayerStack(UserTarget, releaseId);
                        if (CharacterFormSkin.IsLayerSkinBuff(removeBuffClass))
                        {
                            CharacterFormSkin.Refresh(UserTarget);
                        }
                    }
                }
                else if (_account == Singleton<GameData>.Inst.EnemyPlayerData.Account)
                {
                    if (Singleton<GameData>.Inst.PlayerKeepBuffReleaseID.ContainsKey(releaseId))
                    {
                        BuffClass removeBuffClass = Singleton<GameData>.Inst.PlayerKeepBuffReleaseID[releaseId];
                        Singleton<CharacterEnemyStatus>.Inst.ResetBuff(GetReleasedAttributes(removeBuffClass.BUFF_ATTRIBUTES, activeStatus), PlayerTarget);
                        if (!HasOtherKeepBuffAction(Singleton<GameData>.Inst.PlayerKeepBuffReleaseID, releaseId, removeBuffClass.ACTION))
                        {
                            TriggerAction07Finish(removeBuffClass.ACTION, false);
                        }
                        RemoveForm(removeBuffClass, false);
                        Singleton<GameData>.Inst.PlayerKeepBuffReleaseID.Remove(releaseId);
                        CharacterFormSkin.RemoveLayerStack(PlayerTarget, releaseId);
                        if (CharacterFormSkin.IsLayerSkinBuff(removeBuffClass))
                        {
                            CharacterFormSkin.Refresh(PlayerTarget);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the attributes not present in activeStatus. Example: attributes ["冰凍","中毒"] with
        /// activeStatus {"中毒"} yields ["冰凍"]. Null attributes give an empty list, and an empty set
        /// returns the same list instance rather than a copy.
        /// </summary>
        private static List<string> GetReleasedAttributes(List<string> attributes, HashSet<string> activeStatus)
        {
            if (attributes == null)
            {
                return new List<string>();
            }

            if (activeStatus.Count == 0)
            {
                return attributes;
            }

            List<string> releasedAttributes = new List<string>(attributes.Count);
            foreach (string attribute in attributes)
            {
                if (!activeStatus.Contains(attribute))
                {
                    releasedAttributes.Add(attribute);
                }
            }

            return releasedAttributes;
        }

        /// <summary>
        /// True only when another entry with a different key and a non-null value has the same
        /// non-empty ACTION; e.g. two kept buffs with action "007攻擊動作" mean removing one keeps
        /// Action_07_A. A null or empty action returns false.
        /// </summary>
        private static bool HasOtherKeepBuffAction(Dictionary<int, BuffClass> keepBuffs, int removedID, string action)
        {
            if (string.IsNullOrEmpty(action))
            {
                return false;
            }

            foreach (KeyValuePair<int, BuffClass> kvp in keepBuffs)
            {
                if (kvp.Key != removedID && kvp.Value != null && kvp.Value.ACTION == action)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps the three 007 action strings to Action_07_A, B or C and returns early for anything
        /// else, including null. On a match it removes that state, adds Action_07_Finish on the
        /// chosen side and fires an Idle skill event for that side's target.
        /// </summary>
        private void TriggerAction07Finish(string action, bool isUser)
        {
            CharacterState checkState;
            switch (action)
            {
                case "007攻擊動作":
                    checkState = CharacterState.Action_07_A;
                    break;
                case "007防禦動作":
                    checkState = CharacterState.Action_07_B;
                    break;
                case "007協奏動作":
                    checkState = CharacterState.Action_07_C;
                    break;

                default:
                    return;
            }

            string targetLayer = isUser ? UserTarget : PlayerTarget;
            if (isUser)
            {
                Singleton<CharacterUserStatus>.Inst.RemoveState(checkState);
                Singleton<CharacterUserStatus>.Inst.AddState(CharacterState.Action_07_Finish);
            }
            else
            {
                Singleton<CharacterEnemyStatus>.Inst.RemoveState(checkState);
                Singleton<CharacterEnemyStatus>.Inst.AddState(CharacterState.Action_07_Finish);
            }
            CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, target: targetLayer);
        }

        private void ResetActor()
        {
            foreach (BuffItemActor actor in _buffItemActors)
            {
                actor.Reset();
            }
        }

        /// <summary>
        /// Entries with BuffID 0, missing from BuffTable or of BUFF_TYPE "場景" are skipped entirely.
        /// Others may fill a slot, are always passed to RegisterKeepBuff, and have their statuses
        /// applied. Example: release ID 5 listed both in BuffInfo and in removeIds gets no slot and
        /// adds nothing to activeStatus, but still goes through RegisterKeepBuff, and
        /// ProcessKeepBuffRemovals then removes it.
        /// </summary>
        private void SetData(List<TableBuffInfo> stateItemInfos, List<int> removeIds, HashSet<string> activeStatus)
        {
            for (int i = 0, max = stateItemInfos.Count; i < max; i++)
            {
                TableBuffInfo buffInfo = stateItemInfos[i];
                if (buffInfo.BuffID == 0)
                {
                    continue;
                }

                BuffClass buffData = Singleton<BuffTable>.Inst.FindDataByID(buffInfo.BuffID);
                if (buffData == null)
                {
                    Debug.LogWarning($"[CanvasBuffStatus] BuffTable 查無 BuffID:{buffInfo.BuffID} ReleaseID:{buffInfo.BuffReleaseID}");
                    continue;
                }
                if (buffData.BUFF_TYPE == "場景")
                {
                    continue;
                }

                // A slot already holding this release ID is reused before a free one is taken, so
                // repeated updates for the same buff refresh in place.
                if (buffData.BUFF_ICON != "" && !buffData.BUFF_FLAG.Contains(BuffFlagHideIcon) && buffData.BUFF_ICON != BuffIconNoDisplayValue && (removeIds == null || !removeIds.Contains(buffInfo.BuffReleaseID)))
                {
                    BuffItemActor actor = FindActor(buffInfo.BuffReleaseID);
                    if (actor == null)
                    {
                        actor = GetActor();
                    }
                    if (actor == null)
                    {
                        Debug.LogWarning($"[CanvasBuffStatus] Buff 圖示槽位已滿，略過 BuffID:{buffInfo.BuffID} ReleaseID:{buffInfo.BuffReleaseID}");
                    }
                    else
                    {
                    // The slot gets the entry at once; the sprite and hideDuration follow in the
                    // load callback.
                    actor.SetData(buffInfo);
                    bool hideDuration = buffData.BUFF_FLAG.Contains(BuffFlagHideDuration);
                    int releaseID = buffInfo.BuffReleaseID;
                    Singleton<TextureCacheData>.Inst.LoadData($"{buffData.BUFF_ICON}_BuffIcon", (Sprite sprite) =>
                    {
                        // The load may finish after the slot was reset or reassigned; the null and
                        // release ID checks drop such late sprites.
                        if (actor == null || !actor.CheckReleaseID(releaseID))
                        {
                            return;
                        }
                        actor.SetData(buffInfo, sprite, hideDuration);
                    });
                    }
                }

                // Returns UserTarget, PlayerTarget, or an empty string when _account matches
                // neither side; statuses apply only with a side.
                string target = RegisterKeepBuff(buffData, buffInfo.BuffReleaseID, buffInfo.Stack);
                if (!string.IsNullOrEmpty(target) && buffInfo.Status != null)
                {
                    ApplyBuffStatusEffects(buffInfo.Status, target);
                    // Only statuses of buffs that stay on count as active for
                    // ProcessKeepBuffRemovals.
                    if (removeIds == null || !removeIds.Contains(buffInfo.BuffReleaseID))
                    {
                        activeStatus.UnionWith(buffInfo.Status);
                    }
                }
            }
        }

        /// <summary>
        /// UpdateLayerStack runs on every call, even for a known release ID. A new ID is added to
        /// the side's registry and gets its 007 action state, its form, a deafen push on the user
        /// side, and a skin refresh for layer-skin buffs. A known ID only refreshes the skin when
        /// UpdateLayerStack reports a change.
        /// </summary>
        private string RegisterKeepBuff(BuffClass buffData, int releaseID, int stack)
        {
            if (_account == Singleton<GameData>.Inst.UserPlayerData.Account)
            {
                bool stackChanged = CharacterFormSkin.UpdateLayerStack(UserTarget, buffData, releaseID, stack);
                if (!Singleton<GameData>.Inst.UserKeepBuffReleaseID.ContainsKey(releaseID))
                {
                    Singleton<GameData>.Inst.UserKeepBuffReleaseID.Add(releaseID, buffData);
                    ApplyAction07Add(buffData.ACTION, true);
                    ApplyForm(buffData, true);
                    if (buffData.BUFF_ATTRIBUTES.Contains("隔音"))
                    {
                        DeafenController.Push(releaseID);
                    }
                    if (CharacterFormSkin.IsLayerSkinBuff(buffData))
                    {
                        CharacterFormSkin.Refresh(UserTarget);
                    }
                }
                else if (stackChanged)
                {
                    CharacterFormSkin.Refresh(UserTarget);
                }
                return UserTarget;
            }

            if (_account == Singleton<GameData>.Inst.EnemyPlayerData.Account)
            {
                bool stackChanged = CharacterFormSkin.UpdateLayerStack(PlayerTarget, buffData, releaseID, stack);
                if (!Singleton<GameData>.Inst.PlayerKeepBuffReleaseID.ContainsKey(releaseID))
                {
                    Singleton<GameData>.Inst.PlayerKeepBuffReleaseID.Add(releaseID, buffData);
                    ApplyAction07Add(buffData.ACTION, false);
                    ApplyForm(buffData, false);
                    if (CharacterFormSkin.IsLayerSkinBuff(buffData))
                    {
                        CharacterFormSkin.Refresh(PlayerTarget);
                    }
                }
                else if (stackChanged)
                {
                    CharacterFormSkin.Refresh(PlayerTarget);
                }
                return PlayerTarget;
            }

            return "";
        }

        /// <summary>
        /// Uses the same action mapping as TriggerAction07Finish; unknown or null actions add
        /// nothing.
        /// </summary>
        private void ApplyAction07Add(string action, bool isUser)
        {
            CharacterState checkState;
            switch (action)
            {
                case "007攻擊動作":
                    checkState = CharacterState.Action_07_A;
                    break;
                case "007防禦動作":
                    checkState = CharacterState.Action_07_B;
                    break;
                case "007協奏動作":
                    checkState = CharacterState.Action_07_C;
                    break;

                default:
                    return;
            }

            if (isUser)
            {
                Singleton<CharacterUserStatus>.Inst.AddState(checkState);
            }
            else
            {
                Singleton<CharacterEnemyStatus>.Inst.AddState(checkState);
            }
        }

        /// <summary>
        /// A buff whose ParseForm gives None sets no form.
        /// </summary>
        private void ApplyForm(BuffClass buff, bool isUser)
        {
            CharacterState form = CharacterFormSkin.ParseForm(buff);
            if (form == CharacterState.None)
            {
                return;
            }
            if (isUser)
            {
                Singleton<CharacterUserStatus>.Inst.SetForm(form);
            }
            else
            {
                Singleton<CharacterEnemyStatus>.Inst.SetForm(form);
            }
        }

        /// <summary>
        /// Clears the form only when the side still holds this buff's form state; otherwise the
        /// current form is left alone.
        /// </summary>
        private void RemoveForm(BuffClass buff, bool isUser)
        {
            CharacterState form = CharacterFormSkin.ParseForm(buff);
            if (form == CharacterState.None)
            {
                return;
            }
            if (isUser)
            {
                if (Singleton<CharacterUserStatus>.Inst.HasState(form))
                {
                    Singleton<CharacterUserStatus>.Inst.SetForm(CharacterState.None);
                }
            }
            else if (Singleton<CharacterEnemyStatus>.Inst.HasState(form))
            {
                Singleton<CharacterEnemyStatus>.Inst.SetForm(CharacterState.None);
            }
        }

        /// <summary>
        /// Each of the five handled status names adds its CharacterState on the given side and
        /// fires the matching GameCharacterEvent with that target; other names change nothing here.
        /// Example: ["冰凍","中毒"] for "2p" adds Freeze and Poison to the enemy and fires two events.
        /// </summary>
        private void ApplyBuffStatusEffects(List<string> status, string target)
        {
            foreach (string state in status)
            {
                switch (state)
                {
                    case "暈眩":
                        if (target == UserTarget)
                        {
                            Singleton<CharacterUserStatus>.Inst.AddState(CharacterState.Stun);
                        }
                        else
                        {
                            Singleton<CharacterEnemyStatus>.Inst.AddState(CharacterState.Stun);
                        }
                        GameCharacter.GameCharacterEventType eventType = GameCharacter.GameCharacterEventType.Stun;
                        GameCharacter.GameCharacterEvent.Trigger(eventType, false, GameCharacter.EnergyBarPowerType.Basic, null, false, false, target, 0, null, null);
                        break;
                    case "冰凍":
                        if (target == UserTarget)
                        {
                            Singleton<CharacterUserStatus>.Inst.AddState(CharacterState.Freeze);
                        }
                        else
                        {
                            Singleton<CharacterEnemyStatus>.Inst.AddState(CharacterState.Freeze);
                        }
                        GameCharacter.GameCharacterEvent.Trigger(GameCharacter.GameCharacterEventType.Freeze, false, GameCharacter.EnergyBarPowerType.Basic, null, false, false, target, 0, null, null);
                        break;
                    case "燃燒":
                        if (target == UserTarget)
                        {
                            Singleton<CharacterUserStatus>.Inst.AddState(CharacterState.Burning);
                        }
                        else
                        {
                            Singleton<CharacterEnemyStatus>.Inst.AddState(CharacterState.Burning);
                        }
                        GameCharacter.GameCharacterEvent.Trigger(GameCharacter.GameCharacterEventType.Burning, false, GameCharacter.EnergyBarPowerType.Basic, null, false, false, target, 0, null, null);
                        break;
                    case "中毒":
                        if (target == UserTarget)
                        {
                            Singleton<CharacterUserStatus>.Inst.AddState(CharacterState.Poison);
                        }
                        else
                        {
                            Singleton<CharacterEnemyStatus>.Inst.AddState(CharacterState.Poison);
                        }
                        GameCharacter.GameCharacterEvent.Trigger(GameCharacter.GameCharacterEventType.Poison, false, GameCharacter.EnergyBarPowerType.Basic, null, false, false, target, 0, null, null);
                        break;
                    case "睡眠":
                        if (target == UserTarget)
                        {
                            Singleton<CharacterUserStatus>.Inst.AddState(CharacterState.Sleep);
                        }
                        else
                        {
                            Singleton<CharacterEnemyStatus>.Inst.AddState(CharacterState.Sleep);
                        }
                        GameCharacter.GameCharacterEvent.Trigger(GameCharacter.GameCharacterEventType.Sleep, false, GameCharacter.EnergyBarPowerType.Basic, null, false, false, target, 0, null, null);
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
                }
            }
        }

        /// <summary>
        /// Every slot gets CheckRemove for every ID, so work grows with slots times IDs.
        /// </summary>
        private void Remove(List<int> ids)
        {
            foreach (BuffItemActor actor in _buffItemActors)
            {
                foreach (int id in ids)
                {
                    actor.CheckRemove(id);
                }
            }
        }

        /// <summary>
        /// First slot whose CheckReleaseID matches, or null.
        /// </summary>
        private BuffItemActor FindActor(int releaseID)
        {
            foreach (BuffItemActor actor in _buffItemActors)
            {
                if (actor.CheckReleaseID(releaseID))
                {
                    return actor;
                }
            }
            return null;
        }

        /// <summary>
        /// The first slot whose Check returns true is used as a free slot; null makes SetData log a
        /// full row.
        /// </summary>
        private BuffItemActor GetActor()
        {
            foreach (BuffItemActor actor in _buffItemActors)
            {
                if (actor.Check())
                {
                    return actor;
                }
            }
            return null;
        }
    }
}
