/*
 * Runs the lobby's full-screen overall ranking screen, with a score tab and a per-character tab,
 * and reacts to ranking, lobby-navigation and back events from EventMGR. Score data arrives in one
 * of two ways: directly as a ScoreRankSortListInfo, or as a character ranking reply with
 * CharacterID 0, which is converted into the score format. Character rankings are requested
 * through a callback from the character view and cached by ID. HideCanvas clears the score cache
 * and the character cache, so every new opening fetches fresh data. Opening a player's details
 * takes two events in order: first the clicked row is stored, then the server's statistics reply
 * opens the player frame.
 */
using System;
using System.Collections.Generic;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Utilities = Utility.Other.Utilities;

namespace Lobby
{
    /// <summary>
    /// 大廳「總排名」全螢幕畫面。
    /// 兩個分頁：
    ///   - 分數排名（CharacterID == 0）
    ///   - 角色排名：由下拉選單選擇角色後才發請求，已取得的角色排名會快取
    /// 點玩家列表項時開啟玩家資料浮層；點自己的列表項會滾動到自己的排名位置。
    /// 角色排名的整體積分資料會轉換成 ScoreRankSortListInfo，由 ScoreRankingView 渲染。
    /// </summary>
    public class CanvasOverallRanking : BaseUIController, IEventListener<OverallRankingEvent>, IEventListener<LobbyEvent>, IEventListener<BackEvent>
    {
        #region 欄位宣告
        // 分頁視圖
        private ScoreRankingView _scoreView;
        private CharacterRankingView _characterView;
        // 玩家資訊浮層
        private PlayerDataFrameController _playerDataFrame;
        // 主畫面關閉提示（浮層關閉時顯示、浮層開啟時隱藏）
        private GameObject _mainCloseHint;
        // 主畫面關閉提示節點名稱（複製於浮層 Tip）
        private const string NodeMainCloseHint = "txt_DimCloseTip";

        // 分數排名 / 角色排名選項卡的高亮底圖
        private Image _scoreTabOpen;
        private Image _characterTabOpen;

        // 分數排名 / 角色排名標題文字
        private Text _txtScoreTitle;
        private Text _txtCharacterTitle;

        // 標題原始色（供選項卡高亮時還原使用）
        private Color _scoreTitleOriginColor;
        private Color _characterTitleOriginColor;

        // 分頁切換面板的滑動動效
        private EtherUIMotion _scoreMotion;
        private EtherUIMotion _characterMotion;

        /// <summary>
        /// Distance passed to PlaySlideUp each time a tab is switched in, for whichever tab is
        /// becoming visible.
        /// </summary>
        private const float TabSlideDistance = 24f;

        // 點擊玩家名稱後等待詳細資料回覆時暫存的列表項
        private OverallRankItemInfo _pendingPlayerInfo;

        // 分數排名分頁的快取（關閉畫面時清除）
        private ScoreRankSortListInfo _scoreCache;

        /// <summary>
        /// These point at the same title nodes as _txtScoreTitle and _txtCharacterTitle;
        /// ApplyLocalizedTexts writes their text, while SwitchTab changes colours through the other
        /// pair.
        /// </summary>
        private Text txt_ScoreTitle;
        private Text txt_CharacterTitle;

        // 本地化表索引常數
        private const string LocKeyRankingTitle = "785";
        private const string LocKeyPodiumTitle = "8170";
        private const string LocKeyHeadRank = "31537";
        private const string LocKeyStudent = "8234";
        private const string LocKeyScore = "8232";
        private const string LocKeyMyRank = "8171";
        private const string LocKeyClickBlankClose = "825";
        #endregion

