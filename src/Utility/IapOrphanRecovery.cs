/*
 * Enable subscribes the singleton, and Disable unsubscribes and clears the queue and all inflight
 * fields. Between the two, receipts enter through OnEventTrigger or Recover and are handled
 * strictly one at a time. Every backend request is tagged with a fresh key built from
 * _inflightSeq, and _phase records which reply is expected, so replies for an older key or in the
 * wrong phase are dropped. The two fire-and-forget delays, the timeout watcher and the delayed
 * probe, capture the sequence number when they start and do nothing if it has moved on by the time
 * they wake.
 */
using System.Collections.Generic;
using Lobby;
using UnityEngine;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 補回「孤兒交易」的內購結算流程。
    /// 監聽 IapPurchaseResultEvent（成功收據）與 StoreEvent（重連），把待補單的收據佇列化，
    /// 逐筆走 store pending list → checkout reissue → confirm。
    /// pending list 無對應訂單時，改不帶 StoreID 送一次 checkout 確認收據是否已核銷。
    /// </summary>
    public class IapOrphanRecovery : Singleton<IapOrphanRecovery>, IEventListener<IapPurchaseResultEvent>, IEventListener<StoreEvent>
    {
        /// <summary>
        /// 一筆待補單；FIFO 逐筆走完才動下一筆。
        /// </summary>
        private struct PendingItem
        {
            public IapStore Store;
            public string ProductId;
            public string Token;
            /// <summary>
            /// May be empty; such items skip duplicate detection in Enqueue.
            /// </summary>
            public string TransactionId;
        }

        /// <summary>
        /// 在途補單所處的後端交握階段；驅動 StoreEvent 回應的分派。
        /// </summary>
        private enum InflightPhase
        {
            /// <summary>
            /// Set while idle and during the delayed-probe wait, so store replies that arrive then
            /// are ignored.
            /// </summary>
            None,
            /// <summary>正在詢問該 provider 的待補清單。</summary>
            ListingStore,
            /// <summary>已送出 checkout reissue，等後端回應。</summary>
            Checkout,
        }

        /// <summary>
        /// 在途補單的 key 前綴；完整 key 為 前綴 + 流水號。
        /// </summary>
        private const string InflightKeyPrefix = "orphan";

        /// <summary>在途補單的最大等待時間（秒），超過即放掉在途狀態。</summary>
        private const int InflightTimeoutSeconds = 30;

        /// <summary>
        /// 後端回報收據已被核銷時的錯誤字串。
        /// </summary>
        private const string ErrStringTokenAlreadyUsed = "ThirdPartyToken Already Used";

        /// <summary>
        /// 候選 StoreID 皆失敗後，延遲再探詢一次的秒數。
        /// </summary>
        private const int RetryProbeDelaySeconds = 8;

        /// <summary>
        /// An item leaves the queue only when TryProcessNext starts it; Disable drops whatever is
        /// left.
        /// </summary>
        private readonly Queue<PendingItem> _queue = new Queue<PendingItem>();
        /// <summary>
        /// True from TryProcessNext until FinishInflight, the timeout or Disable; it stops a second
        /// item from starting and gates every reply handler.
        /// </summary>
        private bool _processing;

        /// <summary>
        /// 目前在途那筆補單的 TransactionId，交握結束時從 <see cref="_submittedTransactionIds"/> 移除；
        /// 見 <see cref="Enqueue"/>。
        /// </summary>
        private string _inflightTransactionId;

        /// <summary>
        /// 已提交、尚在處理中的 TransactionId；同一筆交易再次觸發時略過（記 warning），
        /// 交握結束或逾時時移除該筆。
        /// </summary>
        private readonly List<string> _submittedTransactionIds = new List<string>();

        /// <summary>
        /// 交握中的流水號：逾時與延遲探詢用它判斷「這筆還在不在」，
        /// 避免把已經接手的下一筆 inflight 狀態一起清掉。
        /// </summary>
        private int _inflightSeq;

        /// <summary>本次補單的 ProductId，checkout 成功時用來 confirm。</summary>
        private string _inflightProductId;
        /// <summary>本次補單的在途 key；流水號制讓每次送出都產生新 key，並用於比對回應歸屬。</summary>
        private string _inflightKey;
        /// <summary>當下狀態機位置。</summary>
        private InflightPhase _phase;
        /// <summary>該 provider 的待補訂單 StoreID 候選清單，依序嘗試直到第一筆成功。</summary>
        private readonly List<long> _storeIdCandidates = new List<long>();
        /// <summary>目前嘗試到候選清單第幾個（0-based）。</summary>
        private int _storeIdIndex;
        /// <summary>重試用的 provider 來源 store（遞增 index 時需要重送 reissue）。</summary>
        private IapStore _inflightStore;
        /// <summary>重試用的 receipt token（遞增 index 時需要重送 reissue）。</summary>
        private string _inflightToken;
        /// <summary>是否已送過一次「延遲探詢」——同一筆交握只承擔一次延遲。</summary>
        private bool _retryProbeUsed;
        /// <summary>補單流程是否已啟用；Disable 時關掉。</summary>
        private bool _active;

        /// <summary>
        /// 啟用補單流程：訂閱購買結果與商店事件。
        /// </summary>
        public void Enable()
        {
            // A repeated call adds no second subscription.
            if (_active)
            {
                return;
            }

            _active = true;
            EventMGR.Subscribe<IapPurchaseResultEvent>(this);
            EventMGR.Subscribe<StoreEvent>(this);
        }

        /// <summary>
        /// 斷開補單流程：登出時呼叫。取消未處理補單（含隊列），避免前一個玩家的
        /// 重連 / 回應事件在下一個玩家的 session 觸發補單。
        /// </summary>
        public void Disable()
        {
            if (!_active)
            {
                return;
            }

            _active = false;
            EventMGR.UnSubscribe<IapPurchaseResultEvent>(this);
            EventMGR.UnSubscribe<StoreEvent>(this);
            // Pending delayed tasks see _active as false when they wake and return without
            // touching state.
            _queue.Clear();
            _processing = false;
            _inflightProductId = null;
            _inflightTransactionId = null;
            _inflightKey = null;
            ResetInflightLookup();
            _submittedTransactionIds.Clear();
        }

        /// <summary>
        /// 喚醒補單：供遊戲喚醒（回到遊戲）呼叫，若佇列有東西且連線正常便立刻續送。
        /// 與重連事件共用同一個 TryProcessNext，兩條路徑行為一致。
        /// </summary>
        public void Wake()
        {
            TryProcessNext();
        }

        /// <summary>
        /// 購買結果事件：只認不帶 RequestKey 的成功收據，其餘略過。
        /// </summary>
        public void OnEventTrigger(IapPurchaseResultEvent e)
        {
            if (e.RequestKey != null)
            {
                return;
            }

            if (!e.Success)
            {
                return;
            }

            Enqueue(e.Store, e.ProductId, e.Token, e.TransactionId);
        }

        /// <summary>
        /// 外部補單入口；補單流程未啟用時略過。
        /// </summary>
        public void Recover(IapStore store, string productId, string token, string transactionId)
        {
            if (!_active)
            {
                return;
            }

            Enqueue(store, productId, token, transactionId);
        }

        // FIFO 入隊一筆待補單。
        private void Enqueue(IapStore store, string productId, string token, string transactionId)
        {
            // Both values are needed later: the product to match pending orders and to confirm,
            // and the token for the checkout call.
            if (string.IsNullOrEmpty(productId) || string.IsNullOrEmpty(token))
            {
                Debug.LogError("[IapOrphanRecovery] 補單來源缺資料，略過 productId='" + productId + "' tokenEmpty=" + string.IsNullOrEmpty(token));
                return;
            }

            // 同一筆交易在處理中只補一次。
            if (!string.IsNullOrEmpty(transactionId) && _submittedTransactionIds.Contains(transactionId))
            {
                Debug.LogWarning("[IapOrphanRecovery] 同一交易已有在途補單，略過 txn=" + transactionId + " productId=" + productId);
                return;
            }
            // Empty transaction IDs are never recorded, so receipts without one can be queued any
            // number of times.
            if (!string.IsNullOrEmpty(transactionId))
            {
                _submittedTransactionIds.Add(transactionId);
            }
            _queue.Enqueue(new PendingItem { Store = store, ProductId = productId, Token = token, TransactionId = transactionId });
            // Processing is attempted at once; if an item is already inflight or the socket is
            // closed, this one waits in the queue.
            TryProcessNext();
        }

        /// <summary>
        /// 商店事件：Result 與重連時嘗試續送佇列；其餘為在途補單的回應，依階段與 source key 分派。
        /// 收到 ErrString=ThirdPartyToken Already Used 代表收據已被後端核銷。
        /// </summary>
        public void OnEventTrigger(StoreEvent e)
        {
            // Result and reconnect events only try to start the next item and never count as a
            // reply to the inflight one.
            if (e.Type == StoreType.Result || e.Type == StoreType.OnReconnect)
            {
                TryProcessNext();
                return;
            }

            if (!_processing)
            {
                return;
            }

            // source key 護欄：回應帶 source key 時必須等於本次 _inflightKey，否則丟棄。
            if (e.Type == StoreType.PendingListResult)
            {
                if (_phase != InflightPhase.ListingStore)
                {
                    return;
                }
                // A list reply without a source key is accepted silently; only a key that does not
                // match is rejected.
                if (!string.IsNullOrEmpty(e.SourceKey) && !string.Equals(e.SourceKey, _inflightKey, System.StringComparison.Ordinal))
                {
                    return;
                }
                // The list is read from StorePendingListComment.Last, not from the event payload.
                OnPendingListForInflight(StorePendingListComment.Last);
                return;
            }

            if (e.Type == StoreType.PendingCheckoutResult || e.Type == StoreType.PendingCheckoutError)
            {
                if (_phase != InflightPhase.Checkout)
                {
                    return;
                }
                // SourceKey 為空時放行；有 key 必須等於本次 inflight key。
                if (string.IsNullOrEmpty(e.SourceKey))
                {
                    Debug.LogWarning("[IapOrphanRecovery] 補單回應未帶 source key，無法比對在途筆 inflight=" + _inflightKey);
                }
                else if (!string.Equals(e.SourceKey, _inflightKey, System.StringComparison.Ordinal))
                {
                    Debug.LogWarning("[IapOrphanRecovery] 丟棄非本筆的補單回應 got=" + e.SourceKey + " inflight=" + _inflightKey);
                    return;
                }
            }

            switch (e.Type)
            {
                case StoreType.PendingCheckoutResult:
                    // Success confirms the original product and transaction, then FinishInflight
                    // moves on to the next item.
                    if (!string.IsNullOrEmpty(_inflightProductId))
                    {
                        IapPurchaseRequestEvent.Confirm(_inflightProductId, _inflightTransactionId);
                    }
                    FinishInflight();
                    break;

                case StoreType.PendingCheckoutError:
                    if (string.Equals(e.ErrString, ErrStringTokenAlreadyUsed, System.StringComparison.Ordinal))
                    {
                        // 收據已核銷 ⇒ 視為已發貨，仍補送 confirm 封閉原生交易。
                        if (string.IsNullOrEmpty(_inflightTransactionId))
                        {
                            Debug.LogWarning("[IapOrphanRecovery] 補單回報收據已核銷但交易 ID 為空，不 Confirm productId=" + _inflightProductId);
                        }
                        else if (!string.IsNullOrEmpty(_inflightProductId))
                        {
                            Debug.LogWarning("[IapOrphanRecovery] 補單回報收據已核銷，視為已發貨並 Confirm productId=" + _inflightProductId + " txn=" + _inflightTransactionId);
                            IapPurchaseRequestEvent.Confirm(_inflightProductId, _inflightTransactionId);
                        }
                        FinishInflight();
                        return;
                    }

                    // Example with three candidates: errors at index 0 and 1 resend with index 1
                    // and 2. An error at index 2 schedules the single delayed probe, and an error
                    // from that probe ends the item.
                    if (_storeIdIndex + 1 < _storeIdCandidates.Count)
                    {
                        // 還有下一個候選 ⇒ 遞增 index 重送 reissue（不重查 store list）。
                        _storeIdIndex++;
                        SendInflightCheckout();
                    }
                    else if (!_retryProbeUsed && _storeIdCandidates.Count > 0)
                    {
                        // 候選清單用盡仍未成功：本交握只承擔一次延遲重探；
                        // NextInflightKey 讓延遲期間殘留的舊 key 回應被略過。
                        _retryProbeUsed = true;
                        _phase = InflightPhase.None;
                        NextInflightKey();
                        // The probe captures the new sequence number, while the timeout watcher of
                        // the failed checkout holds an older one and therefore exits.
                        DelayedProbeAsync(_inflightSeq).Forget();
                    }
                    else
                    {
                        FinishInflight();
                    }
                    break;
            }
        }

        /// <summary>
        /// store pending 清單回應：把該 provider + productId 的 StoreID 全部收集成候選清單，
        /// 然後送第一次 checkout reissue。
        /// </summary>
        private void OnPendingListForInflight(StorePendingListInfo list)
        {
            // Candidates are rebuilt from scratch for every list reply.
            _storeIdCandidates.Clear();
            _storeIdIndex = 0;

            string expectedProvider = ProviderOf(_inflightStore);
            // A list with a nonzero e or an error string yields no candidates, which leads to a
            // checkout without a StoreID.
            if (list != null && list.e == 0 && string.IsNullOrEmpty(list.ErrString) && list.Orders != null)
            {
                for (int i = 0; i < list.Orders.Count; i++)
                {
                    StorePendingOrder order = list.Orders[i];
                    // Null entries and non-positive StoreIDs are skipped; provider and product
                    // must match exactly, and a repeated ID is kept once.
                    if (order == null || order.StoreID <= 0)
                    {
                        continue;
                    }
                    if (string.Equals(order.ProviderType, expectedProvider, System.StringComparison.Ordinal)
                        && string.Equals(order.ProductCode, _inflightProductId, System.StringComparison.Ordinal)
                        && !_storeIdCandidates.Contains(order.StoreID))
                    {
                        _storeIdCandidates.Add(order.StoreID);
                    }
                }
            }

            if (_storeIdCandidates.Count == 0)
            {
                Debug.LogWarning(string.Format("[IapOrphanRecovery] pending 清單查無對應訂單，改不帶 StoreID 送一次 checkout 確認是否已核銷 provider={0} productId={1} listErr={2}", expectedProvider, _inflightProductId, list == null ? (int?)null : list.e));
            }

            SendInflightCheckout();
        }

        /// <summary>
        /// 送出 checkout reissue（候選清單用 _storeIdIndex；無候選時退化為不帶 StoreID），
        /// 每次送出都換新的在途 key 並啟動逾時監督。
        /// </summary>
        private void SendInflightCheckout()
        {
            // The phase is set before the key changes, so a checkout reply carrying the new key is
            // accepted.
            _phase = InflightPhase.Checkout;
            NextInflightKey();
            // An index at or past the end sends StoreID 0; both the empty-list case and the
            // delayed probe send no StoreID this way.
            long storeId = _storeIdIndex < _storeIdCandidates.Count ? _storeIdCandidates[_storeIdIndex] : 0L;
            Singleton<ClientSend>.Inst.StorePendingCheckout(ProviderOf(_inflightStore), _inflightProductId, _inflightToken, _inflightKey, _inflightTransactionId, storeId);
            // Each send gets its own watcher; the next send raises the sequence, which makes the
            // earlier watcher return.
            WatchInflightTimeoutAsync(_inflightSeq).Forget();
        }

        /// <summary>
        /// 延遲探詢：候選清單用盡後等 <see cref="RetryProbeDelaySeconds"/> 秒再不帶 StoreID 送一次；
        /// 若延遲期間登出、在途已放掉或流水號已前進則略過。
        /// </summary>
        private async Cysharp.Threading.Tasks.UniTaskVoid DelayedProbeAsync(int seq)
        {
            // The second argument makes the wait use real time, unaffected by Time.timeScale.
            await Cysharp.Threading.Tasks.UniTask.Delay(RetryProbeDelaySeconds * 1000, true);
            // Gives up if the player logged out, the item was already released, or any new key was
            // issued since scheduling.
            if (!_active || !_processing || seq != _inflightSeq)
            {
                return;
            }
            // 連線已斷 ⇒ 終止本次補單，等下次喚醒再驗。
            if (MonoSingleton<WebSocketService>.Inst == null || !MonoSingleton<WebSocketService>.Inst.IsOpen)
            {
                // While offline the item ends and frees its transaction ID; TryProcessNext then
                // returns at once because the socket is closed, leaving the queue for the next
                // wake or reconnect.
                FinishInflight();
                return;
            }
            Debug.LogWarning("[IapOrphanRecovery] 候選 StoreID 皆失敗，延遲 " + RetryProbeDelaySeconds + "s 後探詢收據是否已核銷 productId=" + _inflightProductId);
            // Moving the index to Count makes SendInflightCheckout send StoreID 0.
            _storeIdIndex = _storeIdCandidates.Count;
            SendInflightCheckout();
        }

        /// <summary>
        /// 逾時監督：等 <see cref="InflightTimeoutSeconds"/> 秒後，若該筆仍在途（流水號未前進）便放掉在途狀態，
        /// 不續送，等下次喚醒或重連再處理。
        /// </summary>
        private async Cysharp.Threading.Tasks.UniTaskVoid WatchInflightTimeoutAsync(int seq)
        {
            await Cysharp.Threading.Tasks.UniTask.Delay(InflightTimeoutSeconds * 1000, true);
            // Example: a watcher started at sequence 5 acts only if _inflightSeq is still 5 after
            // 30 seconds; any later send, probe or new item has raised it.
            if (!_active || !_processing || seq != _inflightSeq)
            {
                return;
            }

            Debug.LogWarning("[IapOrphanRecovery] 在途補單逾時 " + InflightTimeoutSeconds + "s，放掉在途狀態（不續送，等下次喚醒）productId=" + _inflightProductId);
            if (!string.IsNullOrEmpty(_inflightTransactionId))
            {
                // Freeing the transaction ID lets the same receipt be queued again later.
                _submittedTransactionIds.Remove(_inflightTransactionId);
            }
            _inflightTransactionId = null;
            _inflightProductId = null;
            _inflightKey = null;
            ResetInflightLookup();
            // Unlike FinishInflight, TryProcessNext is not called here, so queued items wait for
            // Wake, a Result event or a reconnect.
            _processing = false;
        }

        // 結束在途補單並續送佇列中的下一筆。
        private void FinishInflight()
        {
            // Reached on success, on an already-used token, after the last failed attempt, and
            // when the delayed probe finds the socket closed.
            if (!string.IsNullOrEmpty(_inflightTransactionId))
            {
                _submittedTransactionIds.Remove(_inflightTransactionId);
            }
            _inflightTransactionId = null;
            _inflightProductId = null;
            _inflightKey = null;
            ResetInflightLookup();
            _processing = false;
            TryProcessNext();
        }

        // 清掉在途交握的查詢狀態。
        private void ResetInflightLookup()
        {
            // _inflightStore is left as is; the next item overwrites it when it starts.
            _phase = InflightPhase.None;
            _retryProbeUsed = false;
            _inflightToken = null;
            _storeIdCandidates.Clear();
            _storeIdIndex = 0;
        }

        private void NextInflightKey()
        {
            // Keys run orphan1, orphan2 and so on; the counter is never reset, not even by
            // Disable, so keys stay distinct for the life of this instance.
            _inflightSeq++;
            _inflightKey = InflightKeyPrefix + _inflightSeq;
        }

        // 把 iap store 對回 checkout 需要的 provider 字串（"google" 或 "apple"）。
        private static string ProviderOf(IapStore store)
        {
            // Any store value other than Apple maps to google.
            return store == IapStore.Apple ? "apple" : "google";
        }

        /// <summary>
        /// 取出下一筆補單並送 store pending 清單查詢（key 為 <see cref="InflightKeyPrefix"/> + 流水號）。
        /// 佇列為空、已在處理中、連線尚未恢復時直接返回。
        /// </summary>
        private void TryProcessNext()
        {
            if (_processing || _queue.Count == 0)
            {
                return;
            }

            // While the socket is closed the item is not dequeued, so it is kept for a later
            // attempt.
            if (MonoSingleton<WebSocketService>.Inst == null || !MonoSingleton<WebSocketService>.Inst.IsOpen)
            {
                return;
            }

            // Every per-item field is reset before the first request, so nothing carries over from
            // the previous item.
            _processing = true;
            PendingItem item = _queue.Dequeue();
            _inflightProductId = item.ProductId;
            _inflightTransactionId = item.TransactionId;
            _inflightStore = item.Store;
            _inflightToken = item.Token;
            _storeIdCandidates.Clear();
            _storeIdIndex = 0;
            _retryProbeUsed = false;
            _phase = InflightPhase.ListingStore;

            NextInflightKey();
            // The list reply is accepted only in the ListingStore phase and, if it carries a
            // source key, only under this key.
            Singleton<ClientSend>.Inst.StorePendingList(_inflightKey);
            WatchInflightTimeoutAsync(_inflightSeq).Forget();
        }
    }
}
