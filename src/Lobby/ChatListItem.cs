namespace Lobby
{
    /// <summary>Sticker ids of the chat: "{characterID}{stickerNo}", a 6-digit character id followed by the sticker number.</summary>
    public static class ChatListItem
    {
        private const int CharacterIdLength = 6;

        /// <summary>The sticker's Spine asset (one per character) and its animation; false for an id not in that form.</summary>
        public static bool TryParseStickerId(string stickerId, out string spineKey, out string animName)
        {
            spineKey = null;
            animName = null;
            if (string.IsNullOrEmpty(stickerId) || stickerId.Length <= CharacterIdLength) return false;
            foreach (char c in stickerId)
                if (c < '0' || c > '9') return false;
            spineKey = $"Sticker_{stickerId.Substring(0, CharacterIdLength)}";
            animName = stickerId.Substring(CharacterIdLength);
            return true;
        }

        /// <summary>Addressables key of the sticker's voice line.</summary>
        public static string GetStickerAudioKey(string stickerId, string spineKey, string animName)
        {
            return string.IsNullOrEmpty(stickerId) ? null : $"{spineKey}_{animName}";
        }
    }
}