        #region 事件註冊
        // 處理自訂事件
        public void OnEventTrigger(OverallRankingEvent e)
        {
            // Each event type maps to one action; event types not listed here are ignored.
            switch (e.Type)
            {
                case OverallRankingEventType.ShowCanvas:
                    OnShowCanvas(e.ScoreRankSortListInfo);
                    break;
                case OverallRankingEventType.SetScoreRankingData:
                    // Closes the waiting indicator that was started before the matching
                    // CharacterScoreRankSortList request.
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    // A null payload leaves the existing cache untouched, but it is still handed
                    // to the score view.
                    if (e.ScoreRankSortListInfo != null) _scoreCache = e.ScoreRankSortListInfo;
                    _scoreView.SetData(e.ScoreRankSortListInfo);
                    break;
                case OverallRankingEventType.SetCharacterRankingData:
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    DispatchCharacterRankResult(e.CharacterRankSortListInfo);
                    break;
                case OverallRankingEventType.CheckPlayerInfo:
                    // This must arrive before CheckPlayerResultData, because OpenPlayerDataFrame
                    // reads the nickname and icon from this stored row and returns without showing
                    // anything when it is null.
                    _pendingPlayerInfo = e.OverallRankItemInfo;
                    break;
                case OverallRankingEventType.CheckPlayerResultData:
                    OpenPlayerDataFrame(e.ResultStatisticsInfo);
                    break;
            }
        }

        // 處理介面切換控制
        public void OnEventTrigger(LobbyEvent e)
        {
            switch (e.Type)
            {
                case LobbyEventType.HideCanvas:
                    // Closes the player frame together with the screen, so it does not stay open
                    // over the lobby.
                    _playerDataFrame.Hide();
                    HideCanvas();
                    break;
                case LobbyEventType.GoTo:
                    // A GoTo to any other target closes this screen; OnShowCanvas raises GoTo with
                    // this screen's own target, and that event also reaches this handler.
                    if (e.LobbyTarget != LobbyTarget.OverallRanking) HideCanvas();
                    else ShowCanvas();
                    break;
            }
        }

        // 處理點責任鍊事件
        public void OnEventTrigger(BackEvent e)
        {
            // Handles a back request for this screen; OnClose returns to the lobby and hides the
            // screen.
            if (e.Type == BackEventType.CloseOverallRanking)
                OnClose();
        }

        // 關閉畫面
        public override void HideCanvas()
        {
            base.HideCanvas();
            _scoreView.Hide();
            _characterView.Hide();
            // 清除分數排名與角色排名的快取
            _scoreCache = null;
            _characterCacheByID.Clear();
        }
        #endregion

        #region 介面初始化
        /// <summary>
        /// _playerDataFrame must be resolved before CreateMainCloseHint runs, because that method
        /// copies a child of the frame. OnVisibleChanged is assigned before Init so the hint
        /// follows the frame's visibility from the start.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // 取得節點
            txt_ScoreTitle = Utilities.Select(RootTransformCache, base.transform, "txt_ScoreTitle").GetComponent<Text>();
            txt_CharacterTitle = Utilities.Select(RootTransformCache, base.transform, "txt_CharacterTitle").GetComponent<Text>();

            // 初始化視圖與分頁動效
            _scoreView = Utilities.Select(RootTransformCache, base.transform, "ScoreRankingView").GetOrAddComponent<ScoreRankingView>();
            _scoreView.Initialize(RootTransformCache);

            _characterView = Utilities.Select(RootTransformCache, base.transform, "CharacterRankingView").GetOrAddComponent<CharacterRankingView>();
            _characterView.Initialize(RootTransformCache);

            // Either motion component may be missing; SwitchTab checks for null before playing it.
            _scoreMotion = _scoreView.GetComponent<EtherUIMotion>();
            _characterMotion = _characterView.GetComponent<EtherUIMotion>();

            // 當切換下拉選單的當前角色時，視圖會向畫面要求對應角色的排名
            _characterView.OnRequestRanking = OnRequestCharacterRanking;

