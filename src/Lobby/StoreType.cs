/*
 * Lists store canvas event codes with implicit values counted from 0 in declaration order, so
 * SetProductlist is 0 and StoreNewbieSelectProduct is 31. Result, declared after it, is 32.
 * Inserting a code anywhere earlier renumbers every code after that point, Result included.
 */
namespace Lobby
{
    /// <summary>
    /// 商城 Canvas 事件類型
    /// </summary>
    public enum StoreType
    {
        SetProductlist,
        StoreSelectProduct,
        StoreuserSelect,
        StoreuserSelectFail,
        StoreuserCheckout,
        StoreuserCardRedeem,
        SendPurchaseProcessingResult,
        SendPurchaseProcessingError,
        PendingCheckoutResult,
        PendingCheckoutError,
        PendingListResult,
        StorePurchaseList,
        StorePurchaseListFail,
        StorePurchaseSelectTip,
        StorePurchaseSelectInfo,
        StorePurchaseFinish,
        StorePurchaseFail,
        StorePurchaseSelectFail,
        SkinBuyFinish,
        SkinBuyFail,
        SetTodayBookTip,
        OnSwitchDiamondIndex,
        OnSwitchGoldIndex,
        OnSwitchDiscountIndex,
        OnReconnect,
        StoreSelectProductPlural,
        OpenPlural,
        OpenSkin,
        OpenPropInfo,
        OpenCheckBuy,
        StopWatting,
        StoreNewbieSelectProduct,
        // Members its callers also use.
        Result
    }
}
