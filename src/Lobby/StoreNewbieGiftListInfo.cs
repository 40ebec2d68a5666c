/*
 * Holds the newbie gift reply as JsonUtility reads it, and the product list built from it that
 * CacheData keeps.
 */
using System;
using System.Collections.Generic;

namespace Lobby
{
  public class StoreNewbieInfo // Pure data, no serialization needed
  {
    public bool FirstRecharged;
    public List<BeginnerGiftProductInfo> List = new ();
  }

  [Serializable]
  public class StoreNewbieGiftListInfo
  {
    public bool FirstRecharged;
    public List<StoreNewbieGiftListItem> GiftList;
  }

  [Serializable]
  public class StoreNewbieGiftListItem
  {
    public int StoreID;
    public long Timesup;
  }
}
