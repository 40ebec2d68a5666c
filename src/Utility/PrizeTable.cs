/*
 * Parses prize definitions from JSON into a wrapper list and a dictionary keyed by wrapper ID. It
 * also holds fixed maps from reward type keys to a PrizeType and TargetID pair. GetSelfPrizeTypes
 * copies the general map and adds the current season's activity coin from SeasonTable.
 * FindRandSkillCurrencyRarity looks up the item behind a prize's RandSkillCurrency entry in
 * ItemTable and returns its RARITY. As in the other tables, null or empty input records False and
 * keeps earlier data.
 */
using System.Collections.Generic;

namespace Utility
{
    public class PrizeTable : Singleton.Singleton<PrizeTable>
    {
        private Dictionary<int, PrizeInfo> _prizeDict;
        private List<PrizeParse> _allPrizes;


        /// <summary>
        /// Each key maps to a PrizeType plus a TargetID held as a string.
        /// </summary>
        public Dictionary<string, PrizesTypeItemInput> PrizesTypeItemDictionary { get; } = new()
        {
            { "R", new PrizesTypeItemInput(){PrizeType = "SkillCrystal", TargetID = "1"} },
            { "SR", new PrizesTypeItemInput(){PrizeType = "SkillCrystal", TargetID = "2"} },
            { "SSR", new PrizesTypeItemInput(){PrizeType = "SkillCrystal", TargetID = "3"} },
            { "Gold", new PrizesTypeItemInput(){PrizeType = "GoldCoin", TargetID = "0"} },
            { "GammaPaid", new PrizesTypeItemInput() { PrizeType = "GammaCoin", TargetID = "1" } },
            { "GammaFree", new PrizesTypeItemInput() { PrizeType = "GammaCoin", TargetID = "2" } },
            { "SkinTicket", new PrizesTypeItemInput(){PrizeType = "SkinTicket", TargetID = "0"} },
            { "EventTicket", new PrizesTypeItemInput(){PrizeType = "EventTicket", TargetID = "0"} },
            { "GeneralTicket", new PrizesTypeItemInput(){PrizeType = "GeneralTicket", TargetID = "0"} },
            { "SkillEther", new PrizesTypeItemInput(){PrizeType = "SkillEther", TargetID = "0"} },
            { "ActivityCoin", new PrizesTypeItemInput(){PrizeType = "ActivityCoin", TargetID = "1"} },
            { "ClubMedal", new PrizesTypeItemInput(){PrizeType = "ClubMedal", TargetID = "0"} },
            { "ClubSkillExchangeVoucher_1", new PrizesTypeItemInput(){PrizeType = "ClubSkillExchangeVoucher", TargetID = "1"} },
            { "ClubSkillExchangeVoucher_2", new PrizesTypeItemInput(){PrizeType = "ClubSkillExchangeVoucher", TargetID = "2"} },
            { "ClubSkillExchangeVoucher_3", new PrizesTypeItemInput(){PrizeType = "ClubSkillExchangeVoucher", TargetID = "3"} }
        };

        /// <summary>
        /// Overlaps the general map: ClubMedal, the three vouchers and both Gamma entries appear in
        /// both, and ClubRaceMedal appears only here.
        /// </summary>
        public Dictionary<string, PrizesTypeItemInput> ClubPrizesTypeItemDictionary { get; } = new()
        {
            { "ClubMedal", new PrizesTypeItemInput(){PrizeType = "ClubMedal", TargetID = "0"} },
            { "ClubRaceMedal", new PrizesTypeItemInput(){PrizeType = "ClubRaceMedal", TargetID = "0"} },
            { "ClubSkillExchangeVoucher_1", new PrizesTypeItemInput(){PrizeType = "ClubSkillExchangeVoucher", TargetID = "1"} },
            { "ClubSkillExchangeVoucher_2", new PrizesTypeItemInput(){PrizeType = "ClubSkillExchangeVoucher", TargetID = "2"} },
            { "ClubSkillExchangeVoucher_3", new PrizesTypeItemInput(){PrizeType = "ClubSkillExchangeVoucher", TargetID = "3"} },
            { "GammaPaid", new PrizesTypeItemInput() { PrizeType = "GammaCoin", TargetID = "1" } },
            { "GammaFree", new PrizesTypeItemInput() { PrizeType = "GammaCoin", TargetID = "2" } }
        };

