/*
 * Holds the rank table. SaveData parses rows and stamps each row's start and end times from its
 * wrapping parse record. BuildRankGroups then arranges the rows by season and by group key, which
 * is the rank ID divided by 100. Two structures share that grouping: a season-to-key-to-group map
 * for direct lookups, and a per-season sorted key list that turns 1-based UI positions into keys.
 * Score, prize and time lookups scan the flat row list in load order instead. Until SaveData loads
 * data, lookups return null, -1, 0, false or an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 排行表格
    /// </summary>
    public class RankTable : Singleton<RankTable>
    {
        // 當前活動賽季ID
        private int _currentSeasonID = 1;
        
        // 分組規則：rankID 除以 100
        private const int GROUP_KEY_DIVISOR = 100;
        
        // 原始資料（所有段位）
        private List<RankClass> _allRanks;
        
        /// <summary>
        /// 分組資料：按 SeasonID 分組 + 按段位分組
        /// 結構：Dictionary<SeasonID, Dictionary<groupKey, RankGroup>>
        /// </summary>
        private Dictionary<int, Dictionary<int, RankGroup>> _rankGroupsBySeason;
        
        /// <summary>
        /// 每個賽季的分組索引排序
        /// 結構：Dictionary<SeasonID, List<groupKey>>
        /// </summary>
        private Dictionary<int, List<int>> _groupIndicesBySeason;

        /// <summary>
        /// 設定當前活動賽季ID
        /// </summary>
        public void SetCurrentSeasonID(int seasonID)
        {
            // Only stored here; no lookup in this class reads it, so every query still needs its
            // season ID passed in.
            _currentSeasonID = seasonID;
        }

        /// <summary>
        /// 取得當前活動賽季ID
        /// </summary>
        public int GetCurrentSeasonID()
        {
            return _currentSeasonID;
        }

        /// <summary>
        /// 取得某賽季的分組總數
        /// </summary>
        public int GetGroupCount(int seasonID)
        {
            // Returns 0 before data is loaded, for an unknown season, or if the stored key list is
            // null.
            return _groupIndicesBySeason != null && _groupIndicesBySeason.ContainsKey(seasonID) 
                ? _groupIndicesBySeason[seasonID]?.Count ?? 0 
                : 0;
        }

        /// <summary>
        /// 取得所有賽季ID
        /// </summary>
        public List<int> GetAllSeasonIDs()
        {
            if (_rankGroupsBySeason == null || _rankGroupsBySeason.Count == 0)
                return new List<int>();
            
            // Seasons come back in ascending order regardless of load order, and as an empty list
            // rather than null before loading.
            return _rankGroupsBySeason.Keys.OrderBy(k => k).ToList();
        }

        /// <summary>
        /// 解析排行資料並建立分組
        /// </summary>
        public void SaveData(string data)
        {
            // Empty input only records the failure marker and returns, leaving any previously
            // loaded ranks and groups in place.
            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add("Rank _ False");
                return;
            }

            TableCheck.Inst.CheckTableList.Add("Rank _ True");

            // Any exception from deserializing or grouping lands in the catch below, which swaps
            // in empty collections so later lookups find nothing rather than stale or partly built
            // data.
            try
            {
                List<RankParse> list = TableJson.DeserializeList<RankParse>(data, "Rank");
                int count = list.Count;
                _allRanks = new List<RankClass>(count);

                foreach (RankParse parse in list)
                {
                    // Null entries and entries without a Setting are dropped, so the row count can
                    // be lower than the parsed count.
                    if (parse?.Setting != null)
                    {
                        // 使用 Time 欄位覆蓋 Setting 中的時間
                        parse.Setting.START_TIME = parse.StartTime;
                        parse.Setting.END_TIME = parse.EndTime;
                        // The row is kept even when both stamped times are zero; such rows still
                        // group and match scores but are ignored by GetSeasonIDByTime and
                        // IsSeasonOpen.
                        _allRanks.Add(parse.Setting);
                    }
                }

                // 建立分組庫
                BuildRankGroups();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[RankTable] Error parsing rank data: {ex.Message}");
                _allRanks = new List<RankClass>();
                _rankGroupsBySeason = new Dictionary<int, Dictionary<int, RankGroup>>();
                _groupIndicesBySeason = new Dictionary<int, List<int>>();
            }
        }

        /// <summary>
        /// 將排行資料按「賽季 > 段位」分組
        /// 規則：rankID 100-199 → groupKey 1，rankID 200-299 → groupKey 2，以此類推
        /// </summary>
        private void BuildRankGroups()
        {
            // Both maps are recreated first, so a rebuild never mixes in groups from an earlier
            // load, and an empty row list leaves them empty rather than null.
            _rankGroupsBySeason = new Dictionary<int, Dictionary<int, RankGroup>>();
            _groupIndicesBySeason = new Dictionary<int, List<int>>();

            if (_allRanks == null || _allRanks.Count == 0)
                return;

            // [Step 1] 第一輪：將排行按 SeasonID > GroupKey 分組
            foreach (var rank in _allRanks)
            {
                int seasonID = rank.SEASON_ID;
                // C# integer division truncates toward zero, so rank IDs 0 to 99 and also -1 to
                // -99 all fall under key 0.
                int groupKey = GetGroupKey(rank.RANK_ID);
                
                // 初始化賽季層級
                if (!_rankGroupsBySeason.ContainsKey(seasonID))
                {
                    _rankGroupsBySeason[seasonID] = new Dictionary<int, RankGroup>();
                }

                // 初始化分組層級
                if (!_rankGroupsBySeason[seasonID].ContainsKey(groupKey))
                {
                    _rankGroupsBySeason[seasonID][groupKey] = new RankGroup
                    {
                        GroupKey = groupKey,
                        Ranks = new List<RankClass>()
                    };
                }

                // Rows join their group in load order here; step 2 sorts them, which is what lets
                // callers treat Ranks as ascending by RANK_ID.
                _rankGroupsBySeason[seasonID][groupKey].Ranks.Add(rank);
            }

            // [Step 2] 第二輪：對每個賽季內的分組按 RANK_ID 排序，並建立分組索引
            foreach (var seasonID in _rankGroupsBySeason.Keys)
            {
                // Replacing group.Ranks and writing into _groupIndicesBySeason do not modify the
                // dictionary being enumerated. The key list built here gives position 1 to the
                // lowest key, e.g. keys {5, 1, 2} become [1, 2, 5]. OrderBy is stable, so rows
                // with equal RANK_ID keep their load order.
                foreach (var group in _rankGroupsBySeason[seasonID].Values)
                {
                    group.Ranks = group.Ranks.OrderBy(r => r.RANK_ID).ToList();
                }

                // 建立該賽季的分組索引排序
                _groupIndicesBySeason[seasonID] = _rankGroupsBySeason[seasonID].Keys.OrderBy(k => k).ToList();
            }
        }

        /// <summary>
        /// 取得指定 rankID 的分組鍵
        /// </summary>
        private int GetGroupKey(int rankID)
        {
            // BuildRankGroups and GetGroupIndexByRankID both go through this method, so they
            // always agree on which group a rank ID belongs to.
            return rankID / GROUP_KEY_DIVISOR;
        }

        /// <summary>
        /// 根據「賽季 + 分組索引」取得該分組的排行資料
        /// index 從 1 開始（對應 UI 的「第 X 段」）
        /// </summary>
        public RankGroup GetRankGroupByIndex(int seasonID, int index)
        {
            if (_groupIndicesBySeason == null || !_groupIndicesBySeason.ContainsKey(seasonID))
            {
                Debug.LogWarning($"[RankTable] Season not found: {seasonID}");
                return null;
            }

            var indices = _groupIndicesBySeason[seasonID];
            // Positions are 1-based over the sorted keys, so gaps in keys are skipped: with keys
            // [1, 2, 5], index 3 returns group 5 and index 4 is rejected.
            if (index < 1 || index > indices.Count)
            {
                Debug.LogWarning($"[RankTable] Invalid group index: {index}. Valid range for Season {seasonID}: 1-{indices.Count}");
                return null;
            }

            // index 從 1 開始，轉換為陣列索引
            int groupKey = indices[index - 1];
            
            if (!_rankGroupsBySeason[seasonID].ContainsKey(groupKey))
                return null;

            return _rankGroupsBySeason[seasonID][groupKey];
        }

        /// <summary>
        /// 取得「賽季 + 分組索引」對應的排行列表
        /// </summary>
        public List<RankClass> GetRanksByIndex(int seasonID, int index)
        {
            var group = GetRankGroupByIndex(seasonID, index);
            // A missing season or a bad index yields a new empty list. A found group returns its
            // own Ranks list, so edits a caller makes to it change the table.
            return group?.Ranks ?? new List<RankClass>();
        }

        /// <summary>
        /// 根據「賽季 + 分組鍵」取得該分組的排行資料（直接鍵查詢）
        /// </summary>
        public RankGroup GetRankGroupByKey(int seasonID, int groupKey)
        {
            if (_rankGroupsBySeason == null || !_rankGroupsBySeason.ContainsKey(seasonID))
            {
                Debug.LogWarning($"[RankTable] Season not found: {seasonID}");
                return null;
            }

            if (!_rankGroupsBySeason[seasonID].ContainsKey(groupKey))
            {
                Debug.LogWarning($"[RankTable] Group not found for Season {seasonID}, Key: {groupKey}");
                return null;
            }

            return _rankGroupsBySeason[seasonID][groupKey];
        }

        /// <summary>
        /// 取得「賽季 + 分組鍵」對應的排行列表（直接鍵查詢）
        /// </summary>
        public List<RankClass> GetRanksByGroupKey(int seasonID, int groupKey)
        {
            var group = GetRankGroupByKey(seasonID, groupKey);
            return group?.Ranks ?? new List<RankClass>();
        }

        /// <summary>
        /// 取得某賽季的所有分組（按索引順序）
        /// </summary>
        public List<RankGroup> GetAllRankGroups(int seasonID)
        {
            if (_rankGroupsBySeason == null || !_rankGroupsBySeason.ContainsKey(seasonID))
                return new List<RankGroup>();

            // Relies on _groupIndicesBySeason being assigned whenever _rankGroupsBySeason is, as
            // BuildRankGroups and the SaveData catch both do.
            if (!_groupIndicesBySeason.ContainsKey(seasonID))
                return new List<RankGroup>();

            var indices = _groupIndicesBySeason[seasonID];
            // Groups come out in ascending key order, matching the 1-based positions used by
            // GetRankGroupByIndex.
            return indices.Select(key => _rankGroupsBySeason[seasonID][key]).ToList();
        }

        /// <summary>
        /// 取得指定 rankID 在該賽季中的分組索引（從 1 開始）
        /// </summary>
        public int GetGroupIndexByRankID(int seasonID, int rankID)
        {
            if (_groupIndicesBySeason == null || !_groupIndicesBySeason.ContainsKey(seasonID))
                return -1;

            int groupKey = GetGroupKey(rankID);
            // Example: with keys [1, 2, 5], rank ID 503 maps to key 5, found at position 2 and
            // returned as 3. Rank ID 599 also returns 3, because only the group is checked, not
            // the rank ID itself. A key with no group gives -1.
            int index = _groupIndicesBySeason[seasonID]?.IndexOf(groupKey) ?? -1;
            
            // 轉換為 1-based（對應 UI 的「第 X 段」）
            return index >= 0 ? index + 1 : -1;
        }

        /// <summary>
        /// 取得「賽季」的所有「獎勵」ID
        /// </summary>
        public List<int> GetSeasonPrizeData(int seasonID)
        {
            // Prize IDs come in load order, one per row of the season, so duplicates are kept. An
            // unknown season or an unloaded table yields an empty list.
            List<int> prizeData = new List<int>();
            if (_allRanks == null)
                return prizeData;

            foreach (RankClass rank in _allRanks)
            {
                if (rank.SEASON_ID == seasonID)
                {
                    prizeData.Add(rank.RANK_PRIZE);
                }
            }
            return prizeData;
        }

        /// <summary>
        /// 依「Unix time（毫秒）」查賽季；不在任何賽季期間時回傳最近已結束的賽季
        /// </summary>
        public int GetSeasonIDByTime(long unixTimeMs)
        {
            if (_allRanks == null || _allRanks.Count == 0)
            {
                Debug.LogWarning("[RankTable] GetSeasonIDByTime: rank data is empty.");
                return -1;
            }

            // Each season's span is folded from all its rows: the earliest positive start and the
            // latest end.
            var seasonTimeRanges = new Dictionary<int, (long start, long end)>();

            foreach (var rank in _allRanks)
            {
                // Rows with neither time set are skipped, so a season whose rows all lack times
                // never gets a span.
                if (rank.START_TIME > 0L || rank.END_TIME > 0L)
                {
                    if (!seasonTimeRanges.TryGetValue(rank.SEASON_ID, out var time))
                    {
                        seasonTimeRanges[rank.SEASON_ID] = (rank.START_TIME, rank.END_TIME);
                    }
                    else
                    {
                        // A stored start of zero or less is replaced by this row's start;
                        // otherwise only a positive row start can lower it. Example: stored 0 and
                        // row 500 gives 500; stored 500 and row 300 gives 300; stored 500 and row
                        // 0 keeps 500.
                        long minStart = time.start <= 0L
                            ? rank.START_TIME
                            : rank.START_TIME > 0L ? System.Math.Min(time.start, rank.START_TIME) : time.start;

                        // End takes the maximum, so a row with end 0 never shortens a span.
                        long maxEnd = System.Math.Max(time.end, rank.END_TIME);

                        seasonTimeRanges[rank.SEASON_ID] = (minStart, maxEnd);
                    }
                }
            }

            foreach (var kvp in seasonTimeRanges)
            {
                long start = kvp.Value.start;
                long end = kvp.Value.end;

                // Both ends are inclusive. When spans overlap, the season returned is the first
                // one met in dictionary enumeration, which is not ordered by season ID.
                if (start <= unixTimeMs && unixTimeMs <= end)
                    return kvp.Key;
            }

            int previousSeasonID = -1;
            long bestEndBefore = long.MinValue;
            // Fallback picks the season whose end is latest while still before the time. Example:
            // spans [1000, 2000] and [3000, 4000] at time 2500 give the first season; at time 500
            // neither qualifies and -1 is returned.
            foreach (var kvp in seasonTimeRanges)
            {
                long end = kvp.Value.end;
                if (end < unixTimeMs && end > bestEndBefore)
                {
                    bestEndBefore = end;
                    previousSeasonID = kvp.Key;
                }
            }

            if (previousSeasonID == -1)
                Debug.LogWarning($"[RankTable] GetSeasonIDByTime: no season found for time {unixTimeMs}.");
            return previousSeasonID;
        }

        /// <summary>
        /// 某賽季是否在開放期內（開始時間由同賽季各列最小 START_TIME 推得）
        /// </summary>
        public bool IsSeasonOpen(int seasonID, long nowMs)
        {
            if (_allRanks == null)
                return false;

            long seasonStart = 0L;
            long seasonEnd = 0L;
            bool hasInterval = false;

            foreach (var rank in _allRanks)
            {
                if (rank.SEASON_ID == seasonID)
                {
                    if (rank.START_TIME > 0L || rank.END_TIME > 0L)
                    {
                        // The first timed row sets the start even when its start is zero. A later
                        // row replaces it with a positive start that is earlier, or with any
                        // positive start when the current one is not positive.
                        if (!hasInterval || (rank.START_TIME > 0L && (seasonStart <= 0L || rank.START_TIME < seasonStart)))
                        {
                            seasonStart = rank.START_TIME;
                        }
                        // seasonEnd starts at 0, so negative end values never become the season
                        // end.
                        seasonEnd = System.Math.Max(seasonEnd, rank.END_TIME);
                        hasInterval = true;
                    }
                }
            }

            // A season with no timed rows, or one missing from the table, counts as closed; the
            // range test itself is left to SeasonTime.InRange.
            return hasInterval && SeasonTime.InRange(seasonStart, seasonEnd, nowMs);
        }

        /// <summary>
        /// 依照「賽季ID」跟「玩家分數」查詢對應資料
        /// </summary>
        public RankClass FindDataByScore(int seasonID, int score)
        {
            if (_allRanks == null)
                return null;

            foreach (var item in _allRanks)
            {
                // Rows are tested in load order, not by score, and the first match wins. Start is
                // inclusive and end exclusive: with rows [0, 100) and [100, -1], score 99 lands in
                // the first row and 100 in the second.
                if (item.SEASON_ID == seasonID && item.RANK_START <= score && score < item.RANK_END)
                {
                    return item;
                }
                else if (item.SEASON_ID == seasonID && item.RANK_START <= score && item.RANK_END == -1)
                {
                    // An end of -1 marks an open-ended top tier that matches every score at or
                    // above its start.
                    return item;
                }
            }

            // Scores below every start in the season give null.
            return null;
        }

        /// <summary>
        /// 依照「賽季ID」查詢單筆資料
        /// </summary>
        public RankClass FindDataBySeason(int seasonID)
        {
            if (_allRanks == null)
                return null;

            // Returns the first row of the season in load order, which need not be its lowest
            // rank.
            foreach (var item in _allRanks)
            {
                if (item.SEASON_ID == seasonID)
                {
                    return item;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// 階級表格解析結構
    /// </summary>
    [System.Serializable]
    public class RankParse
    {
        /// <summary>
        /// SaveData copies both wrapper times over the matching Setting fields, so these values,
        /// not the ones inside Setting, are what the time lookups see.
        /// </summary>
        public long StartTime;
        public long EndTime;
        public RankClass Setting;
    }

    /// <summary>
    /// 段位類別
    /// </summary>
    [System.Serializable]
    public class RankClass
    {
        public int SEASON_ID;                           //賽季ID
        public int RANK_ID;                             //段位ID
        public int RANK_START;                          //段位分數起點
        /// <summary>
        /// Exclusive upper bound for FindDataByScore; -1 means no upper bound.
        /// </summary>
        public int RANK_END;                            //段位分數終點
        public int RANK_NAME;                           //段位名稱
        public string RANK_ICON;                        //段位圖檔ID
        public int RANK_PRIZE;                          //段位獎勵
        /// <summary>
        /// Overwritten from the parse wrapper at load time; rows where both this and END_TIME are
        /// zero or less are left out of season time spans.
        /// </summary>
        public long START_TIME;                         //開始時間 (Unix time ms)
        public long END_TIME;                           //結束時間 (Unix time ms)
    }

    /// <summary>
    /// 分組資料結構
    /// </summary>
    [System.Serializable]
    public class RankGroup
    {
        public int GroupKey;                            // 分組鍵（rankID / 100）
        public List<RankClass> Ranks;                   // 該組內的所有排行，按 RANK_ID 升序排列

        /// <summary>
        /// 該組內的排行數量
        /// </summary>
        public int Count => Ranks?.Count ?? 0;

        /// <summary>
        /// 該組內最小的排行 ID
        /// </summary>
        public int MinRankID => Ranks?.Count > 0 ? Ranks.Min(r => r.RANK_ID) : 0;

        /// <summary>
        /// 該組內最大的排行 ID
        /// </summary>
        public int MaxRankID => Ranks?.Count > 0 ? Ranks.Max(r => r.RANK_ID) : 0;
    }
}
