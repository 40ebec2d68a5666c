/*
 * Defines the event that carries match screen state through Event.EventMGR. Trigger writes its
 * arguments into one shared static instance and sends it, so any field not passed is reset to its
 * parameter default. SelectSkillIDs holds the caller's list by reference, so later changes to that
 * list are visible through the field.
 */
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// 決鬥對戰介面動畫狀態事件
    /// </summary>
    public struct FightMatchCharacterEvent
    {
        /// <summary>
        /// 戰鬥動畫事件類型
        /// </summary>
        public FightMatchCharacterEventType Type;
        /// <summary>
        /// 對戰角色ID
        /// </summary>
        public int MatchCharacterID;

        /// <summary>
        /// 是否為重新開始
        /// </summary>
        public bool Again;

        /// <summary>
        /// 戰績相關
        /// </summary>
        public bool Record;
        /// <summary>
        /// 是否AI
        /// </summary>
        public bool Robot;
        /// <summary>
        /// 選中的卡片中的組別
        /// </summary>
        public int SelectGroupIndex;
        /// <summary>
        /// 是否為靜音
        /// </summary>
        public bool IsMute;

        /// <summary>
        /// Progress, SelectSkillIDs and IsSetOpponent default to 0, null and false when Trigger is
        /// called without them.
        /// </summary>
        public float Progress;

        public List<int> SelectSkillIDs;
        public bool IsSetOpponent;
        /// <summary>
        /// Every Trigger call reuses this instance, and all of its fields are overwritten each
        /// time, so no value carries over from the previous event.
        /// </summary>
        private static FightMatchCharacterEvent _event;

        public static void Trigger(FightMatchCharacterEventType type, int matchCharacterID = 0, bool again = false, bool record = false, bool robot = false, int selectGroupIndex = 0, bool isMute = false, float progress = 0f, List<int> selectSkillIDs = null, bool isSetOpponent = false)
        {
            _event.Type = type;
            _event.MatchCharacterID = matchCharacterID;
            _event.Again = again;
            _event.Record = record;
            _event.Robot = robot;
            _event.SelectGroupIndex = selectGroupIndex;
            _event.IsMute = isMute;
            _event.Progress = progress;
            _event.SelectSkillIDs = selectSkillIDs;
            _event.IsSetOpponent = isSetOpponent;
            Event.EventMGR.SendNotify(_event);
        }
    }
}
