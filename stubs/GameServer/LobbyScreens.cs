// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// The lobby's own screens: monthly sign-in, achievements (collect missions), battle pass, beginner gift, ether
    /// workshop, serial codes. Each answer comes from the account's state and the spec rows (the server's own tables
    /// under data/server: SigninRewards, SerialCodes).
    /// </summary>
    public partial class GameSocket
    {
        #region Monthly sign-in

        /// <summary>Make-up prices by the paid make-ups before it, and the free make-ups the high pass gives: the
        /// client's SignInviteSetting defaults (the server sends no KeySetting).</summary>
        private static readonly long[] MakeupPrices = { 30, 60, 90, 120, 150 };
        private const int MakeupFreeWithPass = 3;
        private const int SignLogin = 1, SignMakeupFree = 2, SignMakeupPaid = 3;

        private static int MonthOf(DateTime d) => d.Year * 100 + d.Month;

        private JsonObject SigninState()
        {
            DateTime now = DateTime.UtcNow;
            int month = MonthOf(now), days = DateTime.DaysInMonth(now.Year, now.Month);
            DateTime created = DateTimeOffset.FromUnixTimeMilliseconds(_account.CreatedAt).UtcDateTime;
            var signed = _account.SignedDays.Where(d => d.MonthID == month).OrderBy(d => d.Day).ToList();
            int makeups = signed.Count(d => d.Type != SignLogin), freeUsed = signed.Count(d => d.Type == SignMakeupFree);
            int paidUsed = makeups - freeUsed;
            bool pass = _account.Passes.Values.Any(p => p.Rank != "PassTicketRankFree");
            bool nextFree = pass && freeUsed < MakeupFreeWithPass && makeups < MakeupPrices.Length;
            var rewards = new JsonArray();
            foreach (JsonObject row in _state.Spec.Settings("SigninRewards"))
            {
                string type = (string)row["SIGN_TYPE"] ?? "";
                int day = (int?)row["SIGN_DAY"] ?? 0;
                IEnumerable<int> on = type == "DAILY" && day == 0 ? Enumerable.Range(1, days) : new[] { day };
                foreach (int d in on)
                    rewards.Add(new JsonObject { ["SignDay"] = d, ["SignType"] = type, ["Prizes"] = PrizeItems((int?)row["PRIZE_ID"] ?? 0) });
            }
            return new JsonObject
            {
                ["Enable"] = true,
                ["ServerTime"] = Program.NowMs(),
                ["MonthID"] = month,
                ["Today"] = now.Day,
                ["DaysInMonth"] = days,
                ["CreateDay"] = MonthOf(created) == month ? created.Day : 1,
                ["SignedCount"] = signed.Count,
                ["MakeupCount"] = makeups,
                ["MakeupMax"] = MakeupPrices.Length,
                ["MakeupFreeUsed"] = freeUsed,
                ["MakeupFreeMax"] = MakeupFreeWithPass,
                ["MakeupPaidUsed"] = paidUsed,
                ["NextMakeupFree"] = nextFree,
                ["NextMakeupPrice"] = makeups >= MakeupPrices.Length ? -1 : nextFree ? 0 : MakeupPrices[paidUsed],
                ["HasHighPass"] = pass,
                ["Signed"] = new JsonArray(signed.Select(d => (JsonNode)new JsonObject
                    { ["Day"] = d.Day, ["Type"] = d.Type, ["Cost"] = d.Cost, ["SignedAt"] = d.SignedAt }).ToArray()),
                ["Rewards"] = rewards,
            };
        }

        /// <summary>The items of a Prizes row as {PrizeType, TargetID, Amount}.</summary>
        private JsonArray PrizeItems(int prizeId)
        {
            JsonObject prize = _state.Spec.Settings("Prizes").FirstOrDefault(p => (int?)p["PRIZE_ID"] == prizeId);
            return new JsonArray((prize?["PRIZE_SETTING"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(i => (JsonNode)new JsonObject
                { ["PrizeType"] = (string)i["PRIZE_TYPE"] ?? "", ["TargetID"] = (string)i["TARGET_ID"] ?? "0", ["Amount"] = (long?)i["QUANTITY"] ?? 0 }).ToArray());
        }

        /// <summary>
        /// Signs today (Day 0 or today), or makes up a past day of this month since the account was made: free while the
        /// high pass has free make-ups left, else paid in diamonds (free ones first). Today's rewards, and the cumulative
        /// and full ones the new count reaches, are granted.
        /// </summary>
        private void SigninRecord(JsonObject q, JsonObject r)
        {
            JsonObject state = SigninState();
            int today = (int)state["Today"], day = Int(q, "Day") ?? 0;
            if (day == 0) day = today;
            int month = (int)state["MonthID"];
            if (day > today || day < (int)state["CreateDay"] || _account.SignedDays.Any(d => d.MonthID == month && d.Day == day))
            {
                Fail(r, day == today ? "signin already signed today" : "signin day not open");
                return;
            }
            int type = SignLogin;
            long cost = 0;
            if (day < today)
            {
                if ((long)state["NextMakeupPrice"] < 0)
                {
                    Fail(r, "signin makeup limit reached");
                    return;
                }
                type = (bool)state["NextMakeupFree"] ? SignMakeupFree : SignMakeupPaid;
                cost = (long)state["NextMakeupPrice"];
                if (_account.GammaFree + _account.GammaCoin < cost)
                {
                    Fail(r, "Transfer Error: not enough GammaCoin");
                    return;
                }
                long free = Math.Min(_account.GammaFree, cost);
                _account.GammaFree -= free;
                _account.GammaCoin -= cost - free;
            }
            _account.SignedDays.Add(new Account.SignedDay { MonthID = month, Day = day, Type = type, Cost = cost, SignedAt = Program.NowMs() });
            int count = _account.SignedDays.Count(d => d.MonthID == month);
            var awards = new JsonArray();
            foreach (JsonObject row in _state.Spec.Settings("SigninRewards"))
            {
                string kind = (string)row["SIGN_TYPE"] ?? "";
                int at = (int?)row["SIGN_DAY"] ?? 0;
                bool due = kind == "DAILY" ? at == 0 || at == day : kind == "CUMULATIVE" ? count == at : count == (int)state["DaysInMonth"];
                if (!due) continue;
                foreach (JsonObject item in PrizeItems((int?)row["PRIZE_ID"] ?? 0).OfType<JsonObject>())
                {
                    string t = (string)item["PrizeType"], target = (string)item["TargetID"];
                    Grant(t, target, (long)item["Amount"]);
                    awards.Add(new JsonObject { ["PrizeID"] = (int?)row["PRIZE_ID"] ?? 0, ["PrizeType"] = t, ["TargetID"] = target, ["Amount"] = (long)item["Amount"], ["After"] = Amount(t, target) });
                }
            }
            r["State"] = SigninState();
            r["Awards"] = awards;
        }

        #endregion

        #region Serial codes

        /// <summary>A code of the SerialCodes table grants its prize once an account; e 1001 an unknown code, 1002 one
        /// this account used (the client's own messages for its codes 1001–1006; which is which is a guess).</summary>
        private void SerialRedeem(JsonObject q, JsonObject r)
        {
            string code = Str(q, "Code").Trim().ToUpperInvariant();
            JsonObject row = _state.Spec.Settings("SerialCodes").FirstOrDefault(s => ((string)s["CODE"] ?? "").ToUpperInvariant() == code);
            r["IsOk"] = false;
            if (row == null || _account.SerialCodes.Contains(code))
            {
                r["e"] = row == null ? 1001 : 1002;
                r["ErrString"] = row == null ? "unknown code" : "code already used";
                return;
            }
            _account.SerialCodes.Add(code);
            r["IsOk"] = true;
            r["Prizes"] = GrantedPrize((int?)row["PRIZE_ID"] ?? 0);
        }

        /// <summary>Grants a Prizes row; the awards as {PrizeID, PrizeType, TargetID, Amount, After}.</summary>
        private JsonArray GrantedPrize(int prizeId, long times = 1)
        {
            var list = new JsonArray();
            foreach (JsonObject item in PrizeItems(prizeId).OfType<JsonObject>())
            {
                string t = (string)item["PrizeType"], target = (string)item["TargetID"];
                long n = (long)item["Amount"] * times;
                Grant(t, target, n);
                list.Add(new JsonObject { ["PrizeID"] = prizeId, ["PrizeType"] = t, ["TargetID"] = target, ["Amount"] = n, ["After"] = Amount(t, target) });
            }
            return list;
        }

        #endregion

        #region Achievements (collect missions)

        /// <summary>Collect missions' categories (收藏外觀, 收藏貼圖, 收藏技能: the achievement list's tabs) start so.</summary>
        private const string CollectCategory = "收藏";

        /// <summary>A collect mission's progress is how much the account holds of its CONDITION item (Items table).</summary>
        private long CollectAmount(JsonObject spec)
        {
            string name = (string)spec?["CONDITION"] ?? "";
            JsonObject item = _state.Spec.Settings("Items").FirstOrDefault(i => (string)i["ITEM_NAME"] == name);
            if (item == null) return 0;
            return _account.Emojis.Count(e => e[0] == name) + Amount((string)item["PRIZE_TYPE"] ?? "", (string)item["TARGET_ID"] ?? "0");
        }

        private void MissionCollectList(JsonObject r)
        {
            foreach (var p in _account.Missions.Where(p => p.Value.Category.StartsWith(CollectCategory)))
                p.Value.Amount = (int)CollectAmount(MissionSpec(p.Key));
            r["List"] = Missions(CollectCategory, false);
        }

        /// <summary>Claims the asked collect missions that are reached and not claimed: ITEM_NAME × QUANTITY each.</summary>
        private void MissionCollectRewardGet(JsonObject q, JsonObject r)
        {
            var claimed = new JsonArray();
            var awards = new JsonArray();
            foreach (JsonNode idNode in IntsOf(q, "MissionIDs"))
            {
                int id = (int)idNode;
                JsonObject spec = MissionSpec(id);
                if (spec == null || !((string)spec["CATEGORY"] ?? "").StartsWith(CollectCategory) || !_account.Missions.TryGetValue(id, out Account.MissionProgress p)
                    || p.Geted || CollectAmount(spec) < ((int?)spec["ACHIEVED_QUANTITY"] ?? 1)) continue;
                JsonObject item = _state.Spec.Settings("Items").FirstOrDefault(i => (string)i["ITEM_NAME"] == (string)spec["ITEM_NAME"]);
                string type = (string)item?["PRIZE_TYPE"] ?? "", target = (string)item?["TARGET_ID"] ?? "0";
                long amount = (long?)spec["QUANTITY"] ?? 0;
                Grant(type, target, amount);
                p.Geted = true;
                claimed.Add(id);
                awards.Add(new JsonObject { ["PrizeType"] = type, ["TargetID"] = target, ["Amount"] = amount });
            }
            if (claimed.Count == 0) Fail(r, "nothing to claim");
            r["MissionIDs"] = claimed;
            r["Awards"] = awards;
            r["SkipFile"] = new JsonArray();
        }

        #endregion

        #region Battle pass

        private Account.PassProgress Pass(int id)
        {
            if (!_account.Passes.TryGetValue(id, out Account.PassProgress p))
                _account.Passes[id] = p = new Account.PassProgress();
            return p;
        }

        /// <summary>The PassTickets row asked for; null (and the reply failed) when there is none.</summary>
        private JsonObject PassAsked(int id, JsonObject r)
        {
            JsonObject spec = _state.Spec.Settings("PassTickets").FirstOrDefault(s => (int?)s["PASS_TICKET_ID"] == id);
            if (spec == null) Fail(r, "no such pass ticket");
            return spec;
        }

        private static JsonArray PassLevels(JsonObject spec) => spec?["LEVELS"] as JsonArray ?? new JsonArray();

        private JsonArray LevelsRedeem(Account.PassProgress p) => new JsonArray(p.Free.Union(p.Buy).OrderBy(l => l)
            .Select(l => (JsonNode)new JsonObject { ["Level"] = l, ["Free"] = p.Free.Contains(l), ["Buy"] = p.Buy.Contains(l) }).ToArray());

        /// <summary>Redeems the asked levels reached and not yet redeemed: free rows always, paid rows only on a bought pass.</summary>
        private void PassTicketRedeem(JsonObject q, JsonObject r)
        {
            int id = Int(q, "PassTicketID") ?? 0;
            JsonObject spec = PassAsked(id, r);
            if (spec == null) return;
            Account.PassProgress p = Pass(id);
            var awards = new JsonArray();
            JsonArray Redeem(string part, string track, List<int> done, bool open)
            {
                var levels = new JsonArray();
                foreach (JsonNode n in (q[part] as JsonObject)?["Levels"] as JsonArray ?? new JsonArray())
                {
                    int level = (int)n;
                    JsonNode row = PassLevels(spec).FirstOrDefault(l => (int?)l["LEVEL"] == level);
                    if (!open || row == null || level > p.Level || done.Contains(level)) continue;
                    foreach (JsonNode item in row[track] as JsonArray ?? new JsonArray())
                        foreach (JsonNode award in GrantedPrize((int?)item["PRIZE_ID"] ?? 0, (long?)item["COUNT"] ?? 1))
                            awards.Add(new JsonObject { ["PrizeType"] = award["PrizeType"]?.DeepClone(), ["TargetID"] = award["TargetID"]?.DeepClone(), ["Amount"] = award["Amount"]?.DeepClone() });
                    done.Add(level);
                    levels.Add(level);
                }
                return levels;
            }
            r["PassTicketID"] = id;
            r["FreeItems"] = new JsonObject { ["Levels"] = Redeem("FreeItems", "FREE", p.Free, true) };
            r["BuyItems"] = new JsonObject { ["Levels"] = Redeem("BuyItems", "BUY", p.Buy, p.Rank != "PassTicketRankFree") };
            r["Awards"] = awards;
        }

        /// <summary>Buys pass exp (the asked amount, else what the level lacks) for diamonds, free ones first: amount ×
        /// BUY_PASS_EXP + BUY_PASS_LV, as the client shows it; e 922 when the diamonds are not enough.</summary>
        private void PassTicketBuyExp(JsonObject q, JsonObject r)
        {
            int id = Int(q, "PassTicketID") ?? 0;
            JsonObject spec = PassAsked(id, r);
            if (spec == null) return;
            Account.PassProgress p = Pass(id);
            JsonArray levels = PassLevels(spec);
            int NeedAt(int level) => (int?)levels.FirstOrDefault(l => (int?)l["LEVEL"] == level)?["NEXT_LV_EXP"] ?? 0;
            int maxLevel = levels.Select(l => (int?)l["LEVEL"] ?? 0).DefaultIfEmpty(1).Max();
            int amount = Int(q, "Amount") ?? Math.Max(0, NeedAt(p.Level) - p.Exp);
            long cost = (long)amount * ((int?)spec["BUY_PASS_EXP"] ?? 0) + ((int?)spec["BUY_PASS_LV"] ?? 0);
            if (amount <= 0 || p.Level >= maxLevel)
            {
                Fail(r, "pass at its last level");
                return;
            }
            if (_account.GammaFree + _account.GammaCoin < cost)
            {
                r["e"] = 922;
                r["ErrString"] = "not enough GammaCoin";
                return;
            }
            long free = Math.Min(_account.GammaFree, cost);
            _account.GammaFree -= free;
            _account.GammaCoin -= cost - free;
            AddPassExp(spec, p, amount);
            r["PassTicketID"] = id;
            r["Amount"] = amount;
            r["CurrentLevel"] = p.Level;
            r["CurrentExp"] = p.Exp;
            r["Rank"] = p.Rank;
            r["LevelsRedeem"] = LevelsRedeem(p);
        }

        /// <summary>The products of the Stores table sold at the asked place (PURCHASE_LOCATION).</summary>
        private void StorePurchaseList(JsonObject q, JsonObject r)
        {
            string place = Str(q, "PurchaseLocation");
            r["PurchaseLocation"] = place;
            r["IsOk"] = true;
            r["Products"] = new JsonArray(_state.Spec.Settings("Stores").Where(s => (string)s["PURCHASE_LOCATION"] == place).Select(s =>
            {
                JsonObject product = Product(s);
                product["PurchaseCount"] = (int?)s["PURCHASE_COUNT"] ?? 0;
                product["PurchaseMadeCount"] = _account.StoreBought.TryGetValue((int?)s["STORE_ID"] ?? 0, out int n) ? n : 0;
                return (JsonNode)product;
            }).ToArray());
        }

        /// <summary>A real-money product gets an order id for the platform's purchase; a product already bought once
        /// (a pass, the first recharge) is refused.</summary>
        private void StorePurchaseSelect(JsonObject q, JsonObject r)
        {
            int id = Int(q, "StoreID") ?? 0;
            JsonObject s = _state.Spec.Settings("Stores").FirstOrDefault(x => (int?)x["STORE_ID"] == id);
            r["StoreID"] = id;
            r["IsOK"] = s != null && (string)s["PRICE_UNIT"] == "真錢";
            if (!(bool)r["IsOK"])
            {
                r["e"] = 412211;
                r["ErrString"] = "no such real-money product";
                return;
            }
            r["OrderID"] = $"{_account.ID}-{++_orderCount}";
        }

        #endregion

        #region Beginner gift

        /// <summary>The account has not recharged (the billing stand-in declines every purchase), so the first-recharge
        /// gift stands; the Stores table holds no other newbie gift.</summary>
        private void StoreNewbieGiftList(JsonObject r)
        {
            r["FirstRecharged"] = false;
            r["GiftList"] = new JsonArray();
        }

        private void StoreNewbieGiftBuy(JsonObject q, JsonObject r)
        {
            int id = Int(q, "StoreID") ?? 0;
            JsonObject s = _state.Spec.Settings("Stores").FirstOrDefault(x => (int?)x["STORE_ID"] == id && (string)x["ITEM_TYPE"] == "首充");
            r["StoreID"] = id;
            r["IsOK"] = s != null;
            if (s == null)
            {
                Fail(r, "not a newbie gift");
                return;
            }
            r["OrderID"] = $"{_account.ID}-{++_orderCount}";
        }

        #endregion

        #region Ether workshop

        private IEnumerable<JsonObject> EtherExchanges() =>
            _state.Spec.Settings("GachaExchange").Where(s => (string)s["CATEGORY"] == "乙太工坊");

        private void SkillEtherExchangeList(JsonObject r)
        {
            r["List"] = new JsonArray(EtherExchanges().Select(s => (JsonNode)new JsonObject
            {
                ["ExchangeID"] = (int?)s["EXCHANGE_ID"] ?? 0,
                ["ResetTime"] = 0,
                ["ExchangeGet"] = _account.Exchanges.TryGetValue((int?)s["EXCHANGE_ID"] ?? 0, out int n) ? n : 0,
            }).ToArray());
        }

        /// <summary>Skill shards given up become ether, the SELL_PRICE of the shard's item row ("skill-character") each
        /// (the total the client's warning shows); a skill asked for more than it holds is refused.</summary>
        private long EtherPerShard(JsonObject f) => (long?)_state.Spec.Settings("Items").FirstOrDefault(i => (string)i["PRIZE_TYPE"] == "SkillCurrency"
            && (string)i["TARGET_ID"] == $"{Int(f, "SkillID") ?? 0}-{Int(f, "CharacterID") ?? 0}")?["SELL_PRICE"] ?? 0;

        private void SkillEtherSkillFragment(JsonObject q, JsonObject r)
        {
            var asked = IntsOf(q, "SkillFragmentlist").OfType<JsonObject>().ToList();
            if (asked.Count == 0 || asked.Any(f => (Int(f, "UseCurrency") ?? 0) <= 0
                || Amount("SkillCurrency", (Int(f, "SkillID") ?? 0).ToString()) < (Int(f, "UseCurrency") ?? 0)))
            {
                Fail(r, "not enough skill shards");
                return;
            }
            var results = new JsonArray();
            foreach (JsonObject f in asked)
            {
                string skill = (Int(f, "SkillID") ?? 0).ToString();
                int use = Int(f, "UseCurrency") ?? 0;
                long before = Amount("SkillCurrency", skill);
                _account.Items["SkillCurrency|" + skill] = before - use;
                Grant("SkillEther", "0", use * EtherPerShard(f));
                results.Add(new JsonObject
                {
                    ["CharacterID"] = Int(f, "CharacterID") ?? 0, ["SkillID"] = Int(f, "SkillID") ?? 0,
                    ["BeforeSkillCurrency"] = before, ["AfterSkillCurrency"] = before - use,
                    ["GetPrizeType"] = "SkillEther", ["GetPrizeTargetID"] = "0", ["GetPrizeAmount"] = use * EtherPerShard(f),
                });
            }
            r["ResultSkillFragmentlist"] = results;
        }

        /// <summary>An exchange of the ether workshop, UseCount times: EXCHANGE_PRICE each in skill ether, within
        /// EXCHANGE_COUNT (0 = no limit); grants PRIZE_ID each time. Not enough ether is refused with the text the client looks for.</summary>
        private void SkillEtherExchangeSkill(JsonObject q, JsonObject r)
        {
            int id = Int(q, "ExchangeID") ?? 0, times = Int(q, "UseCount") ?? 1;
            JsonObject s = EtherExchanges().FirstOrDefault(x => (int?)x["EXCHANGE_ID"] == id);
            int done = _account.Exchanges.TryGetValue(id, out int n) ? n : 0, limit = (int?)s?["EXCHANGE_COUNT"] ?? 0;
            r["IsOK"] = false;
            r["ExchangeID"] = id;
            r["ResetTime"] = 0;
            r["UseCount"] = times;
            if (s == null || times <= 0 || (limit > 0 && done + times > limit))
            {
                Fail(r, "exchange not open");
                return;
            }
            long price = (long)((int?)s["EXCHANGE_PRICE"] ?? 0) * times;
            if (Amount("SkillEther", "0") < price)
            {
                Fail(r, "SkillEther Amount Not Enough");
                r["RemainSkillEther"] = Amount("SkillEther", "0");
                return;
            }
            _account.Items["SkillEther|0"] = Amount("SkillEther", "0") - price;
            _account.Exchanges[id] = done + times;
            GrantedPrize((int?)s["PRIZE_ID"] ?? 0, times);
            r["IsOK"] = true;
            r["RemainSkillEther"] = Amount("SkillEther", "0");
        }

        #endregion
    }
}
