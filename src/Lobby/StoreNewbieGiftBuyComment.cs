/*
 * Reads a newbie gift purchase reply straight from the JObject: success with a non-empty OrderID
 * passes the order and store ID on, and anything else raises a failure event and a localized fade
 * tip.
 */
using Utility;
using Lobby;
using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Lobby
{
  public class StoreNewbieGiftBuyComment : IPacketHandler
  {
    public void Process(JObject data)
    {
      // A missing IsOK or OrderID reads as false or empty, which sends the reply to the failure
      // branch.
      var ok = data["IsOK"]?.Value<bool>() ?? false;
      var orderId = data["OrderID"]?.Value<string>() ?? "";
      var storeId = data["StoreID"]?.Value<int>() ?? 0;

      if (ok && orderId != "")
      {
        BeginnerGiftEvent.Trigger(BeginnerGiftEventType.GiftBuyResponse, orderId, storeId);
      }
      else
      {
        BeginnerGiftEvent.Trigger(BeginnerGiftEventType.GiftBuyFail, "", storeId);
        Utility.TipEvent.Trigger(Utility.TipEventType.Fade,
          MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("994"));
      }
    }
  }
}
