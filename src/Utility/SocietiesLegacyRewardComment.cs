/*
 * Three handlers process club prize claim records: rank, milestone and evaluation prizes. Each
 * parses its record and stores it in SocietiesCache when e is 0; otherwise it passes its method
 * name and the error to LogError. Each calls SocietiesEntryPrize.OnRecordArrived whether or not
 * the record was valid, so that caller learns of every arrival, failures and null parses included.
 * Only the milestone handler also raises an event after storing.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 社團排名獎勵領取紀錄
    /// </summary>
    public class SocietiesRankPrizeRecordComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesRankPrizeRecordInfo>(data.ToString());

            // info?.e keeps the error path working when parsing returns null; LogError then gets
            // null for both code and message.
            if (info != null && info.e == 0)
            {
                SocietiesCache.SetRankPrizeRecord(info);
            }
            else
            {
                LogError("weekbossclubrankprizegetrecord", info?.e, info?.ErrString);
            }

            SocietiesEntryPrize.OnRecordArrived();
        }

        internal static void LogError(string method, int? code, string err)
        {
        }
    }

    /// <summary>
    /// 社團里程碑獎勵領取紀錄
    /// </summary>
    public class SocietiesMilestonePrizeRecordComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // Milestone records are parsed into the week-boss record type.
            var info = JsonUtility.FromJson<SocietiesWeekBossPrizeRecordInfo>(data.ToString());

            if (info != null && info.e == 0)
            {
                SocietiesCache.SetMilestonePrizeRecord(info);

                // RecordUpdated fires only after the cache holds the new record and carries no
                // payload of its own.
                SocietiesMilestoneEvent.Trigger(SocietiesMilestoneEventType.RecordUpdated, null, null);
            }
            else
            {
                // Errors go through the rank handler's shared LogError, tagged with this handler's
                // method name.
                SocietiesRankPrizeRecordComment.LogError("weekbossprizegetrecord", info?.e, info?.ErrString);
            }

            SocietiesEntryPrize.OnRecordArrived();
        }
    }

    /// <summary>
    /// 社團評價獎勵領取紀錄
    /// </summary>
    public class SocietiesEvaluationPrizeRecordComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesEvaluationPrizeRecordInfo>(data.ToString());

            if (info != null && info.e == 0)
            {
                SocietiesCache.SetEvaluationPrizeRecord(info);
            }
            else
            {
                SocietiesRankPrizeRecordComment.LogError("evaluationprizegetrecord", info?.e, info?.ErrString);
            }

            SocietiesEntryPrize.OnRecordArrived();
        }
    }
}
