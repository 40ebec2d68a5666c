/*
 * Defines the payload that every store notification carries and the one way to send it. Trigger
 * writes the call's arguments into a single static instance and hands it to EventMGR.SendNotify.
 * Because every field is reassigned on each call, any argument left out comes through as its
 * default (null, 0, false or SpecialBoxMode.View) rather than as a value from an earlier event.
 * Listeners branch on Type and read only the fields that type uses, as CanvasStoreMessageBox does
 * with ProductsInfo, IsShowTip and SpecialBoxMode.
 */
using System;
using System.Collections.Generic;
using Firebase.Analytics;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Random = UnityEngine.Random;

namespace Lobby
{
    public struct StoreEvent
    {
        public StoreType Type;
        public List<StoreInformationInfo> Players;
        public StorePurchaseListInfo StorePurchaseListInfo;
        public List<StoreuserCheckoutAwards> Awards;
        public StoreuserCaradredeemInfo StoreuserCaradredeemInfo;
        public StorePurchaseSelectInfo StorePurchaseSelectInfo;
        public StorePurchaseInfo StorePurchaseInfo;
        public ProductsInfo ProductsInfo;
        public string AndroidProductCode;
        public string IosProductCode;
        public long ResetTime;
        public int StoreID;
        public int DiamondIndex;
        public int GoldIndex;
        public int DiscountIndex;
        public int Amount;
        public bool IsShowTip;
        public bool IsCheckBuy;
        public bool IsSkin;
        public string ThirdPartyProvider;
        public string SourceKey;
        public int ErrorCode;
        public string ErrString;
        public StoreuserSelectInfo StoreuserSelectInfo;
        public SpecialBoxMode SpecialBoxMode;

        /// <summary>
        /// Only Trigger writes this shared instance.
        /// </summary>
        private static StoreEvent _event;

        /// <summary>
        /// Only type is required. For example, Trigger(StoreType.StopWatting) sends an event whose
        /// ProductsInfo is null and whose counts are 0.
        /// </summary>
        public static void Trigger(StoreType type, StoreuserSelectInfo storeuserSelectInfo = null, string androidProductCode = null, string iosProductCode = null, int storeID = 0, int diamondIndex = 0, int goldIndex = 0, int discountIndex = 0, long resetTime = 0, List<StoreInformationInfo> players = null, StorePurchaseListInfo storePurchaseListInfo = null, StoreuserCaradredeemInfo storeuserCaradredeemInfo = null, StorePurchaseSelectInfo storePurchaseSelectInfo = null, List<StoreuserCheckoutAwards> awards = null, string thirdPartyProvider = null, string sourceKey = null, StorePurchaseInfo storePurchaseInfo = null, ProductsInfo productsInfo = null, int amount = 0, bool isShowTip = false, bool isCheckBuy = false, bool isSkin = false, SpecialBoxMode specialBoxMode = SpecialBoxMode.View, int errorCode = 0, string errString = null)
        {
            // Every field is assigned here, so a new field that Trigger does not set would always
            // reach listeners as its default.
            _event.Type = type;
            _event.AndroidProductCode = androidProductCode;
            _event.IosProductCode = iosProductCode;
            _event.StoreID = storeID;
            _event.Players = players;
            _event.StorePurchaseListInfo = storePurchaseListInfo;
            _event.DiamondIndex = diamondIndex;
            _event.GoldIndex = goldIndex;
            _event.DiscountIndex = discountIndex;
            _event.ResetTime = resetTime;
            _event.StoreuserSelectInfo = storeuserSelectInfo;
            _event.ThirdPartyProvider = thirdPartyProvider;
            _event.SourceKey = sourceKey;
            _event.Awards = awards;
            _event.StoreuserCaradredeemInfo = storeuserCaradredeemInfo;
            _event.StorePurchaseSelectInfo = storePurchaseSelectInfo;
            _event.StorePurchaseInfo = storePurchaseInfo;
            _event.ProductsInfo = productsInfo;
            _event.Amount = amount;
            _event.IsShowTip = isShowTip;
            _event.IsCheckBuy = isCheckBuy;
            _event.IsSkin = isSkin;
            _event.SpecialBoxMode = specialBoxMode;
            _event.ErrorCode = errorCode;
            _event.ErrString = errString;

            // Listeners subscribed through EventMGR.Subscribe<StoreEvent> receive this payload.
            EventMGR.SendNotify(_event);
        }
    }
    
}
