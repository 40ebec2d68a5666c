/*
 * Keeps an in-memory list of item counts keyed by the pair of prize type and target ID. SetItem
 * inserts or overwrites and GetItem reads back; both scan the list linearly and act on the first
 * matching record.
 */
using System.Collections.Generic;
using Utility.Singleton;


namespace Utility
{
    public class ItemTool : Singleton<ItemTool>
    {
        public List<ItemRecordInfo> itemRecordInfos = new();

        /// <summary>
        /// Replaces the stored count rather than adding to it: setting 5 on a record holding 3
        /// leaves 5. A pair with no record is appended as a new entry.
        /// </summary>
        public void SetItem(string prizeType, string targetID, long count)
        {
            var found = false;

            foreach (var data in itemRecordInfos)
            {
                if (data.PrizeType == prizeType && data.TargetID == targetID)
                {
                    found = true;

                    data.Count = count;

                    break;
                }
            }

            if (!found)
            {
                var info = new ItemRecordInfo
                {
                    PrizeType = prizeType,
                    TargetID = targetID,
                    Count = count
                };

                itemRecordInfos.Add(info);
            }
        }

        public long GetItem(string prizeType, string targetID)
        {
            // -1 marks a pair with no record, distinct from a stored count of 0.
            long data = -1;

            foreach (var item in itemRecordInfos)
            {
                if (item.PrizeType == prizeType && item.TargetID == targetID)
                {
                    data = item.Count;

                    break;
                }
            }

            return data;
        }
    }

    [System.Serializable]
    public class ItemRecordInfo
    {
        public string PrizeType;
        public string TargetID;
        public long Count;
    }
}
