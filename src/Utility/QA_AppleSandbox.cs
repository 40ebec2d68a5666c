/*
 * Test panel for the Apple sandbox purchase flow. BuyAsync posts a product and user to the
 * backend, stores the returned token in _token, and, when _autoCheckoutAfterBuy is set, passes
 * that token to ClientSend.StorePurchase. VerifyAsync and TestCheckout read the same _token, so
 * they only act after a buy has succeeded. Both HTTP calls go through PostJson, whose _busy flag
 * lets just one request run at a time. LoopBuy repeats a select followed by a buy once per second.
 */
using System;
using System.Text;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Apple IAP sandbox 測試面板。
    ///   [TestBuy]           HTTP POST 後端 /sandbox/apple/buy           （建測試訂單，回 token）
    ///   [TestVerifyReceipt] HTTP POST 後端 /sandbox/apple/verifyReceipt（直接驗 token）
    ///   [TestSelect]        經 ClientSend 送 StorePurchaseSelect
    ///   [TestCheckout]      僅記錄目前取得的 token
    ///
    /// 請求格式：
    ///   body = { "product_id": string, "user_id": int }
    ///   回應含 "token": string
    /// </summary>
    public class QA_AppleSandbox : MonoBehaviour
    {
        [Header("後端 sandbox 服務 base URL（不含路徑，可含 /api）")]
        [SerializeField] private string _baseUrl = "http://127.0.0.1:9200";
        [Header("測試參數")]
        [SerializeField] private string _productId = "com.xxx.coin001";
        [SerializeField] private string _userId = "10001";
        [SerializeField] private int _timeoutSec = 20;
        [Header("商城下單參數（StoreuserSelect 建單用）")]
        [SerializeField] private int _storeId = 10054;
        [SerializeField] private int _amount = 1;
        [SerializeField] private bool _autoCheckoutAfterBuy = true;

        private const string ProviderAppleSandbox = "apple_sandbox";

        private const string PathBuy = "/sandbox/apple/buy";
        private const string PathVerify = "/sandbox/apple/verifyReceipt";

        public CanvasGroup canvasGroup;
        public Toggle _toggle;

        public Action actionClose;
        public Action actionCloseAll;

        private bool _busy;
        private string _token = "";

        public void ShowCanvas()
        {
            // Opening the panel turns auto-checkout off, so a manual TestBuy only fetches a token;
            // LoopBuy turns it back on.
            _autoCheckoutAfterBuy = false;
            canvasGroup.alpha = 1;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        public void Close()
        {
            actionClose?.Invoke();

            HideCanvas();
        }

        public void HideCanvas()
        {
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        public void  LoopBuy()
        {
            _autoCheckoutAfterBuy = true;
            
            BlockEvent.Trigger(BlockEventType.ShowBlock);
            
            // Cancelling first keeps a second LoopBuy call from stacking another one-second
            // schedule on top of the running one.
            if (this.IsInvoking("PendingOrder"))
            {
                this.CancelInvoke("PendingOrder");
            }
            
            // InvokeRepeating finds the method by its string name, so renaming PendingOrder
            // without changing this string stops the loop.
            InvokeRepeating("PendingOrder",0,1);
        }

        public void PendingOrder()
        {
            TestSelect();
            // The buy starts while earlier requests may still be pending; if PostJson is still
            // busy, this buy is logged as FAIL with status 0 and _token is left as it was.
            TestBuy();
        }

        #region buttons

        public void TestSelect()
        {
            Singleton<ClientSend>.Inst.StorePurchaseSelect(_storeId, _amount, ProviderAppleSandbox, "");
            Report($"[select] 已送 StorePurchaseSelect(storeID={_storeId}, amount={_amount}, provider={ProviderAppleSandbox})");
        }

        public void TestBuy()
        {
            BuyAsync().Forget();
        }

        public void TestCheckout()
        {
            if (string.IsNullOrEmpty(_token))
            {
                Report("尚無 token，請先點 TestBuy 取得。");
                return;
            }
            Report($"[checkout] 已送 StoreuserCheckout(provider=apple_sandbox, token={Short(_token)})");
        }

        public void TestVerifyReceipt()
        {
            VerifyAsync().Forget();
        }

        #endregion
        
        // Test Buy & Verify ////////////////////////////////////////////////////////////////////////////////
        private async UniTaskVoid BuyAsync()
        {
            // A non-numeric _userId such as "abc" makes TryParse fail, leaving uid at 0, and 0 is
            // sent as user_id.
            int.TryParse(_userId, out int uid);
            JObject body = new JObject
            {
                ["product_id"] = _productId,
                ["user_id"] = uid,
            };

            var buyResult = await PostJson(_baseUrl.TrimEnd('/') + PathBuy, body.ToString());
            bool buyOk = buyResult.HttpOk;
            long buyStatus = buyResult.StatusCode;
            string buyText = buyResult.Text;

            Report($"[buy] HTTP {buyStatus} {(buyOk ? "OK" : "FAIL")}\n{buyText}");
            // Returning here keeps the token from the previous successful buy.
            if (!buyOk) return;

            try
            {
                var json = JObject.Parse(buyText);
                _token = json["token"]?.ToString() ?? string.Empty;
            }
            catch
            {
                // An unparsable body clears any earlier token, so a later verify reports that no
                // token exists.
                _token = string.Empty;
            }

            if (string.IsNullOrEmpty(_token))
            {
                Report("[buy] 回 ok 但取不到 token，未送 checkout。");
                return;
            }

            if (_autoCheckoutAfterBuy)
            {
                // The token goes in the fourth argument, and the other string arguments are left
                // empty.
                Singleton<ClientSend>.Inst.StorePurchase(_storeId, _amount, "", _token, "", "");
                Report($"[checkout] buy 成功，已自動送 StoreuserCheckout(provider=apple_sandbox, token={Short(_token)})");
            }
        }

        /// <summary>
        /// Keeps at most 28 characters for logging, so a 40-character token prints as its first 28
        /// characters plus "…".
        /// </summary>
        private static string Short(string s)
            => string.IsNullOrEmpty(s) ? "(無)" : (s.Length <= 28 ? s : s.Substring(0, 28) + "…");

        private async UniTaskVoid VerifyAsync()
        {
            if (string.IsNullOrEmpty(_token))
            {
                Report("尚無 token，請先點 TestBuy 取得。");
                return;
            }

            // body 的 receipt-data 欄位實際承載的是 token
            JObject body = new JObject
            {
                ["receipt-data"] = _token,
            };

            var verifyResult = await PostJson(_baseUrl.TrimEnd('/') + PathVerify, body.ToString());
            bool verifyOk = verifyResult.HttpOk;
            long verifyStatus = verifyResult.StatusCode;
            string verifyText = verifyResult.Text;
            Report($"[verifyReceipt] HTTP {verifyStatus} {(verifyOk ? "OK" : "FAIL")}\n{verifyText}");
        }

        #region Networking

        /// <summary>
        /// Never throws to its caller. A busy call or an exception returns status 0 with a message
        /// in place of a response body.
        /// </summary>
        private async UniTask<(bool HttpOk, long StatusCode, string Text)> PostJson(string url, string json)
        {
            // This early return comes before the try, so it leaves _busy set by the request that
            // is already running.
            if (_busy) return (false, 0, "忙碌中，請稍候");
            _busy = true;
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                // Put attaches the raw bytes as an upload body, and the verb is then switched to
                // POST.
                using (var req = UnityWebRequest.Put(url, body))
                {
                    req.method = UnityWebRequest.kHttpVerbPOST;
                    req.SetRequestHeader("Content-Type", "application/json");
                    req.downloadHandler = new DownloadHandlerBuffer();
                    // UnityWebRequest reads this timeout in seconds.
                    req.timeout = _timeoutSec;

                    var sendAwaiter = req.SendWebRequest().ToUniTask().GetAwaiter();
                    // Only IsCompleted is polled here, so the outcome is read from req.result and
                    // not from the awaiter.
                    await UniTask.WaitWhile(() => !sendAwaiter.IsCompleted);

                    bool ok = req.result == UnityWebRequest.Result.Success;
                    string txt = req.downloadHandler != null ? req.downloadHandler.text : string.Empty;
                    // When a failed request has no body, Unity's error text is returned so the log
                    // still shows a reason.
                    if (string.IsNullOrEmpty(txt) && !ok) txt = req.error;
                    return (ok, req.responseCode, txt);
                }
            }
            catch (Exception ex)
            {
                return (false, 0, "Exception：" + ex.Message);
            }
            finally
            {
                // Clears the flag on success and on exception alike, so a failed request does not
                // block later calls.
                _busy = false;
            }
        }

        #endregion

        #region Helpers

        private void Report(string msg)
        {
            Debug.Log("[QA_AppleSandbox] " + msg);
        }

        #endregion
    }
}
