/*
 * Fetches sequential-picture messages over web requests. It subscribes to the picture event on
 * Initialize and unsubscribes in OnDestroyEvent. A click event requests the config URL followed by
 * the message key, and the outcome is rebroadcast as a complete or failed picture event.
 */
using System;
using Newtonsoft.Json;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    public class SequentialsPictureAPI : APIBase<SequentialsPictureConfig, InitializeArgs,SequentialsPictureResponseData>, IDestroyable, IEventListener<SequentialsPictureEvent>
    {
        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
            EventMGR.Subscribe<SequentialsPictureEvent>(this);
        }
        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<SequentialsPictureEvent>(this);
        }

        public void CallAPI(string messKey)
        {
            // The key is appended directly to Config.URL, with no separator added.
            var messUrl = Config.URL + messKey;
            CallRequest(messUrl, false);
        }

        public void OnEventTrigger(SequentialsPictureEvent events)
        {
            switch (events.Type)
            {
                case SequentialsPictureEventType.OnSequentialsPictureClicked:
                    CallAPI(events.MessKey);
                    break;
            }
        }

        protected override void OnComplete(SequentialsPictureResponseData data)
        {
            base.OnComplete(data);
            // The response is stored and broadcast before Reset runs.
            Response = data;
            SequentialsPictureEvent.Trigger(SequentialsPictureEventType.OnSequentialsPictureComplete, data);
            Reset();
        }

        protected override void OnFailure()
        {
            base.OnFailure();
            SequentialsPictureEvent.Trigger(SequentialsPictureEventType.OnSequentialsPictureFailed, null);

        }
    }
}
