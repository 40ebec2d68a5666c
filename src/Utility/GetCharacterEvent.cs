/*
 * Carries new-character notifications, either a single ID or a list, with a tutorial flag. Trigger
 * fills one shared static instance and sends it through EventMGR.
 */
#region

using System.Collections.Generic;
using Utility.Event;

#endregion

namespace Utility
{
    public struct GetCharacterEvent
    {
        public GetCharacterEventType Type;
        public int CharacterID;

        /// <summary>
        ///     List of IDs of new characters, only a single character if null
        /// </summary>
        public List<int> CharacterIDs;

        public bool IsTutorial;

        private static GetCharacterEvent _event;

        /// <summary>
        /// Every field is overwritten on each call, so arguments that are left out become 0, null
        /// or false and no values carry over from an earlier trigger.
        /// </summary>
        public static void Trigger(GetCharacterEventType type, int characterID = 0, List<int> characterIDs = null, bool isTutorial = false)
        {
            _event.Type = type;
            _event.CharacterID = characterID;
            _event.IsTutorial = isTutorial;
            _event.CharacterIDs = characterIDs;
            EventMGR.SendNotify(_event);
        }
    }
}
