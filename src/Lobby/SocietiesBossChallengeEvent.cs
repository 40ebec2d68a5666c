/*
 * Carries the challenge flow's data: setup, battle and result. Trigger writes every field of one
 * static instance and sends it through EventMGR.SendNotify. Every field is overwritten on each
 * call, so an argument left out is reset to its default rather than keeping the previous event's
 * value. Listeners tell the stages apart by Type and read only the fields that stage fills.
 */
using Utility.Event;
using System.Collections.Generic;

namespace Lobby
{

    /// <summary>
    /// 迷宮城「挑戰」域事件：開打前置 / 戰鬥 / 結算資料一律經此事件傳遞
    /// </summary>
    public struct SocietiesBossChallengeEvent
    {
        public SocietiesBossChallengeEventType Type;
        public SocietiesMyInfo MyInfo;
        public SocietiesDailyBossInfo Daily;
        public int Difficulty;
        public SocietiesBossMode Mode;
        public SocietiesWeekBossInfo Week;
        /// <summary>
        /// Zero unless the caller passes the diamond cost that was confirmed.
        /// </summary>
        public long ConfirmedDiamondCost;           // 確認時的鑽石成本
        public SocietiesWeekBossStartInfo WeekStart;
        public List<SocietiesBossWave> Waves;
        public SocietiesDayBossRoomInfo DayBossRoom;
        public SocietiesWeekBossRoomInfo WeekBossRoom;

        /// <summary>
        /// One shared instance is reused by every Trigger call.
        /// </summary>
        private static SocietiesBossChallengeEvent _event;

        public static void Trigger(SocietiesBossChallengeEventType type, SocietiesMyInfo myInfo = null,
            SocietiesDailyBossInfo daily = null, int difficulty = 0, SocietiesBossMode mode = SocietiesBossMode.Daily,
            SocietiesWeekBossInfo week = null, SocietiesWeekBossStartInfo weekStart = null,
            List<SocietiesBossWave> waves = null, SocietiesDayBossRoomInfo dayBossRoom = null,
            SocietiesWeekBossRoomInfo weekBossRoom = null, long confirmedDiamondCost = 0)
        {
            _event.Type = type;
            _event.MyInfo = myInfo;
            _event.Daily = daily;
            _event.Difficulty = difficulty;
            _event.Mode = mode;
            _event.Week = week;
            _event.WeekStart = weekStart;
            _event.Waves = waves;
            _event.DayBossRoom = dayBossRoom;
            _event.WeekBossRoom = weekBossRoom;
            _event.ConfirmedDiamondCost = confirmedDiamondCost;
            // Sent only after all fields are set, so listeners never see a mix of old and new
            // values.
            EventMGR.SendNotify(_event);
        }
    }
}
