/*
 * Carries an emoji event through EventMGR, reusing one static instance whose fields Trigger
 * overwrites before each send.
 */
using Utility.Event;

namespace Utility
{
    public struct EmojiEvent
    {
        public EmojiEventType Type;
        public TableEmojiInfo TableEmojiInfo;

        private static EmojiEvent _event;

        /// <summary>
        /// TableEmojiInfo defaults to null, which suits ClearAll; CanvasEmoji reads its Players
        /// only for ShowEmoji.
        /// </summary>
        public static void Trigger(EmojiEventType type, TableEmojiInfo tableEmojiInfo = null)
        {
            _event.Type = type;
            _event.TableEmojiInfo = tableEmojiInfo;
            EventMGR.SendNotify(_event);
        }
    }
}
