/*
 * Builds the view data for the skill-exchange picker: character dropdown entries, and rarity
 * blocks of skill cards for the wanted skill, the offered skills and a take-order's offer list.
 * Each builder starts from BuildBlocks, which reads the cached character and skill data and the
 * static tables, then sets every card's Picked, Pickable or Blocked state and may drop blocked
 * cards. Blocked cards get their reason text and toast ID through Block, and every displayed
 * string goes through Localized, which falls back to the built-in text. The builders return new
 * objects on each call and keep no state between calls.
 */
using System.Collections.Generic;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 技能交換選單中的一個稀有度區塊。
    /// </summary>
    public class SocietiesExchangeRarityBlock
    {
        public SocietiesSkillRarity Rarity;
        public string Title = string.Empty;
        /// <summary>區塊說明（例「每招預扣 4 片」）。</summary>
        public string Note = string.Empty;
        /// <summary>
        /// Filled by BuildBlocks or BuildTakeCandidates; ApplyHideFilter may later remove Hideable
        /// cards from it.
        /// </summary>
        public readonly List<SocietiesExchangeCard> Cards = new List<SocietiesExchangeCard>();
    }

    /// <summary>
    /// The builders below fill only Blocks, and BuildOffer also fills RuleText and PickedCountText;
    /// the Characters list comes from BuildCharacters separately.
    /// </summary>
    public class SocietiesExchangePickSnapshot
    {
        /// <summary>供下拉選單使用的角色清單。</summary>
        public readonly List<SocietiesExchangeCharacterEntry> Characters = new List<SocietiesExchangeCharacterEntry>();
        /// <summary>稀有度區塊。</summary>
        public readonly List<SocietiesExchangeRarityBlock> Blocks = new List<SocietiesExchangeRarityBlock>();
        /// <summary>規則文字（例「只能用 SR 技能來交換」）。</summary>
        public string RuleText = string.Empty;
        /// <summary>已選數量文字（例「已選 1／3」）。</summary>
        public string PickedCountText = string.Empty;
    }

    public static class SocietiesExchangePickDefine
    {
        /// <summary>角色下拉選單的「全部」項目。</summary>
        public const long AllCharacters = -1;

        // 本地化字串 ID。
        private const string LocOwnedNeed = "31725";
        /// <summary>
        /// Each ID is paired at its use site with a fallback text that is shown when the lookup
        /// returns nothing.
        /// </summary>
        private const string LocMaxLevel = "31728";
        private const string LocPickedCount = "31726";
        private const string LocInOrder = "31727";
        private const string LocOnlySameRarity = "31729";
        private const string LocOfferMax = "31730";
        private const string LocPiecesNotEnough = "31734";
        private const string LocRarityMismatch = "31203";
        private const string LocSkillNotOwned = "31202";
        private const string LocTakeGain = "31750";
        /// <summary>
        /// Format fallback for LocTakeGain; {0} is the fixed piece count for the order's rarity.
        /// </summary>
        private const string TxtTakeGain = "可獲得 {0} 片";

        /// <summary>
        /// Passed as the toast ID only when pieces are not enough; every other Block call uses its
        /// localization ID as the toast.
        /// </summary>
        private const string ErrPiecesNotEnough = "696";

        /// <summary>區塊的固定顯示順序：SSR／SR／R，即使沒有卡也顯示。</summary>
        private static readonly SocietiesSkillRarity[] BlockOrder = { SocietiesSkillRarity.SSR, SocietiesSkillRarity.SR, SocietiesSkillRarity.R };
        private const string LocPiecesPerSkill = "31747";
        private const string TxtPiecesPerSkill = "每招預扣 {0} 片";

        /// <summary>角色下拉選單項目：自己擁有的角色，必要時附「全部」。</summary>
        public static List<SocietiesExchangeCharacterEntry> BuildCharacters(long pickedCharacterID, bool includeAll = false)
        {
            var list = new List<SocietiesExchangeCharacterEntry>();
            // If the cache or the character table is missing, the list comes back empty, even when
            // includeAll is true.
            var datas = Utility.Singleton.Singleton<CacheData>.Inst?.CharacterListInfo?.Characters;
            var table = Utility.Singleton.Singleton<CharacterTable>.Inst;
            if (datas == null || table == null)
            {
                return list;
            }
            // The "All" entry goes first, so with includeAll it becomes the fallback that
            // DefaultCharacterID picks.
            if (includeAll)
            {
                list.Add(new SocietiesExchangeCharacterEntry
                {
                    CharacterID = AllCharacters,
                    Picked = pickedCharacterID == AllCharacters
                });
            }
            for (int i = 0; i < datas.Count; i++)
            {
                var info = datas[i];
                if (info == null)
                {
                    continue;
                }
                var cfg = table.FindDataByID(info.CharacterID);
                if (cfg == null)
                {
                    continue;    // 無法建立技能卡（不知道角色的技能集）
                }
                list.Add(new SocietiesExchangeCharacterEntry
                {
                    CharacterID = info.CharacterID,
                    SkinID = cfg.CHARACTERS_SKINS != null && cfg.CHARACTERS_SKINS.Count > 0 ? cfg.CHARACTERS_SKINS[0] : 0,
                    Name = Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(cfg.CHARACTERS_NAME_ID.ToString()),
                    Picked = info.CharacterID == pickedCharacterID
                });
            }
            return list;
        }

        /// <summary>
        /// Keeps current if it is still in the list, otherwise falls back to the first entry;
        /// returns 0 for a null or empty list. Example: entries [-1, 5, 8] with current 8 give 8,
        /// and with current 3 they give -1.
        /// </summary>
        public static long DefaultCharacterID(List<SocietiesExchangeCharacterEntry> characters, long current)
        {
            if (characters == null || characters.Count == 0)
            {
                return 0;
            }
            for (int i = 0; i < characters.Count; i++)
            {
                if (characters[i].CharacterID == current)
                {
                    return current;
                }
            }
            return characters[0].CharacterID;
        }

        /// <summary>
        /// Want 手牌的區塊清單：
        /// 選定角色的所有技能照稀有度分區，依 SSR／SR／R 固定順序列出（即使沒有卡）；
        /// 已滿等的技能不可選。
        /// hideUnavailable=true 時，不可選的技能從列表移除（見 SocietiesExchangeCard.Hideable）。
        /// </summary>
        public static SocietiesExchangePickSnapshot BuildWant(long characterID, long pickedSkillID, bool hideUnavailable = false)
        {
            var snap = new SocietiesExchangePickSnapshot();
            var blocks = BuildBlocks(characterID);
            foreach (var block in blocks)
            {
                // The want list shows no per-block note; only BuildOffer writes one.
                block.Note = string.Empty;
                for (int i = 0; i < block.Cards.Count; i++)
                {
                    var card = block.Cards[i];
                    // The max-level check runs before the picked check, so a max-level skill never
                    // shows as Picked even if its ID equals pickedSkillID.
                    if (card.MaxLevel)
                    {
                        Block(card, LocMaxLevel, "已滿等");
                        continue;
                    }
                    card.State = card.SkillID == pickedSkillID ? SocietiesExchangeCardState.Picked : SocietiesExchangeCardState.Pickable;
                }
                ApplyHideFilter(block, hideUnavailable);
                snap.Blocks.Add(block);
            }

            return snap;
        }

        /// <summary>
        /// Offer 手牌的區塊清單（依想要方條件）：
        /// 只有與 want【同稀有度】的技能可選；【持有數量足以換出】才可選；
        /// 選中 maxOptions 個後其餘變灰；被掛單佔用的技能變灰。
        /// 不限角色（characterID = AllCharacters）時，由各擁有角色的區塊合併。
        /// </summary>
        public static SocietiesExchangePickSnapshot BuildOffer(
            long characterID, SocietiesSkillRarity wantRarity, long wantSkillID,
            ICollection<long> pickedSkillIDs, ICollection<long> lockedByOrders, int maxOptions, bool hideUnavailable = false)
        {
            var snap = new SocietiesExchangePickSnapshot();
            // Example: maxOptions 3 with 3 picked IDs makes full true; maxOptions 0 never makes it
            // true.
            int picked = pickedSkillIDs?.Count ?? 0;
            bool full = maxOptions > 0 && picked >= maxOptions;   // 0 = 不設上限
            // AllCharacters merges the blocks of every owned character by position; any other ID
            // builds just that character's three blocks.
            var blocks = characterID == AllCharacters
                ? BuildBlocks(OwnedCharacterIDs())
                : BuildBlocks(characterID);
            foreach (var block in blocks)
            {
                bool rarityOK = block.Rarity == wantRarity;
                // Matching blocks note the pieces held back per skill, and every other block notes
                // the rarity mismatch.
                block.Note = rarityOK ? string.Format(Localized(LocPiecesPerSkill, TxtPiecesPerSkill), SocietiesExchangeDefine.PiecesPerTrade(block.Rarity)) : Localized(LocRarityMismatch, "稀有度不符");
                // Drops the wanted skill from every block so it cannot also be offered; a
                // wantSkillID of 0 or less removes nothing.
                if (wantSkillID > 0)
                {
                    block.Cards.RemoveAll(c => c.SkillID == wantSkillID);
                }
                for (int i = 0; i < block.Cards.Count; i++)
                {
                    var card = block.Cards[i];
                    // The checks run in a fixed order: an already picked skill stays Picked even
                    // if it would now fail a rarity, order-lock, pieces or quota check.
                    if (pickedSkillIDs != null && pickedSkillIDs.Contains(card.SkillID))
                    {
                        card.State = SocietiesExchangeCardState.Picked;
                        continue;
                    }
                    if (!rarityOK)
                    {
                        Block(card, LocRarityMismatch, "稀有度不符");
                        continue;
                    }
                    if (lockedByOrders != null && lockedByOrders.Contains(card.SkillID))
                    {
                        Block(card, LocInOrder, "掛單使用中");
                        continue;
                    }
                    // Example: 3 pieces held against 4 needed blocks the card with the
                    // pieces-not-enough toast.
                    if (card.Owned < card.Need)
                    {
                        Block(card, LocPiecesNotEnough, "碎片不足", ErrPiecesNotEnough);
                        continue;
                    }
                    // Set directly instead of through Block, so no reason or toast is attached and
                    // Hideable is not set here, which keeps these cards visible when
                    // hideUnavailable is true.
                    if (full)
                    {
                        card.State = SocietiesExchangeCardState.Blocked;    // 額度已滿
                        continue;
                    }
                    card.State = SocietiesExchangeCardState.Pickable;
                }
                ApplyHideFilter(block, hideUnavailable);
                snap.Blocks.Add(block);
            }

            snap.RuleText = string.Format(Localized(LocOnlySameRarity, "只能用 {0} 技能來換"), SocietiesExchangeDefine.RarityLabel(wantRarity));
            // Shows the picked count over maxOptions as given, including when it is 0.
            snap.PickedCountText = string.Format(Localized(LocPickedCount, "已選 {0}／{1}"), picked, maxOptions);
            return snap;
        }

        /// <summary>
        /// 代換（isTake）Offer 的挑選清單：只列出掛單提供的技能（單區塊），
        /// 每個技能可獲得的片數依掛單稀有度固定；無法選擇的技能顯示原因。
        /// </summary>
        public static SocietiesExchangePickSnapshot BuildTakeCandidates(SocietiesExchangeInfo order, long pickedSkillID)
        {
            var snap = new SocietiesExchangePickSnapshot();
            // A null order yields a snapshot with no blocks at all.
            if (order == null)
            {
                return snap;
            }
            var rarity = order.RarityEnum;
            // Every card in the order shares the same rarity, so each shows the same gain.
            int need = SocietiesExchangeDefine.PiecesPerTrade(rarity);
            var block = new SocietiesExchangeRarityBlock { Rarity = rarity, Title = SocietiesExchangeDefine.RarityLabel(rarity) };
            var list = order.OfferSkillID;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                long skillID = list[i];
                var card = new SocietiesExchangeCard
                {
                    SkillID = skillID,
                    Name = SocietiesExchangeDefine.SkillName(skillID),
                    Rarity = rarity,
                    Need = need,                                      // 代換成功固定獲得該稀有度的量
                    CountText = string.Format(Localized(LocTakeGain, TxtTakeGain), need)
                };
                // The picked check comes first, and IsOfferSelectable is given the list index, so
                // the check follows the position in OfferSkillID rather than the skill ID.
                if (skillID == pickedSkillID)
                {
                    card.State = SocietiesExchangeCardState.Picked;
                }
                else if (!order.IsOfferSelectable(i))
                {
                    Block(card, LocSkillNotOwned, "尚未取得該角色");
                }
                else
                {
                    card.State = SocietiesExchangeCardState.Pickable;
                }
                block.Cards.Add(card);
            }
            snap.Blocks.Add(block);
            return snap;
        }

        /// <summary>
        /// Message text for when the offer quota set by maxOptions is reached.
        /// </summary>
        public static string OfferFullText(int maxOptions) => string.Format(Localized(LocOfferMax, "最多可提供 {0} 個技能"), maxOptions);

        /// <summary>自己未結束的掛單所提供的技能 ID。</summary>
        public static HashSet<long> LockedByOrders(List<SocietiesExchangeInfo> myOpenOrders)
        {
            // A set, so a skill offered by several open orders appears once; null orders or offer
            // lists are skipped.
            var set = new HashSet<long>();
            if (myOpenOrders == null)
            {
                return set;
            }
            for (int i = 0; i < myOpenOrders.Count; i++)
            {
                var offers = myOpenOrders[i]?.OfferSkillID;
                if (offers == null)
                {
                    continue;
                }
                for (int j = 0; j < offers.Count; j++)
                {
                    set.Add(offers[j]);
                }
            }
            return set;
        }

        /// <summary>所有自己擁有角色的角色 ID。</summary>
        private static List<long> OwnedCharacterIDs()
        {
            var list = new List<long>();
            var datas = Utility.Singleton.Singleton<CacheData>.Inst?.CharacterListInfo?.Characters;
            // Null entries are skipped; the IDs keep the cache's order.
            for (int i = 0; datas != null && i < datas.Count; i++)
            {
                if (datas[i] != null)
                {
                    list.Add(datas[i].CharacterID);
                }
            }
            return list;
        }

        /// <summary>跨角色：第 n 區 = 各角色第 n 個稀有度區的技能合併。</summary>
        private static IEnumerable<SocietiesExchangeRarityBlock> BuildBlocks(List<long> characterIDs)
        {
            // The first character's block objects become the merged containers, and later
            // characters' cards are appended by position. Each per-character call yields SSR, SR,
            // R in that order, so a position is also a rarity. Example: A with card counts [2, 1,
            // 0] and B with [1, 0, 3] merge to [3, 1, 3].
            var merged = new List<SocietiesExchangeRarityBlock>();
            for (int c = 0; c < characterIDs.Count; c++)
            {
                int idx = 0;
                foreach (var block in BuildBlocks(characterIDs[c]))
                {
                    if (merged.Count <= idx)
                    {
                        merged.Add(block);
                    }
                    else
                    {
                        merged[idx].Cards.AddRange(block.Cards);
                    }
                    idx++;
                }
            }
            // With no characters, BuildBlocks(0) gives the three empty rarity blocks, so callers
            // still get the fixed SSR, SR, R layout.
            if (merged.Count == 0)
            {
                foreach (var block in BuildBlocks(0))
                {
                    merged.Add(block);    // 沒有任何角色資料時，退回默認空區塊
                }
            }
            return merged;
        }

        /// <summary>
        /// 角色所有技能依稀有度分三區（SSR→SR→R 固定順序，即使沒有卡也列出）；
        /// 每張卡帶自己的等級／持有量／需求片數。
        /// </summary>
        private static IEnumerable<SocietiesExchangeRarityBlock> BuildBlocks(long characterID)
        {
            // Pre-seeded with all three rarities so each block exists and is yielded even when it
            // has no skills.
            var byRarity = new Dictionary<SocietiesSkillRarity, SocietiesExchangeRarityBlock>();
            for (int i = 0; i < BlockOrder.Length; i++)
            {
                byRarity[BlockOrder[i]] = new SocietiesExchangeRarityBlock { Rarity = BlockOrder[i], Title = SocietiesExchangeDefine.RarityLabel(BlockOrder[i]) };
            }
            // An ID of 0 or less, or a missing skill table, gives no skills, leaving the three
            // blocks empty.
            var skills = characterID > 0 && Utility.Singleton.Singleton<SkillTable>.Inst != null
                ? Utility.Singleton.Singleton<SkillTable>.Inst.FindDataByCharacter((int)characterID)
                : null;
            // Without StaticData the cap is int.MaxValue, so no card is marked MaxLevel.
            int maxLevel = Utility.Singleton.Singleton<StaticData>.Inst != null ? Utility.Singleton.Singleton<StaticData>.Inst.SkillMaxLevel : int.MaxValue;
            var owned = OwnedSkillIndex();
            for (int i = 0; skills != null && i < skills.Count; i++)
            {
                var skill = skills[i];
                if (skill == null)
                {
                    continue;
                }
                // Unparsed rarities count as R; any parsed rarity outside BlockOrder is skipped by
                // the lookup below.
                var rarity = SocietiesExchangeDefine.ParseRarity(skill.RARITY);
                if (rarity == SocietiesSkillRarity.None)
                {
                    rarity = SocietiesSkillRarity.R;
                }
                SocietiesExchangeRarityBlock block;
                if (!byRarity.TryGetValue(rarity, out block))
                {
                    continue;
                }
                // A skill the player does not own gives Level 0, Owned 0 and MaxLevel false.
                owned.TryGetValue(skill.SKILL_ID, out var own);
                int need = SocietiesExchangeDefine.PiecesPerTrade(rarity);
                long count = own != null ? own.Currency : 0;
                block.Cards.Add(new SocietiesExchangeCard
                {
                    SkillID = skill.SKILL_ID,
                    Name = SocietiesExchangeDefine.SkillName(skill.SKILL_ID),
                    Level = own != null ? own.Level : 0,
                    MaxLevel = own != null && own.Level >= maxLevel,
                    Owned = count,
                    Need = need,
                    Rarity = rarity,
                    CountText = string.Format(Localized(LocOwnedNeed, "持有 {0}／需 {1}"), count, need)
                });
            }
            // This method is an iterator, so none of the body above runs until the caller
            // enumerates it, and every enumeration builds new blocks and reads the caches again.
            for (int i = 0; i < BlockOrder.Length; i++)
            {
                yield return byRarity[BlockOrder[i]];
            }
        }

        /// <summary>
        /// Indexes every owned skill entry by ID across all cached lists; if an ID appears more
        /// than once, the last entry wins.
        /// </summary>
        private static Dictionary<int, SkillsInfo> OwnedSkillIndex()
        {
            var index = new Dictionary<int, SkillsInfo>();
            var lists = Utility.Singleton.Singleton<CacheData>.Inst?.SkillListInfo?.Skills;
            for (int i = 0; lists != null && i < lists.Count; i++)
            {
                var datas = lists[i]?.Datas;
                for (int j = 0; datas != null && j < datas.Count; j++)
                {
                    if (datas[j] != null)
                    {
                        index[datas[j].ID] = datas[j];
                    }
                }
            }
            return index;
        }

        private static void ApplyHideFilter(SocietiesExchangeRarityBlock block, bool hideUnavailable)
        {
            if (!hideUnavailable || block == null)
            {
                return;
            }
            // Removes only cards that Block flagged; null cards are left in place.
            block.Cards.RemoveAll(card => card != null && card.Hideable);
        }

        /// <summary>
        /// Marks a card unselectable with a localized reason; the toast ID defaults to locID, and
        /// Hideable lets ApplyHideFilter remove the card.
        /// </summary>
        private static void Block(SocietiesExchangeCard card, string locID, string fallback, string toastID = null)
        {
            card.State = SocietiesExchangeCardState.Blocked;
            card.BlockedReason = Localized(locID, fallback);
            card.BlockedToastID = toastID ?? locID;
            card.Hideable = true;
        }

        private static string Localized(string id, string fallback)
        {
            string text = Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(id);
            // A null or empty lookup result falls back to the built-in text.
            return string.IsNullOrEmpty(text) ? fallback : text;
        }
    }

    /// <summary>確認框可帶入的資料。</summary>
    public class SocietiesExchangePickSummary
    {
        public long WantSkillID;
        public SocietiesSkillRarity Rarity;
        public int Pieces;
        /// <summary>提供的技能 ID。</summary>
        public readonly List<long> Offers = new List<long>();
        public int MaxOffers;
    }
}
