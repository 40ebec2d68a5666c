/*
 * Shows a directional arrow on the 4x4 battle board to show where a card is fighting. On startup
 * it builds a lookup table that maps each of the 16 cells to its orthogonal neighbours, and it
 * collects the FightTip node's child objects as one FightTipItem per cell. A FightTip game event
 * looks up the source and target cells in that table and lights the matching arrow on the source
 * item. The arrows are cleared on table init and on table result, on a Close FightTipEvent, or
 * when the user's lock state covers either cell. `_permitted` records whether an arrow is
 * currently shown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace QUAMEDOR
{
    public class CanvasFightTip : BaseUIController, IEventListener<GameEvent>, IEventListener<FightTipEvent>
    {
        /// <summary>
        /// Outer key is a board cell from 0 to 15. The inner dictionary maps each orthogonal
        /// neighbour of that cell to the arrow direction used for it. It is filled by
        /// InitializeFightTips.
        /// </summary>
        private Dictionary<int, Dictionary<int, FightTipItemType>> _infos = new Dictionary<int, Dictionary<int, FightTipItemType>>();
        private const string FIGHT_TIP_KEY = "FightTip";
        private const int BOARD_CELL_COUNT = 16;
        private const int BOARD_ROW_SIZE = 4;
        private const int INIT_POS_INDEX = 0;
        private const int TARGET_POS_INDEX = 1;
        private Character _characterFightTip;
        /// <summary>
        /// Set only when a FightTip event finds an adjacent target. Both clearing paths need it to
        /// be true before they clear the arrows and reset it.
        /// </summary>
        private bool _permitted;
        /// <summary>
        /// Source and target cells of the last FightTip event. Reset sets both back to 0.
        /// </summary>
        private int _initPos;
        private int _targetPos;

        #region EventHandle

        public void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                case GameEventType.TableInit:
                {
                    HideCanvas();
                    Reset();
                    break;
                }
                // Gathers the local user's positions and splits them by whether TimeArgs[0] is
                // above zero. It clears the arrows only if the source or target cell is among the
                // locked positions and an arrow is shown.
                case GameEventType.TablePosState:
                {
                    var tableLock = events.TableLock;

                    var lockList = new List<int>();
                    var unlockList = new List<int>();
                    
                    for (var i = 0; i < tableLock.Players.Count; i++)
                    {
                        // Only the entry whose Account matches the logged-in player's account
                        // contributes positions. Other players' lock states are ignored.
                        if (tableLock.Players[i].Account == Singleton<GameData>.Inst.UserPlayerData.Account)
                        {
                            for (var k = 0; k < tableLock.Players[i].GetPosStateList().Count; k++)
                            {
                                if (tableLock.Players[i].GetPosStateList()[k].TimeArgs[0] > 0)
                                {
                                    lockList.Add(tableLock.Players[i].GetPosStateList()[k].PosID);
                                }
                                else
                                {
                                    unlockList.Add(tableLock.Players[i].GetPosStateList()[k].PosID);
                                }
                            }
                        }
                    }
                    
                    if (!lockList.Contains(_initPos) && !lockList.Contains(_targetPos))
                    {
                        return;
                    }

                    if (!_permitted)
                    {
                        return;
                    }

                    foreach (var module in _characterFightTip.AdditionalModuleList)
                    {
                        var item = module.GetComponent<FightTipItem>();
                        item.Reset();
                    }
                    
                    _permitted = false;

                    break;
                }
                // Every FightTip event first clears any previous arrow and shows the canvas.
                // CardPosIDs must hold at least two entries: the source cell at index 0 and the
                // target cell at index 1.
                case GameEventType.FightTip:
                {
                    if (events.FightTip == null)
                    {
                        return;
                    }

                    Reset();
                    
                    ShowCanvas();

                    var posIds = events.FightTip.CardPosIDs;
                    var initPos = posIds[INIT_POS_INDEX];
                    var targetPos = posIds[TARGET_POS_INDEX];
                    _initPos = initPos;
                    _targetPos = targetPos;
                    
                    // Child order of the FightTip node is the cell index, so `initPos` must be
                    // 0–15. Outside that range, the list index or the `_infos` lookup throws.
                    var initItem = _characterFightTip.AdditionalModuleList[initPos].GetComponent<FightTipItem>();
                    var dict = _infos[initPos];
                    // A target that is not an orthogonal neighbour shows no arrow, and
                    // `_permitted` is not set. For example, source 5 with target 7 stops here.
                    if (!dict.ContainsKey(targetPos))
                    {
                        return;
                    }

                    _permitted = true;
                    // For example, source 5 with target 6 finds Right in `_infos[5]`, so the item
                    // at cell 5 plays its right arrow.
                    initItem.Type = dict[targetPos];
                    initItem.Refresh();
                    break;
                }
                case GameEventType.TableResult:
                {
                    HideCanvas();
                    Reset();
                    break;
                }
            }
        }

        /// <summary>
        /// A Close request clears all arrows and resets `_permitted`, but only while an arrow from
        /// a FightTip event is shown. Any other event type is ignored.
        /// </summary>
        public void OnEventTrigger(FightTipEvent events)
        {
            if (events.Type != FightTipEventType.Close || !_permitted)
            {
                return;
            }
            
            foreach (var module in _characterFightTip.AdditionalModuleList)
            {
                var item = module.GetComponent<FightTipItem>();
                item.Reset();
            }

            _permitted = false;
        }
        
        #endregion

        #region UI

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Each direct child of the FightTip node becomes one module, in child order, so child
            // i stands for board cell i. The list is filled before Initialization is called on the
            // Character.
            _characterFightTip = Utilities.Select(RootTransformCache, transform, FIGHT_TIP_KEY).GetComponent<Character>();
            _characterFightTip.AdditionalModuleList = new List<GameObject>();
            for (var i = 0; i < _characterFightTip.transform.childCount; i++) {
                var go = _characterFightTip.transform.GetChild(i).gameObject;
                _characterFightTip.AdditionalModuleList.Add(go);
            }
            _characterFightTip.Initialization();
        }
        
        #endregion
        
        #region Data

        protected override void InitializeData()
        {
            base.InitializeData();
            InitializeFightTips();
            _permitted = false;
        }

        #endregion
        
        #region Event

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<GameEvent>(this);
            EventMGR.Subscribe<FightTipEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            
            EventMGR.UnSubscribe<GameEvent>(this);
            EventMGR.UnSubscribe<FightTipEvent>(this);
        }

        #endregion
        
        #region Function

        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            _infos = null;
        }

        /// <summary>
        /// Clears the arrow on every cell item and zeroes the stored cells. It leaves `_permitted`
        /// unchanged.
        /// </summary>
        private void Reset()
        {
            foreach (var module in _characterFightTip.AdditionalModuleList)
            {
                var item = module.GetComponent<FightTipItem>();
                item.Reset();
            }

            _initPos = 0;
            _targetPos = 0;
        }

        /// <summary>
        /// Cells are numbered row by row in rows of 4. For each cell, the neighbour 4 lower is
        /// labelled Bottom and the neighbour 4 higher is labelled Top. The neighbour 1 lower is
        /// labelled Left unless the cell starts a row, and the neighbour 1 higher is labelled Right
        /// unless the cell ends a row. Example: cell 5 gets 1 Bottom, 9 Top, 4 Left and 6 Right.
        /// Corner cell 0 gets only 4 Top and 1 Right.
        /// </summary>
        private void InitializeFightTips()
        {
            _infos = new Dictionary<int, Dictionary<int, FightTipItemType>>();
            //記錄目標有誰
            for (var i = 0; i < BOARD_CELL_COUNT; i++)
            {
                var pos = new Dictionary<int, FightTipItemType>();
                if (i >= BOARD_ROW_SIZE)
                {
                    pos.Add(i - BOARD_ROW_SIZE, FightTipItemType.Bottom);
                }

                if (i < BOARD_CELL_COUNT - BOARD_ROW_SIZE)
                {
                    pos.Add(i + BOARD_ROW_SIZE, FightTipItemType.Top);
                }

                if (i % BOARD_ROW_SIZE != 0)
                {
                    pos.Add(i - 1, FightTipItemType.Left);
                }

                if ((i + 1) % BOARD_ROW_SIZE != 0)
                {
                    pos.Add(i + 1, FightTipItemType.Right);
                }
                
                _infos.Add(i, pos);
            }
        }

        #endregion
    }
    
    /// <summary>
    /// Pairs a cell number with a list of neighbour entries, each of which holds a cell and an
    /// arrow direction.
    /// </summary>
    public class FightTipInfo
    {
        public int PosID;//位置編號
        public List<FightTipItemInfo> Poss;
    }

    public class FightTipItemInfo
    {
        public int PosID;//位置編號
        public FightTipItemType Type;
    }
}
