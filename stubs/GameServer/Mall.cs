using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>The mall rooms: the store's products from the Stores table and the account's wallet.</summary>
    public partial class GameSocket
    {
        private int _orderCount;

        /// <summary>Entering a mall room (s = mallStore / mallGacha) pushes that room's information after the ack.</summary>
        private void MallRoomObs(JsonObject r)
        {
            if (Str(r, "s") == "mallStore")
                _pushes.Add(StoreInformation());
        }

        private JsonObject StoreInformation()
        {
            Account a = _account;
            var lists = new JsonObject
            {
                ["GammaCoinProducts"] = new JsonArray(),
                ["GoldCoinProducts"] = new JsonArray(),
                ["MoneyProducts"] = new JsonArray(),
                ["SkinTicketProducts"] = new JsonArray(),
            };
            foreach (JsonObject s in _state.Spec.Settings("Stores").Where(s => (string)s["PURCHASE_LOCATION"] == "Store"))
            {
                string unit = (string)s["PRICE_UNIT"] ?? "";
                string list = unit == "真錢" ? "MoneyProducts" : unit == "鑽石" ? "GammaCoinProducts" : unit == "金幣" ? "GoldCoinProducts" : "SkinTicketProducts";
                ((JsonArray)lists[list]).Add(Product(s));
            }
            var player = new JsonObject
            {
                ["Account"] = a.Name,
                ["GammaCoin"] = a.GammaCoin,
                ["GammaCoinFree"] = a.GammaFree,
                ["GoldCoin"] = a.GoldCoin,
                ["DailyRandomSkills"] = new JsonArray(),
            };
            foreach (var list in lists.ToArray())
            {
                lists.Remove(list.Key);
                player[list.Key] = list.Value;
            }
            JsonObject push = Reply("storeuser", "information", "");
            push["Players"] = new JsonArray(player);
            push["RoundID"] = 0;
            return push;
        }

        private static JsonObject Product(JsonObject s) => new JsonObject
        {
            ["StoreID"] = (int?)s["STORE_ID"] ?? 0,
            ["ItemTarget"] = (string)s["ITEM_TARGET"] ?? "",
            ["ItemType"] = (string)s["ITEM_TYPE"] ?? "",
            ["ItemSort"] = (int?)s["ITEM_SORT"] ?? 0,
            ["PriceUnit"] = (string)s["PRICE_UNIT"] ?? "",
            ["ItemPrice"] = (int?)s["ITEM_PRICE"] ?? 0,
            ["ItemPriceShow"] = (int?)s["ITEM_PRICE_SHOW"] ?? 0,
            ["PrizeID"] = (int?)s["PRIZE_ID"] ?? 0,
            ["ItemName"] = (string)s["ITEM_NAME"] ?? "",
            ["ItemAmount"] = 1,
            ["AndroidProductCode"] = (string)s["ANDROID_PRODUCT_CODE"] ?? "",
            ["IosProductDev"] = (string)s["IOS_PRODUCT_DEV"] ?? "",
            ["IosProductQa"] = (string)s["IOS_PRODUCT_QA"] ?? "",
            ["IosProductPrd"] = (string)s["IOS_PRODUCT_PRD"] ?? "",
            ["Picture"] = (string)s["PICTURE"] ?? "",
            ["Mark"] = "",
            ["ResetTimeType"] = "",
            ["PurchaseCondition"] = "",
        };

        /// <summary>A product is chosen: real-money products get an order id for the platform's purchase.</summary>
        private void StoreuserSelect(JsonObject q, JsonObject r)
        {
            int id = Int(q, "StoreID") ?? 0;
            JsonObject s = _state.Spec.Settings("Stores").FirstOrDefault(x => (int?)x["STORE_ID"] == id);
            r["StoreID"] = id;
            r["Amount"] = Int(q, "Amount") ?? 1;
            r["ResetTime"] = 0;
            r["CompensateObjs"] = new JsonArray();
            if (s == null)
            {
                r["e"] = 412211;
                r["ErrString"] = "no such product";
                r["IsOk"] = false;
                return;
            }
            r["IsOk"] = true;
            r["OrderId"] = (string)s["PRICE_UNIT"] == "真錢" ? $"{_account.ID}-{++_orderCount}" : "";
        }
    }
}
