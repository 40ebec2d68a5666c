/*
 * Drives one beginner-gift product card. Initialize looks up child objects by name through a
 * shared cache, wires the buy button and builds a fixed pool of ten award previews under the
 * scroll content. Setup then applies a BeginnerGiftProductInfo: it toggles the sold-out and lock
 * visuals, fills the awards from the store and prize tables, sets the price text and starts a
 * countdown. Initialize must run before Setup, because Setup and the price code read the
 * references it fills. The countdown coroutine and _permitted are shared state: once the end time
 * passes, the card disables buying and, if the coroutine was running, raises a GiftExpired event,
 * while clicks reach StoreEvent only while _permitted holds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 新手礼包(캐릭터 구성) 개별 정보 View. 한 상품에 대해 한 인스턴스를 보유한다.
    /// 프리팹은 계층 그대로 부착하고 <see cref="Initialize"/>로 런타임 참조를 채운다.
    /// </summary>
    public class CharacterGiftInfo : MonoBehaviour
    {
        /// <summary>
        /// Award preview prefab that EnsureAwardActorPool instantiates ten times under Content;
        /// only instances that carry a GiftAwardActor join the pool.
        /// </summary>
        [SerializeField] private GameObject _prefabItem;
        /// <summary>
        /// When set, Setup disables the buy button's Image while the product is locked (BuyStatus
        /// neither 1 nor 2).
        /// </summary>
        [SerializeField] private bool _hideFaceWhenLocked;
        /// <summary>
        /// Scroll meter shown only when the award content is wider than the viewport; RefreshMeter
        /// picks one of the three sprites below from the scroll position.
        /// </summary>
        [SerializeField] private Image _imgMeter;
        [SerializeField] private Sprite _spriteMeterStart;
        [SerializeField] private Sprite _spriteMeterMiddle;
        [SerializeField] private Sprite _spriteMeterEnd;
        /// <summary>
        /// Font for store-localized price strings; ApplyPriceTexts switches back to
        /// _defaultPriceFont when no localized price exists.
        /// </summary>
        [SerializeField] private Font _localizedPriceFont;

        private RectTransform _content;
        private ScrollRect _awardScroll;
        private GameObject _imgLock;
        private Text _txtUnit;
        private Image _imgBg;
        private GameObject _txtSoldOut;
        private Text _txtPrice;
        /// <summary>
        /// Captured from txt_Price on the first Initialize, before any font swap, so it holds the
        /// prefab's original font.
        /// </summary>
        private Font _defaultPriceFont;

        private GameObject _imgTime;
        private Text _txtTime;
        /// <summary>
        /// Product end time, compared against ServerSchedule.ServerNow and treated as milliseconds
        /// by UpdateCountdown.
        /// </summary>
        private long _endTime;
        private Coroutine _countdownCoroutine;

        private GameObject _btnBuy;
        private GameObject _starField;

        private GameObject _imgBlock;

        /// <summary>
        /// Name-to-object cache passed to every Utilities.Select lookup below.
        /// </summary>
        private readonly Dictionary<string, GameObject> _rootTransformCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Filled once by EnsureAwardActorPool; its size caps how many prize settings can be shown.
        /// </summary>
        private readonly List<GiftAwardActor> _awardActors = new List<GiftAwardActor>();

        private BeginnerGiftProductInfo _info;
        /// <summary>
        /// True only after Setup sees BuyStatus 2, and reset to false by LockExpired; gates OnBuy
        /// and the countdown.
        /// </summary>
        private bool _permitted = true;

        /// <summary>
        /// Each reference is looked up only while still null, so a repeated call keeps existing
        /// references, does not rewire the button and does not rebuild the pool.
        /// </summary>
        public void Initialize()
        {
            if (_imgBg == null)
            {
                _imgBg = Utilities.Select(_rootTransformCache, transform, "img_BG").GetComponent<Image>();
            }

            if (_txtUnit == null)
            {
                _txtUnit = Utilities.Select(_rootTransformCache, transform, "txt_Unit").GetComponent<Text>();
            }

            if (_imgLock == null)
            {
                _imgLock = Utilities.Select(_rootTransformCache, transform, "img_lock");
            }

            if (_content == null)
            {
                _content = Utilities.Select(_rootTransformCache, transform, "Content").GetComponent<RectTransform>();
            }

            if (_txtPrice == null)
            {
                _txtPrice = Utilities.Select(_rootTransformCache, transform, "txt_Price").GetComponent<Text>();
                // Saved together with the first lookup of txt_Price so the default font is never
                // overwritten by the localized one.
                _defaultPriceFont = _txtPrice.font;
            }

            if (_imgTime == null)
            {
                _imgTime = Utilities.Select(_rootTransformCache, transform, "img_Time");
            }

            if (_txtTime == null)
            {
                // txt_Time may be absent; then _txtTime stays null and UpdateCountdown does
                // nothing.
                GameObject timeTextObject = Utilities.Select(_rootTransformCache, transform, "txt_Time");
                if (timeTextObject != null)
                {
                    _txtTime = timeTextObject.GetComponent<Text>();
                }
            }

            if (_btnBuy == null)
            {
                _btnBuy = Utilities.Select(_rootTransformCache, transform, "btn_Buy");
                if (_btnBuy != null)
                {
                    // The one-second cooldown limits repeated purchase requests from fast clicks.
                    ClickEventWithSound clickEvent = _btnBuy.GetOrAddComponent<ClickEventWithSound>();
                    clickEvent.ClickCooldown = 1f;
                    clickEvent.OnClickCall = OnBuy;
                    // StarField is an optional child of the buy button; Setup shows it only for
                    // BuyStatus 2 and LockExpired hides it.
                    _starField = _btnBuy.transform.Find("StarField")?.gameObject;
                }
            }

            if (_imgBlock == null)
            {
                _imgBlock = Utilities.Select(_rootTransformCache, transform, "img_Block");
            }

            // Shown only while the item is sold out.
            if (_txtSoldOut == null)
            {
                _txtSoldOut = Utilities.Select(_rootTransformCache, transform, "txt_SoldOut");
            }

            // Runs last because the pool needs _content to be resolved.
            EnsureAwardActorPool();
        }

        public void SetBg(Sprite sprite)
        {
            // A null sprite keeps the current background.
            if (_imgBg == null || sprite == null)
            {
                return;
            }

            _imgBg.sprite = sprite;
        }

        /// <summary>
        /// 현재 구매할 수 없는 상품 전체를 덮는 검은 막(img_Block)을 켜고 끈다.
        /// </summary>
        public void SetBlockActive(bool active)
        {
            if (_imgBlock != null)
            {
                _imgBlock.SetActive(active);
            }
        }

        /// <summary>
        /// 구매 버튼 스프라이트를 적용한다.
        /// </summary>
        public void SetBuyButtonSprite(Sprite sprite)
        {
            // Without a button or sprite, the current button image stays.
            if (_btnBuy == null || sprite == null)
            {
                return;
            }

            Image image = _btnBuy.GetComponent<Image>();
            if (image != null)
            {
                image.sprite = sprite;
            }
        }

        /// <summary>
        /// 보상 프리팹(_prefabItem)을 풀 크기만큼 부모(Content) 아래에 만들어 두고 <see cref="GiftAwardActor"/> 캐시를 채운다.
        /// </summary>
        private void EnsureAwardActorPool()
        {
            // Returns once populated, so repeated Initialize calls never add more instances.
            if (_awardActors.Count > 0)
            {
                return;
            }

            if (_prefabItem == null || _content == null)
            {
                return;
            }

            // Looks up the ScrollRect above Content, including inactive objects, so the card can
            // be set up while hidden.
            _awardScroll = _content.GetComponentInParent<ScrollRect>(true);
            RectTransform viewport = _awardScroll != null ? _awardScroll.viewport : null;
            // Scroll wiring happens before the items are created, so the meter listener and drag
            // forwarder exist once the pool is filled.
            SetupAwardScroll();

            // The pool size is fixed at ten; a product with more prize settings shows only the
            // first ten.
            for (int i = 0; i < 10; i++)
            {
                GameObject instance = Instantiate(_prefabItem, _content);
                // The fade controller is tried first; only when ApplyTo returns false does each
                // item get the viewport's horizontal fade material.
                if (!ScrollFadeController.ApplyTo(viewport, instance.transform))
                {
                    ApplyHorizontalFade(viewport, instance.transform);
                }

                instance.transform.localScale = Vector3.one * 1f;
                // Items start hidden; RefreshAwardActors activates only as many as the current
                // prize has.
                instance.SetActive(false);

                // An instance without a GiftAwardActor stays under Content, is never added to the
                // pool and so is never activated.
                GiftAwardActor actor = instance.GetComponent<GiftAwardActor>();
                if (actor != null)
                {
                    _awardActors.Add(actor);
                }
            }
        }

        private void SetupAwardScroll()
        {
            // Vertical-only award scrolls get neither drag forwarding nor the meter.
            if (_awardScroll == null || !_awardScroll.horizontal)
            {
                return;
            }

            Transform parent = _awardScroll.transform.parent;
            // The search starts at the award scroll's parent, so it finds an enclosing ScrollRect
            // rather than _awardScroll itself.
            ScrollRect parentScroll = parent != null ? parent.GetComponentInParent<ScrollRect>(true) : null;
            if (parentScroll != null)
            {
                // Lets drags on the inner horizontal list reach the enclosing ScrollRect.
                _awardScroll.gameObject.GetOrAddComponent<NestedScrollDragForwarder>().SetParentScroll(parentScroll);
            }

            if (_imgMeter != null)
            {
                // Added only once per card, because SetupAwardScroll runs only while the pool is
                // still empty.
                _awardScroll.onValueChanged.AddListener(_ => RefreshMeter());
            }
        }

        /// <summary>
        /// Fallback fade: copies the FadeMaterial of a ScrollFadeControllerHorizontal on the
        /// viewport onto every Graphic under root, inactive ones included; without either, it
        /// leaves the materials alone.
        /// </summary>
        private static void ApplyHorizontalFade(RectTransform viewport, Transform root)
        {
            if (viewport == null)
            {
                return;
            }

            ScrollFadeControllerHorizontal source = viewport.GetComponent<ScrollFadeControllerHorizontal>();
            if (source == null || source.FadeMaterial == null)
            {
                return;
            }

            Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                graphics[i].material = source.FadeMaterial;
            }
        }

        private void RefreshMeter()
        {
            if (_imgMeter == null || _awardScroll == null || _awardScroll.viewport == null)
            {
                return;
            }

            // The one-unit margin avoids showing the meter for near-equal widths: content 800.5
            // wide in an 800 viewport is not overflow, 801.5 is.
            bool overflow = _content.rect.width > _awardScroll.viewport.rect.width + 1f;
            _imgMeter.gameObject.SetActive(overflow);
            if (!overflow)
            {
                return;
            }

            float normalizedPos = _awardScroll.horizontalNormalizedPosition;
            // Positions at or below 0.01 pick the start sprite and those at or above 0.99 the end
            // sprite; 0.5 picks the middle one.
            Sprite target = normalizedPos <= 0.01f
                ? _spriteMeterStart
                : normalizedPos >= 0.99f ? _spriteMeterEnd : _spriteMeterMiddle;

            // A null target sprite leaves the current sprite, and an unchanged sprite is not
            // reassigned.
            if (target != null && _imgMeter.sprite != target)
            {
                _imgMeter.sprite = target;
            }
        }

        /// <summary>
        /// 상품 정보로 상태, 보상, 가격, 남은 시간을 세팅한다.
        /// </summary>
        public void Setup(BeginnerGiftProductInfo data)
        {
            _info = data;

            // BuyStatus 1 marks the product sold out, 2 makes it purchasable, and any other value
            // locks it.
            bool sold = data.BuyStatus == 1;
            bool purchased = data.BuyStatus == 2;
            bool locked = sold == false && purchased == false;
            _permitted = purchased;

            // Dim sold-out items.
            if (_imgBlock != null)
            {
                _imgBlock.SetActive(sold);
            }

            // Lock items that are neither sold out nor available.
            if (_imgLock != null)
            {
                _imgLock.SetActive(locked);
            }

            if (_txtSoldOut != null)
            {
                _txtSoldOut.SetActive(sold);
                if (sold)
                {
                    // The sold-out label text is applied only when it is shown.
                    BeginnerGiftConst.ApplyText(_txtSoldOut.GetComponent<Text>(), BeginnerGiftConst.TextSoldOut);
                }
            }

            if (_txtPrice != null)
            {
                _txtPrice.gameObject.SetActive(sold == false);
            }

            if (_btnBuy != null)
            {
                Button button = _btnBuy.GetComponent<Button>();
                if (button != null)
                {
                    // Only BuyStatus 2 makes the button clickable; sold-out and locked products
                    // both disable it.
                    button.interactable = purchased;
                }

                if (_hideFaceWhenLocked)
                {
                    Image buyImage = _btnBuy.GetComponent<Image>();
                    if (buyImage != null)
                    {
                        buyImage.enabled = !locked;
                    }
                }
            }

            if (_starField != null)
            {
                _starField.SetActive(purchased);
            }

            // Awards and prices are filled before the layout rebuilds below, so sizes reflect the
            // new content.
            RefreshAwardActors(data);
            ApplyPriceTexts(data, sold);

            // 종료 시간 캐시 후 타이머 루프 시작
            _endTime = data.EndTime;
            // A reused card may still run the previous product's countdown, so it is stopped
            // before a new one can start.
            if (_countdownCoroutine != null)
            {
                StopCoroutine(_countdownCoroutine);
            }
            _countdownCoroutine = null;
            _imgTime?.SetActive(_permitted);
            if (_permitted)
            {
                // Fills the timer text at once, before the first tick; if the end time has already
                // passed, this calls LockExpired and clears _permitted, so the second check keeps
                // the coroutine from starting. wasCounting is false here, so no GiftExpired event
                // is raised.
                UpdateCountdown();
                if (_permitted)
                {
                    _countdownCoroutine = StartCoroutine(CountdownRoutine());
                }
            }

            // Forces layout now so sizes are current for the content width check in RefreshMeter.
            if (transform is RectTransform selfRect)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(selfRect);
            }

            if (_btnBuy != null && _btnBuy.transform is RectTransform buyRect)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(buyRect);
            }

            if (_awardScroll != null && _awardScroll.horizontal)
            {
                // Content is rebuilt so its width matches the new award count before the meter
                // compares it with the viewport; the list then snaps back to its start.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
                _awardScroll.StopMovement();
                _awardScroll.horizontalNormalizedPosition = 0f;
                RefreshMeter();
            }
        }

        private void ApplyPriceTexts(BeginnerGiftProductInfo data, bool isSoldOut)
        {
            // A store-localized price for the platform's product code takes precedence over the
            // table price.
            if (StoreConst.TryGetLocalizedPrice(
                    StoreConst.GetPlatformProductCode(
                        data.AndroidProductCode,
                        data.IosProductDev,
                        data.IosProductQa,
                        data.IosProductPrd),
                    out string localizedPrice))
            {
                // The localized string is shown alone, without the separate unit label.
                _txtUnit.gameObject.SetActive(false);
                if (_localizedPriceFont != null)
                {
                    _txtPrice.font = _localizedPriceFont;
                }

                _txtPrice.text = localizedPrice;
                return;
            }

            if (_defaultPriceFont != null)
            {
                _txtPrice.font = _defaultPriceFont;
            }

            // Table-price path: the unit label is hidden on sold-out cards, as the price text is
            // in Setup.
            _txtUnit.gameObject.SetActive(isSoldOut == false);

            int priceValue = data.ItemPrice;
            string format = BeginnerGiftConst.RealMoneyPriceFormat;
            // Splits the format at its "{0}" slot, so the format is expected to contain "{0}":
            // text before it becomes the unit label and text after it follows the converted
            // amount. For a format "A {0} B", the unit shows "A" and the price shows the converted
            // ItemPrice followed by " B".
            int amountIndex = format.IndexOf("{0}", System.StringComparison.Ordinal);
            string priceAfterAmount = format.Substring(amountIndex + "{0}".Length);
            _txtUnit.text = format.Substring(0, amountIndex).Trim();
            _txtPrice.text = (Singleton<CurrencyConverter>.Inst.FormatConversion(priceValue, 0) + priceAfterAmount).Trim();
        }

        /// <summary>
        /// 현재 상품의 보상 목록으로 보상 미리보기 풀을 갱신한다.
        /// </summary>
        private void RefreshAwardActors(BeginnerGiftProductInfo data)
        {
            // Every pooled item is hidden first, so a previous product's awards do not linger when
            // the new one has fewer or none.
            for (int i = 0; i < _awardActors.Count; i++)
            {
                _awardActors[i].gameObject.SetActive(false);
            }

            if (data == null)
            {
                return;
            }

            // Awards are resolved in two steps, StoreID to a StoreClass and its PRIZE_ID to a
            // PrizeInfo; a miss at either step leaves all items hidden.
            StoreClass storeClass = Singleton<StoreTable>.Inst.FindDataByID(data.StoreID);
            if (storeClass == null)
            {
                return;
            }

            PrizeInfo prize = Singleton<PrizeTable>.Inst.FindDataByID(storeClass.PRIZE_ID);
            if (prize == null || prize.PRIZE_SETTING == null)
            {
                return;
            }

            // Shows at most the pool size: 12 prize settings with ten actors shows settings 0 to
            // 9, and 3 settings show actors 0 to 2.
            int count = Mathf.Min(prize.PRIZE_SETTING.Count, _awardActors.Count);
            for (int i = 0; i < count; i++)
            {
                PrizeSetting setting = prize.PRIZE_SETTING[i];
                GiftAwardActor actor = _awardActors[i];
                actor.gameObject.SetActive(true);
                actor.SetItemAwardInfo(setting.PRIZE_TYPE, setting.TARGET_ID, setting.QUANTITY);
            }
        }

        private void OnBuy()
        {
            // Blocks clicks on sold-out, locked or expired cards even if the button is still
            // reachable.
            if (_permitted == false)
            {
                return;
            }

            // The current environment picks which iOS product ID is sent; an environment outside
            // the three named ones sends an empty string.
            string gameShopProductID = Singleton<StaticData>.Inst.Environment switch
            {
                Environment.Prd => _info.IosProductPrd,
                Environment.Dev => _info.IosProductDev,
                Environment.Qa => _info.IosProductQa,
                _ => string.Empty
            };
            // Raises the newbie-select purchase event with the Android code, the chosen iOS ID,
            // the store ID, the reset time and a ProductsInfo built from the current product.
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
        /// Builds a new ProductsInfo from _info at click time, so it reflects the product passed to
        /// the latest Setup.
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
                IosProductPrd = _info.IosProductPrd
            };
        }

        /// <summary>
        /// Waits before each update because Setup has already updated once; it loops until
        /// UpdateCountdown or OnDisable stops it.
        /// </summary>
        private System.Collections.IEnumerator CountdownRoutine()
        {
            while (true)
            {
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

            // Remaining time in milliseconds against the server clock, not the device clock.
            long remainMs = _endTime - Singleton<ServerSchedule>.Inst.ServerNow;
            if (remainMs <= 0L)
            {
                _txtTime.text = "00 : 00 : 00";
                // True only when the running coroutine reaches expiry; a call from Setup has no
                // coroutine yet, so it locks without raising the event.
                bool wasCounting = _countdownCoroutine != null;
                if (_countdownCoroutine != null)
                {
                    StopCoroutine(_countdownCoroutine);
                    _countdownCoroutine = null;
                }
                // An end time of zero or below shows only zeros and does not lock the card.
                if (_endTime > 0L)
                {
                    LockExpired(wasCounting);
                }
                return;
            }

            var ts = System.TimeSpan.FromMilliseconds(remainMs);
            // Days are folded into the hour field: 97,509,000 ms is 1 day 3 h 5 m 9 s and shows
            // "27 : 05 : 09".
            int totalHours = ts.Days * 24 + ts.Hours;
            _txtTime.text = $"{totalHours:D2} : {ts.Minutes:D2} : {ts.Seconds:D2}";
        }

        /// <summary>
        /// Disables buying and hides the star field; the block, lock and sold-out visuals stay as
        /// Setup left them.
        /// </summary>
        private void LockExpired(bool requestRefresh)
        {
            _permitted = false;

            if (_btnBuy != null)
            {
                Button button = _btnBuy.GetComponent<Button>();
                if (button != null)
                {
                    button.interactable = false;
                }
            }

            if (_starField != null)
            {
                _starField.SetActive(false);
            }

            // The GiftExpired event is raised only when expiry was reached by a running countdown.
            if (requestRefresh)
            {
                BeginnerGiftEvent.Trigger(BeginnerGiftEventType.GiftExpired);
            }
        }

        /// <summary>
        /// Nothing restarts the countdown on re-enable; it resumes only when Setup runs again.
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
