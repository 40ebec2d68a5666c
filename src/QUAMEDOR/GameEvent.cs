/*
 * Defines the battle notification record sent through EventMGR and the message-name strings it
 * travels with. GameEvent.Trigger writes every argument into one shared static GameEvent and then
 * passes it to EventMGR.SendNotify. Each notification therefore carries only the payloads given in
 * that call, with null in every other payload field. Listeners read Type to learn which payload to
 * use. GameS2CEvent holds only constant strings of the form category|action, grouped under the
 * room, user and table prefixes.
 */
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Event;

namespace QUAMEDOR
{
    /// <summary>
    /// One notification record. Type names the event and the payload fields carry its data. The
    /// handlers in these files fill only the payload that matches Type and leave the rest null.
    /// </summary>
    public struct GameEvent
    {
        /// <summary>
        /// Selects which payload a listener should read. Trigger sets it to RecordSendPacket when a
        /// call leaves it out.
        /// </summary>
        public GameEventType Type;
        /// <summary>
        /// Only relevant to quit-room events. Every Trigger call in these handlers passes or
        /// defaults to QuitRoomType.Null.
        /// </summary>
        public QuitRoomType QuitRoomType;
        public UserReady UserReady;
        public UserSelectCard UserSelectCard;
        public UserUnselectCard UserUnselectCard;
        public UserReleaseSkill UserReleaseSkill;
        public UserCancelSelect UserCancelSelect;
        public TableInit TableInit;
        public TableCardInfo TableCardInfo;
        public TableCardInfoPause TableCardInfoPause;
        public TableFight TableFight;
        public TableResult TableResult;
        public TableHit TableHit;
        public TableBuff TableBuff;
        public TableSkillProgres TableSkillProgres;
        public TableSkillRelease TableSkillRelease;
        public TableSkillBreak TableSkillBreak;
        public TableCancelSelect TableCancelSelect;
        public TableSelectCard TableSelectCard;
        public TableUnselectCard TableUnselectCard;
        /// <summary>
        /// Filled from Trigger's tablePosState argument, even though the field name differs from
        /// both the parameter and its type.
        /// </summary>
        public TablePosState TableLock;
        public TableFrozen TableFrozen;
        public TableSkillWaittingRelease TableSkillWaittingRelease;
        public UserResetInfo UserResetInfo;
        public FightTip FightTip;
        public TableAddPower TableAddPower;
        public TableOverTimeInfo TableOverTimeInfo;
        public TableBoardstateInfo TableBoardstateInfo;
        /// <summary>
        /// Untyped JSON payload, set from Trigger's jObject argument.
        /// </summary>
        public JObject JObject;
        /// <summary>
        /// Set from the optional tm argument and stays null unless a caller supplies it.
        /// </summary>
        public string TM;

        /// <summary>
        /// Shared buffer that each Trigger call rewrites in full before sending, so no payload from
        /// an earlier call carries into the next notification.
        /// </summary>
        private static GameEvent _event;

