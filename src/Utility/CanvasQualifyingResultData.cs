/*
 * Shows the end-of-qualifying result panel, which compares the local player's and the opponent's
 * per-skill statistics one round at a time. When a QualifyingTableResultSetData event arrives, it
 * walks GameData's table results twice. The first pass appends one skill list and one TotalInfo
 * per player per table to the allRounds lists, matching the local player by account; the second
 * pass fills those lists with statistics through ResultStatisticsBuilder. SetData binds the chosen
 * round's lists to the two looping scroll views, refreshes the verdict text and shifts the layout
 * to make room for it, then shows sword and shield totals for the selected side. Round buttons,
 * the self/enemy tabs and lobby and match events switch rounds, switch sides, or hide and clear
 * the panel.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Spine.Unity;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using QUAMEDOR;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
namespace Utility
{
    /// <summary>
    /// Handles three event types; RegisterEvent subscribes to them and UnregisterEvent removes
    /// them, both on top of the base controller's own registration.
    /// </summary>
    public class CanvasQualifyingResultData : BaseUIController, IEventListener<CanvasResultDataEvent>, IEventListener<LobbyEvent>,IEventListener<FightMatchCharacterEvent>
    {
        #region Localization Keys
        /// <summary>
        /// Keys passed to LocalizationMGR in SetLocalizedText each time the panel is shown.
        /// </summary>
        private const string LocalizationKeyResultTitle = "8210";
        private const string LocalizationKeySelfTitle = "8215";
        private const string LocalizationKeyEnemyTitle = "8268";
        private const string LocalizationKeyValid = "8212";
        private const string LocalizationKeyOverflow = "8213";
        private const string LocalizationKeyTotalAllTitle = "8214";
        #endregion Localization Keys

        [SerializeField]
        private SpriteAtlas gameoverAtlas;

        /// <summary>
        /// Its CharacterScale modules are scaled in by ShowCanvas and scaled out by HideCanvas.
        /// </summary>
        private Character character;

        private BackgroundCloseActor backgroundCloseActor;

        private CanvasGroup canvasGroupSelfData;

        private CanvasGroup canvasGroupEnemyData;

        private RectTransform selfDataContent;

        private RectTransform enemyDataContent;

        private Text txt_Sword;

        private Text txt_Shield;

        private ResultDataLoopVerticalScrollInitialize selfLoopVerticalScroll;

        private ResultDataLoopVerticalScrollInitialize enemyLoopVerticalScroll;

        private Image img_SelfData;

        private Image img_EnemyData;

        /// <summary>
        /// The list currently bound to the self scroll view; after a round switch it is the same
        /// object as allRoundsSelfData[currentRoundIndex], not a copy.
        /// </summary>
        private List<ResultDataInfo> selfResultDataInfos;

        private List<ResultDataInfo> enemyResultDataInfos;

        /// <summary>
        /// The TotalInfo built most recently for the local player; used as the fallback total when
        /// currentRoundIndex has no entry in allRoundsSelfTotalInfo.
        /// </summary>
        private TotalInfo selfTotalInfo;

        private TotalInfo enemyTotalInfo;

        private Image img_ResultTitle;

        private Text txt_ResultTitle;

        private Button btn_Round1;

        private Button btn_Round2;

        private Button btn_Round3;

        private GameObject btn_BackLobby;

        /// <summary>
        /// Zero-based index shared by the allRounds lists and TableResults; ClearSortData,
        /// HideCanvas and each data build reset it to 0.
        /// </summary>
        private int currentRoundIndex;

        /// <summary>
        /// The selected tab image gets sprite_select and the other tab gets this sprite;
        /// HideCanvas, ShowSelfData and ShowEnemyData swap them.
        /// </summary>
        public Sprite sprite_defualt;

        public Sprite sprite_select;

        /// <summary>
        /// Blanks both totals and hides the title image; runs on hide and before every round
        /// switch, so if the switch is refused the totals stay empty until SetTotalTxt runs again.
        /// </summary>
        private void Reset()
        {
            txt_Shield.text = "";
            txt_Sword.text = "";
            img_ResultTitle.gameObject.SetActive(false);
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Returning to the lobby both hides the panel and drops all round data, so a later
            // show cannot reuse the previous match's rounds.
            if (events.Type == LobbyEventType.OpenLobby)
            {
                HideCanvas();

                ClearSortData();
            }
        }

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            // This only hides the panel; the round data stays, so showing it again displays the
            // same rounds.
            if (events.Type == FightMatchCharacterEventType.OnMatchOutEffect)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(CanvasResultDataEvent events)
        {
            switch (events.Type)
            {
                case CanvasResultDataEventType.ResetQualifyingData:
                    ClearSortData();
                    break;
                case CanvasResultDataEventType.ShowCanvasQualifying:
                    ShowCanvas();
                    break;
                case CanvasResultDataEventType.HideCanvas:
                    HideCanvas();
                    break;
                // Clears first because SetTotal and SetSkillIDs append to the allRounds lists, and
                // without the clear a second event would add rounds after the old ones.
                case CanvasResultDataEventType.QualifyingTableResultSetData:
                    ClearSortData();

                    // First pass: every table result counts as a round, and each player gets a
                    // fresh list and TotalInfo appended to their side. For example, three tables
                    // that each hold the user and one opponent give both sides three entries, at
                    // indexes 0 to 2 in table order. A table with null or empty Players adds
                    // nothing, so list positions then count only the tables that had players.
                    for (int i = 0; i < Singleton<GameData>.Inst.TableFinishInfo.TableResults.Count; i++)
                    {
                        if (Singleton<GameData>.Inst.TableFinishInfo.TableResults[i].Players != null && Singleton<GameData>.Inst.TableFinishInfo.TableResults[i].Players.Count > 0)
                        {
                            foreach (Player playerData in Singleton<GameData>.Inst.TableFinishInfo.TableResults[i].Players)
                            {
                                if (playerData.Account == Singleton<GameData>.Inst.UserPlayerData.Account)
                                {
                                    selfResultDataInfos = new List<ResultDataInfo>();
                                    selfTotalInfo = new TotalInfo();
                                    SetTotal(selfTotalInfo, playerData, allRoundsSelfTotalInfo);
                                    SetSkillIDs(selfResultDataInfos, playerData, allRoundsSelfData);
                                }
                                else
                                {
                                    enemyResultDataInfos = new List<ResultDataInfo>();
                                    enemyTotalInfo = new TotalInfo();
                                    SetTotal(enemyTotalInfo, playerData, allRoundsEnemyTotalInfo);
                                    SetSkillIDs(enemyResultDataInfos, playerData, allRoundsEnemyData);
                                }
                            }
                        }
                    }

                    // Second pass: finds each player's list and TotalInfo by table index i and
                    // fills in statistics. Apply needs both, so the round is skipped unless i is
                    // in range for both lists of that side.
                    for (int i = 0; i < Singleton<GameData>.Inst.TableFinishInfo.TableResults.Count; i++)
                    {
                        if (Singleton<GameData>.Inst.TableFinishInfo.TableResults[i].Players != null && Singleton<GameData>.Inst.TableFinishInfo.TableResults[i].Players.Count > 0)
                        {
                            foreach (Player playerData in Singleton<GameData>.Inst.TableFinishInfo.TableResults[i].Players)
                            {
                                if (playerData.Account == Singleton<GameData>.Inst.UserPlayerData.Account)
                                {
                                    if (i < allRoundsSelfData.Count && i < allRoundsSelfTotalInfo.Count)
                                    {
                                        SetResultSkillIDs(allRoundsSelfData[i], playerData, i, true);
                                    }
                                }
                                else
                                {
                                    if (i < allRoundsEnemyData.Count && i < allRoundsEnemyTotalInfo.Count)
                                    {
                                        SetResultSkillIDs(allRoundsEnemyData[i], playerData, i, false);
                                    }
                                }
                            }
                        }
                    }

                    // 默认显示第一回合
                    currentRoundIndex = 0;
                    // Round 0 is bound only when both sides have at least one round; otherwise
                    // SetData is skipped and the scroll views keep what they showed before.
                    if (allRoundsSelfData.Count > 0 && allRoundsEnemyData.Count > 0)
                    {
                        selfResultDataInfos = allRoundsSelfData[currentRoundIndex];
                        enemyResultDataInfos = allRoundsEnemyData[currentRoundIndex];
                        SetData();
                    }

                    // Round 3 can be clicked only with three or more tables; Round 2 is not gated
                    // here.
                    btn_Round3.interactable = Singleton<GameData>.Inst.TableFinishInfo.TableResults.Count > 2;

                    break;
                // These event types are accepted by the switch but change nothing in this panel.
                case CanvasResultDataEventType.ShowCanvasTest:

                    break;
                case CanvasResultDataEventType.TableResultSetData:

                    break;
                case CanvasResultDataEventType.TableInitSetData:

                    break;
            }
        }

        // Helper that populates totalInfo using the unified statistics builder.
        private void SetTotal(TotalInfo totalInfo, Player player, List<TotalInfo> allRoundsTotalInfo)
        {
            // FillTotal writes into the passed instance, and that same instance is appended, so
            // the round's list entry and the caller's selfTotalInfo or enemyTotalInfo are one
            // object.
            ResultStatisticsBuilder.FillTotal(totalInfo, player);

            // 将本回合的总览数据添加到列表中
            allRoundsTotalInfo.Add(totalInfo);
        }

        /// <summary>
        /// Picks the round's TotalInfo for the given side, returns without changes if roundIndex is
        /// past that side's totals, and otherwise lets Apply fill resultDataInfos from the player's
        /// statistics together with that total.
        /// </summary>
        private void SetResultSkillIDs(List<ResultDataInfo> resultDataInfos, Player player, int roundIndex, bool isSelf)
        {
            TotalInfo totalInfo;
            if (isSelf)
            {
                if (roundIndex < allRoundsSelfTotalInfo.Count)
                {
                    totalInfo = allRoundsSelfTotalInfo[roundIndex]; // 获取当前回合的总览数据
                }
                else
                {
                    return;
                }
            }
            else
            {
                if (roundIndex < allRoundsEnemyTotalInfo.Count)
                {
                    totalInfo = allRoundsEnemyTotalInfo[roundIndex]; // 获取当前回合的总览数据
                }
                else
                {
                    return;
                }
            }

            ResultStatisticsBuilder.Apply(resultDataInfos, player, totalInfo);
        }

        /// <summary>
        /// Gate for the round buttons: a click sets it false, and it turns true again when
        /// SortRoundData ends or when the round is unavailable; clicks that arrive while it is
        /// false are ignored.
        /// </summary>
        private bool isSortDataFinish = true;

        /// <summary>
        /// There is no await inside, so this runs to completion before the caller continues. An
        /// index outside either side's list leaves the current round and bound data untouched but
        /// still reopens the gate.
        /// </summary>
        private async void SortRoundData(int roundIndex)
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
            isSortDataFinish = true;
        }

        /// <summary>
        /// One skill list per round, in the order SetSkillIDs appended them; ClearSortData empties
        /// it.
        /// </summary>
        private List<List<ResultDataInfo>> allRoundsSelfData = new List<List<ResultDataInfo>>();

        private List<List<ResultDataInfo>> allRoundsEnemyData = new List<List<ResultDataInfo>>();

        private List<TotalInfo> allRoundsSelfTotalInfo = new List<TotalInfo>(); // 保存各回合自身总览数据

        private List<TotalInfo> allRoundsEnemyTotalInfo = new List<TotalInfo>(); // 保存各回合敌方总览数据

        /// <summary>
        /// Refreshes the verdict, which may move the scroll rects, then binds both sides' lists,
        /// asks for both contents' layouts to be rebuilt because their heights follow list length,
        /// and shows totals only for the side isShowingSelf selects.
        /// </summary>
        private void SetData()
        {
            RefreshRoundVerdict();

            selfLoopVerticalScroll.SetListBank(selfResultDataInfos);
            enemyLoopVerticalScroll.SetListBank(enemyResultDataInfos);

            BaseService.LayoutRebuildBatcher.RequestRebuild(selfDataContent);
            BaseService.LayoutRebuildBatcher.RequestRebuild(enemyDataContent);
            if (isShowingSelf)
            {
                if (currentRoundIndex >= 0 && currentRoundIndex < allRoundsSelfTotalInfo.Count)
                {
                    SetTotalTxt(allRoundsSelfTotalInfo[currentRoundIndex]);
                }
                else
                {
                    SetTotalTxt(selfTotalInfo); // 回退到默认值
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
                    SetTotalTxt(enemyTotalInfo); // 回退到默认值
                }
            }
        }

        // ⭐ 根据回合 ResultMode + players 派生的「回合获胜判定文案」，由
        // ResultVerdict 集中生成 txt_ResultVerdict 内容。
        private void RefreshRoundVerdict()
        {
            // TableFinishInfo may be null, and an out-of-range index also gives a null round;
            // ResultVerdict then receives ResultMode 0 and null players and decides the text
            // itself.
            var tableResults = Singleton<GameData>.Inst.TableFinishInfo?.TableResults;
            TableResultInfo round = tableResults != null
                && currentRoundIndex >= 0 && currentRoundIndex < tableResults.Count
                ? tableResults[currentRoundIndex] : null;

            string verdict = ResultVerdict.GetByPlayers(round != null ? round.ResultMode : 0, round?.Players);
            ResultVerdict.Apply(txt_ResultVerdict, verdict);

            // Only a non-empty verdict moves the layout; an empty one puts everything back at its
            // cached origin.
            ApplyVerdictLayout(!string.IsNullOrEmpty(verdict));
        }

        // 有判定文案时，将图例与两侧对战资料卡区（SelfData / EnemyData）
        // 整体下移避免与判定文字重叠。
        // 无判定文案时复原到初始位置 / 尺寸。
        private void ApplyVerdictLayout(bool hasVerdict)
        {
            // Offsets are always added to the cached originals, never to current positions, so
            // repeated calls do not pile up. For example, with a verdict, a legend cached at
            // (0,-100) moves to (0,-150), and a scroll cached with size (400,600) becomes
            // (400,550).
            float delta = hasVerdict ? VerdictLayoutOffset : 0f;

            for (int i = 0; i < verdictLegendRects.Count; i++)
            {
                verdictLegendRects[i].anchoredPosition = verdictLegendOriginPos[i] + new Vector2(0f, -delta);
            }
            for (int i = 0; i < verdictScrollRects.Count; i++)
            {
                verdictScrollRects[i].anchoredPosition = verdictScrollOriginPos[i] + new Vector2(0f, -delta);
                verdictScrollRects[i].sizeDelta = verdictScrollOriginSize[i] + new Vector2(0f, -delta);
            }
        }

        // 缓存结果面板中将被 ResultVerdict 下移避让的 RectTransform 及其初始位置 / 尺寸。
        private static readonly string[] VerdictLegendNames =
        {
            "img_system_popup_bg/LegendLayout",
        };

        /// <summary>
        /// Parallel lists: a rect and its original values share an index. Only rects that are found
        /// get added, so the indexes stay aligned even when a path or scroll is missing.
        /// </summary>
        private readonly List<RectTransform> verdictLegendRects = new List<RectTransform>();
        private readonly List<Vector2> verdictLegendOriginPos = new List<Vector2>();
        private readonly List<RectTransform> verdictScrollRects = new List<RectTransform>();
        private readonly List<Vector2> verdictScrollOriginPos = new List<Vector2>();
        private readonly List<Vector2> verdictScrollOriginSize = new List<Vector2>();

        /// <summary>
        /// Must capture the untouched design positions: it runs in InitializeUI after both scrolls
        /// are found and before any ApplyVerdictLayout call, because values captured after a shift
        /// would become the new origins.
        /// </summary>
        private void CacheVerdictLayout()
        {
            verdictLegendRects.Clear();
            verdictLegendOriginPos.Clear();
            foreach (string legendName in VerdictLegendNames)
            {
                // Select's result is null-checked, so a missing legend path is skipped instead of
                // throwing.
                RectTransform rt = Other.Utilities.Select(RootTransformCache, transform, legendName)?.GetComponent<RectTransform>();
                if (rt != null)
                {
                    verdictLegendRects.Add(rt);
                    verdictLegendOriginPos.Add(rt.anchoredPosition);
                }
            }

            verdictScrollRects.Clear();
            verdictScrollOriginPos.Clear();
            verdictScrollOriginSize.Clear();
            // Both scroll views are both shifted down and shrunk; the legend is only moved.
            var scrolls = new Component[] { selfLoopVerticalScroll, enemyLoopVerticalScroll };
            foreach (var scroll in scrolls)
            {
                RectTransform rt = scroll != null ? scroll.transform as RectTransform : null;
                if (rt != null)
                {
                    verdictScrollRects.Add(rt);
                    verdictScrollOriginPos.Add(rt.anchoredPosition);
                    verdictScrollOriginSize.Add(rt.sizeDelta);
                }
            }
        }

        // 有判定文案时，legend 与滚动列表下移并收缩固定像素，避免判定文字
        // 顶住结果卡、底部裁掉（非按界面大小比例、无 fallback 值）。
        private const float VerdictLayoutOffset = 50f;

        /// <summary>
        /// Finds children by name through Other.Utilities.Select. The order matters: the scrolls
        /// must be found and initialized before CacheVerdictLayout reads their transforms, and the
        /// round buttons must exist before their image and text lists are filled and SetButton(0)
        /// marks Round 1.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            character = GetComponent<Character>();
            character.Initialization();

            // GetOrAddComponent adds the component when the found object lacks it.
            backgroundCloseActor = Other.Utilities.Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            backgroundCloseActor.InitializeUI();

            canvasGroupSelfData = Other.Utilities.Select(RootTransformCache, transform, "SelfData").GetOrAddComponent<CanvasGroup>();
            canvasGroupEnemyData = Other.Utilities.Select(RootTransformCache, transform, "EnemyData").GetOrAddComponent<CanvasGroup>();

            selfLoopVerticalScroll = Other.Utilities.Select(RootTransformCache, transform, "SelfLoopVerticalScroll").GetOrAddComponent<ResultDataLoopVerticalScrollInitialize>();
            enemyLoopVerticalScroll = Other.Utilities.Select(RootTransformCache, transform, "EnemyLoopVerticalScroll").GetOrAddComponent<ResultDataLoopVerticalScrollInitialize>();

            selfDataContent = Other.Utilities.Select(RootTransformCache, transform, "SelfDataContent").GetOrAddComponent<RectTransform>();
            enemyDataContent = Other.Utilities.Select(RootTransformCache, transform, "EnemyDataContent").GetOrAddComponent<RectTransform>();
            selfLoopVerticalScroll.Initialize();
            enemyLoopVerticalScroll.Initialize();

            btn_BackLobby = Other.Utilities.Select(RootTransformCache, transform, "btn_BackLobby");

            txt_Sword = Other.Utilities.Select(RootTransformCache, transform, "txt_Sword").GetOrAddComponent<Text>();
            txt_Shield = Other.Utilities.Select(RootTransformCache, transform, "txt_Shield").GetOrAddComponent<Text>();

            img_SelfData = Other.Utilities.Select(RootTransformCache, transform, "img_SelfData").GetOrAddComponent<Image>();
            img_EnemyData = Other.Utilities.Select(RootTransformCache, transform, "img_EnemyData").GetOrAddComponent<Image>();

            img_ResultTitle = Other.Utilities.Select(RootTransformCache, transform, "img_ResultTitle").GetComponent<Image>();
            txt_ResultVerdict = Other.Utilities.Select(RootTransformCache, transform, "txt_ResultVerdict")?.GetComponent<Text>();

            // ⭐ 避让缓存：须在设计稿的原始位置 / 尺寸下抓取（避免已受子面板 Title
            // 漂移等影响后再缓存）。
            CacheVerdictLayout();
            txt_ResultTitle = Other.Utilities.Select(RootTransformCache, transform, "Txt_ResultTitle").GetComponent<Text>();

            btn_Round1 = Other.Utilities.Select(RootTransformCache, transform, "btn_Round1").GetComponent<Button>();
            btn_Round2 = Other.Utilities.Select(RootTransformCache, transform, "btn_Round2").GetComponent<Button>();
            btn_Round3 = Other.Utilities.Select(RootTransformCache, transform, "btn_Round3").GetComponent<Button>();

            // Positions 0 to 2 in these lists match the round index SetButton receives.
            img_buttonList.Add(btn_Round1.transform.Find("img_Round")?.GetComponent<Image>());
            img_buttonList.Add(btn_Round2.transform.Find("img_Round")?.GetComponent<Image>());
            img_buttonList.Add(btn_Round3.transform.Find("img_Round")?.GetComponent<Image>());

            txt_buttonList.Add(btn_Round1.transform.Find("img_Round/txt_round")?.GetComponent<Text>());
            txt_buttonList.Add(btn_Round2.transform.Find("img_Round/txt_round")?.GetComponent<Text>());
            txt_buttonList.Add(btn_Round3.transform.Find("img_Round/txt_round")?.GetComponent<Text>());

            SetButton(0);

            // 本地化控件初始化
            txt_selfTitle = Other.Utilities.Select(RootTransformCache, transform, "txt_selfTitle").GetOrAddComponent<Text>();
            txt_enemyTitle = Other.Utilities.Select(RootTransformCache, transform, "txt_enemyTitle").GetOrAddComponent<Text>();
            txt_ValidTitle = Other.Utilities.Select(RootTransformCache, transform, "txt_ValidTitle").GetOrAddComponent<Text>();
            txt_Overflow = Other.Utilities.Select(RootTransformCache, transform, "txt_Overflow").GetOrAddComponent<Text>();
            txt_BattleResultTitle = Other.Utilities.Select(RootTransformCache, transform, "img_Title/txt_ResultTitle").GetOrAddComponent<Text>();
            txt_totalAllTitle = Other.Utilities.Select(RootTransformCache, transform, "txt_totalAllTitle")?.GetOrAddComponent<Text>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // Closing through the back button, the background or HideCanvas all end in the same
            // HideCanvas reset.
            Other.Utilities.Select(RootTransformCache, transform, "btn_BackLobby").AddComponent<ClickEventWithSound>().OnClickCall = DoBack;
            Other.Utilities.Select(RootTransformCache, transform, "btn_SelfData").AddComponent<ClickEventWithSound>().OnClickCall = ShowSelfData;
            Other.Utilities.Select(RootTransformCache, transform, "btn_EnemyData").AddComponent<ClickEventWithSound>().OnClickCall = ShowEnemyData;
            backgroundCloseActor.CloseCallback = OnBack;

            if (btn_Round1 != null)
            {
                // Existing listeners are removed first, so running this again does not attach a
                // second handler to a round button.
                btn_Round1.onClick.RemoveAllListeners();
                btn_Round1.onClick.AddListener(OnClickRound1);
            }
            if (btn_Round2 != null)
            {
                btn_Round2.onClick.RemoveAllListeners();
                btn_Round2.onClick.AddListener(OnClickRound2);
            }
            if (btn_Round3 != null)
            {
                btn_Round3.onClick.RemoveAllListeners();
                btn_Round3.onClick.AddListener(OnClickRound3);
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasResultDataEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasResultDataEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
        }

        /// <summary>
        /// Hides on startup so the panel begins hidden, with its tab, button and text state reset.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();

            HideCanvas();
        }

        /// <summary>
        /// Each show reapplies the localized text, switches back to the self tab, reloads round 0
        /// when both sides have data, sets the self totals and scrolls the self list content back
        /// to y = 0.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();

            backgroundCloseActor.OpenBackgroundClose();

            // 设置本地化文本
            SetLocalizedText();

            isShowingSelf = true;
            SetShow();

            if (allRoundsSelfData.Count > 0 && allRoundsEnemyData.Count > 0)
            {
                SortRoundData(0);
            }
            // With TableFinishInfo or TableResults null, the comparison is false and Round 3 stays
            // disabled.
            btn_Round3.interactable = Singleton<GameData>.Inst.TableFinishInfo?.TableResults?.Count > 2 ? true : false;

            foreach (var item in character.FindModules<CharacterScale>())
            {
                item.DoScale(null);
            }

            if (currentRoundIndex >= 0 && currentRoundIndex < allRoundsSelfTotalInfo.Count)
            {
                SetTotalTxt(allRoundsSelfTotalInfo[currentRoundIndex]);
            }
            else
            {
                SetTotalTxt(selfTotalInfo);
            }

            // The content is found by its path under the self scroll; its y is reset so the list
            // starts at its origin, while x is kept.
            RectTransform rt = selfLoopVerticalScroll.transform.Find("Viewport/SelfDataContent")?.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.localPosition = new Vector3(rt.localPosition.x, 0, 0);
            }
        }

        /// <summary>
        /// Restores the default look (self tab selected, Round 1 highlighted, Round 3 enabled,
        /// back-lobby button hidden) and resets the round index, but keeps the round data so the
        /// panel can be shown again with it.
        /// </summary>
        public override void HideCanvas()
        {
            txt_selfTitle.color = new Color32(53, 53, 53, 255);
            txt_enemyTitle.color = new Color32(255, 255, 255, 255);
            img_SelfData.sprite = sprite_select;
            img_EnemyData.sprite = sprite_defualt;

            isShowingSelf = true;
            SetShow();
            SetButton(0);
            base.HideCanvas();

            foreach (var item in character.FindModules<CharacterScale>())
            {
                item.DoScaleOut(null);
            }

            currentRoundIndex = 0;
            btn_Round3.interactable = true;
            btn_BackLobby.SetActive(false);

            Reset();
        }

        private void DoBack()
        {
            HideCanvas();
        }

        /// <summary>
        /// Empties only the per-round lists; selfResultDataInfos, enemyResultDataInfos and the
        /// fallback totals still point to the old objects until the next build replaces them.
        /// </summary>
        private void ClearSortData()
        {
            allRoundsSelfTotalInfo.Clear();
            allRoundsEnemyTotalInfo.Clear();
            allRoundsSelfData.Clear();
            allRoundsEnemyData.Clear();

            currentRoundIndex = 0;
        }


        /// <summary>
        /// Shows the self panel through SetShow's defaults (self 1, enemy 0), shows that round's
        /// self totals and resets the list's normalized scroll position.
        /// </summary>
        private void ShowSelfData()
        {
            isShowingSelf = true;
            img_SelfData.sprite = sprite_select;
            img_EnemyData.sprite = sprite_defualt;
            SetShow();

            txt_selfTitle.color = new Color32(53, 53, 53, 255);
            txt_enemyTitle.color = new Color32(255, 255, 255, 255);

            if (currentRoundIndex >= 0 && currentRoundIndex < allRoundsSelfTotalInfo.Count)
            {
                SetTotalTxt(allRoundsSelfTotalInfo[currentRoundIndex]);
            }
            else
            {
                SetTotalTxt(selfTotalInfo); // 回退到默认值
            }

            selfLoopVerticalScroll.GetComponent<LoopScrollRect>().verticalNormalizedPosition = 0;
        }

        /// <summary>
        /// Mirrors ShowSelfData for the opponent; the isShowingSelf flag set here makes later
        /// SetData calls show enemy totals.
        /// </summary>
        private void ShowEnemyData()
        {
            isShowingSelf = false;
            img_SelfData.sprite = sprite_defualt;
            img_EnemyData.sprite = sprite_select;
            SetShow(0, 1);

            txt_selfTitle.color = new Color32(255, 255, 255, 255);
            txt_enemyTitle.color = new Color32(53, 53, 53, 255);

            // ⭐ 使用当前回合的总览数据
            if (currentRoundIndex >= 0 && currentRoundIndex < allRoundsEnemyTotalInfo.Count)
            {
                SetTotalTxt(allRoundsEnemyTotalInfo[currentRoundIndex]);
            }
            else
            {
                SetTotalTxt(enemyTotalInfo); // 回退到默认值
            }

            enemyLoopVerticalScroll.GetComponent<LoopScrollRect>().verticalNormalizedPosition = 0;
        }

        /// <summary>
        /// Hides the panel, then chains three clone calls, each starting from the previous one's
        /// callback, and finally fires OpenFightMatchCharacter with again set.
        /// </summary>
        private void OnClickAgain()
        {
            HideCanvas();
            Singleton<BaseCreate>.Inst.CloneQualifyingRoundMatchCharacter(() =>
            {
                Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
                {
                    Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
                    {
                        FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter, again: true);
                    });
                });
            });
        }

        private void OnBack()
        {
            HideCanvas();
        }


        /// <summary>
        /// The round handlers share one shape: pass the gate, clear the totals, set a literal
        /// title, and switch only if TableResults has more than the round index. For example, with
        /// two tables, clicking Round 3 sees a count of 2 that is not greater than 2: the gate
        /// reopens, the title reads Round3, the totals stay blank and the highlighted button does
        /// not change.
        /// </summary>
        private void OnClickRound1()
        {
            if (isSortDataFinish && txt_ResultTitle != null)
            {
                isSortDataFinish = false;

                Reset();

                txt_ResultTitle.text = "Round1";

                if (Singleton<GameData>.Inst.TableFinishInfo != null && Singleton<GameData>.Inst.TableFinishInfo.TableResults.Count > 0)
                {
                    SortRoundData(0);

                    SetButton(0);
                }
                else
                {
                    isSortDataFinish = true;
                }
            }
        }

        private void OnClickRound2()
        {
            if (isSortDataFinish && txt_ResultTitle != null)
            {
                isSortDataFinish = false;

                Reset();

                txt_ResultTitle.text = "Round2";
                if (Singleton<GameData>.Inst.TableFinishInfo != null && Singleton<GameData>.Inst.TableFinishInfo.TableResults.Count > 1)
                {
                    SortRoundData(1);

                    SetButton(1);
                }
                else
                {
                    isSortDataFinish = true;
                }
            }
        }

        private void OnClickRound3()
        {
            if (isSortDataFinish && txt_ResultTitle != null)
            {
                isSortDataFinish = false;

                Reset();

                txt_ResultTitle.text = "Round3";
                if (Singleton<GameData>.Inst.TableFinishInfo != null && Singleton<GameData>.Inst.TableFinishInfo.TableResults.Count > 2)
                {
                    SortRoundData(2);

                    SetButton(2);
                }
                else
                {
                    isSortDataFinish = true;
                }
            }
        }

        // 本地化方法
        private void SetLocalizedText()
        {
            // Runs on every ShowCanvas, so a language change made while the panel is hidden shows
            // on the next open.
            txt_BattleResultTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyResultTitle);
            txt_selfTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeySelfTitle);
            txt_enemyTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyEnemyTitle);
            txt_ValidTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyValid);
            txt_Overflow.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyOverflow);
            // This title is optional, because its lookup in InitializeUI may return null.
            if (txt_totalAllTitle != null)
            {
                txt_totalAllTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyTotalAllTitle);
            }
        }

        private void SetTotalTxt(TotalInfo TotalInfo)
        {
            // A null total shows "0" for both values instead of leaving earlier text.
            if (TotalInfo != null)
            {
                txt_Shield.text = TotalInfo.ShieldStr;
                txt_Sword.text = TotalInfo.SwordStr;
            }
            else
            {
                txt_Shield.text = "0";
                txt_Sword.text = "0";
            }
        }

        /// <summary>
        /// A value of 1 makes a panel fully visible and clickable; any other value hides it and
        /// lets clicks pass through. For example, SetShow(0, 1) hides the self panel and shows the
        /// enemy panel.
        /// </summary>
        private void SetShow(int self = 1, int enemy = 0)
        {
            canvasGroupSelfData.alpha = self;
            canvasGroupSelfData.interactable = self == 1;
            canvasGroupSelfData.blocksRaycasts = self == 1;
            canvasGroupEnemyData.alpha = enemy;
            canvasGroupEnemyData.interactable = enemy == 1;
            canvasGroupEnemyData.blocksRaycasts = enemy == 1;
        }

        /// <summary>
        /// Adds one entry per distinct positive SkillID, skipping repeats with a linear search.
        /// SkillType stays -1 when SkillTable has no row, and BuffID is always -1. The list is
        /// sorted ascending and appended as the same object, not a copy. For example, statistics
        /// IDs 5, 0, 3, 5 yield entries 3 and 5.
        /// </summary>
        private void SetSkillIDs(List<ResultDataInfo> resultDataInfos, Player player, List<List<ResultDataInfo>> allRoundsData)
        {
            foreach (var skill in player.Statistics)
            {
                if (skill.SkillID > 0 && resultDataInfos.FirstOrDefault(info => info.SkillID == skill.SkillID) == null)
                {
                    var skillData = new ResultDataInfo();
                    skillData.Account = player.Account;
                    skillData.CharacterID = player.CharacterID;
                    skillData.CharacterSkinID = player.CharacterSkinID;
                    skillData.SkillID = skill.SkillID;
                    skillData.BuffID = -1;
                    SkillClass skillClass = Singleton<SkillTable>.Inst.FindDataByID(skill.SkillID);
                    skillData.SkillType = -1;
                    if (skillClass != null)
                    {
                        skillData.SkillType = skillClass.SKILL_TYPE;
                    }
                    skillData.IsInvincibleDisplay = ResultStatisticsBuilder.IsInvincibleDisplay(skillClass);
                    resultDataInfos.Add(skillData);
                }
            }

            resultDataInfos.Sort((a, b) => a.SkillID.CompareTo(b.SkillID));

            allRoundsData.Add(resultDataInfos);
        }

        // ⭐ 回合按钮选中样式
        // index: 当前选中的回合索引 (0=Round1, 1=Round2, 2=Round3)
        private void SetButton(int index)
        {
            // Exactly one button is highlighted when index is 0 to 2; any other index leaves all
            // three in the gray state.
            for (int i = 0; i < img_buttonList.Count; i++)
            {
                if (i == index)
                {
                    // 选中状态
                    img_buttonList[i].enabled = true;  // 显示选中背景
                    txt_buttonList[i].color = new Color32(255, 255, 255, 255);  // 白色文字
                }
                else
                {
                    // 未选中状态
                    img_buttonList[i].enabled = false;  // 隐藏选中背景
                    txt_buttonList[i].color = new Color32(180, 180, 180, 180);  // 灰色文字
                }
            }
        }
        /// <summary>
        /// Chooses which side's totals SetData shows; set by the tab handlers and reset to true on
        /// show and hide.
        /// </summary>
        private bool isShowingSelf = true;

        private List<Image> img_buttonList = new List<Image>();

        private List<Text> txt_buttonList = new List<Text>();

        private Text txt_selfTitle;

        private Text txt_enemyTitle;

        private Text txt_ValidTitle;

        // ⭐ 回合获胜判定文字（由 ResultVerdict 派生自回合 ResultMode + players）
        private Text txt_ResultVerdict;

        private Text txt_Overflow;

        private Text txt_BattleResultTitle;
        /// <summary>
        /// May stay null when the object is absent; SetLocalizedText checks for that before
        /// writing.
        /// </summary>
        private Text txt_totalAllTitle;
    }
}
