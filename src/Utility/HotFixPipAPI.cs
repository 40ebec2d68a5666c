/*
 * Asks every configured hotfix host at once and keeps the first successful answer, rerunning the
 * whole batch while no host answers. isRunning blocks overlapping batches and mutes per-host
 * failures, firstURL marks that some host succeeded, and requestCount counts reruns. A success
 * stores the response, cancels the shared token to stop the remaining requests and calls Reset.
 * Once Config.RequestLimit reruns have also failed, the base failure handling runs.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using Utility.Extensions;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// 取得HotFix域名資訊
    /// </summary>
    public class HotFixPipAPI : APIBase<HotFixPipeConfig, PipeArgs, HotFixPipResponseData>, IWebRequestGet, IDestroyable
    {
        /// <summary>
        /// 請求次數
        /// </summary>
        int requestCount = 0;
        /// <summary>
        /// 是否正在執行
        /// </summary>
        bool isRunning = false;
        /// <summary>
        /// 第一個URL
        /// </summary>
        string firstURL = null;

        #region 初始化
        /// <summary>
        /// 初始化
        /// </summary>
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);

            // With null args InitPath is skipped and no environment is applied.
            if (args.IsNull()) return;

            //Environment
            Config.InitPath(Args.AppEnvironment);
        }

        /// <summary>
        /// 銷毀自身的事件
        /// </summary>
        public void OnDestroyEvent()
        {
        }
        #endregion


        /// <summary>
        /// 外部呼叫
        /// </summary>
        public async void CallAPI()
        {
            //執行中則略過
            if (isRunning) return;

            isRunning = true;

            firstURL = null;

            var tasks = new List<UniTask>();

            //開始同時呼叫每一個域名
            foreach (var HostName in Config.GetValue())
            {
                // Overwritten on each pass, so after the loop APIHostName names the last host, not
                // the one that answered.
                Config.APIHostName = HostName;

                string URL = Config.Https + Config.APIHostName + Config.APIPathName;

                //加入等待清單
                tasks.Add(CallRequestUniTask(URL));
            }

            //等待全部Task完成
            await UniTask.WhenAll(tasks);

            isRunning = false;

            // Base Reset, not the override, so requestCount survives between reruns; zeroing it
            // here would let reruns repeat without end.
            base.Reset();

            // Also reached with an empty host list, where WhenAll returns at once and firstURL
            // stays null.
            if (string.IsNullOrEmpty(firstURL))
            {
                OnFailure();
            }
        }

        public override async UniTask CallRequestUniTask(string url)
        {
            var responseData = await webRequest.Get<HotFixPipResponseData>(url, cts.Token);

            if (responseData != null && responseData.requestStatus == UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                // Set before OnComplete, whose guard needs a non-empty firstURL.
                firstURL = url;

                OnComplete(responseData);
            }
            else
            {
                // isRunning is still true here, so this call returns at once; one host failing
                // never triggers a rerun by itself.
                OnFailure();
            }
        }

        /// <summary>
        /// 更新域名陣列
        /// </summary>
        /// <param name="list"></param>
        public void UpdateHostList(List<string> list)
        {
            //存入新的域名陣列
            Config.UpdateValue(list);
        }

        /// <summary>
        /// 重製變數
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            requestCount = 0;
        }

        #region 委派方法(成功失敗)
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="data"></param>
        protected override void OnComplete(HotFixPipResponseData data)
        {
            //只要有一個成功就執行完成動作
            if (!string.IsNullOrEmpty(firstURL))
            {
                Response = data;

                //取消
                cts.Cancel();
            }

            base.OnComplete(data);

            Reset();

            
        }

        /// <summary>
        /// 失敗
        /// </summary>
        protected override void OnFailure()
        {
            if (isRunning) return;

            // With RequestLimit 2, failed batches one and two raise requestCount to 1 and 2 and
            // rerun; the third failed batch calls base.OnFailure.
            if (requestCount < Config.RequestLimit)
            {
                //重試次數
                requestCount++;
                //喚醒API呼叫
                CallAPI();
            }
            else
            {
                base.OnFailure();

                Reset();
            }
        }
        #endregion
    }
}
