/*
 * Listens for launch events and handles two of them. LoadAddressableFinish sets a flag in
 * CacheData. LoadAndInstantiate (which HotFixService triggers on exit) is answered by triggering
 * StartLoadBaseAddressable. All other event types are ignored.
 */
using UnityEngine;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    public class LoadAndInstantiateService : MonoBehaviour, IEventListener<LaunchEvent>
    {
        private void Awake()
        {
            EventMGR.Subscribe(this);
        }

        public void OnEventTrigger(LaunchEvent events)
        {
            switch (events.Type)
            {
                case LaunchEventType.LoadAddressableFinish:
                    Singleton<CacheData>.Inst.IsLoadAddressableFinish = true;
                    break;
                case LaunchEventType.LoadAndInstantiate:
                    LaunchEvent.Trigger(LaunchEventType.StartLoadBaseAddressable);
                    break;
            }
        }
    }
}
