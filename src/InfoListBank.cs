/*
 * Data source for TestInfo rows, backed by one list that is created lazily. Index reads past the
 * end return null. SetListBankDatas swaps the whole list by reference.
 */
using System.Collections.Generic;
using Utility.Other;

public class InfoListBank : ListBankBase<TestInfo>
{
    private List<TestInfo> _mailInfoList;

    private List<TestInfo> mailInfoList
    {
        get
        {
            // On first access this assigns a new list and then calls InitListBankDataList, which
            // re-enters this getter, finds the list non-null, clears it and returns it.
            if (_mailInfoList == null)
            {
                _mailInfoList = new List<TestInfo>();
                _mailInfoList = InitListBankDataList();
            }
            return _mailInfoList;
        }
        set
        {
            _mailInfoList = value;
        }
    }
    
    public override List<TestInfo> InitListBankDataList()
    {
        // Clears the current list, so calling it later also empties a list set through
        // SetListBankDatas.
        mailInfoList.Clear();

        return mailInfoList;
    }

    public override int GetListLength()
    {
        return mailInfoList.Count;
    }

    public override TestInfo GetListBankData(int index)
    {
        // An index equal to or past Count returns null instead of throwing.
        if (mailInfoList.Count <= index)
        {
            return null;
        }

        return mailInfoList[index];
    }

    public override List<TestInfo> LoopListBankDatas => mailInfoList;

    public override void SetListBankDatas(List<TestInfo> newDatas)
    {
        // Only the reference is stored; setting null makes the next read create a fresh empty
        // list.
        mailInfoList = newDatas;
    }
}
