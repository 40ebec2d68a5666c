/*
 * Keeps the player's read story keys and answers season pass requests from the shared pass ticket
 * reply. A story read is recorded locally at once, and it is sent to the server only the first
 * time the key is seen. A successful story list reply replaces the whole set. Pass loads queue
 * with their season id, and the next pass info reply answers all of them, each built for its own
 * season.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;
using Lobby;

namespace Utility
{
    public class ThemeSeasonPlatformNetService : IThemeSeasonPlatformService
    {
        readonly HashSet<string> _readStories = new HashSet<string>();
        readonly List<KeyValuePair<int, Action<ThemeSeasonPassInfo>>> _passLoading = new List<KeyValuePair<int, Action<ThemeSeasonPassInfo>>>();

        public bool IsStoryRead(string storyKey)
        {
            return !string.IsNullOrEmpty(storyKey) && _readStories.Contains(storyKey);
        }

        public void MarkStoryRead(string storyKey, Action callback)
        {
            // HashSet.Add returns false for a key already read, so repeats send nothing. The
            // callback runs either way, without waiting for the server.
            if (!string.IsNullOrEmpty(storyKey) && _readStories.Add(storyKey))
            {
                ClientSend.Inst.SeasonactivityStoryRead(storyKey);
            }
            callback?.Invoke();
        }

        public void LoadPass(int seasonId, Action<ThemeSeasonPassInfo> callback)
        {
            _passLoading.Add(new KeyValuePair<int, Action<ThemeSeasonPassInfo>>(seasonId, callback));
            ClientSend.Inst.PassticketInfo(ThemeSeasonNet.SourcePass);
        }

        public void ResetPending()
        {
            DropCallbacks();
            _readStories.Clear();
        }

        public void DropCallbacks()
        {
            _passLoading.Clear();
        }

        public void OnStoryList(JObject data)
        {
            if (ThemeSeasonNet.TryGetError(data, out _)) return;
            _readStories.Clear();
            foreach (var row in (data["Stories"] as JArray) ?? new JArray())
            {
                var key = row.Value<string>("StoryKey");
                // Only entries with a positive ReadAt count as read.
                if (!string.IsNullOrEmpty(key) && (row.Value<long?>("ReadAt") ?? 0) > 0)
                    _readStories.Add(key);
            }
        }
        public void OnStoryRead(JObject data)
        {
            ThemeSeasonNet.TryGetError(data, out _);
        }

        public void OnPassInfo(PassTicketInfo info)
        {
            // The list is copied and cleared before invoking, so a callback that calls LoadPass
            // waits for the next reply.
            var callbacks = new List<KeyValuePair<int, Action<ThemeSeasonPassInfo>>>(_passLoading);
            _passLoading.Clear();
            var ok = info.e == 0 && string.IsNullOrEmpty(info.ErrString);
            foreach (var item in callbacks)
            {
                // On error every waiter gets an empty ThemeSeasonPassInfo instead of a built one.
                ThemeSeasonNet.SafeInvoke(() => item.Value?.Invoke(ok ? BuildPass(item.Key, info) : new ThemeSeasonPassInfo()));
            }
        }

        static ThemeSeasonPassInfo BuildPass(int seasonId, PassTicketInfo info)
        {
            var pass = new ThemeSeasonPassInfo();
            var passTicketId = SeasonTable.Inst.FindByID(seasonId)?.PASS_TICKET_ID ?? 0;
            var ticket = info.PassTickets?.Find(item => item.PassTicketID == passTicketId);
            var conf = PassTicketsTable.Inst.FindDataByID(passTicketId);
            // A season without a pass ticket, a ticket missing from the reply, or a config without
            // levels returns the empty pass.
            if (ticket == null || conf?.LEVELS == null || conf.LEVELS.Count == 0) return pass;
            pass.MaxLevel = conf.MaxValidLevel;
            // Level is capped at MaxValidLevel when that is positive. CurrentLevel 55 with
            // MaxValidLevel 50 gives 50, and ExpPerLevel then comes from the level-50 row's
            // NEXT_LV_EXP, or 0 if no row matches.
            pass.Level = pass.MaxLevel > 0 ? Math.Min(ticket.CurrentLevel, pass.MaxLevel) : ticket.CurrentLevel;
            pass.Exp = ticket.CurrentExp;
            pass.ExpPerLevel = conf.LEVELS.FirstOrDefault(level => level.LEVEL == pass.Level)?.NEXT_LV_EXP ?? 0;
            return pass;
        }
    }
}
