/*
 * Handles the evaluation list reply. The settling check runs before ShowIfError, so a settling
 * reply raises only the Settling event and no modal. A null week list becomes empty before
 * ToReviewInfo converts the reply. The result is cached first, then sent with SetReview.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    // [ReqEvaluationList]。結算中單獨通知；其他錯誤才走「Modal
    // 優先、字串在 ErrString」。正常回應換算成介面的 Info 後塞進快取、再發事件讓頁面更新。
    public class SocietiesEvaluationComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesEvaluationListInfo>(data.ToString());
            if (info == null) return;

            if (SocietiesEvaluationDefine.IsSettling(info.e, info.ErrString))
            {
                SocietiesReviewEvent.Trigger(SocietiesReviewEventType.Settling);
                return;
            }

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s)) return;

            if (info.ClubEvaluationInfo == null) info.ClubEvaluationInfo = new System.Collections.Generic.List<SocietiesEvaluationWeekInfo>();

            var review = SocietiesEvaluationDefine.ToReviewInfo(info);
            SocietiesCache.SetReview(review);
            SocietiesReviewEvent.Trigger(SocietiesReviewEventType.SetReview, snapshot: review);
        }
    }
}
