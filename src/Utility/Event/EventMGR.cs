using System;
using System.Collections.Generic;

namespace Utility.Event
{
    /// <summary>
    /// Event bus keyed by event type. Delivery is synchronous, in subscription order, and an
    /// exception from a listener reaches the sender. A listener subscribes once however often
    /// Subscribe is called. One removed during a delivery is not called for the rest of it; one
    /// added during a delivery hears from the next one.
    /// </summary>
    public static class EventMGR
    {
        private static readonly Dictionary<Type, List<object>> Listeners = new Dictionary<Type, List<object>>();

        public static void Subscribe<T>(IEventListener<T> listener)
        {
            if (listener == null)
                return;

            if (!Listeners.TryGetValue(typeof(T), out var list))
            {
                list = new List<object>();
                Listeners[typeof(T)] = list;
            }

            if (!list.Contains(listener))
                list.Add(listener);
        }

        public static void UnSubscribe<T>(IEventListener<T> listener)
        {
            if (listener != null && Listeners.TryGetValue(typeof(T), out var list))
                list.Remove(listener);
        }

        public static void SendNotify<T>(T evt)
        {
            if (!Listeners.TryGetValue(typeof(T), out var list) || list.Count == 0)
                return;

            foreach (var listener in list.ToArray())
            {
                if (list.Contains(listener))
                    ((IEventListener<T>)listener).OnEventTrigger(evt);
            }
        }
    }
}
