/*
 * Handles the newbie mission list reply. It parses the reply, drops it on any error, replaces null
 * lists with empty ones, and uses CheckRed to choose between setting the red point and finishing
 * the newbie flow. A normal reply also sends TiroEvent.UpdateNewbieProgress; a reply whose s is
 * "RedPoint" only updates the red point. MissionNewbieListInfo holds the rules. A day mission is
 * achieved when its own Amount reaches the table's ACHIEVED_QUANTITY. A state mission is achieved
 * when the number of achieved day missions reaches its ACHIEVED_QUANTITY. Missions with no prize
 * are left out of both checks.
 */
using Newtonsoft.Json.Linq;
using Lobby;
using UnityEngine;
using Utility;
using Utility.Singleton;
using System;

using System.Collections.Generic;

namespace Utility
{
    public class MissionNewbieListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            MissionNewbieListInfo sc = JsonUtility.FromJson<MissionNewbieListInfo>(data.ToString());
            // A reply that fails to parse is dropped with no log and no event.
            if (sc == null)
            {
                return;
            }
            if (sc.e != 0 || !string.IsNullOrEmpty(sc.ErrString))
            {
                return;  // 後端錯誤（e!=0 或 ErrString 非空）：直接返回
            }
            // The lists are replaced with empty ones so CheckRed and the progress listeners always
            // get non-null lists. IsAllRewardGeted treats an empty list as not finished.
            if (sc.DayList == null)
            {
                sc.DayList = new List<MissionNewbieDayInfo>();
            }
            if (sc.StateList == null)
            {
                sc.StateList = new List<MissionNewbieStateInfo>();
            }

            // s echoes the context string sent with the request, so a "RedPoint" request gets a
            // lighter reply handling.
            if (sc.s == "RedPoint")
            {
                // RedPoint：僅依 CheckRed 設定紅點，不觸發 TiroEvent.UpdateNewbieProgress
                CheckRed(sc);
                return;
            }