            // 初始化玩家資訊浮層
            _playerDataFrame = Utilities.Select(RootTransformCache, base.transform, "PlayerDataFrame").GetOrAddComponent<PlayerDataFrameController>();
            CreateMainCloseHint();
            // 「點擊空白處關閉」提示：浮層關閉時顯示、開啟時隱藏
            _playerDataFrame.OnVisibleChanged = (visible) =>
            {
                // _mainCloseHint stays null when CreateMainCloseHint could not find its root or
                // tip, so this check covers that case.
                if (_mainCloseHint != null) _mainCloseHint.SetActive(!visible);
            };
            _playerDataFrame.Init();

            // 分頁高亮切換器（Open 物件承載亮底圖）
            _scoreTabOpen = Utilities.Select(RootTransformCache, base.transform, "btn_ScoreTab").transform.Find("Open")?.GetComponent<Image>();
            _characterTabOpen = Utilities.Select(RootTransformCache, base.transform, "btn_CharacterTab").transform.Find("Open")?.GetComponent<Image>();

            // 分頁標題文字與原始色
            _txtScoreTitle = Utilities.Select(RootTransformCache, base.transform, "txt_ScoreTitle").GetComponent<Text>();
            _txtCharacterTitle = Utilities.Select(RootTransformCache, base.transform, "txt_CharacterTitle").GetComponent<Text>();
            // The colours are captured once from the scene; SwitchTab swaps them between the two
            // titles rather than storing any other colour.
            _scoreTitleOriginColor = _txtScoreTitle.color;
            _characterTitleOriginColor = _txtCharacterTitle.color;
        }

        // 依目前語言套用介面文字（積分名稱去除尾端的冒號與空白）
        private void ApplyLocalizedTexts()
        {
            string scoreLabel = LocalizationMGR.Inst.GetLocalizedString(LocKeyScore);
            // Falls back to a built-in label when the key has no text. Otherwise it trims trailing
            // half- or full-width colons, spaces and non-breaking spaces, so "Score: " becomes
            // "Score" and the same word can be reused in headers.
            scoreLabel = string.IsNullOrEmpty(scoreLabel) ? "積分" : scoreLabel.TrimEnd(':', '：', ' ', '\u00A0');
            txt_ScoreTitle.text = scoreLabel;
            ApplyLoc(txt_CharacterTitle, LocKeyStudent);

            // Matches nodes by name across every Text under this object, inactive ones included,
            // so panels that are currently hidden are localized too.
            foreach (Text t in GetComponentsInChildren<Text>(true))
            {
                switch (t.name)
                {
                    case "txt_Title": ApplyLoc(t, LocKeyRankingTitle); break; // title：總排名
                    case "txt_MineTitle": ApplyLoc(t, LocKeyMyRank); break;
                    case "txt_Tip":
                    case NodeMainCloseHint: // txt_Tip/txt_DimCloseTip：點擊畫面任一處關閉
                        ApplyLoc(t, LocKeyClickBlankClose);
                        CloseHintFlash.Attach(t);
                        break;
                    case "txt_PodiumTitle": ApplyLoc(t, LocKeyPodiumTitle); break;
                    case "txt_HeadRank": ApplyLoc(t, LocKeyHeadRank); break;
                    case "txt_HeadName": ApplyLoc(t, LocKeyStudent); break;
                    case "txt_HeadScore": // txt_PodiumScoreLabel/txt_HeadScore：積分（無尾字）
                    case "txt_PodiumScoreLabel":
                        t.text = scoreLabel;
                        break;
                }
            }
        }

        // 複製浮層 Tip 為主畫面關閉提示（獨立節點，浮層關閉時才顯示）
        private void CreateMainCloseHint()
        {
            // The hint is parented to the parent of FullScreenScaler, outside the player frame, so
            // it stays visible when the frame is hidden.
            Transform root = Utilities.Select(RootTransformCache, base.transform, "FullScreenScaler")?.transform.parent;
            Text _tip = null;
            foreach (Text t in _playerDataFrame.GetComponentsInChildren<Text>(true))
            {
                if (t.name == "txt_Tip") { _tip = t; break; }
            }
            // If either node is missing, no hint is created and _mainCloseHint stays null.
            if (root == null || _tip == null) return;
            // The false argument keeps the copied tip's local layout values under the new parent.
            _mainCloseHint = Instantiate(_tip.gameObject, root, false);
            _mainCloseHint.name = NodeMainCloseHint;
            // Being the last sibling draws it above the other children of the root.
            _mainCloseHint.transform.SetAsLastSibling();
            _mainCloseHint.SetActive(true); // 一閃一爍持續運作；僅在浮層關閉時顯示
        }

