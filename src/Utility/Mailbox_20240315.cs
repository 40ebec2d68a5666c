/*
 * Holds two packet handlers for battle review replies. The first turns a list of scored matches
 * into UserRecordList entries for the record screen. The second takes the first record's
 * compressed payload, decompresses it asynchronously and passes the text on as a replay detail.
 * Skill ID lists are nested arrays that are not in the typed reply classes, so they are read from
 * the raw JObject at the same indexes as the typed lists. On an error reply, both handlers close
 * the waiting indicator and show the same localized message box.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using UnityEngine;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using System;

namespace Utility
{
//請求個人戰績評分
public class BattleReviewScoreComment : IPacketHandler
{
    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<BattleReviewScoreInfo>(data.ToString());

        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
        {
            var recordList = BuildRecordList(info.Records, data);
            BattleRecordEvent.Trigger(BattleRecordEventType.SetRecord, recordList);
        }
        else
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            ErrorAsync().Forget();
        }
    }

    /// <summary>
    /// Builds one entry per record that has at least one player. Each entry keeps at most two
    /// players: the first one whose Account equals the signed-in account as self, and the last
    /// other player as enemy. Records with null or empty Players are skipped, but the raw token is
    /// still read with the input index i.
    /// </summary>
    private static List<UserRecordList> BuildRecordList(List<BattleReviewScoreRecord> records, JObject data)
    {
        var recordList = new List<UserRecordList>();
        if (records == null)
            return recordList;

        String account = Singleton<CacheData>.Inst.SelfInfo.Account;

        for (int i = 0; i < records.Count; i++)
        {
            var rec = records[i];
            if (rec.Players == null || rec.Players.Count == 0)
                continue;

            // IsThreeVsThree is judged from the raw player count before the list is cut to two, so
            // 6 players gives true and 2 gives false.
            var entry = new UserRecordList
            {
                RoundID    = rec.RoundID,
                CreateTime = rec.ResultTime,
                Players    = new List<UserRecordPlayerInfo>(rec.Players.Count),
                IsThreeVsThree = rec.Players.Count > 2,
            };

            // The raw Records array is indexed by the same i as the typed list, so the skill IDs
            // for records[i].Players[j] come from Records[i].Players[j] in the JSON. A missing
            // level yields null through the null-conditional steps, and ParseSkillIDs then returns
            // an empty list.
            var recGood = data?["Records"];
            var pGood =(recGood != null ? recGood[i]?["Players"] : null);
            UserRecordPlayerInfo self  = null;
            UserRecordPlayerInfo enemy = null;

            for (int j = 0; j < rec.Players.Count; j++)
            {
                var p = rec.Players[j];
                var playerInfo = new UserRecordPlayerInfo
                {
                    CharacterID      = p.CharacterID,
                    CharacterSkinID      = p.CharacterSkinID,
                    Account      = p.Account,
                    NickName     = BotNickNameTool.ResolveRecordName(rec.RoundID, p.PlayerID, p.Account, p.NickName),
                    ResultType    = p.ResultType,
                    Point     = p.CharacterScore,
                    CharacterScore     = p.CharacterScore,
                    CharacterScoreBefore = p.CharacterScoreBefore,
                    SkillIDs     = ParseSkillIDs(pGood?[j]?["SkillIDs"]),
                };

                // Only the first player with a matching account becomes self. Every later player,
                // including a second entry with the own account, overwrites enemy.
                if (self == null && p.Account == account)
                    self = playerInfo;
                else
                    enemy = playerInfo;
            }

            // Self is added before enemy, so Players[0] is the local player whenever one was
            // found.
            if (self != null)
                entry.Players.Add(self);
            if (enemy != null)
                entry.Players.Add(enemy);

            recordList.Add(entry);
        }

        return recordList;
    }

    /// <summary>
    /// Turns a JSON array of arrays into a list of int lists. A non-array token gives an empty
    /// result, and a non-array element gives an empty row so that row positions still match the
    /// source; for example, [[1,2],3,[4]] yields [[1,2],[],[4]].
    /// </summary>
    internal static List<List<int>> ParseSkillIDs(JToken token)
    {
        var result = new List<List<int>>();
        if (token is JArray outer)
        {
            foreach (JToken skillIDsToken in outer)
            {
                var row = new List<int>();
                if (skillIDsToken is JArray arr)
                {
                    foreach (JToken item in arr)
                    {
                        row.Add(item.Value<int>());
                    }
                }
                result.Add(row);
            }
        }
        return result;
    }

    /// <summary>
    /// Callers use Forget, so the message box is awaited only inside this method and the packet
    /// handler returns at once.
    /// </summary>
    async private UniTaskVoid ErrorAsync()
    {
        var  localizedString      =  MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("684");
        var canvasMessageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
        await canvasMessageBox.ShowOKWindowResult("",localizedString);
    }
}

//請求戰鬥回顧詳細
public class BattleReviewDetailComment : IPacketHandler
{
    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<BattleReviewDetailInfo>(data.ToString());

        // Only the first record is used, and a reply with a null or empty record list takes the
        // error path.
        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString) && info.Records != null && info.Records.Count > 0)
        {
            var rec = info.Records[0];
            DecompressAndPlayAsync(rec.RoundID, rec.Zip).Forget();
        }
        else
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            ErrorAsync().Forget();
        }
    }

    /// <summary>
    /// The waiting indicator is closed in finally, so it closes whether decompression succeeds or
    /// throws. A thrown exception is logged and leaves json empty, which then takes the error path
    /// below.
    /// </summary>
    async private UniTaskVoid DecompressAndPlayAsync(int roundID, string zip)
    {
        var json = string.Empty;
        try
        {
            json = await Singleton<Gzip>.Inst.DecompressUrlStringAsync(zip);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
        finally
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
        }

        // An empty decompression result is handled the same way as an exception.
        if (string.IsNullOrEmpty(json))
        {
            ErrorAsync().Forget();
            return;
        }

        BattleRecordEvent.Trigger(
            BattleRecordEventType.SetRecordDetail,
            recordDetailRoundID: roundID,
            recordDetailZip: json);
    }

    async private UniTaskVoid ErrorAsync()
    {
        var  localizedString      =  MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("684");
        var canvasMessageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
        await canvasMessageBox.ShowOKWindowResult("",localizedString);
    }
}

[Serializable]
public class BattleReviewScoreInfo
{
    public int e;
    public List<BattleReviewScoreRecord> Records;
    public string ErrString = "";
}

[Serializable]
public class BattleReviewScoreRecord
{
    public int RoundID;
    public long StartTime;
    public long ResultTime;
    public List<BattleReviewScorePlayer> Players;
}

[Serializable]
public class BattleReviewScorePlayer
{
    public int PlayerID;
    public string Account;
    public string NickName;
    public int CharacterID;
    public int CharacterSkinID;
    /// <summary>
    /// CharacterScore is copied into both Point and CharacterScore of the display entry.
    /// </summary>
    public int CharacterScore;
    public int CharacterScoreBefore;
    public int ResultType;
}

//戰鬥回顧詳細回應
[Serializable]
public class BattleReviewDetailInfo
{
    public int e;
    public List<int> RoundIDs;
    public List<BattleReviewDetailRecord> Records;
    public string ErrString = "";
}

[Serializable]
public class BattleReviewDetailRecord
{
    public int RoundID;
    public string Zip;
}
}
