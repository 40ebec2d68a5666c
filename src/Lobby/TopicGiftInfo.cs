/*
 * Drives a simpler gift card. Initialize finds the name, price and timer texts by name through a
 * cache and makes img_BG the click target. Setup shows the store ID, the ItemPriceShow and
 * ItemPrice amounts and the block overlay for any BuyStatus other than 2, then starts a countdown
 * against the server clock that locks the card at expiry. Initialize must run before Setup, whose
 * text fields it fills. A click forwards the product to StoreEvent only while _permitted holds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    public class TopicGiftInfo : MonoBehaviour
    {
        private const int DefaultBuyAmount = 1;

        private Text _txtNameCurrent;
        private Text _txtOriginalPrice;
        private Text _txtPrice;

        private GameObject _imgTime;
        private Text _txtTime;
        private long _endTime;
        private Coroutine _countdownCoroutine;

        private GameObject _btnBuy;
        private GameObject _imgBlock;

        private readonly Dictionary<string, GameObject> _rootTransformCache = new Dictionary<string, GameObject>();

        private BeginnerGiftProductInfo _info;
        /// <summary>
        /// True only after Setup sees BuyStatus 2, and cleared by LockExpired; gates clicks and the
        /// countdown.
        /// </summary>
        private bool _permitted = true;

        public void Initialize()
        {
            if (_txtNameCurrent == null)
            {
                // Each lookup runs only while its field is null, so repeated Initialize calls keep
                // the existing references and the click wiring.
                _txtNameCurrent = Utilities.Select(_rootTransformCache, transform, "txt_NameCurrent").GetComponent<Text>();
            }

            if (_txtOriginalPrice == null)
            {
                _txtOriginalPrice = Utilities.Select(_rootTransformCache, transform, "txt_OriginalPrice").GetComponent<Text>();
            }

            if (_txtPrice == null)
            {
                _txtPrice = Utilities.Select(_rootTransformCache, transform, "txt_Price").GetComponent<Text>();
            }

            if (_imgTime == null)
            {
                _imgTime = Utilities.Select(_rootTransformCache, transform, "img_Time");
            }

            if (_txtTime == null)
            {
                GameObject timeTextObject = Utilities.Select(_rootTransformCache, transform, "txt_Time");
                if (timeTextObject != null)
                {
                    // Without txt_Time, UpdateCountdown does nothing, so the card never locks on
                    // expiry.
                    _txtTime = timeTextObject.GetComponent<Text>();
                }
            }

            if (_btnBuy == null)
            {
                // 클릭 대상은 img_BG다.
                _btnBuy = Utilities.Select(_rootTransformCache, transform, "img_BG");
                if (_btnBuy != null)
                {
                    ClickEventWithSound clickEvent = _btnBuy.GetOrAddComponent<ClickEventWithSound>();
                    // The one-second cooldown limits repeated purchase requests from fast clicks.
                    clickEvent.ClickCooldown = 1f;
                    clickEvent.OnClickCall = OnBuy;
                }
            }

            if (_imgBlock == null)
            {
                _imgBlock = Utilities.Select(_rootTransformCache, transform, "img_Block");
            }
        }

        public void Setup(BeginnerGiftProductInfo data)
        {
            _info = data;
            // Any BuyStatus other than 2 disables buying and shows the block overlay.
            _permitted = data.BuyStatus == 2;

            _imgBlock?.SetActive(_permitted == false);

            // The name field shows the numeric store ID.
            _txtNameCurrent.text = data.StoreID.ToString();
            // ItemPriceShow fills the original-price field, while ItemPrice is placed into the
            // "{0}" slot of the real-money format below.
            _txtOriginalPrice.text = Singleton<CurrencyConverter>.Inst.FormatConversion(data.ItemPriceShow, 0);
            _txtPrice.text = string.Format(BeginnerGiftConst.RealMoneyPriceFormat, Singleton<CurrencyConverter>.Inst.FormatConversion(data.ItemPrice, 0));

            // 종료 시간 캐시 후 타이머 루프 시작
            _endTime = data.EndTime;
            // A reused card may still run the previous product's countdown, so it is stopped
            // first.
            if (_countdownCoroutine != null)
            {
                StopCoroutine(_countdownCoroutine);
            }
            _countdownCoroutine = null;
            _imgTime?.SetActive(_permitted);
            if (_permitted)
            {
                // If the product has already expired, this locks the card and clears _permitted,
                // so the second check skips starting the coroutine, and no GiftExpired event is
                // raised.
                UpdateCountdown();
                if (_permitted)
                {
                    _countdownCoroutine = StartCoroutine(CountdownRoutine());
                }
            }
        }

        private void OnBuy()
        {
            if (_permitted == false)
            {
                return;
            }

            // The environment picks the iOS product ID; an environment outside the three named
            // ones sends an empty string.
            string gameShopProductID = Singleton<StaticData>.Inst.Environment switch
            {
                Environment.Prd => _info.IosProductPrd,
                Environment.Dev => _info.IosProductDev,
                Environment.Qa => _info.IosProductQa,
                _ => string.Empty
            };
            StoreEvent.Trigger(StoreType.StoreNewbieSelectProduct,
                null,
                _info.AndroidProductCode,
                gameShopProductID,
                _info.StoreID,
                0,
                0,
                0,
                _info.ResetTime,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                ToProductsInfo());
        }

        /// <summary>
        /// Copies the current _info into a new ProductsInfo at click time.
        /// </summary>
        private ProductsInfo ToProductsInfo()
        {
            return new ProductsInfo
            {
                StoreID = _info.StoreID,
                ItemType = _info.ItemType,
                ItemSort = _info.ItemSort,
                PurchaseCount = _info.PurchaseCount,
                PurchaseMadeCount = _info.PurchaseMadeCount,
                ResetTimeType = _info.ResetTimeType,
                PurchaseCondition = _info.PurchaseCondition,
                PriceUnit = _info.PriceUnit,
                ItemPriceShow = _info.ItemPriceShow,
                PriceOffIcon = _info.PriceOffIcon,
                ItemPrice = _info.ItemPrice,
                PrizeID = _info.PrizeID,
                PrizeAmount = _info.PrizeAmount,
                ItemName = _info.ItemName,
                ItemAmount = _info.ItemAmount,
                ResetTime = _info.ResetTime,
                AndroidProductCode = _info.AndroidProductCode,
                IosProductDev = _info.IosProductDev,
                IosProductQa = _info.IosProductQa,
                IosProductPrd = _info.IosProductPrd,
            };
        }

        private System.Collections.IEnumerator CountdownRoutine()
        {
            while (true)
            {
                // Waits before each update because Setup has already updated once; stopped by
                // UpdateCountdown at expiry or by OnDisable.
                yield return BeginnerGiftConst.CountdownTickWait;
                UpdateCountdown();
            }
        }

        private void UpdateCountdown()
        {
            if (_txtTime == null)
            {
                return;
            }

            // Three localized strings are fetched on every tick and inserted after the first,
            // second and third two-digit fields.
            string daySymbol = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("119");
            string hourSymbol = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("120");
            string minuteSymbol = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("121");
            long remainMs = _endTime - Singleton<ServerSchedule>.Inst.ServerNow;
            if (remainMs <= 0L)
            {
                _txtTime.text = $"00{daySymbol}00{hourSymbol}00{minuteSymbol}";
                bool wasCounting = _countdownCoroutine != null;
                if (_countdownCoroutine != null)
                {
                    StopCoroutine(_countdownCoroutine);
                    _countdownCoroutine = null;
                }
                // An end time of zero or below only shows zeros and does not lock the card.
                if (_endTime > 0L)
                {
                    LockExpired(wasCounting);
                }
                return;
            }

            var ts = System.TimeSpan.FromMilliseconds(remainMs);
            int totalHours = ts.Days * 24 + ts.Hours;
            // Days are folded into the first field: 97,509,000 ms gives the fields 27, 05 and 09.
            _txtTime.text = $"{totalHours:D2}{daySymbol}{ts.Minutes:D2}{hourSymbol}{ts.Seconds:D2}{minuteSymbol}";
        }

        private void LockExpired(bool requestRefresh)
        {
            _permitted = false;
            // Unlike the character card, expiry also shows the block overlay here.
            _imgBlock?.SetActive(true);

            // Only expiry reached by a running countdown raises GiftExpired.
            if (requestRefresh)
            {
                BeginnerGiftEvent.Trigger(BeginnerGiftEventType.GiftExpired);
            }
        }

        /// <summary>
        /// The countdown is not restarted on re-enable; it resumes only when Setup runs again.
        /// </summary>
        private void OnDisable()
        {
            if (_countdownCoroutine != null)
            {
                StopCoroutine(_countdownCoroutine);
                _countdownCoroutine = null;
            }
        }
    }
}
