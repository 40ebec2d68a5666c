using System.Collections.Generic;

namespace Utility.Other
{
    /// <summary>
    /// Data source of a scroll list: a list of T read by index.
    /// </summary>
    public abstract class ListBankBase<T>
    {
        public abstract List<T> LoopListBankDatas { get; }

        public abstract List<T> InitListBankDataList();

        public abstract int GetListLength();

        public abstract T GetListBankData(int index);

        public abstract void SetListBankDatas(List<T> newDatas);
    }
}
