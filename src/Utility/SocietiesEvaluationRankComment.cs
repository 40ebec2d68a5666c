/*
 * Parses the evaluation rank reply, stops on error after the modal, and otherwise sends the whole
 * reply through SocietiesEvaluationRankEvent.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    // [ReqEvaluationRank]。錯誤走 Modal；
    // 成功即把整包排名用事件送出。
    public class SocietiesEvaluationRankComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesEvaluationRankInfo>(data.ToString());
            if (info == null) return;
            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s)) return;

            // A null list becomes empty, so listeners always receive a non-null List.
            if (info.List == null) info.List = new System.Collections.Generic.List<SocietiesEvaluationRankRowInfo>();
            SocietiesEvaluationRankEvent.Trigger(info);
        }
    }
}
