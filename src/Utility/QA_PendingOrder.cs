/*
 * Drives a QA panel for recovering pending in-app purchase orders. It asks the server for the
 * pending list through ClientSend.StorePendingList, reads the latest response from
 * StorePendingListComment.Last, and re-submits orders through StorePendingCheckout. For
 * apple_sandbox orders it first gets a fresh token by POSTing JSON to a sandbox HTTP service.
 * PostJson carries every HTTP call and is guarded by _busy, so a request made while another is in
 * flight fails at once. Checkout outcomes come back as StoreEvent through OnEventTrigger, which
 * confirms or drops the product recorded in _pendingConfirmProductId; events are only received
 * while the component is enabled.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    /// <summary>苹果漏单补单测试：查 pending 清单、向 sandbox 取 token 后经 ClientSend.StorePendingCheckout 送出。</summary>
    public class QA_PendingOrder : MonoBehaviour, IEventListener<StoreEvent>
    {
        /// <summary>
        /// Visibility is switched by setting alpha, blocksRaycasts and interactable together, so a
        /// hidden panel neither shows nor takes input.
        /// </summary>
        public CanvasGroup canvasGroup;
        public Text txt_Data;
        /// <summary>
        /// Invoked by Close before the panel hides; actionCloseAll is invoked instead when the
        /// batch checkout loop ends.
        /// </summary>
        public Action actionClose;
        public Action actionCloseAll;

        [Header("補單測試參數（漏單恢復）")]
        [SerializeField, Tooltip("第三方平台：apple / apple_sandbox / google")]
        private string _provider = "apple_sandbox";
        [SerializeField, Tooltip("商品代碼（平台 IAP ProductCode）")]
        private string _productCode = "";
        [SerializeField, Tooltip("第三方 token：Apple=收據 Payload / Google=purchaseToken")]
        private string _token = "";

        [Header("Sandbox 未完成交易 API")]
        [Tooltip("sandbox 服務 base URL（不含路徑）")]
        [SerializeField] private string _baseUrl = "http://203.0.113.10:9200";
        [Tooltip("測試玩家 ID（查 unfinished 用）")]
        [SerializeField] private string _userId = "160";
        [SerializeField] private int _timeoutSec = 20;

        /// <summary>
        /// Sent as the source argument on both the list and checkout requests.
        /// </summary>
        private const string SourceKey = "QA";
        private const string ProviderAppleSandbox = "apple_sandbox";
        private const string PathUnfinished = "/sandbox/apple/unfinished";
        private const string PathBuy = "/sandbox/apple/buy";

        /// <summary>本次送出的 ProductCode；PendingCheckoutResult 時用來 Confirm。</summary>
        private string _pendingConfirmProductId;
        /// <summary>
        /// Set only by PostJson for the length of one request and cleared in its finally block.
        /// </summary>
        private bool _busy;

        private void OnEnable()
        {
            // Store results that arrive while the component is disabled are not seen here, so no
            // Confirm happens for them.
            EventMGR.Subscribe(this);
        }

        private void OnDisable()
        {
            EventMGR.UnSubscribe(this);
        }

        public void ShowCanvas()
        {
            // Runs each time the panel opens, so sandbox calls use the current player rather than
            // the inspector value.
            _userId = $"{Singleton<CacheData>.Inst.SelfInfo.ID}";
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
            // Opening the panel requests a fresh pending list. The count is shown later, when the
            // PendingListResult event reaches ShowPendingList.
            TestPendingList();
        }

        public void Close()
        {
            actionClose?.Invoke();
            HideCanvas();
        }

        public void HideCanvas()
        {
            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        /// <summary>查 sandbox 未完成交易，並以第一筆補單。</summary>
        public void TestUnfinished()
        {
            UnfinishedThenCheckoutAsync().Forget();
        }

        /// <summary>送 StorePendingList 查漏單清單。</summary>
        public void TestPendingList()
        {
            Singleton<ClientSend>.Inst.StorePendingList(SourceKey);
            Report("[list] 已送 StorePendingList");
        }

        /// <summary>用最近收到的漏單清單 Orders[0] 補單。</summary>
        public void RecoverFirstFromList()
        {
            // Last holds the most recent list response received, which may be stale if a new
            // TestPendingList request has not returned yet.
            StorePendingListInfo last = StorePendingListComment.Last;
            if (last == null || last.Orders == null || last.Orders.Count == 0)
            {
                Report("沒有可補的 pending 清單，請先點 TestPendingList。");
                return;
            }
            StorePendingOrder order = last.Orders[0];
            _provider = order.ProviderType;
            _productCode = order.ProductCode;
            _token = order.PurchaseToken;
            // Unlike the batch path, this resends the order's own stored token for any provider. A
            // StoreID of 0 or less falls back to a lookup in SendCheckout.
            SendCheckout(order.ProviderType, order.ProductCode, order.PurchaseToken, order.StoreID);
        }

        /// <summary>對 pending 清單中每筆 apple_sandbox 訂單向 sandbox 取 token 後送 StorePendingCheckout。</summary>
        public void TestPendingCheckout()
        {
            CheckoutAllFromListAsync().Forget();
        }

        /// <summary>對 pending 清單逐筆 StorePendingCheckout：只送 provider=apple_sandbox，每筆間隔 300ms。</summary>
        private async UniTaskVoid CheckoutAllFromListAsync()
        {
            StorePendingListInfo last = StorePendingListComment.Last;
            if (last == null || last.Orders == null || last.Orders.Count == 0)
            {
                Report("沒有 pending 清單，請先點 TestPendingList。");
                return;
            }
            // The count and the list object are captured once, so the loop keeps walking this list
            // even if Last is replaced during the awaits below.
            int n = last.Orders.Count;
            int done = 0;
            Report($"[checkout-all] 清單 {n} 筆，只補 ProviderType={ProviderAppleSandbox}");
            for (int i = 0; i < n; i++)
            {
                StorePendingOrder o = last.Orders[i];
                // Null entries, entries without a product code and every provider other than
                // apple_sandbox are skipped and do not count toward done.
                if (o == null || string.IsNullOrEmpty(o.ProductCode) || o.ProviderType != ProviderAppleSandbox)
                {
                    continue;
                }
                // A new sandbox token is fetched instead of reusing o.PurchaseToken. The calls run
                // one after another, which _busy also requires.
                string sandboxToken = await SandboxBuyToken(o.ProductCode);
                if (string.IsNullOrEmpty(sandboxToken))
                {
                    Report($"[checkout-all] #{i} {o.ProductCode} 取 token 失敗，跳過");
                    continue;
                }
                _provider = ProviderAppleSandbox;
                _productCode = o.ProductCode;
                _token = sandboxToken;
                SendCheckout(ProviderAppleSandbox, o.ProductCode, sandboxToken, o.StoreID);
                done++;
                // Each SendCheckout overwrites _pendingConfirmProductId, so a result event
                // confirms whichever product was sent most recently.
                await UniTask.Delay(300);
            }
            Report($"[checkout-all] 完成，送出 {done} 筆 apple_sandbox（清單共 {n} 筆）");
            // Runs even when done is 0.
            actionCloseAll?.Invoke();
        }

        /// <summary>POST /sandbox/apple/buy → 取 token。</summary>
        private async UniTask<string> SandboxBuyToken(string productCode)
        {
            // If parsing fails, uid stays 0 and is sent as-is.
            int.TryParse(_userId, out int uid);
            JObject body = new JObject { ["product_id"] = productCode, ["user_id"] = uid };
            (bool ok, long http, string text) = await PostJson(_baseUrl.TrimEnd('/') + PathBuy, body.ToString());
            if (!ok)
            {
                Report($"[buy] {productCode} HTTP {http} FAIL\n{text}");
                return null;
            }
            try
            {
                // A missing "token" key yields null through ?., and malformed JSON is caught and
                // also gives null; callers treat null or empty as failure.
                return JObject.Parse(text)["token"]?.ToString();
            }
            catch
            {
                return null;
            }
        }

        private void SendCheckout(string provider, string productCode, string token, long storeId = 0)
        {
            // A StoreID of 0 or below triggers a lookup. If nothing matches, the lookup returns 0
            // and 0 is sent.
            if (storeId <= 0)
            {
                storeId = FindStoreIdFromLastList(provider, productCode);
            }
            // Recorded before sending so that the later PendingCheckoutResult event knows which
            // product to confirm.
            _pendingConfirmProductId = productCode;
            Singleton<ClientSend>.Inst.StorePendingCheckout(provider, productCode, token, SourceKey, "", storeId);
            Report($"[checkout] 已送 StorePendingCheckout(provider={provider}, productCode={productCode}, storeId={storeId}, token={Short(token)})");
        }

        private static long FindStoreIdFromLastList(string provider, string productCode)
        {
            // A null Last or a null Orders list makes the lookup return 0.
            List<StorePendingOrder> orders = StorePendingListComment.Last?.Orders;
            if (orders == null) return 0;
            for (int i = 0; i < orders.Count; i++)
            {
                StorePendingOrder o = orders[i];
                // The first match with a positive StoreID wins. For example, entries
                // (apple_sandbox, p1, 0) then (apple_sandbox, p1, 42) give 42 for p1.
                if (o != null && o.StoreID > 0 && o.ProviderType == provider && o.ProductCode == productCode)
                {
                    return o.StoreID;
                }
            }
            return 0;
        }

        /// <summary>POST /sandbox/apple/unfinished → 列出未完成交易 → 以第一筆 SendCheckout。</summary>
        private async UniTaskVoid UnfinishedThenCheckoutAsync()
        {
            int.TryParse(_userId, out int uid);
            JObject body = new JObject { ["user_id"] = uid };
            // product_id is added only when _productCode is non-empty. That field may still hold
            // the product from an earlier checkout, which narrows the query.
            if (!string.IsNullOrEmpty(_productCode))
            {
                body["product_id"] = _productCode;
            }
            string json = body.ToString();
            (bool http, long code, string text) = await PostJson(_baseUrl.TrimEnd('/') + PathUnfinished, json);
            // The raw response is logged whether the call succeeded or failed.
            Report($"[unfinished] HTTP {code} {(http ? "OK" : "FAIL")}\n{text}");
            if (!http)
            {
                SetData($"unfinished 失敗 HTTP {code}\n{text}");
                return;
            }

            JArray array = null;
            try
            {
                JObject obj = JObject.Parse(text);
                // as JArray gives null when "transactions" is missing or not an array.
                array = obj["transactions"] as JArray;
            }
            catch { }

            if (array == null || array.Count == 0)
            {
                SetData("sandbox 無未完成交易");
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"unfinished：{array.Count} 筆");
            foreach (JToken item in array)
            {
                // Missing keys print empty; tokens are cut by Short so long receipts stay
                // readable.
                sb.AppendLine($"[{item["product_id"]}] tid={item["transaction_id"]} tok={Short(item["token"]?.ToString())} verified={item["verified"]}");
            }
            SetData(sb.ToString());

            // Only the first transaction is submitted; the rest are only listed.
            JToken first = array[0];
            string productId = first["product_id"]?.ToString();
            string buy = first["token"]?.ToString();
            if (string.IsNullOrEmpty(productId) || string.IsNullOrEmpty(buy))
            {
                Report("unfinished 第一筆缺 product_id/token，未送補單。");
                return;
            }
            _provider = ProviderAppleSandbox;
            _productCode = productId;
            _token = buy;
            // storeId 0 forces a lookup against the last pending list by provider and product
            // code.
            SendCheckout(ProviderAppleSandbox, productId, buy, 0);
        }

        private async UniTask<(bool ok, long httpCode, string text)> PostJson(string url, string json)
        {
            // Rejects the call without any network request, returning HTTP code 0 and a busy
            // message.
            if (_busy)
            {
                return (false, 0, "忙碌中，請稍候");
            }
            _busy = true;
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(json);
                using UnityWebRequest req = UnityWebRequest.Put(url, data);
                req.method = "POST";
                req.SetRequestHeader("Content-Type", "application/json");
                // The response body is buffered so its text can be read after completion.
                req.downloadHandler = new DownloadHandlerBuffer();
                req.timeout = _timeoutSec;
                var awaiter = req.SendWebRequest().ToUniTask().GetAwaiter();
                // Polling IsCompleted instead of awaiting the task means its result is never
                // fetched. A failed request is therefore read from req.result below rather than
                // surfacing as an exception.
                await UniTask.WaitWhile(() => !awaiter.IsCompleted);
                bool ok = req.result == UnityWebRequest.Result.Success;
                string text = req.downloadHandler != null ? req.downloadHandler.text : string.Empty;
                // The response body is preferred. The error string is used only when the request
                // failed and the body is empty.
                if (string.IsNullOrEmpty(text) && !ok)
                {
                    text = req.error;
                }
                return (ok, req.responseCode, text);
            }
            catch (Exception e)
            {
                return (false, 0, "Exception：" + e.Message);
            }
            finally
            {
                // Cleared in finally so that an exception cannot leave later requests permanently
                // rejected.
                _busy = false;
            }
        }

        private void SetData(string msg)
        {
            // A panel without a text target just skips the display.
            if (txt_Data != null)
            {
                txt_Data.text = msg;
            }
        }

        /// <summary>PendingListResult → 顯示筆數；PendingCheckoutResult / Error → 記 log。</summary>
        public void OnEventTrigger(StoreEvent e)
        {
            // StoreType values other than these three are ignored.
            switch (e.Type)
            {
                case StoreType.PendingListResult:
                    ShowPendingList();
                    break;
                case StoreType.PendingCheckoutResult:
                    Report("[result] 補單成功，Confirm productId=" + _pendingConfirmProductId);
                    // Confirm runs only when a product was recorded. The field is cleared after
                    // any result, so a repeated result event does not confirm twice.
                    if (!string.IsNullOrEmpty(_pendingConfirmProductId))
                    {
                        IapPurchaseRequestEvent.Confirm(_pendingConfirmProductId);
                    }
                    _pendingConfirmProductId = null;
                    break;
                case StoreType.PendingCheckoutError:
                    // No Confirm on failure, so the order stays pending for a later retry.
                    Report("[result] 補單失敗（詳見 StorePendingCheckout log），不 Confirm，保留 pending 下次再補。");
                    _pendingConfirmProductId = null;
                    break;
            }
        }

        private void ShowPendingList()
        {
            if (txt_Data == null)
            {
                return;
            }
            StorePendingListInfo last = StorePendingListComment.Last;
            if (last == null)
            {
                txt_Data.text = "(無回應)";
                return;
            }
            // A non-zero e or a non-empty ErrString is shown as a query failure instead of a
            // count.
            if (last.e != 0 || !string.IsNullOrEmpty(last.ErrString))
            {
                txt_Data.text = $"查詢失敗 e={last.e} {last.ErrString}";
                return;
            }
            int count = 0;
            if (last.Orders != null)
            {
                for (int i = 0; i < last.Orders.Count; i++)
                {
                    StorePendingOrder o = last.Orders[i];
                    // Only apple_sandbox entries are counted, the same filter the batch checkout
                    // uses.
                    if (o != null && o.ProviderType == ProviderAppleSandbox)
                    {
                        count++;
                    }
                }
            }
            txt_Data.text = $"apple_sandbox pending：{count} 筆";
        }

        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "(無)";
            }
            // Strings of up to 28 characters are returned unchanged. A 40-character token becomes
            // its first 28 characters plus an ellipsis.
            return s.Length <= 28 ? s : s.Substring(0, 28) + "…";
        }

        private void Report(string msg)
        {
            // The prefix makes these entries easy to filter in the Unity console.
            Debug.Log("[QA_PendingOrder] " + msg);
        }
    }
}
