/*
 * Drives the local player's 4x4 card grid: it listens for table, character, combo, lobby,
 * time-scale and vibration events and turns them into card animations, highlight colours,
 * selection marks and a line drawn through the selected cards. Server table updates reach
 * SetTableShuffle. It rebuilds a 16-slot layout keyed by PosID and chooses between add, delete and
 * clear paths by ModeState. While an animation is playing, updates wait in a queue, and each
 * animation's completion callback takes the oldest one. Selection is tracked in two index lists so
 * that a rejected selection can be rolled back. Deleted cards fall down their column before the
 * move animation runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using GameCharacter;
using QUAMEDOR;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

public class CanvasCardPool : BaseUIController,
    IEventListener<GameEvent>,
    IEventListener<GameCharacterEvent>,
    IEventListener<TimeScaleEvent>,
    IEventListener<VibrationEvent>,
    IEventListener<ComboEvent>,
    IEventListener<LobbyEvent>
{
    //CardPool的指定位置
    public int Position;

    //類別為TargetCardPool的GameObject。他的底下會放(UserTarget的場地上的牌)
    public GameObject TargetPool;

    /// <summary>
    /// Draws a polyline through the selected cards. Its vertices come from the localPosition of
    /// TargetPool children, and setting positionCount to 0 clears it.
    /// </summary>
    public LineRenderer LineRenderer;

    /// <summary>
    /// FIFO queue of table updates held back while _isTableCardPlaying or _isClearingCard is set.
    /// Animation completion callbacks take the oldest entry, one at a time.
    /// </summary>
    List<TableCardInfo> _allTableCardInfo = new List<TableCardInfo>();
    /// <summary>
    /// Slot indices of the current selection. ComboUpdate can replace it with a different list
    /// object.
    /// </summary>
    List<int> _currentSelectCardIndexList = new List<int>();
    /// <summary>
    /// Last selection confirmed by UserSelectCard, UserUnselectCard or UserReset. Those events make
    /// it the same list object as _currentSelectCardIndexList, so the two only diverge after
    /// ComboUpdate assigns a new list.
    /// </summary>
    List<int> _checkSelectCardIndexList = new List<int>();
    
    /// <summary>
    /// Source slots of cards that fall after a delete. Entry i pairs with entry i of
    /// _saveMoveCardList, which holds the destination slots. SendSelectCardGroup fills both lists
    /// and SetUserSkill consumes them.
    /// </summary>
    List<int> _saveMoveCardIdxList = new List<int>();
    List<int> _saveMoveCardList = new List<int>();
    /// <summary>
    /// Slots to remove, taken from the latest table update's RemovePosIDs.
    /// </summary>
    List<int> skillCardIdxList = new List<int>();
    /// <summary>
    /// Collects positions of cards holding the smallest TimeArgs[0] seen in each layout rebuild.
    /// Duplicate positions are skipped.
    /// </summary>
    List<int> _destoryCardIdxList = new List<int>();

    /// <summary>
    /// Per-slot states from the latest TablePosState for this player.
    /// </summary>
    List<PosStateInfo> _posStateInfos = new List<PosStateInfo>();
    /// <summary>
    /// Slots whose state has TimeArgs[0] &gt; 0. The colour passes force these to SetCardColor(i,
    /// true).
    /// </summary>
    List<int> _blockCardIdxList = new List<int>();
    List<int> _unLockCardIdxList = new List<int>();

    /// <summary>
    /// True from the start of a create or move animation until its completion callback runs. While
    /// it is set, Add, SkillAdd, Delete and AddAndFullDie updates are queued.
    /// </summary>
    bool _isTableCardPlaying;
    /// <summary>
    /// Raw card list from the latest TableFight or TableCardInfo for this player. TableResult fires
    /// a destroy event for each entry's PosID.
    /// </summary>
    List<CardInfo> _cardInfo = new List<CardInfo>();


    GameObject _cardAniActiveList;
    SelectCardCharacter _selectCardCharacter;
    TargetCardPoolCharacter _targetCardPoolCharacter;
    PosStateCharacter _posStateCharacter;
    CardCreateAniCharacter _cardCreateAniCharacter;
    UserCreateCardCharacter _userCreateCardCharacter;
    CanvasVibration canvasVibration;
    /// <summary>
    /// While set, SetTableShuffle queues the player's whole update and leaves the layout untouched.
    /// </summary>
    bool _isClearingCard = false;
    /// <summary>
    /// Set by a Stun or Sleep on "1p". While set, SetCardColor drops false requests and the colour
    /// passes skip cards without a skill.
    /// </summary>
    bool _isDebuff = false;

    #region 動畫
    /// <summary>
    ///     放卡片、手牌顯示卡片
    /// </summary>
    /// <param name="cardInfoList"></param>
    /// <param name="originalList"></param>
    /// <param name="ModeState"></param>
    public void StartCreateCardAni(List<CardInfo> cardInfoList, List<CardInfo> originalList, string ModeState)
    {
        // Marking busy here makes SetTableShuffle queue further updates until the callback clears
        // the flag.
        _isTableCardPlaying = true;

        if (ModeState == "SkillAdd")
        {
            SoundEvent.Trigger(SoundEventType.PlaySound, SceneType.Game, SoundStateType.Effect, "appear02", false, false, 0f, 0f, false, null, false, null, false);

            // On completion the callback recolours, clears the busy flag and passes the oldest
            // queued update to SetTableShuffle. That call may start another animation whose
            // callback repeats the step, so the queue drains one update per animation.
            _userCreateCardCharacter.CreateNormalCardAni(cardInfoList, originalList, TargetPool, () =>
            {
                UnSelectCardColor(cardInfoList);
                _isTableCardPlaying = false;
                if (_allTableCardInfo.Count > 0)
                {
                    var tableInfo = _allTableCardInfo[0];
                    _allTableCardInfo.RemoveAt(0);
                    SetTableShuffle(tableInfo);
                }
            });
        }
        else
        {
            // Every mode other than SkillAdd, including Add, AddAndFullDie and TableFight's
            // ModeState, uses this animation with the same queue-draining callback.
            _userCreateCardCharacter.PlayCreateCardAni(cardInfoList, originalList, TargetPool, () =>
            {
                UnSelectCardColor(cardInfoList);
                _isTableCardPlaying = false;
                if (_allTableCardInfo.Count > 0)
                {
                    var tableInfo = _allTableCardInfo[0];
                    _allTableCardInfo.RemoveAt(0);
                    SetTableShuffle(tableInfo);
                }
            });
        }

        // Assigned right after the animation starts, not in the callback. originalList still
        // refers to the previous layout, and cardList now refers to the same list as cardInfoList.
        cardList = cardInfoList;
    }

    /// <summary>
    /// Must follow SendSelectCardGroup, which fills the move lists. This method hides the removed
    /// group, then animates the falls. In the callback it clears the remove positions, adopts
    /// cardInfos as the layout, reopens selection, recolours and takes the next queued update.
    /// </summary>
    public void SetUserSkill(List<int> isSelectCardIndexList, List<CardInfo> cardInfos)
    {
        _isTableCardPlaying = true;

        _targetCardPoolCharacter.SendCardGroup(isSelectCardIndexList);
        // Destinations go first and sources second. This matches how SendSelectCardGroup paired
        // them.
        SortCardPool(_saveMoveCardList, _saveMoveCardIdxList, cardInfos, () =>
        {
            var posList = new List<int>();
            _selectCardCharacter.SetRemoveCardPosIDs(posList);

            cardList = cardInfos;

            _isTableCardPlaying = false;

            OpenSelectStatus(cardInfos);
            UnSelectCardColor(cardList);

            //通过判断排列更改状态
            if (_allTableCardInfo.Count > 0)
            {
                var tableInfo = _allTableCardInfo[0];
                _allTableCardInfo.RemoveAt(0);
                SetTableShuffle(tableInfo);
            }
        });
    }

    /// <summary>
    ///     被使用的牌消失
    /// </summary>
    /// <param name="isSelectCardIndexList"></param>
    public void SendSelectCardGroup(List<int> isSelectCardIndexList)
    {
        // Expects cardList to hold 16 slots, where the index is row*4+column and slots 0 to 3 are
        // the bottom row. Each listed slot that still holds a card gets a destroy event and is
        // nulled. An index that is already empty or repeated is therefore skipped.
        ResetSelectCard();

        foreach (var idx in isSelectCardIndexList)
        {
            if (cardList[idx] != null)
            {
                SpineCardEvent.Trigger(SpineCardEventType.Destory, idx, cardList[idx].AttributesType);
                cardList[idx] = null;
            }
        }

        var PathMoveIdx = new List<int>
        {
            0, 0, 0, 0
        };

        var destinationPath = new List<List<int>>
        {
            new List<int>(),
            new List<int>(),
            new List<int>(),
            new List<int>()
        };

        // For each column this collects every card sitting above an empty slot. For example, in
        // column 0 with slots 0 and 4 empty and slots 8 and 12 filled, the result is [8, 12]. The
        // Contains check stops a card from being counted again for a higher empty slot.
        for (var i = 0; i < cardList.Count; i++)
            for (var j = 1; j < 4; j++)
                if (i + 4 * j < 16 && cardList[i] == null && cardList[i + 4 * j] != null &&
                    !destinationPath[i % 4].Contains(i + 4 * j))
                {
                    PathMoveIdx[i % 4]++;
                    destinationPath[i % 4].Add(i + 4 * j);
                }

        var SavePath = new List<List<int>>
        {
            new List<int>(),
            new List<int>(),
            new List<int>(),
            new List<int>()
        };

        var count = 0;

        _saveMoveCardIdxList = new List<int>();
        _saveMoveCardList = new List<int>();

        // Gravity pass. It finds the first empty slot that has a card directly above, moves that
        // card down one row and restarts the scan from 0 (count becomes -1, then 0). The loop ends
        // when no slot below 12 is empty with a card above it.
        while (count + 4 < 16)
        {
            if (cardList[count] == null && cardList[count + 4] != null)
            {
                if (!_saveMoveCardList.Contains(count))
                    if (destinationPath[count % 4].Count > 0)
                    {
                        // SavePath keeps at most as many landing slots as destinationPath. When it
                        // is full, the largest slot is dropped for the current one, so the lowest
                        // slots reached survive. Trace for column 0 with slots 0 and 4 empty: 4 is
                        // recorded, then 0, then 8 replaces 4 giving [0, 8], then 4 replaces 8
                        // giving [0, 4].
                        if (SavePath[count % 4].Count >= destinationPath[count % 4].Count)
                        {
                            SavePath[count % 4].Sort();
                            SavePath[count % 4].RemoveAt(SavePath[count % 4].Count - 1);
                            SavePath[count % 4].Add(count);
                        }
                        else
                        {
                            SavePath[count % 4].Add(count);
                        }
                    }


                // cardList is changed in place, so afterwards it holds the compacted layout.
                cardList[count] = cardList[count + 4];
                cardList[count + 4] = null;
                count = -1;
            }

            count++;
        }

        //把路徑中的兩個極端值匯總
        for (var i = 0; i < destinationPath.Count; i++)
        for (var j = 0; j < destinationPath[i].Count; j++)
        {
            _saveMoveCardIdxList.Add(destinationPath[i][j]);
            _saveMoveCardList.Add(SavePath[i][j]);
        }
    }


    public void SortCardPool(List<int> MoveCardList, List<int> isMoveCardList, List<CardInfo> newCardList, Action callback = null)
    {
        _userCreateCardCharacter.SortCardPool(MoveCardList, isMoveCardList, newCardList, TargetPool, callback);
    }

    /// <summary>
    ///     清除卡槽內所有牌
    /// </summary>
    public void CloseAllCard()
    {
        _targetCardPoolCharacter.CloseAllCard();
    }

    #endregion

    #region 控制卡片狀態

    /// <summary>
    ///     設定卡片是否可選取
    /// </summary>
    public void SetCardIsBan(int index, bool active = false)
    {
        _targetCardPoolCharacter.SetCardIsBan(index, active);
    }

    //銷毀Select消失
    public void ResetCardIsBan()
    {
        _targetCardPoolCharacter.ResetCardIsBan();
    }

    /// <summary>
    ///     清除手牌顏色
    /// </summary>
    public void ResetCardColor()
    {
        _targetCardPoolCharacter.ResetCardColor();
    }

    /// <summary>
    ///     設定卡片顏色
    /// </summary>
    public void SetCardColor(int index, bool active = false)
    {
        // A true request is always forwarded. A false request is dropped while _isDebuff is set.
        if (active)
            _targetCardPoolCharacter.SetCardColor(index, active);
        else
            if (_isDebuff == false)
            {
                _targetCardPoolCharacter.SetCardColor(index, active);
            }
    }

    /// <summary>
    ///     設定相同手牌顏色
    /// </summary>
    public void SetSameCardColor(int index, bool active = false)
    {
        _targetCardPoolCharacter.SetSameCardColor(index, active);
    }

    /// <summary>
    ///     取得卡牌上面的卡牌資訊
    /// </summary>
    public CardActor GetCardSkillInfo(int index)
    {
        return _targetCardPoolCharacter.GetCardInfo(index);
    }

    #endregion

    #region 觸發事件

    public void OnEventTrigger(ComboEvent events)
    {
        switch (events.Type)
        {
            case ComboEventType.ComboUpdate:
                // An empty combo update keeps the earlier selection. A non-empty one makes this
                // list a different object from _checkSelectCardIndexList, which the
                // UserSelectCardError rollback depends on.
                if (events.SelectList.Count > 0)
                {
                    _currentSelectCardIndexList = events.SelectList;
                }

                break;
        }
    }

    public void OnEventTrigger(LobbyEvent events)
    {
        switch (events.Type)
        {
            case LobbyEventType.LobbyOpen:
                ResetCardPool();
                break;
        }
    }

    public void OnEventTrigger(VibrationEvent events)
    {
        // All vibration is skipped when the local config turns it off.
        if (!LocalConfig.Inst.GetData().Vibration)
        {
            return;
        }

        switch (events.Type)
        {
            case VibrationEventType.DoVibration:
                canvasVibration.DoVibration(events.Time, events.Size);
                break;
            case VibrationEventType.PopVibration:
                canvasVibration.PopVibration(events.Time, events.Size);
                break;
            case VibrationEventType.ShortVibration:
                canvasVibration.ShortVibration();
                break;
            case VibrationEventType.HitVibration:
                canvasVibration.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                break;
        }
    }
    
    /// <summary>
    /// TimeScaleEvent 时涡轮效果
    /// </summary>
    /// <param name="events"></param>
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

    public void OnEventTrigger(GameCharacterEvent events)
    {
        switch (events.Type)
        {
            case GameCharacterEventType.Stun:
            case GameCharacterEventType.Sleep:
                // Only the "1p" target affects this pool. It closes selection and clears selection
                // marks, the pointer and colours.
                if (events.Target == "1p")
                {
                    _isDebuff = true;
                    _selectCardCharacter.SetIsCloseSelectStatus(true);
                    _targetCardPoolCharacter.ResetCardSelect();
                    _selectCardCharacter.ResetPointUp();
                    ResetCardColor();
                }

                break;

            case GameCharacterEventType.ResetStun:
            case GameCharacterEventType.ResetSleep:
                // The debuff is cleared only if it was set and the event reports neither sleep nor
                // faint still active. Ending one while the other remains keeps cards locked.
                if (events.Target == "1p" && _isDebuff && !events.IsSleep && !events.IsFaint)
                {
                    _isDebuff = false;
                    SetUserCancelSelectCard(false);
                }

                break;
            default:
                break;
        }
    }

    public void OnEventTrigger(GameEvent events)
    {
        switch (events.Type)
        {
            case GameEventType.TableInit:
                // Hides the canvas, resets the pool and shows it again.
                HideCanvas();
                ResetCardPool();
                ShowCanvas();
                break;
            case GameEventType.TableCardInfo:
                var tableCardInfo = events.TableCardInfo;
                SetTableShuffle(tableCardInfo);
                break;
            case GameEventType.TableFight:
                // In a non-auto tutorial the fight layout is ignored.
                if (TutorialData.Inst.IsTutorial && !TutorialData.Inst.IsAuto)
                    return;

                var table = events.TableFight;
                // The previous layout is emptied, so the animation gets an empty original list.
                cardList = new List<CardInfo>();

                if (table.Players != null)
                {
                    for (var i = 0; i < table.Players.Count; i++)
                    {
                        //是自己的資料
                        if (table.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                        {
                            var local = table.Players[i];
                            _cardInfo = local.CardInfo;

                            #region 判斷消失的牌

                            //找到最小值
                            float normalCardTimeArg = 0;
                            // Tracks the smallest TimeArgs[0], with 0 meaning not set yet. A card
                            // whose value is 0 resets tracking, so for [5, 0, 3] the result is 3.
                            for (var j = 0; j < local.CardInfo.Count; j++)
                                if (normalCardTimeArg == 0)
                                {
                                    normalCardTimeArg = local.CardInfo[j].TimeArgs[0];
                                }
                                else if (local.CardInfo[j].TimeArgs[0] < normalCardTimeArg)
                                {
                                    normalCardTimeArg = local.CardInfo[j].TimeArgs[0];
                                }
                            //找到最小值的位置並記住
                            for (var j = 0; j < local.CardInfo.Count; j++)
                            {
                                //找到最小值的位置並記住
                                if (local.CardInfo[j].TimeArgs[0] == normalCardTimeArg &&
                                    local.CardInfo[j].PosID != -1)
                                    if (!_destoryCardIdxList.Contains(local.CardInfo[j].PosID))
                                        _destoryCardIdxList.Add(local.CardInfo[j].PosID);
                            }

                            sortCardList = new List<CardInfo>();

                            // Builds 16 slots by PosID. Cards with a PosID outside 0 to 15, such
                            // as -1, are left out, and if two cards share a PosID the first one
                            // wins.
                            for (var idx = 0; idx < 16; idx++)
                            {
                                sortCardList.Add(null);
                                if (local.CardInfo.FindIndex(data => { return data.PosID == idx; }) > -1)
                                {
                                    var index = local.CardInfo.FindIndex(data => { return data.PosID == idx; });
                                    sortCardList[idx] = local.CardInfo[index];
                                }
                            }

                            #endregion

                            // Starts the animation without checking the busy flag or the queue.
                            StartCreateCardAni(sortCardList, cardList, local.ModeState);
                        }
                    }
                }


                break;
            case GameEventType.UserSelectCard:
                var selectCard = events.UserSelectCard;
                // Both lists now refer to the same object.
                _currentSelectCardIndexList = selectCard.PosIDs;
                _checkSelectCardIndexList = _currentSelectCardIndexList;
                break;
            case GameEventType.UserUnselectCard:
                var userUnselect = events.UserUnselectCard;
                _currentSelectCardIndexList = userUnselect.PosIDs;
                _checkSelectCardIndexList = _currentSelectCardIndexList;
                // An empty selection sets SelectCardIndex to -1, so recolouring takes the
                // no-selection branch.
                if (_currentSelectCardIndexList.Count == 0) GameData.Inst.SelectCardIndex = -1;
                UnSelectCardColor(sortCardList);
                break;
            case GameEventType.UserSelectCardError:
                // Slots added to the current selection since the last confirmed one are unmarked.
                // The current list is then restored as a copy of the confirmed list, and the
                // selection marks and line are redrawn.
                var removeLineRange = _currentSelectCardIndexList.Except(_checkSelectCardIndexList).ToList();
                for (var i = 0; i < removeLineRange.Count; i++)
                {
                    SetCardIsSelect(removeLineRange[i]);
                }

                _currentSelectCardIndexList = new List<int>(_checkSelectCardIndexList);
                _selectCardCharacter.SetSelectCardList(_currentSelectCardIndexList);


                UnSelectCardColor(sortCardList);
                OpenSelectStatus(sortCardList);
                LineRenderer.positionCount = _currentSelectCardIndexList.Count;
                if (_currentSelectCardIndexList.Count > 0)
                {
                    // useWorldSpace is switched on only while the vertices are written from child
                    // localPositions, then switched off.
                    LineRenderer.useWorldSpace = true;
                    for (var i = 0; i < _currentSelectCardIndexList.Count; i++)
                    {
                        SetCardIsSelect(_currentSelectCardIndexList[i], true);
                        LineRenderer.SetPosition(i, TargetPool.transform.GetChild(_currentSelectCardIndexList[i]).localPosition);
                    }

                    LineRenderer.useWorldSpace = false;
                }

                break;
            case GameEventType.TableSelectCard:
                var selectCards = events.TableSelectCard;

                for (var i = 0; i < selectCards.Players.Count; i++)
                    if (selectCards.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                    {
                        // The vertex count follows the server's list, but a vertex is written only
                        // when its slot is also in the current selection. Other vertices keep
                        // their earlier positions.
                        LineRenderer.positionCount = selectCards.Players[i].PosIDs.Count;
                        LineRenderer.useWorldSpace = true;
                        for (var j = 0; j < selectCards.Players[i].PosIDs.Count; j++)
                        {
                            if (_currentSelectCardIndexList.Contains(selectCards.Players[i].PosIDs[j]))
                            {
                                SetCardIsSelect(selectCards.Players[i].PosIDs[j], true);
                                LineRenderer.SetPosition(j, TargetPool.transform.GetChild(selectCards.Players[i].PosIDs[j])
                                    .localPosition);
                            }
                        }
                        LineRenderer.useWorldSpace = false;
                    }


                break;
            case GameEventType.UserCancelSelect:
                _selectCardCharacter.ResetSelectIndexList();
                _targetCardPoolCharacter.ResetCardSelect();
                _selectCardCharacter.ResetPointUp();
                break;
            case GameEventType.TableUnselectCard:
                var unSelectCards = events.TableUnselectCard;
                for (var i = 0; i < unSelectCards.Players.Count; i++)
                    if (unSelectCards.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                    {
                        LineRenderer.positionCount = unSelectCards.Players[i].PosIDs.Count;
                        // An empty server selection clears every mark and the line, then moves on
                        // to the next player.
                        if (unSelectCards.Players[i].PosIDs.Count == 0)
                        {
                            ResetCardIsSelect();
                            continue;
                        }

                        ResetCardIsSelect();
                        LineRenderer.positionCount = unSelectCards.Players[i].PosIDs.Count;
                        LineRenderer.useWorldSpace = true;
                        for (var j = 0; j < unSelectCards.Players[i].PosIDs.Count; j++)
                        {
                            if (_currentSelectCardIndexList.Contains(unSelectCards.Players[i].PosIDs[j]))
                            {
                                SetCardIsSelect(unSelectCards.Players[i].PosIDs[j], true);
                                LineRenderer.SetPosition(j, TargetPool.transform.GetChild(unSelectCards.Players[i].PosIDs[j])
                                    .localPosition);
                            }
                        }

                        LineRenderer.useWorldSpace = false;
                    }


                break;
            case GameEventType.TableHit:
                var table_hit = events.TableHit;
                for (var i = 0; i < table_hit.Players.Count; i++)
                    //是自己
                    if (table_hit.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                    {
                        // A hit on this player reopens selection and recolours the cards.
                        SetUserCancelSelectCard();
                    }

                break;
            case GameEventType.UserReleaseSkill:
                // Releasing a skill drops both selection lists and clears the line.
                _checkSelectCardIndexList = new List<int>();
                _currentSelectCardIndexList = new List<int>();
                LineRenderer.positionCount = 0;
                break;
            //取得鎖定狀態的卡牌
            case GameEventType.TablePosState:
                var posStateInfo = events.TableLock;
                for (var i = 0; i < posStateInfo.Players.Count; i++)
                    //是自己的資料
                    if (posStateInfo.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                    {
                        // Both lists are rebuilt from scratch. A slot state with TimeArgs[0] > 0
                        // counts as blocked; any other value counts as unlocked.
                        _blockCardIdxList = new List<int>();
                        _unLockCardIdxList = new List<int>();

                        _posStateInfos = posStateInfo.Players[i].GetPosStateList();

                        _selectCardCharacter.BlockSelectCardAsync(posStateInfo.Players[i].GetPosStateList());

                        for (var j = 0; j < posStateInfo.Players[i].GetPosStateList().Count; j++)
                            if (posStateInfo.Players[i].GetPosStateList()[j].TimeArgs[0] > 0)
                                _blockCardIdxList.Add(posStateInfo.Players[i].GetPosStateList()[j].PosID);
                            else
                                _unLockCardIdxList.Add(posStateInfo.Players[i].GetPosStateList()[j].PosID);
                    }

                break;
            case GameEventType.UserReset:
                if (events.UserResetInfo.TableInit.Players != null)
                    for (var i = 0; i < events.UserResetInfo.TableInit.Players.Count; i++)
                    {
                        if (events.UserResetInfo.TableInit.Players[i].Account == GameData.Inst.UserPlayerData.Account)
                        {
                            // The pool is reset first, then rebuilt without animation from the
                            // reset payload.
                            ResetCardPool();
                            var local_reset = events.UserResetInfo.TableInit.Players[i];
                            skillCardIdxList = local_reset.PosIDs;
                            // skillCardIdxList and both selection lists all refer to the payload's
                            // PosIDs list.
                            _currentSelectCardIndexList = skillCardIdxList;
                            _checkSelectCardIndexList = _currentSelectCardIndexList;
                            var tableInfo = new ResetTableCard();
                            tableInfo.Account = local_reset.Account;
                            tableInfo.CardInfo = local_reset.CardInfo;
                            tableInfo.PosIDs = local_reset.PosIDs;
                            SetResetCardPool(tableInfo);
                        }
                    }

                break;

            case GameEventType.TableResult:

                // Destroy events use the raw list from the last update, then the pool is reset.
                for (int i = 0; i < _cardInfo.Count; i++)
                {
                    SpineCardEvent.Trigger(SpineCardEventType.Destory, _cardInfo[i].PosID,_cardInfo[i].AttributesType);
                }

                ResetCardPool();
                break;
            case GameEventType.ResetCardPool:
                ResetCardPool();
                break;
        }
    }

    #endregion

    #region 完全初始化卡池

    public List<CardInfo> cardList = new List<CardInfo>();
    public List<CardInfo> sortCardList = new List<CardInfo>();

    /// <summary>
    /// Returns the pool to an empty state. This also empties the queue and clears the busy flag, so
    /// pending updates are dropped. _cardInfo, _posStateInfos, _destoryCardIdxList and
    /// _isClearingCard are left as they are.
    /// </summary>
    public void ResetCardPool()
    {
        _isDebuff = false;

        _blockCardIdxList = new List<int>();
        _unLockCardIdxList = new List<int>();

        _isTableCardPlaying = false;
        cardList = new List<CardInfo>();
        sortCardList = new List<CardInfo>();
        skillCardIdxList = new List<int>();
        _currentSelectCardIndexList = new List<int>();
        _checkSelectCardIndexList = new List<int>();
        _allTableCardInfo = new List<TableCardInfo>();

        _userCreateCardCharacter.ResetCardList();
        _selectCardCharacter.ResetPointUp();
        _selectCardCharacter.ResetAllBlockCard();
        _selectCardCharacter.SetIsCloseSelectStatus(false);
        _selectCardCharacter.SetRemoveCardPosIDs(new List<int>());
        _targetCardPoolCharacter.ResetCardSelect();
        _targetCardPoolCharacter.ResetCardColor();
        _targetCardPoolCharacter.CloseAllCard();
        _targetCardPoolCharacter.ResetCard();
        // Each child of posStatePool is expected to carry a PosStateActor. A child without one
        // makes GetComponent return null, and Reset then throws.
        for (var i = 0; i < _posStateCharacter.transform.childCount; i++)
            _posStateCharacter.transform.GetChild(i).GetComponent<PosStateActor>().Reset();

        LineRenderer.positionCount = 0;
    }

    #endregion

    #region 獲得完整牌池

    public void SetResetCardPool(ResetTableCard info)
    {
        // sortCardList is emptied even when the account does not match. In that case nothing else
        // changes.
        sortCardList = new List<CardInfo>();
        if (info.Account == GameData.Inst.UserPlayerData.Account)
        {
            for (var idx = 0; idx < 16; idx++)
            {
                sortCardList.Add(null);
                // If CardInfo is null, the result is 16 empty slots.
                if (info.CardInfo != null)
                    if (info.CardInfo.FindIndex(data => { return data.PosID == idx; }) > -1)
                    {
                        var index = info.CardInfo.FindIndex(data => { return data.PosID == idx; });
                        sortCardList[idx] = info.CardInfo[index];
                    }
            }

            // cardList and sortCardList become the same list object.
            cardList = sortCardList;

            // Places each card directly, without the create animation.
            for (var i = 0; i < sortCardList.Count; i++)
                if (sortCardList[i] != null)
                    _targetCardPoolCharacter.SetCard(i, sortCardList[i], false);

            UnSelectCardColor(sortCardList);
            OpenSelectStatus(sortCardList);

            // Restores the selection marks and the line from the saved PosIDs.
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

    //取得cardTable
    private void SetTableShuffle(TableCardInfo info)
    {
        // Only this player's entry is used. Its raw cards and removal slots are stored before the
        // mode is checked, even when the update is then queued.
        for (var i = 0; i < info.Players.Count; i++)
        {
            //是自己
            if (info.Players[i].Account == GameData.Inst.UserPlayerData.Account)
            {
                var local = info.Players[i];
                _cardInfo = local.CardInfo;
                skillCardIdxList = local.RemovePosIDs;

                _targetCardPoolCharacter.isSelf = true;
                if (_isClearingCard)
                {
                    _allTableCardInfo.Add(info);
                }
                else
                {
                    #region 判斷消失的牌

                    //找到最小值
                    float normalCardTimeArg = 0;
                    // Same smallest-value scan as in TableFight, where 0 means not set.
                    for (var j = 0; j < local.CardInfo.Count; j++)
                        if (normalCardTimeArg == 0)
                        {
                            normalCardTimeArg = local.CardInfo[j].TimeArgs[0];
                        }
                        else if (local.CardInfo[j].TimeArgs[0] < normalCardTimeArg)
                        {
                            normalCardTimeArg = local.CardInfo[j].TimeArgs[0];
                        }


                    //找到最小值的位置並記住
                    for (var j = 0; j < local.CardInfo.Count; j++)
                    {
                        //找到最小值的位置並記住
                        if (local.CardInfo[j].TimeArgs[0] == normalCardTimeArg &&
                            local.CardInfo[j].PosID != -1)
                            if (!_destoryCardIdxList.Contains(local.CardInfo[j].PosID))
                                _destoryCardIdxList.Add(local.CardInfo[j].PosID);
                    }

                    sortCardList = new List<CardInfo>();

                    for (var idx = 0; idx < 16; idx++)
                    {
                        sortCardList.Add(null);
                        if (local.CardInfo.FindIndex(data => { return data.PosID == idx; }) > -1)
                        {
                            var index = local.CardInfo.FindIndex(data => { return data.PosID == idx; });
                            sortCardList[idx] = local.CardInfo[index];
                        }
                    }

                    #endregion

                    var mode = local.ModeState;
                    // Non-empty removal slots select the delete branch. Otherwise the add branch
                    // runs. A mode that matches no case leaves the display unchanged.
                    if (skillCardIdxList != null && skillCardIdxList.Count > 0)
                    {
                        _selectCardCharacter.SetRemoveCardPosIDs(local.RemovePosIDs);

                        if (_isTableCardPlaying && mode == "Delete")
                        {
                            _allTableCardInfo.Add(info);
                        }
                        else if (!_isTableCardPlaying && mode == "Delete")
                        {
                            // The order matters. SendSelectCardGroup nulls the removed slots in
                            // the previous layout (cardList), compacts it and fills the move
                            // lists. SetUserSkill then animates toward the new sortCardList.
                            // Afterwards the removal list and the line are cleared.
                            SendSelectCardGroup(skillCardIdxList);
                            SetUserSkill(skillCardIdxList, sortCardList);
                            skillCardIdxList = new List<int>();
                            LineRenderer.positionCount = 0;
                        }
                        else if (mode == "ClearAll")
                        {
                            // Fires a destroy event for all 16 slots with attribute 0, then resets
                            // fully. The reset also empties the queue.
                            for (var j = 0; j < 16; j++) SpineCardEvent.Trigger(SpineCardEventType.Destory, j, 0);

                            ResetCardPool();
                        }
                        else if (mode == "AddAndFullDie")
                        {
                            // With removal slots, AddAndFullDie only raises the table event and
                            // does not animate.
                            TableEvent.Trigger(TableEventType.AddAndFullDie);
                        }
                    }
                    else
                    {
                        if (_isTableCardPlaying && (mode == "Add" || mode == "SkillAdd"))
                        {
                            _allTableCardInfo.Add(info);
                        }
                        else if (!_isTableCardPlaying &&
                                 (mode == "Add" || mode == "SkillAdd"))
                        {
                            StartCreateCardAni(sortCardList, cardList, local.ModeState);
                        }
                        else if (mode == "ClearAll")
                        {
                            for (var j = 0; j < 16; j++) SpineCardEvent.Trigger(SpineCardEventType.Destory, j, 0);

                            ResetCardPool();
                        }
                        else if (mode == "AddAndFullDie")
                        {
                            // The event is raised right away, whether the layout was animated or
                            // queued, so it fires before the animation finishes.
                            if (_isTableCardPlaying)
                                _allTableCardInfo.Add(info);
                            else if (!_isTableCardPlaying)
                                StartCreateCardAni(sortCardList, cardList, local.ModeState);

                            TableEvent.Trigger(TableEventType.AddAndFullDie);
                        }
                    }
                }
            }
        }
    }

    #endregion

    #region 延伸功能

    /// <summary>
    ///     玩家取消選擇、卡牌打亮
    /// </summary>
    public void SetUserCancelSelectCard(bool isBlock = false)
    {
        // Reopens selection, re-enables card triggers and recolours. Unlike UnSelectCardColor it
        // runs whatever the current selection is, and blocked skill cards are highlighted without
        // checking _isDebuff.
        _selectCardCharacter.SetIsCloseSelectStatus(false);
        OpenSelectStatus(sortCardList);

        _selectCardCharacter.SetCardTriggerEnable();
        for (var i = 0; i < sortCardList.Count; i++)
        {
            if (sortCardList[i] != null && sortCardList[i].SkillID > 0)
            {
                if (_blockCardIdxList.Contains(sortCardList[i].PosID))
                    SetCardColor(i, true);
                else if (GameData.Inst.SelectCardIndex == -1)
                {
                    SetCardColor(i);
                }
                else
                {
                    // When a card is selected, the colour reset and same-card highlight repeat for
                    // every slot. Each repeat gives the same result.
                    ResetCardColor();
                    SetSameCardColor(GameData.Inst.SelectCardIndex);
                }
            }
            else
            {
                if (_isDebuff == false)
                {
                    
                    if (GameData.Inst.SelectCardIndex == -1)
                    {
                        SetCardColor(i);
                    }
                    else
                    {
                        ResetCardColor();
                        SetSameCardColor(GameData.Inst.SelectCardIndex);
                    }
                }
            }
        }
    }

    public void OpenSelectStatus(List<CardInfo> cardList)
    {
        _selectCardCharacter.OpenSelectStatus(cardList);
    }

    public void ResetSelectCard()
    {
        _selectCardCharacter.ResetSelectCard();
    }

    /// <summary>
    /// Called with only an index, this clears the selection mark on that slot.
    /// </summary>
    public void SetCardIsSelect(int index, bool active = false)
    {
        _targetCardPoolCharacter.SetCardIsSelect(index, active);
    }

    public void ResetCardIsSelect()
    {
        LineRenderer.positionCount = 0;
        // Treats child index i of TargetPool as slot i and clears its mark.
        for (var i = 0; i < TargetPool.transform.childCount; i++) _targetCardPoolCharacter.SetCardIsSelect(i);
    }

    public void UnSelectCardColor(List<CardInfo> cardInfoList)
    {
        // Runs only while nothing is selected. A null selection list also skips it.
        if (_currentSelectCardIndexList != null && _currentSelectCardIndexList.Count == 0)
        {
            for (var i = 0; i < cardInfoList.Count; i++)
            {
                if (cardInfoList[i] != null && cardInfoList[i].SkillID > 0)
                {
                    // Debuffed or blocked skill cards are forced to SetCardColor(i, true), which
                    // the debuff filter always lets through.
                    if (_isDebuff || _blockCardIdxList.Contains(cardInfoList[i].PosID))
                        SetCardColor(i, true);
                    else if (GameData.Inst.SelectCardIndex == -1)
                    {
                        SetCardColor(i);
                    }
                    else
                    {
                        ResetCardColor();
                        SetSameCardColor(GameData.Inst.SelectCardIndex);
                    }
                }
                else
                {
                    // Cards without a skill keep their colour while debuffed.
                    if (_isDebuff == false)
                    {
                        if (GameData.Inst.SelectCardIndex == -1)
                            SetCardColor(i);
                        else
                        {
                            ResetCardColor();
                            SetSameCardColor(GameData.Inst.SelectCardIndex);
                        }
                    }
                }
            }
        }
    }

    #endregion

    #region 基本模塊

    /// <summary>
    ///     初始化
    /// </summary>
    protected override void InitializeUI()
    {
        base.InitializeUI();

        // The public TargetPool field is overwritten by the child named "targetCardPool". Both
        // animation components are taken from the same "cardCreateAni" object.
        TargetPool = Utilities.Select(RootTransformCache, transform, "targetCardPool");
        _cardAniActiveList = Utilities.Select(RootTransformCache, transform, "cardCreateAni");

        _targetCardPoolCharacter = TargetPool.GetComponent<TargetCardPoolCharacter>();
        _posStateCharacter = Utilities.Select(RootTransformCache, transform, "posStatePool").GetComponent<PosStateCharacter>();
        _cardCreateAniCharacter = _cardAniActiveList.GetComponent<CardCreateAniCharacter>();
        _userCreateCardCharacter = _cardAniActiveList.GetComponent<UserCreateCardCharacter>();
        _selectCardCharacter = Utilities.Select(RootTransformCache, transform, "selectCard").GetComponent<SelectCardCharacter>();
        canvasVibration = Utilities.Select(RootTransformCache, transform, "ScaledContentWrapper")
            .GetComponent<CanvasVibration>();
        // The vibration wrapper is initialised here, before any VibrationEvent can reach it.
        canvasVibration.InitializeUI();

        // The target pool must be initialised before CloseAllCard runs on it.
        _targetCardPoolCharacter.Initialize();

        //To Avoid Bug
        CloseAllCard();
    }

    /// <summary>
    ///     註冊事件
    /// </summary>
    protected override void RegisterEvent()
    {
        base.RegisterEvent();
        // These six subscriptions match the six interfaces and are removed one for one in
        // UnregisterEvent.
        EventMGR.Subscribe<GameEvent>(this);
        EventMGR.Subscribe<GameCharacterEvent>(this);
        EventMGR.Subscribe<TimeScaleEvent>(this);
        EventMGR.Subscribe<VibrationEvent>(this);
        EventMGR.Subscribe<ComboEvent>(this);
        EventMGR.Subscribe<LobbyEvent>(this);
    }

    /// <summary>
    ///     解除事件
    /// </summary>
    protected override void UnregisterEvent()
    {
        base.UnregisterEvent();
        EventMGR.UnSubscribe<GameEvent>(this);
        EventMGR.UnSubscribe<GameCharacterEvent>(this);
        EventMGR.UnSubscribe<TimeScaleEvent>(this);
        EventMGR.UnSubscribe<VibrationEvent>(this);
        EventMGR.UnSubscribe<ComboEvent>(this);
        EventMGR.UnSubscribe<LobbyEvent>(this);
    }

    #endregion
}
