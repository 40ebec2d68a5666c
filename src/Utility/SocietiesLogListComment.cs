/*
 * Handles the club log list reply. NormalizeLogs first rewrites each raw entry in place, and then
 * JsonUtility parses the JSON. An error stops the flow. Otherwise the list is cached and sent in
 * SetLogList together with KeepDays.
 */
using System.Collections.Generic;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    public class SocietiesLogListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // Must run before parsing, because JsonUtility only sees the rewritten JSON.
            NormalizeLogs(data);

            var info = JsonUtility.FromJson<SocietiesLogListInfo>(data.ToString());

            if (info == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s))
            {
                return;
            }

            // A missing List becomes empty, so the cache and event listeners see zero logs instead
            // of null.
            List<SocietiesLogInfo> logs = info.List ?? new List<SocietiesLogInfo>();

            SocietiesCache.SetLogList(logs);

            SocietiesEvent.Trigger(SocietiesEventType.SetLogList, logList: logs, keepDays: info.KeepDays);
        }

        private static void NormalizeLogs(JObject data)
        {
            // Without a List array nothing is rewritten; entries that are not objects are skipped
            // below.
            if (data["List"] is not JArray list)
            {
                return;
            }

            foreach (var token in list)
            {
                if (token is not JObject log)
                {
                    continue;
                }

                // Legacy Timestamp is copied to Time only when Time is absent, so an entry holding
                // both keeps its own Time.
                if (log["Time"] == null && log["Timestamp"] != null)
                {
                    log["Time"] = log["Timestamp"];
                }

                var action = log["Action"];

                // Text actions are converted by SocietiesLogInfo.ParseAction; actions of any other
                // token type are left as they are.
                if (action != null && action.Type == JTokenType.String)
                {
                    log["Action"] = SocietiesLogInfo.ParseAction(action.Value<string>());
                }
            }
        }
    }
}