        /// <summary>
        /// Every parameter is optional, so callers pass arguments by position up to the one they
        /// need. UserReleaseSkillComment passes info as the sixth argument to fill
        /// userReleaseSkill. UserResetComment pads with runs of null to reach userResetInfo and
        /// tableBoardstateInfo. Inserting, removing or reordering a parameter would shift those
        /// positional calls onto different fields.
        /// </summary>
        public static void Trigger(
            GameEventType type = GameEventType.RecordSendPacket
            , QuitRoomType quitRoomType = QuitRoomType.Null
            , UserReady userReady = null
            , UserSelectCard userSelectCard = null
            , UserUnselectCard userUnselectCard = null
            , UserReleaseSkill userReleaseSkill = null
            , UserCancelSelect userCancelSelect = null
            , TableInit tableInit = null
            , TableCardInfo tableCardInfo = null
            , TableCardInfoPause tableCardInfoPause = null
            , TableBuff tableBuff = null
            , TableSkillProgres tableSkillProgres = null
            , TableSkillRelease tableSkillRelease = null
            , TableSkillBreak tableSkillBreak = null
            , TableCancelSelect tableCancelSelect = null
            , TableSelectCard tableSelectCard = null
            , TableUnselectCard tableUnselectCard = null
            , TableFight tableFight = null
            , TableResult tableResult = null
            , TableHit tableHit = null
            , TablePosState tablePosState = null
            , TableFrozen tableFrozen = null
            , TableSkillWaittingRelease tableSkillWaittingRelease = null
            , UserResetInfo userResetInfo = null
            , FightTip fightTip = null
            , TableOverTimeInfo tableOverTimeInfo = null
            , TableAddPower tableAddPower = null
            , JObject jObject = null
            , TableBoardstateInfo tableBoardstateInfo = null
            , string tm = null
            )
        {
            // Every field is assigned, including those left at their null defaults. This clears
            // whatever the previous call stored in the shared _event. The assignment order does
            // not matter because nothing is sent until all fields are set.
            _event.Type = type;
            _event.QuitRoomType = quitRoomType;
            _event.UserReady = userReady;
            _event.UserSelectCard = userSelectCard;
            _event.UserUnselectCard = userUnselectCard;
            _event.UserCancelSelect = userCancelSelect;
            _event.UserReleaseSkill = userReleaseSkill;
            _event.TableFight = tableFight;
            _event.TableResult = tableResult;
            _event.TableInit = tableInit;
            _event.TableCardInfo = tableCardInfo;
            _event.TableCardInfoPause = tableCardInfoPause;
            _event.TableAddPower = tableAddPower;
            _event.TableBuff = tableBuff;
            _event.TableSkillProgres = tableSkillProgres;
            _event.TableSkillRelease = tableSkillRelease;
            _event.TableSkillBreak = tableSkillBreak;
            _event.TableCancelSelect = tableCancelSelect;
            _event.TableSelectCard = tableSelectCard;
            _event.TableUnselectCard = tableUnselectCard;
            _event.TableBoardstateInfo = tableBoardstateInfo;
            _event.TableOverTimeInfo = tableOverTimeInfo;
            _event.TableHit = tableHit;
            // tablePosState is stored in the field named TableLock.
            _event.TableLock = tablePosState;
            _event.TableFrozen = tableFrozen;
            _event.TableSkillWaittingRelease = tableSkillWaittingRelease;
            _event.UserResetInfo = userResetInfo;
            _event.FightTip = fightTip;
            _event.JObject = jObject;
            _event.TM = tm;

            // The notification goes out only after every field is written. A listener must check
            // Type before reading a payload field, because every unrelated payload is null.
            EventMGR.SendNotify<GameEvent>(_event);
        }


    }

    /// <summary>
    /// Constant message names. Each value is a category and an action joined by '|', for example
    /// table|fight. Each is exact text, so any change of spelling or case gives a different string.
    /// </summary>
    public class GameS2CEvent
    {

        /// <summary>
        /// Names under the room prefix.
        /// </summary>
        public const string RoomNormalMatch = "room|normalMatch";
        public const string RoomReconnect = "room|reconnect";

        /// <summary>
        /// Names under the user prefix.
        /// </summary>
        public const string UserReset = "user|reset";
        public const string UserReady = "user|ready";
        public const string UserSelectCard = "user|selectCard";
        public const string UserUnselectCard = "user|unselectCard";
        public const string UserCancelSelect = "user|cancelSelect";
        public const string UserReleaseSkill = "user|releaseSkill";
        public const string UserNormalMatchCancel = "user|normalMatchCancel";
        /// <summary>
        /// 投降
        /// </summary>
        public const string UserGiveup = "user|giveup";
        /// <summary>
        /// 牌桌提示
        /// </summary>
        public const string UserFightTip = "user|fighttip";
        /// <summary>
        /// user|emoji has a counterpart under the table prefix, TableEmoji, further down.
        /// </summary>
        public const string UserEmoji = "user|emoji";
        public const string UserNext = "user|next";
        public const string UserPVECancel = "user|pVECancel";

