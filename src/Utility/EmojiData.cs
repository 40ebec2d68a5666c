/*
 * Serializable data record holding three string fields for an emoji item.
 */
using System;

namespace Utility
{
    [Serializable]
    public class EmojiData
    {
        public string ItemName;
        public string PrizeType;
        public string TargetID;
    }
}
