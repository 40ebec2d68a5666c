// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>A club's skill-card exchange order (kept with its club in the --state file).</summary>
    public class ExchangeOrder
    {
        public long ID;
        public int OwnerID;
        public int WantSkillID;
        /// <summary>1 R, 2 SR, 3 SSR (the client's SocietiesSkillRarity): the wanted skill's, which every offer shares.</summary>
        public int Rarity;
        /// <summary>The skills the owner offers; the pieces of each are held back from its owner while the order is open.</summary>
        public List<int> Offers = new List<int>();
        /// <summary>"active", "completed", "cancelled", "expired" (the client's status strings).</summary>
        public string Status = "active";
        public long CreateTime = Program.NowMs();
        public long ExpireTime;
        public int TakerID;
        public int TakeSkillID;
        public long DoneTime;
    }

    /// <summary>
    /// Part of the game server stand-in: the club's skill-card exchange (club|exchange…). A member asks for pieces of one
    /// skill and holds back pieces of up to four skills of the same rarity, paying exchange vouchers of that rarity; another
    /// member gives the asked pieces (and vouchers) and takes the pieces of one offered skill. The rest go back to the owner,
    /// as do all of them when the order is cancelled or expires. The club's members are told by tableclub|notify.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>The client's ClubSetting values when none is served: pieces and vouchers a trade takes by rarity R/SR/SSR
        /// (both fall back to EXCHANGE_PIECE_R/SR/SSR), the offers an order may hold, its lifetime, the slots a member starts
        /// with and each slot upgrade's fund and club level.</summary>
        public static readonly int[] ExchangePieces = { 50, 10, 1 }, ExchangeBadges = { 50, 10, 1 };
        public const int ExchangeOptions = 4, ExchangeSlotsDefault = 3;
        public const long ExchangeLifetimeMs = 172800000;
        public static readonly int[][] ExchangeSlotCost = { new[] { 60000, 4 }, new[] { 140000, 7 } };
        /// <summary>Error codes by the texts SocietiesErrorText shows (guessed, but for 420401 and 420402, which the client
        /// names itself).</summary>
        public const int ErrExchangeBadge = 420401, ErrExchangeClosed = 420402, ErrExchangeSlots = 420403, ErrExchangePieces = 420404,
            ErrExchangeOwn = 420405, ErrExchangeSkill = 420406, ErrExchangeOffer = 420407;

        /// <summary>The voucher item of a rarity (the client's coin chips show "ClubSkillExchangeVoucher" by rarity).</summary>
        private static string Voucher(int rarity) => "ClubSkillExchangeVoucher|" + rarity;

        private static long Held(Account a, string key) => a.Items.TryGetValue(key, out long n) ? n : 0;

        private static void AddItem(Account a, string key, long amount) => a.Items[key] = Held(a, key) + amount;

        private static string Pieces(int skill) => "SkillCurrency|" + skill;

        private static int RarityOf(string rarity) => rarity == "SSR" ? 3 : rarity == "SR" ? 2 : rarity == "R" ? 1 : 0;

        /// <summary>The rarity (1–3) of a skill in the Skills table, 0 if unknown, and the character it belongs to.</summary>
        private (int Rarity, int Character) SkillOf(int skill)
        {
            JsonObject row = _state.Spec.Settings("Skills").FirstOrDefault(s => (int?)s["SKILL_ID"] == skill);
            return (RarityOf((string)row?["RARITY"]), (int?)row?["CHARACTER_ID"] ?? 0);
        }

        /// <summary>Orders past their time are expired: their held pieces and vouchers go back to their owners.</summary>
        public static void ExpireOrders(Club club, Func<int, Account> accountOf, long now)
        {
            foreach (ExchangeOrder o in club.Exchanges.Where(o => o.Status == "active" && now >= o.ExpireTime))
                CloseOrder(o, accountOf(o.OwnerID), "expired", now);
        }

        /// <summary>Ends an open order: every held offer, and the vouchers, back to the owner.</summary>
        private static void CloseOrder(ExchangeOrder o, Account owner, string status, long now, int taken = 0)
        {
            o.Status = status;
            o.DoneTime = now;
            if (owner == null) return;
            foreach (int skill in o.Offers.Where(s => s != taken)) AddItem(owner, Pieces(skill), ExchangePieces[o.Rarity - 1]);
            AddItem(owner, Voucher(o.Rarity), ExchangeBadges[o.Rarity - 1]);
        }

        /// <summary>Why this member may not open the order (0 if it may): a known skill asked, offers it holds enough pieces
        /// of, of the same rarity and not asked themselves, a free slot and the vouchers.</summary>
        public static int ExchangeCreateRefusal(Club club, Account owner, int want, List<int> offers, Func<int, (int Rarity, int Character)> skillOf)
        {
            int rarity = skillOf(want).Rarity;
            if (rarity == 0 || offers.Count == 0 || offers.Count > ExchangeOptions || offers.Contains(want) || offers.Distinct().Count() != offers.Count
                || offers.Any(s => skillOf(s).Rarity != rarity)) return ErrExchangeSkill;
            if (club.Exchanges.Count(o => o.OwnerID == owner.ID && o.Status == "active") >= ExchangeSlotsDefault + club.ExchangeSlotLevel)
                return ErrExchangeSlots;
            if (offers.Any(s => Held(owner, Pieces(s)) < ExchangePieces[rarity - 1])) return ErrExchangePieces;
            if (Held(owner, Voucher(rarity)) < ExchangeBadges[rarity - 1]) return ErrExchangeBadge;
            return 0;
        }

        /// <summary>Why this member may not give to the order for that offer (0 if it may): an open order of another
        /// member, an offered skill, and the asked pieces and the vouchers in hand.</summary>
        public static int ExchangeTakeRefusal(ExchangeOrder order, Account taker, int takeSkill)
        {
            if (order == null || order.Status != "active") return ErrExchangeClosed;
            if (order.OwnerID == taker.ID) return ErrExchangeOwn;
            if (!order.Offers.Contains(takeSkill)) return ErrExchangeOffer;
            if (Held(taker, Pieces(order.WantSkillID)) < ExchangePieces[order.Rarity - 1]) return ErrExchangePieces;
            if (Held(taker, Voucher(order.Rarity)) < ExchangeBadges[order.Rarity - 1]) return ErrExchangeBadge;
            return 0;
        }

        /// <summary>The trade: the taker's asked pieces go to the owner, the taken offer's held pieces to the taker, the
        /// other offers and the owner's vouchers back to the owner; the taker pays its own vouchers.</summary>
        public static void ExchangeTrade(ExchangeOrder order, Account owner, Account taker, int takeSkill, long now)
        {
            int pieces = ExchangePieces[order.Rarity - 1];
            AddItem(taker, Pieces(order.WantSkillID), -pieces);
            AddItem(taker, Voucher(order.Rarity), -ExchangeBadges[order.Rarity - 1]);
            AddItem(owner, Pieces(order.WantSkillID), pieces);
            AddItem(taker, Pieces(takeSkill), pieces);
            CloseOrder(order, owner, "completed", now, takeSkill);
            order.TakerID = taker.ID;
            order.TakeSkillID = takeSkill;
        }

        /// <summary>club|exchangelist: the club's open orders and those ended in the last 7 days (guessed), newest first,
        /// with which offers this member may take (it owns the skill's character), and its vouchers R/SR/SSR.</summary>
        private void ClubExchangeList(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            long now = Program.NowMs();
            ExpireOrders(club, AccountOf, now);
            var owned = _account.Characters.Select(c => c.CharacterID).ToHashSet();
            r["List"] = new JsonArray(club.Exchanges.Where(o => o.Status == "active" || now - o.DoneTime < 7 * DayMs)
                .OrderByDescending(o => o.CreateTime).Select(o =>
                {
                    Account owner = AccountOf(o.OwnerID);
                    return (JsonNode)new JsonObject
                    {
                        ["ExchangeOrderID"] = o.ID, ["OwnerID"] = o.OwnerID, ["OwnerNick"] = owner?.NickName ?? "", ["OwnerAvatar"] = "",
                        ["WantSkillID"] = o.WantSkillID, ["Rarity"] = o.Rarity, ["Status"] = o.Status, ["CreateTime"] = o.CreateTime,
                        ["ExpireTime"] = o.ExpireTime, ["IsMine"] = o.OwnerID == _account.ID,
                        ["WantSkillIDs"] = new JsonArray(o.WantSkillID),
                        ["OfferSkillID"] = new JsonArray(o.Offers.Select(s => (JsonNode)s).ToArray()),
                        ["OfferSelectable"] = new JsonArray(o.Offers.Select(s => (JsonNode)owned.Contains(SkillOf(s).Character)).ToArray()),
                    };
                }).ToArray());
            r["Badge"] = new JsonArray(Enumerable.Range(1, 3).Select(i => (JsonNode)Amount("ClubSkillExchangeVoucher", i.ToString())).ToArray());
            r["ServerNow"] = now;
        }

        /// <summary>club|exchangecreate {WantSkillID,OfferSkillID[]}: the order opens, its offers' pieces and its vouchers
        /// held back; the other members are told (ExchangeCreate).</summary>
        private void ClubExchangeCreate(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            int want = Int(q, "WantSkillID") ?? 0;
            var offers = IntsOf(q, "OfferSkillID").Select(x => x is JsonValue v && v.TryGetValue(out int i) ? i : 0).ToList();
            ExpireOrders(club, AccountOf, Program.NowMs());
            int refusal = ExchangeCreateRefusal(club, _account, want, offers, SkillOf);
            if (refusal != 0) { ClubError(r, refusal); return; }
            var order = new ExchangeOrder { ID = ++club.ExchangeSerial, OwnerID = _account.ID, WantSkillID = want, Rarity = SkillOf(want).Rarity, Offers = offers };
            order.ExpireTime = order.CreateTime + ExchangeLifetimeMs;
            foreach (int skill in offers) AddItem(_account, Pieces(skill), -ExchangePieces[order.Rarity - 1]);
            AddItem(_account, Voucher(order.Rarity), -ExchangeBadges[order.Rarity - 1]);
            club.Exchanges.Add(order);
            r["WantSkillID"] = want;
            r["OfferSkillID"] = new JsonArray(offers.Select(s => (JsonNode)s).ToArray());
            r["ExchangeOrderID"] = order.ID;
            r["ExpireTime"] = order.ExpireTime;
            NotifyClub(club, 20, order.ID, "");
        }

        /// <summary>club|exchangetake {ExchangeOrderID,TakeSkillID}: another member gives the asked pieces and takes one
        /// offer; the owner is told (ExchangeDone), the others that the exchange changed (ExchangeUpdate).</summary>
        private void ClubExchangeTake(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            long id = Int(q, "ExchangeOrderID") ?? 0, now = Program.NowMs();
            int take = Int(q, "TakeSkillID") ?? 0;
            ExpireOrders(club, AccountOf, now);
            ExchangeOrder order = club.Exchanges.FirstOrDefault(o => o.ID == id);
            int refusal = ExchangeTakeRefusal(order, _account, take);
            if (refusal != 0) { ClubError(r, refusal); return; }
            ExchangeTrade(order, AccountOf(order.OwnerID), _account, take, now);
            r["ExchangeOrderID"] = id;
            r["TakeSkillID"] = take;
            NotifyClub(club, 5, id, "", m => m.AccountID == order.OwnerID);
            NotifyClub(club, 13, id, "", m => m.AccountID != order.OwnerID);
        }

        /// <summary>club|exchangecancel {ExchangeOrderID}: the owner ends its open order and gets back what it held.</summary>
        private void ClubExchangeCancel(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            long id = Int(q, "ExchangeOrderID") ?? 0;
            ExchangeOrder order = club.Exchanges.FirstOrDefault(o => o.ID == id && o.OwnerID == _account.ID && o.Status == "active");
            if (order == null) { ClubError(r, ErrExchangeClosed); return; }
            CloseOrder(order, _account, "cancelled", Program.NowMs());
            r["ExchangeOrderID"] = id;
            NotifyClub(club, 13, id, "");
        }

        /// <summary>club|exchangeslotuplv: a vice leader or the leader buys the next slot level with the club fund, once the
        /// club has the level it asks.</summary>
        private void ClubExchangeSlotUpLv(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            if (MemberOf(club, _account.ID).Role < 2) { ClubError(r, ErrClubRight); return; }
            int[] cost = club.ExchangeSlotLevel < ExchangeSlotCost.Length ? ExchangeSlotCost[club.ExchangeSlotLevel] : null;
            if (cost == null || club.Fund < cost[0] || ClubLevel(club).Level < cost[1]) { ClubError(r, ErrPlanFund); return; }
            club.Fund -= cost[0];
            SpendOnConstruction(club, cost[0]);
            club.ExchangeSlotLevel++;
            r["ExchangeSlotLevel"] = club.ExchangeSlotLevel;
            r["ExchangeSlots"] = ExchangeSlotsDefault + club.ExchangeSlotLevel;
            r["ClubFund"] = club.Fund;
            NotifyClub(club, 13, club.ExchangeSlotLevel, "");
        }
    }
}