        /// <summary>
        /// Names under the table prefix, the largest group.
        /// </summary>
        public const string TableInit = "table|init";
        /// <summary>
        /// 初始化單回合
        /// </summary>
        public const string TableFight = "table|fight";
        /// <summary>
        /// 單回合
        /// </summary>
        public const string TableCardInfo = "table|cardInfo";
        /// <summary>
        /// 暫停中的卡牌資訊
        /// </summary>
        public const string TableCardInfoPause = "table|cardInfoPause";
        /// <summary>
        /// 傷害技能
        /// table|damage
        /// </summary>
        public const string TableDamage = "table|damage";
        /// <summary>
        /// 間接傷害技能
        /// table|dot
        /// </summary>
        public const string TableDot = "table|dot";
        /// <summary>
        /// 增加血量技能
        /// table|increase
        /// </summary>
        public const string TableIncrease = "table|increase";
        /// <summary>
        /// 增加卡牌威力
        /// table|power
        /// </summary>
        public const string TablePower = "table|power";
        /// <summary>
        /// BUFF技能
        /// table|buff
        /// </summary>
        public const string TableBuff = "table|buff";
        /// <summary>
        /// 直接擊中技能
        /// table|hit
        /// </summary>
        public const string TableHit = "table|hit";
        /// <summary>
        /// The addPower action. GameEvent has a TableAddPower payload field that Trigger fills from
        /// its tableAddPower argument.
        /// </summary>
        public const string TableAddPower = "table|addPower";
        /// <summary>
        /// 技能釋放
        /// table|skillRelease
        /// </summary>
        public const string TableSkillRelease = "table|skillRelease";
        /// <summary>
        /// 技能進度
        /// table|skillProgres
        /// </summary>
        public const string TableSkillProgres = "table|skillProgres";
        /// <summary>
        /// 技能中斷
        /// table|skillBreak
        /// </summary>
        public const string TableSkillBreak = "table|skillBreak";
        /// <summary>
        /// table|cancelSelect sits alongside user|cancelSelect under the user prefix.
        /// </summary>
        public const string TableCancelSelect = "table|cancelSelect";
        /// <summary>
        /// table|posstate
        /// </summary>
        public const string TablePosstate = "table|posstate";
        /// <summary>
        /// 選牌
        /// </summary>
        public const string TableSelectCard = "table|selectCard";
        /// <summary>
        /// table|unselectCard pairs with table|selectCard just above.
        /// </summary>
        public const string TableUnselectCard = "table|unselectCard";


        /// <summary>
        /// 大招開始
        /// table|ultimateStart
        /// </summary>
        public const string TableUltimateStart = "table|ultimateStart";

        /// <summary>
        /// 大招結束
        /// table|ultimateEnd
        /// </summary>
        public const string TableUltimateEnd = "table|ultimateEnd";

        /// <summary>
        /// The spelling skillWaittingRelease matches the GameEvent field and payload type of the
        /// same name.
        /// </summary>
        public const string TableSkillWaittingRelease = "table|skillWaittingRelease";
        public const string TableResult = "table|result";
        /// <summary>
        /// table|finish has variants suffixed PVE, CDB, CWB and CRG below. Each variant is its own
        /// distinct string.
        /// </summary>
        public const string TableFinish = "table|finish";
        /// <summary>
        /// 所有回合結束 場次結束
        /// </summary>
        public const string TableFinishPve = "table|finishPVE";
        /// <summary>
        /// 所有回合結束 場次結束
        /// </summary>
        public const string TableFinishCDB = "table|finishCDB";
        /// <summary>
        /// 所有回合結束 場次結束
        /// </summary>
        public const string TableFinishCWB = "table|finishCWB";
        /// <summary>
        /// 所有回合結束 場次結束
        /// </summary>
        public const string TableFinishCRG = "table|finishCRG";
        /// <summary>
        /// 接力戰結算
        /// </summary>
        public const string TableSeasonactivityRelaysettlement = "table|seasonactivityRelaysettlement";
        /// <summary>
        /// Settlement names under the same seasonactivity prefix as the relay settlement above.
        /// </summary>
        public const string TableSeasonactivityTeamvssettlement = "table|seasonactivityTeamvssettlement";
        public const string TableSeasonactivityDicemapsettlement = "table|seasonactivityDicemapsettlement";
        /// <summary>
        /// 超時
        /// </summary>
        public const string TableOverTime = "table|overTime";
        /// <summary>
        /// table|emoji mirrors user|emoji under the table prefix.
        /// </summary>
        public const string TableEmoji = "table|emoji";
        /// <summary>
        /// table|boardstate
        /// </summary>
        public const string TableBoardstate = "table|boardstate";
    }
}
