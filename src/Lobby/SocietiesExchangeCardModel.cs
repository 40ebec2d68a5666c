/*
 * Shared rules and lookups for club skill exchanges, plus a builder for the list of locally
 * tradable skills. SocietiesExchangeDefine keeps a server clock offset, which SyncServerNow sets
 * and NowMs reads. It takes per-trade piece and badge costs for each rarity from ClubSettingTable
 * and checks whether the player can afford to take an order, using cached skill pieces and a coin
 * holder. It also turns skill IDs, statuses and rarities into display text or enums.
 * SocietiesExchangeLocalPool walks the cached server character list, keeps each character's
 * SkillTable rows of the requested rarity, and joins them with cached owned-skill data to mark
 * which cards can be offered or received.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.ServiceLocator;
using Utility.Singleton;
using Public.Tools;

namespace Lobby
{
    /// <summary>
    /// CLUB-EXCHANGE 共用定義
    /// </summary>
    public static class SocietiesExchangeDefine
    {
        /// <summary>交換單預設期限（48 小時）</summary>
        public const int OrderExpireHours = 48;

        /// <summary>
        /// Localization ID for the word that RemainLabel puts in front of the countdown.
        /// </summary>
        private const string LocIdRemaining = "44"; // 剩餘

        // 第一次有真值後記 offset = 真值 - 本機 UTC，之後 NowMs = 本機 + offset。
        private static long _serverTimeOffset;
        /// <summary>
        /// Stays false until the first positive server time arrives and is never reset, so later
        /// syncs only replace the offset.
        /// </summary>
        private static bool _serverTimeOffsetValid;

        public static long NowMs()
        {
            // Example: the server sent 1,000,500 while local UTC read 1,000,000, so the offset is
            // 500, and a later local reading of 1,002,000 returns 1,002,500. Before any sync the
            // ServerTimeStamp service is asked instead, and 0 is returned when that service is not
            // registered.
            if (_serverTimeOffsetValid) return LocalNowMs() + _serverTimeOffset;
            // 尚無 server 真值前：走 ServerTimeStamp.GetTimeStamp
            return MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>()?.GetTimeStamp() ?? 0;
        }

        /// <summary>有 server 回傳值就記下 offset；之後取時一律本機＋offset。</summary>
        public static void SyncServerNow(long serverNow)
        {
            // Zero or negative values are ignored, so they neither overwrite a stored offset nor
            // mark the offset valid.
            if (serverNow <= 0) return;
            _serverTimeOffset = serverNow - LocalNowMs();
            _serverTimeOffsetValid = true;
        }

        private static long LocalNowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>「剩餘 倒數」顯示字串。</summary>
        public static string RemainLabel(long remainMs)
        {
            // Joins the localized label, a space and the countdown text formatted by
            // SocietiesTimeText.
            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocIdRemaining) + " " + SocietiesTimeText.FormatCountdown(remainMs);
        }

        /// <summary>單次交換消耗碎片數（走 ClubSettingTable）。</summary>
        public static int PiecesPerTrade(SocietiesSkillRarity rarity)
        {
            // Both cost lookups index the table through RarityIndex, that is, the enum value minus
            // one.
            return ClubSettingTable.Inst.GetExchangePiece(RarityIndex(rarity));
        }

        /// <summary>單次交換消耗菁英幣數（走 ClubSettingTable）。</summary>
        public static int BadgePerTrade(SocietiesSkillRarity rarity)
        {
            return ClubSettingTable.Inst.GetExchangeBadge(RarityIndex(rarity));
        }

        /// <summary>交換最多候選卡片數（走 ClubSettingTable）</summary>
        public static int MaxOfferCandidates => ClubSettingTable.Inst.ExchangeOptions;

        /// <summary>
        /// Digit cap applied by SocietiesExchangeCoin.ChipNumber.
        /// </summary>
        public const int ChipDigitMax = 3;

        private const int FallbackBadgeMax = 99;

        public const int MaxWantCount = 5;

        /// <summary>菁英幣上限（走 ClubSettingTable）。表值 ≤ 0 時退回 fallback。</summary>
        public static int BadgeMax
        {
            get
            {
                // A missing table, or a table value of zero or less, falls back to
                // FallbackBadgeMax (99).
                int max = ClubSettingTable.Inst?.ExchangeBadgeMax ?? 0;
                return max > 0 ? max : FallbackBadgeMax;
            }
        }

        /// <summary>本機持有某技能的碎片數。</summary>
        public static long OwnedPieces(long skillID)
        {
            // Scans every group's rows and returns the Currency of the first row whose ID matches.
            // A missing cache, a missing list or no match gives 0.
            var skills = Singleton<CacheData>.Inst?.SkillListInfo?.Skills;
            if (skills == null) return 0;
            for (int i = 0; i < skills.Count; i++)
            {
                var rows = skills[i]?.Datas;
                if (rows == null) continue;
                for (int k = 0; k < rows.Count; k++)
                {
                    if (rows[k] != null && rows[k].ID == skillID) return rows[k].Currency;
                }
            }
            return 0;
        }

        /// <summary>交換單想要技能的稀有度；技能表查不到時退回交換單標示的稀有度。</summary>
        public static SocietiesSkillRarity WantRarity(SocietiesExchangeInfo order)
        {
            if (order == null) return SocietiesSkillRarity.None;
            // The skill table is keyed by int, so the long ID is narrowed before the lookup. An
            // unknown skill, or a RARITY string that does not parse, falls back to the rarity
            // marked on the order itself.
            var skill = Singleton<SkillTable>.Inst?.FindDataByID((int)order.WantSkillID);
            var rarity = skill != null ? ParseRarity(skill.RARITY) : SocietiesSkillRarity.None;
            return rarity == SocietiesSkillRarity.None ? order.RarityEnum : rarity;
        }

        /// <summary>接單所需碎片是否足夠（自己的單一律視為足夠）。</summary>
        public static bool HasPiecesForTake(SocietiesExchangeInfo order)
        {
            // Null orders and the player's own orders always pass.
            if (order == null || order.IsMine) return true;
            // Compares the owned pieces of the wanted skill with the piece cost for that skill's
            // rarity.
            return OwnedPieces(order.WantSkillID) >= PiecesPerTrade(WantRarity(order));
        }

        /// <summary>接單所需菁英幣是否足夠（自己的單或無持有資料時視為足夠）。</summary>
        public static bool HasBadgeForTake(SocietiesExchangeInfo order, SocietiesExchangeCoin coin)
        {
            // A null coin holder also counts as enough, so missing badge data never fails this
            // check.
            if (order == null || order.IsMine || coin == null) return true;
            var rarity = WantRarity(order);
            return coin.Get(rarity) >= BadgePerTrade(rarity);
        }

        /// <summary>
        /// True only when both the piece check and the badge check pass. Both derive the rarity
        /// through WantRarity.
        /// </summary>
        public static bool CanAffordTake(SocietiesExchangeInfo order, SocietiesExchangeCoin coin)
        {
            return HasPiecesForTake(order) && HasBadgeForTake(order, coin);
        }

        /// <summary>換得稀有度標籤（R/SR/SSR）</summary>
        public static string RarityLabel(SocietiesSkillRarity rarity)
        {
            switch (rarity)
            {
                case SocietiesSkillRarity.SR: return "SR";
                case SocietiesSkillRarity.SSR: return "SSR";
                // None and any rarity not listed above are labelled R.
                default: return "R";
            }
        }

        private static int RarityIndex(SocietiesSkillRarity rarity)
        {
            // Turns the enum into a zero-based table index by subtracting one, with no range check
            // here.
            return (int)rarity - 1;
        }

        public static string FormatTime(long unixMilli)
        {
            // Zero or negative timestamps give an empty string. Otherwise the time is shown in the
            // device's local zone as month/day hour:minute.
            if (unixMilli <= 0) return string.Empty;
            DateTimeOffset t = DateTimeOffset.FromUnixTimeMilliseconds(unixMilli).ToLocalTime();
            return t.ToString("MM/dd HH:mm");
        }

        /// <summary>技能物品 key，格式 {SkillID}-{CharacterID}，對不到技能/角色時回傳空字串。</summary>
        public static string SkillTargetID(long skillID)
        {
            // Non-positive IDs, unknown skills and skills without a positive CHARACTER_ID give an
            // empty key. For example, skill 1001 owned by character 7 gives "1001-7".
            if (skillID <= 0) return string.Empty;
            var skill = Singleton<SkillTable>.Inst?.FindDataByID((int)skillID);
            if (skill == null || skill.CHARACTER_ID <= 0) return string.Empty;
            return string.Format("{0}-{1}", skillID, skill.CHARACTER_ID);
        }

        public static string SkillName(long skillID)
        {
            if (skillID <= 0) return string.Empty;
            string targetID = SkillTargetID(skillID);
            // Every fallback in this method shows the raw ID, so skill 1001 becomes "#1001"
            // whenever the key, the item row, its message ID or the localized text is missing.
            if (string.IsNullOrEmpty(targetID)) return string.Format("#{0}", skillID);
            // Looks up the skill-piece item row by item type plus the skill-character key.
            var itemData = Singleton<ItemTable>.Inst.FindDataByType(PrizeTypeSkillCurrency, targetID);
            if (itemData == null || string.IsNullOrEmpty(itemData.MESSAGE_ID)) return string.Format("#{0}", skillID);
            string localized = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(itemData.MESSAGE_ID);
            return string.IsNullOrEmpty(localized) ? string.Format("#{0}", skillID) : localized;
        }

        public static string SkillOwnerName(long skillID)
        {
            if (skillID <= 0) return string.Empty;
            var skill = Singleton<SkillTable>.Inst?.FindDataByID((int)skillID);
            // Returns an empty name when the skill, its character ID or the character table is
            // missing.
            if (skill == null || skill.CHARACTER_ID <= 0 || Singleton<CharacterTable>.Inst == null) return string.Empty;
            var chr = Singleton<CharacterTable>.Inst.FindDataByID(skill.CHARACTER_ID);
            if (chr != null) return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(chr.CHARACTERS_NAME_ID.ToString());
            return string.Empty;
        }

        public static string WantLabel(List<long> wantSkillIDs)
        {
            if (wantSkillIDs == null || wantSkillIDs.Count == 0) return string.Empty;
            string first = SkillName(wantSkillIDs[0]);
            // Shows only the first skill's name. With more than one ID the pick-one text is
            // appended, so three IDs give "Name（3 選 1）".
            return wantSkillIDs.Count == 1 ? first : first + "（" + PickOneLabel(wantSkillIDs.Count) + "）";
        }

        /// <summary>OfferSkillID 候選名單標籤：1 個顯示名稱，多個附「N 選 1」，沒資料回空字串。</summary>
        public static string OfferLabel(List<long> offerSkillIDs)
        {
            if (offerSkillIDs == null || offerSkillIDs.Count == 0) return string.Empty;
            string first = SkillName(offerSkillIDs[0]);
            // Same format as WantLabel, applied to the offer candidates.
            return offerSkillIDs.Count == 1 ? first : first + "（" + PickOneLabel(offerSkillIDs.Count) + "）";
        }

        /// <summary>「N 選 1」標籤（N=候選數）。</summary>
        private static string PickOneLabel(int count)
        {
            string fmt = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocIdPickOne);
            // An empty localized format falls back to "{0} 選 1", and the candidate count fills
            // {0}.
            return string.Format(string.IsNullOrEmpty(fmt) ? "{0} 選 1" : fmt, count);
        }

        private const string LocIdPickOne = "31207";

        public static SocietiesExchangeStatus ParseStatus(string status)
        {
            // A null or empty status counts as Open.
            if (string.IsNullOrEmpty(status)) return SocietiesExchangeStatus.Open;
            // Matching is done in lower case, so "Expired" and "expired" map alike. "active" and
            // any unknown string fall through to Open.
            switch (status.ToLowerInvariant())
            {
                case StatusCompleted: return SocietiesExchangeStatus.Taken;
                case StatusCancelled: return SocietiesExchangeStatus.Cancelled;
                case StatusExpired: return SocietiesExchangeStatus.Expired;
                case StatusLeft: return SocietiesExchangeStatus.ForceClosed;
                default: return SocietiesExchangeStatus.Open;
            }
        }

        /// <summary>稀有度字串對應（server: "SSR"/"SR"/"R" 皆為大寫）</summary>
        public static SocietiesSkillRarity ParseRarity(string rarity)
        {
            // Matching here is case-sensitive, so "sr" yields None.
            switch (rarity)
            {
                case "SSR": return SocietiesSkillRarity.SSR;
                case "SR": return SocietiesSkillRarity.SR;
                case "R": return SocietiesSkillRarity.R;
                default: return SocietiesSkillRarity.None;
            }
        }

        /// <summary>技能碎片物品類型</summary>
        private const string PrizeTypeSkillCurrency = "SkillCurrency";

        // server 交換單狀態字串
        public const string StatusActive = "active";
        /// <summary>
        /// Server status strings are in lower case to match the ToLowerInvariant comparison in
        /// ParseStatus.
        /// </summary>
        private const string StatusCompleted = "completed";
        private const string StatusCancelled = "cancelled";
        private const string StatusExpired = "expired";
        private const string StatusLeft = "left";
    }

    /// <summary>
    /// 本機碎片池：以 server 角色清單 × 本機技能表 × 本機技能碎片組出可交換的技能卡清單。
    /// </summary>
    public static class SocietiesExchangeLocalPool
    {
        /// <summary>建出某稀有度下，各角色所掛技能的交換資訊。</summary>
        /// <param name="rarity">目標稀有度</param>
        public static List<SocietiesExchangeSkillInfo> Build(SocietiesSkillRarity rarity)
        {
            // Returns an empty list when the character cache or the skill table is missing.
            var list = new List<SocietiesExchangeSkillInfo>();
            // 角色來源：server 返回的角色清單
            var svrChars = Singleton<CacheData>.Inst?.CharacterListInfo?.Characters;
            if (svrChars == null || SkillTable.Inst == null) return list;
            // This rarity's piece cost decides CanOffer for every card built in this call.
            int piece = SocietiesExchangeDefine.PiecesPerTrade(rarity);
            // Without StaticData the limit is int.MaxValue, so a skill counts as max level only at
            // exactly that level.
            int maxLevel = StaticData.Inst != null ? StaticData.Inst.SkillMaxLevel : int.MaxValue;
            // Built once per call, so each skill row is matched by a dictionary lookup rather than
            // a nested scan.
            var owned = OwnedSkillIndex();
            for (int i = 0; i < svrChars.Count; i++)
            {
                if (svrChars[i] == null) continue;
                // 取該角色掛的技能
                var rows = SkillTable.Inst.FindDataByCharacter(svrChars[i].CharacterID);
                // A character with several skills of the requested rarity adds one card per skill.
                for (int k = 0; k < rows.Count; k++)
                {
                    var skill = rows[k];
                    if (SocietiesExchangeDefine.ParseRarity(skill.RARITY) != rarity) continue;
                    // Skills with no cached data get zero pieces and are never max level. They can
                    // be received, but can be offered only when the piece cost is zero or less.
                    owned.TryGetValue(skill.SKILL_ID, out var local);
                    long currency = local?.Currency ?? 0;
                    bool isMaxLevel = local != null && local.Level >= maxLevel;
                    // Equipped is always false on cards built here.
                    list.Add(new SocietiesExchangeSkillInfo
                    {
                        SkillID = skill.SKILL_ID,
                        Owned = currency,
                        MaxLevel = isMaxLevel,
                        Equipped = false,
                        CanReceive = !isMaxLevel, // 未滿級才能換得
                        CanOffer = currency >= piece
                    });
                }
            }
            return list;
        }

        /// <summary>本機技能 id → 技能資料（跳過空項）。</summary>
        private static Dictionary<int, SkillsInfo> OwnedSkillIndex()
        {
            // A repeated ID overwrites the earlier row, whereas OwnedPieces stops at the first
            // match.
            var dict = new Dictionary<int, SkillsInfo>();
            var skills = Singleton<CacheData>.Inst?.SkillListInfo?.Skills;
            if (skills == null) return dict;
            for (int i = 0; i < skills.Count; i++)
            {
                var rows = skills[i]?.Datas;
                if (rows == null) continue;
                for (int k = 0; k < rows.Count; k++)
                {
                    if (rows[k] == null) continue;
                    dict[rows[k].ID] = rows[k];
                }
            }
            return dict;
        }
    }
}
