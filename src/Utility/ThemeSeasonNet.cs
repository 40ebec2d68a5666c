/*
 * Acts as the static hub for theme season networking. It holds the single service instances,
 * consumes the season activity info push and supplies the JSON helpers the services share. OnInfo
 * applies the reply and then releases every RefreshClaimable callback, whether or not the reply
 * carried an error. Each successful reply refreshes the three claimable id sets. Only a
 * non-red-dot reply with seasons rewrites the season, event, mini game and milestone tables,
 * installs the net services, which makes IsActive true, and sends follow-up requests. Rows are
 * renamed to table column form and wrapped as {"Setting": row} before each table's SaveData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;
using Utility.Localization;
using Utility;

namespace Utility
{
    public static partial class ThemeSeasonNet
    {
        public const string SourceLobbyEnter = "LobbyEnter";
        public const string SourcePass = "ThemeSeasonPass";
        public const string SourceShop = "ThemeSeasonShop";
        public const string SourceRedDot = "ThemeSeasonRedDot";
        const string KeyHomeNameOverride = "HOME_NAME_OVERRIDE";

        /// <summary>
        /// Holds ids whose claimable flag was true in the latest successful info reply; the int
        /// lookups below widen to long.
        /// </summary>
        static readonly HashSet<long> SeasonClaimable = new HashSet<long>();
        static readonly HashSet<long> EventClaimable = new HashSet<long>();
        static readonly HashSet<long> PassTicketClaimable = new HashSet<long>();
        /// <summary>
        /// Holds callbacks waiting for the next info reply of any source, not only the red-dot one.
        /// </summary>
        static readonly List<Action> ClaimableLoading = new List<Action>();

        /// <summary>
        /// Created once with the class; the event service subscribes to base service events in its
        /// constructor.
        /// </summary>
        public static readonly ThemeSeasonEventNetService EventService = new ThemeSeasonEventNetService();
        public static readonly ThemeSeasonPlatformNetService PlatformService = new ThemeSeasonPlatformNetService();
        public static readonly ThemeSeasonShopNetService ShopService = new ThemeSeasonShopNetService();
        public static readonly ThemeMiniGameNetService MiniGameService = new ThemeMiniGameNetService();

        static readonly Dictionary<string, string> GoFieldOverrides = new Dictionary<string, string>
        {
            { "MiniGameLevelID", "MINIGAME_LEVEL_ID" },
            { "Remark", "備註" }
        };

        //目前是否為活躍中主題季
        public static bool IsActive => ThemeSeasonEvents.Service == EventService;

        //進大廳索取季活動狀態與首頁故事故事已讀清單。response 沿用 SeasonactivityInfo
        // 與 SeasonactivityStoryList 行為，兩個 response 推進來時自行消化。
        public static void RequestOnLobbyEnter()
        {
            ClientSend.Inst.SeasonactivityInfo(SourceLobbyEnter);
            ClientSend.Inst.SeasonactivityStoryList();
        }

        //戰令入口寫須紅點需要重新拿主題季可領與券庫領取狀態。
        public static void RefreshClaimable(Action callback)
        {
            // Each call adds a callback and sends its own request, and the first info reply
            // releases all of them.
            ClaimableLoading.Add(callback);
            ClientSend.Inst.SeasonactivityInfo(SourceRedDot);
        }

        public static bool IsSeasonClaimable(int seasonId)
        {
            return SeasonClaimable.Contains(seasonId);
        }

        public static bool IsEventClaimable(int eventId)
        {
            return EventClaimable.Contains(eventId);
        }

        public static bool IsPassTicketClaimable(int passTicketId)
        {
            return PassTicketClaimable.Contains(passTicketId);
        }

        //第三方回調與 prefab 內原有事件並行，離場或付款後的舊回調不能把自己的例外冒回原流程。
        public static void SafeInvoke(Action callback)
        {
            try
            {
                callback?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        public static void ResetClaimable()
        {
            SeasonClaimable.Clear();
            EventClaimable.Clear();
            PassTicketClaimable.Clear();
            ClaimableLoading.Clear();
        }

        public static void DropPageCallbacks()
        {
            ClaimableLoading.Clear();
            EventService.DropCallbacks();
            PlatformService.DropCallbacks();
            ShopService.DropCallbacks();
        }

        public static void OnInfo(JObject data)
        {
            ApplyInfo(data);
            // The list is copied and cleared before invoking, so a callback that calls
            // RefreshClaimable waits for the next reply instead of this one.
            var callbacks = ClaimableLoading.ToList();
            ClaimableLoading.Clear();
            foreach (var callback in callbacks)
            {
                SafeInvoke(callback);
            }
        }

        static void ApplyInfo(JObject data)
        {
            // A failed reply leaves both the claimable sets and the tables untouched.
            if (TryGetError(data, out _)) return;
            if (QA_ThemeSeasonDemoTable.IsInjected) return;
            ReadClaimable(data["SeasonClaimable"], SeasonClaimable);
            ReadClaimable(data["EventClaimable"], EventClaimable);
            ReadClaimable(data["PassTicketClaimable"], PassTicketClaimable);
            // Red-dot refreshes update only claimable state and skip table saves and follow-up
            // requests.
            if (SourceOf(data) == SourceRedDot) return;
            var seasons = TableRows(data["Seasons"]);
            // Without seasons only the server clock is synced, and the services are not installed,
            // so IsActive keeps its previous value.
            if (seasons.Count == 0)
            {
                SeasonTime.SyncPlayerNow(data.Value<long?>("Now") ?? 0);
                return;
            }
            // Captured before the clock sync so the coin target can be compared across it.
            var hadPlayerNow = SeasonTime.HasPlayerNow;
            var coinBefore = SeasonTable.Inst.GetCurrentSeasonCoinTargetID(SeasonTime.NowMs());
            SeasonTime.SyncPlayerNow(data.Value<long?>("Now") ?? 0);
            var events = TableRows(data["Events"]);
            foreach (var row in events)
            {
                var nameOverride = row[KeyHomeNameOverride];
                // An integer 0 in HOME_NAME_OVERRIDE becomes an empty string; other values are
                // kept as sent.
                if (nameOverride != null && nameOverride.Type == JTokenType.Integer
                    && row.Value<long>(KeyHomeNameOverride) == 0)
                {
                    row[KeyHomeNameOverride] = string.Empty;
                }
            }
            // Seasons and events are saved even when events is empty, while the mini game and
            // milestone lists are saved only when they have rows.
            SeasonTable.Inst.SaveData(Wrap(seasons).ToString());
            SeasonEventTable.Inst.SaveData(Wrap(events).ToString());
            SaveRows(data["MiniGameLevels"], MiniGameLevelTable.Inst.SaveData);
            SaveRows(data["EventMilestones"], EventMilestoneTable.Inst.SaveData);
            ThemeSeasonEvents.Service = EventService;
            ThemeSeasonPlatform.Service = PlatformService;
            ThemeSeasonShop.Service = ShopService;
            ThemeMiniGameFrame.Service = MiniGameService;
            MiniGameService.RequestList();
            RequestSeasonCoinIfChanged(coinBefore, !hadPlayerNow);
            // Lobby-entry replies also queue the login bonus popup and the advance hint and
            // request the team vs data.
            if (data.Value<string>("s") == SourceLobbyEnter)
            {
                ThemeSeasonLoginBonusPopup.TryQueue();
                EventService.TryQueueAdvanceHint();
                TeamVsCache.RequestCurrent();
            }
        }

        static void ReadClaimable(JToken token, HashSet<long> ids)
        {
            // The set is cleared first, so a missing or non-object token empties it. For {"101":
            // true, "102": false, "x": true} only 101 is kept.
            ids.Clear();
            if (!(token is JObject obj)) return;
            foreach (var prop in obj.Properties())
            {
                if (prop.Value.Type == JTokenType.Boolean && prop.Value.Value<bool>()
                    && long.TryParse(prop.Name, out var id)) ids.Add(id);
            }
        }

        static void RequestSeasonCoinIfChanged(string coinBefore, bool isFirstSync)
        {
            var id = SeasonTable.Inst.GetCurrentSeasonCoinTargetID(SeasonTime.NowMs());
            // The first sync requests whenever a coin target exists; later syncs request only when
            // the target id has changed.
            if (string.IsNullOrEmpty(id) || !isFirstSync && id == coinBefore) return;
            RequestSeasonCoin();
        }

        public static void RequestSeasonCoin()
        {
            var id = SeasonTable.Inst.GetCurrentSeasonCoinTargetID(SeasonTime.NowMs());
            if (string.IsNullOrEmpty(id)) return;
            ClientSend.Inst.SelfPrizeType(new List<PrizesTypeItemInput>
            {
                new PrizesTypeItemInput { PrizeType = "ActivityCoin", TargetID = id }
            }, SourceShop);
        }

        public static void OpenSeasonPass(int passTicketId)
        {
            Lobby.PassTicketInfoListComment.ViewPassTicketID = passTicketId;
            // The three panels are cloned one after another, each inside the previous one's
            // completion, and pass info is requested only after the last.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneBattlePass(() =>
            {
                LobbyCreate.Inst.ClonePassInstructions(() =>
                {
                    LobbyCreate.Inst.CloneAdvancedRewardsManage(() =>
                    {
                        ClientSend.Inst.PassticketInfo("");
                    });
                });
            });
        }

        public static string SourceOf(JObject data)
        {
            return data.Value<string>("s") ?? string.Empty;
        }

        //SC 失敗時一律告警；錯誤碼「能對應多語字串」才提供給呼叫端顯示，找不到就不要回傳數字。
        public static bool TryGetError(JObject data, out string error)
        {
            // Returns true for any nonzero e or non-empty ErrString. error is set only when the
            // code has a localized string that differs from the code itself, so e 0 with ErrString
            // set yields true and a null error.
            error = null;
            var code = data.Value<int?>("e") ?? 0;
            var extra = data.Value<string>("ErrString");
            if (code == 0 && string.IsNullOrEmpty(extra)) return false;
            Debug.LogWarning($"[ThemeSeasonNet] {data.Value<string>("t")}|{data.Value<string>("m")} s:{SourceOf(data)} e:{code} ErrString:{extra}");
            if (code != 0)
            {
                var localized = LocalizationMGR.Inst.GetLocalizedString(code.ToString());
                if (!string.IsNullOrEmpty(localized) && localized != code.ToString()) error = localized;
            }
            return true;
        }

        static void SaveRows(JToken rows, Action<string> save)
        {
            var array = TableRows(rows);
            if (array.Count > 0) save(Wrap(array).ToString());
        }

        static JArray TableRows(JToken rows)
        {
            var array = new JArray();
            // A non-array token yields an empty array rather than null.
            if (!(rows is JArray source)) return array;
            foreach (var row in source) array.Add(TableKeys(row));
            return array;
        }

        public static JToken TableKeys(JToken row)
        {
            // Non-object rows pass through unchanged; object values are deep-cloned into the new
            // object.
            if (!(row is JObject obj)) return row;
            var result = new JObject();
            foreach (var property in obj.Properties())
            {
                result[TableKey(property.Name)] = property.Value.DeepClone();
            }
            return result;
        }

        /// <summary>
        /// A reply's field name in the tables' column form: "EventMissionID" gives
        /// "EVENT_MISSION_ID"; a name already in that form stays as it is.
        /// </summary>
        static string TableKey(string name)
        {
            var key = new System.Text.StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                // An underscore goes before an uppercase letter that follows a lowercase letter or
                // digit, or that starts a word after a run of capitals, and never after an
                // existing underscore. HTMLParser becomes HTML_PARSER, and Level2Id becomes
                // LEVEL2_ID.
                if (i > 0 && char.IsUpper(c) && name[i - 1] != '_' &&
                    (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]) ||
                     (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                    key.Append('_');
                key.Append(char.ToUpperInvariant(c));
            }
            return key.ToString();
        }

        static JArray Wrap(JArray rows)
        {
            var array = new JArray();
            if (rows == null) return array;
            foreach (var row in rows) array.Add(new JObject { ["Setting"] = row });
            return array;
        }
    }
}
