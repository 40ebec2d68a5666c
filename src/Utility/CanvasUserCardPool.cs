/*
 * Drives the local player's card pool on the battle canvas. It turns server table events into the
 * slot layout, the selection line, lock colouring and card animations, and hands the visuals to
 * the selection, pool, position-state and card-creation components found in InitializeUI. Server
 * card lists are rebuilt into sortCardList, which is indexed by PosID and holds null for empty
 * slots, and most colouring passes walk that list by slot index. SelectCardCharacter owns the
 * selection unless IsServerDrivenSelect holds; in that case Table* events supply the chosen
 * PosIDs. A stun or sleep sets _isDebuff, which greys every slot and blocks unlocking until it
 * clears. ResetCardPool returns all of this state to empty.
 */
using DG.Tweening;
using QUAMEDOR;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utility.Event;
using Utility.Singleton;
using Random = System.Random;
using UnityEngine.UI;
using Utility.Other;
using GameCharacter;

namespace Utility
{
    /// <summary>
    /// Listens on seven event channels, which RegisterEvent and UnregisterEvent subscribe and
    /// release as one set. Each OnEventTrigger overload filters by type, and table packets are also
    /// filtered to the local account.
    /// </summary>
    public class CanvasUserCardPool : BaseUIController, IEventListener<GameEvent>, IEventListener<GameCharacterEvent>, IEventListener<TimeScaleEvent>,IEventListener<VibrationEvent>,IEventListener<ComboEvent>,IEventListener<LobbyEvent>,IEventListener<EffectLayerEvent>
    {
        /// <summary>
        /// Slot list that the animations and SendSelectCardGroup work on. StartCreateCardAni,
        /// StartChangeCardAni and SetResetCardPool assign it the very list passed in, often
        /// sortCardList itself, so an in-place edit to one can show in the other.
        /// </summary>
        public List<CardInfo> cardList = new List<CardInfo>();
        /// <summary>
        /// Latest 16-entry layout keyed by PosID, with null for an empty slot. It is rebuilt from
        /// each server card packet and is the list every colour and lock pass walks.
        /// </summary>
        public List<CardInfo> sortCardList = new List<CardInfo>();

        /// <summary>
        /// Selection as this client sees it. _checkSelectCardIndexList holds the last list the
        /// server reported, and UserSelectCardError rolls the first back to the second.
        /// </summary>
        private List<int> _currentSelectCardIndexList = new List<int>();
        private List<int> _checkSelectCardIndexList = new List<int>();

        /// <summary>
        /// Filled by SendSelectCardGroup as paired lists: entry k of _saveMoveCardIdxList is a slot
        /// whose card must move, and entry k of _saveMoveCardList is the slot it lands in.
        /// SetUserSkill passes both to SortCardPool.
        /// </summary>
        private List<int> _saveMoveCardIdxList = new List<int>();
        private List<int> _saveMoveCardList = new List<int>();

        /// <summary>
        /// Holds the PosIDs removed by the last shuffle, or the selection restored by a reset. A
        /// non-empty list makes SetTableShuffle take its removal branch.
        /// </summary>
        private List<int> skillCardIdxList = new List<int>();
        private List<int> _destoryCardIdxList = new List<int>();
        private List<PosStateInfo> _posStateInfos = new List<PosStateInfo>();
        /// <summary>
        /// PosIDs whose first TimeArgs was positive in the last TablePosState for this player; the
        /// colouring passes grey these slots. _unLockCardIdxList receives the other entries that
        /// were not skipped.
        /// </summary>
        private List<int> _blockCardIdxList = new List<int>();
        private List<int> _unLockCardIdxList = new List<int>();
        /// <summary>
        /// 本機勾過滑動鎖（block_slide）的牌 PosID 集合。
        /// 與傷害系 block 概念分開：
        ///   _blockCardIdxList：傷害系鎖定（沙漏/暈眩/睡眠），會把卡片變灰顯示
        ///   _slideLockIdxList：滑動鎖定（block_slide），只擋制定卡片/觸發
        /// 由 SelectCardCharacter.GetSlideLockIdxList() 在每次收到 TablePosState 後回填。
        /// </summary>
        private List<int> _slideLockIdxList = new List<int>();
        /// <summary>
        /// Raw card list from the last fight or shuffle packet. TableResult walks it to raise a
        /// destroy event per card.
        /// </summary>
        private List<CardInfo> _cardInfo = new List<CardInfo>();

        public int Position;
        /// <summary>
        /// Parent whose children are indexed by PosID. Selection marks and line points address its
        /// children directly, so any PosID used with it must be below its child count.
        /// </summary>
        public GameObject TargetPool;
        private GameObject _cardAniActiveList;

        public LineRenderer LineRenderer;

        /// <summary>
        /// Component references resolved by child name in InitializeUI. The methods below use them
        /// without null checks, so InitializeUI must run before any event or public call.
        /// </summary>
        private SelectCardCharacter _selectCardCharacter;
        private TargetCardPoolCharacter _targetCardPoolCharacter;
        private PosStateCharacter _posStateCharacter;

        private CardCreateAniCharacter _cardCreateAniCharacter;
        private UserCreateCardCharacter _userCreateCardCharacter;

        private bool _isClearingCard;
        /// <summary>
        /// Set only in EnterDebuffLock and cleared only in ExitDebuffLock. While it is true,
        /// SetCardColor drops every unlock request.
        /// </summary>
        private bool _isDebuff;
        // 我方發出 UserCancelSelect 後等待伺服器結果；若伺服器回 AlreadyAction，
        // 本地狀態基準與伺服器不同，需要後續批次觸發重判。
        private bool _isResetCancelPending;

        CanvasVibration canvasVibration;

        /// <summary>
        /// Plays the appear sound, adopts the new layout as cardList and lets the creation
        /// component animate only the slots listed in changeCardIdxList. Colours are recomputed in
        /// the completion callback, so they match the final layout rather than the one
        /// mid-animation.
        /// </summary>
        public void StartChangeCardAni(List<CardInfo> cardInfoList, List<CardInfo> originalList, List<int> changeCardIdxList)
        {
            SoundEvent.Trigger(
            SoundEventType.UIAudio,           // type
            SceneType.InGame,                 // scene
            SoundStateType.ItemClick,             // ← 這裡就是 SoundState
            "appear02",       // key
            false, false, 0f, 0f, false, (SoundListSO)null, false, (ClipInfo)null, false
            );
            cardList = cardInfoList;
            _userCreateCardCharacter.ChangeNormalCardAni(cardInfoList, TargetPool, changeCardIdxList, () => UnSelectCardColor(cardInfoList));
        }

