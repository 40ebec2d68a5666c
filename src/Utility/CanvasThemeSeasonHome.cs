/*
 * Drives the season home page in three modes on one canvas: Home, Schedule and Recap. Setting
 * _mode and calling Reload switches between them, and Back returns to Home before leaving.
 * LoadState fetches red dots and pass info; only when both callbacks of the newest request finish
 * does it re-render and try to auto-play the unread extra story. Render picks the current season,
 * builds the schedule and dispatches to the mode's renderer. Child pages go through OpenChild,
 * which hides this canvas; when the child closes, this page either closes too if navigation is
 * leaving, or shows itself and reloads state.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

#endregion

namespace Utility
{
    /// <summary>
    /// 主題季首頁：單季情境入口，活動從「本季賽程」進入。
    /// 樣板見 Cav_ThemeSeasonHome.prefab。
    /// </summary>
    public class CanvasThemeSeasonHome : ThemeSeasonPageBase, IEventListener<WalletEvent>
    {
        public const string ADDRESS = "Cav_ThemeSeasonHome.prefab";

        /// <summary>
        /// Go button tint when PickGo finds a target; _goLockedColor is used when no target exists.
        /// </summary>
        private static readonly Color _goColor = new Color32(217, 138, 28, 255);
        private static readonly Color _goLockedColor = new Color32(90, 95, 112, 255);

        private static string TXT_NO_SEASON => ThemeSeasonEvents.Msg(41302, "目前沒有進行中的季");

        private static string TXT_COIN_VOID => ThemeSeasonEvents.Msg(41351, "{0} 天後季幣作廢");

        private static string TXT_PASS => ThemeSeasonEvents.Msg(41352, "季通行證\u3000Lv {0}／{1}");

        private static string TXT_SCHEDULE => ThemeSeasonEvents.Msg(41353, "本季賽程");

        private static string TXT_SCHEDULE_INFO
            => ThemeSeasonEvents.Msg(41354, "依開放時間排列；未開放的活動還不能進入");

        private static string TXT_RECAP => ThemeSeasonEvents.Msg(41355, "劇情回顧");

        private static string TXT_DESC => ThemeSeasonEvents.Msg(41356, "活動說明");

        private static string TXT_DESC_DEFAULT => ThemeSeasonEvents.Msg(41357,
                                                      "本季活動期間完成各檔玩法可獲得季幣，季幣可到季兌換所兌換獎勵；季幣於季末作廢。");

        private static string TXT_SHOP => ThemeSeasonEvents.Msg(41358, "季兌換所");

        private static string TXT_FOCUS => ThemeSeasonEvents.Msg(41359, "角色焦點");

        private static string TXT_FESTIVAL => ThemeSeasonEvents.Msg(41301, "節慶");

        private static string TXT_LOGIN_BONUS => ThemeSeasonEvents.Msg(41360, "登入禮");

        private static string TXT_GO => ThemeSeasonEvents.Msg(41361, "前往：{0}");

        private static string TXT_GO_LOCKED => ThemeSeasonEvents.Msg(41362, "{0} 天後開放");

        /// <summary>
        /// Shares its text with the schedule title and is shown on the Go button when no target is
        /// found and no opening day lies ahead.
        /// </summary>
        private static string TXT_GO_NONE => ThemeSeasonEvents.Msg(41353, "本季賽程");

        private static string TXT_LOCKED => ThemeSeasonEvents.Msg(41363, "{0} 天後解鎖");

        private static string TXT_FEATURED => ThemeSeasonEvents.Msg(41364, "主推中・剩 {0} 天");

        private static string TXT_OPEN => ThemeSeasonEvents.Msg(41365, "開放中");

        private static string TXT_ENDED => ThemeSeasonEvents.Msg(41366, "已結束");

        private static string TXT_LOCKED_TOAST => ThemeSeasonEvents.Msg(41367, "{0} 天後解鎖，敬請期待");

        private static string TXT_COMING => ThemeSeasonEvents.Msg(41368, "製作中，敬請期待");

        private static string TXT_RECAP_INFO
            => ThemeSeasonEvents.Msg(41369, "看過的劇情可以重看；還沒看過的要先進該活動");

        private static string TXT_RECAP_READ => ThemeSeasonEvents.Msg(41370, "重看");

        private static string TXT_RECAP_LOCKED => ThemeSeasonEvents.Msg(7207, "未解鎖");

        private static string TXT_RECAP_LOCKED_TOAST
            => ThemeSeasonEvents.Msg(41371, "先進入該活動看過劇情才能回顧");

        private static string TXT_NO_RECAP => ThemeSeasonEvents.Msg(41372, "本季還沒有劇情");

        private static string TXT_EXTRA_STORY => ThemeSeasonEvents.Msg(41374, "番外劇情");

        private static string TXT_EXTRA_LOCKED_TOAST
            => ThemeSeasonEvents.Msg(41375, "回到季首頁即可觀看番外劇情");

        /// <summary>
        /// TXT_NEW and the DEV labels are not localized; the DEV labels are used only by
        /// AddDevButtons when the fake platform service is active.
        /// </summary>
        private const string TXT_NEW = "NEW";
        private const string TXT_DEV_CLEAR_STORY = "DEV 清劇情已讀";
        private const string TXT_DEV_LOGIN_POPUP = "DEV 模擬進大廳彈登入禮";
        /// <summary>
        /// Added to the list's bottom padding while the coin void notice is visible; Render
        /// restores the saved base first, so it never stacks.
        /// </summary>
        private const int COIN_VOID_LIST_PADDING = 54;

        private enum HomeMode
        {
            Home,
            Schedule,
            Recap
        }

        private Image _imgBg;
        /// <summary>
        /// Bumped for every background request; a texture callback holding an older number is
        /// ignored, so a slow load cannot replace a newer background or appear after the season
        /// ends.
        /// </summary>
        private int _bgSeq;

        private GameObject _btnGo;
        private Image _imgGo;
        private Text _txtGo;

        private GameObject _btnCoinHud;
        private Image _imgCoinIcon;
        private GameObject _coinVoid;
        private Text _txtCoinVoid;
        private VerticalLayoutGroup _contentLayout;
        /// <summary>
        /// Prefab bottom padding captured once in InitializeUI, the base that Render and
        /// RenderCoinHud start from.
        /// </summary>
        private int _contentPaddingBottom;

        private HomeMode _mode;
        /// <summary>
        /// Bumped per LoadState call; only the callbacks of the newest call may trigger Reload.
        /// </summary>
        private int _loadToken;
        /// <summary>
        /// Set while the extra story page is open, so a repeated LoadState does not start it a
        /// second time.
        /// </summary>
        private bool _isPlayingExtra;
        /// <summary>
        /// Event id to red-dot flag; ids missing from the map count as no red dot. It starts
        /// non-null, so HasRedDot works before the first load.
        /// </summary>
        private Dictionary<int, bool> _redDots = new Dictionary<int, bool>();
        /// <summary>
        /// A default instance lets RenderPassBar run before LoadPass answers, or when no season
        /// exists.
        /// </summary>
        private ThemeSeasonPassInfo _pass = new ThemeSeasonPassInfo();

        public static void Open(Action onClose = null)
        {
            OpenPage<CanvasThemeSeasonHome>(ADDRESS, 0, onClose);
        }

        public void OnEventTrigger(WalletEvent events)
        {
            // Only coin changes matter, and only while visible; a hidden page reloads anyway
            // through OnChildClose when it is shown again.
            if (events.Type == WalletEventType.Coin && IsCanvasShown)
                Reload();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _imgBg = Select("img_SeasonBg").GetComponent<Image>();
            _btnGo = Select("btn_Go");
            _imgGo = _btnGo.GetComponent<Image>();
            _txtGo = _btnGo.GetComponentInChildren<Text>(true);
            _btnCoinHud = Select("btn_CoinHud");
            _imgCoinIcon = Select("img_CoinIcon").GetComponent<Image>();
            _coinVoid = Select("img_CoinVoid");
            _txtCoinVoid = Select("txt_CoinVoid").GetComponent<Text>();
            _contentLayout = Select("Content").GetComponent<VerticalLayoutGroup>();
            _contentPaddingBottom = _contentLayout.padding.bottom;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            _btnGo.GetComponent<ClickEvent>().OnClickCall = OnGoClick;
            _btnCoinHud.GetComponent<ClickEvent>().OnClickCall = OpenShop;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<WalletEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<WalletEvent>(this);
        }

        protected override void OnPageShow()
        {
            // Every show starts in Home mode; drawing waits for LoadState's completion rather than
            // happening here.
            _mode = HomeMode.Home;
            LoadState();
        }

        protected override void OnBackClick()
        {
            // In Schedule or Recap, Back returns to Home on the same canvas instead of closing the
            // page.
            if (_mode != HomeMode.Home)
            {
                _mode = HomeMode.Home;
                Reload();
                return;
            }
            base.OnBackClick();
        }

        protected override void OnDayChanged()
        {
            LoadState();
        }

        private void LoadState()
        {
            var season = SeasonTable.Inst.GetCurrent(SeasonTime.NowMs());
            // Example: two quick calls get tokens 1 and 2. Call 1's callbacks still count down its
            // own pending, but they fail the token check, so only call 2 renders.
            var token = ++_loadToken;
            // Counts the two async loads: red dots and pass. When there is no season, the pass is
            // not requested and done() is called directly in its place.
            var pending = 2;
            Action done = () =>
            {
                if (--pending != 0 || token != _loadToken)
                    return;
                Reload();
                TryPlayExtraStory();
            };

            ThemeSeasonPlatform.LoadRedDots(season, redDots =>
            {
                // Unity's overloaded null check is true once the page object is destroyed, so late
                // replies stop here without touching fields.
                if (this == null)
                    return;
                _redDots = redDots;
                done();
            });

            // Red dots are still requested with a null season. The direct done() call stands in
            // for the skipped pass load, so pending still reaches zero.
            if (season == null)
            {
                done();
                return;
            }

            ThemeSeasonPlatform.Service.LoadPass(season.SEASON_ID, pass =>
            {
                if (this == null)
                    return;
                // A null pass is replaced with an empty one, so the pass bar never reads from
                // null.
                _pass = pass ?? new ThemeSeasonPassInfo();
                done();
            });
        }

        /// <summary>
        /// 進季首頁時播放本季番外劇情（未讀過才播），播完回到首頁。
        /// </summary>
        private void TryPlayExtraStory()
        {
            // Only auto-plays from the visible Home mode and never while a play is already
            // running.
            if (_isPlayingExtra || _mode != HomeMode.Home || !IsCanvasShown)
                return;
            var season = SeasonTable.Inst.GetCurrent(SeasonTime.NowMs());
            // Skips when there is no season, the extra story window is not open at this time, or
            // the story is already recorded as read.
            if (season == null || !season.IsExtraStoryOpen(SeasonTime.NowMs())
                || ThemeSeasonPlatform.Service.IsStoryRead(season.EXTRA_STORY_KEY))
                return;
            var storyKey = season.EXTRA_STORY_KEY;
            // The flag is cleared before onClose. This lets the LoadState that OnChildClose
            // triggers check again; whether the story replays then depends on IsStoryRead.
            _isPlayingExtra = true;
            OpenChild(onClose => CanvasThemeStory.Play(storyKey, () =>
            {
                _isPlayingExtra = false;
                onClose();
            }));
        }

        private void OnChildClose()
        {
            // When navigation is leaving the season area, this page closes as well instead of
            // reappearing.
            if (ThemeSeasonNavigation.IsLeaving)
            {
                CloseSelf();
                return;
            }
            ShowCanvas();
            LoadState();
        }

        private void OpenChild(Action<Action> open)
        {
            // Hidden first; the open action receives OnChildClose as its close callback, which
            // restores this page.
            HideCanvas();
            open(OnChildClose);
        }

        private void OpenEvent(SeasonEventClass row)
        {
            // The third argument receives a text to show. The page becomes visible again and
            // toasts it, without running LoadState.
            OpenChild(onClose => ThemeSeasonPlatform.OpenEvent(row, onClose, text =>
            {
                ShowCanvas();
                ShowToast(text);
            }));
        }

        private void OpenSchedule()
        {
            _mode = HomeMode.Schedule;
            Reload();
        }

        private void OpenRecap()
        {
            _mode = HomeMode.Recap;
            Reload();
        }

        private void OpenFocus(int characterId)
        {
            OpenChild(onClose => CanvasThemeCharacterFocus.Open(characterId, onClose));
        }

        private void OnGoClick()
        {
            var now = SeasonTime.NowMs();
            // Rebuilds the schedule at click time rather than reusing the rendered one. With no
            // target, the click falls back to Schedule mode.
            var schedule = ThemeSeasonPlatform.BuildSchedule(
                SeasonTable.Inst.GetCurrent(now), now, HasRedDot);
            var target = ThemeSeasonPlatform.PickGo(schedule, now);
            if (target == null)
            {
                OpenSchedule();
                return;
            }
            OpenEvent(target.Event);
        }

        private bool HasRedDot(int eventId)
        {
            // False both for missing ids and for ids stored as false.
            return _redDots.TryGetValue(eventId, out var hasRedDot) && hasRedDot;
        }

        protected override void Render()
        {
            // Reset at the start of every render; only RenderHome turns the coin HUD and void
            // notice back on.
            _btnCoinHud.SetActive(false);
            _coinVoid.SetActive(false);
            _contentLayout.padding.bottom = _contentPaddingBottom;
            var now = SeasonTime.NowMs();
            var season = SeasonTable.Inst.GetCurrent(now);
            if (season == null)
            {
                // Bumping the sequence discards any background load still in flight for the
                // previous season.
                _bgSeq++;
                _imgBg.enabled = false;
                SetHeader(TXT_NO_SEASON, string.Empty, string.Empty);
                _btnGo.SetActive(false);
                return;
            }

            var schedule = ThemeSeasonPlatform.BuildSchedule(season, now, HasRedDot);
            switch (_mode)
            {
                case HomeMode.Schedule:
                    RenderSchedule(schedule);
                    break;
                case HomeMode.Recap:
                    RenderRecap(season, now);
                    break;
                default:
                    RenderHome(season, schedule, now);
                    break;
            }
        }

        protected override void AddDevButtons(Action<string, Action> add)
        {
            var platform = ThemeSeasonPlatform.Service;
            // Dev buttons exist only when the platform service is the fake one, whose story
            // records can be cleared.
            if (platform is not ThemeSeasonPlatformFakeService fake)
                return;

            add(TXT_DEV_LOGIN_POPUP, () =>
            {
                // Clears today's auto-shown key and closes this page, then queues the popup as if
                // entering the lobby.
                ThemeSeasonLoginBonusPopup.ClearAutoShown();
                CloseSelf();
                ThemeSeasonLoginBonusPopup.TryQueue();
            });
            add(TXT_DEV_CLEAR_STORY, () =>
            {
                var season = SeasonTable.Inst.GetCurrent(SeasonTime.NowMs());
                // Clears story records for the season's events, then reloads, so the extra story
                // can auto-play again.
                if (season != null)
                    fake.ClearStoryRecords(SeasonEventTable.Inst.FindBySeason(season.SEASON_ID), season);
                LoadState();
            });
        }
        private void RenderHome(SeasonClass season, List<ThemeScheduleEntry> schedule, long now)
        {
            ApplyBackground(season, now);
            // The same voidDays value drives both the HUD notice and the shop entry subtitle; 0 or
            // less hides both.
            var voidDays = ThemeSeasonPlatform.CoinVoidDays(season, now);
            SetHeader(HomeName(season, now), string.Empty,
                      ThemeSeasonShop.Service.GetBalance(season).ToString("N0", CultureInfo.InvariantCulture));
            RenderCoinHud(season, voidDays);
            RenderPassBar(season);

            // The schedule entry shows a red dot if any single schedule entry has one.
            var scheduleRedDot = schedule.Exists(entry => entry.HasRedDot);
            AddEntry(TXT_SCHEDULE, string.Empty, scheduleRedDot, OpenSchedule);
            if (season.HasRecapStory)
                AddEntry(TXT_RECAP, string.Empty, false, OpenRecap);
            AddEntry(TXT_DESC, string.Empty, false, () => ShowHint(TXT_DESC, SeasonDesc(season)));
            AddEntry(TXT_SHOP, voidDays > 0 ? string.Format(TXT_COIN_VOID, voidDays) : string.Empty,
                     false, OpenShop);
            // The focus entry appears only for a positive character id, which is copied so the
            // lambda does not keep the season.
            if (season.FOCUS_CHARACTER_ID > 0)
            {
                var characterId = season.FOCUS_CHARACTER_ID;
                AddEntry(TXT_FOCUS, string.Empty, false, () => OpenFocus(characterId));
            }

            var festival = ThemeFestivalEntry.GetEntries(season, now, HasRedDot);
            if (festival.Count > 0)
            {
                // Preview festival entries are excluded from the red dot even if their event id is
                // flagged.
                var festivalRedDot = festival.Exists(entry =>
                    entry.State != ThemeFestivalEntryState.Preview && HasRedDot(entry.Event.EVENT_ID));
                AddEntry(TXT_FESTIVAL, string.Empty, festivalRedDot,
                         () => OpenChild(onClose => CanvasThemeFestival.Open(
                                             0, onClose)));
            }

            // Takes the first open LOGIN_BONUS event in table order; with none, the entry is
            // omitted.
            var loginBonus = FindOpenLoginBonus(season, now);
            if (loginBonus != null)
                AddEntry(TXT_LOGIN_BONUS, string.Empty, HasRedDot(loginBonus.EVENT_ID),
                         () => OpenEvent(loginBonus));

            RenderGo(schedule, now);
        }
        private void RenderCoinHud(SeasonClass season, int voidDays)
        {
            _btnCoinHud.SetActive(true);
            var icon = CanvasThemeSeasonShop.CoinIcon(season);
            // A null icon keeps whatever sprite the image already had.
            if (icon != null)
                _imgCoinIcon.sprite = icon;
            _coinVoid.SetActive(voidDays > 0);
            if (voidDays > 0)
            {
                _txtCoinVoid.text = string.Format(TXT_COIN_VOID, voidDays);
                _contentLayout.padding.bottom = _contentPaddingBottom + COIN_VOID_LIST_PADDING;
            }
        }

        private void OpenShop()
        {
            OpenChild(onClose => CanvasThemeSeasonShop.Open(onClose));
        }

        private void RenderPassBar(SeasonClass season)
        {
            // Max(1, …) prevents division by zero. For example, ExpPerLevel 100 with Exp 250 gives
            // 50/100 = 0.5. At or past a positive MaxLevel the bar is full; with MaxLevel 0 it is
            // never treated as maxed.
            var perLevel = Math.Max(1, _pass.ExpPerLevel);
            var value = _pass.MaxLevel > 0 && _pass.Level >= _pass.MaxLevel
                ? 1f
                : (float)(_pass.Exp % perLevel) / perLevel;
            var bar = AddBar(string.Format(TXT_PASS, _pass.Level, _pass.MaxLevel), value);
            // Adds a transparent Image when the bar has no Graphic, since Unity UI raycasting
            // needs one to register pointer hits.
            if (bar.GetComponent<Graphic>() == null)
                bar.AddComponent<Image>().color = Color.clear;
            // The ClickEvent is added only if absent. OnClickCall is overwritten on each render,
            // so it binds the current season.
            var click = bar.GetComponent<ClickEvent>();
            if (click == null)
                click = bar.AddComponent<ClickEvent>();
            click.OnClickCall = () => OnPassClick(season);
            var redDot = bar.transform.Find("img_RedDot");
            if (redDot != null)
                redDot.gameObject.SetActive(ThemeSeasonPlatform.HasPassRedDot(season, _pass));
        }

        private void OnPassClick(SeasonClass season)
        {
            // Shows the coming-soon toast when the network is inactive, there is no season, or the
            // ticket id is not positive. Otherwise this page closes before the pass opens.
            if (!ThemeSeasonNet.IsActive || season == null || season.PASS_TICKET_ID <= 0)
            {
                ShowToast(TXT_COMING);
                return;
            }
            CloseSelf();
            ThemeSeasonNet.OpenSeasonPass(season.PASS_TICKET_ID);
        }
        private void RenderGo(List<ThemeScheduleEntry> schedule, long now)
        {
            _btnGo.SetActive(true);
            var target = ThemeSeasonPlatform.PickGo(schedule, now);
            if (target != null)
            {
                _txtGo.text = string.Format(TXT_GO, ThemeSeasonEvents.EventName(target.Event));
                _imgGo.color = _goColor;
                return;
            }

            // With no target, a positive day count shows the locked text, for example 3 days until
            // opening. Zero or less falls back to the schedule title.
            var days = ThemeSeasonPlatform.DaysUntilFirstOpen(schedule);
            _txtGo.text = days > 0 ? string.Format(TXT_GO_LOCKED, days) : TXT_GO_NONE;
            _imgGo.color = _goLockedColor;
        }

        private void RenderSchedule(List<ThemeScheduleEntry> schedule)
        {
            SetHeader(TXT_SCHEDULE, TXT_SCHEDULE_INFO, string.Empty);
            _btnGo.SetActive(false);

            foreach (var entry in schedule)
            {
                var target = entry;
                AddEntry(ThemeSeasonEvents.EventName(entry.Event), ScheduleTag(entry), entry.HasRedDot,
                         () =>
                         {
                             // The support check comes before the lock check, so an unsupported
                             // locked event asks for an update, matching ScheduleTag's order.
                             if (!ThemeSeasonPlatform.IsEventSupported(target.Event))
                             {
                                 ShowToast(ThemeSeasonPlatform.TXT_NEED_UPDATE);
                                 return;
                             }

                             if (target.State == ThemeScheduleState.Locked)
                             {
                                 ShowToast(string.Format(TXT_LOCKED_TOAST, target.Days));
                                 return;
                             }

                             OpenEvent(target.Event);
                         });
            }
        }

        private void RenderRecap(SeasonClass season, long now)
        {
            SetHeader(TXT_RECAP, TXT_RECAP_INFO, string.Empty);
            _btnGo.SetActive(false);

            // Only events with a story key are listed, and the extra story is appended last when
            // open. The empty header appears only when neither exists.
            var items = SeasonEventTable.Inst.FindBySeason(season.SEASON_ID)
                .FindAll(row => !string.IsNullOrEmpty(row.STORY_KEY));
            var hasExtra = season.IsExtraStoryOpen(now);
            if (items.Count == 0 && !hasExtra)
                AddHeader(TXT_NO_RECAP, 0);

            foreach (var row in items)
                AddRecapEntry(ThemeSeasonEvents.EventName(row), row.STORY_KEY, TXT_RECAP_LOCKED_TOAST);

            if (hasExtra)
                AddRecapEntry(TXT_EXTRA_STORY, season.EXTRA_STORY_KEY, TXT_EXTRA_LOCKED_TOAST);
        }

        /// <summary>
        /// 劇情回顧項目：看過就能重看，沒看過灰掉並提示。
        /// </summary>
        private void AddRecapEntry(string name, string storyKey, string lockedToast)
        {
            // The read state is taken at render time and used by the click. After a story closes,
            // OnChildClose reloads and re-renders, which refreshes it.
            var isRead = ThemeSeasonPlatform.Service.IsStoryRead(storyKey);
            AddEntry(name, isRead ? TXT_RECAP_READ : TXT_RECAP_LOCKED, false, () =>
            {
                if (isRead)
                    OpenChild(onClose => CanvasThemeStory.Play(storyKey, onClose));
                else
                    ShowToast(lockedToast);
            });
            // Applies to the entry just added, so it must follow AddEntry directly.
            SetLastEntryGray(!isRead);
        }

        private static string ScheduleTag(ThemeScheduleEntry entry)
        {
            // Unsupported overrides every state; the default branch covers Ended and any state not
            // listed.
            if (!ThemeSeasonPlatform.IsEventSupported(entry.Event))
                return ThemeSeasonPlatform.TXT_NEED_UPDATE;
            switch (entry.State)
            {
                case ThemeScheduleState.Locked:
                    return string.Format(TXT_LOCKED, entry.Days);
                case ThemeScheduleState.New:
                    return TXT_NEW;
                case ThemeScheduleState.Featured:
                    return string.Format(TXT_FEATURED, entry.Days);
                case ThemeScheduleState.Open:
                    return TXT_OPEN;
                default:
                    return TXT_ENDED;
            }
        }

        private void ApplyBackground(SeasonClass season, long now)
        {
            var key = ThemeSeasonPlatform.HomeBgKey(season, now);
            var seq = ++_bgSeq;
            // The image stays hidden until a sprite arrives; an empty key leaves it hidden.
            _imgBg.enabled = false;
            if (string.IsNullOrEmpty(key))
                return;

            TextureCacheData.Inst.LoadData(key, sprite =>
            {
                if (seq != _bgSeq || _imgBg == null)
                    return;
                _imgBg.sprite = sprite;
                // A null sprite keeps the image disabled rather than showing an empty graphic.
                _imgBg.enabled = sprite != null;
            });
        }

        private static string HomeName(SeasonClass season, long now)
        {
            // Name precedence: the override banner's localized text, else its event name; then the
            // season's localized NAME_ID; then SEASON_NAME; else empty.
            var banner = SeasonEventTable.Inst.GetHomeNameOverride(season.SEASON_ID, now);
            if (banner != null)
            {
                var localized = LocalizationMGR.Inst.GetLocalizedString(banner.HOME_NAME_OVERRIDE);
                return string.IsNullOrEmpty(localized)
                    ? ThemeSeasonEvents.EventName(banner)
                    : localized;
            }

            if (season.NAME_ID > 0)
            {
                var localized = LocalizationMGR.Inst.GetLocalizedString(season.NAME_ID.ToString());
                if (!string.IsNullOrEmpty(localized))
                    return localized;
            }
            return season.SEASON_NAME ?? string.Empty;
        }

        private static string SeasonDesc(SeasonClass season)
        {
            // Uses the season row's localized DESC_ID when positive and non-empty; otherwise falls
            // back to the default description.
            var season_item = SeasonEventTable.Inst.FindSeasonRow(season.SEASON_ID);
            if (season_item != null && season_item.DESC_ID > 0)
            {
                var localized = LocalizationMGR.Inst.GetLocalizedString(season_item.DESC_ID.ToString());
                if (!string.IsNullOrEmpty(localized))
                    return localized;
            }
            return TXT_DESC_DEFAULT;
        }

        private static SeasonEventClass FindOpenLoginBonus(SeasonClass season, long now)
        {
            // Find returns the first match in table order, or null.
            return SeasonEventTable.Inst.FindBySeason(season.SEASON_ID)
                .Find(row => row.TEMPLATE_TYPE == "LOGIN_BONUS" && row.IsOpen(now));
        }
    }
}
