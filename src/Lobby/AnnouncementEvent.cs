/*
 * Raises announcement notifications: Trigger writes the type and optional list into one shared
 * static instance and hands it to EventMGR.SendNotify, so each call overwrites the previous
 * values.
 */
using System;
using System.Collections.Generic;
using Utility.Event;

namespace Lobby
{
    public struct AnnouncementEvent
    {
        public AnnouncementEventType Type;
        public List<AnnouncementInfo> AnnouncementList;
        private static AnnouncementEvent _event;

        public static void Trigger(AnnouncementEventType type, List<AnnouncementInfo> announcementList = null)
        {
            _event.Type = type;
            _event.AnnouncementList = announcementList;
            EventMGR.SendNotify(_event);
        }
    }
}
