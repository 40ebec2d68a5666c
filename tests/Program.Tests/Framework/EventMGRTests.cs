/*
 * Exercises EventMGR with a private event type: a listener subscribed twice, unsubscribing, and
 * one listener removing another during a delivery. Each listener records the values it hears and
 * can run a hook while handling one.
 */
using System.Collections.Generic;
using Utility.Event;
using Xunit;

namespace Program.Tests.Framework
{
    public class EventMGRTests
    {
        private struct PingEvent
        {
            public int Value;
        }

        private class Listener : IEventListener<PingEvent>
        {
            public readonly List<int> Heard = new List<int>();
            public System.Action OnHear;

            public void OnEventTrigger(PingEvent e)
            {
                Heard.Add(e.Value);
                OnHear?.Invoke();
            }
        }

        [Fact]
        public void Subscriber_hears_each_event_once_until_it_unsubscribes()
        {
            var listener = new Listener();
            EventMGR.Subscribe(listener);
            // The second subscription, with the type spelled out, must not add a second delivery,
            // so the first send is heard once.
            EventMGR.Subscribe<PingEvent>(listener);

            EventMGR.SendNotify(new PingEvent { Value = 1 });
            EventMGR.UnSubscribe(listener);
            EventMGR.SendNotify(new PingEvent { Value = 2 });

            Assert.Equal(new[] { 1 }, listener.Heard);
        }

        [Fact]
        public void Listener_removed_during_a_delivery_is_not_called_by_it()
        {
            var first = new Listener();
            var second = new Listener();
            // first is subscribed before second, and its handler unsubscribes second; the send
            // must then skip second.
            first.OnHear = () => EventMGR.UnSubscribe(second);
            EventMGR.Subscribe(first);
            EventMGR.Subscribe(second);

            EventMGR.SendNotify(new PingEvent { Value = 7 });
            // Only first is still subscribed here, so this leaves the registry empty.
            EventMGR.UnSubscribe(first);

            Assert.Equal(new[] { 7 }, first.Heard);
            Assert.Empty(second.Heard);
        }
    }
}
