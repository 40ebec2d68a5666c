/*
 * Listens for login packet and base-service events and reacts to two of them. Initialize
 * subscribes this handler to both event channels, and OnDestroyEvent must later undo both
 * subscriptions. A packet event whose TM equals the SelfInfo key passes its JSON to S2CSelfInfo. A
 * room-reconnect service event triggers a login canvas check only while the cached state is Login.
 */
using System;
using BaseService;

using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Singleton;

namespace Login
{
    public class LoginPacketHandler : IGameService,
        IEventListener<PacketHandlerEvent>,
        IEventListener<BaseServiceEvent>
    {
        public void Initialize(InitializeArgs args)
        {
            EventMGR.Subscribe<PacketHandlerEvent>(this);
            EventMGR.Subscribe<BaseServiceEvent>(this);
        }

        public void OnDestroyEvent()
        {
            EventMGR.UnSubscribe<PacketHandlerEvent>(this);
            EventMGR.UnSubscribe<BaseServiceEvent>(this);
        }


        public void OnEventTrigger(PacketHandlerEvent events)
        {
            // TM is compared by string value against the keys defined in LoginS2CEvent; any other
            // key is ignored.
            if (events.TM == LoginS2CEvent.SelfInfo)
            {
                S2CSelfInfo(events.Json);
            }
        }

        // 玩一半掉线重连進遊戲
        public void OnEventTrigger(BaseServiceEvent events)
        {
            // Both conditions must hold, so a reconnect arriving in any state other than Login
            // does nothing here.
            if (events.Type == BaseServiceEventType.RoomReconnect &&
                CacheData.Inst.NowState == BaseServiceState.Login)
            {
                // Agree is passed for both event arguments.
                CanvasLoginEvent.Trigger(CanvasLoginEventType.LoginPacketCheck, LoginEventType.Agree,
                    LoginEventType.Agree);
            }
        }

        private const string ItemSlotGoldCoin = "0";
        private const string ItemSlotGammaCoin = "1";
        private const string ItemSlotGammaFree = "2";


        private void S2CSelfInfo(JObject json)
        {
        }


        // 判斷是否有錯誤
        private bool CheckError(int e, string errStr)
        {
            var b = false;
            // Either a nonzero code or a non-empty message counts as an error; for example, e = 0
            // with a null or "" message returns false.
            if (e != 0 || !string.IsNullOrEmpty(errStr))
            {
                b = true;
            }

            return b;
        }
    }
}
