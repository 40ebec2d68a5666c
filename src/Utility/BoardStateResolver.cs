using System;
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Board effects of a table from the server's board-state snapshots: each player's list of
    /// active boards (BoardID, buff release, TimeArgs [start, duration, end]) replaces the previous
    /// one, and removed buff releases are dropped. The effect layers ask it for candidates per
    /// player and target side, and pick the highest-priority one (the lowest BOARD_PRIORITY, then
    /// the newest release) for the whole board and for each row.
    /// </summary>
    public class BoardStateResolver
    {
        private static readonly string[] RowKeys = { BoardPos.Row_1, BoardPos.Row_2, BoardPos.Row_3, BoardPos.Row_4 };

        private readonly Dictionary<string, List<Boardstate>> _states = new Dictionary<string, List<Boardstate>>();

        public void Clear()
        {
            _states.Clear();
        }

        public void ApplySnapshot(TableBoardstateInfo info)
        {
            if (info == null) return;
            if (info.Players != null)
            {
                foreach (var player in info.Players)
                {
                    if (player == null || player.Account == null) continue;
                    _states[player.Account] = player.List != null ? new List<Boardstate>(player.List) : new List<Boardstate>();
                }
            }
            if (info.RemoveBuffReleaseIDs != null && info.RemoveBuffReleaseIDs.Count > 0)
            {
                foreach (var list in _states.Values)
                    list.RemoveAll(x => x == null || info.RemoveBuffReleaseIDs.Contains(x.BuffReleaseID));
            }
        }

        /// <summary>Drops the boards whose end time has passed.</summary>
        public void RemoveExpired(long now)
        {
            foreach (var list in _states.Values)
                list.RemoveAll(x => x == null || (EndTime(x) > 0 && EndTime(x) <= now));
        }

        /// <summary>The earliest end time of the boards held, or 0 when none ends.</summary>
        public long NextExpireTime()
        {
            long next = 0;
            foreach (var list in _states.Values)
            {
                foreach (var state in list)
                {
                    long end = EndTime(state);
                    if (end > 0 && (next == 0 || end < next)) next = end;
                }
            }
            return next;
        }

        /// <summary>
        /// The boards on <paramref name="account"/> that aim at <paramref name="target"/> (any
        /// target when null; a "both sides" board matches either), drawn with <paramref name="alpha"/>.
        /// </summary>
        public List<BoardCandidate> GetCandidates(string account, string target, float alpha)
        {
            var result = new List<BoardCandidate>();
            if (account == null || !_states.TryGetValue(account, out var list)) return result;
            foreach (var state in list)
            {
                var board = Singleton<BoardTable>.Inst.FindDataByID(state.BoardID);
                if (board == null) continue;
                if (target != null && board.TARGET != target && board.TARGET != BoardTarget.BothSides) continue;
                result.Add(new BoardCandidate { Board = board, ReleaseID = state.BuffReleaseID, Alpha = alpha, ExpireTime = EndTime(state) });
            }
            return result;
        }

        /// <summary>The highest-priority candidate that passes <paramref name="filter"/>, or null.</summary>
        public static BoardCandidate? PickHighest(List<BoardCandidate> candidates, Func<BoardCandidate, bool> filter)
        {
            BoardCandidate? best = null;
            if (candidates == null) return null;
            foreach (var c in candidates)
            {
                if (c.Board == null || (filter != null && !filter(c))) continue;
                if (best == null || IsHigher(c, best.Value)) best = c;
            }
            return best;
        }

        /// <summary>
        /// Splits candidates by BOARD_POS: <paramref name="all"/> gets the best whole-board one,
        /// each of the four <paramref name="rows"/> the best one naming that row (null when none).
        /// </summary>
        public static void ResolveSlots(List<BoardCandidate> candidates, BoardCandidate?[] rows, out BoardCandidate? all)
        {
            all = PickHighest(candidates, c => c.Board.BOARD_POS != null && c.Board.BOARD_POS.Contains(BoardPos.All));
            for (int i = 0; i < rows.Length && i < RowKeys.Length; i++)
            {
                string key = RowKeys[i];
                rows[i] = PickHighest(candidates, c => c.Board.BOARD_POS != null && c.Board.BOARD_POS.Contains(key));
            }
        }

        /// <summary>BOARD_POS text of row <paramref name="index"/> (0 to 3).</summary>
        public static string RowKey(int index)
        {
            return index >= 0 && index < RowKeys.Length ? RowKeys[index] : BoardPos.All;
        }

        private static bool IsHigher(BoardCandidate a, BoardCandidate b)
        {
            if (a.Board.Priority != b.Board.Priority) return a.Board.Priority < b.Board.Priority;
            return a.ReleaseID > b.ReleaseID;
        }

        private static long EndTime(Boardstate state)
        {
            return state?.TimeArgs != null && state.TimeArgs.Count > 2 ? state.TimeArgs[2] : 0;
        }
    }
}
