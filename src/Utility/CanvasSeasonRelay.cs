/*
 * Shows the relay season event page. A static Open call resolves which event to show, plays that
 * event's story if it is the first visit, and then opens the page. While the page is shown it
 * listens to RelayCache and asks the server for relay info when shown and when the day changes.
 * Any cache change for its event reloads the page. Render turns one RelayProgress into headers,
 * lit stamp images, runner slots for today's characters, and the lap missions. With
 * RelayFakeServer enabled, server requests are skipped and dev buttons drive the cache locally.
 */
using System;
using System.Collections.Generic;
using Utility.Localization;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility {
    public class CanvasSeasonRelay : ThemeSeasonPageBase {
        public const string ADDRESS = "Cav_SeasonRelay.prefab";
        /// <summary>
        /// Child names looked up in the spawned rows. Stamp and runner slots are found by appending
        /// an index, e.g. img_Stamp0 to img_Stamp3.
        /// </summary>
        private const string NODE_STAMPS = "item_Stamps";
        private const string NODE_STAMP = "img_Stamp";
        private const string NODE_RUNNERS = "item_Runners";
        private const string NODE_RUNNER = "img_Runner";
        private const string NODE_RUNNER_ICON = "img_Icon";
        private const string NODE_RUNNER_NAME = "txt_Name";
        private const string NODE_RUNNER_MARK = "txt_Mark";
        private const string TEXT_GAP = "　";
        private const int RULE_FONT_SIZE = 30;
        /// <summary>
        /// Stamp tints: lit for batons already counted in the current lap, faint for the rest.
        /// Runner tints: faint for an empty slot, gray for a character who checked in today.
        /// </summary>
        private static readonly Color StampOn = new Color(0.95f, 0.55f, 0.2f, 1.0f);
        private static readonly Color StampOff = new Color(1.0f, 1.0f, 1.0f, 0.15f);
        private static readonly Color RunnerEmpty = new Color(1.0f, 1.0f, 1.0f, 0.1f);
        private static readonly Color RunnerRanToday = new Color(0.5f, 0.5f, 0.5f, 1.0f);

        private GameObject _stampsTemplate;
        private GameObject _runnersTemplate;
        /// <summary>
        /// Guards SubscribeCache so the OnChanged handler is added or removed at most once, however
        /// often show and destroy run.
        /// </summary>
        private bool _subscribedCache;
        /// <summary>
        /// Bumped on each Render. Icon loads started by an older Render compare against it and drop
        /// their sprite.
        /// </summary>
        private int _renderVersion;

        /// <summary>
        /// Returns the current season's relay event. With no such event it returns the fake ID if
        /// RelayFakeServer is enabled, else 0, which Open treats as nothing to show.
        /// </summary>
        public static int ResolveEventID() {
            var current = RelayDefine.FindCurrentEvent();
            if (current != null) return current.EVENT_ID;
            return RelayFakeServer.Enabled ? RelayFakeServer.FakeEventID : 0;
        }

        public static void Open(Action onClose = null) {
            int eventID = ResolveEventID();
            // With no event the page never opens, but onClose still runs at once so the caller's
            // close flow continues.
            if (eventID <= 0) {
                Debug.LogWarning("[Relay] 當季沒有 RELAY 活動，不開頁");
                if (onClose != null) onClose();
                return;
            }
            Open(eventID, onClose);
        }

        public static void Open(int eventID, Action onClose = null) {
            // The story key is null when the event ID is not in the table. The page opens only
            // inside the callback, after the story step.
            ThemeSeasonPlatform.PlayStoryIfFirst(Singleton<SeasonEventTable>.Inst.FindByID(eventID)?.STORY_KEY, delegate {
                OpenPage<CanvasSeasonRelay>(ADDRESS, eventID, onClose);
                return;
            });
        }

        protected override void InitializeUI() {
            base.InitializeUI();
            _stampsTemplate = Select(NODE_STAMPS);
            _runnersTemplate = Select(NODE_RUNNERS);
            // The templates stay hidden; Render passes them to Spawn for the stamp and runner
            // rows.
            _stampsTemplate.SetActive(false);
            _runnersTemplate.SetActive(false);
        }

        protected override void OnPageShow() {
            base.OnPageShow();
            // Subscribing comes before the server request, so a reply that updates the cache
            // triggers a reload.
            SubscribeCache(true);
            if (!RelayFakeServer.Enabled) Singleton<ClientSend>.Inst.SeasonactivityRelayinfo(EventId);
        }

        /// <summary>
        /// A new day resets the daily counts, so the info is fetched again.
        /// </summary>
        protected override void OnDayChanged() {
            base.OnDayChanged();
            if (!RelayFakeServer.Enabled) Singleton<ClientSend>.Inst.SeasonactivityRelayinfo(EventId);
        }

        protected override void OnDestroy() {
            SubscribeCache(false);
            base.OnDestroy();
        }

        protected override void Render() {
            _renderVersion++;
            // RelayCache.Get creates an empty entry on a miss, so progress is never null here.
            RelayProgress progress = Singleton<RelayCache>.Inst.Get(EventId);
            SeasonEventClass current = Singleton<SeasonEventTable>.Inst.FindByID(EventId);
            string eventName = current != null ? ThemeSeasonEvents.EventName(current) : string.Empty;
            SetHeader(string.IsNullOrEmpty(eventName) ? RelayText.Title : eventName, RelayText.Banner, "");

            var milestones = LapMissions();
            AddHeader(RelayText.CurrentLap(progress.CurrentLap));
            string lapProgressLine = RelayText.LapProgress(progress.LapProgress);
            // The over-max note appears once completed laps reach the highest milestone. E.g.
            // milestones 1, 3 and 5 with 20 batons give Laps 5 ≥ 5. With no milestones MaxLaps
            // returns int.MaxValue, so the note never appears.
            AddHeader(progress.Laps >= MaxLaps(milestones)
                ? lapProgressLine + TEXT_GAP + RelayText.OverMaxLap
                : lapProgressLine);
            RenderStamps(Spawn(_stampsTemplate), progress.LapProgress);
            string todayLine = RelayText.TodayProgress(progress.TodayBatons);
            AddHeader(progress.IsTodayFull
                ? todayLine + TEXT_GAP + RelayText.TodayFull
                : todayLine);

            AddHeader(RelayText.TodayRunners);
            RenderRunners(Spawn(_runnersTemplate), progress.TodayCharacterIDs);

            foreach (var milestone in milestones) {
                AddMission(milestone);
            }
            AddParagraph(RelayText.Rule, RULE_FONT_SIZE);
        }

        protected override void AddDevButtons(Action<string, Action> add) {
            // Dev buttons exist only while the fake server is enabled. "+4" gives one lap's worth
            // of batons, and the other button starts a new fake day.
            if (!RelayFakeServer.Enabled) return;
            add("DEV +4 棒", delegate {
                RelayFakeServer.GiveBatons(EventId, RelayDefine.BatonsPerLap);
                return;
            });
            add("DEV 今日歸零", delegate {
                RelayFakeServer.NextDay(EventId);
                return;
            });
        }

        private void SubscribeCache(bool subscribe) {
            if (subscribe == _subscribedCache) return;
            _subscribedCache = subscribe;
            if (subscribe) Singleton<RelayCache>.Inst.OnChanged += OnCacheChanged;
            else Singleton<RelayCache>.Inst.OnChanged -= OnCacheChanged;
        }

        private void OnCacheChanged(RelayProgress progress) {
            // `this == null` is Unity's check for a destroyed object. Events for other event IDs
            // are ignored.
            if (this == null || !IsShow || progress.EventID != EventId) return;
            Reload();
        }

        private List<SeasonMissionClass> LapMissions() {
            // Only missions whose condition is lap count become milestones on this page.
            return Singleton<SeasonMissionTable>.Inst.GetByEvent(EventId, false)
                .FindAll(mission => mission.CONDITION == RelayDefine.ConditionLaps);
        }

        private static int MaxLaps(List<SeasonMissionClass> milestones) {
            if (milestones.Count <= 0) return int.MaxValue;
            int max = 0;
            foreach (var milestone in milestones) max = Mathf.Max(max, milestone.ACHIEVED_QUANTITY);
            return max;
        }

        /// <summary>
        /// Lights the first lapProgress stamps. E.g. 10 total batons give lapProgress 2, so
        /// img_Stamp0 and img_Stamp1 are lit and 2 and 3 are faint. Missing nodes are skipped.
        /// </summary>
        private static void RenderStamps(GameObject row, int lapProgress) {
            for (int i = 0; i < RelayDefine.BatonsPerLap; ++i) {
                Transform node = row.transform.Find(NODE_STAMP + i);
                if (node == null) continue;
                node.GetComponent<Image>().color = i < lapProgress ? StampOn : StampOff;
            }
        }

        /// <summary>
        /// Fills slots img_Runner0 up to the daily limit in the order of TodayCharacterIDs. IDs
        /// past the limit are not shown, and slots past the list show as empty.
        /// </summary>
        private void RenderRunners(GameObject row, List<int> characterIDs) {
            int version = _renderVersion;
            for (int i = 0; i < RelayDefine.DailyBatonLimit; ++i) {
                Transform node = row.transform.Find(NODE_RUNNER + i);
                if (node == null) continue;
                int characterID = i < characterIDs.Count ? characterIDs[i] : 0;
                node.Find(NODE_RUNNER_NAME).GetComponent<Text>().text = characterID > 0 ? RelayCharacter.Name(characterID) : string.Empty;
                node.Find(NODE_RUNNER_MARK).GetComponent<Text>().text = characterID > 0 ? RelayText.RanTodayMark : string.Empty;
                Image icon = node.Find(NODE_RUNNER_ICON).GetComponent<Image>();
                // Cleared first, so an empty slot or one still loading shows only its tint.
                icon.sprite = null;
                icon.color = characterID > 0 ? RunnerRanToday : RunnerEmpty;
                int skinID = characterID > 0 ? RelayCharacter.DefaultSkinID(characterID) : 0;
                if (skinID <= 0) continue;
                Singleton<ResourceService>.Inst.GetSkinIconSprite(skinID, sprite => {
                    // Skips the sprite if the image was destroyed or a newer Render has replaced
                    // this row.
                    if (icon == null || version != _renderVersion) return;
                    icon.sprite = sprite;
                });
            }
        }
    }
}