        // 套用單一本地化索引；索引缺失時保留場景原文字
        private static void ApplyLoc(Text text, string key)
        {
            // A missing or empty translation keeps whatever text the scene already has.
            string localized = LocalizationMGR.Inst.GetLocalizedString(key);
            if (!string.IsNullOrEmpty(localized))
                text.text = localized;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // 分頁切換
            var scoreTab = Utilities.Select(RootTransformCache, base.transform, "btn_ScoreTab").GetOrAddComponent<ClickEventWithSound>();
            scoreTab.OnClickCall = OnClickScoreTab;
            var characterTab = Utilities.Select(RootTransformCache, base.transform, "btn_CharacterTab").GetOrAddComponent<ClickEventWithSound>();
            characterTab.OnClickCall = OnClickCharacterTab;

            // 自己的列表項 → 滾動到自己的排名位置
            var selfScoreItem = Utilities.Select(RootTransformCache, base.transform, "SelfScoreRankingItem").GetOrAddComponent<ScoreRankingItemActor>();
            // The self rows' ClickOverride replaces their usual player-detail request with a
            // scroll to the player's own rank.
            selfScoreItem.ClickOverride = OnClickSelfScore;
            var selfCharacterItem = Utilities.Select(RootTransformCache, base.transform, "SelfCharacterRankingItem").GetOrAddComponent<CharacterRankingItemActor>();
            selfCharacterItem.ClickOverride = OnClickSelfCharacter;

            // 關閉卡片（返回大廳）
            var closeBtn = Utilities.Select(RootTransformCache, base.transform, "btn_CloseView").GetOrAddComponent<ClickEventWithSound>();
            closeBtn.OnClickCall = OnClose;

            // 點卡片外部區域 → 關閉
            var dimBtn = Utilities.Select(RootTransformCache, base.transform, "btn_DimClose").GetOrAddComponent<ClickEventWithSound>();
            // The close button and the dimmed background area both go through OnClose.
            dimBtn.OnClickCall = OnClose;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<OverallRankingEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<OverallRankingEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The screen starts hidden with empty caches until a ShowCanvas event opens it.
            HideCanvas();
        }
        #endregion

        #region 介面的開啟與倒數返回
        // 開啟畫面
        private void OnShowCanvas(ScoreRankSortListInfo scoreInfo)
        {
            // Marks this screen as the current lobby target and position before anything is shown.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.OverallRanking);
            CacheData.Inst.SetNowPosition(NowPosition.OverallRanking);

            // 角色排名分頁：建立下拉選單（本次不發請求）
            _characterView.SetupCharacterTabs();

            // 預設顯示分數排名
            SwitchTab(true);

            // A payload passed with the event replaces the cache. If it is null, the cached data
            // is used. If both are missing, ranking 0 is requested, and its reply is handled by
            // either SetScoreRankingData or DispatchCharacterRankResult.
            if (scoreInfo != null) _scoreCache = scoreInfo;
            if (_scoreCache != null)
            {
                _scoreView.SetData(_scoreCache);
            }
            else
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                ClientSend.Inst.CharacterScoreRankSortList(0);
            }

            // Texts are localized after the screen is shown, on every opening, so they follow the
            // current language.
            ShowCanvas();

