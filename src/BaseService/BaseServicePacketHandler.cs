/*
 * Routes server messages to handlers chosen by a command key. Initialize fills a table from keys
 * such as "skill|list" to handler objects, then subscribes to packet and game events;
 * OnDestroyEvent undoes both subscriptions. A PacketHandlerEvent always dispatches its TM and
 * Data, while a GameEvent dispatches TM and JObject only for ReceivedMessage and ignores every
 * other type. Handle looks up the key and calls Process on the match, and keys with no handler are
 * dropped without notice. Register is public, so other code can add or replace handlers after
 * initialization.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Event;
using QUAMEDOR;

namespace BaseService
{
    public class BaseServicePacketHandler : IGameService, IInitializable, IDestroyable, IEventListener<PacketHandlerEvent>, IEventListener<GameEvent>
    {
        /// <summary>
        /// Keys use the default string comparer, so lookups are exact and case-sensitive:
        /// "room|pVE" does not match "room|pve".
        /// </summary>
        private readonly Dictionary<string, IPacketHandler> handlers = new Dictionary<string, IPacketHandler>();

        public void Initialize(InitializeArgs args)
        {
            // Handlers are registered before subscribing, so the first event delivered already
            // finds the full table.
            RegisterHandlers();
            EventMGR.Subscribe<PacketHandlerEvent>(this);
            EventMGR.Subscribe<GameEvent>(this);
            
        }

        public void OnDestroyEvent()
        {
            // This must mirror the Subscribe calls in Initialize; any listener interface added
            // there needs a matching UnSubscribe here.
            EventMGR.UnSubscribe<PacketHandlerEvent>(this);
            EventMGR.UnSubscribe<GameEvent>(this);
            
     
        }

        public void OnEventTrigger(PacketHandlerEvent events)
        {
            Handle(events.TM, events.Data);

        }
        public void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                case GameEventType.ReceivedMessage:
                    Handle(events.TM, events.JObject);
                    break;
                default:
                    break;
            }
        }

        public void Handle(string target, JObject data)
        {
            // A null target makes TryGetValue throw ArgumentNullException. An unknown target does
            // nothing, so a missing registration shows up only as a message with no effect.
            if (handlers.TryGetValue(target, out var handler))
                handler.Process(data);
        }

        public void Register(string key, IPacketHandler handler)
        {
            // Indexer assignment replaces any existing handler for the key instead of throwing, so
            // a later Register for the same command wins.
            handlers[key] = handler;
        }

        /// <summary>
        /// Each key must exactly match the command string the server sends. The constants in
        /// BaseServiceS2CEvent hold the same values, but these calls use literals, so changing a
        /// constant does not change routing here.
        /// </summary>
        private void RegisterHandlers()
        {
            Register("skill|list", new SkillListComment());
            Register("character|list", new CharacterListComment());

            Register("remark|userset", new RemarkUserSetComment());
            Register("remark|userget", new RemarkUserGetComment());
            Register("remark|characterset", new RemarkCharacterSetComment());
            Register("remark|characterget", new RemarkCharacterGetComment());
            Register("room|reconnect", new ReconnectComment());
            Register("room|normalMatch", new RoomNormalMatchComment());
            Register("room|groupMatch", new RoomGroupMatchComment());
            Register("room|cRG", new RoomClubRaceGroupComment());
            Register("user|normalMatchCancel", new UserNormalMatchCancelComment());
            Register("user|readyGroup", new UserReadyGroupComment());
            Register("user|groupMatchCancel", new UserGroupMatchCancelComment());
            Register("table|animation", new TableAnimationComment());
            Register("table|init", new TableInitComment());
            Register("character|defaultVersion", new CharacterDefaultVersionComment());

            Register("marquee|broadcast", new MarqueeBroadcastComment());
            Register("marquee|maintainBroadcast", new MarqueeMaintainBroadcastComment());
            Register("kick|customer", new KickCustomerComment());
            Register("system|time",new SystemTimeComment());
            Register("system|condition",new SystemConditionComment());

            //競技場PVE
            Register("room|pVE", new RoomPVEComment());

            //怪物實戰測試
            Register("room|monsterTest", new RoomMonsterTestComment());
            
            Register("friendFight|invite", new FriendFightInviteComment());
            Register("friendFight|inviteNotify", new FriendFightInviteNotifyComment());
            Register("friendFight|inviteAnswer", new FriendFightAnswerComment());
            
            Register("room|obs", new RoomObsComment());

            Register("room|cWB", new SocietiesWeekBossRoomComment()); // 社團週boss房間
            Register("club|racegroupentryinfo", new ClubRaceGroupEntryInfoComment()); // 獎牌與積分資訊
            
            Register("table|waitMatchSet", new TableWaitMatchSetComment()); //打擊對手者配對傳送遊戲對象
            Register("table|seasonactivityMissionsettlement", new TableSeasonactivityMissionSettlementComment()); // 結算界面(賽季任務PVP、打擊對手者)
            Register("user|groupMatchSet", new UserGroupMatchSetComment()); // PVP及DBH單人結算暨任務
            Register("user|normalMatchSet", new UserNormalMatchSetComment()); //Vs AI單人PVE結算暨任務
            Register("user|quit", new UserQuitComment()); //離開遊戲
            
            Register("chat|unread",new ChatUnreadComment());//聊天室未讀訊息
            Register("self|info", new SelfInfoComment()); //批量回傳userinfo表所有欄位
            Register("activity|list", new ActivityListComment()); //批量回傳新活動或活動更新訊息
            Register("guide|rewardget", new GuideRewardGetComment()); //自由酬賓步驟狀態更新
        }
    }
}
