/*
 * Pairs a stage number parsed from a store row's ITEM_TARGET with the product it came from.
 */
using Lobby;

namespace Utility
{
    public class CharacterGiftStageInfo
    {
        public int                  Stage;
        public BeginnerGiftProductInfo ProductInfo;

        public CharacterGiftStageInfo(int stage, BeginnerGiftProductInfo productInfo)
        {
            Stage       = stage;
            ProductInfo = productInfo;
        }
    }
}
