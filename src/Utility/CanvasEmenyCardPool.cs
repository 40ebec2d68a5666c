/*
 * Keeps the on-screen copy of the opponent's 16-slot card pool, a 4×4 grid in which slot i sits in
 * column i % 4 and the slot below it is i + 4. Server game events are filtered to the enemy
 * account and turned into a 16-entry CardInfo list keyed by PosID. TargetCardPoolCharacter draws
 * the static cards, EmenyCreateCardCharacter plays the create, change and slide animations, and
 * PosStateCharacter shows per-slot timers and debuffs. cardList holds the layout currently shown
 * and is replaced whenever a new one is animated in. ResetCardPool returns every piece to empty.
 */
using System;
using System.Collections.Generic;
using QUAMEDOR;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 顯示對方卡池的腳本
    /// </summary>
    public class CanvasEmenyCardPool : BaseUIController, IEventListener<QUAMEDOR.GameEvent>, IEventListener<VibrationEvent>, IEventListener<LobbyEvent>, IEventListener<TutorialSimulationEvent>, IEventListener<EffectLayerEvent>
    {
        /// <summary>
        /// Current layout by grid position: 16 entries with null for an empty slot once a layout
        /// has arrived, or an empty list after ResetCardPool. SendSelectCardGroup both reads and
        /// mutates it to work out which cards slide up.
        /// </summary>
        public List<CardInfo> cardList = new List<CardInfo>();
        /// <summary>
        /// Scratch list rebuilt from server CardInfo on each fight, card-info or reset update; it
        /// often ends up as the same list object as cardList.
        /// </summary>
        public List<CardInfo> sortCardList = new List<CardInfo>();
        /// <summary>
        /// Slots the server asked to remove (RemovePosIDs), or after a UserReset the selected
        /// slots.
        /// </summary>
        List<int> skillCardIdxList = new List<int>();
        /// <summary>
        /// Last selection applied for the opponent; cleared on cancel and on reset.
        /// </summary>
        List<int> _currentSelectCardIndexList = new List<int>();
        /// <summary> 此物件索引 </summary>
        public int Position;
        /// <summary> 物理Pool物件 </summary>
        public GameObject TargetPool = null;
        /// <summary> 線 </summary>
        public LineRenderer LineRenderer = null;
        /// <summary>
        /// True from the start of a create or slide animation until its completion callback or
        /// ResetCardPool.
        /// </summary>
        bool _isTableCardPlaying = false;
        GameObject _cardAniActiveList;
        private CanvasVibration canvasVibration;
        /// <summary>
        /// Parent whose child i is the PosStateActor for grid slot i; StartTimer and ResetCardPool
        /// reach the actors by child index.
        /// </summary>
        private PosStateCharacter _posStateCharacter;
        private TargetCardPoolCharacter TargetCardPoolCharacter;
        private EmenyCreateCardCharacter CardCreateAniCharacter;
        /// <summary>
        /// Looks up the child objects by name and caches their components, replacing any TargetPool
        /// set on the component. TargetPool must be found before its TargetCardPoolCharacter is
        /// read, and CloseAllCard comes last because it goes through that component. LineRenderer
        /// is not looked up here, so it has to be assigned on the component.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            TargetPool = Utilities.Select(RootTransformCache, transform, "targetCardPool");
            _cardAniActiveList = Utilities.Select(RootTransformCache, transform, "cardCreateAni");
            _posStateCharacter = Utilities.Select(RootTransformCache, transform, "posStatePool").GetComponent<PosStateCharacter>();
            TargetCardPoolCharacter = TargetPool.GetComponent<TargetCardPoolCharacter>();
            CardCreateAniCharacter = _cardAniActiveList.GetComponent<EmenyCreateCardCharacter>();
            canvasVibration = Utilities.Select(RootTransformCache, transform, "ScaledContentWrapper").GetComponent<CanvasVibration>();
            canvasVibration.InitializeUI();

            CloseAllCard();
        }
        /// <summary>
        /// The subscriptions here mirror UnregisterEvent one for one, so no handler stays on
        /// EventMGR after unregistering.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<QUAMEDOR.GameEvent>(this);
            EventMGR.Subscribe<VibrationEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<TutorialSimulationEvent>(this);
            EventMGR.Subscribe<EffectLayerEvent>(this);
        }
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<QUAMEDOR.GameEvent>(this);
            EventMGR.UnSubscribe<VibrationEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<TutorialSimulationEvent>(this);
            EventMGR.UnSubscribe<EffectLayerEvent>(this);
        }

        /// <summary>
        /// Layer events for the local player's own pool (IsSelf) are ignored; only the opponent's
        /// rows are hidden or shown.
        /// </summary>
        public void OnEventTrigger(EffectLayerEvent events)
        {
            switch (events.Type)
            {
                case EffectLayerEventType.HideCardLayer:
                    if (!events.IsSelf)
                    {
                        HideCard(events.Layer);
                    }
                    break;
                case EffectLayerEventType.ShowCardLayer:
                    if (!events.IsSelf)
                    {
                        ShowCard(events.Layer);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// During a tutorial simulation the whole canvas follows the tutorial's hide and show
        /// requests.
        /// </summary>
        public void OnEventTrigger(TutorialSimulationEvent events)
        {
            switch (events.Type)
            {
                case TutorialSimulationEventType.HideUI:
                    HideCanvas();
                    break;
                case TutorialSimulationEventType.ShowUI:
                    ShowCanvas();
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Going to login empties the pool, so no opponent cards, timers or selection line remain.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.GoToLogin:
                    ResetCardPool();
                    break;
            }
        }

        public void OnEventTrigger(VibrationEvent events)
        {

            // All vibration is skipped while the local Vibration setting is off.
            if (!Singleton<LocalConfig>.Inst.GetData().Vibration)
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
                case VibrationEventType.DoHitVibration:
                    canvasVibration.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                    break;
            }
        }

        public void OnEventTrigger(QUAMEDOR.GameEvent events)
        {
            switch (events.Type)
            {
                // The pool is reset while the canvas is hidden and shown again only outside the
                // tutorial; in a tutorial it stays hidden until a TutorialSimulationEvent asks for
                // ShowUI.
                case QUAMEDOR.GameEventType.TableInit:
                    HideCanvas();
                    ResetCardPool();
                    if (!TutorialData.Inst.IsTutorial)
                    {
                        ShowCanvas();
                    }
                    break;
                case QUAMEDOR.GameEventType.TableCardInfo:
                    {
                        TableCardInfo info = events.TableCardInfo;
                        SetTableShuffle(info);
                    }
                    break;
                case QUAMEDOR.GameEventType.TableFight:
                    {
                        // In a tutorial that is not on auto, fight updates are dropped and the
                        // pool is left as it is.
                        if (TutorialData.Inst.IsTutorial && !TutorialData.Inst.IsAuto)
                        {
                            return;
                        }
                        TableFight fight = events.TableFight;
                        if (fight.Players != null)
                        {
                            for (int j = 0; j < fight.Players.Count; j++)
                            {
                                if (fight.Players[j].Account == GameData.Inst.EnemyPlayerData.Account)
                                {
                                    Player player = fight.Players[j];
                                    // Rebuild a 16-slot list in which slot k gets the first
                                    // CardInfo whose PosID equals k, otherwise null; entries with
                                    // a PosID outside 0–15 are ignored. Example: cards with PosIDs
                                    // 0 and 5 give cards at indices 0 and 5 and 14 nulls.
                                    sortCardList = new List<CardInfo>();
                                    for (int cardIdx = 0; cardIdx < 16; cardIdx++)
                                    {
                                        sortCardList.Add(null);
                                        if (player.CardInfo.FindIndex(data => data.PosID == cardIdx) > -1)
                                        {
                                            var idx = player.CardInfo.FindIndex(data => data.PosID == cardIdx);
                                            sortCardList[cardIdx] = player.CardInfo[idx];
                                        }
                                    }
                                    // The previous cardList goes in as originalList;
                                    // StartCreateCardAni then makes the new list the current
                                    // cardList.
                                    StartCreateCardAni(sortCardList, cardList, player.ModeState);
                                }
                            }
                        }
                    }
                    return;
                case QUAMEDOR.GameEventType.TableSelectCard:
                    {
                        TableSelectCard data = events.TableSelectCard;
                        for (int j = 0; j < data.Players.Count; j++)
                        {
                            if (data.Players[j].Account == GameData.Inst.EnemyPlayerData.Account)
                            {
                                // Select and unselect both redraw from the PosIDs list the event
                                // carries, replacing the earlier highlight rather than adding to
                                // it.
                                ApplyEnemySelect(data.Players[j].PosIDs);
                            }
                        }
                    }
                    break;
                case QUAMEDOR.GameEventType.TableUnselectCard:
                    {
                        TableUnselectCard data = events.TableUnselectCard;
                        for (int j = 0; j < data.Players.Count; j++)
                        {
                            if (data.Players[j].Account == GameData.Inst.EnemyPlayerData.Account)
                            {
                                ApplyEnemySelect(data.Players[j].PosIDs);
                            }
                        }
                    }
                    break;
                case QUAMEDOR.GameEventType.TableCancelSelect:
                    {
                        TableCancelSelect data = events.TableCancelSelect;
                        for (int j = 0; j < data.Players.Count; j++)
                        {
                            if (data.Players[j].Account == GameData.Inst.EnemyPlayerData.Account)
                            {
                                // A cancel clears the highlights, the line and the stored
                                // selection together.
                                ResetCardIsSelect();
                                LineRenderer.positionCount = 0;
                                _currentSelectCardIndexList = new List<int>();
                            }
                        }
                    }
                    break;
                case QUAMEDOR.GameEventType.TablePosState:
                    {
                        TablePosState data = events.TableLock;
                        for (int i = 0; i < data.Players.Count; i++)
                        {
                            if (data.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                            {
                                for (int j = 0; j < data.Players[i].GetPosStateList().Count; j++)
                                {
                                    var mode = data.Players[i].GetPosStateList()[j].Mode;
                                    // Pos states with mode 12 or 13 are skipped; each other state
                                    // restarts the slot's countdown from TimeArgs[1], converted to
                                    // int, and applies its debuff. TimeArgs needs at least two
                                    // entries and PosID must be a valid child index.
                                    if (mode != 12 && mode != 13)
                                    {
                                        StartTimer(data.Players[i].GetPosStateList()[j].PosID, (int)data.Players[i].GetPosStateList()[j].TimeArgs[1]);
                                        int posID = data.Players[i].GetPosStateList()[j].PosID;
                                        int buffID = data.Players[i].GetPosStateList()[j].BuffID;
                                        if (data.Players[i].GetPosStateList()[j].TimeArgs[0] > 0)
                                        {
                                            SetCardDebuffState(posID, mode, buffID);
                                        }
                                        else
                                        {
                                            SetCardDebuffState(posID, mode, buffID);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;
                case QUAMEDOR.GameEventType.UserReset:
                    // Rebuilds the opponent pool from a full table snapshot: clear everything,
                    // keep PosIDs as the selection, then lay the cards out with SetResetCardPool.
                    // A null player list leaves the pool untouched.
                    if (events.UserResetInfo.TableInit.Players != null)
                    {
                        for (int i = 0; i < events.UserResetInfo.TableInit.Players.Count; i++)
                        {
                            if (events.UserResetInfo.TableInit.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                            {
                                ResetCardPool();
                                Player data = events.UserResetInfo.TableInit.Players[i];
                                skillCardIdxList = data.PosIDs;
                                // Both fields now refer to the same PosIDs list object.
                                _currentSelectCardIndexList = skillCardIdxList;
                                ResetTableCard resetInfo = new ResetTableCard();
                                resetInfo.Account = data.Account;
                                resetInfo.CardInfo = data.CardInfo;
                                resetInfo.PosIDs = data.PosIDs;
                                SetResetCardPool(resetInfo);
                            }
                        }
                    }
                    break;
                // A TableResult and an explicit ResetCardPool event both empty the pool.
                case QUAMEDOR.GameEventType.TableResult:
                    ResetCardPool();
                    break;
                case QUAMEDOR.GameEventType.ResetCardPool:
                    ResetCardPool();
                    break;
            }
        }

        /// <summary>
        /// Restarts the countdown on the pos-state child for the given grid slot, passing time
        /// straight to PosStateActor.StartCountDown.
        /// </summary>
        public void StartTimer(int lockCardIdx, int time)
        {
            _posStateCharacter.transform.GetChild(lockCardIdx).GetComponent<PosStateActor>().StartCountDown(time);
        }

        public void SetCardDebuffState(int index, int mode, int buffID)
        {
            _posStateCharacter.SetCardDebuff(index, mode, buffID);
        }

        /// <summary>
        /// Stores the new layout in cardList at once, then animates from originalList to it. Only
        /// "SkillAdd" plays the appear sound and the normal-card animation; every other state,
        /// "Add" and "AddAndFullDie" included, uses PlayCreateCardAni. _isTableCardPlaying stays
        /// true until the animation calls back.
        /// </summary>
        public void StartCreateCardAni(List<CardInfo> cardInfoList, List<CardInfo> originalList, string ModeState)
        {
            _isTableCardPlaying = true;
            if (ModeState == "SkillAdd")
            {
                SoundEvent.Trigger(SoundEventType.PlaySE_SceneUI, SceneType.Game, SoundStateType.Game_CardPool, "appear02");
                cardList = cardInfoList;
                CardCreateAniCharacter.CreateNormalCardAni(cardInfoList, originalList, TargetPool, () =>
                {
                    _isTableCardPlaying = false;
                });
            }
            else
            {
                cardList = cardInfoList;
                CardCreateAniCharacter.PlayCreateCardAni(cardInfoList, originalList, TargetPool, () =>
                {
                    _isTableCardPlaying = false;
                });
            }
        }

        /// <summary>
        /// Replaces cardList with the new layout before the swap animation for the slots in
        /// changeCardIdxList runs; the callback clears _isTableCardPlaying.
        /// </summary>
        public void StartChangeCardAni(List<CardInfo> cardInfoList, List<CardInfo> originalList, List<int> changeCardIdxList)
        {
            SoundEvent.Trigger(SoundEventType.PlaySE_SceneUI, SceneType.Game, SoundStateType.Game_CardPool, "appear02");
            cardList = cardInfoList;
            CardCreateAniCharacter.ChangeNormalCardAni(cardInfoList, TargetPool, changeCardIdxList, () =>
            {
                _isTableCardPlaying = false;
            });
        }

        public void CloseAllCard()
        {
            TargetCardPoolCharacter.CloseAllCard();
        }

        /// <summary>
        /// 設置指定卡牌是否被選取
        /// </summary>
        /// <param name="index"></param>
        /// <param name="active"></param>
        public void SetCardIsSelect(int index, bool active = false)
        {
            TargetCardPoolCharacter.SetCardIsSelect(index, active);
        }

        /// <summary>
        /// Clears every highlight, then highlights each slot in posIDs and threads the line through
        /// those cards' local positions in list order, so the line follows the order the server
        /// sent. An empty list leaves no highlight and a zero-point line. Each PosID must be a
        /// valid child index of TargetPool.
        /// </summary>
        private void ApplyEnemySelect(List<int> posIDs)
        {
            ResetCardIsSelect();
            LineRenderer.positionCount = posIDs.Count;
            LineRenderer.useWorldSpace = true;
            for (int i = 0; i < posIDs.Count; i++)
            {
                LineRenderer.SetPosition(i, TargetPool.transform.GetChild(posIDs[i]).localPosition);
                SetCardIsSelect(posIDs[i], true);
            }
            LineRenderer.useWorldSpace = false;
            _currentSelectCardIndexList = posIDs;
        }

        /// <summary>
        /// 重製卡片被選取的habe
        /// </summary>
        public void ResetCardIsSelect()
        {
            // Walks TargetPool's children by index, relying on child i and card actor i being the
            // same slot.
            for (int i = 0; i < TargetPool.transform.childCount; i++)
            {
                TargetCardPoolCharacter.SetCardIsSelect(i, false);
            }
        }

        /// <summary>
        /// Removes the cards at isSelectCardIndexList, works out column by column how the remaining
        /// cards slide up into the gaps, then animates those moves into the new cardInfoList.
        /// Animations still running on the old layout are finished first, so the removal starts
        /// from settled cards.
        /// </summary>
        public void SendSelectCardGroup(List<int> isSelectCardIndexList, List<CardInfo> cardInfoList)
        {
            CardCreateAniCharacter.FinishAllCardAni(cardList, TargetPool);
            _isTableCardPlaying = true;
            TargetCardPoolCharacter.SendCardGroup(isSelectCardIndexList);
            List<CardInfo> CurrentCardList = new List<CardInfo>();
            // CurrentCardList is the same object as cardList, so the nulling below empties slots
            // in cardList itself.
            CurrentCardList = cardList;
            for (int i = 0; i < isSelectCardIndexList.Count; i++)
            {
                // After a reset cardList is empty: the nulling is skipped, the loops below find
                // nothing and SortCardPool gets empty move lists.
                if (CurrentCardList.Count > 0)
                {
                    CurrentCardList[isSelectCardIndexList[i]] = null;
                }
            }
            // 補牌, 填充格子數(右邊往左邊補數量)
            List<int> rightSpacedCardGroup = new List<int> { 0, 0, 0, 0 };
            // rightCardGroup[c] collects each card in column c that lies under at least one empty
            // slot; these are the cards that move. Contains keeps a card under two gaps from being
            // counted twice.
            List<List<int>> rightCardGroup = new List<List<int>> { new List<int>(), new List<int>(), new List<int>(), new List<int>() };

            for (int i = 0; i < cardList.Count; i++)
            {
                for (int j = 1; j < 4; j++)
                {
                    if (i + (4 * j) < 16 && cardList[i] == null && cardList[i + (4 * j)] != null && !rightCardGroup[i % 4].Contains(i + (4 * j)))
                    {
                        rightSpacedCardGroup[i % 4]++;
                        rightCardGroup[i % 4].Add(i + (4 * j));
                    }
                }
            }
            // 補格子的排(左邊往右邊補格子數量)
            List<List<int>> leftCardGroup = new List<List<int>> { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            // ConnectCardList will hold the source slot and ConnectSpaceList the destination slot
            // of each move, paired by position.
            List<int> ConnectCardList = new List<int>();
            List<int> ConnectSpaceList = new List<int>();
            // Gravity pass: whenever an empty slot has a card right below it, the card moves up
            // one row and the scan restarts from slot 0, until no empty slot has a card under it.
            for (int i = 0; i + 4 < cardList.Count; i++)
            {
                if (cardList[i] == null && cardList[i + 4] != null)  //補位
                {
                    //獲得要填入的格子的索引，避免索引提前消失
                    if (!ConnectSpaceList.Contains(i)
                    && rightCardGroup[i % 4].Count > 0)
                    {
                        // leftCardGroup[c] records destinations in column c but never grows past
                        // rightCardGroup[c]: when full, its largest entry gives way to the new
                        // one, so the slots where the cards finally rest remain. Example, column 0
                        // with slots 0 and 4 empty and cards at 8 and 12: right is [8,12]; the
                        // moves record 4, then 0, then 8 replaces 4, then 4 replaces 8, leaving
                        // [0,4].
                        if (leftCardGroup[i % 4].Count >= rightCardGroup[i % 4].Count)
                        {
                            leftCardGroup[i % 4].Sort();
                            leftCardGroup[i % 4].RemoveAt(leftCardGroup[i % 4].Count - 1);
                            leftCardGroup[i % 4].Add(i);
                        }
                        else
                        {
                            leftCardGroup[i % 4].Add(i);
                        }
                    }
                    //播放卡牌動畫
                    cardList[i] = cardList[i + 4];
                    cardList[i + 4] = null;
                    //重新掃描
                    i = -1;
                }
            }
            // Pairs the j-th moving card of each column with its j-th recorded destination; in the
            // example above the moves are 8→0 and 12→4.
            for (int i = 0; i < rightCardGroup.Count; i++)
            {
                for (int j = 0; j < rightCardGroup[i].Count; j++)
                {
                    ConnectCardList.Add(rightCardGroup[i][j]);
                    ConnectSpaceList.Add(leftCardGroup[i][j]);
                }
            }
            // cardList now takes the server's new layout; the mutated old list served only to
            // compute the moves.
            cardList = cardInfoList;
            // SortCardPool takes the destinations first and the sources second.
            SortCardPool(ConnectSpaceList, ConnectCardList, cardInfoList, () =>
            {
                _isTableCardPlaying = false;
            });
        }
        public void SortCardPool(List<int> MoveCardList, List<int> isMoveCardList, List<CardInfo> newCardList, Action callback = null)
        {
            CardCreateAniCharacter.SortCardPool(MoveCardList, isMoveCardList, newCardList, TargetPool, callback);
        }

        /// <summary>
        /// Returns view and state to empty: hidden rows are shown again, the lists replaced with
        /// new empty ones, every card deselected, recoloured, closed and reset, each pos-state
        /// timer reset and the selection line cleared.
        /// </summary>
        public void ResetCardPool()
        {
            TargetCardPoolCharacter.ShowAllGroup();
            CardCreateAniCharacter.ShowAll();
            _isTableCardPlaying = false;

            cardList = new List<CardInfo>();
            sortCardList = new List<CardInfo>();
            skillCardIdxList = new List<int>();
            _currentSelectCardIndexList = new List<int>();
            TargetCardPoolCharacter.ResetCardSelect();
            TargetCardPoolCharacter.ResetCardColor();
            TargetCardPoolCharacter.CloseAllCard();
            TargetCardPoolCharacter.ResetCard();
            CardCreateAniCharacter.ResetCardList();
            for (int i = 0; i < _posStateCharacter.transform.childCount; i++)
            {
                _posStateCharacter.transform.GetChild(i).GetComponent<PosStateActor>().Reset();
            }
            LineRenderer.positionCount = 0;
        }

        /// <summary>
        /// Lays out a full snapshot without animation: builds the 16-slot list as for a fight
        /// update (a null CardInfo gives an empty grid), shares it as cardList, sets each occupied
        /// slot directly and redraws the selection line from PosIDs. A snapshot for another account
        /// is ignored but still leaves sortCardList emptied.
        /// </summary>
        public void SetResetCardPool(ResetTableCard info)
        {
            sortCardList = new List<CardInfo>();
            if (info.Account == GameData.Inst.EnemyPlayerData.Account)
            {
                for (int cardIdx = 0; cardIdx < 16; cardIdx++)
                {
                    sortCardList.Add(null);
                    if (info.CardInfo != null && info.CardInfo.FindIndex(data => data.PosID == cardIdx) > -1)
                    {
                        var idx = info.CardInfo.FindIndex(data => data.PosID == cardIdx);
                        sortCardList[cardIdx] = info.CardInfo[idx];
                    }
                }
                cardList = sortCardList;

                for (int i = 0; i < sortCardList.Count; i++)
                {
                    if (sortCardList[i] != null)
                    {
                        TargetCardPoolCharacter.SetCard(i, sortCardList[i]);
                    }
                }

                //將卡片顯示為選取狀態
                ResetCardIsSelect();
                LineRenderer.positionCount = info.PosIDs.Count;
                LineRenderer.useWorldSpace = true;
                for (int i = 0; i < info.PosIDs.Count; i++)
                {
                    LineRenderer.SetPosition(i, TargetPool.transform.GetChild(info.PosIDs[i]).localPosition);
                    SetCardIsSelect(info.PosIDs[i], true);
                }
                LineRenderer.useWorldSpace = false;
            }
        }

        /// <summary>
        /// 設置結算後要變動的牌池效果
        /// </summary>
        /// <param name="info"></param>
        private void SetTableShuffle(TableCardInfo info)
        {
            // Applies the post-round pool change for the opponent only. With a non-empty
            // RemovePosIDs, "Delete" removes and collapses those slots and "ClearAll" empties the
            // pool; other states then do nothing. With no removals, "Add", "SkillAdd" and
            // "AddAndFullDie" animate new cards in, "Change" swaps the slots in ChangePosIDs and
            // "ClearAll" empties the pool.
            for (int j = 0; j < info.Players.Count; j++)
            {
                if (info.Players[j].Account == GameData.Inst.EnemyPlayerData.Account)
                {
                    Player player = info.Players[j];
                    skillCardIdxList = player.RemovePosIDs;
                    // TargetCardPoolCharacter.SetCard copies this flag onto each card, so it is
                    // cleared before any card is laid out.
                    TargetCardPoolCharacter.isSelf = false;
                    sortCardList = new List<CardInfo>();
                    for (int cardIdx = 0; cardIdx < 16; cardIdx++)
                    {
                        sortCardList.Add(null);
                        if (player.CardInfo.FindIndex(data => data.PosID == cardIdx) > -1)
                        {
                            var idx = player.CardInfo.FindIndex(data => data.PosID == cardIdx);
                            sortCardList[cardIdx] = player.CardInfo[idx];
                        }
                    }
                    if (skillCardIdxList != null && skillCardIdxList.Count > 0)
                    {
                        if (player.ModeState == "Delete")
                        {
                            LineRenderer.positionCount = 0;
                            SendSelectCardGroup(skillCardIdxList, sortCardList);
                            skillCardIdxList = new List<int>();
                        }
                        else if (player.ModeState == "ClearAll")
                        {
                            ResetCardPool();
                        }
                    }
                    else if (player.ModeState == "Add" || player.ModeState == "SkillAdd")
                    {
                        StartCreateCardAni(sortCardList, cardList, player.ModeState);
                    }
                    else if (player.ModeState == "ClearAll")
                    {
                        ResetCardPool();
                    }
                    else if (player.ModeState == "AddAndFullDie")
                    {
                        StartCreateCardAni(sortCardList, cardList, player.ModeState);
                    }
                    else if (player.ModeState == "Change")
                    {
                        StartChangeCardAni(sortCardList, cardList, player.ChangePosIDs);
                    }
                }
            }
        }
        /// <summary>
        /// 關閉指定的牌池
        /// </summary>
        /// <param name="layer"></param>
        private void HideCard(string layer)
        {
            // Each row marker is tested on its own, so one layer string can name several rows; the
            // four row markers map to layers 0–3 and the last marker acts on every row of both the
            // animation and static layers. A string with no marker changes nothing.
            if (layer.Contains("第一排"))
            {
                CardCreateAniCharacter.SetHideLayer(0);
                TargetCardPoolCharacter.HideGroup(0);
            }
            if (layer.Contains("第二排"))
            {
                CardCreateAniCharacter.SetHideLayer(1);
                TargetCardPoolCharacter.HideGroup(1);
            }
            if (layer.Contains("第三排"))
            {
                CardCreateAniCharacter.SetHideLayer(2);
                TargetCardPoolCharacter.HideGroup(2);
            }
            if (layer.Contains("第四排"))
            {
                CardCreateAniCharacter.SetHideLayer(3);
                TargetCardPoolCharacter.HideGroup(3);
            }
            if (layer.Contains("全部"))
            {
                CardCreateAniCharacter.HideAll();
                TargetCardPoolCharacter.HideAllGroup();
            }
        }

        /// <summary>
        /// 打開指定的牌池
        /// </summary>
        /// <param name="layer"></param>
        private void ShowCard(string layer)
        {
            // Works like HideCard with the same markers, showing instead of hiding.
            if (layer.Contains("第一排"))
            {
                CardCreateAniCharacter.SetShowLayer(0);
                TargetCardPoolCharacter.ShowGroup(0);
            }
            if (layer.Contains("第二排"))
            {
                CardCreateAniCharacter.SetShowLayer(1);
                TargetCardPoolCharacter.ShowGroup(1);
            }
            if (layer.Contains("第三排"))
            {
                CardCreateAniCharacter.SetShowLayer(2);
                TargetCardPoolCharacter.ShowGroup(2);
            }
            if (layer.Contains("第四排"))
            {
                CardCreateAniCharacter.SetShowLayer(3);
                TargetCardPoolCharacter.ShowGroup(3);
            }
            if (layer.Contains("全部"))
            {
                CardCreateAniCharacter.ShowAll();
                TargetCardPoolCharacter.ShowAllGroup();
            }
        }
    }
}