            // 介面開啟時套用當前語言
            ApplyLocalizedTexts();
        }

        // 切換分頁（true=分數排名 / false=角色排名）
        private void SwitchTab(bool isScore)
        {
            // The tab flag is set first; OnClickScoreTab, OnClickCharacterTab and
            // DispatchCharacterRankResult read it to ignore repeat clicks and decide whether a
            // reply is displayed.
            _isScoreTab = isScore;

            // 切換選項卡高亮底圖
            _scoreTabOpen.enabled = isScore;
            _characterTabOpen.enabled = !isScore;

            // 依選中的分頁互換兩個標題的顏色
            if (_txtScoreTitle != null && _txtCharacterTitle != null)
            {
                // The selected tab's title always gets the score title's original colour. For
                // example, selecting the character tab gives the character title the score colour
                // and the score title the character colour.
                _txtScoreTitle.color = isScore ? _scoreTitleOriginColor : _characterTitleOriginColor;
                _txtCharacterTitle.color = isScore ? _characterTitleOriginColor : _scoreTitleOriginColor;
            }

            // 切換視圖顯示
            if (isScore)
            {
                _scoreView.Show();
                _characterView.Hide();
            }
            else
            {
                _scoreView.Hide();
                _characterView.Show();
            }

            // 切換時面板由下滑入
            EtherUIMotion motion = isScore ? _scoreMotion : _characterMotion;
            // Only the panel being shown slides in.
            if (motion != null) motion.PlaySlideUp(TabSlideDistance);
        }

        // 點擊「分數排名」分頁
        private void OnClickScoreTab()
        {
            // Clicking the tab that is already active does nothing: no new request and no
            // animation.
            if (_isScoreTab) return;
            SwitchTab(true);

            if (_scoreCache != null)
            {
                _scoreView.SetData(_scoreCache);
            }
            else
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                ClientSend.Inst.CharacterScoreRankSortList(0);
            }
        }

        // 點擊「角色排名」分頁
        private void OnClickCharacterTab()
        {
            // Same guard as the score tab; otherwise it asks the character view to request the
            // character currently selected in the dropdown.
            if (!_isScoreTab) return;
            SwitchTab(false);
            // 請求當前下拉選單選中角色的排名
            _characterView.RequestSelectedCharacter();
        }

        // 切換下拉選單的當前角色 → 向伺服器要該角色的排名（快取命中直接顯示）
        private void OnRequestCharacterRanking(int characterID)
        {
            // A cache hit shows data at once with no waiting indicator; a miss starts waiting
            // until the SetCharacterRankingData reply.
            if (_characterCacheByID.TryGetValue(characterID, out CharacterRankSortListInfo cacheInfo) && cacheInfo != null)
            {
                _characterView.SetData(cacheInfo);
            }
            else
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                ClientSend.Inst.CharacterScoreRankSortList(characterID);
            }
        }

        // 角色排名回覆：寫入快取；整體積分排名轉換後供分數排名使用，目前角色命中則直接顯示
        private void DispatchCharacterRankResult(CharacterRankSortListInfo info)
        {
            // A null reply is ignored; the waiting indicator has already been closed by the event
            // handler.
            if (info == null) return;

            // Every reply is cached by its CharacterID, including 0, and replaces any earlier
            // entry for that ID.
            _characterCacheByID[info.CharacterID] = info;

            // CharacterID == 0 是伺服器整體積分排名
            if (info.CharacterID == 0)
            {
                // The overall ranking updates the score cache and view whichever tab is active.
                ScoreRankSortListInfo scoreInfo = ConvertToScoreInfo(info);
                _scoreCache = scoreInfo;
                _scoreView.SetData(scoreInfo);
                return;
            }

            // 其餘是各角色積分排名
            if (!_isScoreTab && info.CharacterID == _characterView.GetSelectedCharacterID())
            {
                // A reply is shown only while the character tab is active and the dropdown still
                // selects that character; a late reply for another character is only cached.
                _characterView.SetData(info);
            }
        }

        // 角色排名資料映射成分數排名格式
        private ScoreRankSortListInfo ConvertToScoreInfo(CharacterRankSortListInfo source)
        {
            // Null source list entries are skipped, so indexes in the result can differ from the
            // source. A null My stays null, and a null List becomes an empty list.
            ScoreRankSortListInfo info = new ScoreRankSortListInfo
            {
                ErrString = source.ErrString,
                e = source.e,
                List = new List<ScoreRankSortList>(source.List != null ? source.List.Count : 0),
                My = source.My != null ? ToScoreEntry(source.My) : null,
            };
            if (source.List != null)
            {
                for (int i = 0; i < source.List.Count; i++)
                {
                    CharacterRankSortList src = source.List[i];
                    if (src != null) info.List.Add(ToScoreEntry(src));
                }
            }
            return info;
        }

        /// <summary>
        /// CharacterScore is copied into TotalScore; the other listed fields are copied unchanged.
        /// </summary>
        private ScoreRankSortList ToScoreEntry(CharacterRankSortList src)
        {
            return new ScoreRankSortList
            {
                SortID = src.SortID,
                Account = src.Account,
                Nickname = src.Nickname,
                Icon = src.Icon,
                TotalScore = src.CharacterScore,
                GuildName = src.GuildName,
            };
        }

        // 點擊自己的「分數排名」列表項 → 滾動到自己的排名位置
        private void OnClickSelfScore()
        {
            // The score view is given its own SelfRanking value to decide where to scroll.
            _scoreView.ScrollToSelf(_scoreView.SelfRanking);
        }

        // 點擊自己的「角色排名」列表項 → 滾動到自己的排名位置
        private void OnClickSelfCharacter()
        {
            _characterView.ScrollToSelf(_characterView.SelfRanking);
        }
        #endregion

        #region 玩家資料浮層
        // 伺服器玩家詳細資料回覆 → 開啟玩家資訊浮層
        private void OpenPlayerDataFrame(ResultStatisticsInfo info)
        {
            // Both the server reply and the row stored by CheckPlayerInfo are required: the
            // statistics come from the reply, the nickname and icon from the stored row.
            if (info == null || _pendingPlayerInfo == null)
            {
                return;
            }

            // LeagueName is always "-"; the numbers are turned into strings here, and the
            // most-used character is resolved to a localized name.
            PlayerDisplayData data = new PlayerDisplayData
            {
                Account = info.PlayerAccount,
                ID = $"ID:{info.PlayerAccount}",
                NickName = _pendingPlayerInfo.NickName,
                LeagueName = "-",
                Points = info.RankScore.ToString(),
                Wins = info.Wins.ToString(),
                TotalBattles = info.TotalGames.ToString(),
                CollectedSkills = info.HaveSkillCount.ToString(),
                HighestRank = info.RankType,
                HighestWinStreak = info.HighestWinStreak.ToString(),
                MostUsedCharacter = GetCharacterName(info.MostUseCharacterID)
            };

            _playerDataFrame.UpdateIcon(_pendingPlayerInfo.Icon);
            _playerDataFrame.Show(data);
        }

        // 查詢角色名稱
        private string GetCharacterName(int id)
        {
            // An ID with no table row gives an empty name instead of a key lookup.
            CharacterClass characterClass = CharacterTable.Inst.FindDataByID(id);
            if (characterClass == null)
            {
                return string.Empty;
            }

            // The character's name ID is turned into a string and used as the localization key.
            return LocalizationMGR.Inst.GetLocalizedString($"{characterClass.CHARACTERS_NAME_ID}");
        }
        #endregion

        #region 頁面關閉
        // 關閉頁面
        private void OnClose()
        {
            // Navigates to the lobby and records the position before hiding. Hiding clears both
            // caches.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }
        #endregion

        // 目前分頁（true=分數排名 / false=角色排名）
        private bool _isScoreTab = true;

        // 角色排名快取，key: characterID（0=伺服器整體積分排名）
        private readonly Dictionary<int, CharacterRankSortListInfo> _characterCacheByID = new Dictionary<int, CharacterRankSortListInfo>();
    }
}