        /// <summary>
        /// SkillAdd gets the sound and the normal-card creation animation, and every other mode
        /// gets the standard creation animation. In both cases cardList becomes the new list before
        /// the animation starts. originalList is the previous cardList when called from
        /// SetTableShuffle and a fresh empty list when called from TableFight.
        /// </summary>
        public void StartCreateCardAni(List<CardInfo> cardInfoList, List<CardInfo> originalList, string ModeState)
        {
            if (ModeState == "SkillAdd")
            {
                SoundEvent.Trigger(
                SoundEventType.UIAudio,           // type
                SceneType.InGame,                 // scene
                SoundStateType.ItemClick,             // ← 這裡就是 SoundState
                "appear02",       // key
                false, false, 0f, 0f, false, (SoundListSO)null, false, (ClipInfo)null, false
                );
                cardList = cardInfoList;
                _userCreateCardCharacter.CreateNormalCardAni(cardInfoList, originalList, TargetPool, () => UnSelectCardColor(cardInfoList));
            }
            else
            {
                cardList = cardInfoList;
                _userCreateCardCharacter.PlayCreateCardAni(cardInfoList, originalList, TargetPool, () => UnSelectCardColor(cardInfoList));
            }
        }

        /// <summary>
        /// Forwards the move pairs to the creation component, which slides cards inside TargetPool
        /// and then runs callback.
        /// </summary>
        public void SortCardPool(List<int> MoveCardList, List<int> isMoveCardList, List<CardInfo> newCardList, Action callback = null)
        {
            _userCreateCardCharacter.SortCardPool(MoveCardList, isMoveCardList, newCardList, TargetPool, callback);
        }

        public void CloseAllCard()
        {
            _targetCardPoolCharacter.CloseAllCard();
        }

        public void OpenSelectStatus(List<CardInfo> cardList)
        {
            _selectCardCharacter.OpenSelectStatus(cardList);
        }

        public void ResetSelectCard()
        {
            _selectCardCharacter.ResetSelectCard();
        }

        public void SetCardIsSelect(int index, bool active = false) => _targetCardPoolCharacter.SetCardIsSelect(index, active);

        public void SetCardDebuffState(int index, int mode, int buffID) => _posStateCharacter.SetCardDebuff(index, mode, buffID);
        
        /// <summary>
        /// Clears the line, then calls the default-argument SetCardIsSelect on every child of
        /// TargetPool. It therefore unmarks the whole pool, not only the current selection.
        /// </summary>
        public void ResetCardIsSelect()
        {
            LineRenderer.positionCount = 0;
            for (var i = 0; i < TargetPool.transform.childCount; i++)
                _targetCardPoolCharacter.SetCardIsSelect(i);
        }

        public void ClearAllCanUseHint()
        {
            _targetCardPoolCharacter.ClearAllCanUseHint();
        }

        public void SetCardIsBan(int index, bool active = false) => _targetCardPoolCharacter.SetCardIsBan(index, active);

        public void ResetCardIsBan() => _targetCardPoolCharacter.ResetCardIsBan();

        public void ResetCardColor() => _targetCardPoolCharacter.ResetCardColor();

        /// <summary>
        /// Example: while stunned, SetCardColor(3) does nothing, but SetCardColor(3, true) still
        /// greys slot 3. A lock is applied at once, while an unlock that arrives during a debuff is
        /// ignored.
        /// </summary>
        public void SetCardColor(int index, bool active = false)
        {
            //前端判斷中的區塊解除詢問後端送回解除結果，已經彈吐讓出控制權後用後端結果回來解除  
            if (active == true)
            {
                _targetCardPoolCharacter.SetCardColor(index, active);
                return;
            }

            if (_isDebuff == false)
            {
                _targetCardPoolCharacter.SetCardColor(index, active);
            }
        }

        public void SetDroppingCardLock(int posID, bool grey) => _userCreateCardCharacter.SetDroppingCardLock(posID, grey);
        /// <summary>
        /// After a plain highlight (active false), each slot of sortCardList that IsSlideLocked
        /// reports is greyed again by slot index. The active == true call skips this re-grey pass.
        /// </summary>
        public void SetSameCardColor(int index, bool active = false) 
        {
            _targetCardPoolCharacter.SetSameCardColor(index, active);
            // active=true 會把整池 LockGray 關掉；事後要補回滑動鎖的 Gray。
            if (active == false && sortCardList != null)
            {
                for (var i = 0; i < sortCardList.Count; i++)
                {
                    if (IsSlideLocked(sortCardList[i]))
                        _targetCardPoolCharacter.SetSlideLockGray(i);
                }
            }
        }
        public CardActor GetCardSkillInfo(int index) => _targetCardPoolCharacter.GetCardInfo(index);

        /// <summary>
        /// Uses substring tests, not equality. A layer name that contains several row words hides
        /// each of those rows, and the whole-pool keyword hides all groups on top of that. The row
        /// words map to groups 0 to 3.
        /// </summary>
        private void HideCard(string layer)
        {
            if (layer.Contains("第一排"))
                _targetCardPoolCharacter.HideGroup(0);
            if (layer.Contains("第二排"))
                _targetCardPoolCharacter.HideGroup(1);
            if (layer.Contains("第三排"))
                _targetCardPoolCharacter.HideGroup(2);
            if (layer.Contains("第四排"))
                _targetCardPoolCharacter.HideGroup(3);
            if (layer.Contains("全部"))
                _targetCardPoolCharacter.HideAllGroup();
        }

        /// <summary>
        /// Mirrors HideCard with the same substring matching, so one name can show several rows at
        /// once.
        /// </summary>
        private void ShowCard(string layer)
        {
            if (layer.Contains("第一排"))
                _targetCardPoolCharacter.ShowGroup(0);
            if (layer.Contains("第二排"))
                _targetCardPoolCharacter.ShowGroup(1);
            if (layer.Contains("第三排"))
                _targetCardPoolCharacter.ShowGroup(2);
            if (layer.Contains("第四排"))
                _targetCardPoolCharacter.ShowGroup(3);
            if (layer.Contains("全部"))
                _targetCardPoolCharacter.ShowAllGroup();
        }

        /// <summary>
        /// Must subscribe to exactly the set that UnregisterEvent removes, one call per listener
        /// interface on the class.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<GameEvent>(this);
            EventMGR.Subscribe<GameCharacterEvent>(this);
            EventMGR.Subscribe<TimeScaleEvent>(this);
            EventMGR.Subscribe<VibrationEvent>(this);
            EventMGR.Subscribe<ComboEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<EffectLayerEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<GameEvent>(this);
            EventMGR.UnSubscribe<GameCharacterEvent>(this);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
            EventMGR.UnSubscribe<VibrationEvent>(this);
            EventMGR.UnSubscribe<ComboEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<EffectLayerEvent>(this);
        }

        /// <summary>
        /// Acts only on layer events for this player's own side, and ignores the opponent's.
        /// </summary>
        public void OnEventTrigger(EffectLayerEvent events)
        {
            switch (events.Type)
            {
                case EffectLayerEventType.HideCardLayer:
                    if (events.IsSelf)
                        HideCard(events.Layer);
                    break;
                case EffectLayerEventType.ShowCardLayer:
                    if (events.IsSelf)
                        ShowCard(events.Layer);
                    break;
            }
        }

