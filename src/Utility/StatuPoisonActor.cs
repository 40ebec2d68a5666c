/*
 * Keeps a poison flag for one side. StartPoison raises a Poison event for the serialized target.
 * ResetPoison only clears the flag and sends no event.
 */
using UnityEngine;

namespace Utility
{
    public class StatuPoisonActor : MonoBehaviour
    {
        [SerializeField]
        private string _target = "";
        
        public string Target
        {
            get => _target;
            set => _target = value;
        }

        private bool _isPoison = false;

        public void StartPoison()
        {
            _isPoison = true;
            CharacterSkillEvent.Trigger(CharacterSkillEventType.Poison, target: _target);
        }

        public void ResetPoison()
        {
            if (_isPoison)
            {
                _isPoison = false;
            }
        }
    }
}
