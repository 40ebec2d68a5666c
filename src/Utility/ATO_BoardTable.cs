/*
 * Loads the board table from JSON text and serves board settings by BOARD_ID. SaveData records
 * success or failure in TableCheck, deserializes the "Board" list and rebuilds the dictionary that
 * FindDataByID reads. GetBoardEffectName maps four known effect strings to effect names.
 * BoardClass derives a sort priority, and BoardPos and BoardTarget hold constant position and
 * target strings.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    public class BoardTable : Singleton.Singleton<BoardTable>
    {
        // 要 O(1) 讀取盤面表
        private Dictionary<int, BoardClass> _boardDict;

        public void SaveData(string data)
        {
            // Empty input records the failure entry and returns, so the previous dictionary is
            // kept.
            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add("Board _ False");
                return;
            }
            TableCheck.Inst.CheckTableList.Add("Board _ True");

            var root = TableJson.DeserializeList<BoardParse>(data, "Board");

            int count = root.Count;
            _boardDict = new Dictionary<int, BoardClass>(count);

            foreach (var d in root)
            {
                // Null rows, and rows without a Setting, are skipped; a repeated BOARD_ID
                // overwrites the earlier setting, so the last one wins.
                if (d?.Setting == null) continue;
                BoardClass setting = d.Setting;
                _boardDict[setting.BOARD_ID] = setting;
            }
        }

        /// <summary>
        /// 获取盘面数据（依ID）
        /// </summary>
        public BoardClass FindDataByID(int id)
        {
            if (_boardDict != null && _boardDict.TryGetValue(id, out var result))
            {
                return result;
            }
            // Also returns null when no table has been loaded yet.
            return null;
        }

        /// <summary>
        /// 根据盘面效果类型取得对应的盘面特效名称（未知类型返回空字串）。
        /// </summary>
        public string GetBoardEffectName(string boardEffect)
        {
            string result = "";
            switch (boardEffect)
            {
                case "taunt_board_1":
                    result = "taunt_1";
                    break;
                case "taunt_board_2":
                    result = "taunt_2";
                    break;
                case "faint_board":
                    result = "E000001";
                    break;
                case "sleep_board":
                    result = "E000003";
                    break;
            }
            return result;
        }
    }


    [Serializable]
    public class BoardParse
    {
        public int ID;
        public BoardClass Setting;
    }

    [Serializable]
    public class BoardClass
    {
        public int BOARD_ID;
        public string BOARD_EFFECT;
        public string BOARD_POS;
        public string UI_EFFECT_CASTING;
        public string UI_EFFECT_WAITTING;
        public string UI_EFFECT_HP;
        public string TARGET;
        public int? BOARD_PRIORITY;

        // 盘面效果排序优先度：BOARD_PRIORITY 未设定或不大于 0 时使用此预设值
        public const int DefaultPriority = 500;

        /// <summary>
        /// For example, a BOARD_PRIORITY of 3 gives 3, while null, 0 or -2 all give
        /// DefaultPriority, 500.
        /// </summary>
        public int Priority => BOARD_PRIORITY.HasValue && BOARD_PRIORITY.Value > 0
            ? BOARD_PRIORITY.Value
            : DefaultPriority;
    }

    public class BoardPos
    {
        public const string Row_1 = "第一排";
        public const string Row_2 = "第二排";
        public const string Row_3 = "第三排";
        public const string Row_4 = "第四排";
        public const string All = "全部";
    }

    public class BoardTarget
    {
        public const string Self = "自身";
        public const string Enemy = "敵方";
        public const string BothSides = "全部";
    }
}
