/*
 * Turns a recorded message list into cumulative snapshots for replay. Convert walks the records in
 * order, and each kept table message starts from a deep copy of the previous snapshot's players
 * and overwrites only the fields that message carries, so each snapshot holds the whole player
 * state at that point. Messages the user sent are dropped, table|init starts a fresh player list,
 * and the finished list is handed on through a TimeScaleEvent ResetJsonDatas notification. Message
 * players are matched to snapshot players by Account, and every match is updated.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;
using static UnityEngine.EventSystems.EventTrigger;
using Newtonsoft.Json.Linq;
using Utility.Other;
using Newtonsoft.Json;
using System;
using QUAMEDOR;

namespace Utility
{
/// <summary>
/// 原本的json只能按照timePoint去解析到第幾筆 不做繼承資料
/// 改成一個timePoint直接繼承上一個timePoint的資料
/// </summary>
[System.Serializable]
public class ResetJsonData
{
    /// <summary>
    /// Only table|init snapshots set this; every other snapshot leaves it at 0.
    /// </summary>
    public long RoundID;
    public string TM;
    public int Index;
    public long Timer;
    public List<Player> Players = new List<Player>();
}

/// <summary>
/// Per-player values read from a table|init message. Convert fills ten of its fields, and
/// SetPlayerDefault turns them into Player objects.
/// </summary>
[System.Serializable]
public class PlayerDefaultData
{
    public string Account = "";
    public string AvatarUrl = "";
    public int CharacterID;
    public int CharacterRank;
    public float HP;
    public int Icon;
    public int IconFrame;
    public string NickName = "";
    public int PlayerID;
    public float Shield;
    public List<CardInfo> CardInfo = new List<CardInfo>();

    public int PowerLevel;
    public float PowerPercent;
    public float TmpShield;
}

public class RecordConvertTimePoint : Singleton<RecordConvertTimePoint>
{
    /// <summary>
    /// Builds new Player objects from the ten fields Convert sets; CardInfo, PowerLevel,
    /// PowerPercent and TmpShield are not carried over.
    /// </summary>
    private List<Player> SetPlayerDefault(List<PlayerDefaultData> playerDefaultData)
    {
        List<Player> returnPlayerDefaultData = new List<Player>();
        foreach (var data in playerDefaultData)
        {
            Player player = new Player();
            player.Account = data.Account;
            player.AvatarUrl = data.AvatarUrl;
            player.CharacterID = data.CharacterID;
            player.CharacterRank = data.CharacterRank;
            player.HP = data.HP;
            player.Icon = data.Icon;
            player.IconFrame = data.IconFrame;
            player.NickName = data.NickName;
            player.PlayerID = data.PlayerID;
            player.Shield = data.Shield;

            returnPlayerDefaultData.Add(player);
        }
        return returnPlayerDefaultData;
    }

    /// <summary>
    /// Deep copy by a JSON round trip, so editing the new snapshot's players leaves the earlier
    /// snapshot unchanged. Only what Newtonsoft serializes on Player survives the copy.
    /// </summary>
    public List<Player> CopyBtoA(List<Player> b)
    {
        return JsonConvert.DeserializeObject<List<Player>>(JsonConvert.SerializeObject(b));
    }

    public void Convert(List<JsonData> _records)
    {
        List<ResetJsonData> resetJsonDatas = new List<ResetJsonData>();
        List<PlayerDefaultData> playerDefaultDatas = new List<PlayerDefaultData>();
        // Records must come in play order. The first record kept after skipping user messages must
        // be table|init, because every other table case reads the last snapshot and throws on an
        // empty list.
        foreach (var data in _records)
        {
            // The message classes are read from a wrapper holding just e, ErrString and the
            // Players array of S2CMsg.Send, so only their player lists are filled. A record
            // without that path throws here.
            JObject wrapJObject = new JObject();
            wrapJObject["e"] = 0;
            wrapJObject["ErrString"] = "";
            wrapJObject["Players"] = data.Data["S2CMsg"]["Send"]["Players"];

            ResetJsonData resetJsonData = new ResetJsonData();
            resetJsonData.TM = data.TM;
            resetJsonData.Index = data.Index;
            resetJsonData.Timer = data.Timer;
            // Unlisted TM values and table|result fall through with a snapshot whose Players list
            // is empty, and a later message copying from it starts from no players.
            switch (data.TM)
            {
                case "user|selectCard":
                case "user|unselectCard":
                case "user|releaseSkill":
                case "user|cancelSelect":
                case "user|cancelSkill":
                case "user|quit":


                    // Setting null here keeps these user-side messages out of the list at the
                    // check after the switch.
                    resetJsonData = null;
                    break;
                case "table|init": // init遊戲開始 set
                    QUAMEDOR.TableInit tableInit = wrapJObject.ToObject<QUAMEDOR.TableInit>();
                    // RoundID is parsed as a 32-bit int before it is stored in the long field, so
                    // a larger value throws.
                    resetJsonData.RoundID = Int32.Parse(data.Data["S2CMsg"]["Send"]["RoundID"].ToString());

                    // Cleared so that a second table|init in the same recording starts from only
                    // its own players.
                    playerDefaultDatas.Clear();
                    foreach (var msgPlayer in tableInit.Players)
                    {
                        PlayerDefaultData playerTurnData = new PlayerDefaultData();
                        playerTurnData.Account = msgPlayer.Account;
                        playerTurnData.AvatarUrl = msgPlayer.AvatarUrl;
                        playerTurnData.CharacterID = msgPlayer.CharacterID;
                        playerTurnData.CharacterRank = msgPlayer.CharacterRank;
                        playerTurnData.HP = msgPlayer.HP;
                        playerTurnData.Icon = msgPlayer.Icon;
                        playerTurnData.IconFrame = msgPlayer.IconFrame;
                        playerTurnData.NickName = msgPlayer.NickName;
                        playerTurnData.PlayerID = msgPlayer.PlayerID;
                        playerTurnData.Shield = msgPlayer.Shield;
                        playerDefaultDatas.Add(playerTurnData);
                    }

                    resetJsonData.Players = SetPlayerDefault(playerDefaultDatas);
                    break;
                case "table|fight": //新回合給牌 set
                    QUAMEDOR.TableFight tableFight = wrapJObject.ToObject<QUAMEDOR.TableFight>();

                    // A new round replaces each listed player's CardInfo, and all other state
                    // comes from the previous snapshot.
                    resetJsonData.Players = CopyBtoA(resetJsonDatas[resetJsonDatas.Count - 1].Players);
                    foreach (var msgPlayer in tableFight.Players)
                    {
                        foreach (var statePlayer in resetJsonData.Players)
                        {
                            if (statePlayer.Account == msgPlayer.Account)
                                statePlayer.CardInfo = msgPlayer.CardInfo;
                        }
                    }
                    break;
                case "table|cardInfo": //抽卡 set
                    global::TableCardInfo tableCardInfo = wrapJObject.ToObject<global::TableCardInfo>();

                    resetJsonData.Players = CopyBtoA(resetJsonDatas[resetJsonDatas.Count - 1].Players);

                    foreach (var msgPlayer in tableCardInfo.Players)
                    {
                        foreach (var statePlayer in resetJsonData.Players)
                        {
                            if (statePlayer.Account == msgPlayer.Account)
                                statePlayer.CardInfo = msgPlayer.CardInfo;
                        }
                        // A Delete with removed positions also empties that player's PosIDs, so
                        // earlier card selections are not carried forward.
                        if (msgPlayer.ModeState == "Delete" && msgPlayer.RemovePosIDs.Count > 0)
                        {
                            foreach (var statePlayer in resetJsonData.Players)
                            {
                                if (statePlayer.Account == msgPlayer.Account)
                                    statePlayer.PosIDs = new List<int>();
                            }
                        }
                    }
                    break;
                case "table|selectCard": //結算扣戰力selectCard set
                    QUAMEDOR.TableSelectCard tableSelectCard = wrapJObject.ToObject<QUAMEDOR.TableSelectCard>();

                    resetJsonData.Players = CopyBtoA(resetJsonDatas[resetJsonDatas.Count - 1].Players);

                    foreach (var msgPlayer in tableSelectCard.Players)
                    {
                        foreach (var statePlayer in resetJsonData.Players)
                        {
                            // PosIDs is replaced as a whole, so a previous [1, 2] and a message
                            // with [3] leaves [3].
                            if (statePlayer.Account == msgPlayer.Account)
                                statePlayer.PosIDs = msgPlayer.PosIDs;
                        }
                    }
                    break;
                case "table|skillProgres": //技能修改進度 set
                    QUAMEDOR.TableSkillProgres tableSkillProgress = wrapJObject.ToObject<QUAMEDOR.TableSkillProgres>();

                    resetJsonData.Players = CopyBtoA(resetJsonDatas[resetJsonDatas.Count - 1].Players);

                    foreach (var msgPlayer in tableSkillProgress.Players)
                    {
                        foreach (var statePlayer in resetJsonData.Players)
                        {
                            if (statePlayer.Account == msgPlayer.Account)
                            {
                                // Progress and release are kept exclusive: setting one clears the
                                // other for that player.
                                statePlayer.SkillProgres = msgPlayer.SkillProgres;
                                statePlayer.SkillRelease = null;
                            }
                        }
                    }
                    break;
                case "table|skillRelease": //技能顯示
                    QUAMEDOR.TableSkillRelease tableSkillRelease = wrapJObject.ToObject<QUAMEDOR.TableSkillRelease>();

                    resetJsonData.Players = CopyBtoA(resetJsonDatas[resetJsonDatas.Count - 1].Players);

                    foreach (var msgPlayer in tableSkillRelease.Players)
                    {
                        foreach (var statePlayer in resetJsonData.Players)
                        {
                            if (statePlayer.Account == msgPlayer.Account)
                            {
                                statePlayer.SkillRelease = msgPlayer.SkillRelease;
                                statePlayer.SkillProgres = null;
                            }
                        }
                    }
                    break;
                case "table|hit": //hit set
                    QUAMEDOR.TableHit tableHit = wrapJObject.ToObject<QUAMEDOR.TableHit>();

                    resetJsonData.Players = CopyBtoA(resetJsonDatas[resetJsonDatas.Count - 1].Players);

                    foreach (var msgPlayer in tableHit.Players)
                    {
                        foreach (var statePlayer in resetJsonData.Players)
                        {
                            if (statePlayer.Account == msgPlayer.Account)
                            {
                                // Only SkillHit changes here; skill progress or release from
                                // earlier snapshots stays.
                                statePlayer.SkillHit = msgPlayer.SkillHit;
                            }
                        }
                    }
                    break;
                case "table|result":
                    break;
            }
            if (resetJsonData != null)
                resetJsonDatas.Add(resetJsonData);
        }
        // All snapshots are sent together once the loop ends; nothing is returned or kept here.
        TimeScaleEvent.Trigger(TimeScaleEventType.ResetJsonDatas, 0, resetJsonDatas);
    }

    public ResetJsonData ConvertTimePoint(string tm, long time, JObject data)
    {
        // 回傳一全空的資料，避免錯誤中斷
        ResetJsonData resetJsonData = new ResetJsonData();
        return resetJsonData;
    }
}
}
