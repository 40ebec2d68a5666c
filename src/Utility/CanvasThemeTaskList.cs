/*
 * Shows every mission of one season event on a shared page. Open hands the event id to the base
 * page opener, and Render sets the header from the event's name and description, then adds one
 * entry per mission that the mission table returns for the event.
 */
using System;
using Utility.Localization;
using Utility.Singleton;
using static Utility.ThemeMiniGameDefine;

namespace Utility
{
    /// <summary>
    /// 主題任務列表：本期活動的全部任務
    /// </summary>
    public class CanvasThemeTaskList : ThemeSeasonPageBase
    {
        public const string ADDRESS = "Cav_ThemeTaskList.prefab";

        private static string TXT_INFO_DEFAULT => ThemeSeasonEvents.Msg(41310, "完成任務領取獎勵");

        public static void Open(int eventId, Action onClose = null)
        {
            OpenPage<CanvasThemeTaskList>(ADDRESS, eventId, onClose);
        }

        protected override void Render()
        {
            var eventRow = Singleton<SeasonEventTable>.Inst.FindByID(EventId);
            SetHeader(ThemeSeasonEvents.EventName(eventRow), EventDesc(eventRow), "");

            foreach (var mission in Singleton<SeasonMissionTable>.Inst.GetByEvent(EventId, false))
                AddMission(mission);
        }

        private static string EventDesc(SeasonEventClass row)
        {
            if (row != null && row.DESC_ID > 0)
            {
                // DESC_ID is used as a numeric string key. A missing row, a DESC_ID of zero or
                // below, or empty localized text falls back to the default info text.
                var text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(row.DESC_ID.ToString());
                if (!string.IsNullOrEmpty(text)) return text;
            }
            return TXT_INFO_DEFAULT;
        }
    }
}
