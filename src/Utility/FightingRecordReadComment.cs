/*
 * Handles the acknowledgement for marking win rewards as read. A nonzero e or a non-empty
 * ErrString is logged as a warning. In both outcomes the IDs carried by the ack are then passed on
 * as RecordReadAck, without the error code.
 */
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 勝場獎勵已讀確認
    /// </summary>
    public class FightingRecordReadComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            FightingRecordReadInfo ack = UnityEngine.JsonUtility.FromJson<FightingRecordReadInfo>(data.ToString());
            if (ack.e != 0 || !string.IsNullOrEmpty(ack.ErrString))
            {
                Debug.LogWarning(string.Format("[FightingRecordRead] 標記已讀失敗 e={0} {1}", ack.e, ack.ErrString));
            }
            // 一律反灌 ack 帶回的 IDs（失敗時亦同）
            AwardEvent.Trigger(AwardEventType.RecordReadAck, null, null, ack.IDs);
        }
    }

    [System.Serializable]
    public class FightingRecordReadInfo
    {
        public int e;
        public System.Collections.Generic.List<int> IDs;
        public bool IsOk;
        public string ErrString = "";
    }
}