        // 本人獎勵池 = 固定類別 + 當前季的活動幣。
        // 每次呼叫回淺拷貝；呼叫端可自由覆寫 TargetID。
        public List<PrizesTypeItemInput> GetSelfPrizeTypes(long nowMs)
        {
            // The extra slot leaves room for the season coin added below.
            List<PrizesTypeItemInput> list = new List<PrizesTypeItemInput>(PrizesTypeItemDictionary.Count + 1);
            foreach (PrizesTypeItemInput source in PrizesTypeItemDictionary.Values)
            {
                // Each entry is copied, so a caller that changes TargetID on the result does not
                // change the shared dictionary values.
                list.Add(new PrizesTypeItemInput { PrizeType = source.PrizeType, TargetID = source.TargetID });
            }

            string seasonCoin = Singleton.Singleton<SeasonTable>.Inst.GetCurrentSeasonCoinTargetID(nowMs);
            // The season coin is added only when it is non-empty and not already an ActivityCoin
            // with that TargetID. For example, "1" matches the fixed ActivityCoin entry and adds
            // nothing, while "3" adds a second ActivityCoin entry.
            if (!string.IsNullOrEmpty(seasonCoin)
                && !list.Exists(x => x.PrizeType == "ActivityCoin"
                                  && x.TargetID == seasonCoin))
            {
                list.Add(new PrizesTypeItemInput { PrizeType = "ActivityCoin", TargetID = seasonCoin });
            }
            return list;
        }

        public List<PrizeParse> PrizeParses
        {
            // The setter replaces only the list. FindDataByID still reads the dictionary built by
            // the last SaveData.
            get { return _allPrizes; }
            set { _allPrizes = value; }
        }

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("Prize _ False");
                return;
            }
            Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("Prize _ True");

            List<PrizeParse> list = TableJson.DeserializeList<PrizeParse>(data, "Prize");
            int estimatedCount = list.Count;
            _allPrizes = new List<PrizeParse>(estimatedCount);
            _prizeDict = new Dictionary<int, PrizeInfo>(estimatedCount);

            foreach (PrizeParse item in list)
            {
                if (item?.Setting != null)
                {
                    _allPrizes.Add(item);
                    // Keyed by the wrapper ID, not the setting's PRIZE_ID. With duplicate IDs the
                    // list keeps both rows and the dictionary keeps the last.
                    _prizeDict[item.ID] = item.Setting;
                }
            }
        }

        public PrizeInfo FindDataByID(int id)
        {
            if (_prizeDict != null && _prizeDict.TryGetValue(id, out PrizeInfo data))
                return data;
            return null;
        }

        // 取獎勵內 RandSkillCurrency（隨機碎片）品項的稀有度字串。
        // 回傳 null 代表該獎勵無碎片品項。
        public static string FindRandSkillCurrencyRarity(PrizeInfo prize)
        {
            // A null prize or a null PRIZE_SETTING returns null, the same as having no
            // RandSkillCurrency entry.
            if (prize?.PRIZE_SETTING == null)
            {
                return null;
            }
            foreach (PrizeSetting setting in prize.PRIZE_SETTING)
            {
                // Only the first RandSkillCurrency entry is used; the method returns from inside
                // the loop.
                if (setting == null || setting.PRIZE_TYPE != "RandSkillCurrency")
                {
                    continue;
                }
                ItemClass item = Singleton.Singleton<ItemTable>.Inst.FindDataByType(setting.PRIZE_TYPE, setting.TARGET_ID);
                // When the entry exists but the item or its rarity is missing, the result is an
                // empty string, not null. This lets callers tell an unknown rarity apart from a
                // prize with no RandSkillCurrency entry.
                return item?.RARITY ?? string.Empty;
            }
            return null;
        }
    }

    [System.Serializable]
    public class PrizeParse
    {
        public int ID;
        public PrizeInfo Setting;
    }

    public class PrizeInfo
    {
        public string OPENING_ANIMATION;
        public int PRIZE_ID;
        /// <summary>
        /// Starts as an empty list for objects built in code. FindRandSkillCurrencyRarity still
        /// checks for null.
        /// </summary>
        public List<PrizeSetting> PRIZE_SETTING = new();
        public string ICON_ID;
        public int NAME_ID;
        public int TIP;
    }

    [System.Serializable]
    public class PrizeSetting
    {
        public string ITEM_NAME;
        public string PRIZE_TYPE;
        public int QUANTITY;
        public string TARGET_ID;
    }
}
