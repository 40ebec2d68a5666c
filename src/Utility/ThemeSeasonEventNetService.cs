/*
 * Tracks theme season mission requests sent through ClientSend and matches the server's later
 * pushes to waiting callbacks. Loads are keyed by event id and claims by mission id. A load for a
 * milestone-template event takes two round trips: the mission list reply is parked until the
 * milestone info arrives, and only then do the load callbacks run. Settlement pushes collect
 * advanced challenge card missions, which an idle lobby slot later turns into a hint once every
 * challenge card event has loaded again. A room reconnect or DropCallbacks empties the pending
 * tables, so replies that arrive afterwards find no callback and are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;
using Utility.Event;
using Utility;

namespace Utility
{
    public class ThemeSeasonEventNetService : IThemeSeasonEventService, IEventListener<BaseService.BaseServiceEvent>, IEventBase
    {
        const string ADVANCE_QUEUE_KEY = "ThemeSeasonChallengeAdvance";
        /// <summary>
        /// Every caller of Load for the same event shares one entry; the first reply for that event
        /// answers all of them and removes the entry.
        /// </summary>
        readonly Dictionary<int, List<Action<ThemeSeasonEventReply>>> _loading = new Dictionary<int, List<Action<ThemeSeasonEventReply>>>();
        /// <summary>
        /// Holds one pending claim per mission id; the callback is removed once its reply or a
        /// reconnect resolves it.
        /// </summary>
        readonly Dictionary<int, Action<ThemeSeasonClaimReply>> _claiming = new Dictionary<int, Action<ThemeSeasonClaimReply>>();
        /// <summary>
        /// Holds successful mission list replies for milestone events until OnMilestoneInfo
        /// completes them.
        /// </summary>
        readonly Dictionary<int, ThemeSeasonEventReply> _milestoneWaiting = new Dictionary<int, ThemeSeasonEventReply>();
        /// <summary>
        /// Holds mission ids that advanced in settlement, with parent ids taken first and no
        /// duplicates, until a hint is shown or the list is reset.
        /// </summary>
        readonly List<int> _advancedCards = new List<int>();

        public ThemeSeasonEventNetService()
        {
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
        }

        //重連後伺服器等同結算推進自動判定，原本回傳路徑已不存在，
        // 必須清空回呼並通知呼叫端讓領取面板解除上鎖。
        public void OnEventTrigger(BaseService.BaseServiceEvent e)
        {
            if (e.Type != BaseService.BaseServiceEventType.RoomReconnect) return;
            // The values are copied and the table emptied before invoking, so a callback that
            // calls Claim again registers a fresh entry instead of being wiped.
            var claiming = _claiming.Values.ToList();
            _claiming.Clear();
            foreach (var callback in claiming)
            {
                // Each waiter gets a newly constructed reply with nothing filled in.
                ThemeSeasonNet.SafeInvoke(() => callback?.Invoke(new ThemeSeasonClaimReply()));
            }
        }

        public void Load(int eventId, Action<ThemeSeasonEventReply> callback)
        {
            if (!_loading.TryGetValue(eventId, out var list))
            {
                list = new List<Action<ThemeSeasonEventReply>>();
                _loading[eventId] = list;
            }
            // A request is sent on every call, even when one is already in flight; the callbacks
            // queue in call order.
            list.Add(callback);
            ClientSend.Inst.SeasonactivityMissionList(eventId);
        }

        //任務領取後的結算動畫另由 SC 帶入；本 callback 只表達領取請求的成功、卡住或錯誤。
        public void Claim(int eventId, int missionId, Action<ThemeSeasonClaimReply> callback)
        {
            // A second claim for a mission that is still waiting is ignored, and its callback is
            // never called.
            if (_claiming.ContainsKey(missionId)) return;
            _claiming[missionId] = callback;
            ClientSend.Inst.SeasonactivityMissionRewardget(missionId);
        }

        public void OnMissionList(JObject data)
        {
            // The request's source field carries the event id, and a reply without a numeric
            // source cannot be matched, so it is dropped.
            if (!int.TryParse(ThemeSeasonNet.SourceOf(data), out var eventId)) return;
            var reply = new ThemeSeasonEventReply { IsClubMember = Lobby.SocietiesDefine.MyClubID > 0 };
            if (ThemeSeasonNet.TryGetError(data, out var error))
            {
                reply.Error = error;
            }
            else
            {
                var conf = new List<SeasonMissionClass>();
                foreach (var entry in (data["Missions"] as JArray) ?? new JArray())
                {
                    var row = entry["Conf"];
                    // Reply field names are converted to table column form before binding, so
                    // EventMissionID binds to EVENT_MISSION_ID. Rows lacking Conf or having a
                    // non-positive id are skipped.
                    var mission = row == null ? null : ThemeSeasonNet.TableKeys(row).ToObject<SeasonMissionClass>();
                    if (mission == null || mission.EVENT_MISSION_ID <= 0) continue;
                    conf.Add(mission);
                    var amount = entry.Value<int?>("Amount") ?? 0;
                    reply.Missions[mission.EVENT_MISSION_ID] = new SeasonMissionProgress
                    {
                        Progress = amount,
                        TodayCount = entry.Value<int?>("TodayAmount") ?? 0,
                        Claimed = entry.Value<bool?>("Claimed") ?? false
                    };
                }
                SeasonMissionTable.Inst.MergeEvent(eventId, conf);
                reply.Ok = true;
            }
            // Only successful replies for events whose template is EVENT_MILESTONE take the second
            // step; errors go straight to FinishLoad.
            if (reply.Ok && SeasonEventTable.Inst.FindByID(eventId)?.TEMPLATE_TYPE == "EVENT_MILESTONE")
            {
                _milestoneWaiting[eventId] = reply;
                ClientSend.Inst.SeasonactivityMilestoneInfo(eventId);
                return;
            }
            FinishLoad(eventId, reply);
        }

        public void OnMilestoneInfo(JObject data)
        {
            // A milestone reply with no parked mission list, for example one arriving after
            // DropCallbacks, is ignored.
            if (!int.TryParse(ThemeSeasonNet.SourceOf(data), out var eventId)
                || !_milestoneWaiting.TryGetValue(eventId, out var reply)) return;
            _milestoneWaiting.Remove(eventId);
            if (ThemeSeasonNet.TryGetError(data, out var error))
            {
                reply.Ok = false;
                reply.Error = error;
            }
            else
            {
                // Club membership now comes from the reply's ClubID and replaces the value taken
                // from the local club id.
                reply.IsClubMember = (data.Value<long?>("ClubID") ?? 0) > 0;
                reply.Milestone = new ThemeMilestoneProgress
                {
                    MyPoint = data.Value<int?>("PersonalPoint") ?? 0,
                    TodayPoint = data.Value<int?>("TodayPersonalPoint") ?? 0,
                    ClubPoint = data.Value<int?>("ClubPoint") ?? 0,
                    ClubTarget = data.Value<int?>("ClubTarget") ?? 0,
                    EffectiveMembers = data.Value<int?>("ActiveMemberCount") ?? 0,
                    SourceToday = null
                };
            }
            FinishLoad(eventId, reply);
        }

        void FinishLoad(int eventId, ThemeSeasonEventReply reply)
        {
            if (!_loading.TryGetValue(eventId, out var list)) return;
            _loading.Remove(eventId);
            foreach (var callback in list)
            {
                ThemeSeasonNet.SafeInvoke(() => callback?.Invoke(reply));
            }
        }

        public void OnMissionSettlement(JObject data)
        {
            // A row with ParentMissionID 7 and MissionID 42 gives card id 7, and ParentMissionID 0
            // gives 42. A zero id or one already listed is not added.
            foreach (var row in (data["Advances"] as JArray) ?? new JArray())
            {
                var parent = row.Value<int?>("ParentMissionID") ?? 0;
                var id = parent > 0 ? parent : row.Value<int?>("MissionID") ?? 0;
                if (id > 0 && !_advancedCards.Contains(id)) _advancedCards.Add(id);
            }
        }

        //引擎入口呼叫：等大廳空檔出隊，目前仍有彈窗就排在後面等下一個空檔。
        public void TryQueueAdvanceHint()
        {
            if (_advancedCards.Count > 0) Lobby.LobbyLoginPopupQueue.RunWhenIdle(ADVANCE_QUEUE_KEY, ShowAdvanceHint);
        }

        void ShowAdvanceHint()
        {
            var season = SeasonTable.Inst.GetCurrent(SeasonTime.NowMs());
            var cards = season == null
                ? new List<SeasonEventClass>()
                : SeasonEventTable.Inst.FindBySeason(season.SEASON_ID).FindAll(row => row.TEMPLATE_TYPE == "CHALLENGE_CARD");
            // With no challenge cards in the current season nothing can be shown, so the collected
            // ids are discarded.
            if (cards.Count == 0) { _advancedCards.Clear(); return; }
            // With three card events, pending counts 3, 2, 1, 0, and only the callback that
            // reaches zero decides. The hint appears only if every reply was Ok. A failed load
            // keeps the ids for a later attempt, and if the callbacks are dropped nothing happens.
            var pending = cards.Count;
            var allLoaded = true;
            foreach (var row in cards)
            {
                Load(row.EVENT_ID, reply =>
                {
                    allLoaded &= reply != null && reply.Ok;
                    if (--pending > 0) return;
                    if (allLoaded) ShowLoadedAdvanceHint();
                } );
            }
        }

        void ShowLoadedAdvanceHint()
        {
            // Outside the lobby the ids are kept, so a later TryQueueAdvanceHint can try again.
            if (CacheData.Inst.GetNowPosition() != NowPosition.Lobby) return;
            // Only missions whose table kind is Card are passed on; the others are discarded by
            // the clear.
            var ids = _advancedCards.FindAll(id => SeasonMissionTable.Inst.GetKind(SeasonMissionTable.Inst.FindByID(id)) == SeasonMissionKind.Card);
            _advancedCards.Clear();
            CanvasThemeChallengeCard.ShowAdvanceHint(ids);
        }

        public void ResetAdvances()
        {
            _advancedCards.Clear();
        }

        public void ResetPending()
        {
            DropCallbacks();
        }

        /// <summary>
        /// Advanced card ids survive this and ResetPending; only ResetAdvances or a shown hint
        /// clears them.
        /// </summary>
        public void DropCallbacks()
        {
            _loading.Clear();
            _claiming.Clear();
            _milestoneWaiting.Clear();
        }

        public void OnMissionRewardGet(JObject data)
        {
            if (!int.TryParse(ThemeSeasonNet.SourceOf(data), out var missionId)) return;
            var reply = new ThemeSeasonClaimReply();
            if (ThemeSeasonNet.TryGetError(data, out var error))
            {
                reply.Error = error;
            }
            else
            {
                reply.Ok = true;
                // On success the award animation plays even when no claim callback is waiting for
                // this mission.
                reply.RewardText = ThemeSeasonEvents.RewardText(SeasonMissionTable.Inst.FindByID(missionId));
                // 主題季結算動畫
                SocietiesAwardPlay.Play(data["Awards"]?.ToObject<List<Lobby.SocietiesAwardInfo>>());
            }
            if (!_claiming.TryGetValue(missionId, out var callback)) return;
            _claiming.Remove(missionId);
            callback?.Invoke(reply);
        }
    }
}
