/*
 * This component serves a LoopScrollRect on the same GameObject as both its cell source and its
 * data source. Cells come from, and return to, an InfoItemActor pool built from InboxItem, and
 * each cell is filled from infoListBank at its index. Initialize must run before any other member,
 * because it creates the pool, bank and list and wires this object in. Data changes then go
 * through the bank followed by RefillData or RefrashData.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Component = UnityEngine.Component;

public class LoopVerticalScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
{
    public GameObject InboxItem;

    public Transform ItemSpawnTarget;

    public ListBank<TestInfo> infoListBank;

    private LoopScrollRect _loopScrollRect;

    private ObjectPool<InfoItemActor> _infoItemPool;

    private List<TestInfo> _infoList = new List<TestInfo>();

    /// <summary>
    /// 初始化Loop屬性
    /// </summary>
    public void Initialize()
    {
        if (ItemSpawnTarget == null)
        {
            ItemSpawnTarget = transform;
        }

        _infoItemPool = new ObjectPool<InfoItemActor>(InboxItem, 10, false, ItemSpawnTarget);

        // This replaces any bank assigned in the Inspector, so the first refill uses the new
        // bank's length.
        infoListBank = new ListBank<TestInfo>();
        _infoList = new List<TestInfo>();

        // A LoopScrollRect must sit on this GameObject; without one, the next line throws.
        _loopScrollRect = GetComponent<LoopScrollRect>();
        _loopScrollRect.prefabSource = this;
        _loopScrollRect.dataSource = this;
        _loopScrollRect.totalCount = infoListBank.GetListLength();
        _loopScrollRect.RefillCells();
    }

    /// <summary>
    /// 把資料設置到Bank裡面
    /// </summary>
    public void SetListBank(List<TestInfo> data)
    {
        infoListBank.SetListBankDatas(data);
        RefillData();
    }

    /// <summary>
    /// 這是GetObject
    /// </summary>
    public GameObject GetObject(int index)
    {
        // The index is ignored; every cell comes from the same pool.
        Transform go = _infoItemPool.Spawn().transform;
        return go.gameObject;
    }

    /// <summary>
    /// 這是Provide Data
    /// </summary>
    /// <param name="transform"></param>
    /// <param name="idx"></param>
    public void ProvideData(Transform transform, int idx)
    {
        var item = transform.GetComponent<InfoItemActor>();
        var info = infoListBank.GetListBankData(idx);

        // The item is re-initialized on every call because pooled cells are reused for different
        // indices.
        item.Initialize(_loopScrollRect);
        item.ConfigureCell(info, idx);
    }

    /// <summary>
    /// 這是ReturnObject
    /// </summary>
    public void ReturnObject(Transform trans)
    {
        var item = trans.GetComponent<InfoItemActor>();

        _infoItemPool.Despawn(item);
    }

    #region Method

    public void RefillData()
    {
        // The count is updated before refilling so cell indices stay within the bank's range;
        // RefrashData does the same before RefreshCells.
        _loopScrollRect.totalCount = infoListBank.GetListLength();
        _loopScrollRect.RefillCells();
    }

    public void RefrashData()
    {
        _loopScrollRect.totalCount = infoListBank.GetListLength();
        _loopScrollRect.RefreshCells();
    }

    /// <summary>
    /// _infoList accumulates across calls and matches entries on content. For a list [A "x", B "y"]
    /// and data [C "y", D "z"], it becomes [A, C, D], and the whole list is then pushed into the
    /// bank.
    /// </summary>
    private void SortInboxListData(List<TestInfo> data)
    {
        for (int i = 0; i < data.Count; i++)
        {
            //如果有重複的，抓index然後把現有的換掉，如果沒有重複的就是Add
            if (_infoList.Find(inboxData => inboxData.content == data[i].content) != null)
            {
                int index = _infoList.FindIndex(inboxData => inboxData.content == data[i].content);
                _infoList[index] = data[i];
            }
            else
            {
                _infoList.Add(data[i]);
            }
        }

        infoListBank.SetListBankDatas(_infoList);

        RefillData();
    }

    #endregion
}
