/*
 * Handles the announcement list packet. It normalizes the JSON, parses it and, on success, stores
 * the normalized payload locally through AnnouncementTool. When s equals "reload", the
 * announcement panel reopens whether the call succeeded or failed, and the waiting indicator is
 * then ended.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    public class AnnouncementListComment : IPacketHandler
    {
        public const string RedPointSource = "RedPoint";
        public const string ReloadSource = "reload";

        public void Process(JObject data)
        {
            // Normalizing must come before both parsing and the local write, since both read this
            // same JObject.
            AnnouncementListInfo.NormalizeJson(data);
            string jsonString = data.ToString();
            AnnouncementListInfo info = JsonUtility.FromJson<AnnouncementListInfo>(jsonString);

            bool isList = info.s != ReloadSource;

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                AnnouncementTool.Inst.WriteAnnouncementLocalData(data);

                // Only forced refresh requests reopen the list; all other sources stay as-is
                if (info.s == ReloadSource)
                {
                    AnnouncementEvent.Trigger(AnnouncementEventType.OpenAnnouncement);
                }
            }
            else
            {
                Debug.LogError($"[AnnouncementList] e:{info.e} ErrString:{info.ErrString} s:{info.s}");

                // Failed forced refresh still reopens the list (with empty data)
                if (info.s == ReloadSource)
                {
                    AnnouncementEvent.Trigger(AnnouncementEventType.OpenAnnouncement);
                }
            }

            // Any other source returns without touching the waiting indicator.
            if (isList) return;
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
        }
    }
}
