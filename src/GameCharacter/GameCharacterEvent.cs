/*
 * Carries character-related notifications: Trigger copies its arguments into one static event
 * value and sends it through EventMGR.SendNotify. Each of the ten public fields is assigned on
 * every call, so no value from an earlier trigger carries over. Arguments left out take their
 * defaults, such as UserAttack for the type and Basic for the power type.
 */
using System.Collections.Generic;
using QUAMEDOR;
using Spine;
using Spine.Unity;
using Utility;
using Utility.Event;

namespace GameCharacter
{
    public struct GameCharacterEvent
    {
        public GameCharacterEventType Type;
        public bool IsPowerChange;
        public EnergyBarPowerType PowerType;
        public List<long> TotalTimeArgs;
        public bool IsSleep;
        public bool IsFaint;
        public string Target;
        public int SkillID;
        public SkeletonDataAsset DataAsset;
        public SoundListSO SoundList;

        /// <summary>
        /// Reused by every Trigger call rather than built anew.
        /// </summary>
        private static GameCharacterEvent _event;
        
        public static void Trigger(GameCharacterEventType type = GameCharacterEventType.UserAttack,
                                   bool isPowerChange = false,
                                   EnergyBarPowerType powerType = EnergyBarPowerType.Basic,
                                   List<long> totalTimeArgs = null, bool isSleep =false,bool isFaint =false,string target = null,
                                   int skillID =0, SkeletonDataAsset dataAsset = null, SoundListSO soundList = null)
        {
            _event.Type = type;
            _event.IsPowerChange = isPowerChange;
            _event.PowerType = powerType;
            _event.TotalTimeArgs = totalTimeArgs;
            _event.IsFaint = isFaint;
            _event.IsSleep = isSleep;
            _event.Target = target;
            _event.SkillID = skillID;
            _event.DataAsset = dataAsset;
            _event.SoundList = soundList;


            EventMGR.SendNotify(_event);
        }
    }
}
