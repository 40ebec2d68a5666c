/*
 * Controls the bottom strip of the match screen and its cancel button image. InitializeUI must run
 * before any movement call, since it sets the Character whose CharacterMovement modules are
 * filtered by CharacterModuleID: module 0 carries the strip in and out, and module 1 is the
 * button's own move-out. After RegisterEvent subscribes it, match events swap the cancel sprite
 * between its on and off states.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class FightMatchCharacterBottomLayer : MonoBehaviour, Event.IEventListener<FightMatchCharacterEvent>
    {
#pragma warning disable 0649

        private Character character;

        [SerializeField]
        private Image img_Cancel;

        [SerializeField]
        private Sprite sprite_on;

        [SerializeField]
        private Sprite sprite_off;

#pragma warning restore 0649

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            // Opening the screen shows sprite_on, and a matched opponent ID switches to
            // sprite_off. Any other event type leaves the sprite as it is.
            if (events.Type == FightMatchCharacterEventType.OpenFightMatchCharacter)
            {
                // The serialized image may be left unassigned, in which case the swap is skipped
                // instead of throwing.
                if (img_Cancel != null)
                {
                    img_Cancel.sprite = sprite_on;
                }
            }
            else if (events.Type == FightMatchCharacterEventType.OnMatchCharacterID)
            {
                if (img_Cancel != null)
                {
                    img_Cancel.sprite = sprite_off;
                }
            }
        }

        public void InitializeUI()
        {
            character = GetComponent<Character>();
            character.Initialization();
        }

        public void ButtonMoveOut()
        {
            foreach (CharacterMovement item in character.FindModules<CharacterMovement>())
            {
                // Only module 1 runs its forward movement here; module 0 belongs to MoveIn and
                // MoveOut.
                if (item.CharacterModuleID == 1)
                    item.DoMovement(null);
            }
        }

        public void MoveIn()
        {
            foreach (CharacterMovement item in character.FindModules<CharacterMovement>())
            {
                if (item.CharacterModuleID == 0)
                    item.DoMovement(null);
            }
        }

        public void MoveOut()
        {
            foreach (CharacterMovement item in character.FindModules<CharacterMovement>())
            {
                if (item.CharacterModuleID == 0)
                    item.DoOutMovement(null);
            }
        }
        /// <summary>
        /// Every module is reset regardless of its ID, including the button module that
        /// ButtonMoveOut moved.
        /// </summary>
        public void Reset()
        {
            foreach (CharacterMovement item in character.FindModules<CharacterMovement>())
            {
                item.ResetModule();
            }
        }

        public void RegisterEvent()
        {
            Event.EventMGR.Subscribe(this);
        }

        public void UnregisterEvent()
        {
            Event.EventMGR.UnSubscribe(this);
        }
    }
}
