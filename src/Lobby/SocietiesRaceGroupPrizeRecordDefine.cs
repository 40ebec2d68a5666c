/*
 * Decides which prize records can be claimed, using only their string and ID fields. SourceOf
 * parses Source into an int and falls back to Unknown. IsClaimable needs a positive PrizeID, a
 * parsed source and a State that parses to exactly 1. Claimable runs a record list through
 * IsClaimable and then an optional extra filter.
 */
using System.Collections.Generic;

namespace Lobby
{
    /// <summary>獎勵紀錄純資料判定。</summary>
    public static class SocietiesRaceGroupPrizeRecordDefine
    {
        public const int Unknown = -1;

        public static int SourceOf(SocietiesRaceGroupPrizeRecord record)
        {
            // A null record, or a Source that is missing or not an integer, gives Unknown; a
            // Source of "-1" gives the same value.
            return record != null && int.TryParse(record.Source, out var value) ? value : Unknown;
        }

        public static bool IsClaimable(SocietiesRaceGroupPrizeRecord record)
        {
            return record != null
                && record.PrizeID > 0
                && SourceOf(record) != Unknown
                && int.TryParse(record.State, out var state)
                && state == 1;
        }

        public static List<SocietiesRaceGroupPrizeRecord> Claimable(SocietiesRaceGroupPrizeRecordInfo info,
            System.Func<SocietiesRaceGroupPrizeRecord, bool> match = null)
        {
            var result = new List<SocietiesRaceGroupPrizeRecord>();
            if (info?.Records == null) return result;
            for (var i = 0; i < info.Records.Count; i++)
            {
                var record = info.Records[i];
                if (!IsClaimable(record)) continue;
                // A null match keeps every claimable record, and results keep the list's order.
                if (match == null || match(record)) result.Add(record);
            }
            return result;
        }
    }
}
