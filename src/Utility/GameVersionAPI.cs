/*
 * Fetches game version data with a GET request, retrying on failure up to a configured limit.
 * Initialize subscribes to GameVersionRequestEvent and OnDestroyEvent unsubscribes;
 * DoGameVersionAPI starts the call. requestCount, shared by OnFailure and Reset, counts the
 * retries of the current run. Failures below Config.RequestLimit call the API again, and the last
 * one raises OnGameVersionFailed with null. A success raises OnGameVersionComplete with the
 * response.
 */
using Cysharp.Threading.Tasks;
using System;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Tool;

namespace Utility
{
    /// <summary>
    /// 取得遊戲版本
    /// </summary>
    public class GameVersionAPI : APIBase<GameVersionConfig, InitializeArgs, GameVersionResponseData>, IWebRequestGet, IDestroyable, IEventListener<GameVersionRequestEvent>
    {
        /// <summary>
        /// 請求次數
        /// </summary>
        int requestCount;

        #region 初始化
        /// <summary>
        /// 初始化
        /// <para>訂閱事件</para>
        /// </summary>
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            
            EventMGR.Subscribe<GameVersionRequestEvent>(this);
        }

        /// <summary>
        /// 銷毀自身的事件
        /// </summary>
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<GameVersionRequestEvent>(this);
        }
        #endregion

        /// <summary>
        /// 外部呼叫
        /// </summary>
        public void CallAPI()
        {
            CallRequest(Config.URL);
        }

        /// <summary>
        /// 接收事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(GameVersionRequestEvent events)
        {
            GameVersionRequestEventType eventtype = (GameVersionRequestEventType)events.Type;

            switch (eventtype)
            {
                case GameVersionRequestEventType.DoGameVersionAPI:
                    
                    CallAPI();
                    break;
            }
        }
        /// <summary>
        /// 重製變數
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            // Zeroing the counter after a success or a final failure gives the next request a full
            // retry budget.
            requestCount = 0;
        }

        #region 委派方法(成功失敗)
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="data"></param>
        protected override void OnComplete(GameVersionResponseData data)
        {
            base.OnComplete(data);

            Response = data;

            GameVersionResponseEvent.Trigger(GameVersionResponseEventType.OnGameVersionComplete, data);

            Reset();
        }

        /// <summary>
        /// 失敗
        /// </summary>
        protected override void OnFailure()
        {
            base.OnFailure();

            // With RequestLimit 3, failures one to three raise requestCount to 1, 2 and 3 and
            // retry, so the fourth failure fails the 3 < 3 test and gives up after four attempts.
            if (requestCount < Config.RequestLimit)
            {
                requestCount++;

                CallAPI();
            }
            else
            {
                // base.OnFailure has already run on every attempt, retries included; the Reset
                // that follows clears requestCount.
                GameVersionResponseEvent.Trigger(GameVersionResponseEventType.OnGameVersionFailed, null);

                Reset();
            }
        }
        #endregion
    }
}
