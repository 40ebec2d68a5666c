/*
 * Keeps a faint flag for one side. StartFaint raises a Daze event for the target. ResetFaint sends
 * a forced Idle event only when a faint was started, so repeated resets send Idle once.
 */
using UnityEngine;

namespace Utility
{
    public class StatuFaintActor : MonoBehaviour
    {
        [SerializeField]
        private string _target = "";
        
        public string Target
        {
            get => _target;
            set => _target = value;
        }

        private bool _isFaint = false;

        public void StartFaint()
        {
            _isFaint = true;
            CharacterSkillEvent.Trigger(CharacterSkillEventType.Daze, target: _target);
        }

        public void ResetFaint()
        {
            if (_isFaint)
            {
                _isFaint = false;
                // The Idle event is sent with isForce set to true.
                CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, target: _target, isForce: true);
            }
        }
    }
}
