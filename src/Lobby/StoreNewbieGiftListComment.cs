/*
 * Builds the newbie gift product list from the server's gift entries and the local StoreTable:
 * each entry's row, or its whole condition chain, becomes products, with duplicates removed by
 * store ID. The result is cached in CacheData.StoreNewbie and broadcast, after the red point and
 * the first-reserve finish event have been raised.
 */
using System.Collections.Generic;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
  public class StoreNewbieGiftListComment : IPacketHandler
  {
    public void Process(JObject data)
    {
      var info = JsonUtility.FromJson<StoreNewbieGiftListInfo>(data.ToString());

      info.GiftList ??= new List<StoreNewbieGiftListItem>();
      // The red point is shown while the first recharge is still open or any gift remains.
      if (!info.FirstRecharged || info.GiftList.Count > 0)
      {
        RedPointEvent.Trigger(RedPointEventType.FirstReserve_RedPoint, true);
      }

      // Finish is raised only when the first recharge is done and no gift remains, for example
      // FirstRecharged true with an empty list.
      if (info.FirstRecharged && info.GiftList.Count == 0)
      {
        LobbyEvent.Trigger(LobbyEventType.FirstReserveFinish);
      }

      // Before the first recharge, the table's first-reserve row is appended with Timesup 0, so
      // its product gets EndTime 0.
      if (!info.FirstRecharged)
      {
        var firstReserve = Singleton<Utility.StoreTable>.Inst.FindFirstReserve();
        if (firstReserve != null)
        {
          info.GiftList.Add(new StoreNewbieGiftListItem
          {
            StoreID = firstReserve.STORE_ID,
            Timesup = 0
          });
        }
      }

      var productList = new List<BeginnerGiftProductInfo>();
      var seenStoreIds = new HashSet<int>();
      if (info.GiftList != null)
      {
        foreach (var item in info.GiftList)
        {
          var row = Singleton<Utility.StoreTable>.Inst.FindDataByID(item.StoreID);
          if (row == null)
          {
            continue;
          }

          ParseItemTarget(row.ITEM_TARGET, out var baseCondType, out var targetId);
          // A positive target ID in ITEM_TARGET pulls in every row that shares that condition
          // target; otherwise the row stands alone.
          var chain = targetId > 0
            ? Singleton<Utility.StoreTable>.Inst.FindAllByConditionTargetID(targetId)
            : new List<StoreClass> { row };

          foreach (var c in chain)
          {
            ParseItemTarget(c.ITEM_TARGET, out int condType, out int ctid);
            // A row reachable from several gift entries is added once, and the first entry that
            // reaches it sets its EndTime.
            if (!seenStoreIds.Add(c.STORE_ID))
            {
              continue;
            }

            // BuyStatus is the row's condition type minus the starting row's, plus 2: a base of 1
            // and a row of 3 give 4, and a standalone row always gives 2.
            productList.Add(new BeginnerGiftProductInfo
            {
              StoreID = c.STORE_ID,
              ItemType = c.ITEM_TYPE,
              PriceUnit = c.PRICE_UNIT,
              ItemPrice = c.ITEM_PRICE,
              ItemPriceShow = c.ITEM_PRICE_SHOW,
              ItemName = c.ITEM_NAME,
              AndroidProductCode = c.ANDROID_PRODUCT_CODE,
              IosProductPrd = c.IOS_PRODUCT_PRD,
              IosProductDev = c.IOS_PRODUCT_DEV,
              IosProductQa = c.IOS_PRODUCT_QA,
              ConditionType = targetId > 0 ? 1 : 0,
              ConditionTargetID = ctid,
              StartTime = 0,
              EndTime = item.Timesup,
              BuyStatus = condType - baseCondType + 2
            });
          }
        }
      }

      Singleton<CacheData>.Inst.StoreNewbie = new StoreNewbieInfo { FirstRecharged = info.FirstRecharged, List = productList };
      BeginnerGiftEvent.Trigger(BeginnerGiftEventType.SetProductList, productList);
    }

    /// <summary>
    /// Splits on '-' and reads the first two parts: '2-105' gives 2 and 105, and '2-105-x' also
    /// gives 2 and 105. Null, empty or a string without '-' gives 0 and 0, and any part that fails
    /// to parse becomes 0.
    /// </summary>
    private void ParseItemTarget(string itemTarget, out int conditionType, out int conditionTargetID)
    {
      conditionType = 0;
      conditionTargetID = 0;
      if (string.IsNullOrEmpty(itemTarget))
      {
        return;
      }

      var parts = itemTarget.Split('-');
      if (parts.Length < 2)
      {
        return;
      }

      int.TryParse(parts[0], out conditionType);
      int.TryParse(parts[1], out conditionTargetID);
    }
  }
}
