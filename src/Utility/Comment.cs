/*
 * Handles the server reply that lists mission and achievement progress. The JSON is read into
 * MissionCollectListInfo. On success the list is cached, passed to the achievement UI, and used to
 * set the achievement red point. On failure a ProgressInfoFailed event is raised. HasAnyClaimable
 * is public and static, so it can also be called on a list that is already cached.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class MissionCollectListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // 任務成就列表更新
            MissionCollectListInfo info = JsonUtility.FromJson<MissionCollectListInfo>(data.ToString());

            // A reply succeeds only if it parsed, has e equal to 0 and has an empty ErrString.
            // Anything else goes to the failure branch.
            if (info != null && info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                // The achievement red point is set on every successful list from
                // HasAnyClaimable.
                Singleton<CacheData>.Inst.MissionCollectListInfo = info;
                Lobby.AchievementEvent.Trigger(Lobby.AchievementEventType.SetAchievementProgressInfo, info.List);
                RedPointEvent.Trigger(RedPointEventType.Achievement_RedPoint, HasAnyClaimable(info));
            }
            else
            {
                // The warning is logged only when parsing produced an object. The failure event is
                // raised in both cases.
                if (info != null)
                {
                    Debug.LogWarning($"[MissionCollectList] 回錯 e:{info.e} {info.ErrString}");
                }

                // 失敗時通知進度載入失敗
                Lobby.AchievementEvent.Trigger(Lobby.AchievementEventType.ProgressInfoFailed);
            }
        }

        /// <summary>
        /// 列表中是否有任一未領取且已達成目標數量的任務。
        /// </summary>
        public static bool HasAnyClaimable(MissionCollectListInfo info)
        {
            // A null info or a null list counts as nothing claimable, so the red point is turned
            // off.
            if (info?.List == null)
            {
                return false;
            }
            for (int i = 0; i < info.List.Count; i++)
            {
                MissionCollectInfo entry = info.List[i];
                // Missions that are already claimed are skipped, as are null entries.
                if (entry == null || entry.Geted)
                {
                    continue;
                }
                // 只計入任務表中存在的任務
                var cfg = Singleton<MissionsTable>.Inst.FindDataByID(entry.MissionID);
                // A mission whose target is zero or less never counts. For example, with
                // ACHIEVED_QUANTITY 10, an Amount of 12 returns true at once, while 9 moves on to
                // the next entry.
                if (cfg != null && cfg.ACHIEVED_QUANTITY > 0 && entry.Amount >= cfg.ACHIEVED_QUANTITY)
                {
                    return true;
                }
            }
            return false;
        }
    }

    [Serializable]
    public class MissionCollectListInfo
    {
        public int e;

        public List<MissionCollectInfo> List;
        public string ErrString = "";
    }

    [Serializable]
    public class MissionCollectInfo
    {
        public int MissionID;
        public int Amount;
        public bool Geted;
    }
}
