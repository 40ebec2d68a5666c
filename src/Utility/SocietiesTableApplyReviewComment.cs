/*
 * Handles the push about a reviewed join application. It requests data again only when CanRefresh
 * allows, with the apply list limited to reviewers.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    public class SocietiesTableApplyReviewComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesTableApplyReviewInfo>(data.ToString());

            // Any error code, a null parse or a failed CanRefresh drops the push with no feedback.
            if (info == null || info.e != 0 || !SocietiesNotifyComment.CanRefresh)
            {
                return;
            }

            string source = "Notify";

            // 有審核權限者才刷新申請清單
            bool canReview = SocietiesCache.MyInfo?.CanReview ?? false;

            // A missing MyInfo counts as having no review right.
            if (canReview)
            {
                SocietiesRefresh.ApplyList(source);
            }

            // Only an accepted application changes the roster, so the member list and info are
            // requested just then.
            if (info.Accept)
            {
                SocietiesRefresh.MemberList();
                SocietiesRefresh.Info(source);
            }
        }
    }
}
