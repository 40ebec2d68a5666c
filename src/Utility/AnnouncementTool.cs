/*
 * Keeps a local copy of the announcement list, with a read flag for each announcement, in the
 * account config. WriteAnnouncementLocalData replaces the stored list with new data, carries read
 * flags over by ID, records the time and raises the red-point event when anything is unread.
 * ReadAnnouncement marks one ID as read and rewrites the stored JSON; it raises no red-point
 * event. Both write the same packet shape: "t", "m" and an "Announcements" array.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{

    /// <summary>
    /// 此檔案是配合活動的設定而存在的
    /// </summary>
    public class AnnouncementTool : Singleton<AnnouncementTool>
    {
        /// <summary>讀取公告</summary>
        /// <param name="id"></param>
        public void ReadAnnouncement(int id)
        {
            LocalAccountInfo _data = Singleton<LocalConfig>.Inst.GetAccountData();
            // If nothing is stored yet, marking an announcement as read has no effect.
            if (string.IsNullOrEmpty(_data.AnnouncementInfo)) return;
            // A null parse result or missing list becomes an empty list, which is then written
            // back.
            List<AnnouncementInfo> oldAnnouncement_List = AnnouncementListInfo.Parse(_data.AnnouncementInfo)?.Announcements ?? new List<AnnouncementInfo>();
            var read = oldAnnouncement_List.Find(x => x.ID == id);
            // An unknown id leaves every flag unchanged, but the list is still written back.
            if (read != null) read.isRead = true;
            JObject listPacket = new JObject();
            listPacket["t"] = "announcement";
            listPacket["m"] = "list";
            List<AnnouncementInfo> ann = new List<AnnouncementInfo>();
            foreach (var item in oldAnnouncement_List)
            {
                ann.Add(item);
            }
            listPacket["Announcements"] = JArray.FromObject(ann.ToArray());
            Singleton<LocalConfig>.Inst.UpdateAccountConfig(a => a.AnnouncementInfo = listPacket.ToString());
        }
        /// <summary>
        /// 寫入公告
        /// </summary>
        public void WriteAnnouncementLocalData(JObject data)
        {
            LocalAccountInfo _data = Singleton<LocalConfig>.Inst.GetAccountData();
            // The timestamp is in UTC Unix seconds and is stored together with the list.
            DateTimeOffset dateTimeOffset = new DateTimeOffset(DateTime.UtcNow);
            long nowUnix = dateTimeOffset.ToUnixTimeSeconds();
            if (string.IsNullOrEmpty(_data.AnnouncementInfo))
            {
                // On the first write, the incoming data is stored exactly as received, with no
                // merge.
                Singleton<LocalConfig>.Inst.UpdateAccountConfig(a => { a.AnnouncementDate = nowUnix; a.AnnouncementInfo = data.ToString(); });
                AnnouncementListInfo firstAnnouncement_List = JsonUtility.FromJson<AnnouncementListInfo>(data.ToString());
                RedPointEvent.Trigger(RedPointEventType.Announcement_RedPoint, HasAnyUnread(firstAnnouncement_List?.Announcements));
                return;
            }
            AnnouncementListInfo new_A = JsonUtility.FromJson<AnnouncementListInfo>(data.ToString());
            AnnouncementListInfo old_A = AnnouncementListInfo.Parse(_data.AnnouncementInfo);
            List<AnnouncementInfo> newAnnouncement_List = new_A?.Announcements ?? new List<AnnouncementInfo>();
            List<AnnouncementInfo> oldAnnouncement_List = old_A?.Announcements ?? new List<AnnouncementInfo>();

            JObject listPacket = new JObject();
            listPacket["t"] = "announcement";
            listPacket["m"] = "list";
            List<AnnouncementInfo> ann = new List<AnnouncementInfo>();
            foreach (var item in newAnnouncement_List)
            {
                // Only IDs in the new list survive. For example, stored {1 read, 2 read} and new
                // {2, 3} gives {2 read, 3 as sent}, and ID 1 is dropped.
                var read = oldAnnouncement_List.Find(x => x.ID == item.ID);
                if (read != null) item.isRead = read.isRead;
                ann.Add(item);
            }

            listPacket["Announcements"] = JArray.FromObject(ann.ToArray());
            Singleton<LocalConfig>.Inst.UpdateAccountConfig(a => { a.AnnouncementDate = nowUnix; a.AnnouncementInfo = listPacket.ToString(); });
            RedPointEvent.Trigger(RedPointEventType.Announcement_RedPoint, HasAnyUnread(ann));
        }
        private bool HasAnyUnread(List<AnnouncementInfo> list)
        {
            // Null entries are skipped; a null list counts as having nothing unread.
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && !list[i].isRead) return true;
            }
            return false;
        }


    }
}
