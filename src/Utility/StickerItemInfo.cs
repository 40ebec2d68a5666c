/*
 * Plain data holder for a sticker's name, prize type, target ID and icon key.
 */
namespace Utility
{
    public class StickerItemInfo
    {
        public string ItemName;
        public string PrizeType;
        public string TargetID;
        public string IconKey;
    }
}
