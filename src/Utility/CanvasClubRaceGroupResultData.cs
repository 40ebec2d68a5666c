/*
 * Drives a result panel that shows per-round skill statistics and sword and shield totals for the
 * local player and the opponent after a club race group match. When a TableResultSetData event
 * arrives, it walks GameData.Inst.TableFinishInfo.TableResults twice. The first pass builds one
 * sorted skill list and one TotalInfo per player into the self or enemy round lists, and the
 * second pass hands each list with its matching total to ResultStatisticsBuilder.Apply. After
 * that, the round buttons and the self/enemy tabs only swap which stored round list feeds the two
 * loop scroll views and which total feeds the texts, tracked by currentRoundIndex and
 * isShowingSelf. Lobby entry, the match-out effect and explicit events hide the panel, and
 * HideCanvas puts tabs, round highlight and texts back to round one on the self side.
 */
using DG.Tweening;
using QUAMEDOR;
using Spine.Unity;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// Besides the UI clicks, the three OnEventTrigger overloads are the only entry points; only
    /// the ClubRaceGroupResultDataEvent handler loads data.
    /// </summary>
    public class CanvasClubRaceGroupResultData : BaseUIController,
        Event.IEventListener<ClubRaceGroupResultDataEvent>,
        Event.IEventListener<LobbyEvent>,
        Event.IEventListener<FightMatchCharacterEvent>
    {
        /// <summary>
        /// Keys passed to LocalizationMGR in SetLocalizedText; each fills one title text every time
        /// the panel opens.
        /// </summary>
        private const string LocalizationKeyResultTitle = "8210";
        private const string LocalizationKeySelfTitle = "8215";
        private const string LocalizationKeyEnemyTitle = "8268";
        private const string LocalizationKeyValid = "8212";
        private const string LocalizationKeyOverflow = "8213";
        private const string LocalizationKeyTotalAllTitle = "8214";
        
        /// <summary>
        /// Gate for the round buttons. A click handler clears it before loading a round, and either
        /// SortRoundData or the handler's own fallback sets it again, so a click arriving while it
        /// is false is ignored.
        /// </summary>
        bool isSortDataFinish = true;

        [SerializeField]
        private SpriteAtlas gameoverAtlas;

        Character character;
        BackgroundCloseActor backgroundCloseActor;
        CanvasGroup canvasGroupSelfData;
        CanvasGroup canvasGroupEnemyData;

        RectTransform selfDataContent;

        RectTransform enemyDataContent;


        Text txt_Sword;
        Text txt_Shield;

        ResultDataLoopVerticalScrollInitialize selfLoopVerticalScroll;
        ResultDataLoopVerticalScrollInitialize enemyLoopVerticalScroll;
        Image img_SelfData;
        Image img_EnemyData;

        List<ResultDataInfo> selfResultDataInfos;
        List<ResultDataInfo> enemyResultDataInfos;
        /// <summary>
        /// Last TotalInfo built for each side. It is used only as a fallback when currentRoundIndex
        /// is outside the per-round total lists, and SetTotalTxt shows zeros if it is still null.
        /// </summary>
        TotalInfo selfTotalInfo;
        TotalInfo enemyTotalInfo;

        /// <summary>
        /// One entry per player record found in the table results, appended in table-result order.
        /// Index i is then treated as round i by SortRoundData, SetData and the tab handlers, and
        /// ClearSortData empties all four lists together.
        /// </summary>
        private List<List<ResultDataInfo>> allRoundsSelfData = new();
        private List<List<ResultDataInfo>> allRoundsEnemyData = new();
        private List<TotalInfo> allRoundsSelfTotalInfo = new();
        private List<TotalInfo> allRoundsEnemyTotalInfo = new();
        
        /// <summary>
        /// Chooses which side's total SetData writes to the sword and shield texts; the tab
        /// handlers, ShowCanvas and HideCanvas set it.
        /// </summary>
        bool isShowingSelf = true;

        Image img_ResultTitle;
        Text txt_ResultTitle;

        Button btn_Round1;
        Button btn_Round2;
        Button btn_Round3;

        GameObject btn_BackLobby;
        /// <summary>
        /// Round whose lists are on screen; set back to 0 on clear, on hide and after every
        /// rebuild.
        /// </summary>
        int currentRoundIndex = 0;

        /// <summary>
        /// Tab backgrounds: sprite_select marks the active self or enemy tab and sprite_defualt the
        /// other; both are assigned in the inspector.
        /// </summary>
        public Sprite sprite_defualt;
        public Sprite sprite_select;

        /// <summary>
        /// Filled in InitializeUI in round order (index 0 to 2), so SetButton can address a round
        /// button by its index.
        /// </summary>
        List<Image> img_buttonList = new List<Image>();
        List<Text> txt_buttonList = new List<Text>();

        Text txt_selfTitle;
        Text txt_enemyTitle;
        Text txt_ValidTitle;
        Text txt_Overflow;
        Text txt_BattleResultTitle;
        Text txt_totalAllTitle;

        /// <summary>
        /// Clears the total texts and hides the result title image. It is called before a round is
        /// loaded and at the end of HideCanvas, so the previous round's numbers do not linger.
        /// </summary>
        void Reset()
        {
            txt_Shield.text = "";
            txt_Sword.text = "";

            img_ResultTitle.gameObject.SetActive(false);
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                // Entering the lobby drops all round data as well as hiding, so a later open
                // without new results finds empty lists and skips loading a round.
                case LobbyEventType.OnLobbyEnter:
                    HideCanvas();
                    ClearSortData();
                    break;
            }
        }

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            
            switch (events.Type)
            {
                // The match-out effect only hides; stored rounds survive, so the panel can be
                // shown again with the same data.
                case FightMatchCharacterEventType.OnMatchOutEffect:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(ClubRaceGroupResultDataEvent events)
        {
            switch (events.Type)
            {
                case ClubRaceGroupResultDataEventType.ResetData:
                    ClearSortData();
                    break;
                case ClubRaceGroupResultDataEventType.ShowCanvas:
                    ShowCanvas();
                    
                    break;

                case ClubRaceGroupResultDataEventType.HideCanvas:
                    HideCanvas();
                    break;
                    
                // Rebuilds everything from GameData.Inst.TableFinishInfo. Earlier rounds are
                // cleared first because SetTotal and SetSkillIDs only append.
                case ClubRaceGroupResultDataEventType.TableResultSetData:
                {
                    ClearSortData();
                    
                    // First pass: each player in a result with a non-empty player list gets a
                    // fresh list and TotalInfo. These are filed under self when the player's
                    // Account matches the user's, and under enemy otherwise. A result with a null
                    // or empty Players list adds nothing, which shifts the entries of later
                    // results to lower indices.
                    for (int i = 0; i < GameData.Inst.TableFinishInfo.TableResults.Count; i++)
                    {
                        if (GameData.Inst.TableFinishInfo.TableResults[i].Players != null &&
                            GameData.Inst.TableFinishInfo.TableResults[i].Players.Count > 0)
                        {
                            foreach (Player player in GameData.Inst.TableFinishInfo.TableResults[i].Players)
                            {
                                if (player.Account == GameData.Inst.UserPlayerData.Account)
                                {
                                    selfResultDataInfos = new List<ResultDataInfo>();
                                    selfTotalInfo = new TotalInfo();
                                    
                                    SetTotal(selfTotalInfo, player, allRoundsSelfTotalInfo);
                                    SetSkillIDs(selfResultDataInfos, player, allRoundsSelfData);
                                }
                                else
                                {
                                    enemyResultDataInfos = new List<ResultDataInfo>();
                                    enemyTotalInfo = new TotalInfo();
                                    
                                    SetTotal(enemyTotalInfo, player, allRoundsEnemyTotalInfo);
                                    SetSkillIDs(enemyResultDataInfos, player, allRoundsEnemyData);
                                }
                            }
                        }
                    }
                    
                    // Second pass reuses the result index i as the index into the lists built
                    // above, so list i matches result i only when every earlier result added
                    // exactly one self and one enemy entry. For example, if results 0 and 1 each
                    // hold the user and one opponent, allRoundsSelfData[1] is filled from the
                    // user's record in result 1.
                    for (int i = 0; i < GameData.Inst.TableFinishInfo.TableResults.Count; i++)
                    {
                        if (GameData.Inst.TableFinishInfo.TableResults[i].Players != null &&
                            GameData.Inst.TableFinishInfo.TableResults[i].Players.Count > 0)
                        {
                            foreach (Player player in GameData.Inst.TableFinishInfo.TableResults[i].Players)
                            {
                                if (player.Account == GameData.Inst.UserPlayerData.Account)
                                {
                                    // SetTotal and SetSkillIDs add one entry each per player, so
                                    // these counts move together; the check skips indices the
                                    // first pass never filled.
                                    if (i < allRoundsSelfData.Count && i < allRoundsSelfTotalInfo.Count)
                                    {
                                        SetResultSkillIDs(allRoundsSelfData[i], player, i, true);
                                    }
                                }
                                else
                                {
                                    if (i < allRoundsEnemyData.Count && i < allRoundsEnemyTotalInfo.Count)
                                    {
                                        SetResultSkillIDs(allRoundsEnemyData[i], player, i, false);
                                    }
                                }
                            }
                        }
                    }
                    currentRoundIndex = 0;
                    
                    
                    // Round 0 is shown only when both sides have data; otherwise the scroll views
                    // keep whatever they last held.
                    if (allRoundsSelfData.Count > 0 && allRoundsEnemyData.Count > 0)
                    {
                        selfResultDataInfos = allRoundsSelfData[currentRoundIndex];
                        enemyResultDataInfos = allRoundsEnemyData[currentRoundIndex];
                        SetData();
                    }
                    // The lifted comparison is false when TableFinishInfo or TableResults is null,
                    // so round 3 stays disabled unless a third result exists.
                    bool enable = GameData.Inst.TableFinishInfo?.TableResults?.Count > 2;
                    btn_Round3.interactable = enable;
                    break;
                }
            }
        }

        // 處理單個回合的總結數據（新增單個回合）
        private void SetTotal(TotalInfo totalInfo, Player player, List<TotalInfo> allRoundsTotalInfo)
        {
            // FillTotal populates the caller's fresh TotalInfo from the player's record. That same
            // object is then stored as this round's total, so the selfTotalInfo or enemyTotalInfo
            // field and the new list entry are one instance.
            ResultStatisticsBuilder.FillTotal(totalInfo, player);
            allRoundsTotalInfo.Add(totalInfo);
        }

        // 處理結果技能 ID（指定回合設定）
        private void SetResultSkillIDs(List<ResultDataInfo> resultDataInfos, Player player, int roundIndex, bool isSelf)
        {
            // Looks up the total that SetTotal stored at the same index. A missing entry yields
            // null, and the list is left as SetSkillIDs built it.
            TotalInfo roundTotalInfo = isSelf
                ? (roundIndex < allRoundsSelfTotalInfo.Count ? allRoundsSelfTotalInfo[roundIndex] : null)
                : (roundIndex < allRoundsEnemyTotalInfo.Count ? allRoundsEnemyTotalInfo[roundIndex] : null);

            if (roundTotalInfo == null)
                return;

            // Apply gets the sorted, de-duplicated list stored in allRoundsSelfData or
            // allRoundsEnemyData together with that round's total, so whatever it writes into the
            // list is what the scroll views later show.
            ResultStatisticsBuilder.Apply(resultDataInfos, player, roundTotalInfo);
        }

        /// <summary>
        /// Switches the displayed round. An index outside either side's list only reopens the
        /// isSortDataFinish gate and leaves the current round on screen. For a valid index it swaps
        /// in both sides' lists for that round and redraws through SetData.
        /// </summary>
        async void SortRoundData(int roundIndex)
        {
            if (roundIndex < 0 || roundIndex >= allRoundsSelfData.Count || roundIndex >= allRoundsEnemyData.Count)
            {
                isSortDataFinish = true;
                return;
            }

            currentRoundIndex = roundIndex;
            selfResultDataInfos = allRoundsSelfData[roundIndex];
            enemyResultDataInfos = allRoundsEnemyData[roundIndex];
            
            SetData();
            
            // Reopens the round buttons that OnClickRound1 to OnClickRound3 closed.
            isSortDataFinish = true;
        }

        private void SetData()
        {
            // Both scroll views get their list for the current round even though only one is
            // visible, so switching tabs later needs no reload.
            selfLoopVerticalScroll.SetListBank(selfResultDataInfos);
            enemyLoopVerticalScroll.SetListBank(enemyResultDataInfos);
            
            // Queues a layout rebuild of each content rect after its list has changed.
            BaseService.LayoutRebuildBatcher.RequestRebuild(selfDataContent);
            BaseService.LayoutRebuildBatcher.RequestRebuild(enemyDataContent);
            
            // 设置总结总数 (根據目前正在顯示的玩家)
            if (isShowingSelf)
            {
                // Prefers the stored total for the current round, falling back to the last built
                // total, which SetTotalTxt turns into zeros when null.
                if (currentRoundIndex >= 0 && currentRoundIndex < allRoundsSelfTotalInfo.Count)
                {
                    SetTotalTxt(allRoundsSelfTotalInfo[currentRoundIndex]);
                }
                else
                {
                    SetTotalTxt(selfTotalInfo);
                }
            }
            else
            {
                if (currentRoundIndex >= 0 && currentRoundIndex < allRoundsEnemyTotalInfo.Count)
                {
                    SetTotalTxt(allRoundsEnemyTotalInfo[currentRoundIndex]);
                }
                else
                {
                    SetTotalTxt(enemyTotalInfo);
                }
            }
        }


        /// <summary>
        /// Resolves every child widget by name through Utilities.Select and RootTransformCache,
        /// adding the component where GetOrAddComponent is used. img_ResultTitle, Txt_ResultTitle
        /// and the round buttons use GetComponent, so those objects must already carry it. This
        /// must run before InitializeUIClickEvent, which uses backgroundCloseActor and the round
        /// buttons.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            character = GetComponent<Character>();
            // Prepares the Character whose CharacterScale modules ShowCanvas and HideCanvas look
            // up.
            character.Initialization();

            backgroundCloseActor = Utilities.Select(RootTransformCache, this.transform, "BackgroundCloseFullScreenScaler")
                .GetOrAddComponent<BackgroundCloseActor>();
            backgroundCloseActor.InitializeUI();
            canvasGroupSelfData = Utilities.Select(RootTransformCache, this.transform, "SelfData").GetOrAddComponent<CanvasGroup>();
            canvasGroupEnemyData = Utilities.Select(RootTransformCache, this.transform, "EnemyData").GetOrAddComponent<CanvasGroup>();
            selfLoopVerticalScroll = Utilities.Select(RootTransformCache, this.transform, "SelfLoopVerticalScroll").GetOrAddComponent<ResultDataLoopVerticalScrollInitialize>();
            enemyLoopVerticalScroll = Utilities.Select(RootTransformCache, this.transform, "EnemyLoopVerticalScroll").GetOrAddComponent<ResultDataLoopVerticalScrollInitialize>();
            selfDataContent = Utilities.Select(RootTransformCache, this.transform, "SelfDataContent").GetOrAddComponent<RectTransform>();
            enemyDataContent = Utilities.Select(RootTransformCache, this.transform, "EnemyDataContent").GetOrAddComponent<RectTransform>();
            // Initializes the scroll helpers before any SetListBank call in SetData.
            selfLoopVerticalScroll.Initialize();
            enemyLoopVerticalScroll.Initialize();

            btn_BackLobby = Utilities.Select(RootTransformCache, this.transform, "btn_BackLobby");

            txt_Sword = Utilities.Select(RootTransformCache, this.transform, "txt_Sword").GetOrAddComponent<Text>();
            txt_Shield = Utilities.Select(RootTransformCache, this.transform, "txt_Shield").GetOrAddComponent<Text>();

            img_SelfData = Utilities.Select(RootTransformCache, this.transform, "img_SelfData").GetOrAddComponent<Image>();
            img_EnemyData = Utilities.Select(RootTransformCache, this.transform, "img_EnemyData").GetOrAddComponent<Image>();
            img_ResultTitle = Utilities.Select(RootTransformCache, transform, "img_ResultTitle").GetComponent<Image>();
            txt_ResultTitle = Utilities.Select(RootTransformCache, transform, "Txt_ResultTitle").GetComponent<Text>();

            btn_Round1 = Utilities.Select(RootTransformCache, transform, "btn_Round1").GetComponent<Button>();
            btn_Round2 = Utilities.Select(RootTransformCache, transform, "btn_Round2").GetComponent<Button>();
            btn_Round3 = Utilities.Select(RootTransformCache, transform, "btn_Round3").GetComponent<Button>();
            
            // Filled in round order. If a button lacks the img_Round child, Find returns null and
            // the null-conditional stores null in that slot.
            img_buttonList.Add(btn_Round1.transform.Find("img_Round")?.GetComponent<Image>());
            img_buttonList.Add(btn_Round2.transform.Find("img_Round")?.GetComponent<Image>());
            img_buttonList.Add(btn_Round3.transform.Find("img_Round")?.GetComponent<Image>());
            
            txt_buttonList.Add(btn_Round1.transform.Find("img_Round/txt_round")?.GetComponent<Text>());
            txt_buttonList.Add(btn_Round2.transform.Find("img_Round/txt_round")?.GetComponent<Text>());
            txt_buttonList.Add(btn_Round3.transform.Find("img_Round/txt_round")?.GetComponent<Text>());
            
            // Highlights round 1 now; this has to come after both lists are filled because
            // SetButton walks them.
            SetButton(0);

            txt_selfTitle = Utilities.Select(RootTransformCache, transform, "txt_selfTitle").GetOrAddComponent<Text>();
            txt_enemyTitle = Utilities.Select(RootTransformCache, transform, "txt_enemyTitle").GetOrAddComponent<Text>();
            txt_ValidTitle = Utilities.Select(RootTransformCache, transform, "txt_ValidTitle").GetOrAddComponent<Text>();
            txt_Overflow = Utilities.Select(RootTransformCache, transform, "txt_Overflow").GetOrAddComponent<Text>();
            txt_BattleResultTitle = Utilities.Select(RootTransformCache, transform, "img_Title/txt_ResultTitle").GetOrAddComponent<Text>();
            // This lookup is the only one guarded with ?., and SetLocalizedText checks the field
            // for null before writing to it.
            txt_totalAllTitle = Utilities.Select(RootTransformCache, transform, "txt_totalAllTitle")?.GetOrAddComponent<Text>();

        }


        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // Back, the self tab and the enemy tab use ClickEventWithSound components added here;
            // the back button and a background close both end in HideCanvas.
            Utilities.Select(RootTransformCache, this.transform, "btn_BackLobby").AddComponent<ClickEventWithSound>().OnClickCall = DoBack;
            Utilities.Select(RootTransformCache, this.transform, "btn_SelfData").AddComponent<ClickEventWithSound>().OnClickCall = ShowSelfData;
            Utilities.Select(RootTransformCache, this.transform, "btn_EnemyData").AddComponent<ClickEventWithSound>().OnClickCall = ShowEnemyData;

            backgroundCloseActor.CloseCallback = OnBack;

            if (btn_Round1 != null)
            {
                // RemoveAllListeners runs first, so running this again leaves exactly one handler
                // on each round button.
                btn_Round1.onClick.RemoveAllListeners();
                btn_Round1.onClick.AddListener(() => OnClickRound1());
            }

            if (btn_Round2 != null)
            {
                btn_Round2.onClick.RemoveAllListeners();
                btn_Round2.onClick.AddListener(() => OnClickRound2());
            }

            if (btn_Round3 != null)
            {
                btn_Round3.onClick.RemoveAllListeners();
                btn_Round3.onClick.AddListener(() => OnClickRound3());
            }
        }


        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Subscribes to the three event types handled above; UnregisterEvent removes the same
            // three.
            Event.EventMGR.Subscribe<ClubRaceGroupResultDataEvent>(this);
            Event.EventMGR.Subscribe<LobbyEvent>(this);
            Event.EventMGR.Subscribe<FightMatchCharacterEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Event.EventMGR.UnSubscribe<ClubRaceGroupResultDataEvent>(this);
            Event.EventMGR.UnSubscribe<LobbyEvent>(this);
            Event.EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden; HideCanvas also sets the tabs, round highlight and texts to their
            // round-one, self-side state.
            HideCanvas();
        }

        /// <summary>
        /// Opens on the self tab at round 1. SortRoundData(0) runs after isShowingSelf is set so
        /// that SetData writes the self total. The explicit SetTotalTxt below covers the case where
        /// no round data exists and SortRoundData was skipped.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            backgroundCloseActor.OpenBackgroundClose();

            SetLocalizedText();
            
            isShowingSelf = true;
            SetShow(self: 1, enemy: 0);

            if (allRoundsSelfData.Count > 0 && allRoundsEnemyData.Count > 0)
            {
                SortRoundData(0);
            }
            
            // Same rule as in the TableResultSetData case: round 3 is usable only with more than
            // two table results.
            btn_Round3.interactable =  GameData.Inst.TableFinishInfo?.TableResults?.Count > 2;

            // Plays the opening scale on each CharacterScale module; HideCanvas runs DoScaleOut on
            // the same modules.
            foreach (var item in character.FindModules<CharacterScale>())
                item.DoScale();
            
            if (currentRoundIndex >= 0 && currentRoundIndex < allRoundsSelfTotalInfo.Count) {
                SetTotalTxt(allRoundsSelfTotalInfo[currentRoundIndex]);
            }else{
                SetTotalTxt(selfTotalInfo);
            }
            
            // Sets the self content's y and z to 0 while keeping x, so reopening does not keep the
            // earlier scroll offset; the enemy content is left where it was.
            var content = selfLoopVerticalScroll.transform.Find("Viewport/SelfDataContent")?.GetComponent<RectTransform>();
            if (content != null)
            {
                content.localPosition = new Vector3(content.localPosition.x, 0f, 0f);
            }
        }

        /// <summary>
        /// Before hiding, restores the self-tab visuals (dark title text on the selected tab, white
        /// on the other), the round 1 highlight and isShowingSelf, so the next ShowCanvas starts
        /// from a known state. Stored round lists are kept; only ClearSortData removes them.
        /// </summary>
        public override void HideCanvas()
        {
            txt_selfTitle.color = new Color32(53, 53, 53, 255);
            txt_enemyTitle.color = new Color32(255, 255, 255, 255);
            img_SelfData.sprite = sprite_select;
            img_EnemyData.sprite = sprite_defualt;
            isShowingSelf = true;
            SetShow(self: 1, enemy: 0);
            SetButton(0);
            base.HideCanvas();
            foreach (var item in character.FindModules<CharacterScale>())
                item.DoScaleOut();

            currentRoundIndex = 0;
            // Turned back on here; ShowCanvas and the TableResultSetData case recompute it from
            // the table result count.
            btn_Round3.interactable = true;

            // The back-to-lobby object is deactivated whenever the panel hides.
            btn_BackLobby.SetActive(false);
            
            Reset();
        }

        void DoBack()
        {
            HideCanvas();
            
        }

        // 清理单独回合数据
        private void ClearSortData()
        {
            // Empties all four per-round lists together so their indices stay aligned. The display
            // lists and the last totals in selfTotalInfo and enemyTotalInfo are not touched.
            allRoundsSelfTotalInfo.Clear();
            allRoundsEnemyTotalInfo.Clear();
            allRoundsSelfData.Clear();
            allRoundsEnemyData.Clear();
            currentRoundIndex = 0;
        }

        /// <summary>
        /// Self tab, mirroring ShowEnemyData with the sides swapped. It only changes which
        /// CanvasGroup is visible and which total is shown, because SetData has already fed both
        /// scroll views.
        /// </summary>
        void ShowSelfData()
        {

            isShowingSelf = true;
            img_SelfData.sprite = sprite_select;
            img_EnemyData.sprite = sprite_defualt;
            SetShow(1, 0);
            txt_selfTitle.color = new Color32(53, 53, 53, 255);
            txt_enemyTitle.color = new Color32(255, 255, 255, 255);
            
            if (currentRoundIndex >= 0 && currentRoundIndex < allRoundsSelfTotalInfo.Count) {
                SetTotalTxt(allRoundsSelfTotalInfo[currentRoundIndex]);
            } else {
                SetTotalTxt(selfTotalInfo);
            }
            
            // Sets the scroll position to 0 each time the tab is chosen, so the tab does not keep
            // its previous position.
            selfLoopVerticalScroll.GetComponent<UnityEngine.UI.LoopScrollRect>().verticalNormalizedPosition = 0f;
        }

        void ShowEnemyData()
        {
            isShowingSelf = false;
            img_SelfData.sprite =  sprite_defualt;
            img_EnemyData.sprite = sprite_select;
            SetShow(0, 1);
            txt_selfTitle.color = new Color32(255, 255, 255, 255);
            txt_enemyTitle.color = new Color32(53, 53, 53, 255);
            
            if (currentRoundIndex >= 0 && currentRoundIndex < allRoundsEnemyTotalInfo.Count)
            {
                SetTotalTxt(allRoundsEnemyTotalInfo[currentRoundIndex]);
            }
            else
            {
                SetTotalTxt(enemyTotalInfo);
            }
            enemyLoopVerticalScroll.GetComponent<UnityEngine.UI.LoopScrollRect>().verticalNormalizedPosition= 0f;
        }


        /// <summary>
        /// Hides this panel, then creates the round-match, fight-match and fight-loading objects,
        /// each inside the callback of the one before, and finally triggers
        /// OpenFightMatchCharacter.
        /// </summary>
        void OnClickAgain()
        {
            HideCanvas();

            BaseCreate.Inst.CloneClubRaceGroupRoundMatchCharacter(() => {
                BaseCreate.Inst.CloneFightMatchCharacter(() => {
                    BaseCreate.Inst.CloneFightLoading(() => {
                        FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter);
                    }); 
                }); 
            }); 
        }

        void OnBack()
        {
            HideCanvas();
        }

        /// <summary>
        /// All three round handlers follow one pattern. They ignore the click while a round is
        /// loading or the title text is missing, then clear the totals and title image and set the
        /// title. The round loads only if TableResults has an entry at that index; otherwise the
        /// gate reopens at once. SetButton runs even when SortRoundData finds the stored lists too
        /// short, so the highlight can move without the data changing.
        /// </summary>
        void OnClickRound1()
        {

            if (isSortDataFinish && txt_ResultTitle != null) {
                isSortDataFinish = false;
                Reset();
                txt_ResultTitle.text = "Round1";
                if(GameData.Inst.TableFinishInfo != null && GameData.Inst.TableFinishInfo.TableResults.Count > 0){
                     SortRoundData(0);
                    SetButton(0);
                }else{
                
                    isSortDataFinish = true;
                }
            }
        }

        void OnClickRound2()
        {

            if (isSortDataFinish && txt_ResultTitle != null) {
                isSortDataFinish = false;
                Reset();
                txt_ResultTitle.text = "Round2";
                // Round 2 needs at least two table results.
                if(GameData.Inst.TableFinishInfo != null && GameData.Inst.TableFinishInfo.TableResults.Count > 1){
                    SortRoundData(1);
                    SetButton(1);
                }else{
                    isSortDataFinish = true;
                }
            }

        }

        void OnClickRound3()
        {

            if (isSortDataFinish && txt_ResultTitle != null) {
                isSortDataFinish = false;
                Reset();
                txt_ResultTitle.text = "Round3";
                // Round 3 needs a third table result, which also decides whether its button is
                // interactable.
                if(GameData.Inst.TableFinishInfo != null && GameData.Inst.TableFinishInfo.TableResults.Count > 2){
                    SortRoundData(2);
                    SetButton(2);
                }else{
                   isSortDataFinish = true;
                }
            }
        }
        /// <summary>
        /// Reads the title texts from LocalizationMGR on every open, so a language change appears
        /// at the next ShowCanvas.
        /// </summary>
        void SetLocalizedText()
        {
            txt_BattleResultTitle.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyResultTitle);
            txt_selfTitle.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeySelfTitle);
            txt_enemyTitle.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyEnemyTitle);
            txt_ValidTitle.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyValid);
            txt_Overflow.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyOverflow);
            if (txt_totalAllTitle != null)
            {
                txt_totalAllTitle.text = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyTotalAllTitle);
            }
        }

        void SetTotalTxt(TotalInfo TotalInfo)
        {
            // A null total shows "0" for both values instead of leaving the previous round's
            // numbers.
            if(TotalInfo != null){
                txt_Shield.text = TotalInfo.ShieldStr;
                txt_Sword.text = TotalInfo.SwordStr;
            }else{
                txt_Shield.text = "0";
                txt_Sword.text = "0";
            }
        
        }

        void SetShow(int self = 1, int enemy = 0)
        {
            // The int arguments become the CanvasGroup alpha directly, and only the value 1 also
            // enables interaction and raycasts, so 0 hides a group both visually and from clicks.
            // Every caller passes 1 for one side and 0 for the other.
            canvasGroupSelfData.alpha = self;
            canvasGroupSelfData.interactable = self == 1;
            canvasGroupSelfData.blocksRaycasts = self == 1;

            canvasGroupEnemyData.alpha = enemy;
            canvasGroupEnemyData.interactable = enemy == 1;
            canvasGroupEnemyData.blocksRaycasts = enemy == 1;
        }
        /// <summary>
        /// 設定結果技能ID        
        /// </summary>
        void SetSkillIDs(List<ResultDataInfo> resultDataInfos, Player player, List<List<ResultDataInfo>> allRoundsData)
        {
            // Builds one row per distinct positive SkillID in player.Statistics; IDs of 0 or less
            // are skipped, and a repeated SkillID keeps only its first row. Each row copies the
            // player's account, character and skin and starts with BuffID -1. Its SkillType comes
            // from SkillTable and stays -1 when the skill is not found.
            foreach (var skill in player.Statistics)
            {
                if (skill.SkillID <= 0)
                    continue;

                // Linear search of the rows built so far; it is what drops later statistics with
                // an already seen SkillID.
                if (resultDataInfos.FirstOrDefault(info => info.SkillID == skill.SkillID) == null)
                {
                    ResultDataInfo resultDataInfo = new ResultDataInfo();
                    resultDataInfo.Account = player.Account;
                    resultDataInfo.CharacterID = player.CharacterID;
                    resultDataInfo.CharacterSkinID = player.CharacterSkinID;
                    resultDataInfo.SkillID = skill.SkillID;
                    resultDataInfo.BuffID = -1;
                    
                    SkillClass findSkill = Utility.Singleton.Singleton<SkillTable>.Inst.FindDataByID(skill.SkillID);
                    resultDataInfo.SkillType = -1;
                    if (findSkill != null)
                    {
                        resultDataInfo.SkillType = findSkill.SKILL_TYPE;
                    }
                    // IsInvincibleDisplay is passed findSkill even when the table lookup returned
                    // null.
                    resultDataInfo.IsInvincibleDisplay = ResultStatisticsBuilder.IsInvincibleDisplay(findSkill);

                    resultDataInfos.Add(resultDataInfo);
                }
            }

            // Sorts rows in ascending SkillID order; for example, statistics with IDs 30, 12, 30
            // and 0 yield rows 12 and 30, in that order.
            resultDataInfos.Sort((a, b) => a.SkillID.CompareTo(b.SkillID));
            
            // 将排序后的技能数据添加到回合列表中
            allRoundsData.Add(resultDataInfos);
        }

        /// <summary>
        /// Highlights the round button at index by enabling its img_Round image and giving its text
        /// opaque white. The others lose the image and get grey text at alpha 180, and an index
        /// outside 0 to 2 leaves every button unhighlighted.
        /// </summary>
        void SetButton(int index)
        {
            for (int i = 0; i < img_buttonList.Count; i++) {
                if(i == index){
                    img_buttonList[i].enabled = true;
                    txt_buttonList[i].color = new Color32(255, 255, 255, 255);
                }else{
                    img_buttonList[i].enabled = false;
                     txt_buttonList[i].color = new Color32(180, 180, 180, 180);
                }
            }
        }
    }
}
