/*
 * Raises club tip and training-info notifications. Each Trigger writes its arguments into one
 * static instance of its struct and hands that instance to EventMGR.SendNotify, so callers never
 * build the struct themselves.
 */
using UnityEngine;

namespace Lobby
{
    public struct SocietiesTipEvent
    {
        public SocietiesTipEventType Type;
        public RectTransform Target;
        public string Content;
        public string Title;
        public bool FitSmall;

        /// <summary>
        /// This instance is shared by every call. Trigger overwrites all five fields each time, so
        /// no value from an earlier call survives into the next notification.
        /// </summary>
        private static SocietiesTipEvent _event;

        public static void Trigger(SocietiesTipEventType type, RectTransform target = null, string content = "",
            string title = "", bool fitSmall = false)
        {
            _event.Type = type;
            _event.Target = target;
            _event.Content = content;
            _event.Title = title;
            _event.FitSmall = fitSmall;

            Utility.Event.EventMGR.SendNotify(_event);
        }
    }

    public struct SocietiesTrainInfoEvent
    {
        public SocietiesTrainInfoEventType Type;

        private static SocietiesTrainInfoEvent _event;

        public static void Trigger(SocietiesTrainInfoEventType type)
        {
            _event.Type = type;
            Utility.Event.EventMGR.SendNotify(_event);
        }
    }
}
