/*
 * Drives the beginner gift store panel. It keeps the product list sorted into first-recharge,
 * featured and per-character tabs, and runs each purchase as one locked transaction across several
 * asynchronous replies. A purchase starts in a select handler that takes the lock and asks the
 * server for an order ID. First-recharge products go through a security select call and others
 * through a gift buy call. The platform store is then asked to buy under RequestKey, and a
 * successful platform result is sent back to the server for verification tagged with PurchaseKey.
 * Replies are matched against shared fields such as _isBuying, _awaitingOrderStoreID, _orderID and
 * the in-flight transaction fields, and replies that don't match are dropped.
 */
using System;
using System.Collections.Generic;
using AppleAuth;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Utility.Localization;

namespace Lobby
{
    public class CanvasBeginnerGift : BaseUIController, IEventListener<BeginnerGiftEvent>,
        IEventListener<LobbyEvent>, IEventListener<StoreEvent>, IEventListener<IapPurchaseResultEvent>,
        IEventListener<BaseService.BaseServiceEvent>
    {
        /// <summary>
        /// Set once in InitializeData to "apple" or "google". It picks which product code
        /// ResolveProductCode returns and is sent to the server with every order request.
        /// </summary>
        private string _providerType = "";
        /// <summary>
        /// Platform product code of the item being bought. An empty value makes BuyProduct end the
        /// transaction with a tip instead of calling the platform.
        /// </summary>
        private string _currentProductCode = "";
        /// <summary>
        /// Order ID from the server: from the select info on the first-recharge path, or from the
        /// gift buy response otherwise. It is passed both to the platform buy and to the
        /// verification request.
        /// </summary>
        private string _orderID = "";

        // 採購請求鍵：把這次購買綁在自己的識別字串上，核銷結果據此只認領本頁送出的購買請求。
        private const string RequestKey = "BeginnerGiftBuy";

        // 核銷請求送出後的 Result.s 比對字串，只認領自己的那筆回包。
        private const string PurchaseKey = "BeginnerGiftPurchase";

        /// <summary>
        /// Last list handed to SetData. A null list is replaced by an empty one, so classification
        /// can always loop over it.
        /// </summary>
        private List<BeginnerGiftProductInfo> _currentProducts = new List<BeginnerGiftProductInfo>();

        // 已送出核銷的交易ID，用於略過重複回報的同一交易。
        private readonly List<string> _submittedTransactionIds = new List<string>();

        /// <summary>
        /// Falls back to DefaultBuyAmount when an event carries zero or a negative amount, and
        /// StorePurchase repeats the zero check.
        /// </summary>
        private int _amount;
        /// <summary>
        /// Keeps the product's store ID for the whole purchase, while _awaitingOrderStoreID is
        /// cleared as soon as the order reply is matched.
        /// </summary>
        private int _storeID;
        /// <summary>
        /// True from a first-recharge selection until the next non-first-recharge selection or
        /// HideCanvas. It gates HandleStorePurchaseSelectInfo and the StorePurchaseSelectFail
        /// branch.
        /// </summary>
        private bool _isFirstRechargeFlow;
        /// <summary>
        /// Product of a platform purchase awaiting server verification. ConfirmPendingPurchase
        /// consumes it on success; a server failure or a reconnect clears it.
        /// </summary>
        private string _pendingConfirmProductId;

        // 送出核銷後留存的交易ID，核銷完成時交給 IapPurchaseRequestEvent.Confirm。
        private string _inflightTransactionId;

        // 正在核銷的平台與 token，重連時原樣交給孤兒補單。
        private IapStore _inflightStore;
        private string _inflightToken;

        // 重連後交給補單的次數，收到補單結果時據此刷新列表。
        private int _recoveryRefreshCount;

        // 購買鎖：下單到核銷送出的全程為 true，收到採購結果才解鎖。
        private bool _isBuying;

        // 正在等下單回包的 StoreID，0 表示沒在等。
        private int _awaitingOrderStoreID;

        // 要求 2：記憶體快取
        private bool _hasFirstRechargeCached;
        /// <summary>
        /// Rebuilt by ClassifyCurrentProducts on each SetData. These values drive tab visibility,
        /// the fallback tab and the sold-out check.
        /// </summary>
        private bool _hasFeaturedCached;
        private BeginnerGiftProductInfo _firstRechargeProductCached;

        // TopSwitchLayout 背景依當前分頁換圖（首充/指定角色/一般分頁）
        private Image _imgSwitchLayoutTop;
        /// <summary>
        /// Bumped on each background request so an older texture callback is ignored. For example,
        /// switching to tab 2 and then tab 3 leaves the version at 2, so a late callback still
        /// holding 1 returns early.
        /// </summary>
        private int _topBarLoadVersion;

        // 用於區分「目前分頁的角色是否還有商品」，作為 SetData 刷新後評估的目標角色
        private const int InvalidTabIndex = -1;
        private const int InvalidCharacterId = -1;
        private const int DefaultBuyAmount = 1;

        // 各分區控制器與子物件參考
        private CharacterGiftController _characterController;
        private FirstRechargeGiftController _firstRechargeController;
        private TopicGiftController _topicController;
        private BeginnerGiftLeftActor _leftActor;
        private BeginnerGiftItemDetail _itemDetail;
        /// <summary>
        /// -1 after HideCanvas, so the SetData run from ShowCanvas does not try to keep a
        /// previously open character tab.
        /// </summary>
        private int _currentTabIndex = InvalidTabIndex;

        // 要求 8 的連續送出防護旗標（第二層安全網）
        private bool _isExpiredRefreshing;

        // 分頁索引 → 可購買角色 id 對應（每次 SetData 後重建）
        private readonly Dictionary<int, int> _characterTabIndexToId = new Dictionary<int, int>();

        #region 事件接收

        /// <summary>
        /// Routes store events. The finish and fail cases close the verification step, and
        /// PendingCheckoutResult refreshes the list once per recovery handed off during a
        /// reconnect.
        /// </summary>
        public void OnEventTrigger(StoreEvent events)
        {
            switch (events.Type)
            {
                case StoreType.StoreSelectProduct:
                    HandleStoreSelectProduct(events);
                    break;

                case StoreType.StoreNewbieSelectProduct:
                    HandleStoreNewbieSelectProduct(events);
                    break;

                case StoreType.StorePurchaseSelectInfo:
                    HandleStorePurchaseSelectInfo(events);
                    break;

                case StoreType.StorePurchaseSelectFail:
                    // 只在自己的首充下單等待中接這個回包；其他頁面的選商品失敗不該誤判成本頁交易失敗。
                    if (IsShow && _isFirstRechargeFlow && _awaitingOrderStoreID != 0)
                    {
                        // 首充下單失敗：不會再有 HideTransactionBlock，這裡一定要自己解黑幕。
                        EndTransaction();
                    }
                    break;

                case StoreType.StorePurchaseFinish:
                    // 守門：只在自己送出的核銷得到伺服器確認後才放行。
                    if (events.StorePurchaseInfo?.s != PurchaseKey)
                    {
                        break;
                    }

                    // Order matters here: ConfirmPendingPurchase reads _inflightTransactionId, so
                    // it has to run before ClearInflightPurchase nulls it. The list is then
                    // fetched again so the bought item's new state shows.
                    EndTransaction();
                    ConfirmPendingPurchase();
                    ClearInflightPurchase();
                    ClientSend.Inst.StoreNewbieGiftList();
                    break;

                case StoreType.StorePurchaseFail:
                    // 只在自己的核銷請求還在等伺服器回覆時接這個失敗訊號。
                    if (IsOwnPurchaseFail(events.StorePurchaseInfo?.s))
                    {
                        EndTransaction();
                        // Nulling the pending product before ClearInflightPurchase means a later
                        // confirm has nothing to send for a verification the server rejected.
                        _pendingConfirmProductId = null;
                        ClearInflightPurchase();
                    }

                    break;

                case StoreType.PendingCheckoutResult:
                    // With the counter at zero a pending-checkout result does nothing here, so
                    // only results owed to this panel's own handoffs trigger a refresh.
                    if (_recoveryRefreshCount > 0)
                    {
                        _recoveryRefreshCount--;
                        ClientSend.Inst.StoreNewbieGiftList();
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Records product code, amount and store ID once the reminder and lock checks pass. It
        /// then picks the order path by looking the store ID up in the cached newbie list.
        /// </summary>
        private void HandleStoreSelectProduct(StoreEvent events)
        {
            if (!IsShow) return;

            // 訪客購買提醒：訪客下單會直接跑到原生支付頁，先跳提醒頁等使用者回來再續。
            if (GuestBindReminder.Intercept(events.StoreID, () => HandleStoreSelectProduct(events))) return;

            // 購買中拒絕再購：交易未結束前不接受第二次購買。
            if (!TryAcquirePurchaseLock(events.StoreID)) return;

            _currentProductCode = ResolveProductCode(events.AndroidProductCode, events.IosProductCode);
            _amount = events.Amount > 0 ? events.Amount : DefaultBuyAmount;
            _storeID = events.StoreID;

            // A product missing from the cached list, or a null list, counts as a normal gift and
            // goes through StoreNewbieGiftBuy.
            BeginnerGiftProductInfo product = CacheData.Inst.StoreNewbie.List?.Find(p => p.StoreID == events.StoreID);
            bool isFirstRecharge = product != null && product.ItemType == "首充";

            if (isFirstRecharge)
            {
                _isFirstRechargeFlow = true;

                // The order ID for this path arrives in HandleStorePurchaseSelectInfo, and a
                // rejection arrives as StorePurchaseSelectFail.
                ClientSend.Inst.StorePurchaseSelect(events.StoreID, _amount, _providerType, "");
                // 不顯示黑幕，等 Server 回應安全驗算的結果
                return;
            }

            _isFirstRechargeFlow = false;
            // The reply to this call comes back as a GiftBuyResponse or GiftBuyFail
            // BeginnerGiftEvent.
            ClientSend.Inst.StoreNewbieGiftBuy(events.StoreID, _amount, _providerType);
        }

        /// <summary>
        /// Same as HandleStoreSelectProduct except it never checks for first recharge and always
        /// takes the gift buy path.
        /// </summary>
        private void HandleStoreNewbieSelectProduct(StoreEvent events)
        {
            if (!IsShow) return;

            // 訪客購買提醒：訪客下單同樣會跑到原生支付頁，帶 callback 等使用者回來再續。
            if (GuestBindReminder.Intercept(events.StoreID, () => HandleStoreNewbieSelectProduct(events))) return;

            // 購買中拒絕再購，理由同 HandleStoreSelectProduct。
            if (!TryAcquirePurchaseLock(events.StoreID)) return;

            _currentProductCode = ResolveProductCode(events.AndroidProductCode, events.IosProductCode);
            _amount = events.Amount > 0 ? events.Amount : DefaultBuyAmount;
            _storeID = events.StoreID;
            _isFirstRechargeFlow = false;

            ClientSend.Inst.StoreNewbieGiftBuy(events.StoreID, _amount, _providerType);
        }

        /// <summary>
        /// Second step of the first-recharge path. A matched and approved reply stores the order
        /// ID, shows the transaction block and starts the platform purchase.
        /// </summary>
        private void HandleStorePurchaseSelectInfo(StoreEvent events)
        {
            if (!IsShow) return;

            // 只處理首充流程中 StorePurchaseSelect 的安全驗算回應
            if (!_isFirstRechargeFlow) return;

            // 回包要對得上送出的那筆才進場，不在自己等待中的 StoreID → 丟棄。
            if (events.StorePurchaseSelectInfo == null) return;
            // IsAwaitingOrder zeroes _awaitingOrderStoreID on a match, so a repeated reply for the
            // same store ID is dropped.
            if (!IsAwaitingOrder(events.StorePurchaseSelectInfo.StoreID)) return;

            if (!events.StorePurchaseSelectInfo.IsOK)
            {
                // A rejected security check ends the transaction silently, unlike the empty order
                // ID case in HandleGiftBuyResponse, which also shows a tip.
                EndTransaction();
                return;
            }

            _orderID = events.StorePurchaseSelectInfo.OrderID;

            BlockEvent.Trigger(BlockEventType.ShowTransactionBlock);
            BuyProduct(_currentProductCode);
        }

        /// <summary>
        /// Second step of the normal path, mirroring HandleStorePurchaseSelectInfo but judging
        /// success by a non-empty order ID.
        /// </summary>
        private void HandleGiftBuyResponse(string orderID, int storeID)
        {
            // 下單回包要對得上送出的那筆才進場。
            if (!IsAwaitingOrder(storeID)) return;

            if (string.IsNullOrEmpty(orderID))
            {
                EndTransaction();
                TipEvent.Trigger(TipEventType.Fade, BeginnerGiftConst.TipOrderIdEmpty);
                return;
            }

            _orderID = orderID;
            BlockEvent.Trigger(BlockEventType.ShowTransactionBlock);
            BuyProduct(_currentProductCode);
        }

        /// <summary>
        /// Unlike IsAwaitingOrder this ignores _isBuying and accepts 0 as a match. For example,
        /// while awaiting 12, a fail with 12 or 0 ends the transaction and one with 15 is ignored.
        /// </summary>
        private void HandleGiftBuyFail(int storeID)
        {
            // 只處理自己送出的購買請求
            if (_awaitingOrderStoreID == 0) return;

            // 回包若帶回 StoreID 就只認自己的那筆；回 0 則視為自己在等的那筆。
            if (storeID != 0 && storeID != _awaitingOrderStoreID) return;

            EndTransaction();
        }

        // 重連時放掉在途的下單與核銷，不留本機交易鎖；在途核銷改交補單處理。
        public void OnEventTrigger(BaseService.BaseServiceEvent e)
        {
            if (e.Type != BaseService.BaseServiceEventType.RoomReconnect)
            {
                return;
            }

            // A checkout counts as pending once the platform reported success but the server has
            // not yet finished or failed verification.
            bool hasPendingCheckout = !string.IsNullOrEmpty(_inflightTransactionId)
                || !string.IsNullOrEmpty(_pendingConfirmProductId);
            if (_awaitingOrderStoreID == 0 && !hasPendingCheckout)
            {
                return;
            }

            // Copied into locals first because the null assignment and ClearInflightPurchase below
            // wipe the fields the recovery call needs.
            IapStore recoveryStore = _inflightStore;
            string recoveryProductId = _pendingConfirmProductId;
            string recoveryToken = _inflightToken;
            string recoveryTransactionId = _inflightTransactionId;

            _pendingConfirmProductId = null;
            ClearInflightPurchase();
            IapManager.Inst.ClearBuyContext(RequestKey);
            if (_isBuying)
            {
                EndTransaction();
            }

            if (hasPendingCheckout)
            {
                Debug.LogWarning($"[CanvasBeginnerGift] 重連放棄在途核銷，改交補單 txn={recoveryTransactionId} productId={recoveryProductId}");
                // One increment per handoff, so one later PendingCheckoutResult per handoff
                // triggers a list refresh.
                _recoveryRefreshCount++;
                IapOrphanRecovery.Inst.Recover(recoveryStore, recoveryProductId, recoveryToken, recoveryTransactionId);
                // Refreshes right away as well, independent of when the recovery result arrives.
                ClientSend.Inst.StoreNewbieGiftList();
            }
        }

        /// <summary>
        /// Starts the platform purchase, whose outcome returns as an IapPurchaseResultEvent tagged
        /// with RequestKey. Without a product code there is nothing to buy, so the transaction ends
        /// with a tip.
        /// </summary>
        private void BuyProduct(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                EndTransaction();
                TipEvent.Trigger(TipEventType.Fade, BeginnerGiftConst.TipPurchaseFailNoProductCode);
                return;
            }

            IapPurchaseRequestEvent.Buy(id, _storeID, _orderID, RequestKey);
        }

        // 核銷成功後才確認購買
        private void ConfirmPendingPurchase()
        {
            // Nothing is pending when no platform success was recorded, or when a failure or
            // reconnect already cleared it.
            if (string.IsNullOrEmpty(_pendingConfirmProductId))
            {
                return;
            }

            IapPurchaseRequestEvent.Confirm(_pendingConfirmProductId, _inflightTransactionId);
            _pendingConfirmProductId = null;
        }

        // 交易流程走完就把交易ID自防重集合裡摘掉。
        private void ClearInflightPurchase()
        {
            // Dropping the ID lets the same transaction be submitted again if the platform reports
            // it later. Otherwise the duplicate check would keep rejecting it.
            if (!string.IsNullOrEmpty(_inflightTransactionId))
            {
                _submittedTransactionIds.Remove(_inflightTransactionId);
            }

            _inflightTransactionId = null;
            _inflightToken = null;
        }

        // Android/iOS 商品代碼依 _providerType 選取。
        private string ResolveProductCode(string androidCode, string iosCode)
        {
            // Any provider other than "google" gets the iOS code. A null code becomes an empty
            // string, which BuyProduct treats as missing.
            string code = _providerType == "google" ? androidCode : iosCode;
            return !string.IsNullOrEmpty(code) ? code : "";
        }

        /// <summary>
        /// Pairs hiding the transaction block with releasing the lock. HideCanvas releases the lock
        /// alone, without the block call.
        /// </summary>
        private void EndTransaction()
        {
            BlockEvent.Trigger(BlockEventType.HideTransactionBlock);
            ReleasePurchaseLock();
        }

        // 購買中拒絕再購：抓購買鎖。
        // 回傳 false 代表已經在請購中，這次點擊直接忽略。
        private bool TryAcquirePurchaseLock(int storeID)
        {
            // A second tap during a purchase returns false before the stored product, amount and
            // store ID are overwritten.
            if (_isBuying) return false;

            _isBuying = true;
            _awaitingOrderStoreID = storeID;
            return true;
        }

        // 回包若不是本頁在等的那一次，就是舊回包或是別個畫面的交易；都不該有下文。
        private bool IsAwaitingOrder(int storeID)
        {
            // Drops the reply when no purchase is running, the order reply was already matched, or
            // the store ID differs. For example, while awaiting 7, a reply for 9 is logged and
            // rejected.
            if (!_isBuying || _awaitingOrderStoreID == 0 || storeID != _awaitingOrderStoreID)
            {
                Debug.LogWarning($"[CanvasBeginnerGift] 下單回包非在途那筆，丟棄 storeID={storeID} awaiting={_awaitingOrderStoreID}");
                return false;
            }

            // Zeroing marks the order stage as done, while _isBuying stays true until verification
            // ends.
            _awaitingOrderStoreID = 0;
            return true;
        }

        // 帶 PurchaseKey 的失敗一定是自己的；帶其他字串的屬於別的畫面；
        // 沒帶字串時，只有本頁有在途核銷才認領。
        private bool IsOwnPurchaseFail(string source)
        {
            if (source == PurchaseKey)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(source))
            {
                return false;
            }
            // With no source string, the failure is claimed only while a verification from this
            // panel is pending.
            return !string.IsNullOrEmpty(_pendingConfirmProductId) || !string.IsNullOrEmpty(_inflightTransactionId);
        }

        // 鎖只在整段交易結束時才放：核銷請求送出不會解鎖，要等伺服器確認、重連或報錯才真正結束。
        private void ReleasePurchaseLock()
        {
            _isBuying = false;
            _awaitingOrderStoreID = 0;
        }

        // 平台插件的購買回報：成功才進 StorePurchase（Result.s 用 PurchaseKey 區分只認領自己的），
        // 失敗把畫面從鎖定狀態拉回來（除使用者主動取消外都秀錯誤提示）。
        public void OnEventTrigger(IapPurchaseResultEvent e)
        {
            // 只認自己的購買請求，靠 RequestKey 區分。
            if (e.RequestKey != RequestKey)
            {
                return;
            }

            if (e.Success)
            {
                // 同一交易若已有在途核銷就略過，避免重複送出。
                if (!string.IsNullOrEmpty(e.TransactionId) && _submittedTransactionIds.Contains(e.TransactionId))
                {
                    Debug.LogWarning($"[CanvasBeginnerGift] 同一交易已有在途核銷請求，略過重送 txn={e.TransactionId} productId={e.ProductId}");
                    return;
                }
                // An empty transaction ID skips the duplicate check and is never added to the
                // list.
                if (!string.IsNullOrEmpty(e.TransactionId))
                {
                    _submittedTransactionIds.Add(e.TransactionId);
                }

                // These fields are read later by ConfirmPendingPurchase, IsOwnPurchaseFail and the
                // reconnect handoff.
                _pendingConfirmProductId = e.ProductId;
                _inflightTransactionId = e.TransactionId;
                _inflightStore = e.Store;
                _inflightToken = e.Token;
                int purchaseAmount = _amount == 0 ? DefaultBuyAmount : _amount;
                // PurchaseKey travels as the source string so StorePurchaseFinish and
                // StorePurchaseFail can be matched back to this panel.
                ClientSend.Inst.StorePurchase(_storeID, purchaseAmount, _orderID, e.Token, PurchaseKey, e.TransactionId);
                // 不把鎖解掉：等 StorePurchaseFinish 或失敗回包才結束交易。
                return;
            }

            // Any platform failure ends the transaction, and only the UserCancelled reason skips
            // the fail tip.
            EndTransaction();

            if (e.FailReason == "UserCancelled")
            {
                return;
            }

            TipEvent.Trigger(TipEventType.Fade, BeginnerGiftConst.TipPurchaseFail);
        }

        #endregion

        /// <summary>
        /// 快取 TopSwitchLayout 對應物件的 Image 元件，供換圖使用（找不到則略過換背景）
        /// </summary>
        private void CacheTopBarImage()
        {
            GameObject switchLayoutObj = Utilities.Select(RootTransformCache, transform, "SwitchLayoutTop");
            _imgSwitchLayoutTop = switchLayoutObj != null ? switchLayoutObj.GetComponent<Image>() : null;
        }

        #region 切換與更新

        /// <summary>
        /// Finds the tab index BuildCharacterTabs assigned to this character. If the character has
        /// no tab, the current tab stays.
        /// </summary>
        private void SwitchToCharacterTab(int characterId)
        {
            foreach (KeyValuePair<int, int> entry in _characterTabIndexToId)
            {
                if (entry.Value == characterId)
                {
                    SwitchTab(entry.Key);
                    return;
                }
            }
        }

        private void SwitchTab(int index)
        {
            // Recorded first so the next SetData can tell which character tab was open.
            _currentTabIndex = index;

            // All three sections are hidden before one is shown, so at most one is visible. A
            // character index with no mapped character leaves all three hidden.
            _itemDetail.Hide();
            _leftActor.SwitchTab(index);
            ApplyTopBarSprite(index);

            _firstRechargeController.HideCanvas();
            _topicController.HideCanvas();
            _characterController.HideCanvas();

            switch (index)
            {
                case BeginnerGiftSectionIndex.FirstRecharge:
                    _firstRechargeController.ShowCanvas();
                    break;

                case BeginnerGiftSectionIndex.Featured:
                    _topicController.ShowCanvas();
                    break;

                default:
                    if (BeginnerGiftSectionIndex.IsCharacterSection(index) &&
                        _characterTabIndexToId.TryGetValue(index, out int characterId))
                    {
                        _characterController.ShowCharacter(characterId);
                    }
                    break;
            }
        }

        private void UpdateTabVisibility()
        {
            _leftActor.UpdateTabVisibility(_hasFirstRechargeCached, _hasFeaturedCached);
        }

        /// <summary>
        /// Numbers character tabs from 2 in ascending ID order and skips characters with neither
        /// buyable nor locked items. For example, IDs 1005, 1001 and 1003, with 1003 empty, give
        /// 1001→2 and 1005→3.
        /// </summary>
        private void BuildCharacterTabs()
        {
            _characterTabIndexToId.Clear();

            var sections = new List<BeginnerGiftCharacterSection>();
            // Indices 0 and 1 are left for the first-recharge and featured tabs.
            int nextTabIndex = 2;
            var sortedIds = new List<int>(_characterController.CharacterGroups.Keys);
            sortedIds.Sort();
            for (int i = 0; i < sortedIds.Count; i++)
            {
                int characterId = sortedIds[i];
                CharacterGiftGroupData group = _characterController.CharacterGroups[characterId];
                if (group.CanBuyList.Count == 0 && group.LockedList.Count == 0)
                {
                    continue;
                }

                _characterTabIndexToId[nextTabIndex] = characterId;
                sections.Add(new BeginnerGiftCharacterSection
                {
                    SectionIndex = nextTabIndex,
                    CharacterId = characterId
                });
                nextTabIndex++;
            }

            _leftActor.SetCharacterTabs(sections, GetCharacterName);
        }

        /// <summary>
        /// Priority is first recharge, then featured, then the lowest character tab. With nothing
        /// available it still returns 0.
        /// </summary>
        private int GetFirstAvailableTab()
        {
            if (_hasFirstRechargeCached) return 0;
            if (_hasFeaturedCached) return 1;
            if (_characterTabIndexToId.Count > 0)
            {
                // Searches for the smallest key, since dictionary enumeration order is not
                // guaranteed.
                int minTabIndex = int.MaxValue;
                foreach (int tabIndex in _characterTabIndexToId.Keys)
                    if (tabIndex < minTabIndex) minTabIndex = tabIndex;
                return minTabIndex;
            }
            return 0;
        }

        private string GetCharacterName(int characterId)
        {
            var charData = Singleton<CharacterTable>.Inst.FindDataByID(characterId);
            if (charData != null)
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(charData.CHARACTERS_NAME_ID.ToString());
            // Falls back to the numeric ID as text when the character table has no row.
            return characterId.ToString();
        }

        private void ApplyTopBarSprite(int index)
        {
            if (_imgSwitchLayoutTop == null) return;

            string spriteKey = ResolveBarKey(index);
            // Indices without a key, such as an unmapped character index, keep the current
            // background.
            if (string.IsNullOrEmpty(spriteKey)) return;
            string imageName = $"limited_time_pack_{spriteKey}_ui_bk";
            int version = ++_topBarLoadVersion;

            Singleton<TextureCacheData>.Inst.LoadData(imageName, (sprite) =>
            {
                // A newer request was made after this one, so this sprite is stale and discarded.
                if (version != _topBarLoadVersion) return;
                if (sprite != null)
                {
                    _imgSwitchLayoutTop.sprite = sprite;
                }
            }, true);
        }

        private string ResolveBarKey(int index)
        {
            // Tabs 0 and 1 share the same background key.
            if (index == 0) return "first";
            if (index == 1) return "first";
            if (_characterTabIndexToId.TryGetValue(index, out int characterId))
            {
                // Only the last three digits name the image, zero padded. For example, 1023 gives
                // "023", so the load asks for limited_time_pack_023_ui_bk.
                return (characterId % 1000).ToString("D3");
            }
            return null;
        }

        private static bool IsFirstRechargeProduct(BeginnerGiftProductInfo p)
        {
            return p.ItemType == "首充";
        }

        public void OnEventTrigger(BeginnerGiftEvent events)
        {
            switch (events.Type)
            {
                case BeginnerGiftEventType.ShowCanvas:
                    ShowCanvas();
                    // A positive ID jumps to that character's tab after ShowCanvas has built the
                    // tabs from the cached list.
                    if (events.CharacterID > 0)
                    {
                        SwitchToCharacterTab(events.CharacterID);
                    }
                    break;

                case BeginnerGiftEventType.HideCanvas:
                    HideCanvas();
                    break;

                case BeginnerGiftEventType.SetProductList:
                    // Any list arrival clears the flag, so the next expiry may request a refresh
                    // again.
                    _isExpiredRefreshing = false;
                    SetData(events.Products);
                    break;

                case BeginnerGiftEventType.GiftExpired:
                    // 要求 8：送出 StoreNewbieGiftList 前先設旗標，避免連續送出刷新請求
                    // 伺服器回來時 SetProductList 會重設 _isExpiredRefreshing
                    if (!_isExpiredRefreshing)
                    {
                        _isExpiredRefreshing = true;
                        ClientSend.Inst.StoreNewbieGiftList();
                    }
                    break;

                case BeginnerGiftEventType.GiftBuyResponse:
                    HandleGiftBuyResponse(events.OrderID, events.GiftStoreID);
                    break;

                case BeginnerGiftEventType.GiftBuyFail:
                    HandleGiftBuyFail(events.GiftStoreID);
                    break;

                case BeginnerGiftEventType.ShowItemDetail:
                    _itemDetail.Show(events.ItemName);
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.GoTo)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Remembers the open character, classifies products, feeds the section controllers and
        /// rebuilds the tabs. It then either closes when nothing is left or switches to the
        /// resolved tab. BuildCharacterTabs runs after _characterController.SetData because it
        /// reads that controller's CharacterGroups.
        /// </summary>
        public void SetData(List<BeginnerGiftProductInfo> products)
        {
            // 評估目標角色（刷新前還在此分頁的角色）
            int previousCharacterId = InvalidCharacterId;
            // Captured before the map is rebuilt because indices can shift. For example, if the
            // character before it vanishes, the open character moves from tab 3 to tab 2.
            if (BeginnerGiftSectionIndex.IsCharacterSection(_currentTabIndex) &&
                _characterTabIndexToId.TryGetValue(_currentTabIndex, out int prevCharId))
            {
                previousCharacterId = prevCharId;
            }

            _currentProducts = products ?? new List<BeginnerGiftProductInfo>();

            // 要求 2：一次遍歷分類，快取結果
            ClassifyCurrentProducts();

            // 套用到三個控制器
            if (_firstRechargeProductCached != null)
            {
                _firstRechargeController.SetData(_firstRechargeProductCached);
            }
            _topicController.SetData(_currentProducts);
            _characterController.SetData(_currentProducts);

            UpdateTabVisibility();
            BuildCharacterTabs();

            // 要求 6：自動關閉邏輯 - 刷新後全數售完則關閉本 Canvas，並通知大廳隱藏首充預備提示
            if (IsAllSoldOut())
            {
                // The lobby hint is hidden even when the panel is not showing, and no tab switch
                // follows.
                if (IsShow)
                    CloseView();
                LobbyEvent.Trigger(LobbyEventType.HideFirstReserve);
                return;
            }

            // 要求 9：分頁停留與回退
            int targetTabIndex = ResolveTargetTabAfterRefresh(previousCharacterId);
            SwitchTab(targetTabIndex);
        }

        /// <summary>
        /// Shows cached data at once, then requests fresh data whose reply reaches SetData through
        /// SetProductList.
        /// </summary>
        public override void ShowCanvas()
        {
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.BeginnerGift);
            base.ShowCanvas();
            CacheData.Inst.SetNowPosition(NowPosition.BeginnerGift);

            // 讓文字改為使用者當前語系（語系在遊戲中途可能改變）
            _leftActor.RefreshLocalizedTexts();

            // 先用快取資料顯示
            SetData(CacheData.Inst.StoreNewbie.List);

            // 再向伺服器請求最新資料（收到回應後 SetData 會重新整理）
            ClientSend.Inst.StoreNewbieGiftList();
        }

        public override void HideCanvas()
        {
            base.HideCanvas();

            // Resetting the tab makes the next SetData start from the first available tab. The
            // lock is released, but the block call is skipped and in-flight verification fields
            // are kept, so a later StorePurchaseFinish can still confirm.
            _currentTabIndex = InvalidTabIndex;
            _itemDetail.Hide();
            _isFirstRechargeFlow = false;
            ReleasePurchaseLock();
        }

        #endregion

        #region 私用

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _leftActor = Utilities.Select(RootTransformCache, transform, "LeftActor")
                .GetComponent<BeginnerGiftLeftActor>();
            _firstRechargeController = Utilities.Select(RootTransformCache, transform, "FirstRechargeController")
                .GetComponent<FirstRechargeGiftController>();
            _topicController = Utilities.Select(RootTransformCache, transform, "TopicController")
                .GetComponent<TopicGiftController>();
            _characterController = Utilities.Select(RootTransformCache, transform, "CharacterController")
                .GetComponent<CharacterGiftController>();

            _firstRechargeController.Initialize();
            _topicController.Initialize();
            _characterController.Initialize();
            _leftActor.Initialize();

            _itemDetail = Utilities.Select(RootTransformCache, transform, "ItemDetail")
                .GetComponent<BeginnerGiftItemDetail>();
            _itemDetail.Initialize();

            // CacheTopBarImage leaves _imgSwitchLayoutTop null if the child is missing, which
            // ApplyTopBarSprite checks.
            CacheTopBarImage();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // Clicks in the left tab column go straight to SwitchTab.
            _leftActor.OnTabSelected = SwitchTab;

            GameObject btnClose = Utilities.Select(RootTransformCache, transform, "btn_CloseView");
            btnClose.AddComponent<ClickEventWithSound>().OnClickCall = CloseView;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<BeginnerGiftEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<StoreEvent>(this);
            EventMGR.Subscribe<IapPurchaseResultEvent>(this);
            // 重連要放掉送出視窗（購買鎖與交易解鎖），見 OnEventTrigger(BaseServiceEvent)。
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<BeginnerGiftEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<StoreEvent>(this);
            EventMGR.UnSubscribe<IapPurchaseResultEvent>(this);
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
            // 卸載時把自己登記的購買上下文收掉
            IapManager.Inst.ClearBuyContext(RequestKey);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // Platforms that AppleAuthManager supports use "apple", all others "google".
            // HideCanvas then starts the panel hidden with tab and lock state reset.
            _providerType = AppleAuthManager.IsCurrentPlatformSupported ? "apple" : "google";
            HideCanvas();
        }

        /// <summary>
        /// Single pass: the first first-recharge product wins and later ones are ignored. Another
        /// item counts as featured only when its StoreTable row has the topic-bundle target, and a
        /// missing row does not count.
        /// </summary>
        private void ClassifyCurrentProducts()
        {
            _firstRechargeProductCached = null;
            _hasFeaturedCached = false;

            for (int i = 0; i < _currentProducts.Count; i++)
            {
                BeginnerGiftProductInfo p = _currentProducts[i];
                bool isFirstRecharge = IsFirstRechargeProduct(p);
                if (!isFirstRecharge)
                {
                    // Featured means a topic bundle, the same filter TopicGiftController lists.
                    if (StoreTable.Inst.FindDataByID(p.StoreID)?.ITEM_TARGET == "主題禮包")
                        _hasFeaturedCached = true;
                    continue;
                }
                if (_firstRechargeProductCached == null)
                {
                    _firstRechargeProductCached = p;
                }
            }

            _hasFirstRechargeCached = _firstRechargeProductCached != null;
        }

        // 要求 6：所有分頁都沒有商品即視為全數售完
        private bool IsAllSoldOut()
        {
            // Character tabs exist only for characters with buyable or locked items, so an empty
            // map means no character section has anything.
            return !_hasFirstRechargeCached
                   && !_hasFeaturedCached
                   && _characterTabIndexToId.Count == 0;
        }

        // 要求 9：分頁停留與回退
        private int ResolveTargetTabAfterRefresh(int previousCharacterId)
        {
            // 分頁 0（首充）→ 刷新後仍有首充則停留，否則退到第一個可用分頁
            if (_currentTabIndex == 0)
            {
                if (_hasFirstRechargeCached) return _currentTabIndex;
            }
            // 分頁 1（精選推薦／當期主題）
            else if (_currentTabIndex == 1)
            {
                if (_hasFeaturedCached) return _currentTabIndex;
            }
            // 指定角色分頁 → 保留在該角色分頁（若該角色仍在過濾後列表中）
            else if (previousCharacterId > 0)
            {
                // Looked up by character ID rather than the old index because the rebuilt map may
                // have renumbered the tab.
                foreach (KeyValuePair<int, int> entry in _characterTabIndexToId)
                {
                    if (entry.Value == previousCharacterId)
                    {
                        return entry.Key;
                    }
                }
            }

            // Reached when the panel was hidden (-1), the open section emptied, or the character
            // lost its tab. For example, if featured was open and every topic bundle is gone, it
            // lands on first recharge when that still exists.
            return GetFirstAvailableTab();
        }

        /// <summary>
        /// Used by the close button and the sold-out path. It sends the lobby back to its main view
        /// and position before hiding.
        /// </summary>
        private void CloseView()
        {
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }

        #endregion
    }
}
