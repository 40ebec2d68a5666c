/*
 * Drives the end-of-match statistics panel, which has one tab for the local player and one for the
 * opponents, and shows a result title image plus sword and shield totals. It is event-driven.
 * TableInitSetData stores the table's players and builds one row per skill for each side.
 * TableResultSetData then works out each side's totals and folds per-skill statistics into those
 * rows through ResultStatisticsBuilder. ShowCanvas displays the panel on the self tab. Hiding the
 * panel resets the tabs and the header. A playback event rebuilds the rows from the stored
 * players, so a replay's statistics start from zero rather than adding onto the previous values.
 */
using System.Collections.Generic;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Event;
using System;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// Each of the four event interfaces is subscribed in RegisterEvent and released in
    /// UnregisterEvent, and each one arrives through its own OnEventTrigger overload.
    /// </summary>
    public class CanvasResultData : BaseUIController, IEventListener<CanvasResultDataEvent>, IEventListener<LobbyEvent>,
        IEventListener<FightMatchCharacterEvent>, IEventListener<RecordEvent>
    {
        /// <summary>
        /// These are sprite names looked up in _gameoverAtlas. The three tab names switch the two
        /// tab buttons between their active and inactive looks, and the result names choose the
        /// title image.
        /// </summary>
        private const string SpriteSelfTabActive = "system_bt1_3";
        private const string SpriteEnemyTabActive = "system_bt1_4";
        private const string SpriteTabInactive = "system_bt1_5";
        private const string SpriteResultDefeat = "settlement_txt_defeat";
        private const string SpriteResultVictory = "settlement_txt_victory";
        private const string SpriteResultTie = "settlement_txt_tie";
        private const string SpriteResultFinish = "settlement_txt_finish";
        private const string SelfDataViewportPath = "Viewport/SelfDataContent";
        /// <summary>
        /// These are keys passed to LocalizationMGR in SetLocalizedText.
        /// </summary>
        private const string LocalizationKeyResultTitle = "8210";
        private const string MessageIdValid = "8212";
        private const string MessageIdOverflow = "8213";
        private const string MessageIdSelfDataTitle = "8215";
        private const string MessageIdEnemyDataTitle = "8268";
        private const string MessageIdQuitTitle = "8320";
        /// <summary>
        /// These are compared with Player.ResultType in UpdateResultTitleSprite. Any other value
        /// leaves the title sprite as it was.
        /// </summary>
        private const int ResultTypeDefeat = 0;
        private const int ResultTypeVictory = 1;
        private const int ResultTypeTie = 2;

        /// <summary>
        /// This is assigned in the inspector. Every tab and title sprite comes from this atlas, so
        /// a missing entry leaves the image without a sprite.
        /// </summary>
        [SerializeField] private SpriteAtlas _gameoverAtlas;
        private Character _character;
        private BackgroundCloseActor _backgroundCloseActor;
        private CanvasGroup _canvasGroupSelfData;
        private CanvasGroup _canvasGroupEnemyData;
        private RectTransform _selfDataContent;
        private RectTransform _enemyDataContent;
        private Text _txtSword;
        private Text _txtShield;
        private Text _txtValidTitle;
        private Text _txtOverflow;
        /// <summary>
        /// Each side has its own list view. InitializeUI initializes both before SetData gives them
        /// any rows.
        /// </summary>
        private ResultDataLoopVerticalScrollInitialize _selfLoopVerticalScroll;
        private ResultDataLoopVerticalScrollInitialize _enemyLoopVerticalScroll;
        private Image _imgSelfData;
        private Image _imgEnemyData;
        /// <summary>
        /// BuildSkillRows replaces these lists rather than clearing them. ResultStatisticsBuilder
        /// then changes the rows in place and may insert a passive row at index 0. Both lists must
        /// exist before any result data is applied.
        /// </summary>
        private List<ResultDataInfo> _selfResultDataInfos;
        private List<ResultDataInfo> _enemyResultDataInfos;
        /// <summary>
        /// These stay null until the first result or playback event. SetTotalTxt shows "0" for a
        /// null total.
        /// </summary>
        private TotalInfo _selfTotalInfo;
        private TotalInfo _enemyTotalInfo;
        /// <summary>
        /// The player list from the last TableInitSetData. It is kept so that a playback can
        /// rebuild fresh rows without a new init event.
        /// </summary>
        private List<Player> _tableInitPlayers;
        private Image _imgResultTitle;
        private Text _txtResultTitle;
        private Text _txtSelfDataTitle;
        private Text _txtEnemyDataTitle;
        private Text _txtQuitTitle;

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.OnQuit)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            if (events.Type == FightMatchCharacterEventType.OnMatchOutEffect)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            if (events.Type == RecordEventType.OnPlayBack)
            {
                HideCanvas();
                if (_tableInitPlayers != null)
                {
                    // Apply adds into the existing row values, so the rows are rebuilt first.
                    // Without this, the replayed results would be summed onto the previous match's
                    // numbers.
                    BuildSkillRows(_tableInitPlayers);
                }

                // Throws away the previous totals so the header does not carry them into the
                // replay.
                _selfTotalInfo = new TotalInfo();
                _enemyTotalInfo = new TotalInfo();
            }
        }

        public void OnEventTrigger(CanvasResultDataEvent events)
        {
            switch (events.Type)
            {
                case CanvasResultDataEventType.ShowCanvas:
                case CanvasResultDataEventType.ShowCanvasTest:
                    // In the ko game type, both show events are ignored and the panel stays
                    // hidden.
                    if (CacheData.Inst.GetCardGameType() == CardGameType.ko)
                        break;
                    ShowCanvas();
                    break;
                case CanvasResultDataEventType.HideCanvas:
                    HideCanvas();
                    break;
                case CanvasResultDataEventType.TableResultSetData:
                    OnTableResultSetData(events);
                    break;
                case CanvasResultDataEventType.TableInitSetData:
                    OnTableInitSetData(events);
                    break;
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // The localized labels are refreshed on every show, and SetShow with its defaults
            // selects the self tab.
            _backgroundCloseActor.OpenBackgroundClose();
            SetLocalizedText();
            SetShow();
            _imgResultTitle.gameObject.SetActive(true);
            foreach (var scale in _character.FindModules<CharacterScale>())
            {
                scale.DoScale();
            }

            // The panel always opens on the self tab, so the self totals are shown.
            SetTotalTxt(_selfTotalInfo);
            // Finds the self content under the scroll by path and moves it to y = 0, so each
            // opening starts from the same vertical position.
            var selfViewport = _selfLoopVerticalScroll.transform.Find(SelfDataViewportPath)
                ?.GetComponent<RectTransform>();
            selfViewport.localPosition = new Vector3(selfViewport.localPosition.x, 0, 0);
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            foreach (var scale in _character.FindModules<CharacterScale>())
            {
                scale.DoScaleOut();
            }

            // Reset returns the tabs, the header numbers and the title image to their hidden-state
            // defaults, ready for the next ShowCanvas.
            Reset();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _character = GetComponent<Character>();
            _character.Initialization();
            // Each element is found by child name through RootTransformCache. Most lookups add the
            // component if it is missing, so a child without the expected component still gets
            // one.
            _backgroundCloseActor = RootTransformCache.Select(transform, "BackgroundCloseFullScreenScaler")
                .GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _canvasGroupSelfData = RootTransformCache.Select(transform, "SelfData").GetOrAddComponent<CanvasGroup>();
            _canvasGroupEnemyData = RootTransformCache.Select(transform, "EnemyData").GetOrAddComponent<CanvasGroup>();
            _selfLoopVerticalScroll = RootTransformCache.Select(transform, "SelfLoopVerticalScroll")
                .GetOrAddComponent<ResultDataLoopVerticalScrollInitialize>();
            _enemyLoopVerticalScroll = RootTransformCache.Select(transform, "EnemyLoopVerticalScroll")
                .GetOrAddComponent<ResultDataLoopVerticalScrollInitialize>();
            _selfDataContent = RootTransformCache.Select(transform, "SelfDataContent").GetOrAddComponent<RectTransform>();
            _enemyDataContent = RootTransformCache.Select(transform, "EnemyDataContent").GetOrAddComponent<RectTransform>();
            _selfLoopVerticalScroll.Initialize();
            _enemyLoopVerticalScroll.Initialize();
            _txtSword = RootTransformCache.Select(transform, "txt_Sword").GetOrAddComponent<Text>();
            _txtShield = RootTransformCache.Select(transform, "txt_Shield").GetOrAddComponent<Text>();
            _txtValidTitle = RootTransformCache.Select(transform, "txt_ValidTitle").GetOrAddComponent<Text>();
            _txtOverflow = RootTransformCache.Select(transform, "txt_Overflow").GetOrAddComponent<Text>();
            _imgSelfData = RootTransformCache.Select(transform, "img_SelfData").GetOrAddComponent<Image>();
            _imgEnemyData = RootTransformCache.Select(transform, "img_EnemyData").GetOrAddComponent<Image>();
            // Unlike its neighbours, this lookup uses GetComponent and adds nothing, so the title
            // object must already have an Image.
            _imgResultTitle = RootTransformCache.Select(transform, "img_ResultTitle").GetComponent<Image>();
            var againButton = RootTransformCache.Select(transform, "btn_Again");
            // The retry button is hidden whenever it exists.
            againButton?.SetActive(false);
            _txtResultTitle = RootTransformCache.Select(transform, "txt_resultTitle").GetOrAddComponent<Text>();
            _txtSelfDataTitle = RootTransformCache.Select(transform, "txt_SelfDataTitle").GetOrAddComponent<Text>();
            _txtEnemyDataTitle = RootTransformCache.Select(transform, "txt_EnemyDataTitle").GetOrAddComponent<Text>();
            // The quit title is optional, which is why SetLocalizedText checks it for null.
            _txtQuitTitle = RootTransformCache.Select(transform, "txt_QuitTitle")?.GetOrAddComponent<Text>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            var selfDataButton = RootTransformCache.Select(transform, "btn_SelfData");
            selfDataButton
                .AddComponent<ClickEventWithSound>()
                .OnClickCall = ShowSelfData;
            var enemyDataButton = RootTransformCache.Select(transform, "btn_EnemyData");
            enemyDataButton
                .AddComponent<ClickEventWithSound>()
                .OnClickCall = ShowEnemyData;
            var backButton = RootTransformCache.Select(transform, "btn_QuitResultData");
            backButton
                .AddComponent<ClickEventWithSound>()
                .OnClickCall = OnBack;
            // Clicking the background and pressing the back button both go through OnBack, so both
            // hide the panel and handle the qualifying quit the same way.
            _backgroundCloseActor.CloseCallback = OnBack;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasResultDataEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasResultDataEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The panel starts hidden. This relies on the components looked up in InitializeUI.
            HideCanvas();
        }

        private void Reset()
        {
            _imgSelfData.sprite = _gameoverAtlas.GetSprite(SpriteSelfTabActive);
            _imgEnemyData.sprite = _gameoverAtlas.GetSprite(SpriteTabInactive);
            _txtShield.text = "";
            _txtSword.text = "";
            SetShow();
            _imgResultTitle.gameObject.SetActive(false);
        }

        private void OnTableResultSetData(CanvasResultDataEvent events)
        {
            // Both totals are recreated on every result event. Only the rows keep accumulated
            // values.
            _selfTotalInfo = new TotalInfo();
            _enemyTotalInfo = new TotalInfo();

            // An empty or null player list leaves the rows and views untouched, apart from the
            // fresh totals above.
            if (events.Players != null && events.Players.Count > 0)
            {
                foreach (var player in events.Players)
                {
                    // The local player is matched by account. Every other player is counted as
                    // enemy, so several opponents share one enemy list and one total.
                    if (player.Account == GameData.Inst.UserPlayerData.Account)
                    {
                        ResultStatisticsBuilder.FillTotal(_selfTotalInfo, player);
                        // The rows must already have been built by TableInitSetData or a playback,
                        // because Apply searches and changes this list.
                        ResultStatisticsBuilder.Apply(_selfResultDataInfos, player, _selfTotalInfo);
                        // Only the local player's result type sets the title image.
                        UpdateResultTitleSprite(player.ResultType);
                    }
                    else
                    {
                        ResultStatisticsBuilder.FillTotal(_enemyTotalInfo, player);
                        ResultStatisticsBuilder.Apply(_enemyResultDataInfos, player, _enemyTotalInfo);
                    }
                }

                SetData();
            }
        }

        private void UpdateResultTitleSprite(int resultType)
        {
            // The aspect flag is reset here because only the koFinish image turns it on.
            _imgResultTitle.preserveAspect = false;
            switch (CacheData.Inst.GetCardGameType())
            {
                // In the olympic game type, a tie is changed to a defeat and then handled by the
                // result switch below.
                case CardGameType.olympic when resultType == ResultTypeTie:
                    // 平手視為敗北，顯示失敗ui
                    resultType = ResultTypeDefeat;
                    break;
                // In koFinish, the result type is ignored and the finish image is always shown.
                case CardGameType.koFinish:
                    _imgResultTitle.sprite = _gameoverAtlas.GetSprite(SpriteResultFinish);
                    _imgResultTitle.preserveAspect = true;
                    return;
            }

            switch (resultType)
            {
                case ResultTypeDefeat:
                    _imgResultTitle.sprite = _gameoverAtlas.GetSprite(SpriteResultDefeat);
                    break;
                case ResultTypeVictory:
                    _imgResultTitle.sprite = _gameoverAtlas.GetSprite(SpriteResultVictory);
                    break;
                case ResultTypeTie:
                    _imgResultTitle.sprite = _gameoverAtlas.GetSprite(SpriteResultTie);
                    break;
            }
        }

        private void OnTableInitSetData(CanvasResultDataEvent events)
        {
            // Stored so that RecordEvent playback can call BuildSkillRows again with the same
            // players.
            _tableInitPlayers = events.Players;
            BuildSkillRows(events.Players);
        }

        private void BuildSkillRows(List<Player> players)
        {
            _selfResultDataInfos = new List<ResultDataInfo>();
            _enemyResultDataInfos = new List<ResultDataInfo>();
            // Builds one row per skill entry and splits the rows by account in the same way as
            // OnTableResultSetData. This method does not check players for null.
            foreach (var player in players)
            {
                if (player.Account == GameData.Inst.UserPlayerData.Account)
                {
                    SetSkillIDs(_selfResultDataInfos, player);
                }
                else
                {
                    SetSkillIDs(_enemyResultDataInfos, player);
                }
            }

            SetData();
        }
        
        private void SetData()
        {
            // Gives the current lists to the two list views and asks for a layout rebuild of both
            // content areas, so row heights follow the new data.
            _selfLoopVerticalScroll.SetListBank(_selfResultDataInfos);
            _enemyLoopVerticalScroll.SetListBank(_enemyResultDataInfos);
            BaseService.LayoutRebuildBatcher.RequestRebuild(_selfDataContent);
            BaseService.LayoutRebuildBatcher.RequestRebuild(_enemyDataContent);
        }

        private void SetSkillIDs(List<ResultDataInfo> resultDataInfos, Player player)
        {
            foreach (var skillEntry in player.SkillIDs)
            {
                var dataInfo = new ResultDataInfo
                {
                    Account = player.Account,
                    CharacterID = player.CharacterID,
                    SkillID = skillEntry[0],
                    BuffID = -1
                };

                var skillClass = SkillTable.Inst.FindDataByID(dataInfo.SkillID);
                // A skill missing from SkillTable keeps its row, with type -1 and no invincible
                // flag.
                dataInfo.SkillType = skillClass != null ? skillClass.SKILL_TYPE : -1;
                dataInfo.IsInvincibleDisplay = ResultStatisticsBuilder.IsInvincibleDisplay(skillClass);
                resultDataInfos.Add(dataInfo);
            }
            // Rows are sorted by ascending skill ID. For example, IDs 305, 102 and 210 become 102,
            // 210, 305. A passive row added later is inserted at index 0, ahead of this order.
            resultDataInfos.Sort((a, b) => a.SkillID.CompareTo(b.SkillID));
        }

        private void SetLocalizedText()
        {
            _txtValidTitle.text = LocalizationMGR.Inst.GetLocalizedString(MessageIdValid);
            _txtOverflow.text = LocalizationMGR.Inst.GetLocalizedString(MessageIdOverflow);
            _txtResultTitle.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyResultTitle);
            _txtSelfDataTitle.text = LocalizationMGR.Inst.GetLocalizedString(MessageIdSelfDataTitle);
            _txtEnemyDataTitle.text = LocalizationMGR.Inst.GetLocalizedString(MessageIdEnemyDataTitle);
            if (_txtQuitTitle != null)
            {
                _txtQuitTitle.text = LocalizationMGR.Inst.GetLocalizedString(MessageIdQuitTitle);
            }
        }
        private void SetTotalTxt(TotalInfo totalInfo)
        {
            // A null total shows "0" for both numbers. Otherwise the total's own strings are
            // shown.
            if (totalInfo != null)
            {
                _txtShield.text = totalInfo.ShieldStr;
                _txtSword.text = totalInfo.SwordStr;
            }
            else
            {
                _txtShield.text = "0";
                _txtSword.text = "0";
            }
        }

        /// <summary>
        /// The arguments act as on/off flags. Only the value 1 makes a group interactable and able
        /// to block raycasts, so the hidden tab cannot take clicks. The defaults show the self tab.
        /// </summary>
        private void SetShow(int self = 1, int enemy = 0)
        {
            _canvasGroupSelfData.alpha = self;
            _canvasGroupSelfData.interactable = self == 1;
            _canvasGroupSelfData.blocksRaycasts = self == 1;
            _canvasGroupEnemyData.alpha = enemy;
            _canvasGroupEnemyData.interactable = enemy == 1;
            _canvasGroupEnemyData.blocksRaycasts = enemy == 1;
        }
        private void ShowSelfData()
        {
            _imgSelfData.sprite = _gameoverAtlas.GetSprite(SpriteSelfTabActive);
            _imgEnemyData.sprite = _gameoverAtlas.GetSprite(SpriteTabInactive);
            SetShow();
            SetTotalTxt(_selfTotalInfo);
            // Resets the self list's scroll to normalized position 0 each time its tab is chosen.
            _selfLoopVerticalScroll.GetComponent<LoopScrollRect>().verticalNormalizedPosition = 0f;
        }
        private void ShowEnemyData()
        {
            _imgSelfData.sprite = _gameoverAtlas.GetSprite(SpriteTabInactive);
            _imgEnemyData.sprite = _gameoverAtlas.GetSprite(SpriteEnemyTabActive);
            SetShow(0, 1);
            // Switches the header to the enemy totals, which combine every non-local player.
            SetTotalTxt(_enemyTotalInfo);
            _enemyLoopVerticalScroll.GetComponent<LoopScrollRect>().verticalNormalizedPosition = 0f;
        }

        private void OnBack()
        {
            HideCanvas();
            // In qualifying games, leaving the results also ends the game and triggers a QuitRoom
            // event. In other game types, it only hides the panel.
            if (CacheData.Inst.GetCardGameType() == CardGameType.QualifyingGame)
            {
                GameData.Inst.QuitGame();
                GameEvent.Trigger(GameEventType.QuitRoom);
            }
        }
    }
}
