/*
 * Shows one currency balance and its optional buy button. UpdateAmount reads the balance from
 * ItemTool, summing the paid and free jewel pools for GammaCoin, then clamps it and formats it
 * through CurrencyConverter. DoBuy opens the store only after Show has enabled buying and, for the
 * gold and diamond stores, after the cached system conditions report the store open. DoHint shows
 * the currency hint on the chosen side, and WalletEvent sends wallet notifications through
 * EventMGR.
 */
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class WalletActor : MonoBehaviour
    {
        [SerializeField] private StoreTarget _storeTarget;
        [SerializeField] private Text _amount;
        [SerializeField] private GameObject _btnBuy;
        [SerializeField] private CanvasGroup _canvas;
        [SerializeField] private HideSide _side = HideSide.Left;
        [SerializeField] private string LocalizedKey = "";
        [SerializeField] private string _prizeType = "";
        [SerializeField] private string _targetID = "0";

        // 1 = paid jewel, 2 = free jewel. GammaCoin display = paid + free.
        const string GammaCoinTypePaid = "1";
        const string GammaCoinTypeFree = "2";

        // GammaCoin (Jewel) currency prize type. Used to sum the paid + free pools.
        private const string GammaCoin = "GammaCoin";

        // Display ceiling for GammaCoin (Jewel) balance.
        public const long DiamondDisplayMax = 999999L;

        /// <summary>
        /// For example, 1,250,000 becomes 999,999, while values at or below the cap pass unchanged.
        /// </summary>
        public static long CapDiamond(long amount)
        {
            return amount > DiamondDisplayMax ? DiamondDisplayMax : amount;
        }

        /// <summary>
        /// This uses the CanvasGroup instead of deactivating the object and records canBuy for
        /// DoBuy; until Show is called, _canBuy is false.
        /// </summary>
        public void Show(bool canBuy = false)
        {
            _canvas.alpha = 1;
            _canvas.blocksRaycasts = true;
            _canvas.interactable = true;
            _btnBuy.SetActive(canBuy);
            _canBuy = canBuy;
        }

        /// <summary>
        /// Hide leaves _canBuy and the buy button as they are.
        /// </summary>
        public void Hide()
        {
            _canvas.alpha = 0;
            _canvas.blocksRaycasts = false;
            _canvas.interactable = false;
        }

        public void UpdateAmount()
        {
            long amount = 0;

            if (_prizeType == GammaCoin)
            {
                // Sum paid (type 1) + free (type 2) jewel pools so users who only
                // have free jewels still see their balance.
                var paidAmount = Singleton<ItemTool>.Inst.GetItem(_prizeType, GammaCoinTypePaid);
                var freeAmount = Singleton<ItemTool>.Inst.GetItem(_prizeType, GammaCoinTypeFree);
                amount = freeAmount + paidAmount;
            }
            else
            {
                amount = Singleton<ItemTool>.Inst.GetItem(_prizeType, _targetID);
            }

            // Negative totals show as 0 before capping. For example, paid 800,000 plus free
            // 300,000 gives 1,100,000, shown as 999,999, while another currency at 120,000,000
            // shows as 99,999,999.
            if (amount < 0)
            {
                amount = 0;
            }

            // Jewel has a lower cap (999,999); other currencies keep 99,999,999.
            if (_prizeType == GammaCoin)
            {
                amount = CapDiamond(amount);
            }
            else if (amount > 99999999)
            {
                amount = 99999999;
            }

            _amount.text = Singleton<CurrencyConverter>.Inst.FormatConversion(amount, 0);
        }

        /// <summary>
        /// Checks run in order: no target, buying not enabled, store locked. Only when all pass
        /// does the waiting screen start and the store open.
        /// </summary>
        public void DoBuy()
        {
            if (_storeTarget == StoreTarget.None)
            {
                return;
            }

            if (!_canBuy)
            {
                return;
            }

            // Block entry if server reports the mall system as locked.
            if (!GetStoreUnlockStatus())
            {
                ShowMallLockedMessage().Forget();
                return;
            }

            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<UICreationService>.Inst.OpenStore(_storeTarget, null, true);
        }

        // 設定錢包提示跳出方向。設為 null 則回 SerializeField _side。
        public void SetHintSide(HideSide? side)
        {
            _hintSideOverride = side;
        }

        public void DoHint()
        {
            // An override set through SetHintSide wins over the serialized side, and the side
            // reaches the hint as its int value.
            var side = _hintSideOverride ?? _side;
            Singleton<BaseCreate>.Inst.CloneCurrencyHint(() =>
            {
                CurrencyHintEvent.Trigger(CurrencyHintEventType.ShowCanvas, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizedKey), (int)side);
            });
        }

        private bool _canBuy;
        private HideSide? _hintSideOverride;

        // SystemCondition gate: only the gold / diamond stores are checked against
        // the CacheData flags; no flags means the store stays locked.

        private bool GetStoreUnlockStatus()
        {
            if (_storeTarget != StoreTarget.BuyGold && _storeTarget != StoreTarget.BuyDiamond)
            {
                return true;
            }

            // The later condition info is preferred over the earlier copy.
            var info = Singleton<CacheData>.Inst.SystemConditionInfo_After
                       ?? Singleton<CacheData>.Inst.SystemConditionInfo_Before;
            return info != null && info.Store;
        }

        // "Mall closed" i18n key.
        private const string LOC_MALL_LOCKED = "8376";

        private async UniTaskVoid ShowMallLockedMessage()
        {
            var messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            // If there is no message box service, nothing is shown.
            if (messageBox == null) return;
            await messageBox.ShowOKWindowResult(
                "",
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_MALL_LOCKED));
        }
    }

    /// <summary>
    /// A single static instance is reused: Trigger overwrites its Type and sends it through
    /// EventMGR.
    /// </summary>
    public struct WalletEvent
    {
        public WalletEventType Type;
        private static WalletEvent _event;

        public static void Trigger(WalletEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }
}
