/*
 * Parses an achievement list reply and raises either a failure event or the list event for the
 * achievement panel.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;

namespace Lobby
{
    /// <summary>
    /// 成就列表回應：與任務成就列表同格式（List），交給成就面板套用進度。
    /// </summary>
    public class AchievementListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<MissionCollectListInfo>(data.ToString());
            // A null result, a nonzero e or a non-empty ErrString all count as failure.
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[AchievementList] e:{info?.e} ErrString:{info?.ErrString}");
                AchievementEvent.Trigger(AchievementEventType.ProgressInfoFailed);
                return;
            }
            // Only the List field is passed on to listeners.
            AchievementEvent.Trigger(AchievementEventType.SetAchievementListInfo, info.List);
        }
    }
}
