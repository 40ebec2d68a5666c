/*
 * Spreads table buffs over a fixed, serialized pool of TableBuffActor slots. A buff already shown
 * gains another release ID, a new buff takes the first free slot, and each release ID removal is
 * passed to every slot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    public class TableBuffMGR : MonoBehaviour
    {
        [SerializeField] private List<TableBuffActor> _tableBuffActors = new List<TableBuffActor>();

        public void InitializeUI()
        {
            foreach (var m in _tableBuffActors)
                m.InitializeUI();
        }

        public void AddTableBuff(TableBuffInfo info)
        {
            // A match anywhere in the list wins, even after a free slot was seen earlier, and with
            // no free slot the new buff is not shown.
            TableBuffActor tableBuffActor = null;
            // 是否重複
            foreach (var tba in _tableBuffActors)
            {
                // 當前狀態一致  只要記錄會影響那些牌
                if (tba.HasBuffID(info.BuffID))
                {
                    tba.AddReleaseID(info.BuffReleaseID);
                    return;
                }
                // 沒設置過 紀錄一個空白的tba
                if (null == tableBuffActor && tba.CheckCanUsing())
                    tableBuffActor = tba;
            }
            // 無空白資料 強制返回
            if (null == tableBuffActor) return;
            // 設置狀態
            tableBuffActor.SetTableBuff(info.BuffID, info.BuffReleaseID);
        }

        public void RemoveReleaseID(int releaseId)
        {
            // 清空相關tableBuff
            foreach (var tba in _tableBuffActors)
                tba.RemoveReleaseID(releaseId);
        }



        public void Reset()
        {
            foreach (var tba in _tableBuffActors)
                tba.Reset();
        }
    }
}
