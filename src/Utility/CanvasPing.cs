/*
 * Measures round-trip latency by sending a system-time request and timing the PingResult reply.
 * PingStart starts the loop, and each result shows the elapsed milliseconds, waits 10 seconds and
 * sends again. PingEnd clears isPing, so the next send after the current wait is skipped.
 */
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using System;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class CanvasPing : BaseUIController, IEventListener<PingEvent>
    {
        Text txt_Ping;

        /// <summary>
        /// UTC time of the last request, subtracted when the result arrives.
        /// </summary>
        DateTime dateTime;

        /// <summary>
        /// Gates StartPing; without it the loop would keep sending after PingEnd.
        /// </summary>
        bool isPing = false;

        protected override void InitializeUI()
        {
            base.InitializeUI();

            txt_Ping = Utilities.Select(RootTransformCache, this.transform, "txt_Ping").GetComponent<Text>();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<PingEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<PingEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            txt_Ping.text = "";
            ShowCanvas();
        }


        public void OnEventTrigger(PingEvent events)
        {
            switch (events.Type)
            {
                case PingEventType.PingStart:
                    isPing = true;
                    StartPing();
                    break;
                case PingEventType.PingResult:
                    GetPing();
                    break;
                case PingEventType.PingEnd:
                    isPing = false;
                    break;
            }
        }

        void StartPing()
        {
            if (!isPing) return;
            dateTime = System.DateTime.UtcNow;
            ClientSend.Inst.SystemTime();
        }

        private async void GetPing()
        {
            var nowTime = System.DateTime.UtcNow;
            // Example: a reply 42.5 ms after sending shows "42.5"; a result without a prior
            // PingStart measures from DateTime's default value.
            var ping = nowTime - dateTime;
            txt_Ping.text = $"{ping.TotalMilliseconds}";
            // Not cancelled on PingEnd; the isPing check in StartPing ends the loop instead.
            await UniTask.Delay(10000);
            StartPing();
        }
    }
}
