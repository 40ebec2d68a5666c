/*
 * Simulates the dice-map server offline. It keeps one DiceMapInfo per event ID in static state,
 * built on first use with a 30-cell board. Each public action changes that state and then pushes a
 * copy into DiceMapCache: Query goes through Set, and Roll goes through ApplyRoll. A roll spends
 * one die, walks the result, follows chained move cells up to MaxHops, and settles the final cell;
 * Reroll cells add free rolls to the same chain. Roll replies are stored by request ID, so a
 * repeated request gets the same result again without rolling. NextPoint and ForceEnded are shared
 * switches that affect every event.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    // 離線模擬 Server,讓 Client 可以整條鏈地試玩,不必等活動資料與正式封包上線。
    public static class DiceMapFakeServer
    {
        /// <summary>
        /// ResolveEventID returns this ID when no current season event is found.
        /// </summary>
        public const int FakeEventID = 990003;
        public const int FakePackPrice = 50;

        /// <summary>
        /// This gives cells 0 to 29. Walk wraps modulo the cell count, so one step from 29 lands on
        /// 0 and counts a lap.
        /// </summary>
        const int CELL_COUNT = 30;
        const int COIN_VALUE = 5;
        const string COIN_ITEM = "貝殼";   // 金幣格給的道具
        /// <summary>
        /// This caps how many chains one roll_all request can run. Each iteration is one paid die
        /// plus any free Reroll rolls.
        /// </summary>
        const int ROLL_ALL_GUARD = 999;    // roll_all 的保險上限

        // 格子設定。沒列到的格子一律是金幣格。
        static readonly Dictionary<int, (DiceMapCellType type, int param, string icon)> _special =
            new Dictionary<int, (DiceMapCellType, int, string)>
            {
                { 1,  (DiceMapCellType.Forward, 3, "") },
                { 5,  (DiceMapCellType.Chest,   1, "") },
                { 7,  (DiceMapCellType.Back,    3, "") },
                { 9,  (DiceMapCellType.Warp,   21, "") },
                { 11, (DiceMapCellType.Chest,   2, "") },
                { 12, (DiceMapCellType.Reroll,  0, "") },
                { 13, (DiceMapCellType.Forward, 3, "") },
                { 17, (DiceMapCellType.Chest,   3, "") },
                { 19, (DiceMapCellType.Back,    3, "") },
                { 22, (DiceMapCellType.Warp,   14, DiceMapDefine.IconWhirl) },
                { 23, (DiceMapCellType.Chest,   4, "") },
                { 26, (DiceMapCellType.Chest,   5, "") },
                { 27, (DiceMapCellType.Reroll,  0, "") },
                { 29, (DiceMapCellType.Forward, 3, "") },
            };

        // 寶箱 ID 對應的獎勵。
        static readonly Dictionary<int, DiceMapReward> _chest = new Dictionary<int, DiceMapReward>
        {
            { 1, new DiceMapReward { ItemName = "金幣",       Quantity = 2000 } },
            { 2, new DiceMapReward { ItemName = "技能交換證 R", Quantity = 1 } },
            { 3, new DiceMapReward { ItemName = "金幣",       Quantity = 3000 } },
            { 4, new DiceMapReward { ItemName = "靈感碎片 R", Quantity = 3 } },
            { 5, new DiceMapReward { ItemName = "體力藥水",    Quantity = 1 } }
        };

        /// <summary>
        /// State stays here across queries until Reset removes one event or Clear removes them all.
        /// </summary>
        static readonly Dictionary<int, DiceMapInfo> _info = new Dictionary<int, DiceMapInfo>();
        /// <summary>
        /// Together with _requestOrder, this keeps at most MAX_CACHED_REQUESTS replies, oldest
        /// first out.
        /// </summary>
        static readonly Dictionary<string, DiceMapRollReply> _requests = new Dictionary<string, DiceMapRollReply>();
        static readonly Queue<string> _requestOrder = new Queue<string>();
        const int MAX_CACHED_REQUESTS = 20;
        static bool _enabled;

        public static bool Enabled
        {
            // The property always reads false in the Production environment, even after it is set
            // to true.
            get => _enabled && Singleton<StaticData>.Inst.Environment != Environment.Production;
            set => _enabled = value;
        }
        /// <summary>
        /// RollOnce reads this value for one die only and then sets it back to 0.
        /// </summary>
        public static int NextPoint { get; set; }             // > 0 時下一顆骰子用這個點數
        /// <summary>
        /// When set, Roll answers "event closed", BuyPack fails and SimulateBattle grants nothing.
        /// Snapshots also report zero dice while the internal count stays unchanged.
        /// </summary>
        public static bool ForceEnded { get; set; }           // 模擬活動已結束

        // 有進行中的活動時取對應活動; 否則用 FakeEventID 作為沙盒後備。
        public static int ResolveEventID()
        {
            var evt = DiceMapDefine.FindCurrentEvent();
            return evt != null ? evt.EVENT_ID : FakeEventID;
        }

        public static void Query(int eventID)
        {
            // If the event has no state yet, one is created. The cache receives a copy, never the
            // live object.
            Singleton<DiceMapCache>.Inst.Set(Snapshot(GetOrCreate(eventID)));
        }

        public static void Roll(int eventID, bool all, string requestID)
        {
            // A repeated request ID replays the stored reply. No die is spent and no position
            // changes, so a retried request cannot roll twice.
            if (!string.IsNullOrEmpty(requestID) && _requests.TryGetValue(requestID, out var cached))
            {
                Singleton<DiceMapCache>.Inst.ApplyRoll(Clone(cached));
                return;
            }

            var info = GetOrCreate(eventID);
            var reply = new DiceMapRollReply { EventID = eventID, RequestID = requestID };

            if (ForceEnded)
            {
                // Error replies still pass through Snapshot and ApplyRoll. Ok is false for them,
                // so the cache keeps its previous info.
                reply.Error = "event closed";
            }
            else if (info.DiceCount < 1)
            {
                // Nothing has been spent at this point, and Rolls stays empty.
                reply.Error = "no dice";
            }
            else
            {
                int guard = 0;
                // Because this is a do-while, it runs at least one chain. With all set, it keeps
                // going while dice remain. For example, 3 dice that never land on Reroll give
                // three chains and end at 0 dice.
                do
                {
                    RollChain(info, reply.Rolls);
                    guard++;
                } while (all && info.DiceCount > 0 && guard < ROLL_ALL_GUARD);
            }

            reply.Info = Snapshot(info);
            // The reply is stored before it goes to the cache, and both sides get separate clones.
            // This keeps Normalize or UI changes from reaching the stored copy.
            Remember(requestID, reply);
            Singleton<DiceMapCache>.Inst.ApplyRoll(Clone(reply));
        }

        public static bool BuyPack(int eventID)
        {
            var info = GetOrCreate(eventID);
            // Only one pack is allowed per day, until NextDay or Reset clears the flag. On failure
            // nothing is pushed to the cache.
            if (info.PackBoughtToday || ForceEnded) return false;
            info.PackBoughtToday = true;
            info.DiceCount += DiceMapDefine.PackDice;
            Query(eventID);
            return true;
        }

        public static bool SimulateBattle(int eventID)
        {
            var info = GetOrCreate(eventID);
            // Grants stop once TodayBattleDice reaches 5. A sixth battle returns false, but the
            // cache is still refreshed.
            var granted = !ForceEnded && !info.IsTodayFull;
            if (granted)
            {
                info.TodayBattleDice++;
                info.DiceCount++;
            }
            Query(eventID);
            return granted;
        }

        public static void GiveDice(int eventID, int count)
        {
            // The count is not checked, so a negative value removes dice.
            GetOrCreate(eventID).DiceCount += count;
            Query(eventID);
        }

        public static void NextDay(int eventID)
        {
            var info = GetOrCreate(eventID);
            // Only the daily counters reset here; position, laps and dice carry over.
            info.TodayBattleDice = 0;
            info.PackBoughtToday = false;
            Query(eventID);
        }

        public static void Reset(int eventID)
        {
            // The next GetOrCreate builds a new board at position 0 with no dice.
            _info.Remove(eventID);
            NextPoint = 0;
            ForceEnded = false;
            Query(eventID);
        }

        public static void Clear()
        {
            // Unlike Reset, this also empties the request cache and does not push anything to
            // DiceMapCache, so the cache keeps its last values.
            _info.Clear();
            _requests.Clear();
            _requestOrder.Clear();
            NextPoint = 0;
            ForceEnded = false;
        }

        public static DiceMapInfo Peek(int eventID)
        {
            // This returns the live internal object, not a snapshot, and creates state if none
            // exists.
            return GetOrCreate(eventID);
        }

        // ---- 逐步模擬 ---------------------------------------------------

        static void RollChain(DiceMapInfo info, List<DiceMapRoll> output)
        {
            // Only the first roll of a chain is paid. Each roll that settles on a Reroll cell is
            // followed by a free one.
            var roll = RollOnce(info, false);
            output.Add(roll);

            // 停在「再擲一次」格: 下一段照舊走沿路,但不扣骰子
            while (roll.Extra)
            {
                roll = RollOnce(info, true);
                output.Add(roll);
            }
        }

        static DiceMapRoll RollOnce(DiceMapInfo info, bool free)
        {
            // Roll has already checked DiceCount is at least 1 before any paid roll.
            if (!free) info.DiceCount--;

            // Random.Range with int arguments excludes the maximum, so the point is between 1 and
            // 6.
            var point = NextPoint > 0 ? NextPoint : Random.Range(1, 7);
            NextPoint = 0;

            var roll = new DiceMapRoll { Point = point, Free = free, From = info.Position };
            // The trigger is -1 because the die starts this segment, not a cell.
            Walk(info, roll, point, -1);

            // 傳送/前進/後退可能連鎖。達到 hop 上限時保留目前落點。
            var hops = 0;
            // Cell 1 shows how the loop works. Rolling 1 from 0 lands on cell 1, which is Forward
            // 3, so the piece walks to 2, 3 and 4. Cell 4 is a coin cell, so the loop ends after
            // one hop.
            var cell = info.CellAt(info.Position);
            // After five hops the piece stays where the fifth hop ended, even if that cell is a
            // move cell.
            while (cell != null && DiceMapDefine.IsMoveCell(cell.Type) && hops < DiceMapDefine.MaxHops)
            {
                hops++;
                var trigger = info.Position;
                switch (cell.Type)
                {
                case DiceMapCellType.Forward:
                    // Forward reuses Walk, so it can wrap past cell 0 and add a lap.
                    Walk(info, roll, cell.CELL_PARAM, trigger);
                    break;
                case DiceMapCellType.Back:
                    // Back stops at cell 0 and never wraps, and it never removes laps. For
                    // example, Back 3 from cell 2 takes only 2 steps.
                    for (var i = 0; i < cell.CELL_PARAM && info.Position > 0; i++)
                    {
                        info.Position--;
                        AddStep(roll, info.Position, DiceMapMove.Back, i == 0 ? trigger : -1);
                    }
                    break;
                case DiceMapCellType.Warp:
                    // A warp is one step straight to CELL_PARAM and never counts a lap, even when
                    // it moves backwards, as from 22 to 14.
                    info.Position = cell.CELL_PARAM;
                    AddStep(roll, info.Position, DiceMapMove.Warp, trigger);
                    break;
                }
                // CellAt returns null for positions outside the board, which ends the loop. Settle
                // then skips the roll.
                cell = info.CellAt(info.Position);
            }

            roll.Cell = info.Position;
            // Only the final cell settles. A move cell left there by the hop cap has no case in
            // Settle, so it gives no reward.
            Settle(info, roll, cell);

            return roll;
        }

        static void Walk(DiceMapInfo info, DiceMapRoll roll, int count, int trigger)
        {
            for (var i = 0; i < count; i++)
            {
                // For example, rolling 4 from 27 steps to 28, 29, 0 and 1 and adds one lap. Then
                // cell 1's Forward 3 continues to 4.
                info.Position = (info.Position + 1) % info.Cells.Count;
                if (info.Position == 0)
                {
                    info.Laps++;
                    roll.Laps++;
                }
                // Only the first step of each segment carries the trigger cell, so the client can
                // mark where a hop began.
                AddStep(roll, info.Position, DiceMapMove.Walk, i == 0 ? trigger : -1);
            }
        }

        static void AddStep(DiceMapRoll roll, int cell, DiceMapMove move, int trigger)
        {
            // The move is stored as a string, and the client reads it back with MoveOf.
            roll.Steps.Add(new DiceMapStep { Cell = cell, Move = DiceMapDefine.MoveString(move), TriggerCell = trigger });
        }

        // 落定: 金幣=自動入帳, 寶箱=查表, 再擲=下一段,其餘格無事件。
        static void Settle(DiceMapInfo info, DiceMapRoll roll, DiceMapCell cell)
        {
            if (cell == null) return;

            switch (cell.Type)
            {
            case DiceMapCellType.Coin:
                // A coin cell pays its CELL_PARAM, which is COIN_VALUE on this board. Rewards are
                // only listed on the roll and are not added to any inventory in DiceMapInfo.
                roll.Rewards.Add(new DiceMapReward { ItemName = COIN_ITEM, Quantity = cell.CELL_PARAM });
                break;
            case DiceMapCellType.Chest:
                // A chest ID missing from _chest gives nothing. A new reward object is built so
                // that replies do not share the table's instances.
                if (_chest.TryGetValue(cell.CELL_PARAM, out var reward))
                    roll.Rewards.Add(new DiceMapReward { ItemName = reward.ItemName, Quantity = reward.Quantity });
                break;
            case DiceMapCellType.Reroll:
                // This flag tells RollChain to add another, free roll.
                roll.Extra = true;
                break;
            }
        }

        // ---- Server 狀態 -------------------------------------------------

        static DiceMapInfo GetOrCreate(int eventID)
        {
            if (_info.TryGetValue(eventID, out var info)) return info;

            // A new state starts at position 0 with no laps and no dice.
            info = new DiceMapInfo { EventID = eventID, Cells = BuildCells() };
            _info[eventID] = info;
            return info;
        }

        static List<DiceMapCell> BuildCells()
        {
            var cells = new List<DiceMapCell>();
            for (var i = 0; i < CELL_COUNT; i++)
            {
                var cell = new DiceMapCell { CELL_NO = i, CELL_ICON = string.Empty };
                // Cell 0 is always Start; an entry for 0 in _special would be ignored.
                if (i == 0)
                {
                    cell.CELL_TYPE = DiceMapDefine.CellTypeString(DiceMapCellType.Start);
                }
                else if (_special.TryGetValue(i, out var s))
                {
                    cell.CELL_TYPE = DiceMapDefine.CellTypeString(s.type);
                    cell.CELL_PARAM = s.param;
                    cell.CELL_ICON = s.icon;
                }
                else
                {
                    // Every cell not listed in _special becomes a coin cell worth COIN_VALUE.
                    cell.CELL_TYPE = DiceMapDefine.CellTypeString(DiceMapCellType.Coin);
                    cell.CELL_PARAM = COIN_VALUE;
                }
                cells.Add(cell);
            }
            return cells;
        }

        static DiceMapInfo Snapshot(DiceMapInfo info)
        {
            // 回傳結算後狀態的複本,避免外部改到模擬器內部資料。
            var copy = JToken.FromObject(info).ToObject<DiceMapInfo>();
            // Only the copy is masked. The simulator's own count keeps its value for when
            // ForceEnded is cleared.
            if (ForceEnded) copy.DiceCount = 0; // 活動已關閉,可行動骰數歸 0
            return copy;
        }

        static DiceMapRollReply Clone(DiceMapRollReply reply)
        {
            // The Newtonsoft JSON round trip makes a deep copy, nested lists included.
            return JToken.FromObject(reply).ToObject<DiceMapRollReply>();
        }

        static void Remember(string requestID, DiceMapRollReply reply)
        {
            // Requests without an ID are never stored, so they cannot be replayed.
            if (string.IsNullOrEmpty(requestID)) return;

            _requests[requestID] = Clone(reply);
            _requestOrder.Enqueue(requestID);
            // Eviction is first in, first out: the 21st stored ID removes the oldest.
            while (_requestOrder.Count > MAX_CACHED_REQUESTS)
                _requests.Remove(_requestOrder.Dequeue());
        }
    }
}
