/*
 * Turns the unread win and daily-mission reward records from the server into one award popup
 * queued in the lobby login popup queue. Awards are flattened from every unread record. Any award
 * whose ReadID is already stored in PlayerPrefs as shown is dropped from the popup, and its ID is
 * sent again as read. The shown IDs are saved only when the queued popup actually runs, and every
 * path that ends with nothing to show calls WinNone instead of ShowWin.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 戰鬥-每日任務/勝場獎 紀錄列表
    /// </summary>
    public class FightingRecordListComment : IPacketHandler
    {
        private const string LocKeyGetItemTitle = "7237"; // "以下為您獲得道具"

        // fightingRecordList 每次大廳進入都會送出。UnReads 是「未讀」而非「本次新增」，
        // 不紀錄已彈過的 ID 的話，UnRead 沒被 read 過就會每次進大廳都再彈一次（卡進大廳）。
        private const string PrefsShownReadIDs = "DailyWinShownReadIDs_{0}";
        /// <summary>
        /// Cap on the number of stored IDs; SaveShownReadIDs drops the oldest entries beyond it.
        /// </summary>
        private const int ShownReadIDsMax = 200;

        public void Process(JObject data)
        {
            FightingRecordListInfo record = JsonUtility.FromJson<FightingRecordListInfo>(data.ToString());
            if (record.e == 0 && string.IsNullOrEmpty(record.ErrString) && record.UnReads != null && record.UnReads.Count > 0)
            {
                List<GetAwardInfo> awards = BuildAwards(record);
                HashSet<int> shown = LoadShownReadIDs();
                List<int> resend = new List<int>();
                // Example: with stored IDs 12,15 and awards with ReadID 15 and 20, the 15 award is
                // removed and 15 goes into resend, while the 20 award stays. A ReadID of 0 is
                // never filtered.
                awards.RemoveAll(award =>
                {
                    if (award.ReadID == 0 || !shown.Contains(award.ReadID))
                    {
                        return false;
                    }
                    resend.Add(award.ReadID);
                    return true;
                });
                if (resend.Count > 0)
                {
                    Debug.LogWarning("[FightingRecordList] 勝場獎勵已彈過仍未讀，補送 recordRead：" + string.Join(",", resend));
                    ClientSend.Inst.FightingRecordRead(resend);
                }

                if (awards.Count == 0)
                {
                    Lobby.LobbyLoginPopupQueue.WinNone();
                    return;
                }

                // 入列：所有未讀獎勵一次彈跳（共用 CloneGetItem）
                Lobby.LobbyLoginPopupQueue.ShowWin(() =>
                {
                    // Saving inside the callback means IDs are recorded only once this popup is
                    // dequeued; if it never runs, the same awards are not filtered on the next
                    // reply.
                    SaveShownReadIDs(awards);
                    BaseCreate.Inst.CloneGetItem(() =>
                    {
                        AwardEvent.Trigger(AwardEventType.SetAwardsData, awards, LocKeyGetItemTitle, null);
                        AwardEvent.Trigger(AwardEventType.PlayAward, null);
                    });
                });
            }
            else
            {
                Lobby.LobbyLoginPopupQueue.WinNone();
            }
        }

        /// <summary>
        /// Flattens every unread record's Awards into GetAwardInfo, keeping each award's ID as
        /// ReadID and looking up its item row by PrizeType and TargetID. Record order and award
        /// order are kept.
        /// </summary>
        private static List<GetAwardInfo> BuildAwards(FightingRecordListInfo info)
        {
            List<GetAwardInfo> awards = new List<GetAwardInfo>();
            foreach (UnReadsRecordListInfo unRead in info.UnReads)
            {
                foreach (UnReadsAwardsListInfo award in unRead.Awards)
                {
                    awards.Add(new GetAwardInfo
                    {
                        ReadID = award.ID,
                        PrizeType = award.PrizeType,
                        TargetID = award.TargetID,
                        Amount = award.Amount,
                        ItemClass = ItemTable.Inst.FindDataByType(award.PrizeType, award.TargetID)
                    });
                }
            }
            return awards;
        }

        private static string ShownReadIDsKey()
        {
            // Prefs are kept per player. A missing cache or SelfInfo falls back to ID 0, which
            // gives the key DailyWinShownReadIDs_0.
            int playerId = CacheData.Inst != null && CacheData.Inst.SelfInfo != null ? CacheData.Inst.SelfInfo.ID : 0;
            return string.Format(PrefsShownReadIDs, playerId);
        }

        private static List<int> LoadShownReadIDList()
        {
            List<int> ids = new List<int>();
            string raw = PlayerPrefs.GetString(ShownReadIDsKey(), string.Empty);
            if (string.IsNullOrEmpty(raw))
            {
                return ids;
            }
            // IDs are stored as comma-separated ints. Parts that fail to parse or equal 0 are
            // skipped, so the empty part in "12,,15" is harmless.
            foreach (string part in raw.Split(','))
            {
                if (int.TryParse(part, out int id) && id != 0)
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        private static HashSet<int> LoadShownReadIDs()
        {
            return new HashSet<int>(LoadShownReadIDList());
        }

        private static void SaveShownReadIDs(List<GetAwardInfo> awards)
        {
            // New IDs are appended after the stored ones without duplicates, so the list runs
            // oldest first.
            List<int> ids = LoadShownReadIDList();
            foreach (GetAwardInfo award in awards)
            {
                if (award.ReadID != 0 && !ids.Contains(award.ReadID))
                {
                    ids.Add(award.ReadID);
                }
            }
            // Example: 195 stored IDs plus 10 new ones give 205, and RemoveRange(0, 5) drops the
            // five oldest to leave 200.
            if (ids.Count > ShownReadIDsMax)
            {
                ids.RemoveRange(0, ids.Count - ShownReadIDsMax);
            }
            PlayerPrefs.SetString(ShownReadIDsKey(), string.Join(",", ids));
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// 戰鬥-每日任務/勝場獎 紀錄列表
    /// </summary>
    [System.Serializable]
    public class FightingRecordListInfo
    {
        public int e;
        public List<UnReadsRecordListInfo> UnReads;
        public string ErrString = "";
    }

    [System.Serializable]
    public class UnReadsRecordListInfo
    {
        public List<UnReadsAwardsListInfo> Awards;
        public string YearMonthDay = "";
        public int MissionID;
    }

    [System.Serializable]
    public class UnReadsAwardsListInfo
    {
        public int ID;
        public long Amount;
        public string PrizeType = "";
        public string TargetID = "";
    }
}
