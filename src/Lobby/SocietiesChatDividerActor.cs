/*
 * Shows a date divider row in club chat. Bind writes a label for the message's local date, then
 * forces the frame's layout and the row's own layout to rebuild immediately so their sizes match
 * the new text.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>日期分隔節點</summary>
    public class SocietiesChatDividerActor : MonoBehaviour
    {
        [SerializeField] private RectTransform _frame;
        [SerializeField] private Text _txtDivider;
        private static string TxtToday => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8097");
        private static string TxtYesterday => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8098");

        public void Bind(SocietiesChatMessage message)
        {
            if (_txtDivider != null)
                _txtDivider.text = BuildDateText(message);

            if (_frame != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(_frame);
            // The row's own layout is rebuilt even when _frame is not assigned.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)transform);
        }

        private static string BuildDateText(SocietiesChatMessage message)
        {
            // A null message gives an empty label.
            if (message == null) return string.Empty;

            // Dates are compared by day against the device clock. Any other day shows month/day
            // with no padding and no year, so 5 March gives "3/5".
            DateTime day = message.LocalTime.Date;
            DateTime today = DateTime.Now.Date;
            if (day == today)
                return TxtToday;
            if (day == today.AddDays(-1))
                return TxtYesterday;
            return string.Format("{0}/{1}", day.Month, day.Day);
        }
    }
}
