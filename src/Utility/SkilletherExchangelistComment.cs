/*
 * Receives the exchange list reply. A plain query replaces the cached object and opens the
 * workshop canvas. A reply tagged Refresh is merged into the existing cached objects, so the
 * cached List instance is kept. Failures always log and show the message box; only a non-Refresh
 * failure also raises ExchangeListFail.
 */
using Cysharp.Threading.Tasks;
using Utility;
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 【EtherWorkshop】SkilletherExchangelist（查詢兌換配額／內容）通訊處理
    /// ① 正常 → 寫入 CacheData.SkilletherExchangelistnfo 並派發 ShowCanvas（s == Refresh 時僅合併進快取）；
    /// ② 異常（e != 0 或 ErrString 非空）→ Debug.LogError + 派發 ExchangeListFail（非 Refresh 時）+ ErrorAsync 通用錯誤視窗。
    /// </summary>
    public class SkilletherExchangelistComment : IPacketHandler
    {
        /// <summary>
        /// 兌換後刷新查詢的 s 參數標記：回應 s == Refresh 時只合併進快取，不重新顯示頁面。
        /// </summary>
        public const string RefreshKey = "Refresh";

        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            SkilletherExchangelistnfo info =
                UnityEngine.JsonUtility.FromJson<SkilletherExchangelistnfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                // Depends on the request echoing s back; SkilletherExchangeskillComment sends
                // RefreshKey right after a successful exchange.
                if (info.s == RefreshKey)
                {
                    // 兌換成功後的刷新查詢：不換整個 List 物件，合併進快取既有物件
                    MergeIntoCache(info);
                }
                else
                {
                    // 正常情況：快取兌換清單並派發事件顯示 EtherWorkshopCanvas
                    CacheData.Inst.SkilletherExchangelistnfo = info;
                    EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ShowCanvas);
                }
                // Keeps both success paths out of the failure handling below.
                return;
            }

            // 異常情況
            UnityEngine.Debug.LogError($"[EtherWorkshop] 兌換清單讀取失敗 e:{info.e} ErrString:{info.ErrString}");
            if (info.s != RefreshKey)
            {
                // 非兌換後刷新的讀取失敗：派發 ExchangeListFail；兌換後刷新失敗則只彈通用錯誤視窗
                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ExchangeListFail);
            }
            // Forget starts the window without awaiting it, so Process returns before the window
            // is closed.
            ErrorAsync().Forget();
        }

        /// <summary>
        /// 將伺服回傳的查詢結果合併進目前快取（保留快取中的 List 物件參考）。
        /// 既有項目更新重置時間／已用次數（回應沒帶到者歸 0）；新增快取中沒有的項目。
        /// </summary>
        private static void MergeIntoCache(SkilletherExchangelistnfo info)
        {
            var cached = CacheData.Inst.SkilletherExchangelistnfo;
            // Covers both an empty cache and a cached object whose List is null.
            if (cached?.List == null)
            {
                // 快取尚無清單：無法就地合併，直接換整個物件
                CacheData.Inst.SkilletherExchangelistnfo = info;
                return;
            }

            // A reply without List is treated as empty, which resets every cached item's reset
            // time and count to 0.
            var incoming = info.List ?? new List<SkilletherExchangelist>();

            // 既有項目：以伺服端最新次數覆蓋
            foreach (var item in cached.List)
            {
                var match = incoming.Find(x => x.ExchangeID == item.ExchangeID);
                // Example: the cache holds IDs 1 and 2 and the reply holds only 2 with ExchangeGet
                // 3. Item 1 becomes 0/0, and item 2 takes the reply's reset time and 3.
                item.ResetTime = match != null ? match.ResetTime : 0L;
                item.ExchangeGet = match != null ? match.ExchangeGet : 0L;
            }

            // 回應帶到而快取沒有的項目：補進快取
            foreach (var item in incoming)
            {
                // Items added here are the reply's own objects; a later merge then updates them in
                // place.
                if (!cached.List.Exists(x => x.ExchangeID == item.ExchangeID))
                {
                    cached.List.Add(item);
                }
            }
        }

        /// <summary>通用錯誤視窗（CanvasMessageBox.ShowOKWindowResult）</summary>
        private async UniTaskVoid ErrorAsync()
        {
            // 語系鍵 826
            string errorText = LocalizationMGR.Inst.GetLocalizedString("826");
            await BaseServiceLocator.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", errorText, false);
        }
    }
}
