/*
 * Keeps a burning flag for one side. StartBurning sets the flag and raises a Burning event for the
 * serialized target. ResetBurning only clears the flag and sends no event.
 */
using UnityEngine;

namespace Utility
{
    public class StatuBurningActor : MonoBehaviour
    {
        [SerializeField]
        private string _target = "";
        
        /// <summary>
        /// The value sent as the event target; it can be set in the inspector or through this
        /// property.
        /// </summary>
        public string Target
        {
            get => _target;
            set => _target = value;
        }

        private bool _isBurning = false;

        public void StartBurning()
        {
            _isBurning = true;
            CharacterSkillEvent.Trigger(CharacterSkillEventType.Burning, target: _target);
        }

        public void ResetBurning()
        {
            if (_isBurning)
            {
                _isBurning = false;
            }
        }
    }
}