            CheckRed(sc);
            TiroEvent.Trigger(TiroEventType.UpdateNewbieProgress, sc);
        }

        /// <summary>
        /// The checks run in order. A claimable reward turns the red point on. Otherwise, if every
        /// reward has been claimed, TiroFinish fires and the red point is left unchanged. Otherwise
        /// the red point is turned off.
        /// </summary>
        private void CheckRed(MissionNewbieListInfo info)
        {
            if (info.HasClaimableReward())
            {
                RedPointEvent.Trigger(RedPointEventType.Tiro_RedPoint, true);
            }
            else if (info.IsAllRewardGeted())
            {
                // 全獎勵皆領取 → 觸發 TiroFinish
                LobbyEvent.Trigger(LobbyEventType.TiroFinish, LobbyTarget.None, StoreTarget.None, null, null, null, 0, 0f, null, true);
            }
            else
            {
                // This is also reached when nothing is claimable but some rewarded missions are
                // still unclaimed and not yet achieved.
                RedPointEvent.Trigger(RedPointEventType.Tiro_RedPoint, false);
            }
        }
    }

    [Serializable]
    public class MissionNewbieListInfo
    {
        public int                         e;
        public string                      s;
        public List<MissionNewbieDayInfo>  DayList;
        public List<MissionNewbieStateInfo> StateList;
        public string                      ErrString = "";

        /// <summary>
        /// 是否有可領取的獎勵（未領 + 未鎖定 + 已達成）。
        /// 以 Amount >= ACHIEVED_QUANTITY 為「已達成」條件。
        /// </summary>
        public bool HasClaimableReward()
        {
            // Day missions that are claimed, locked, missing from MissionsTable or without a prize
            // are skipped. Any remaining one with Amount at or above ACHIEVED_QUANTITY makes a
            // reward claimable.
            if (DayList != null)
            {
                for (int i = 0; i < DayList.Count; i++)
                {
                    MissionNewbieDayInfo d = DayList[i];
                    if (d == null || d.Geted || d.IsLock) continue;
                    MissionsClass m = MissionsTable.Inst.FindDataByID(d.MissionID);
                    if (m == null) continue;
                    if (IsRewardlessMission(m)) continue;          // 無獎勵型任務不計
                    // Example: Amount 3 with ACHIEVED_QUANTITY 3 returns true; Amount 2 does not.
                    if (d.Amount >= m.ACHIEVED_QUANTITY) return true;
                }
            }
            if (StateList != null)
            {
                // State missions ignore their own Amount. Their progress is the count of achieved
                // day missions, computed once before the loop. Example: 5 achieved day missions
                // and an unclaimed state mission with ACHIEVED_QUANTITY 5 return true.
                int dayCompleted = CountAchievedDayMissions();
                for (int i = 0; i < StateList.Count; i++)
                {
                    MissionNewbieStateInfo s = StateList[i];
                    if (s == null || s.Geted) continue;
                    MissionsClass m = MissionsTable.Inst.FindDataByID(s.MissionID);
                    if (m == null) continue;
                    if (IsRewardlessMission(m)) continue;          // 無獎勵型任務不計
                    if (dayCompleted >= m.ACHIEVED_QUANTITY) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts unlocked day missions found in MissionsTable whose Amount reaches
        /// ACHIEVED_QUANTITY. Claimed missions and missions without a prize still count, so
        /// claiming a day reward does not lower state progress.
        /// </summary>
        private int CountAchievedDayMissions()
        {
            if (DayList == null) return 0;
            int n = 0;
            for (int i = 0; i < DayList.Count; i++)
            {
                MissionNewbieDayInfo d = DayList[i];
                if (d == null || d.IsLock) continue;
                MissionsClass m = MissionsTable.Inst.FindDataByID(d.MissionID);
                if (m == null) continue;
                if (d.Amount < m.ACHIEVED_QUANTITY) continue;      // 未達成不計
                n++;
            }
            return n;
        }

        /// <summary>
        /// 全獎勵皆已領取 → true。
        /// 無獎勵型（PRIZE_ID = 0 且 QUANTITY <= 0）的任務不算入判斷範圍。
        /// </summary>
        public bool IsAllRewardGeted()
        {
            // With either list empty the flow is never called finished, so an empty or partial
            // reply cannot trigger TiroFinish.
            if (DayList == null || DayList.Count == 0) return false;
            if (StateList == null || StateList.Count == 0) return false;

            bool hasRewardMission = false;
            for (int i = 0; i < DayList.Count; i++)
            {
                MissionNewbieDayInfo d = DayList[i];
                if (d == null) return false;                 // 防禦：資料缺損則不判定為全領取
                // A mission ID missing from MissionsTable is not treated as prizeless, so it still
                // has to be claimed.
                if (IsRewardlessMission(d.MissionID)) continue;   // 無獎勵型任務不計
                hasRewardMission = true;
                if (!d.Geted) return false;
            }
            for (int i = 0; i < StateList.Count; i++)
            {
                MissionNewbieStateInfo s = StateList[i];
                if (s == null) return false;
                if (IsRewardlessMission(s.MissionID)) continue;   // 無獎勵型任務不計
                hasRewardMission = true;
                if (!s.Geted) return false;
            }
            // hasRewardMission keeps lists made only of prizeless missions from counting as all
            // claimed.
            return hasRewardMission;
        }

        private static bool IsRewardlessMission(MissionsClass mission)
        {
            // A mission is prizeless only when PRIZE_ID is 0 and QUANTITY is 0 or below. A null
            // mission is never prizeless.
            return mission != null && mission.PRIZE_ID == 0 && mission.QUANTITY <= 0;
        }

        private static bool IsRewardlessMission(int missionID)
        {
            return IsRewardlessMission(MissionsTable.Inst.FindDataByID(missionID));
        }
    }

    [Serializable]
    public class MissionNewbieDayInfo
    {
        public int  MissionID;
        public int  Amount;
        public bool Geted;
        public bool IsLock;
    }

    [Serializable]
    public class MissionNewbieStateInfo
    {
        public int  MissionID;
        public int  Amount;
        public bool Geted;
    }
}
