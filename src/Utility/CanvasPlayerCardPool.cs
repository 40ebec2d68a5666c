/*
 * Mirrors the enemy player's 16-slot card pool on a canvas. It listens for game, vibration, lobby
 * and tutorial events, keeps only table data whose account matches the enemy, and turns that data
 * into selection highlights, a line-renderer path, position-state timers and card animations. Card
 * data is held as a 16-entry list indexed by PosID, with null for an empty slot. Animations run
 * one at a time through _isTableCardPlaying: table data that arrives during an animation is queued
 * in _allTableCardInfo, and each completion callback passes the oldest queued record back to
 * SetTableShuffle. ResetCardPool clears all of this state and the visuals.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Event;
using Utility.Singleton;
using QUAMEDOR;

namespace Utility
{
    /// <summary>
    /// 牌池的Canvas，做一個假的
    /// </summary>
    public class CanvasPlayerCardPool : BaseUIController , IEventListener<GameEvent>, IEventListener<VibrationEvent>, IEventListener<LobbyEvent>, IEventListener<TutorialSimulationEvent>
    {
        public int Position;
        public GameObject TargetPool;
        public LineRenderer LineRenderer;
        /// <summary>
        /// Current layout of the pool: once filled, slot n holds the card whose PosID is n, or
        /// null. It starts empty and ResetCardPool sets it back to empty.
        /// </summary>
        public List<CardInfo> cardList = new List<CardInfo>();

        /// <summary>
        /// True from the start of a create or sort animation until that animation's completion
        /// callback runs. While it is true, SetTableShuffle queues incoming data instead of playing
        /// it.
        /// </summary>
        private bool _isTableCardPlaying = false;
        private GameObject _cardAniActiveList;
        private CanvasVibration canvasVibration;
        private PosStateCharacter _posStateCharacter;

        private TargetCardPoolCharacter TargetCardPoolCharacter;//資料集合
        private PlayerCardCreateAniCharacter CardCreateAniCharacter;//出牌動畫
        public List<CardInfo> sortCardList = new List<CardInfo>();

        /// <summary>
        /// Positions taken from the latest removal data. On a user reset the same list instance is
        /// also used as the current selection.
        /// </summary>
        private List<int> skillCardIdxList = new List<int>();//要刪除的牌Index
        private List<int> _currentSelectCardIndexList = new List<int>();//當前的選牌Index
        /// <summary>
        /// First-in, first-out queue of whole TableCardInfo records. Completion callbacks remove
        /// one entry at a time from index 0.
        /// </summary>
        private List<TableCardInfo> _allTableCardInfo = new List<TableCardInfo>();//在洗牌動畫播放中，暫存該筆資料

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Each child is found by name under the root, and its component is cached here because
            // the event handlers use it on every event.
            TargetPool = Other.Utilities.Select(RootTransformCache, transform, "targetCardPool");
            _cardAniActiveList = Other.Utilities.Select(RootTransformCache, transform, "cardCreateAni");
            _posStateCharacter = Other.Utilities.Select(RootTransformCache, transform, "posStatePool").GetComponent<PosStateCharacter>();

            TargetCardPoolCharacter = TargetPool.GetComponent<TargetCardPoolCharacter>();
            CardCreateAniCharacter = _cardAniActiveList.GetComponent<PlayerCardCreateAniCharacter>();
            canvasVibration = Other.Utilities.Select(RootTransformCache, transform, "ScaledContentWrapper").GetComponent<CanvasVibration>();
            canvasVibration.InitializeUI();
            // Starts with every card visual closed, so nothing shows before the first data
            // arrives.
            CloseAllCard();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // UnregisterEvent removes each of these four subscriptions in the same order.
            EventMGR.Subscribe<GameEvent>(this);
            EventMGR.Subscribe<VibrationEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<TutorialSimulationEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<GameEvent>(this);
            EventMGR.UnSubscribe<VibrationEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<TutorialSimulationEvent>(this);
        }

        public void OnEventTrigger(TutorialSimulationEvent events)
        {
            // Tutorial simulation only toggles visibility. Card state is left as it is.
            switch (events.Type)
            {
                case TutorialSimulationEventType.HideUI:
                    HideCanvas();
                    break;
                case TutorialSimulationEventType.ShowUI:
                    ShowCanvas();
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                // Entering a lobby scene empties the pool, so no cards from the last table remain.
                case LobbyEventType.EnterScene:
                    ResetCardPool();
                    break;
            }
        }
        public void OnEventTrigger(VibrationEvent events)
        {
            // 检查振动是否启用
            if (!LocalConfig.Inst.GetData().Vibration)
                return;

            // Each vibration type maps to one CanvasVibration call. Short ignores the event's time
            // and size, and ShortOrLong uses the hit flags instead.
            switch (events.Type)
            {
                case VibrationEventType.Common:
                    canvasVibration.DoVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.Pop:
                    canvasVibration.PopVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.Short:
                    canvasVibration.ShortVibration(); 
                    break;
                case VibrationEventType.ShortOrLong:
                    canvasVibration.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                    break;
            }
        }

        public void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                // The pool is hidden and reset first. It is shown again only outside a tutorial;
                // in a tutorial it stays hidden until a ShowUI tutorial event arrives.
                case GameEventType.TableInit:
                    HideCanvas();
                    ResetCardPool();
                    if (!TutorialData.Inst.IsTutorial)
                    {
                        ShowCanvas();
                    }
                    break;
                case GameEventType.TableCardInfo:
                    TableCardInfo datasCard = events.TableCardInfo;
                    SetTableShuffle(datasCard);
                    break;
                case GameEventType.TableFight:
                    // During a tutorial that is not auto-playing, fight data is ignored and the
                    // pool does not change.
                    if (TutorialData.Inst.IsTutorial && !TutorialData.Inst.IsAuto)
                    {
                        break;
                    }

                    TableFight datasFight = events.TableFight;

                    if (datasFight.Players != null)
                    {
                        for (int i = 0; i < datasFight.Players.Count; i++)
                        {
                            if (datasFight.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                            {
                                var data = datasFight.Players[i];

                                // Builds the 16-slot layout by looking up each PosID. For example,
                                // cards with PosIDs 0 and 5 give a list with entries at slots 0
                                // and 5 and null in the other 14.
                                sortCardList = new List<CardInfo>();

                                for (int posId = 0; posId < 16; posId++)
                                {
                                    var index = data.CardInfo.FindIndex(card => card.PosID == posId);

                                    sortCardList.Add(index > -1 ? data.CardInfo[index] : null);
                                }

                                // The old cardList is passed as the original layout so the
                                // animation can compare it with the new one. Unlike
                                // SetTableShuffle, this path starts the animation without checking
                                // _isTableCardPlaying.
                                StartCreateCardAni(sortCardList, cardList, data.ModeState);
                            }
                        }
                    }
                   
                    break;
                case GameEventType.TableSelectCard:
                    // All highlights are cleared before the new selection is drawn. The line then
                    // passes through the selected positions in the order the server sent them.
                    ResetCardIsSelect();
                    TableSelectCard datasSelect = events.TableSelectCard;
                    for (int i = 0; i < datasSelect.Players.Count; i++)
                    {
                        if (datasSelect.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                        {
                            LineRenderer.positionCount = datasSelect.Players[i].PosIDs.Count;
                            LineRenderer.useWorldSpace = true;
                            for (int j = 0; j < datasSelect.Players[i].PosIDs.Count; j++)
                            {
                                // Line points come from the TargetPool child at each PosID, so
                                // child order must match position order.
                                LineRenderer.SetPosition(j, TargetPool.transform.GetChild(datasSelect.Players[i].PosIDs[j]).localPosition);
                                SetCardIsSelect(datasSelect.Players[i].PosIDs[j], true);
                                // Stored so the next unselect event can compare its list against
                                // this one.
                                _currentSelectCardIndexList = datasSelect.Players[i].PosIDs;
                            }
                            LineRenderer.useWorldSpace = false;
                        }
                    }
                    break;
                case GameEventType.TableUnselectCard:
                    TableUnselectCard datasunS = events.TableUnselectCard;
                    for (int i = 0; i < datasunS.Players.Count; i++)
                    {
                        if (datasunS.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                        {
                            // A shorter list means the selection lost its tail. Only the final
                            // entry of the previous list is un-highlighted. For example, going
                            // from [3,7,8] to [3,7] un-highlights 8.
                            if (_currentSelectCardIndexList.Count > datasunS.Players[i].PosIDs.Count)
                            {
                                SetCardIsSelect(_currentSelectCardIndexList[_currentSelectCardIndexList.Count - 1], false);
                            }
                            // Lowering positionCount drops the trailing line points and keeps the
                            // earlier ones.
                            LineRenderer.positionCount = datasunS.Players[i].PosIDs.Count;
                            for (int j = 0; j < datasunS.Players[i].PosIDs.Count; j++)
                            {
                                SetCardIsSelect(datasunS.Players[i].PosIDs[j], true);
                            }
                            _currentSelectCardIndexList = datasunS.Players[i].PosIDs;
                        }
                    }
                    break;
                case GameEventType.TableCancelSelect:
                    TableCancelSelect datasC = events.TableCancelSelect;
                    for (int i = 0; i < datasC.Players.Count; i++)
                    {
                        if (datasC.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                        {
                            // Cancelling clears every highlight and hides the line by setting its
                            // point count to zero.
                            ResetCardIsSelect();
                            LineRenderer.positionCount = 0;
                        }
                    }
                    break;
                case GameEventType.TablePosState:
                    TablePosState datasL = events.TableLock;
                    for (int i = 0; i < datasL.Players.Count; i++)
                    {
                        if (datasL.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                        {
                            for (int j = 0; j < datasL.Players[i].GetPosStateList().Count; j++)
                            {
                                // Entries whose Mode is 12 or 13 are skipped completely: they get
                                // no countdown and no debuff.
                                int mode = datasL.Players[i].GetPosStateList()[j].Mode;
                                if (mode != 12 && mode != 13)
                                {
                                    // TimeArgs must have at least two elements. The second one,
                                    // cast to int, is the countdown length.
                                    StartTimer(datasL.Players[i].GetPosStateList()[j].PosID,
                                        (int)datasL.Players[i].GetPosStateList()[j].TimeArgs[1]);
                                    int posId = datasL.Players[i].GetPosStateList()[j].PosID;
                                    int buffId = datasL.Players[i].GetPosStateList()[j].BuffID;
                                    SetCardDebuffState(posId, mode, buffId);
                                }
                            }
                        }
                    }
                    
                    break;
                case GameEventType.UserReset:
                    if(events.UserResetInfo.TableInit.Players != null)
                    {
                        for(int i = 0; i < events.UserResetInfo.TableInit.Players.Count; i++)
                        {
                            if(events.UserResetInfo.TableInit.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                            {
                                // On reconnect, the pool is cleared and then rebuilt from the
                                // enemy's TableInit data.
                                ResetCardPool();
                                var data = events.UserResetInfo.TableInit.Players[i];

                                // The same PosIDs list instance becomes both skillCardIdxList and
                                // the current selection.
                                skillCardIdxList = data.PosIDs;
                                _currentSelectCardIndexList = skillCardIdxList;


                                // The init data is wrapped in a ResetTableCard so SetResetCardPool
                                // can rebuild the layout and redraw the selection path.
                                var card = new ResetTableCard
                                {
                                    Account = data.Account,
                                    CardInfo = data.CardInfo,
                                    PosIDs = data.PosIDs,
                                };

                                SetResetCardPool(card);
                            }
                        }
                    }
                    break;
                case GameEventType.TableResult:
                    // Both a table result and an explicit ResetCardPool event empty the pool.
                    ResetCardPool();
                    break;
                case GameEventType.ResetCardPool:
                    ResetCardPool();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 設置CD
        /// </summary>
        /// <param name="lockCardIdx"></param>
        /// <param name="time"></param>
        public void StartTimer(int lockCardIdx, int time)
        {
            // Child n of the position-state pool belongs to card position n. lockCardIdx must be
            // less than its child count.
            _posStateCharacter.transform.GetChild(lockCardIdx).GetComponent<PosStateActor>().StartCountDown(time);
        }

        /// <summary>
        /// 設置牌調動
        /// </summary>
        public void SetCardDebuffState(int index, int mode, int buffID)
        {
            // Hands off to PosStateCharacter, which applies the mode and buff to the given
            // position.
            _posStateCharacter.SetCardDebuff(index, mode, buffID);
        }

        /// <summary>
        /// 開始發牌動畫
        /// </summary>
        /// <param name="cardInfoList"></param>
        public void StartCreateCardAni(List<CardInfo> cardInfoList, List<CardInfo> originalList, string ModeState)
        {
            // Set before either animation starts, so data arriving mid-animation is queued by
            // SetTableShuffle.
            _isTableCardPlaying = true;
            //新增牌的音效
            if (ModeState == "SkillAdd")
            {
                // "SkillAdd" plays an appear sound and uses CreateNormalCardAni. Every other mode
                // string goes to PlayCreateCardAni.
                SoundEvent.Trigger(SoundEventType.PlayUI, SceneType.Table, SoundStateType.UI, "appear02");
                CardCreateAniCharacter.CreateNormalCardAni(cardInfoList, originalList, TargetPool, () =>
                {
                    _isTableCardPlaying = false;
                    // Only one queued record is taken per finished animation. If that record
                    // starts another animation, the flag becomes true again and the rest of the
                    // queue waits for the next callback.
                    if (_allTableCardInfo.Count > 0)
                    {
                        var ele = _allTableCardInfo[0];
                        _allTableCardInfo.RemoveAt(0);
                        SetTableShuffle(ele);
                    }
                });
            }
            else
            {
                CardCreateAniCharacter.PlayCreateCardAni(cardInfoList, originalList, TargetPool, () =>
                {
                    _isTableCardPlaying = false;
                    if (_allTableCardInfo.Count > 0)
                    {
                        var ele = _allTableCardInfo[0];
                        _allTableCardInfo.RemoveAt(0);
                        SetTableShuffle(ele);
                    }
                });
            }

            // cardList takes the new layout right away, before the animation ends, so events
            // handled meanwhile see the new cards.
            this.cardList = cardInfoList;
        }

        public void CloseAllCard()
        {
            TargetCardPoolCharacter.CloseAllCard();
        }

        /// <summary>
        /// 設置牌被選取
        /// </summary>
        /// <param name="index"></param>
        public void SetCardIsSelect(int index, bool active = false)
        {
            // active defaults to false, so passing only an index deselects that card.
            TargetCardPoolCharacter.SetCardIsSelect(index, active);
        }

        public void ResetCardIsSelect()
        {
            // Loops over the TargetPool child count rather than a fixed 16, so every card visual
            // is deselected.
            for (int i = 0; i < TargetPool.transform.childCount; i++)
            {
                TargetCardPoolCharacter.SetCardIsSelect(i, false);
            }
        }

        /// <summary>
        /// 發送選擇的牌
        /// </summary>
        /// <param name="isSelectCardIndexList"></param>
        /// <param name="cardInfoList"></param>
        public void SendSelectCardGroup(List<int> isSelectCardIndexList, List<CardInfo> cardInfoList)
        {
            _isTableCardPlaying = true;
            // Starts the visual send of the chosen cards. The layout work below computes where the
            // remaining cards fall.
            TargetCardPoolCharacter.SendCardGroup(isSelectCardIndexList);

            var cardInfoList1 = new List<CardInfo>();
            // cardInfoList1 refers to the same list as cardList, so the nulls written below go
            // straight into cardList. This method expects cardList to hold all 16 slots.
            cardInfoList1 = cardList;
            for (int i = 0; i < isSelectCardIndexList.Count; i++)
            {
                cardInfoList1[isSelectCardIndexList[i]] = null;
            }

            List<int> sortClosedCard = new List<int>() { 0, 0, 0, 0 };//每一個垂直欄位都有四種顏色，這個預設會儲存空缺有幾個，用來計算OldList(cardInfoList1)在移動位置時佔幾個Index
            List<List<int>> isSelectCardIndex = new List<List<int>>() { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            // Columns are i % 4, and a card falls from i + 4 to i. This pass records, for each
            // column, every occupied position that has an empty slot somewhere below it; those are
            // the cards that will move. For example, with position 4 removed and cards at 0, 8 and
            // 12, column 0 records 8 and 12.
            for (int i = 0; i < cardList.Count; i++)
            {
                for (int j = 1; j < 4; j++)//當被掃描的牌(A)還有幾個備胎的時候
                {
                    if (i + 4 * j < 16 && cardList[i] == null && cardList[i + 4 * j] != null
                        && !isSelectCardIndex[i % 4].Contains(i + 4 * j))
                    {
                        sortClosedCard[i % 4]++;    //計算A被移動之後，會遺失的位置數量有幾個(待下面遊戲於此有幾個位置遺失而必須讓備胎替代掉位置)
                        isSelectCardIndex[i % 4].Add(i + 4 * j);    //紀錄哪些位置應該被刪除
                    }
                }
            }
            //重新排列所有牌，也確保被刪除掉的位置有被排進最後
            List<List<int>> sortCloseCardIndex = new List<List<int>>() { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            List<int> firstSortDownIndex = new List<int>();
            List<int> firstEndCardIndexList = new List<int>();
            // Compacts one step at a time: a card drops from i + 4 into an empty slot i. Before
            // each drop, i is recorded as a destination for that column. Resetting i to -1
            // restarts the scan from slot 0, so the loop stops only when no card can fall further.
            // In the example, 4 is recorded and 8 drops to 4, then 8 is recorded and 12 drops to
            // 8, giving destinations [4, 8].
            for (int i = 0; i + 4 < 16; i++)
            {
                if (cardList[i] == null && cardList[i + 4] != null)
                {
                    if (!firstEndCardIndexList.Contains(i) && isSelectCardIndex[i % 4].Count > 0)
                    {
                        // Caps a column's destinations at its mover count: once full, the largest
                        // recorded slot is replaced by the new, lower-or-equal one. This keeps one
                        // destination per moving card.
                        if (sortCloseCardIndex[i % 4].Count >= isSelectCardIndex[i % 4].Count)
                        {
                            sortCloseCardIndex[i % 4].Sort();
                            sortCloseCardIndex[i % 4].RemoveAt(sortCloseCardIndex[i % 4].Count - 1);
                            sortCloseCardIndex[i % 4].Add(i);//確保重排時位置上不會有牌存在而被覆蓋
                        }
                        else
                        {
                            sortCloseCardIndex[i % 4].Add(i);
                        }
                    }
                    cardList[i] = cardList[i + 4];
                    cardList[i + 4] = null;
                    i = -1;//重頭排序，直到整個List不能在重排
                }
            }

            // Pairs the j-th mover of each column with its j-th recorded destination, column by
            // column. In the example this gives sources [8, 12] and destinations [4, 8].
            for (int i = 0; i < isSelectCardIndex.Count; i++)
            {
                for (int j = 0; j < isSelectCardIndex[i].Count; j++)//等於最後有幾張牌被移出
                {
                    firstSortDownIndex.Add(isSelectCardIndex[i][j]);
                    firstEndCardIndexList.Add(sortCloseCardIndex[i][j]);
                }
            }

            // When the sort animation finishes, cardList becomes the server-provided layout in
            // place of the locally compacted one. The flag is then cleared and the next queued
            // record, if any, is handled.
            SortCardPool(firstEndCardIndexList, firstSortDownIndex, cardInfoList, () =>
            {
                cardList = cardInfoList;
                _isTableCardPlaying = false;
                if (_allTableCardInfo.Count > 0)
                {
                    var ele = _allTableCardInfo[0];
                    _allTableCardInfo.RemoveAt(0);
                    SetTableShuffle(ele);
                }
            });
        }

        /// <summary>
        /// 將牌翻牌並且Sort
        /// </summary>
        /// <param name="MoveCardList"></param>
        /// <param name="isMoveCardList"></param>
        /// <param name="newCardList"></param>
        public void SortCardPool(List<int> MoveCardList, List<int> isMoveCardList, List<CardInfo> newCardList, System.Action callback = null)
        {
            // As SendSelectCardGroup calls it, the first list holds destination positions and the
            // second holds the source positions that move into them, pair by pair.
            CardCreateAniCharacter.SortCardPool(MoveCardList, isMoveCardList, newCardList, TargetPool, callback);
        }

        /// <summary>
        /// 重置牌池
        /// </summary>
        public void ResetCardPool()
        {
            _isTableCardPlaying = false;
            // New lists are assigned rather than cleared, so list instances already handed
            // elsewhere keep their contents.
            cardList = new List<CardInfo>();
            sortCardList = new List<CardInfo>();
            skillCardIdxList = new List<int>();
            _currentSelectCardIndexList = new List<int>();
            // Queued table data is dropped, and the flag was cleared above, so the next data plays
            // at once.
            _allTableCardInfo = new List<TableCardInfo>();
            TargetCardPoolCharacter.ResetCardSelect();
            TargetCardPoolCharacter.ResetCardColor();
            TargetCardPoolCharacter.CloseAllCard();
            TargetCardPoolCharacter.ResetCard();
            CardCreateAniCharacter.ResetCardList();//全部牌的複製品關閉

            // Resets every position-state actor, which clears countdowns and debuff visuals on all
            // positions.
            for (int i = 0; i < _posStateCharacter.transform.childCount; i++)
            {
                _posStateCharacter.transform.GetChild(i).GetComponent<PosStateActor>().Reset();
            }
            LineRenderer.positionCount = 0;
        }

        public void SetResetCardPool(ResetTableCard info)
        {
            sortCardList = new List<CardInfo>();

            // Data for any account other than the enemy leaves the pool untouched, apart from
            // sortCardList being replaced.
            if (info.Account == GameData.Inst.EnemyPlayerData.Account)
            {
                for (int posId = 0; posId < 16; posId++)
                {
                    sortCardList.Add(null);

                    // A null CardInfo leaves all 16 slots empty. info.PosIDs, however, must not be
                    // null.
                    if (info.CardInfo != null && info.CardInfo.FindIndex(data => data.PosID == posId) > -1)
                    {
                        var index = info.CardInfo.FindIndex(data => data.PosID == posId);

                        sortCardList[posId] = info.CardInfo[index];
                    }
                }

                // cardList and sortCardList become the same list instance here.
                cardList = sortCardList;

                for (int i = 0; i < sortCardList.Count; i++)
                {
                    if (sortCardList[i] != null)
                    {
                        // Occupied slots are set directly through SetCard, and no create animation
                        // is started.
                        TargetCardPoolCharacter.SetCard(i, sortCardList[i], false);
                    }
                }

                ResetCardIsSelect();

                LineRenderer.positionCount = info.PosIDs.Count;
                LineRenderer.useWorldSpace = true;
                // Redraws the saved selection the same way TableSelectCard does: each point is the
                // position of the matching TargetPool child, and each card on the path is
                // highlighted.
                for (int i = 0; i < info.PosIDs.Count; i++)
                {
                    LineRenderer.SetPosition(i, TargetPool.transform.GetChild(info.PosIDs[i]).localPosition);
                    SetCardIsSelect(info.PosIDs[i], true);
                }
                LineRenderer.useWorldSpace = false;
            }
        }
        private void SetTableShuffle(TableCardInfo info)
        {
            // Every player is scanned, but only the enemy's entry acts. A queued record stores the
            // whole info, so it is scanned the same way when replayed.
            for (int i = 0; i < info.Players.Count; i++)
            {
                if (info.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                {
                    var data = info.Players[i];

                    skillCardIdxList = data.RemovePosIDs;

                    TargetCardPoolCharacter.isSelf = false;

                    sortCardList = new List<CardInfo>();

                    for (int posId = 0; posId < 16; posId++)
                    {
                        sortCardList.Add(null);
                        // Unlike SetResetCardPool, data.CardInfo is used here without a null
                        // check.
                        if (data.CardInfo.FindIndex(card => card.PosID == posId) > -1)
                        {
                            var index = data.CardInfo.FindIndex(card => card.PosID == posId);

                            sortCardList[posId] = data.CardInfo[index];
                        }
                    }
                    if (skillCardIdxList != null && skillCardIdxList.Count > 0)
                    {
                        // With removals present, "Delete" is queued if an animation is running;
                        // otherwise the removed cards are sent and the rest fall into place.
                        // "ClearAll" resets the pool. Other modes with removals do nothing.
                        if (_isTableCardPlaying && data.ModeState == "Delete")
                        {
                            _allTableCardInfo.Add(info);
                        }
                        else if (!_isTableCardPlaying && data.ModeState == "Delete")
                        {
                            LineRenderer.positionCount = 0;
                            //還有被選中的時候
                            SendSelectCardGroup(skillCardIdxList, sortCardList);
                            // The original list instance has already been passed to
                            // SendSelectCardGroup. Only the field is replaced.
                            skillCardIdxList = new List<int>();
                        }
                        else if (data.ModeState == "ClearAll")
                        {
                            ResetCardPool();
                        }
                    }
                    else
                    {
                        // Without removals, "Add" and "SkillAdd" are queued during an animation
                        // and played otherwise. continue moves on to the next player, so the
                        // ClearAll and AddAndFullDie checks are skipped. For example, an "Add"
                        // that arrives mid-animation is queued, and the completion callback later
                        // replays it here, where the flag is false and the animation starts.
                        if (_isTableCardPlaying)
                        {
                            if (data.ModeState == "Add" || data.ModeState == "SkillAdd")
                            {
                                _allTableCardInfo.Add(info);
                                continue;
                            }
                        }
                        if (!_isTableCardPlaying)
                        {
                            if (data.ModeState == "Add" || data.ModeState == "SkillAdd")
                            {
                                StartCreateCardAni(sortCardList, cardList, data.ModeState);
                                continue;
                            }
                        }

                        // "AddAndFullDie" uses the same queue-or-play rule. Mode strings not
                        // handled here are ignored.
                        if (data.ModeState == "ClearAll")
                        {
                            ResetCardPool();
                        }
                        else if (data.ModeState == "AddAndFullDie")
                        {
                            if (_isTableCardPlaying)
                            {
                                _allTableCardInfo.Add(info);
                            }
                            else if (!_isTableCardPlaying)
                            {
                                StartCreateCardAni(sortCardList, cardList, data.ModeState);
                            }
                        }
                    }
                }
            }
        }
    }
}
