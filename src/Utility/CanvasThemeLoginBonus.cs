/*
 * Shows one season event's daily login rewards. Open routes through OpenPage with the event id,
 * and Render fills the header from the event row and adds its missions in day order.
 * HasClaimableToday loads the event's state and reports ThemeSeasonPlatform.HasClaimable's
 * verdict.
 */
#region

using System;

#endregion

namespace Utility
{
    /// <summary>
    /// 主題季每日登入禮：直接讀活動任務，依天數排列。
    /// 樣板見 Cav_ThemeLoginBonus.prefab。
    /// </summary>
    public class CanvasThemeLoginBonus : ThemeSeasonPageBase
    {
        public const string ADDRESS = "Cav_ThemeLoginBonus.prefab";

        private static string TXT_INFO
            => ThemeSeasonEvents.Msg(41457, "活動期間每天登入領一格，當天沒領就錯過");

        public static void Open(int eventId, Action onClose = null)
        {
            OpenPage<CanvasThemeLoginBonus>(ADDRESS, eventId, onClose);
        }

        /// <summary>
        /// 進大廳時用來判斷今天要不要跳登入禮浮窗（狀態判斷在 ThemeSeasonPlatform）。
        /// </summary>
        public static void HasClaimableToday(int eventId, Action<bool> callback)
        {
            // The result arrives asynchronously through Load's reply; with a null callback it is
            // dropped.
            ThemeSeasonEvents.Service.Load(eventId, reply =>
                callback?.Invoke(ThemeSeasonPlatform.HasClaimable(eventId, reply)));
        }

        protected override void Render()
        {
            var row = SeasonEventTable.Inst.FindByID(EventId);
            SetHeader(ThemeSeasonEvents.EventName(row), TXT_INFO, string.Empty);

            var missions = SeasonMissionTable.Inst.GetByEvent(EventId);
            // Sorts in place by DAY_INDEX ascending, so day 1 is added before day 3 whatever the
            // table order.
            missions.Sort((a, b) => a.DAY_INDEX.CompareTo(b.DAY_INDEX));
            foreach (var mission in missions)
                AddMission(mission);
        }
    }
}
