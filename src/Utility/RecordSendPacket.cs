/*
 * Turns stored recording messages back into ReceivePacket game events. DoPacket picks a handler by
 * the "t|m" key; each handler builds a new object with e set to 0 and an empty ErrString, copies
 * chosen fields from S2CMsg.Send and raises it under the same key. Keys with no case are ignored.
 * room|groupMatch goes out only once until Reset clears isMatch, and the user-prefixed handlers
 * send only when the first PlayerID equals the local player's.
 */
using GameNormal;
using Newtonsoft.Json.Linq;
using System;
using Utility;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 將錄像封包轉送為遊戲事件
    /// </summary>
    public class RecordSendPacket : Singleton<RecordSendPacket>
    {
        /// <summary>
        /// Set by the first room|groupMatch; later ones are dropped until Reset clears it.
        /// </summary>
        private bool isMatch;

        public void Reset()
        {
            // Lets the next room|groupMatch through again.
            isMatch = false;
        }

        /// <summary>
        /// Called once per due record by the replay loop; tm must equal a case label exactly,
        /// otherwise nothing is sent.
        /// </summary>
        public void DoPacket(string tm, JObject json)
        {
            switch (tm)
            {
                case "room|groupMatch":
                    RoomGroupMatch(json);
                    break;
                case "user|selectCard":
                    UserSelectCard(json);
                    break;
                case "user|releaseSkill":
                    UserReleaseSkill(json);
                    break;
                case "table|init":
                    TableInit(json);
                    break;
                case "table|fight":
                    TableFight(json);
                    break;
                case "table|cardInfo":
                    this.TableCardInfo(json);
                    break;
                case "table|selectCard":
                    TableSelectCard(json);
                    break;
                case "table|unselectCard":
                    TableUnselectCard(json);
                    break;
                case "table|cancelSelect":
                    TableCancelSelect(json);
                    break;
                case "table|boardstate":
                    TableBoardstate(json);
                    break;
                case "table|cardInfoPause":
                    this.TableCardInfoPause(json);
                    break;
                case "table|skillProgres":
                    TableSkillProgres(json);
                    break;
                case "table|skillRelease":
                    TableSkillRelease(json);
                    break;
                case "table|skillBreak":
                    TableSkillBreak(json);
                    break;
                case "table|posstate":
                    TablePosState(json);
                    break;
                case "table|skillWaittingRelease":
                    TableSkillWaittingRelease(json);
                    break;
                case "table|buff":
                    TableBuff(json);
                    break;
                case "table|hit":
                    TableHit(json);
                    break;
                case "table|result":
                    TableResult(json);
                    break;
                case "table|overTime":
                    TableOverTime(json);
                    break;
                case "table|addPower":
                    TableAddPower(json);
                    break;
            }
        }

        /// <summary>
        /// Every handler ends here: raises GameEvent ReceivePacket with QuitRoomType None, passing
        /// the same key and the rebuilt object.
        /// </summary>
        private void SendPacket(string tm, JObject json)
        {
            QUAMEDOR.GameEvent.Trigger(QUAMEDOR.GameEventType.ReceivePacket, QUAMEDOR.QuitRoomType.None, tm:tm, jObject:json);
        }

        private void TableOverTime(JObject data)
        {
            // The rebuilt object carries only e, ErrString and the copied fields, not the rest of
            // the recorded message.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            // Only OverTimeCount is forwarded.
            values["OverTimeCount"] = data["S2CMsg"]["Send"]["OverTimeCount"];

            SendPacket("table|overTime", values);
        }

        private void TableAddPower(JObject data)
        {
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            // Only the Players list is forwarded.
            values["Players"] = data["S2CMsg"]["Send"]["Players"];

            SendPacket("table|addPower", values);
        }

        private void RoomGroupMatch(JObject data)
        {
            // Only the first call after Reset builds and sends anything.
            if (isMatch)
                return;

            isMatch = true;

            // Ten match fields are copied: players, ready timing, the character and skill
            // selections, state, duration, the fight-tip and bot-test flags, and Selects.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["IsOpenFightTip"] = data["S2CMsg"]["Send"]["IsOpenFightTip"];
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            values["ReadyDuration"] = data["S2CMsg"]["Send"]["ReadyDuration"];
            values["ReadyTimeup"] = data["S2CMsg"]["Send"]["ReadyTimeup"];
            values["SelectCharacterID"] = data["S2CMsg"]["Send"]["SelectCharacterID"];
            values["SelectSkillIDs"] = data["S2CMsg"]["Send"]["SelectSkillIDs"];
            values["State"] = data["S2CMsg"]["Send"]["State"];
            values["TimeDuration"] = data["S2CMsg"]["Send"]["TimeDuration"];
            values["IsBotTest"] = data["S2CMsg"]["Send"]["IsBotTest"];
            values["Selects"] = data["S2CMsg"]["Send"]["Selects"];
            SendPacket("room|groupMatch", values);
        }

        private void UserSelectCard(JObject data)
        {
            // PlayerID sits on S2CMsg itself, not on Send; only its first element is compared, and
            // it is parsed from text, so a non-numeric value throws.
            int playerID = int.Parse(data["S2CMsg"]["PlayerID"][0].ToString());

            // Selections recorded for other players send nothing.
            if (playerID == Singleton<GameData>.Inst.UserPlayerData.PlayerID)
            {
                var values = new JObject();
                values["e"] = 0;
                values["ErrString"] = "";
                values["IsOk"] = data["S2CMsg"]["Send"]["IsOk"];
                values["PosIDs"] = data["S2CMsg"]["Send"]["PosIDs"];
                SendPacket("user|selectCard", values);
            }
        }

        private void UserFightTip(JObject data)
        {
            // Same player filter as UserSelectCard; forwards CardPosIDs under user|fighttip.
            int playerID = int.Parse(data["S2CMsg"]["PlayerID"][0].ToString());

            if (playerID == Singleton<GameData>.Inst.UserPlayerData.PlayerID)
            {
                var values = new JObject();
                values["e"] = 0;
                values["ErrString"] = "";
                values["CardPosIDs"] = data["S2CMsg"]["Send"]["CardPosIDs"];
                SendPacket("user|fighttip", values);
            }
        }

        private void UserReleaseSkill(JObject data)
        {
            // Same player filter as UserSelectCard.
            int playerID = int.Parse(data["S2CMsg"]["PlayerID"][0].ToString());

            if (playerID == Singleton<GameData>.Inst.UserPlayerData.PlayerID)
            {
                // The card pool's selection is cleared before the event is raised, and only for
                // the local player's release.
                MonoSingleton<GameNormal.GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().ResetCardIsSelect();

                var values = new JObject();
                values["e"] = 0;
                values["ErrString"] = "";
                // Only IsOk is forwarded from the release reply.
                values["IsOk"] = data["S2CMsg"]["Send"]["IsOk"];
                SendPacket("user|releaseSkill", values);
            }
        }

        private void TablePosState(JObject data)
        {
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            // Forwards the Players list under table|posstate.
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|posstate", values);
        }

        private void TableInit(JObject data)
        {
            // Forwards six start-of-table fields; SceneID and the chapter keys are not passed on,
            // since RecordParse already applied SceneID while parsing.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            values["RoundID"] = data["S2CMsg"]["Send"]["RoundID"];
            values["SpacConf"] = data["S2CMsg"]["Send"]["SpacConf"];
            values["StartTime"] = data["S2CMsg"]["Send"]["StartTime"];
            values["TimeDuration"] = data["S2CMsg"]["Send"]["TimeDuration"];
            values["Timeup"] = data["S2CMsg"]["Send"]["Timeup"];

            SendPacket("table|init", values);
        }

        private void TableFight(JObject data)
        {
            // Besides Players, the fight's TimeArgs and OverTimeArgs are passed through.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            values["TimeArgs"] = data["S2CMsg"]["Send"]["TimeArgs"];
            values["OverTimeArgs"] = data["S2CMsg"]["Send"]["OverTimeArgs"];
            SendPacket("table|fight", values);
        }

        private void TableCardInfo(JObject data)
        {
            // Forwards Players only; no player filter applies to the table| handlers.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|cardInfo", values);
        }

        private void TableSelectCard(JObject data)
        {
            // Unlike user|selectCard, this is not filtered by player: the whole Players list goes
            // out.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|selectCard", values);
        }

        private void TableUnselectCard(JObject data)
        {
            // Same shape as TableSelectCard, under table|unselectCard.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|unselectCard", values);
        }

        private void TableCancelSelect(JObject data)
        {
            // Same shape as TableSelectCard, under table|cancelSelect.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|cancelSelect", values);
        }

        private void TableBoardstate(JObject data)
        {
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];

            var removeBuff = data["S2CMsg"]["Send"]["RemoveBuffReleaseIDs"];
            // RemoveBuffReleaseIDs is added only when present and not JSON null, so listeners find
            // the key absent instead of null when nothing is to be removed.
            if (removeBuff != null && removeBuff.Type != JTokenType.Null)
            {
                values["RemoveBuffReleaseIDs"] = removeBuff;
            }

            SendPacket("table|boardstate", values);
        }

        private void TableCardInfoPause(JObject data)
        {
            // Forwards Players under table|cardInfoPause.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|cardInfoPause", values);
        }

        private void TableSkillProgres(JObject data)
        {
            // Forwards Players under table|skillProgres, the key spelled as DoPacket matches it.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|skillProgres", values);
        }

        private void TableSkillRelease(JObject data)
        {
            // Forwards Players under table|skillRelease.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|skillRelease", values);
        }

        private void TableSkillBreak(JObject data)
        {
            // Forwards Players under table|skillBreak.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|skillBreak", values);
        }

        private void TableSkillWaittingRelease(JObject data)
        {
            // Forwards Players under table|skillWaittingRelease, the spelling DoPacket matches.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|skillWaittingRelease", values);
        }

        private void TableBuff(JObject data)
        {
            // Forwards Players under table|buff.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|buff", values);
        }

        private void TableHit(JObject data)
        {
            // Forwards Players under table|hit.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|hit", values);
        }

        private void TableResult(JObject data)
        {
            // Forwards Players under table|result; playback still continues through any later
            // records.
            var values = new JObject();
            values["e"] = 0;
            values["ErrString"] = "";
            values["Players"] = data["S2CMsg"]["Send"]["Players"];
            SendPacket("table|result", values);
        }
    }
}
