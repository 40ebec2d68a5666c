/*
 * Adapts a list of ranking rows to ListBankBase. The list is created lazily, and SetListBankDatas
 * stores the caller's list reference itself, so later changes the caller makes to that list show
 * through the count and index lookups.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 綜合排行榜列表資料類別
    /// </summary>
    public class OverallRankItemList : ListBankBase<OverallRankItemInfo>
    {
        private List<OverallRankItemInfo> _list;
        private List<OverallRankItemInfo> List
        {
            get
            {
                // _list is set before InitListBankDataList runs because that method reads List
                // again. With _list already non-null, the getter returns at once instead of
                // recursing.
                if (_list == null)
                {
                    _list = new List<OverallRankItemInfo>();
                    _list = InitListBankDataList();
                }

                return _list;
            }
            set => _list = value;
        }
        
        /// <summary>
        /// 初始化items
        /// </summary>
        public override List<OverallRankItemInfo> InitListBankDataList()
        {
            List.Clear();
            return List;
        }

        /// <summary>
        /// 取得列表項目總數
        /// </summary>
        public override int GetListLength()
        {
            return List.Count;
        }

        /// <summary>
        /// 取得指定索引的列表項目
        /// </summary>
        public override OverallRankItemInfo GetListBankData(int index)
        {
            // Returns null rather than throwing when the index is at or past the count.
            if (List.Count <= index) return null;
            return List[index];
        }

        /// <summary>
        /// 取得所有列表項目的集合
        /// </summary>
        public override List<OverallRankItemInfo> LoopListBankDatas => List;

        /// <summary>
        /// 設定列表的所有項目
        /// </summary>
        public override void SetListBankDatas(List<OverallRankItemInfo> newDatas)
        {
            // Assigning null makes the next read create a fresh empty list.
            List = newDatas;
        }
    }
}
