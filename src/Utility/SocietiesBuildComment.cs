/*
 * Handles club building responses: exchange slot upgrade, plan list, plan settlement, plan history
 * and plan upgrade. Each handler parses its packet, drops a null one and lets ShowIfError report
 * errors. On error, both upgrade handlers raise UpLvFailed, the settlement handler refetches the
 * plan list, and the others simply stop. On success each raises a SocietiesBuildEvent with its
 * packet in the argument position for that event type. Only the plan list is also cached and
 * refreshes the lobby red dot.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Lobby;

namespace Utility
{
    /// <summary>
    /// 兌換槽升級回傳 — 廣播 SetExchangeSlotUpLv（Payload = SocietiesExchangeSlotUpLvInfo）。
    /// 失敗回 UpLvFailed 解詳情鎖，錯誤訊息由 ShowIfError 顯示。
    /// </summary>
    public class SocietiesExchangeSlotUpLvComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesExchangeSlotUpLvInfo m_packet = JsonUtility.FromJson<SocietiesExchangeSlotUpLvInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString))
            {
                // UpLvFailed carries no payload and is raised for every error code.
                SocietiesBuildEvent.Trigger(SocietiesBuildEventType.UpLvFailed, null, null, null, null, null);
                return;
            }

            // Each build event type takes its packet in a different argument position; here it is
            // the fifth.
            SocietiesBuildEvent.Trigger(SocietiesBuildEventType.SetExchangeSlotUpLv, null, null, null, null, m_packet);
        }
    }

    /// <summary>
    /// 炒股類型資訊回傳 — 寫入 SocietiesCache，
    /// 廣播 SetPlanList（Payload = SocietiesPlanListInfo 全表）。
    /// </summary>
    public class SocietiesPlanListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesPlanListInfo m_packet = JsonUtility.FromJson<SocietiesPlanListInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString, true, m_packet.s))
            {
                return;
            }

            // A missing List becomes empty before caching, so this path never stores a null plan
            // list.
            if (m_packet.List == null)
            {
                m_packet.List = new System.Collections.Generic.List<SocietiesPlanInfo>();
            }

            SocietiesCache.SetPlanList(m_packet);
            // The event is raised before the red dot refresh here, so listeners run first.
            SocietiesBuildEvent.Trigger(SocietiesBuildEventType.SetPlanList, null, m_packet);
            SocietiesRoom.RefreshLobbyRedDot();
        }
    }

    /// <summary>
    /// 炒股結算回傳 — 結算結果直接廣播（不寫快取）。
    /// 失敗時錯誤訊息已由 ShowIfError 顯示，並重撈炒股類型資訊。
    /// </summary>
    public class SocietiesPlanBuyComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesPlanBuyInfo m_packet = JsonUtility.FromJson<SocietiesPlanBuyInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString))
            {
                // Only the error path refetches; on success the settlement result goes straight to
                // listeners.
                SocietiesRefresh.PlanList();
                return;
            }

            SocietiesBuildEvent.Trigger(SocietiesBuildEventType.SetPlanBuy, null, null, m_packet);
        }
    }

    /// <summary>
    /// 炒股歷史回傳 — 結果直接廣播（不寫快取）。
    /// </summary>
    public class SocietiesPlanRecordComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesPlanRecordInfo m_packet = JsonUtility.FromJson<SocietiesPlanRecordInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString, true, m_packet.s))
            {
                return;
            }

            // Records is replaced with an empty list when missing, so listeners get an empty
            // history rather than null.
            if (m_packet.Records == null)
            {
                m_packet.Records = new System.Collections.Generic.List<SocietiesPlanRecord>();
            }

            SocietiesBuildEvent.Trigger(SocietiesBuildEventType.SetPlanRecord, null, null, null, null, null, m_packet);
        }
    }

    /// <summary>
    /// 炒股類型升級回傳 — 廣播 SetPlanUpLv。
    /// 失敗時 UpLvFailed 解詳情鎖（錯誤訊息由 ShowIfError 顯示）。
    /// </summary>
    public class SocietiesPlanUpLvComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesPlanUpLvInfo m_packet = JsonUtility.FromJson<SocietiesPlanUpLvInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString))
            {
                SocietiesBuildEvent.Trigger(SocietiesBuildEventType.UpLvFailed, null, null, null, null, null);
                return;
            }

            SocietiesBuildEvent.Trigger(SocietiesBuildEventType.SetPlanUpLv, null, null, null, m_packet);
        }
    }
}
