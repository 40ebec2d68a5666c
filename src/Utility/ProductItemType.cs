namespace Utility
{
    //--------------------------------
    // 結帳行為
    public class ProductItemType
    {
        //--------------------------------
        // 折價商品
        public const int DiscountCommodity = 0;
        //--------------------------------
        // 時裝
        public const int Skin = 1;
        //--------------------------------
        // 購買資源類
        public const int Resources = 2;
        //--------------------------------
        // 金幣換夢幣
        public const int MoneyBuyGammaCoin = 3;
        //--------------------------------
        // 夢幣換金幣
        public const int GammaCoinBuyGoldCoin = 4;
    }
}
