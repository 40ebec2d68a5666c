/*
 * Event payloads for the club race group defeat and result-data screens. Each Trigger fills one
 * static instance kept per type and sends it through EventMGR to the subscribers of that type.
 */
using UnityEngine;
using System.Collections.Generic;
using Spine;
using Spine.Unity;
using Utility;
using Utility.Event;

namespace QUAMEDOR
{



    public struct ClubRaceGroupDefeatEvent
    {
        public ClubRaceGroupDefeatEventType Type;
        public Player PlayerResult;
        /// <summary>
        /// Trigger never sets this field, so it keeps whatever value the static instance already
        /// holds.
        /// </summary>
        public List<ResultAward> Awards;

        /// <summary>
        /// Shared across calls; every Trigger overwrites Type and PlayerResult on it before
        /// sending.
        /// </summary>
        static ClubRaceGroupDefeatEvent _event;
        public static void Trigger(ClubRaceGroupDefeatEventType type, Player playerResult = null)
        {
            _event.Type = type;
            _event.PlayerResult = playerResult;
            EventMGR.SendNotify<ClubRaceGroupDefeatEvent>(_event);
        }
    }

    public struct ClubRaceGroupResultDataEvent
    {
        public ClubRaceGroupResultDataEventType Type;
        public List<Player> Players;

        static ClubRaceGroupResultDataEvent _event;
        /// <summary>
        /// players defaults to null, as when the victory screen asks to show the result data.
        /// </summary>
        public static void Trigger(ClubRaceGroupResultDataEventType type, List<Player> players = null)
        {
            _event.Type = type;
            _event.Players = players;
            EventMGR.SendNotify<ClubRaceGroupResultDataEvent>(_event);
        }
    }
}
