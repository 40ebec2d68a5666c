/*
 * Loads the score rating table as a flat list and maps a player's score to a rating row.
 * FindDataByScore returns null until SaveData has stored rows.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Utility.Singleton;

namespace Utility
{
    public class ScoreTable : Singleton<ScoreTable>
    {
        private List<ScoreClass> _allScores;

        public void SaveData(string data)
        {
            // Empty input only records the failure marker and keeps any earlier rows.
            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add("Score _ False");
                return;
            }
            TableCheck.Inst.CheckTableList.Add("Score _ True");

            List<ScoreParse> parseList = TableJson.DeserializeList<ScoreParse>(data, "Score");
            int count = parseList.Count;
            _allScores = new List<ScoreClass>(count);
            foreach (ScoreParse p in parseList)
            {
                if (p?.Setting != null)
                {
                    _allScores.Add(p.Setting);
                }
            }
        }

        /// <summary>
        /// 依照玩家分數查詢對應的評價資料
        /// </summary>
        public ScoreClass FindDataByScore(int score)
        {
            if (_allScores == null || _allScores.Count == 0)
            {
                return null;
            }

            ScoreClass maxMatch = null;
            foreach (var item in _allScores)
            {
                // Rows are checked in load order, and the first whose range holds the score wins.
                // Start is inclusive, end is exclusive, and an end of -1 means no upper bound.
                if (item.SCORE_START <= score)
                {
                    if (item.SCORE_END == -1 || score < item.SCORE_END)
                    {
                        return item;
                    }
                }
                
                // Meanwhile the row with the highest SCORE_START seen so far is tracked, with the
                // earlier row winning ties.
                if (maxMatch == null || item.SCORE_START > maxMatch.SCORE_START)
                {
                    maxMatch = item;
                }
            }
            
            // Fallback for scores past every bounded range: with rows [0, 100) and [100, 200),
            // score 250 matches neither and returns the row starting at 100, while score -5
            // returns null.
            if (maxMatch != null && score >= maxMatch.SCORE_START)
            {
                return maxMatch;
            }

            return null;
        }

        public List<ScoreClass> GetAllScores()
        {
            return _allScores ?? new List<ScoreClass>();
        }
    }

    /// <summary>
    /// 評價表格解析結構
    /// </summary>
    [System.Serializable]
    public class ScoreParse
    {
        public ScoreClass Setting;
    }

    /// <summary>
    /// 評價類別
    /// </summary>
    [System.Serializable]
    public class ScoreClass
    {
        public int SCORE_ID;                            //評價ID
        public int SCORE_START;                         //評價分數起點
        public int SCORE_END;                           //評價分數終點
        public int SCORE_NAME;                          //評價名稱
        public string SCORE_ICON;                       //評價圖檔ID
    }
}
