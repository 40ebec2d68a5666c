// Part of the game-server stand-in: battle records. Every packet a normal match's table sends is kept with its time;
// when the table's result goes out, the battle becomes a record of the account (its players from table|init and
// table|result, and the packets as the replay reads them: gzip + URL-safe Base64 of [{Timestamp, S2CMsg:{Send}}]);
// a ranked match's table|finish files its group record (its rounds are the records of its TableID).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public partial class GameSocket
    {
        /// <summary>How many records an account keeps (the record screen shows at most 30).</summary>
        private const int KeptRecords = 30;

        private BattleTable _loggedTable;
        private JsonArray _tableLog = new JsonArray();

        /// <summary>Called for every packet sent: a normal match's table packets are logged, its result files the record.</summary>
        private void KeepTablePacket(JsonObject packet)
        {
            lock (_state) KeepTablePacketLocked(packet);
        }

        private void KeepTablePacketLocked(JsonObject packet)
        {
            if (_table == null || _story != null || (string)packet["t"] is not ("table" or "user")) return;
            if (_loggedTable != _table)
            {
                _loggedTable = _table;
                _tableLog = new JsonArray();
            }
            _tableLog.Add(new JsonObject
            {
                ["Timestamp"] = Program.NowMs(),
                ["S2CMsg"] = new JsonObject { ["Send"] = packet.DeepClone() },
            });
            if ((string)packet["m"] == "finish" && (int?)packet["MatchType"] == MatchTypeRanked) KeepGroupRecord(packet);
            if ((string)packet["m"] != "result") return;
            JsonArray init = _tableLog.Select(x => x["S2CMsg"]["Send"]).FirstOrDefault(x => (string)x["m"] == "init")?["Players"] as JsonArray;
            var players = (packet["Players"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(p =>
            {
                JsonNode initPlayer = init?.FirstOrDefault(x => (string)x["Account"] == (string)p["Account"]);
                return new Account.RecordPlayer
                {
                    PlayerID = (int?)initPlayer?["PlayerID"] ?? 0, Account = (string)p["Account"], NickName = (string)p["NickName"],
                    CharacterID = (int?)p["CharacterID"] ?? 0, CharacterSkinID = (int?)initPlayer?["CharacterSkinID"] ?? 0,
                    CharacterScoreBefore = (int?)p["BeforeScore"] ?? 0, CharacterScore = (int?)p["AfterScore"] ?? 0,
                    ResultType = (int?)p["ResultType"] ?? 0, SkillIDs = initPlayer?["SkillIDs"]?.ToJsonString() ?? "[]",
                };
            }).ToList();
            _account.BattleRecords.Insert(0, new Account.BattleRecord
            {
                RoundID = _table.RoundID, TableID = _ranked?.Table == _table && _ranked.MatchType == MatchTypeRanked ? _ranked.TableID : 0,
                StartTime = (long?)_tableLog[0]["Timestamp"] ?? 0, ResultTime = Program.NowMs(), Players = players,
                Zip = SpecData.Compress(_tableLog.ToJsonString(Program.Json)).Replace('+', '-').Replace('/', '_').TrimEnd('='),
            });
            if (_account.BattleRecords.Count > KeptRecords) _account.BattleRecords.RemoveRange(KeptRecords, _account.BattleRecords.Count - KeptRecords);
            _state.Save();
        }

        /// <summary>A ranked match's table|finish files it as a group record of its rounds, with each side's score move.</summary>
        private void KeepGroupRecord(JsonObject finish)
        {
            var scores = (finish["Players"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(p => new JsonObject
            {
                ["PlayerID"] = _account.BattleRecords.SelectMany(b => b.Players).FirstOrDefault(x => x.Account == (string)p["Account"])?.PlayerID ?? 0,
                ["Account"] = (string)p["Account"], ["ResultType"] = (int?)p["ResultType"] ?? 0, ["BeforeScore"] = (int?)p["BeforeScore"] ?? 0,
                ["AfterScore"] = (int?)p["AfterScore"] ?? 0, ["AddScore"] = ((int?)p["AfterScore"] ?? 0) - ((int?)p["BeforeScore"] ?? 0),
            });
            _account.GroupRecords.Insert(0, new Account.GroupRecord
            {
                TableID = (long?)finish["TableID"] ?? 0, SeasonID = (int?)finish["SeasonID"] ?? 0, ResultTime = Program.NowMs(),
                Scores = new JsonArray(scores.ToArray<JsonNode>()).ToJsonString(),
            });
            if (_account.GroupRecords.Count > KeptRecords) _account.GroupRecords.RemoveRange(KeptRecords, _account.GroupRecords.Count - KeptRecords);
            _state.Save();
        }

        private static JsonObject RecordEntry(Account.BattleRecord b) => new JsonObject
        {
            ["RoundID"] = b.RoundID, ["StartTime"] = b.StartTime, ["ResultTime"] = b.ResultTime,
            ["Players"] = new JsonArray(b.Players.Select(p => (JsonNode)new JsonObject
            {
                ["PlayerID"] = p.PlayerID, ["Account"] = p.Account, ["NickName"] = p.NickName, ["CharacterID"] = p.CharacterID,
                ["CharacterSkinID"] = p.CharacterSkinID, ["CharacterScore"] = p.CharacterScore,
                ["CharacterScoreBefore"] = p.CharacterScoreBefore, ["ResultType"] = p.ResultType, ["SkillIDs"] = JsonNode.Parse(p.SkillIDs),
            }).ToArray()),
        };

        /// <summary>battlereview|score: the account's records, newest first.</summary>
        private void BattleReviewScore(JsonObject r) => r["Records"] = new JsonArray(_account.BattleRecords.Select(b => (JsonNode)RecordEntry(b)).ToArray());

        /// <summary>battlereview|scoregroup: the account's ranked matches, newest first, each with its kept rounds in order
        /// and both sides' score moves.</summary>
        private void BattleReviewScoreGroup(JsonObject r) => r["Records"] = new JsonArray(_account.GroupRecords.Select(g =>
        {
            var rounds = _account.BattleRecords.Where(b => b.TableID == g.TableID).Reverse().ToList();
            return (JsonNode)new JsonObject
            {
                ["TableID"] = g.TableID, ["SeasonID"] = g.SeasonID, ["StartTime"] = rounds.FirstOrDefault()?.StartTime ?? g.ResultTime,
                ["ResultTime"] = g.ResultTime, ["Rounds"] = new JsonArray(rounds.Select(b => (JsonNode)RecordEntry(b)).ToArray()),
                ["Scores"] = JsonNode.Parse(g.Scores),
            };
        }).ToArray());

        /// <summary>battlereview|detail {RoundIDs}: each asked record of the account with its packets; an unknown round is refused.</summary>
        private void BattleReviewDetail(JsonObject q, JsonObject r)
        {
            var asked = IntsOf(q, "RoundIDs").Where(x => x != null).Select(x => (long)x).ToList();
            var found = _account.BattleRecords.Where(b => asked.Contains(b.RoundID)).ToList();
            if (asked.Count == 0 || found.Count < asked.Count)
            {
                Fail(r, "record not found");
                return;
            }
            r["Records"] = new JsonArray(found.Select(b => (JsonNode)new JsonObject { ["RoundID"] = b.RoundID, ["Zip"] = b.Zip }).ToArray());
        }
    }
}
