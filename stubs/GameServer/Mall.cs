// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>The mall rooms: the store's products from the Stores table and the account's wallet.</summary>
    public partial class GameSocket
    {
        private int _orderCount;
        /// <summary>The Stores row chosen by the last select, until its checkout.</summary>
        private JsonObject _selected;

        /// <summary>Entering a mall room (s = mallStore / mallGacha) pushes that room's information after the ack.</summary>
        private void MallRoomObs(JsonObject r)
        {
            if (Str(r, "s") == "mallStore")
                _pushes.Add(StoreInformation());
            else if (Str(r, "s") == "mallGacha")
                _pushes.Add(GachaInformation());
        }

        /// <summary>The general pool, of the characters that are not given to every new player, and the account's tickets.</summary>
        private JsonObject GachaInformation()
        {
            long now = Program.NowMs();
            var characters = _state.Spec.Settings("Characters").Select(c => (int?)c["CHARACTERS_ID"] ?? 0)
                .Where(id => id != 0 && _account.Characters.All(o => o.CharacterID != id)).Select(id => (JsonNode)id).ToArray();
            var pool = new JsonObject
            {
                ["ID"] = 1,
                ["PoolType"] = "常駐池",
                ["CharacterIDs"] = new JsonArray(characters),
                ["OneSpinCost"] = GachaOneSpinCost,
                ["TenSpinCost"] = GachaOneSpinCost * 10,
                ["StartTime"] = now - DayMs,
                ["EndTime"] = now + 30 * DayMs,
                ["IsCanSpin"] = true,
            };
            var player = new JsonObject
            {
                ["Account"] = _account.Name,
                ["GachaExchangeToken"] = Amount("SkillEther", "0"),
                ["EventTicket"] = Amount("EventTicket", "0"),
                ["GeneralTicket"] = Amount("GeneralTicket", "0"),
                ["Pools"] = new JsonArray(pool),
                ["UserData"] = new JsonArray(),
            };
            JsonObject push = Reply("gachapooluser", "information", "");
            push["MaximumQuantity"] = 10;
            push["Player"] = new JsonArray(player);
            return push;
        }

        private const int GachaOneSpinCost = 10;
        private const int GachaEtherPerDraw = 10;
        private static readonly System.Random Draws = new System.Random();

        /// <summary>
        /// Draws from the general pool: the tickets asked for, the rest in GammaCoin. Each draw gives, one time in
        /// three, a character of the pool the account lacks (its first skin comes with it), else skill ether.
        /// </summary>
        private void GachaSpin(JsonObject q, JsonObject r)
        {
            Account a = _account;
            long count = Int(q, "SpinCount") ?? 1, tickets = Int(q, "TicketUse") ?? 0, coins = Int(q, "CoinUse") ?? 0;
            long held = Amount("GeneralTicket", "0");
            if (count < 1 || tickets > held || tickets > count || coins != (count - tickets) * GachaOneSpinCost || coins > a.GammaCoin + a.GammaFree)
            {
                r["e"] = 410207;
                r["ErrString"] = "balance not enough";
                return;
            }
            a.Items["GeneralTicket|0"] = held - tickets;
            long fromFree = System.Math.Min(a.GammaFree, coins);
            a.GammaFree -= fromFree;
            a.GammaCoin -= coins - fromFree;
            var awards = new JsonArray();
            for (int i = 0; i < count; i++)
            {
                var lacking = _state.Spec.Settings("Characters")
                    .Where(c => a.Characters.All(o => o.CharacterID != ((int?)c["CHARACTERS_ID"] ?? 0))).ToList();
                JsonObject award;
                if (lacking.Count > 0 && Draws.Next(3) == 0)
                {
                    int id = GiveCharacter(lacking[Draws.Next(lacking.Count)]);
                    award = new JsonObject { ["PrizeType"] = "CharacterID", ["TargetID"] = id, ["Count"] = 1, ["After"] = 1, ["IsNew"] = true };
                }
                else
                {
                    long ether = Amount("SkillEther", "0") + GachaEtherPerDraw;
                    a.Items["SkillEther|0"] = ether;
                    award = new JsonObject { ["PrizeType"] = "SkillEther", ["TargetID"] = 0, ["Count"] = GachaEtherPerDraw, ["After"] = ether, ["IsNew"] = false };
                }
                awards.Add(new JsonArray(award));
                RecordDraw(award);
            }
            r["SpinCount"] = count;
            r["SpinAwards"] = awards;
            r["SpinResult"] = new JsonArray(
                new JsonObject { ["PrizeType"] = "GeneralTicket", ["TargetID"] = 0, ["After"] = Amount("GeneralTicket", "0") },
                new JsonObject { ["PrizeType"] = "GammaCoin", ["TargetID"] = 1, ["After"] = a.GammaCoin },
                new JsonObject { ["PrizeType"] = "GammaCoin", ["TargetID"] = 2, ["After"] = a.GammaFree });
            var pool = (JsonObject)GachaInformation()["Player"][0]["Pools"][0];
            r["PoolsUpdate"] = new JsonArray(new JsonObject { ["ID"] = 1, ["CharacterIDs"] = pool["CharacterIDs"].DeepClone() });
        }

        /// <summary>Gives the account a Characters row's character, with its first skin, unless it holds it; its id.</summary>
        private int GiveCharacter(JsonObject c)
        {
            int id = (int?)c["CHARACTERS_ID"] ?? 0;
            int skin = (c["CHARACTERS_SKINS"] as JsonArray)?.Select(x => (int?)x ?? 0).FirstOrDefault() ?? 0;
            if (_account.Characters.All(o => o.CharacterID != id)) _account.Characters.Add(new Account.OwnedCharacter { CharacterID = id, SkinID = skin });
            if (skin != 0 && !_account.Skins.Contains(skin)) _account.Skins.Add(skin);
            return id;
        }

        /// <summary>Keeps a draw's award for the account's gacha record.</summary>
        private void RecordDraw(JsonObject award) => _account.GachaDraws.Add(new Account.GachaDraw
        {
            PrizeType = (string)award["PrizeType"], TargetID = int.Parse(award["TargetID"].ToString()), Count = long.Parse(award["Count"].ToString()), Time = Program.NowMs(),
        });

        /// <summary>The account's draws, newest first.</summary>
        private void GachaRecord(JsonObject r) => r["SpinRecord"] = new JsonArray(_account.GachaDraws.Select((d, i) => (JsonNode)new JsonObject
        {
            ["ID"] = i + 1, ["PrizeType"] = d.PrizeType, ["TargetID"] = d.TargetID, ["Count"] = d.Count, ["Time"] = d.Time,
        }).Reverse().ToArray());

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
            ["ItemAmount"] = (int?)s["ITEM_AMOUNT"] ?? 1,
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
            _selected = s;
            r["IsOk"] = true;
            r["OrderId"] = (string)s["PRICE_UNIT"] == "真錢" ? $"{_account.ID}-{++_orderCount}" : "";
        }
    
        /// <summary>
        /// Pays for the selected product and grants its prize. A real-money product is paid only with the
        /// platform's receipt (ThirdPartyToken); without one, or without enough coins, the checkout is declined.
        /// Checkout false cancels the selection.
        /// </summary>
        private void StoreuserCheckout(JsonObject q, JsonObject r)
        {
            JsonObject s = _selected;
            _selected = null;
            r["IsOk"] = false;
            if (q["Checkout"] is JsonValue v && v.TryGetValue(out bool checkout) && !checkout)
            {
                r["IsOk"] = true;
                return;
            }
            if (s == null)
            {
                r["e"] = 412201;
                r["ErrString"] = "nothing selected";
                return;
            }
            string unit = (string)s["PRICE_UNIT"] ?? "";
            long price = (int?)s["ITEM_PRICE"] ?? 0;
            Account a = _account;
            if (unit == "真錢" && Str(q, "ThirdPartyToken").Length == 0)
            {
                r["e"] = 412205;
                r["ErrString"] = "no receipt";
                return;
            }
            if (unit == "鑽石")
            {
                if (a.GammaCoin + a.GammaFree < price)
                {
                    r["e"] = 412204;
                    r["ErrString"] = "not enough GammaCoin";
                    return;
                }
                long fromFree = System.Math.Min(a.GammaFree, price);
                a.GammaFree -= fromFree;
                a.GammaCoin -= price - fromFree;
            }
            else if (unit == "金幣")
            {
                if (a.GoldCoin < price)
                {
                    r["e"] = 412204;
                    r["ErrString"] = "not enough GoldCoin";
                    return;
                }
                a.GoldCoin -= price;
            }
            r["IsOk"] = true;
            r["PrizeUnit"] = unit;
            r["CoinAfter"] = unit == "金幣" ? a.GoldCoin : a.GammaCoin + a.GammaFree;
            r["ThirdPartyProvider"] = Str(q, "ThirdPartyProvider");
            r["ThirdPartyToken"] = Str(q, "ThirdPartyToken");
            r["Awards"] = GrantPrize((int?)s["PRIZE_ID"] ?? 0);
        }

        /// <summary>Adds a prize of the Prizes table to the account; the awards as the client reads them.</summary>
        private JsonArray GrantPrize(int prizeId)
        {
            var awards = new JsonArray();
            JsonObject prize = _state.Spec.Settings("Prizes").FirstOrDefault(p => (int?)p["PRIZE_ID"] == prizeId);
            foreach (JsonObject item in (prize?["PRIZE_SETTING"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                string type = (string)item["PRIZE_TYPE"] ?? "", target = (string)item["TARGET_ID"] ?? "0";
                long n = (long?)item["QUANTITY"] ?? 0;
                Grant(type, target, n);
                awards.Add(new JsonObject
                {
                    ["PrizeCategory"] = type, ["PrizeType"] = type, ["TargetID"] = target, ["Amount"] = n,
                    ["Args"] = new JsonObject { ["OrderID"] = "" },
                    ["After"] = new JsonObject { ["AfterAmount"] = Amount(type, target) },
                });
            }
            return awards;
        }
    }
}