        /// <summary>
        /// A successful combo replaces the local selection with the event's list, stored by
        /// reference. An empty list leaves the current selection as it is.
        /// </summary>
        public void OnEventTrigger(ComboEvent events)
        {
            if (events.Type == ComboEventType.ComboSuccess)
            {
                if (events.SelectList.Count > 0)
                {
                    _currentSelectCardIndexList = events.SelectList;
                }
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.STARTMATCH)
            {
                // 一進場就先把舊戰場牌池清掉，避免進本機教學/戰鬥時短暫看到上一局還在轉場的牌。
                ResetCardPool();
            }
        }
        /// <summary>
        /// Does nothing when vibration is switched off in local settings. Otherwise each event type
        /// maps to one CanvasVibration call, using the event's time, size or hit flags.
        /// </summary>
        public void OnEventTrigger(VibrationEvent events)
        {
            if (LocalConfig.Inst.GetData().Vibration == false)
                return;
            switch (events.Type)
            {
                case VibrationEventType.IsAutoVibration:
                    canvasVibration.DoVibration(events.Time,events.Size);
                    break;
                case VibrationEventType.IsPopVibration:
                    canvasVibration.PopVibration(events.Time,events.Size);
                    break;
                case VibrationEventType.IsShortVibration:
                    canvasVibration.ShortVibration();
                    break;
                case VibrationEventType.IsHitVibration:
                    canvasVibration.DoHitVibration(events.IsUlt4th,events.IsCritHit);
                    break;
            }
        }
        /// <summary>
        /// Keeps the pool's jitter animation in step with time-scale changes: it resumes on an
        /// update and pauses on a stop.
        /// </summary>
        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.UpdateTimeScale:
                    _targetCardPoolCharacter.DoJitteringPlay();
                    break;
                case TimeScaleEventType.StopTimeScale:
                    _targetCardPoolCharacter.DoJitteringPause();
                    break;
            }
        }

        /// <summary>
        /// Only events that target "1p" count. Recovery unlocks only if the lock is held and the
        /// event carries neither IsSleep nor IsFaint, so a reset that still reports one of them
        /// keeps the lock. After unlocking, SetUserCancelSelectCard recolours every slot.
        /// </summary>
        public void OnEventTrigger(GameCharacterEvent events)
        {
            //把debuff的判斷拉出來自己管理，你來我去的不我能預判戰況
            switch (events.Type)
            {
                case GameCharacterEventType.Stun:
                case GameCharacterEventType.Sleep:
                    if (events.Target == "1p")
                        EnterDebuffLock();
                    break;
                case GameCharacterEventType.ResetStun:
                case GameCharacterEventType.ResetSleep:
                    if (events.Target == "1p" && _isDebuff && events.IsSleep == false && events.IsFaint == false)
                    {
                        ExitDebuffLock();
                        SetUserCancelSelectCard();
                    }
                    break;
            }
        }

        /// <summary>
        /// Disables selection, then wipes every trace of a pick in progress before resetting
        /// colours. That covers the pool's selection marks, the pointer state, both selection
        /// lists, the line and GameData.Inst.SelectCardIndex, where -1 is the "nothing picked"
        /// value the colouring passes test.
        /// </summary>
        private void EnterDebuffLock()
        {
            _isDebuff = true;
            _selectCardCharacter.SetIsCloseSelectStatus(true);
            _selectCardCharacter.SetDebuffLock(true);
            //封印解除時要還原能否點擊判斷
            _userCreateCardCharacter.SetDebuffGrey(true);

            _targetCardPoolCharacter.ResetCardSelect();
            _selectCardCharacter.ResetPointUp();
            GameData.Inst.SelectCardIndex = -1;
            _checkSelectCardIndexList = new List<int>();
            _currentSelectCardIndexList = new List<int>();
            LineRenderer.positionCount = 0;
            ResetCardColor();
        }

        /// <summary>
        /// Lifts the flag, the selection lock and the grey on dropping cards, but does not
        /// recompute colours. Callers follow it with SetUserCancelSelectCard or a full reset.
        /// </summary>
        private void ExitDebuffLock()
        {
            _isDebuff = false;
            _selectCardCharacter.SetDebuffLock(false);
            _userCreateCardCharacter.SetDebuffGrey(false);
        }

        public void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                // Resetting while the canvas is hidden means the pool reappears already empty.
                case GameEventType.TableInit:
                    //新增弱將設定，弱將開場沒有表演動畫
                    HideCanvas();
                    ResetCardPool();
                    ShowCanvas();
                    break;
                case GameEventType.TableCardInfo:
                {
                    var info = events.TableCardInfo;
                    SetTableShuffle(info);
                    break;
                }

                // Ignored in a manual tutorial. Otherwise only the entry whose account matches the
                // local player is used: its cards become _cardInfo, and the layout is rebuilt and
                // played with the creation animation, with an empty list as the previous layout.
                case GameEventType.TableFight:
                {
                    if (TutorialData.Inst.IsTutorial && !TutorialData.Inst.IsAuto)
                        break;
                    var info = events.TableFight;
                    cardList = new List<CardInfo>();
                    if (info.Players != null)
                    {
                        for (var i = 0; i < info.Players.Count; i++)
                        {
                            if (info.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                            {
                                var player = info.Players[i];
                                _cardInfo = player.CardInfo;
                                // Picks a target first-TimeArgs value. It tracks the smallest
                                // value seen but restarts from the next card whenever the running
                                // value is 0. Example: 5, 3, 7 gives 3, while 5, 0, 4 gives 4.
                                // Every card must carry at least one TimeArgs entry.
                                float targetTimeArgs = 0;
                                for (var j = 0; j < player.CardInfo.Count; j++)
                                {
                                    if (targetTimeArgs == 0)
                                    {
                                        targetTimeArgs = (player.CardInfo[j].TimeArgs[0]);
                                    }
                                    else if (player.CardInfo[j].TimeArgs[0] < targetTimeArgs)
                                    {
                                        targetTimeArgs = (player.CardInfo[j].TimeArgs[0]);
                                    }
                                }
                                // Each card that carries that value and a real PosID (not -1) is
                                // added once to _destoryCardIdxList.
                                for (var j = 0; j < player.CardInfo.Count; j++)
                                {
                                    if (player.CardInfo[j].TimeArgs[0] == targetTimeArgs && player.CardInfo[j].PosID != -1 && _destoryCardIdxList.Contains(player.CardInfo[j].PosID) == false)
                                    {
                                        _destoryCardIdxList.Add(player.CardInfo[j].PosID);
                                    }
                                }
                                // Expands the packet into 16 slots by PosID. A slot with no card
                                // stays null, and a duplicated PosID keeps its first card.
                                // Example: cards at PosIDs 0 and 5 fill slots 0 and 5, and the
                                // other 14 stay null.
                                sortCardList = new List<CardInfo>();
                                for (var cardIdx = 0; cardIdx < 16; cardIdx++)
                                {
                                    sortCardList.Add(null);
                                    if (player.CardInfo.FindIndex(data => data.PosID == cardIdx) > -1)
                                    {
                                        var targetIdx = player.CardInfo.FindIndex(data => data.PosID == cardIdx);
                                        sortCardList[cardIdx] = player.CardInfo[targetIdx];
                                    }
                                }
                                StartCreateCardAni(sortCardList, cardList, player.ModeState);
                            }
                        }
                    }

                    break;
                }

                // While locked, both lists are left alone. Otherwise the server's PosIDs become
                // the acknowledged list, and the current list comes from GetLocalSelectIndexList,
                // which ignores them unless selection is server-driven.
                case GameEventType.UserSelectCard:
                    //進入鎖定狀態不是自己操控的，不要再去取得
                    if (_isDebuff)
                        break;
                    var targetData = events.UserSelectCard;
                    _checkSelectCardIndexList = new List<int>(targetData.PosIDs ?? new List<int>());
                    _currentSelectCardIndexList = GetLocalSelectIndexList(_checkSelectCardIndexList);
                    break;

                // Same bookkeeping as UserSelectCard, but it also runs while locked. An empty
                // current selection also clears the picked-card index, and then colours are
                // recomputed against sortCardList.
                case GameEventType.UserUnselectCard:
                    var unselectData = events.UserUnselectCard;
                    _checkSelectCardIndexList = new List<int>(unselectData.PosIDs ?? new List<int>());
                    _currentSelectCardIndexList = GetLocalSelectIndexList(_checkSelectCardIndexList);

                    if (_currentSelectCardIndexList.Count == 0)
                    {
                        GameData.Inst.SelectCardIndex = -1;
                    }
                    UnSelectCardColor(sortCardList);
                    break;

                // A rejected selection first clears any pending reset cancel. While locked,
                // everything is simply cleared. Otherwise the slots the client added beyond the
                // server's list are unmarked, the server list is adopted, and the line is redrawn
                // through it. Example: local {1, 2, 3} against server {1, 2} unmarks slot 3 and
                // draws a two-point line.
                case GameEventType.UserSelectCardError:
                    _isResetCancelPending = false;
                    if (_isDebuff)
                    {
                        _checkSelectCardIndexList = new List<int>();
                        _currentSelectCardIndexList = new List<int>();
                        ResetCardIsSelect();
                        ClearAllCanUseHint();
                        break;
                    }

                    var nullIndex = _currentSelectCardIndexList.Except(_checkSelectCardIndexList).ToList();
                    for (var i = 0; i < nullIndex.Count; i++)
                    {
                        SetCardIsSelect(nullIndex[i]);
                    }

                    _currentSelectCardIndexList = new List<int>(_checkSelectCardIndexList);
                    _selectCardCharacter.SetSelectCardList(_currentSelectCardIndexList);
                    UnSelectCardColor(sortCardList);
                    OpenSelectStatus(sortCardList);
                    // Each point is the selected child's localPosition. useWorldSpace ends as
                    // false, so the LineRenderer reads those points in its own local space.
                    LineRenderer.positionCount = _currentSelectCardIndexList.Count;
                    if (_currentSelectCardIndexList.Count > 0)
                    {
                        LineRenderer.useWorldSpace = true;
                        for (var i = 0; i < _currentSelectCardIndexList.Count; i++)
                        {
                            SetCardIsSelect(_currentSelectCardIndexList[i], true);
                            LineRenderer.SetPosition(i, TargetPool.transform.GetChild(_currentSelectCardIndexList[i]).localPosition);
                        }
                        LineRenderer.useWorldSpace = false;
                    }

                    break;
                // Ignored in manual play. In server-driven mode it draws the line for the local
                // player's PosIDs.
                case GameEventType.TableSelectCard:
                    if (!IsServerDrivenSelect())
                        break;
                    var tableSelectData = events.TableSelectCard;
                    for (var i = 0; i < tableSelectData.Players.Count; i++)
                    {
                        if (tableSelectData.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                        {
                            DrawServerSelectLine(tableSelectData.Players[i].PosIDs);
                        }
                    }
                    break;
                // The first cancel result after SendResetCancelSelect only consumes the pending
                // flag, because that method already cleared the local state. Any other cancel
                // clears both lists, the selection component's list, the pool marks and the
                // pointer state.
                case GameEventType.UserCancelSelect:
                    if (_isResetCancelPending)
                    {
                        _isResetCancelPending = false;
                        break;
                    }
                    _checkSelectCardIndexList = new List<int>();
                    _currentSelectCardIndexList = new List<int>();
                    _selectCardCharacter.ResetSelectIndexList();
                    _targetCardPoolCharacter.ResetCardSelect();
                    _selectCardCharacter.ResetPointUp(false);
                    break;
                // Ignored in manual play. In server-driven mode it clears the local player's
                // lists, marks, line and hints.
                case GameEventType.TableCancelSelect:
                    if (!IsServerDrivenSelect())
                        break;
                    var isCancelData = events.TableCancelSelect;
                    for (var i = 0; i < isCancelData.Players.Count; i++)
                    {
                        if (isCancelData.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                        {
                            _checkSelectCardIndexList = new List<int>();
                            _currentSelectCardIndexList = new List<int>();
                            ResetCardIsSelect();
                            LineRenderer.positionCount = 0;
                            ClearAllCanUseHint();
                        }
                    }
                    break;
                // In server-driven mode every unselect clears the marks, then redraws from the
                // server list or clears the line when that list is empty, and moves on to the next
                // player. In manual play only an empty server list matters, and it clears the
                // display only when the local selection is empty too, so this packet never wipes a
                // pick in progress.
                case GameEventType.TableUnselectCard:
                {
                    var isCloseCardData = events.TableUnselectCard;
                    for (var i = 0; i < isCloseCardData.Players.Count; i++)
                    {
                        if (isCloseCardData.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                        {
                            var serverPosIDs = isCloseCardData.Players[i].PosIDs ?? new List<int>();

                            if (IsServerDrivenSelect())
                            {
                                ResetCardIsSelect();
                                if (serverPosIDs.Count == 0)
                                {
                                    LineRenderer.positionCount = 0;
                                    ClearAllCanUseHint();
                                }
                                else
                                {
                                    DrawServerSelectLine(serverPosIDs);
                                }
                                continue;
                            }

                            var localSelectedList = _selectCardCharacter.GetSelectIndexList();

                            if (serverPosIDs.Count == 0)
                            {
                                // 只有本機與伺服器狀態一致時，才清掉選擇狀態。
                                if (localSelectedList == null || localSelectedList.Count == 0)
                                {
                                    LineRenderer.positionCount = 0;
                                    ResetCardIsSelect();
                                    ClearAllCanUseHint();
                                }
                            }
                        }
                    }
                    break;
                }
                // A hit on the local player's entry reopens selection and recolours every slot
                // through SetUserCancelSelectCard.
                case GameEventType.TableHit:
                    var isTableHitData = events.TableHit;
                    for (var i = 0; i < isTableHitData.Players.Count; i++)
                    {
                        if (isTableHitData.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                        {
                            SetUserCancelSelectCard();
                        }
                    }

                    break;

                // Only the lists, line and hints are cleared here. The pool's selection marks and
                // SelectCardIndex keep their values.
                case GameEventType.UserReleaseSkill:
                    //組技時強制解除所有選擇狀態
                    _checkSelectCardIndexList = new List<int>();
                    _currentSelectCardIndexList = new List<int>();
                    LineRenderer.positionCount = 0;
                    ClearAllCanUseHint();
                    break;
              case GameEventType.TablePosState:
    // Processes only the local player's entry, and only that entry's presence triggers the
    // recolour at the end.
    var stateData = events.TableLock;
    bool block = false;
    for (var i = 0; i < stateData.Players.Count; i++) 
    {
        if (stateData.Players[i].Account == GameData.Inst.UserPlayerData.Account)
        {
            block = true;
            // All three lock lists are rebuilt from scratch for each packet, so a slot missing
            // from the new packet is no longer treated as locked.
            _blockCardIdxList = new List<int>();
            _unLockCardIdxList = new List<int>();
            _slideLockIdxList = new List<int>();
            _posStateInfos = stateData.Players[i].GetPosStateList();

            // 本機這次「勾了沙漏（block）還是滑動鎖（block_slide）」
            // 讓 _selectCardCharacter 自己看封包再回填自己的 block / _slideLockIdxList
            _selectCardCharacter.SetCurrentCardList(sortCardList);
            // SetCurrentCardList has to run before BlockSelectCardAsync so that the selection
            // component maps the packet against the current layout.
            _selectCardCharacter.BlockSelectCardAsync(stateData.Players[i].GetPosStateList());

            for (var j = 0; j < stateData.Players[i].GetPosStateList().Count; j++)
            {
                // Example: an entry with TimeArgs[0] of 2.5 goes to _blockCardIdxList, and one
                // with 0 goes to _unLockCardIdxList. Mode 12 and 13 entries go to neither list.
                var play = stateData.Players[i].GetPosStateList()[j];
                // 鎖定 和 防禦不能取用卡片
                if (play.Mode == 12 || play.Mode == 13)
                    continue;
                // 傷害系鎖定才算（會把牌變灰顯示）
                if (play.TimeArgs[0] > 0)
                {
                    _blockCardIdxList.Add(play.PosID);
                }
                else
                {
                    _unLockCardIdxList.Add(play.PosID);
                }
            }

            // 滑動鎖由 SelectCardCharacter 獨立存（_slideLockIdxList），
            // 但這裡也回填一份副本，給舊的 _blockCardIdxList 相關流程使用（例如 SetCardColor）
            _slideLockIdxList = new List<int>(_selectCardCharacter.GetSlideLockIdxList());
        }
    }
    if (block)
        UnSelectCardColor(sortCardList);
    break;
                // Reconnect path. After a full reset, the server's PosIDs become the skill,
                // current and acknowledged selection as one shared list object. The pool is then
                // rebuilt through SetResetCardPool and the selection may be cancelled. Last, the
                // stun or sleep lock is re-entered from the character status, because
                // ResetCardPool always exits it.
                case GameEventType.UserReset:
                    //在無顯示狀態下
                    if (events.UserResetInfo.TableInit.Players != null)
                    {
                        for (var i = 0; i < events.UserResetInfo.TableInit.Players.Count; i++)
                        {
                            if (events.UserResetInfo.TableInit.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                            {
                                ResetCardPool();
                                var player = events.UserResetInfo.TableInit.Players[i];
                                skillCardIdxList = player.PosIDs;
                                _currentSelectCardIndexList = skillCardIdxList;
                                _checkSelectCardIndexList = _currentSelectCardIndexList;

                                ResetTableCard targetCard = new ResetTableCard();
                                targetCard.Account = player.Account;
                                targetCard.CardInfo = player.CardInfo;
                                targetCard.PosIDs = player.PosIDs;
                                SetResetCardPool(targetCard);

                                // 斷線重連與精靈球 Reset 本機判斷
                                SendResetCancelSelect(events.UserResetInfo);

                                //重連時狀態用charsactor判斷
                                if (CharacterUserStatus.Inst.IsStun() || CharacterUserStatus.Inst.IsSleep())
                                    EnterDebuffLock();
                            }
                        }
                    }

                    break;
                // Raises a destroy event for each card of the last fight or shuffle packet, using
                // its PosID and attribute type, before the pool UI is reset.
                case GameEventType.TableResult:
                    for (var i = 0; i < _cardInfo.Count; i++)
                    {
                        SpineCardEvent.Trigger(SpineCardEventType.Destory, _cardInfo[i].PosID, _cardInfo[i].AttributesType);
                    }

                    ResetCardPool();
                    break;
                case GameEventType.ResetCardPool:
                    ResetCardPool();
                    break;
            }
        }

        /// <summary>
        /// Skipped in tutorials, when selection is server-driven and for auto-fight resets.
        /// Otherwise a cancel is sent, and only a successful send sets the pending flag and clears
        /// the local selection, marks, line and hints. A failed send leaves the restored selection
        /// in place.
        /// </summary>
        private void SendResetCancelSelect(UserResetInfo resetInfo)
        {
            if (TutorialData.Inst.IsTutorial || IsServerDrivenSelect())
                return;

            if (resetInfo != null && resetInfo.AutoFight)
                return;

            _isResetCancelPending = ClientSend.Inst.UserCancelSelect();
            if (!_isResetCancelPending)
                return;

            skillCardIdxList = new List<int>();
            _currentSelectCardIndexList = new List<int>();
            _checkSelectCardIndexList = new List<int>();
            _selectCardCharacter.ResetSelectIndexList();
            ResetCardIsSelect();
            LineRenderer.positionCount = 0;
            ClearAllCanUseHint();
        }

        /// <summary>
        /// True when the selection comes from server packets instead of the player: during record
        /// playback, while auto fight runs, or in an automatic tutorial.
        /// </summary>
        private bool IsServerDrivenSelect()
        {
            return CacheData.Inst.EnterRecord ||
                CanvasAutoFight.IsAutoRunning ||
                (TutorialData.Inst.IsTutorial && TutorialData.Inst.IsAuto);
        }

        /// <summary>
        /// In server-driven mode this returns a copy of the server list. In manual mode it returns
        /// the selection component's own list, with null turned into an empty list, and
        /// serverPosIDs is ignored.
        /// </summary>
        private List<int> GetLocalSelectIndexList(List<int> serverPosIDs)
        {
            if (IsServerDrivenSelect())
                return new List<int>(serverPosIDs ?? new List<int>());

            return _selectCardCharacter.GetSelectIndexList() ?? new List<int>();
        }

        /// <summary>
        /// A null list leaves everything as it is, and while locked the line is only cleared and no
        /// slot is marked. Each PosID is both marked selected and used as a TargetPool child index.
        /// </summary>
        private void DrawServerSelectLine(List<int> posIDs)
        {
            if (posIDs == null)
                return;

            if (_isDebuff)
            {
                LineRenderer.positionCount = 0;
                return;
            }

            LineRenderer.positionCount = posIDs.Count;
            LineRenderer.useWorldSpace = true;
            for (var i = 0; i < posIDs.Count; i++)
            {
                SetCardIsSelect(posIDs[i], true);
                LineRenderer.SetPosition(i, TargetPool.transform.GetChild(posIDs[i]).localPosition);
            }
            LineRenderer.useWorldSpace = false;
        }
        
        /// <summary>
        /// A missing card is never slide-locked. A card whose IsNormal is false is always treated
        /// as locked, whatever the slide-lock list holds.
        /// </summary>
        private bool IsSlideLocked(CardInfo card)
        {
            if (card == null) return false;
            return card.IsNormal == false || _slideLockIdxList.Contains(card.PosID);
        }

        /// <summary>
        /// 滑動鎖狀態變動時呼叫：先 ClearAllCanUseHint 清掉所有鎖效果，再依當前滑動鎖重新上鎖。
        /// </summary>
        public void RefreshUnlockedCardColor()
        {
            if (sortCardList == null) return;
            ClearAllCanUseHint();
            for (var i = 0; i < sortCardList.Count; i++)
            {
                if (sortCardList[i] == null) continue;
                // Each non-null slot gets one SetCardColor call. The slot is locked when the
                // player is debuffed, damage-blocked or slide-locked; otherwise the call is an
                // unlock. Null slots keep the cleared state.
                var hasDamageLock = _isDebuff || _blockCardIdxList.Contains(sortCardList[i].PosID) || IsSlideLocked(sortCardList[i]);
                SetCardColor(i, hasDamageLock);
            }
        }

        /// <summary>
        /// Reopens selection and recolours each slot of sortCardList. Skill cards are greyed when
        /// debuffed, damage-blocked or slide-locked. When nothing is picked they are unlocked; when
        /// a card is picked, the pool colours are reset and matching cards highlighted instead.
        /// Plain cards and null slots ignore _blockCardIdxList: they are greyed only when
        /// slide-locked and are left untouched while debuffed.
        /// </summary>
        public void SetUserCancelSelectCard(bool isBlock = false)
        {
            _selectCardCharacter.SetIsCloseSelectStatus(false);
            OpenSelectStatus(sortCardList);
            _selectCardCharacter.SetCardTriggerEnable();
            for (var i = 0; i < sortCardList.Count; i++)
            {
                if (sortCardList[i] != null && sortCardList[i].SkillID > 0)
                {
                    if (_isDebuff || _blockCardIdxList.Contains(sortCardList[i].PosID) || IsSlideLocked(sortCardList[i]))
                    {
                        SetCardColor(i, true);
                    }
                    else if (GameData.Inst.SelectCardIndex == -1)
                    {
                        SetCardColor(i);
                    }
                    else
                    {
                        _targetCardPoolCharacter.ResetCardColor();
                        SetSameCardColor(GameData.Inst.SelectCardIndex);
                    }
                }
                else if (IsSlideLocked(sortCardList[i]))
                {
                    SetCardColor(i, true);
                }
                else if (!_isDebuff)
                {
                    if (GameData.Inst.SelectCardIndex == -1)
                    {
                        SetCardColor(i, false);
                    }
                    else
                    {
                        _targetCardPoolCharacter.ResetCardColor();
                        SetSameCardColor(GameData.Inst.SelectCardIndex, false);
                    }
                }
            }
        }

        //強制解練取消debuff反黑
        public void UnSelectCardColor(List<CardInfo> cardInfoList)
        {
            // While debuffed, every index in the list is greyed after the hints are cleared, null
            // slots included.
            if (_isDebuff)
            {
                ClearAllCanUseHint();
                for (var i = 0; i < cardInfoList.Count; i++)
                {
                    SetCardColor(i, true);
                }
                return;
            }
            // Outside a debuff, colours are recomputed only when no selection is in progress, and
            // with cards selected the current colouring stays. The per-slot rules match
            // SetUserCancelSelectCard, except that plain cards also honour _blockCardIdxList here.
            if (_currentSelectCardIndexList != null && _currentSelectCardIndexList.Count == 0)
            {
                for (var i = 0; i < cardInfoList.Count; i++)
                {
                    if (cardInfoList[i] != null && cardInfoList[i].SkillID > 0)
                    {
                        if (_isDebuff || _blockCardIdxList.Contains(cardInfoList[i].PosID) || IsSlideLocked(cardInfoList[i]))
                        {
                            SetCardColor(i, true);
                        }
                        else if (GameData.Inst.SelectCardIndex == -1)
                        {
                            SetCardColor(i, false);
                        }
                        else
                        {
                            _targetCardPoolCharacter.ResetCardColor();
                            SetSameCardColor(GameData.Inst.SelectCardIndex);
                        }
                    }
                    else if (_isDebuff || (cardInfoList[i] != null && _blockCardIdxList.Contains(cardInfoList[i].PosID) || IsSlideLocked(cardInfoList[i])))
                    {
                        SetCardColor(i, true);
                    }
                    else if (GameData.Inst.SelectCardIndex == -1)
                    {
                        SetCardColor(i, false);
                    }
                    else
                    {
                        _targetCardPoolCharacter.ResetCardColor();
                        SetSameCardColor(GameData.Inst.SelectCardIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Plays the send-out of the chosen group, adopts cardInfos as cardList and slides the
        /// cards using the move pairs from the preceding SendSelectCardGroup. When sliding ends,
        /// the removed-PosID list is emptied, selection reopens and colours are recomputed. If
        /// SendSelectCardGroup did not run first, the pairs from an earlier call are used.
        /// </summary>
        public void SetUserSkill(List<int> isSelectCardIndexList, List<CardInfo> cardInfos)
        {
            _targetCardPoolCharacter.SendCardGroup(isSelectCardIndexList);
            cardList = cardInfos;
            SortCardPool(_saveMoveCardList, _saveMoveCardIdxList, cardInfos, () =>
           {
               var selectIdx = new List<int>();
               _selectCardCharacter.SetRemoveCardPosIDs(selectIdx);
               OpenSelectStatus(cardInfos);
               UnSelectCardColor(cardList);
           });
        }

        /// <summary>
        /// Works on the previous cardList in place. It finishes running animations, clears the
        /// selection, then dissolves and nulls each chosen slot that is in range and occupied. It
        /// then works out which remaining cards must fall into the gaps. Slots form four columns
        /// (index % 4), and a card falls from index i + 4 to index i.
        /// </summary>
        public void SendSelectCardGroup(List<int> isSelectCardIndexList)
        {
            _userCreateCardCharacter.FinishAllCardAni(cardList, TargetPool);
            ResetSelectCard();
            for (var i = 0; i < isSelectCardIndexList.Count; i++)
            {
                var targetIdx = isSelectCardIndexList[i];
                if (targetIdx >= 0 && targetIdx < cardList.Count && cardList[targetIdx] != null)
                {
                    SpineCardEvent.Trigger(SpineCardEventType.Dissolve, targetIdx, cardList[targetIdx].AttributesType, cardInfo: cardList[targetIdx]);
                    cardList[targetIdx] = null;
                }
            }
            //找出會空出來的缺
            List<int> holePosIdx = new List<int> { 0, 0, 0, 0 };
            // holePosList[c] collects every occupied slot in column c that lies after an empty
            // slot of that column, that is, every card that has to move. Example: column 0 with
            // slot 4 emptied and cards at 0, 8 and 12 gives {8, 12}.
            List<List<int>> holePosList = new List<List<int>> { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            for (var i = 0; i < cardList.Count; i++)
            {
                for (var j = 1; j < 4; j++)
                {
                    if (i + 4 * j < 16 && cardList[i] == null && cardList[i + 4 * j] != null && holePosList[i % 4].Contains(i + 4 * j) == false)
                    {
                        holePosIdx[i % 4]++;
                        holePosList[i % 4].Add(i + 4 * j);
                    }
                }
            }

            //生成要補洞的牌
            List<List<int>> saveList = new List<List<int>> { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            _saveMoveCardIdxList = new List<int>();
            _saveMoveCardList = new List<int>();
            // Simulates the fall one step at a time, restarting from slot 0 after each move (i =
            // -1, then ++), and records the slot each card lands in per column. When a column
            // already has as many landing slots as moving cards, its largest recorded slot is
            // replaced. Example continued: 8 falls to 4, then 12 falls to 8, giving landing slots
            // {4, 8}.
            for (var i = 0; i + 4 < 16; i++)
            {
                //if 有補空的機會
                if (cardList[i] == null && cardList[i + 4] != null)
                {
                    //還是要判斷一下是否是前面佔著的
                    if (_saveMoveCardList.Contains(i) == false)
                    {
                        if (holePosList[i % 4].Count > 0)
                        {
                            if (saveList[i % 4].Count >= holePosList[i % 4].Count)
                            {
                                saveList[i % 4].Sort();
                                saveList[i % 4].RemoveAt(saveList[i % 4].Count - 1);
                                saveList[i % 4].Add(i);
                            }
                            else
                            {
                                saveList[i % 4].Add(i);
                            }
                        }
                    }
                    //移動卡片一次
                    cardList[i] = cardList[i + 4];
                    cardList[i + 4] = null;
                    //每次補空位都從頭檢查
                    i = -1;
                }
            }

            // Pairs the k-th moving card of each column with that column's k-th landing slot. For
            // the example this gives 8 to 4 and 12 to 8.
            for (var i = 0; i < holePosList.Count; i++)
            {
                for (var j = 0; j < holePosList[i].Count; j++)
                {
                    _saveMoveCardIdxList.Add(holePosList[i][j]);
                    _saveMoveCardList.Add(saveList[i][j]);
                }
            }
        }

        /// <summary>
        /// 重設牌池 UI/狀態後，若本回合仍處於 debuff（暈/睡眠），
        /// 須重新進入本機 debuff 保護（禁止選卡等）。
        /// </summary>
        private void ResetCardPoolKeepDebuff()
        {
            // The flag is read before ResetCardPool runs, because that call always exits the lock.
            bool playerDebuff = _isDebuff;
            ResetCardPool();
            if (playerDebuff)
                EnterDebuffLock();
        }

        /// <summary>
        /// Acts on the local player's entry only. Unless a clear is marked in progress, it rebuilds
        /// the 16-slot layout, refreshes the slide-lock positions, then branches on ModeState. With
        /// removed PosIDs it handles Delete (dissolve, fall and resort), ClearAll (destroy all 16,
        /// then reset while keeping a debuff) or AddAndFullDie (event only). Without them, Add,
        /// SkillAdd and AddAndFullDie animate the new cards, ClearAll resets, and Change animates
        /// ChangePosIDs.
        /// </summary>
        private void SetTableShuffle(TableCardInfo info)
        {
            for (var i = 0; i < info.Players.Count; i++)
            {
                if (info.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                {
                    var player = info.Players[i];
                    _cardInfo = player.CardInfo;
                    skillCardIdxList = player.RemovePosIDs;
                    _targetCardPoolCharacter.isSelf = true;
                    //清除卡片由於附帶清除模式而會立刻更新更多牌，而如果先清除後面的事件可能會被沒清乾淨的卡片影響。
                    if (!_isClearingCard)
                    {
                        float targetTimeArgs = 0;
                        for (var i2 = 0; i2 < player.CardInfo.Count; i2++)
                        {
                            if (targetTimeArgs == 0)
                            {
                                targetTimeArgs = (player.CardInfo[i2].TimeArgs[0]);
                            }
                            else if (player.CardInfo[i2].TimeArgs[0] < targetTimeArgs)
                            {
                                targetTimeArgs = (player.CardInfo[i2].TimeArgs[0]);
                            }
                        }
                        for (var i2 = 0; i2 < player.CardInfo.Count; i2++)
                        {
                            if (player.CardInfo[i2].TimeArgs[0] == targetTimeArgs && player.CardInfo[i2].PosID != -1 && _destoryCardIdxList.Contains(player.CardInfo[i2].PosID) == false)
                            {
                                _destoryCardIdxList.Add(player.CardInfo[i2].PosID);
                            }
                        }
                        sortCardList = new List<CardInfo>();
                        for (var cardIdx = 0; cardIdx < 16; cardIdx++)
                        {
                            sortCardList.Add(null);
                            if (player.CardInfo.FindIndex(data => data.PosID == cardIdx) > -1)
                            {
                                var targetIdx = player.CardInfo.FindIndex(data => data.PosID == cardIdx);
                                sortCardList[cardIdx] = player.CardInfo[targetIdx];
                            }
                        }

                        // 每次牌池重排後立即通知選牌角色滑動鎖最新 PosID 清單（狀態更新或牌池重排皆會觸發）。
                        _selectCardCharacter.SetCurrentCardList(sortCardList);
                        _selectCardCharacter.RefreshSlideLockPositions();
                        // 連帶把 _slideLockIdxList 副本也同步更新，給外部/遊戲內邏輯查詢。
                        _slideLockIdxList = new List<int>(_selectCardCharacter.GetSlideLockIdxList());

                        // A non-empty RemovePosIDs list takes this branch even for modes handled
                        // further down. Inside it, Add, SkillAdd and Change do nothing beyond
                        // passing the removed PosIDs on.
                        if (skillCardIdxList != null && skillCardIdxList.Count > 0)
                        {
                            _selectCardCharacter.SetRemoveCardPosIDs(player.RemovePosIDs);
                            if (player.ModeState == "Delete")
                            {
                                // SendSelectCardGroup reads the old cardList before SetUserSkill
                                // replaces it with the new layout, so these two calls must stay in
                                // this order.
                                SendSelectCardGroup(skillCardIdxList);
                                SetUserSkill(skillCardIdxList, sortCardList);
                                skillCardIdxList = new List<int>();
                                LineRenderer.positionCount = 0;
                            }
                            else if (player.ModeState == "ClearAll")
                            {
                                for (var i2 = 0; i2 < 16; i2++)
                                {
                                    SpineCardEvent.Trigger(SpineCardEventType.Destory, i2);
                                }
                                ResetCardPoolKeepDebuff();
                            }
                            else if (player.ModeState == "AddAndFullDie")
                            {
                                TableEvent.Trigger(TableEventType.AddAndFullDie);
                            }

                        }
                        else if (player.ModeState == "Add" || player.ModeState == "SkillAdd")
                        {
                            StartCreateCardAni(sortCardList, cardList, player.ModeState);
                        }
                        else if (player.ModeState == "ClearAll")
                        {
                            for (var i2 = 0; i2 < 16; i2++)
                            {
                                SpineCardEvent.Trigger(SpineCardEventType.Destory, i2);
                            }
                            ResetCardPoolKeepDebuff();
                        }
                        else if (player.ModeState == "AddAndFullDie")
                        {
                            // Here the new cards are animated before the event fires, whereas the
                            // removal branch only fires the event.
                            StartCreateCardAni(sortCardList, cardList, player.ModeState);
                            TableEvent.Trigger(TableEventType.AddAndFullDie);
                        }
                        else if (player.ModeState == "Change")
                        {
                            StartChangeCardAni(sortCardList, cardList, player.ChangePosIDs);
                        }
                    }
                }
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Resolves each component by child name under the cached root. The vibration and pool
            // components are initialised here, and every card is closed at the end.
            TargetPool = Utilities.Select(RootTransformCache, transform, "targetCardPool");

            _cardAniActiveList = Utilities.Select(RootTransformCache, transform, "cardCreateAni");
            _targetCardPoolCharacter = TargetPool.GetComponent<TargetCardPoolCharacter>();
            _posStateCharacter = Utilities.Select(RootTransformCache, transform, "posStatePool").GetComponent<PosStateCharacter>();

            _cardCreateAniCharacter = _cardAniActiveList.GetComponent<CardCreateAniCharacter>();
            _userCreateCardCharacter = _cardAniActiveList.GetComponent<UserCreateCardCharacter>();

            _selectCardCharacter = Utilities.Select(RootTransformCache, transform, "selectCard").GetComponent<SelectCardCharacter>();
            canvasVibration = Utilities.Select(RootTransformCache, transform, "ScaledContentWrapper").GetComponent<CanvasVibration>();
            canvasVibration.InitializeUI();

            _targetCardPoolCharacter.Initialize();

            CloseAllCard();
        }

        /// <summary>
        /// Sets or closes each slot by index. The highlight for a picked card is reapplied after
        /// every slot, so the last pass covers the whole pool.
        /// </summary>
        public void RefreshTargetCardPool(List<CardInfo> cardInfos)
        {
            for (var i = 0; i < cardInfos.Count; i++)
            {
                if (cardInfos[i] != null)
                {
                    _targetCardPoolCharacter.SetCard(i, cardInfos[i]);
                }
                else
                {
                    _targetCardPoolCharacter.CloseOneCard(i);
                }

                if (GameData.Inst.SelectCardIndex > -1)
                {
                    _targetCardPoolCharacter.ResetCardColor();
                    _targetCardPoolCharacter.SetSameCardColor(GameData.Inst.SelectCardIndex);
                }
            }
        }

        /// <summary>
        /// Returns every selection and lock list, both card lists and the pending-cancel flag to
        /// empty, and exits the debuff lock. It then resets each component and every position-state
        /// child. _destoryCardIdxList, _cardInfo and the move pairs keep their values.
        /// </summary>
        public void ResetCardPool()
        {
            _targetCardPoolCharacter.ShowAllGroup();
            ExitDebuffLock();
            _isResetCancelPending = false;

            _blockCardIdxList = new List<int>();
            _unLockCardIdxList = new List<int>();
            _slideLockIdxList = new List<int>();
            cardList = new List<CardInfo>();
            sortCardList = new List<CardInfo>();
            skillCardIdxList = new List<int>();

            _currentSelectCardIndexList = new List<int>();
            _checkSelectCardIndexList = new List<int>();

            _userCreateCardCharacter.ResetCardList();
            _selectCardCharacter.ResetPointUp(false);
            _selectCardCharacter.ResetAllBlockCard();
            _targetCardPoolCharacter.ResetCardSelect();
            _targetCardPoolCharacter.ResetCardColor();
            _targetCardPoolCharacter.CloseAllCard();
            _targetCardPoolCharacter.ResetCard();

            // Each child of the position-state pool is expected to carry a PosStateActor.
            for (var i = 0; i < _posStateCharacter.transform.childCount; i++)
            {
                _posStateCharacter.transform.GetChild(i).GetComponent<PosStateActor>().Reset();
            }

            LineRenderer.positionCount = 0;
        }

        /// <summary>
        /// sortCardList is emptied even when the account does not match. For the local player it
        /// rebuilds the 16 slots and shares that list with cardList. It then sets only the occupied
        /// slots (empty ones are not closed here), recolours, reopens selection and draws the line
        /// through info.PosIDs, which must not be null.
        /// </summary>
        public void SetResetCardPool(ResetTableCard info)
        {
            sortCardList = new List<CardInfo>();
            if (info.Account == GameData.Inst.UserPlayerData.Account)
            {
                for (var cardIdx = 0; cardIdx < 16; cardIdx++)
                {
                    sortCardList.Add(null);
                    if (info.CardInfo != null && info.CardInfo.FindIndex(data => data.PosID == cardIdx) > -1)
                    {
                        var targetIdx = info.CardInfo.FindIndex(data => data.PosID == cardIdx);
                        sortCardList[cardIdx] = info.CardInfo[targetIdx];
                    }
                }
                cardList = sortCardList;
                for (var i = 0; i < sortCardList.Count; i++)
                {
                    if (sortCardList[i] != null)
                    {
                        _targetCardPoolCharacter.SetCard(i, sortCardList[i]);
                    }
                }
                UnSelectCardColor(sortCardList);
                OpenSelectStatus(sortCardList);
                if (info.PosIDs.Count > 0)
                {
                    LineRenderer.positionCount = info.PosIDs.Count;
                    LineRenderer.useWorldSpace = true;
                    for (var i = 0; i < info.PosIDs.Count; i++)
                    {
                        SetCardIsSelect(info.PosIDs[i], true);
                        LineRenderer.SetPosition(i, TargetPool.transform.GetChild(info.PosIDs[i]).localPosition);
                    }
                    LineRenderer.useWorldSpace = false;
                }
            }
        }
    }
}
