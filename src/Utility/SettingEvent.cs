using UnityEngine;
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// Setting-related event structure.
    /// 设置相关事件结构。
    /// </summary>
    public struct SettingEvent
    {
        /// <summary>
        /// 打开界面事件类型 / Open page event type.
        /// </summary>
        public SettingEventType Type;

        /// <summary>
        /// 复用事件实例 / Reusable event instance.
        /// </summary>
        private static SettingEvent _event;

        /// <summary>
        /// 派发设置事件 / Dispatch a setting event.
        /// </summary>
		public static void Trigger(SettingEventType type)
        {
            // Reuses one static struct and overwrites only Type, so each trigger carries just the
            // latest type.
            _event.Type = type;
            EventMGR.SendNotify<SettingEvent>(_event);
        }
    }
}
