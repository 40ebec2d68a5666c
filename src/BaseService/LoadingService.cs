/*
 * Reacts to a ShowLoading event by optionally showing the auth loading canvas, then animating a
 * one-second progress bar, after which it raises LoadingFinish. Subscription follows the base
 * controller's RegisterEvent and UnregisterEvent. The coroutine pushes progress to
 * CanvasAuthLoading through the service locator every frame.
 */
using System.Collections;
using System.Globalization;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Singleton;

namespace BaseService {
    /// <summary>
    /// 監聽 BaseServiceEvent 來啟動讀取流程（1 秒進度條推進）。
    /// 讀完直接送 CavLoadingEventType.LoadingFinish。
    /// </summary>
    public class LoadingService : BaseUIController, IEventListener<BaseServiceEvent> {
        private float duration = 1f;
        private float _data;

        protected override void RegisterEvent() {
            base.RegisterEvent();
            EventMGR.Subscribe(this);
        }

        protected override void UnregisterEvent() {
            base.UnregisterEvent();
            EventMGR.UnSubscribe(this);
        }

        public void OnEventTrigger(BaseServiceEvent events) {
            switch (events.Type) {
                case BaseServiceEventType.ShowLoading:
                    // isHideLoading only suppresses the ShowCanvas request. The progress coroutine
                    // still starts, just as it does when the tutorial controller handles the
                    // event.
                    if (!events.isHideLoading) {
                        // 教學已接手這次 Loading 時略過。
                        if (!TutorialLoadingController.TryHandleShowLoading()) {
                            AuthLoadingEvent.Trigger(AuthLoadingEventType.ShowCanvas, 0, IEventParameter.Empty,
                                events.isPlayingAudio);
                        }
                    }

                    DoStart();
                    break;
            }
        }

        private void DoStart() {
            StartCoroutine(IncrementDataOverTime(duration));
        }

        /// <summary>
        /// 進度條推進到 100% 後即觸發 LoadingFinish，本協程不自行隱藏 Loading。
        /// </summary>
        IEnumerator IncrementDataOverTime(float duration) {
            float elapsedTime = 0f;
            // Progress is sampled before elapsedTime advances, so the first frame shows 0 and
            // values stay below 1 inside the loop; with duration 1 and elapsed 0.5, the label
            // reads 50.00 %.
            while (elapsedTime < duration) {
                // 計算經過的時間比例
                _data = Mathf.Lerp(0, 1, elapsedTime / duration);
                // 每幀增加時間
                elapsedTime += Time.deltaTime;
                // InvariantCulture keeps a period as the decimal separator whatever the device
                // locale.
                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasAuthLoading>().SetProgressbar(_data);
                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasAuthLoading>()
                                                 .SetLoadingSize((_data * 100).ToString("0.00", CultureInfo.InvariantCulture), "%");
                // 等待下一幀
                yield return null;
            }

            _data = 1;
            // 不在這裡隱藏 Loading
            CavLoadingEvent.Trigger(CavLoadingEventType.LoadingFinish, 0, IEventParameter.Empty);
        }
    }
}
