/*
 * Dispatches incoming server packets to handler objects chosen by a string key of the form
 * "scope|action". Initialize opens a battle scope, subscribes this object to PacketHandlerEvent
 * and GameEvent, and fills the key table. OnDestroyEvent closes the scope and unsubscribes, so the
 * two calls must be paired. Both event callbacks lead into Handle, which looks up the key and
 * passes the packet's JSON object to that handler's Process. Keys with no registered handler are
 * dropped without any error or log.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Event;
using Utility.Singleton;
using BaseService;
using Cysharp.Threading.Tasks;

namespace QUAMEDOR {
public class GamePacketHandler : IGameService, IInitializable, IDestroyable,
IEventListener<PacketHandlerEvent>
, IEventListener<GameEvent>
{
    
    /// <summary>
    /// Maps packet keys to handlers; one handler instance serves every packet with that key for the
    /// life of this service.
    /// </summary>
    private readonly Dictionary<string, IPacketHandler> handlers = new();

    /// <summary>
    /// Pairs with OnDestroyEvent: the scope begun and the subscriptions made here are ended and
    /// removed there.
    /// </summary>
    public void Initialize(InitializeArgs args)
    {
        BattleScope.Begin();
        Register();
        RegisterHandlers();
    }

    public void OnDestroyEvent()
    {
        BattleScope.End();
        UnRegister();
    }

    public void OnEventTrigger(PacketHandlerEvent events) {
        Handle(events.TM, events.Data);
    }

    /// <summary>
    /// Only GameEvents of type Base64PacketReady are treated as packets, keyed by TM with the
    /// JObject field as payload; every other GameEvent type is ignored.
    /// </summary>
    public void OnEventTrigger(GameEvent events)
    {
        if (events.Type == GameEventType.Base64PacketReady)
        {
            Handle(events.TM, events.JObject);
        }
    }
    
    /// <summary>
    /// Unknown target keys fall through with no effect, so a misspelled key in RegisterHandlers
    /// silently disables that message.
    /// </summary>
    public void Handle(string target, JObject data)
    {
        if (handlers.TryGetValue(target, out var handler))
        {
            handler.Process(data);
            return;
        }
    }

    /// <summary>
    /// Keys are matched exactly, case included, by the default string comparer. A key repeated here
    /// or in a later public Register call replaces the earlier handler. finishCDB and finishCWB
    /// each get their own TableFinishCDBComment instance.
    /// </summary>
    private void RegisterHandlers()
    {
        Register("self|nickname", new SelfNickNameComment());
        Register("user|ready", new UserReadyComment());
        Register("user|selectCard", new UserSelectCardComment());
        Register("user|unselectCard", new UserUnselectCardComment());
        Register("user|cancelSelect", new UserCancelSelectComment());
        Register("user|releaseSkill", new UserReleaseSkillComment());
        Register("table|cardInfo", new TableCardInfoComment());
        Register("table|cardInfoPause", new TableCardInfoPauseComment());
        Register("table|cancelSelect", new TableCancelSelectComment());
        Register("table|buff", new TableBuffComment());
        Register("table|hit", new TableHitComment());
        Register("table|addPower", new TableAddPowerComment());
        Register("table|skillRelease", new TableSkillReleaseComment());
        Register("table|finish", new TableFinishComment());
        Register("table|finishPVE", new TableFinishPveComment());
        Register("table|finishCDB", new TableFinishCDBComment());
        Register("table|finishCWB", new TableFinishCDBComment());
        Register("table|finishCRG", new TableFinishCRGComment());
        Register("table|seasonactivityRelaysettlement", new TableSeasonactivityRelaysettlementComment());
        Register("table|seasonactivityTeamvssettlement", new TableSeasonactivityTeamvssettlementComment());
        Register("table|seasonactivityDicemapsettlement", new TableSeasonactivityDicemapsettlementComment());
        Register("table|fight", new TableFightComment());
        Register("table|overTime", new TableOverTimeComment());
        Register("table|result", new TableResultComment());
        Register("table|selectCard", new TableSelectCardComment());
        Register("table|unselectCard", new TableUnselectCardComment());
        Register("table|posstate", new TablePosStateComment());
        Register("table|skillProgres", new TableSkillProgresComment());
        Register("table|skillBreak", new TableSkillBreakComment());
        Register("table|skillWaittingRelease", new TableSkillWaittingReleaseComment());
        Register("user|reset", new UserResetComment());
        Register("user|giveup", new UserGiveupComment());
        Register("user|fighttip", new FightTipComment());
        Register("table|emoji", new TableEmojiComment());
        Register("user|emoji", new UserEmojiComment());
        Register("user|next", new UserNextComment());
        Register("user|pVECancel", new UserPVECancelComment());
        Register("table|boardstate", new TableBoardstateComment());
    }

    /// <summary>
    /// Uses indexer assignment rather than Add, so registering an existing key overwrites the old
    /// handler instead of throwing.
    /// </summary>
    public void Register(string key, IPacketHandler handler)
    {
        handlers[key] = handler;
    }

    private void Register()
    {
        EventMGR.Subscribe<PacketHandlerEvent>(this);
        EventMGR.Subscribe<GameEvent>(this);
    }

    private void UnRegister()
    {
        EventMGR.UnSubscribe<PacketHandlerEvent>(this);
        EventMGR.UnSubscribe<GameEvent>(this);
    }
}
}
