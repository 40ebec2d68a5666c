/*
 * Keeps a sleep flag for one side. StartSleep raises a Sleep event for the target. ResetSleep
 * sends a forced Idle event only when sleep was started, so repeated resets send Idle once.
 */
using UnityEngine;

namespace Utility
{
    public class StatuSleepActor : MonoBehaviour
    {
        [SerializeField]
        private string _target = "";
        
        public string Target
        {
            get => _target;
            set => _target = value;
        }

        private bool _isSleep = false;

        public void StartSleep()
        {
            _isSleep = true;
            CharacterSkillEvent.Trigger(CharacterSkillEventType.Sleep, target: _target);
        }

        public void ResetSleep()
        {
            if (_isSleep)
            {
                _isSleep = false;
                CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, target: _target, isForce: true);
            }
        }
    }
}
