using System.Collections.Generic;

namespace Utility.Other
{
    /// <summary>
    /// List bank over the caller's own list: SetListBankDatas keeps that list (not a copy), and a
    /// null one reads as empty.
    /// </summary>
    public class ListBank<T> : ListBankBase<T>
    {
        private List<T> _datas;

        public override List<T> LoopListBankDatas => _datas ??= new List<T>();

        public override List<T> InitListBankDataList()
        {
            LoopListBankDatas.Clear();
            return _datas;
        }

        public override int GetListLength()
        {
            return LoopListBankDatas.Count;
        }

        /// <summary>Default for an index outside the list.</summary>
        public override T GetListBankData(int index)
        {
            return index >= 0 && index < LoopListBankDatas.Count ? _datas[index] : default;
        }

        public override void SetListBankDatas(List<T> newDatas)
        {
            _datas = newDatas;
        }
    }
}
