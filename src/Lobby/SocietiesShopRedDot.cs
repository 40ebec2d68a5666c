/*
 * Decides whether the club shop tab shows a red dot by checking whether a currency balance covers
 * any priced, not sold-out row on a given tab. The Seen and RaceSeen flags are static, stay set
 * after MarkSeen or MarkRaceSeen, and are reset only by Clear. The club balance is passed in by
 * the caller. The race balance is read from ItemTool.
 */
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>會員商店 tab 紅點。反映貨幣足以購買的商品。</summary>
    public static class SocietiesShopRedDot
    {
        // 貨幣目標 ID
        private const string CoinTargetID = "0";

        public static bool Seen { get; private set; }
        public static bool RaceSeen { get; private set; }

        public static bool HasDot(long medal)
        {
            if (Seen) return false;
            // Once Seen is set, HasDot is false even if the race tab could still show a dot;
            // HasRaceDot checks only RaceSeen.
            return CanAfford(SocietiesShopTab.Club, medal) || HasRaceDot();
        }

        public static bool HasRaceDot()
        {
            if (RaceSeen) return false;
            // Without an ItemTool instance the race balance is 0, so CanAfford returns false.
            long raceMedal = Singleton<ItemTool>.Inst != null
                ? Singleton<ItemTool>.Inst.GetItem("ClubRaceMedal", CoinTargetID)
                : 0L;
            return CanAfford(SocietiesShopTab.Race, raceMedal);
        }

        public static void MarkSeen() => Seen = true;

        public static void MarkRaceSeen() => RaceSeen = true;

        public static void Clear()
        {
            Seen = false;
            RaceSeen = false;
        }

        private static bool CanAfford(SocietiesShopTab tab, long medal)
        {
            // A balance of zero or less returns before any rows are built.
            if (medal <= 0) return false;

            System.Collections.Generic.List<SocietiesShopItemInfo> serverRows = SocietiesCache.ShopList?.List;
            if (serverRows == null) return false;

            // Builds the same rows as the shop: table rows merged with what Filter returns for 1,
            // followed by what Filter returns for 2. Merge writes table values into the server row
            // objects it keeps.
            System.Collections.Generic.List<SocietiesShopItemInfo> rows = SocietiesShopTableSource.Merge(
                SocietiesShopTableSource.Build(),
                SocietiesShopDefine.Filter(serverRows, 1));
            rows.AddRange(SocietiesShopDefine.Filter(serverRows, 2));

            for (int i = 0; i < rows.Count; i++)
            {
                SocietiesShopItemInfo info = rows[i];
                if (info == null) continue;
                if (SocietiesShopDefine.TabOf(info) != tab) continue;
                // Free or sold-out rows never trigger the dot.
                if (info.Price <= 0 || SocietiesShopDefine.IsSoldOut(info)) continue;
                // With a balance of 50 and prices 80 then 40, the 80 row is skipped and the 40 row
                // returns true.
                if (medal >= info.Price) return true;
            }
            return false;
        }
    }
}
