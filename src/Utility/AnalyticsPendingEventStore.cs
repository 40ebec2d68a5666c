/*
 * Keeps a small list of analytics events as one JSON string in PlayerPrefs so they can be resent
 * on a later launch. Save appends a record stamped with the current player id and session sequence
 * and trims the list to the newest 20. Remove deletes every record with a given name and deletes
 * the key when none remain. Flush reads the list, clears the key, then resends each valid record
 * through LogRestored with its stored player id and session sequence. Load treats a missing, empty
 * or unparseable string as an empty list, so a corrupt store is replaced on the next write.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 埋點暫存檔。對局中途閃退時 battle_end 送不出去，
    /// 所以對局開始時先把事件存進 PlayerPrefs，下次啟動由 Flush 補送。
    /// </summary>
    public static class AnalyticsPendingEventStore
    {
        public const string PrefsKey = "analytics_pending_events";

        /// <summary>暫存上限；超過丟最舊的。</summary>
        public const int MaxEvents = 20;

        /// <summary>存入一筆事件，附上當下的 player_id 與 session_seq。</summary>
        public static void Save(string eventName, Dictionary<string, object> parameters)
        {
            try
            {
                if (string.IsNullOrEmpty(eventName))
                {
                    Debug.LogWarning("[AnalyticsPendingEventStore] eventName 是空的，略過");
                    return;
                }

                // Each Save reads the whole list, adds to it and rewrites the full JSON string.
                List<PendingRecord> records = Load();
                records.Add(new PendingRecord
                {
                    EventName = eventName,
                    Parameters = parameters,
                    PlayerId = AnalyticsService.GetCurrentPlayerId(),
                    SessionSeq = GetCurrentSessionSeq(),
                });

                // For example, 21 records after adding gives RemoveRange(0, 1), which drops the
                // oldest and leaves 20 with the new record last.
                if (records.Count > MaxEvents)
                {
                    // 保留最新的。
                    records.RemoveRange(0, records.Count - MaxEvents);
                }

                Write(records);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AnalyticsPendingEventStore] Save {eventName} 失敗：{e.Message}");
            }
        }

        /// <summary>刪掉所有同名的暫存事件；刪到空就整個清掉。</summary>
        public static void Remove(string eventName)
        {
            try
            {
                // With no key there is nothing to remove, and this avoids writing an empty list.
                if (!PlayerPrefs.HasKey(PrefsKey))
                {
                    return;
                }

                List<PendingRecord> records = Load();
                // Records are matched by exact event name; with no match, the stored string is
                // left untouched.
                bool isRemoved = records.RemoveAll(record => record.EventName == eventName) > 0;
                if (!isRemoved)
                {
                    return;
                }

                // Deleting the key instead of writing an empty array keeps HasKey false, which
                // lets Remove and Flush return early.
                if (records.Count == 0)
                {
                    Clear();
                    return;
                }

                Write(records);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AnalyticsPendingEventStore] Remove {eventName} 失敗：{e.Message}");
            }
        }

        /// <summary>清空整個暫存檔。</summary>
        public static void Clear()
        {
            try
            {
                PlayerPrefs.DeleteKey(PrefsKey);
                PlayerPrefs.Save();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AnalyticsPendingEventStore] Clear 失敗：{e.Message}");
            }
        }

        /// <summary>
        /// 把暫存的事件送出去。送出前先讀出並清掉暫存，避免重複補送。
        /// </summary>
        public static void Flush(AnalyticsService analytics)
        {
            try
            {
                if (analytics == null || !PlayerPrefs.HasKey(PrefsKey))
                {
                    return;
                }

                List<PendingRecord> records = Load();
                // Clearing happens before sending, so an exception partway through the loop loses
                // the remaining records instead of sending any of them twice.
                Clear();

                for (int i = 0; i < records.Count; i++)
                {
                    PendingRecord record = records[i];
                    // Null records and records with no name are skipped.
                    if (record == null || string.IsNullOrEmpty(record.EventName))
                    {
                        continue;
                    }

                    analytics.LogRestored(record.EventName, record.PlayerId, record.SessionSeq, ToParameterArray(record.Parameters));
                }

                // The logged count is the list size, which includes any records skipped above.
                if (records.Count > 0)
                {
                    Debug.Log($"[AnalyticsPendingEventStore] 補送 {records.Count} 筆暫存事件");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AnalyticsPendingEventStore] Flush 失敗：{e.Message}");
            }
        }

        /// <summary>讀出現有的暫存清單。JSON 解出失敗當成空清單。</summary>
        static List<PendingRecord> Load()
        {
            string json = PlayerPrefs.GetString(PrefsKey, string.Empty);
            if (string.IsNullOrEmpty(json))
            {
                return new List<PendingRecord>();
            }

            try
            {
                // A stored JSON null deserializes to null and is replaced with an empty list.
                return JsonConvert.DeserializeObject<List<PendingRecord>>(json) ?? new List<PendingRecord>();
            }
            catch (Exception e)
            {
                // 格式變更或被外部改過；丟棄壞掉的暫存。
                Debug.LogWarning($"[AnalyticsPendingEventStore] 暫存內容解析失敗，丟棄：{e.Message}");
                return new List<PendingRecord>();
            }
        }

        /// <summary>目前的 SessionSeq；AnalyticsService 還沒註冊時回 0，事件照存。</summary>
        static long GetCurrentSessionSeq()
        {
            // With no service registered, the record is stored with session sequence 0.
            if (MonoSingleton<GeneralServiceLocator>.Inst.TryGetService(out AnalyticsService analytics) == false)
            {
                return 0;
            }

            return analytics.SessionSeq;
        }

        static void Write(List<PendingRecord> records)
        {
            PlayerPrefs.SetString(PrefsKey, JsonConvert.SerializeObject(records));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Converts the dictionary to the tuple array that LogRestored takes, in dictionary
        /// enumeration order; a null dictionary gives an empty array.
        /// </summary>
        static (string Key, object Value)[] ToParameterArray(Dictionary<string, object> parameters)
        {
            if (parameters == null)
            {
                return Array.Empty<(string Key, object Value)>();
            }

            (string Key, object Value)[] result = new (string Key, object Value)[parameters.Count];
            int index = 0;
            foreach (KeyValuePair<string, object> pair in parameters)
            {
                result[index++] = (pair.Key, pair.Value);
            }

            return result;
        }

        /// <summary>一筆暫存事件，以 JSON 存進 PlayerPrefs；欄位名是存檔格式，不能改。</summary>
        class PendingRecord
        {
            [JsonProperty("event")]
            public string EventName;

            [JsonProperty("params")]
            public Dictionary<string, object> Parameters;

            [JsonProperty("player_id")]
            public string PlayerId;

            [JsonProperty("session_seq")]
            public long SessionSeq;
        }
    }
}
