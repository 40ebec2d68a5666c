/*
 * Handles the ranked battle review reply by turning each table record into a QualifyingRecordList,
 * with one round entry per round and a self/enemy score summary. For each table it first registers
 * the round IDs with BotNickNameTool, then builds the rounds, resolving player names as it goes.
 * Typed rounds are paired with the raw JObject rounds at the same indexes so that nested skill ID
 * arrays can be read through BattleReviewScoreComment.ParseSkillIDs. The overall result comes from
 * the server's score summary for the own account when there is one; otherwise it comes from
 * counting round wins and losses. An error reply closes the waiting indicator and shows a
 * localized message box.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using SuperScrollView;
using Utility;
using Lobby;
using Utility.Localization;
using UnityEngine;
using System;
using Newtonsoft.Json.Linq;
using Cysharp.Threading.Tasks;
using System;
using Firebase.Analytics;
using AppleAuth.Enums;
using Utility.Singleton;

namespace Utility
{
//請求排位戰績評分
public class BattleReviewScoreGroupComment : IPacketHandler
{
    /// <summary>
    /// ResultType codes compared against round results and returned by the fallback: 1 is a win, 0
    /// a loss and 2 a tie.
    /// </summary>
    private const int ResultTypeWin = 1;
    private const int ResultTypeLose = 0;
    private const int ResultTypeTie = 2;

    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<BattleReviewScoreGroupInfo>(data.ToString());

        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
        {
            var groupList = BuildGroupRecordList(info.Records, data);
            // The group records go in the second argument; the first argument is null for this
            // event.
            BattleRecordEvent.Trigger(BattleRecordEventType.SetGroupRecord, null, groupList);
        }
        else
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            ErrorAsync().Forget();
        }
    }

    private static List<QualifyingRecordList> BuildGroupRecordList(List<BattleReviewScoreGroupRecord> records, JObject data)
    {
        var groupList = new List<QualifyingRecordList>();
        if (records == null)
            return groupList;

        var recordsToken = data?["Records"];
        string account = Singleton<CacheData>.Inst.SelfInfo.Account;

        for (int i = 0; i < records.Count; i++)
        {
            var rec = records[i];
            // Tables with no rounds are skipped, while i still indexes the raw Records array, so
            // the typed and raw entries stay aligned.
            if (rec.Rounds == null || rec.Rounds.Count == 0)
                continue;

            var roundsToken = recordsToken != null ? recordsToken[i]?["Rounds"] : null;
            // The entry's RoundID holds the table ID, not the ID of any single round.
            var entry = new QualifyingRecordList
            {
                RoundID    = rec.TableID,
                CreateTime = rec.ResultTime,
                SeasonID   = rec.SeasonID,
            };

            var roundIDs = new List<long>(rec.Rounds.Count);
            foreach (var groupRound in rec.Rounds)
            {
                // Null rounds are left out of the round IDs registered for this table.
                if (groupRound != null)
                    roundIDs.Add(groupRound.RoundID);
            }
            BotNickNameTool.RegisterRecordMatch(rec.TableID, roundIDs);

            int selfWins = 0;
            int selfLoses = 0;
            int decided = 0;

            for (int r = 0; r < rec.Rounds.Count; r++)
            {
                var round = rec.Rounds[r];
                var playersToken = roundsToken != null ? roundsToken[r]?["Players"] : null;
                UserRecordPlayerInfo self  = null;
                UserRecordPlayerInfo enemy = null;

                // A round with null Players still adds a round entry, with null Self and Enemy,
                // and is not counted as decided.
                if (round.Players != null)
                {
                    for (int j = 0; j < round.Players.Count; j++)
                    {
                        var p = round.Players[j];
                        var playerInfo = new UserRecordPlayerInfo
                        {
                            CharacterID          = p.CharacterID,
                            CharacterSkinID      = p.CharacterSkinID,
                            Account              = p.Account,
                            NickName             = BotNickNameTool.ResolveRecordName(round.RoundID, p.PlayerID, p.Account, p.NickName),
                            ResultType           = p.ResultType,
                            Point                = p.CharacterScore,
                            CharacterScore       = p.CharacterScore,
                            CharacterScoreBefore = p.CharacterScoreBefore,
                            SkillIDs             = BattleReviewScoreComment.ParseSkillIDs(playersToken?[j]?["SkillIDs"]),
                        };

                        // Uses the same pairing as the single-match handler: the first player with
                        // the own account is self, and the last other player is enemy.
                        if (self == null && p.Account == account)
                            self = playerInfo;
                        else
                            enemy = playerInfo;
                    }
                }

                entry.Rounds.Add(new QualifyingRoundInfo
                {
                    RoundID = round.RoundID,
                    Self    = self,
                    Enemy   = enemy,
                });

                // Only rounds where self was found count as decided. A ResultType other than 1 or
                // 0, such as a tie, counts as decided but as neither a win nor a loss.
                if (self != null)
                {
                    decided++;
                    if (self.ResultType == ResultTypeWin)
                        selfWins++;
                    else if (self.ResultType == ResultTypeLose)
                        selfLoses++;
                }
            }

            ParseScoreSummary(rec.Scores, account, out var selfScore, out var enemyScore);
            entry.SelfScore = selfScore;
            entry.EnemyScore = enemyScore;
            // The server summary takes precedence over counting. For example, 2 rounds won and 1
            // lost with no own score entry gives a win (1), but an own score entry with ResultType
            // 0 gives a loss whatever the rounds say.
            entry.OverallResultType = selfScore != null ? selfScore.ResultType : FallbackOverallResult(decided, selfWins, selfLoses);

            groupList.Add(entry);
        }

        return groupList;
    }

    /// <summary>
    /// Derives the result from round counts: no decided rounds gives a loss, more wins than losses
    /// gives a win, fewer gives a loss, and equal gives a tie; for example, 1 win, 1 loss and 1 tie
    /// returns 2.
    /// </summary>
    private static int FallbackOverallResult(int decided, int selfWins, int selfLoses)
    {
        if (decided == 0)
            return ResultTypeLose;
        if (selfWins > selfLoses)
            return ResultTypeWin;
        if (selfWins < selfLoses)
            return ResultTypeLose;
        return ResultTypeTie;
    }

    /// <summary>
    /// Takes the first score whose Account matches as self and the first non-matching score as
    /// enemy; later entries of either kind are ignored. A null list leaves both outputs null, and
    /// only AfterScore, AddScore and ResultType are copied into a summary.
    /// </summary>
    private static void ParseScoreSummary(List<BattleReviewGroupScore> scores, string selfAccount, out QualifyingScoreSummary self, out QualifyingScoreSummary enemy)
    {
        self = null;
        enemy = null;
        if (scores == null)
            return;

        for (int i = 0; i < scores.Count; i++)
        {
            var score = scores[i];
            var summary = new QualifyingScoreSummary
            {
                AfterScore = score.AfterScore,
                AddScore   = score.AddScore,
                ResultType = score.ResultType,
            };

            if (score.Account == selfAccount)
            {
                if (self == null)
                    self = summary;
            }
            else if (enemy == null)
            {
                enemy = summary;
            }
        }
    }

    async private UniTaskVoid ErrorAsync()
    {
        var  localizedString      =  MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("684");
        var canvasMessageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
        await canvasMessageBox.ShowOKWindowResult("",localizedString);
    }
}

[Serializable]
public class BattleReviewScoreGroupInfo
{
    public int e;
    public List<BattleReviewScoreGroupRecord> Records;
    public string ErrString = "";
}

[Serializable]
public class BattleReviewScoreGroupRecord
{
    /// <summary>
    /// TableID becomes the entry's RoundID and is also the key passed to RegisterRecordMatch.
    /// </summary>
    public int TableID;
    public int SeasonID;
    public long StartTime;
    public long ResultTime;
    public List<BattleReviewGroupRound> Rounds;
    /// <summary>
    /// Per-account totals for the whole table, read by ParseScoreSummary.
    /// </summary>
    public List<BattleReviewGroupScore> Scores;
}

[Serializable]
public class BattleReviewGroupRound
{
    public int RoundID;
    public long StartTime;
    public long ResultTime;
    public List<BattleReviewGroupPlayer> Players;
}

[Serializable]
public class BattleReviewGroupScore
{
    public int PlayerID;
    public string Account;
    public int ResultType;
    public int BeforeScore;
    public int AfterScore;
    public int AddScore;
}

[Serializable]
public class BattleReviewGroupPlayer
{
    public int PlayerID;
    public string Account;
    public string NickName;
    public int CharacterID;
    public int CharacterSkinID;
    public int CharacterScore;
    public int CharacterScoreBefore;
    public int ResultType;
}
}
