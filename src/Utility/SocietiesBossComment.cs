/*
 * Handles three club boss responses: daily challenge info, weekly challenge info and the start of
 * a weekly challenge. The two info handlers fill missing lists and objects with empty ones. They
 * then store the packet in SocietiesCache, refresh the lobby red dot and raise a boss event
 * carrying the packet. The start handler only forwards its packet to the challenge event and then
 * refetches weekly info.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 每日挑戰回傳。
    /// </summary>
    public class SocietiesDailyBossInfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesDailyBossInfo m_packet = JsonUtility.FromJson<SocietiesDailyBossInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString, true, m_packet.s))
            {
                return;
            }

            // 後端可能略過 List 欄位，補空清單避免下游 NullReference。
            if (m_packet.List == null)
            {
                m_packet.List = new System.Collections.Generic.List<SocietiesDailyBossRecord>();
            }

            // Null records are skipped but stay in the list; every other record gets an empty
            // Awards list and an empty Grade when those are missing.
            for (int i = 0; i < m_packet.List.Count; i++)
            {
                SocietiesDailyBossRecord item = m_packet.List[i];
                if (item == null)
                {
                    continue;
                }
                if (item.Awards == null)
                {
                    item.Awards = new System.Collections.Generic.List<SocietiesAwardInfo>();
                }
                // Grade 缺省時補空字串，避免下游比對時 NullReference。
                if (item.Grade == null)
                {
                    item.Grade = string.Empty;
                }
            }

            // Normalization finishes before caching and broadcasting, so both receive the
            // filled-in fields.
            SocietiesCache.SetDailyBoss(m_packet);
            SocietiesRoom.RefreshLobbyRedDot();
            SocietiesBossEvent.Trigger(SocietiesBossEventType.SetDailyInfo, null, m_packet);
        }
    }

    /// <summary>
    /// 週挑戰資訊回傳。
    /// </summary>
    public class SocietiesWeekBossInfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesWeekBossInfo m_packet = JsonUtility.FromJson<SocietiesWeekBossInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            // The cache is not updated on any failure; foreground failures also raise
            // WeekInfoFailed with the error code.
            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString, true, m_packet.s))
            {
                // 背景刷新失敗時不通知畫面。
                if (!SocietiesDefine.IsBackgroundRefresh(m_packet.s))
                {
                    SocietiesBossEvent.Trigger(SocietiesBossEventType.WeekInfoFailed, null, null, null, m_packet.e);
                }
                return;
            }

            // A missing ticket block becomes a default SocietiesWeekTicket and missing history
            // becomes an empty list, both before caching.
            if (m_packet.WeekTicket == null)
            {
                m_packet.WeekTicket = new SocietiesWeekTicket();
            }
            if (m_packet.Historys == null)
            {
                m_packet.Historys = new System.Collections.Generic.List<SocietiesWeekBossHistory>();
            }

            SocietiesCache.SetWeekBoss(m_packet);
            SocietiesRoom.RefreshLobbyRedDot();
            SocietiesBossEvent.Trigger(SocietiesBossEventType.SetWeekInfo, null, null, m_packet);
        }
    }

    /// <summary>
    /// 週挑戰開始回傳。
    /// </summary>
    public class SocietiesWeekBossStartComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesWeekBossStartInfo m_packet = JsonUtility.FromJson<SocietiesWeekBossStartInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            // On error no challenge event is raised and weekly info is not refetched.
            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString))
            {
                return;
            }

            SocietiesBossChallengeEvent.Trigger(SocietiesBossChallengeEventType.SetWeekStart, null, null, 0, SocietiesBossMode.Daily, null, m_packet);
            // 開場後重撈週挑戰資訊，刷新剩餘次數。
            SocietiesRefresh.WeekBossInfo();
        }
    }
}
