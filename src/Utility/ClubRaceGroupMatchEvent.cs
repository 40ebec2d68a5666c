/*
 * Sends room group match notifications. Trigger writes its arguments into one static event value
 * and passes it to EventMGR.SendNotify; omitted arguments become null or false.
 */
using Newtonsoft.Json;
using QUAMEDOR;
using System;

namespace Utility
{
    // 房間玩家游戲事件對象
    public struct ClubRaceGroupMatchEvent
    {
        public ClubRaceGroupMatchEventType Type;
        public RoomGroupMatch RoomGroupMatch;
        public UserReadyGroup UserReadyGroup;
        public TableAnimation TableAnimation;
        public bool Robot;

        /// <summary>
        /// Shared across calls; Trigger reassigns every field, so no value from an earlier call
        /// remains.
        /// </summary>
        private static ClubRaceGroupMatchEvent _event;

        public static void Trigger(ClubRaceGroupMatchEventType type, RoomGroupMatch roomGroupMatch = null, UserReadyGroup userReadyGroup = null, TableAnimation tableAnimation = null, bool robot = false)
        {
            _event.Type = type;
            _event.RoomGroupMatch = roomGroupMatch;
            _event.UserReadyGroup = userReadyGroup;
            _event.TableAnimation = tableAnimation;
            _event.Robot = robot;
            Event.EventMGR.SendNotify(_event);
        }
    }
}
