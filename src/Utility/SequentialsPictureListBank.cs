/*
 * Keeps the list of SequentialsPictureInfo behind the ListBankBase overrides; the list is created
 * lazily on first read and replaced as a whole by SetListBankDatas.
 */
using Utility;
using Utility.Other;
using System.Collections.Generic;

namespace Utility
{
    public class SequentialsPictureListBank : ListBankBase<SequentialsPictureInfo>
    {
        List<SequentialsPictureInfo> _sequentialsPictureInfoList;

        #region 获取List
        /// <summary>
        /// On first read the getter assigns an empty list, then calls InitListBankDataList, which
        /// reads this property again (now non-null), clears it and returns the same list, so there
        /// is no recursion.
        /// </summary>
        List<SequentialsPictureInfo> sequentialsPictureInfoList
        {
            get
            {
                if (_sequentialsPictureInfoList == null)
                {
                    _sequentialsPictureInfoList = new List<SequentialsPictureInfo>();
                    _sequentialsPictureInfoList = InitListBankDataList();
                }

                return _sequentialsPictureInfoList;
            }
            set
            {
                _sequentialsPictureInfoList = value;
            }
        }

        public override List<SequentialsPictureInfo> InitListBankDataList()
        {
            sequentialsPictureInfoList.Clear();

            return sequentialsPictureInfoList;
        }

        public override int GetListLength()
        {
            return sequentialsPictureInfoList.Count;
        }

        public override SequentialsPictureInfo GetListBankData(int index)
        {
            // Indexes at or past Count give null; a negative index throws from the List indexer.
            if (sequentialsPictureInfoList.Count <= index) return null;

            return sequentialsPictureInfoList[index];
        }

        public override List<SequentialsPictureInfo> LoopListBankDatas => sequentialsPictureInfoList;

        /// <summary>
        /// Keeps the caller's list reference itself; passing null makes the next read create a
        /// fresh empty list.
        /// </summary>
        public override void SetListBankDatas(List<SequentialsPictureInfo> newDatas)
        {
            sequentialsPictureInfoList = newDatas;
        }
        #endregion 获取List
    }
}
