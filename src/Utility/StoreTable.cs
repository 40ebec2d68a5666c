/*
 * Loads store product rows and builds several lookups in a single SaveData pass. They cover
 * STORE_ID, ITEM_TYPE (both the last row and the full list), PURCHASE_LOCATION, and the number
 * after the first dash in ITEM_TARGET, plus a pass-card list and one first-reserve entry. The
 * query methods read those indexes. The season, pass-card, character and skin queries also consult
 * ItemTable or SeasonTable, so their results depend on what those tables hold. StoreClass adds
 * helpers for sale windows and display amounts, and for picking the product code for the running
 * platform and environment, which GetRealMoneyProductCodes uses to list purchasable codes.
 */
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    public class StoreTable : Singleton<StoreTable>
    {
        /// <summary>
        /// The ITEM_TYPE value whose rows SaveData collects into _passCardList.
        /// </summary>
        private const string PASS_CARD_ITEM_TYPE = "真錢買通行證";
        /// <summary>
        /// The PRICE_UNIT value that marks a product as bought with real money, used by IsRealMoney
        /// and GetRealMoneyProductCodes.
        /// </summary>
        private const string PRICE_UNIT_REAL_MONEY = "真錢";

        private Dictionary<int, StoreClass> _storeDictByID;
        private Dictionary<string, StoreClass> _storeDictByType;
        private Dictionary<string, List<StoreClass>> _storeListByType;
        private Dictionary<string, List<StoreClass>> _storeListByLocation;
        private Dictionary<int, List<StoreClass>> _storeListByConditionTargetID;
        private List<StoreClass> _passCardList;
        /// <summary>
        /// Set to the last row whose ITEM_TYPE equals the literal checked in SaveData. It is not
        /// reset when SaveData starts, so a reload with no such row keeps the earlier entry. It is
        /// null until a match is seen.
        /// </summary>
        private StoreClass _firstReserve;
        private List<StoreClass> _allStores;

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add("Store _ False");
                return;
            }

            Singleton<TableCheck>.Inst.CheckTableList.Add("Store _ True");

            var storeList = TableJson.DeserializeList<StoreParse>(data, "Store");

            int perSize = storeList.Count;
            _allStores = new List<StoreClass>(perSize);
            _storeDictByID = new Dictionary<int, StoreClass>(perSize);
            _storeDictByType = new Dictionary<string, StoreClass>(perSize);
            _storeListByType = new Dictionary<string, List<StoreClass>>();
            _storeListByLocation = new Dictionary<string, List<StoreClass>>();
            _storeListByConditionTargetID = new Dictionary<int, List<StoreClass>>();
            _passCardList = new List<StoreClass>();

            foreach (StoreParse storeParse in storeList)
            {
                if (storeParse?.Setting == null) continue;

                var store = storeParse.Setting;
                _allStores.Add(store);

                // 建立編號索引
                _storeDictByID[store.STORE_ID] = store;

                // 建立道具類別索引
                if (!string.IsNullOrEmpty(store.ITEM_TYPE))
                {
                    // Only the last row of each ITEM_TYPE stays here, so FindType returns that row
                    // while FindAllByType returns all of them in load order.
                    _storeDictByType[store.ITEM_TYPE] = store;

                    // 建立道具類別列表
                    if (!_storeListByType.ContainsKey(store.ITEM_TYPE))
                    {
                        _storeListByType[store.ITEM_TYPE] = new List<StoreClass>();
                    }
                    _storeListByType[store.ITEM_TYPE].Add(store);

                    // Pass cards and the first-reserve row are both chosen by an exact ITEM_TYPE
                    // match, so a row can be only one of them.
                    if (store.ITEM_TYPE == PASS_CARD_ITEM_TYPE)
                    {
                        _passCardList.Add(store);
                    }
                    else if (store.ITEM_TYPE == "首充")
                    {
                        _firstReserve = store;
                    }
                }

                // 建立花費行為列表
                if (!string.IsNullOrEmpty(store.PURCHASE_LOCATION))
                {
                    if (!_storeListByLocation.ContainsKey(store.PURCHASE_LOCATION))
                    {
                        _storeListByLocation[store.PURCHASE_LOCATION] = new List<StoreClass>();
                    }
                    _storeListByLocation[store.PURCHASE_LOCATION].Add(store);
                }

                // 建立條件目標ID列表
                if (!string.IsNullOrEmpty(store.ITEM_TARGET))
                {
                    // Only the part after the first dash counts. "A-12" is indexed under 12 and
                    // "A-5-7" under 5, while "A", "A-x" and "A-0" are not indexed.
                    var targetParts = store.ITEM_TARGET.Split('-');
                    if (targetParts.Length >= 2 && int.TryParse(targetParts[1], out int targetID) && targetID > 0)
                    {
                        if (!_storeListByConditionTargetID.ContainsKey(targetID))
                        {
                            _storeListByConditionTargetID[targetID] = new List<StoreClass>();
                        }
                        _storeListByConditionTargetID[targetID].Add(store);
                    }
                }
            }
        }

        public StoreClass FindDataByID(int id)
        {
            if (_storeDictByID != null && _storeDictByID.TryGetValue(id, out StoreClass store))
            {
                return store;
            }

            return null;
        }

        /// <summary>
        /// 調用所有通行證
        /// </summary>
        /// <returns></returns>
        public List<StoreClass> FindPassCard()
        {
            // Returns the stored list, so caller changes persist. A new empty list comes back
            // before SaveData has loaded data.
            return _passCardList ?? new List<StoreClass>();
        }

        /// <summary>
        /// 取得所有賽季通行證（PRIZE_TYPE = SeasonPassTicket）
        /// </summary>
        public List<StoreClass> FindSeasonPassCards()
        {
            var result = new List<StoreClass>();
            // Keeps pass-card order. It drops cards with no ITEM_NAME and cards whose ItemTable
            // entry is missing or has another PRIZE_TYPE.
            foreach (var s in FindPassCard())
            {
                if (string.IsNullOrEmpty(s.ITEM_NAME)) continue;
                var item = Utility.Singleton.Singleton<ItemTable>.Inst.FindDataByName(s.ITEM_NAME);
                if (item != null && item.PRIZE_TYPE == "SeasonPassTicket")
                    result.Add(s);
            }

            return result;
        }

        /// <summary>
        /// 依賽季的 shop_target 取得該賽季的所有兌換商品
        /// </summary>
        public List<StoreClass> FindSeasonShop(SeasonClass season)
        {
            var result = new List<StoreClass>();
            // No index covers this query, so every loaded store is scanned, and both PRICE_UNIT
            // and ITEM_TARGET must match exactly.
            if (season == null || string.IsNullOrEmpty(season.SHOP_TARGET) || _allStores == null)
            {
                return result;
            }

            foreach (var store in _allStores)
            {
                if (store.PRICE_UNIT == "季活動幣" && store.ITEM_TARGET == season.SHOP_TARGET)
                {
                    result.Add(store);
                }
            }

            return result;
        }

        /// <summary>
        /// 取得商店此商品對應的 season_coin 全域化領取狀態 key。
        /// 只有當商品花費為「季活動幣」且可從 ITEM_TARGET 反查到賽季時，才回傳合法 key。
        /// </summary>
        public static string GetSeasonCoinTargetID(StoreClass store)
        {
            // Returns an empty string for a null product or one not priced in the season currency.
            // Otherwise the key comes from SeasonTable, using the season found by this product's
            // ITEM_TARGET.
            return store == null || store.PRICE_UNIT != "季活動幣"
                ? string.Empty
                : SeasonTable.GetSeasonCoinTargetID(Singleton<SeasonTable>.Inst.FindByShopTarget(store.ITEM_TARGET));
        }

        public List<string> GetRealMoneyProductCodes()
        {
            var productCodes = new List<string>();
            if (_allStores == null)
            {
                return productCodes;
            }

            foreach (var store in _allStores)
            {
                // Only products priced with PRICE_UNIT_REAL_MONEY contribute codes.
                if (store == null || store.PRICE_UNIT != PRICE_UNIT_REAL_MONEY)
                {
                    continue;
                }

                var productCode = store.GetPlatformProductCode();
                // A product missing a code for the current platform logs a warning and is skipped
                // rather than adding an empty entry.
                if (string.IsNullOrEmpty(productCode))
                {
                    UnityEngine.Debug.LogWarning($"[StoreTable] 真錢商品缺當前平台商品碼，該商品無法購買 storeId={store.STORE_ID}");
                    continue;
                }

                // List.Contains keeps each code once, in first-seen order, when several products
                // share a code.
                if (!productCodes.Contains(productCode))
                {
                    productCodes.Add(productCode);
                }
            }
            return productCodes;
        }

        public bool IsRealMoney(int storeId)
        {
            var store = FindDataByID(storeId);
            // An unknown storeId yields false.
            return store != null && store.PRICE_UNIT == PRICE_UNIT_REAL_MONEY;
        }

        public StoreClass FindType(string type)
        {
            // type must not be null, because Dictionary.TryGetValue throws on a null key. An
            // unknown type returns null.
            if (_storeDictByType != null && _storeDictByType.TryGetValue(type, out StoreClass store))
            {
                return store;
            }

            return null;
        }

        public List<StoreClass> FindAllByType(string type)
        {
            // Returns the live list from the index. An unknown type gets a new empty list that is
            // not stored; FindAllByConditionTargetID below behaves the same way.
            if (_storeListByType != null && _storeListByType.TryGetValue(type, out List<StoreClass> storeList))
            {
                return storeList;
            }

            return new List<StoreClass>();
        }

        public List<StoreClass> FindAllByConditionTargetID(int targetID)
        {
            if (_storeListByConditionTargetID != null && _storeListByConditionTargetID.TryGetValue(targetID, out List<StoreClass> storeList))
            {
                return storeList;
            }

            return new List<StoreClass>();
        }

        public StoreClass FindFirstReserve()
        {
            // Null until SaveData has seen a matching row.
            return _firstReserve;
        }

        public List<StoreClass> FindByLocation(string location)
        {
            // A null or empty location and an unloaded table both give a new empty list. A found
            // list is returned as stored.
            if (string.IsNullOrEmpty(location) || _storeListByLocation == null)
            {
                return new List<StoreClass>();
            }
            if (!_storeListByLocation.TryGetValue(location, out var list) || list == null)
            {
                return new List<StoreClass>();
            }
            return list;
        }

        public StoreClass FindCharacter(int characterID)
        {
            // Looks only at products under the fixed location key. It returns the first one whose
            // item TARGET_ID equals the character ID as text, so 7 matches "7" but not "07".
            if (_storeListByLocation != null && _storeListByLocation.TryGetValue("角色介面", out var list))
            {
                foreach (var store in list)
                {
                    var item = Singleton<ItemTable>.Inst.FindDataByName(store.ITEM_NAME);
                    if (item != null && item.TARGET_ID == characterID.ToString())
                    {
                        return store;
                    }
                }
            }
            return null;
        }

        public StoreClass FindSkinOnSale(int skinID, long nowMs, string location)
        {
            // A missing index, an empty location or an unknown location each return null before
            // any scanning.
            if (_storeListByLocation == null || string.IsNullOrEmpty(location) || !_storeListByLocation.TryGetValue(location, out var list) || list == null)
            {
                return null;
            }
            string skinIdStr = skinID.ToString();
            foreach (var store in list)
            {
                // ON_SALE == 1 is false for a null value, so here a row without ON_SALE is not on
                // sale. IsOnSale treats the same null as on sale.
                if (store != null && store.ON_SALE == 1 && store.IsInSalePeriod(nowMs) && !string.IsNullOrEmpty(store.ITEM_NAME))
                {
                    var item = Singleton<ItemTable>.Inst.FindDataByName(store.ITEM_NAME);
                    if (item != null && !string.IsNullOrEmpty(item.TARGET_ID))
                    {
                        string[] parts = item.TARGET_ID.Split('-');
                        // Only the segment before the first dash of TARGET_ID is compared. Skin
                        // 1001 matches "1001" and "1001-3" but not "10010".
                        if (parts.Length > 0 && parts[0] == skinIdStr)
                        {
                            return store;
                        }
                    }
                }
            }
            return null;
        }
    }

    [System.Serializable]
    public class StoreParse
    {
        public StoreClass Setting;
    }

    [System.Serializable]
    public class StoreClass
    {
        // 商品編號
        public int STORE_ID;
        // 商品圖
        public string PICTURE;
        // 道具花費單位
        public string PRICE_UNIT;
        // 道具類別
        public string ITEM_TYPE;
        // 道具花費所需數量
        public int ITEM_PRICE;
        // 商品花費所需數量顯示
        public int ITEM_PRICE_SHOW;
        // 道具組合名稱
        public string ITEM_NAME;
        // Google Play 商品碼
        public string ANDROID_PRODUCT_CODE;
        // iOS 正式服商品碼
        public string IOS_PRODUCT_PRD;
        // iOS 開發服商品碼
        public string IOS_PRODUCT_DEV;
        // iOS 測試服商品碼
        public string IOS_PRODUCT_QA;
        // 商品購買行為
        public string PURCHASE_LOCATION;
        // 娛樂限時商品開始時間
        public long? START_TIME;
        // 娛樂限時商品結束時間
        public long? END_TIME;
        // 捷徑購買目標
        public string ITEM_TARGET;
        // 購買的禮物編號
        public int PRIZE_ID;
        // 商店商品排序
        public int ITEM_SORT;
        // 購買限制
        public int? PURCHASE_COUNT;
        /// <summary>
        /// A missing purchase limit reads as 0.
        /// </summary>
        public int LimitCount => PURCHASE_COUNT ?? 0;
        // 商品是否上架
        public int? ON_SALE;
        /// <summary>
        /// A missing ON_SALE counts as on sale; only an explicit 0 makes this false.
        /// </summary>
        public bool IsOnSale => (ON_SALE ?? 1) != 0;
        // 商品的道具數量
        public int? ITEM_AMOUNT;
        // 禮包項目數量
        public int? PRIZE_AMOUNT;

        /// <summary>
        /// 物品數量(理論上僅有時裝 Prize 兩種型態會用到盒子數量)
        /// </summary>
        public int AmountOf()
        {
            // Products without an ITEM_NAME use PRIZE_AMOUNT, and the others use ITEM_AMOUNT. A
            // null, zero or negative count becomes 1, so ITEM_AMOUNT 5 gives 5 and a missing one
            // gives 1.
            var n = string.IsNullOrEmpty(ITEM_NAME) ? (PRIZE_AMOUNT ?? 0) : (ITEM_AMOUNT ?? 0);
            return n <= 0 ? 1 : n;
        }

        public bool IsInSalePeriod(long nowMs)
        {
            // The start is inclusive and the end exclusive, and a null or non-positive bound is
            // left open. With START 1000 and END 2000, nowMs 999 and 2000 fall outside while 1000
            // and 1999 fall inside. nowMs must use the same unit as the stored times.
            if (START_TIME.HasValue && START_TIME.Value > 0 && nowMs < START_TIME.Value) return false;
            if (END_TIME.HasValue && END_TIME.Value > 0 && nowMs >= END_TIME.Value) return false;
            return true;
        }

        public string GetIosProductCode()
        {
            // The DEV and QA environments use their own iOS codes. Every other value falls back to
            // the production code, and a null code becomes an empty string.
            switch (Utility.Singleton.Singleton<StaticData>.Inst.Environment)
            {
                case Environment.DEV:
                    return IOS_PRODUCT_DEV ?? string.Empty;
                case Environment.QA:
                    return IOS_PRODUCT_QA ?? string.Empty;
                default:
                    return IOS_PRODUCT_PRD ?? string.Empty;
            }
        }

        public string GetPlatformProductCode()
        {
            // iPhone players get the environment-specific iOS code. Every other platform, the
            // editor included, gets ANDROID_PRODUCT_CODE as stored, which may be null.
            return UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer
                ? GetIosProductCode()
                : ANDROID_PRODUCT_CODE;
        }
    }
}
