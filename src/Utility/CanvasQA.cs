/*
 * Builds and runs an in-lobby QA menu that opens test panels, toggles debug switches and sends
 * fake data into the game's own handlers. A LobbyEvent ShowQA opens the menu and shows this
 * canvas, and KickOut hides everything. InitializeUI maps the label chosen in qA_Menu to a panel.
 * InitializeUIClickEvent binds the fixed buttons and runs the Ensure helpers, which build extra
 * panels at run time as full-stretch child frames and clone the "Button_Societies" template into
 * "MenuLayout" as new menu entries. Sub-panels report back through actionClose, which returns to
 * the menu via OpenMenu, or through actionCloseAll, actionCloseDone or actionHideQA, which close
 * or hide the QA canvas. Toggle entries keep their Text in fields and relabel through the Refresh
 * methods whenever the menu opens or a toggle flips.
 */
using System;
using System.Collections.Generic;
using Lobby;
using Newtonsoft.Json.Linq;
using Unity.Notifications.iOS;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.ServiceLocator;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <inheritdoc />
    public class CanvasQA : BaseUIController, IEventListener<LobbyEvent>
    {
        #region Property

        /// <summary>
        /// Public but hidden in the Inspector. CloseQA calls HideCanvas on qA_Menu and the nine
        /// panels from qA_Tutorial to qA_PenddingOrder with no null check, so those ten must be set
        /// before CloseQA first runs. qA_Awards and qA_Robot are only used behind null checks.
        /// </summary>
        [HideInInspector] public QA_Menu qA_Menu;
        [HideInInspector] public QA_Tutorial qA_Tutorial;
        [HideInInspector] public QA_GetCharacter qA_GetCharacter;
        [HideInInspector] public QA_RankScore qA_RankScore;
        [HideInInspector] public QA_Awards qA_Awards;
        [HideInInspector] public QA_MainLine qA_MainLine;
        [HideInInspector] public QA_CharacterLine qA_CharacterLine;
        [HideInInspector] public QA_LevelUp qA_LevelUp;
        [HideInInspector] public QA_DemoSkill qA_DemoSkill;
        [HideInInspector] public QA_AppleSandbox qA_AppleSandbox;
        [HideInInspector] public QA_PendingOrder qA_PenddingOrder;
        [HideInInspector] public QA_Robot qA_Robot;
        /// <summary>
        /// The panels from here on are private. They stay null until an Ensure helper finds or
        /// creates them, and every use of them is null-checked, so a panel that was never built is
        /// skipped.
        /// </summary>
        private QA_GuideFrame _qaGuideFrame;
        private QA_ShaderTransition _qaShaderTransition;
        private QA_ThemeMiniGame _qaThemeMiniGame;
        private QA_SeasonRelay _qaSeasonRelay;
        private QA_SeasonTeamVs _qaSeasonTeamVs;
        private QA_SeasonDiceMap _qaSeasonDiceMap;
        private QA_BackgroundTest _qaBackgroundTest;
        /// <summary>
        /// The Text fields hold what CreateMenuEntry returned. They stay null when "MenuLayout" or
        /// the template was not found, and each Refresh method then skips that label.
        /// </summary>
        private Text _backgroundTestToggleText;
        private QA_BattleScene _qaBattleScene;
        private QA_MonsterTest _qaMonsterTest;
        private Text _battleSceneText;
        private Text _fpsToggleText;
        private Text _battleTestToolText;
        private Text _maintainMarqueeText;
        /// <summary>
        /// Cycles 0 → 1 → 2 → 0: 0 sends the long text, 1 sends the short text, 2 sends a cancel.
        /// </summary>
        private int _maintainMarqueeStep;
        /// <summary>
        /// Sent as the test_batch value when the fake backend properties are switched on.
        /// </summary>
        private const string AnalyticsFakeTestBatch = "ccb";
        /// <summary>
        /// Static, so the on/off state is shared by every instance of this class rather than kept
        /// per canvas.
        /// </summary>
        private static bool _analyticsFakePropsOn;

        /// <summary>
        /// 週結算獎勵測試：SSR 技能最多放幾支，其他類各類最多幾支；
        /// 只用「已擁有的角色」對應的技能（CacheData 擁有清單 × SkillTable），SSR 最多 10 支，SR 與其他各最多 3 支。
        /// </summary>
        private const int WeekPrizeTestSsrMax = 10;
        /// <summary>
        /// The SR cap and the cap for all other non-SSR rarities are counted separately. The second
        /// section can therefore hold at most 3 SR + 3 other + 2 fixed items = 8 awards.
        /// </summary>
        private const int WeekPrizeTestOtherMax = 3;

        /// <summary>
        /// 跑馬燈維護公告測試（主 ID -3042）：長文字 / 短文字 / 取消循環送。
        /// 開始時間給「現在 + 1 天」、結束「開始 + 2 小時」，避免意外被當成現行公告影響遊戲流程；
        /// LanguageType 送 zh-TW 與 en-US 兩筆。
        /// </summary>
        private const int MaintainMarqueeTestId = -3042;
        /// <summary>
        /// 24 × 60 × 60 × 1000 = 86,400,000 ms, one day, added to the server time to get StartTime.
        /// </summary>
        private const long MaintainMarqueeTestStartMs = 86400000L;
        /// <summary>
        /// 2 × 60 × 60 × 1000 = 7,200,000 ms, added after the start offset to get EndTime.
        /// </summary>
        private const long MaintainMarqueeTestDurationMs = 7200000L;
        /// <summary>
        /// Each long text holds an embedded newline. The zh-TW or en-US message gets the long or
        /// short constant depending on the current step.
        /// </summary>
        private const string MaintainMarqueeLongTW = "親愛的玩家您好，為了提供更好的遊戲品質，伺服器將進行例行維護，\n維護期間將無法登入遊戲，請提前結束對戰並保存進度，造成不便敬請見諒。";
        private const string MaintainMarqueeLongEN = "Dear players, the server will undergo scheduled maintenance.\nYou will not be able to log in during maintenance. Please finish your matches in advance.";
        private const string MaintainMarqueeShortTW = "伺服器維護預告";
        private const string MaintainMarqueeShortEN = "Maintenance notice";

        #endregion

        #region Event

        /// <inheritdoc />
        public void OnEventTrigger(LobbyEvent events)
        {
            // Only these two lobby event types are handled; any other type is ignored.
            switch (events.Type)
            {
                case LobbyEventType.KickOut:
                    // A kick-out hides the root canvas and every QA panel that exists, through the
                    // same path as the close button.
                    CloseQA();
                    break;

                case LobbyEventType.ShowQA:
                    // The menu opens first, which also relabels the toggle entries, and then the
                    // root canvas is shown.
                    OpenMenu();
                    ShowCanvas();
                    break;
            }
        }

        #endregion

        #region UI

        /// <inheritdoc />
        protected override void InitializeUI()
        {
            // The base setup runs before the menu callback is assigned.
            base.InitializeUI();

            // qA_Menu passes back the label of the chosen entry. The menu hides itself before
            // dispatch, so an unmatched label (default case) leaves the menu hidden and opens
            // nothing.
            qA_Menu.action = value =>
            {
                qA_Menu.HideCanvas();

                switch (value)
                {
                    // The match is on the exact label string. A label renamed on the menu side
                    // falls through to the default case.
                    case "新手教學":
                        qA_Tutorial.ShowCanvas();
                        break;
                    case "獲得角色":
                        qA_GetCharacter.ShowCanvas();
                        break;
                    case "排位積分":
                        qA_RankScore.ShowCanvas();
                        break;
                    case "主線":
                        qA_MainLine.ShowCanvas();
                        break;
                    case "角色對話":
                        qA_CharacterLine.ShowCanvas();
                        break;
                    case "角色技能升級":
                        qA_LevelUp.ShowCanvas();
                        break;
                    case "DemoSkill":
                        qA_DemoSkill.ShowCanvas();
                        break;
                    case "AppleSandbox":
                        qA_AppleSandbox.ShowCanvas();
                        break;
                    case "PenddingOrder":
                        qA_PenddingOrder.ShowCanvas();
                        break;
                    case "Robot":
                        // Robot does not open a panel. It calls EnterGame, and its only callback
                        // is actionCloseAll, wired in SubscribeQAEvents.
                        qA_Robot.EnterGame();
                        break;
                    case "轉場Shader":
                        // _qaShaderTransition is assigned only by EnsureShaderTransition. Until
                        // that has run, this label opens nothing.
                        if (_qaShaderTransition != null)
                        {
                            _qaShaderTransition.ShowCanvas();
                        }
                        break;
                    case "客服中心":
                        // Closes the QA canvas before cloning and opening the support centre.
                        OpenSupportCenter();
                        break;
                    default:
                        break;
                }
            };
        }

        /// <inheritdoc />
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // Each fixed button is found by name under RootTransformCache. GetOrAddComponent makes
            // sure it has a ClickEvent before the handler is assigned, and assigning OnClickCall
            // replaces any earlier handler.
            Utilities.Select(RootTransformCache, transform, "Button_MenuClose").GetOrAddComponent<ClickEvent>().OnClickCall = CloseQA;
            Utilities.Select(RootTransformCache, transform, "Button_Chat").GetOrAddComponent<ClickEvent>().OnClickCall = ShowChatList;
            Utilities.Select(RootTransformCache, transform, "Button_Sp1").GetOrAddComponent<ClickEvent>().OnClickCall = ShowSP1;
            Utilities.Select(RootTransformCache, transform, "Button_StudentSkill").GetOrAddComponent<ClickEvent>().OnClickCall = ShowStudentSkill;
            Utilities.Select(RootTransformCache, transform, "Button_Societies").GetOrAddComponent<ClickEvent>().OnClickCall = ShowSocietiesInit;
            Utilities.Select(RootTransformCache, transform, "Button_SocietiesNews").GetOrAddComponent<ClickEvent>().OnClickCall = ShowSocietiesNews;
            Utilities.Select(RootTransformCache, transform, "Button_SocietiesInfo").GetOrAddComponent<ClickEvent>().OnClickCall = ShowSocietiesInfo;
            Utilities.Select(RootTransformCache, transform, "Button_EnterGuide").GetOrAddComponent<ClickEvent>().OnClickCall = OpenGuideFrame;
            // Each helper below clones its entries as the last children of "MenuLayout", so the
            // call order here is the order of the added entries.
            EnsureGuideFrame();
            EnsureBackgroundTest();
            EnsureSocietiesWeekPrize();
            EnsureMaintainMarquee();
            EnsureSeasonDiceMap();
            EnsureSeasonHome();
            EnsureBattleTools();
            EnsureMonsterTest();
            EnsureCrashlyticsTest();
            EnsureAnalyticsTest();
        }

        /// <inheritdoc />
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Registers this object as a LobbyEvent listener so OnEventTrigger receives ShowQA and
            // KickOut. UnregisterEvent removes it.
            EventMGR.Subscribe(this);
            // Every += in SubscribeQAEvents needs the matching -= in UnsubscribeQAEvents.
            // Otherwise a panel keeps calling into this controller after unregistering, or a
            // handler runs twice after re-registering.
            SubscribeQAEvents();
        }

        /// <inheritdoc />
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            UnsubscribeQAEvents();
        }

        /// <summary>
        /// Wires two kinds of callback: actionClose returns to the QA menu through OpenMenu, and
        /// actionCloseAll or actionCloseDone closes the whole QA canvas. qA_Awards and qA_Robot get
        /// only the close-all callback, and a panel that is not assigned is skipped.
        /// </summary>
        private void SubscribeQAEvents()
        {
            if (qA_Tutorial != null)
            {
                qA_Tutorial.actionClose += OpenMenu;
                qA_Tutorial.actionCloseAll += CloseQA;
            }

            if (qA_GetCharacter != null)
            {
                qA_GetCharacter.actionClose += OpenMenu;
                qA_GetCharacter.actionCloseAll += CloseQA;
            }

            if (qA_RankScore != null)
            {
                qA_RankScore.actionClose += OpenMenu;
                qA_RankScore.actionCloseAll += CloseQA;
            }

            if (qA_Awards != null)
            {
                qA_Awards.actionCloseAll += CloseQA;
            }

            if (qA_MainLine != null)
            {
                qA_MainLine.actionClose += OpenMenu;
                qA_MainLine.actionCloseDone += CloseQA;
            }

            if (qA_CharacterLine != null)
            {
                qA_CharacterLine.actionClose += OpenMenu;
                qA_CharacterLine.actionCloseDone += CloseQA;
            }

            if (qA_LevelUp != null)
            {
                qA_LevelUp.actionClose += OpenMenu;
                qA_LevelUp.actionCloseDone += CloseQA;
            }

            if (qA_DemoSkill != null)
            {
                qA_DemoSkill.actionClose += OpenMenu;
                qA_DemoSkill.actionCloseDone += CloseQA;
            }

            if (qA_AppleSandbox != null)
            {
                qA_AppleSandbox.actionClose += OpenMenu;
                qA_AppleSandbox.actionCloseAll += CloseQA;
            }

            if (qA_PenddingOrder != null)
            {
                qA_PenddingOrder.actionClose += OpenMenu;
                qA_PenddingOrder.actionCloseAll += CloseQA;
            }

            if (qA_Robot != null)
            {
                qA_Robot.actionCloseAll += CloseQA;
            }
        }

        /// <summary>
        /// Mirrors SubscribeQAEvents line for line with -=, so each panel loses exactly the
        /// handlers added there.
        /// </summary>
        private void UnsubscribeQAEvents()
        {
            if (qA_Tutorial != null)
            {
                qA_Tutorial.actionClose -= OpenMenu;
                qA_Tutorial.actionCloseAll -= CloseQA;
            }

            if (qA_GetCharacter != null)
            {
                qA_GetCharacter.actionClose -= OpenMenu;
                qA_GetCharacter.actionCloseAll -= CloseQA;
            }

            if (qA_RankScore != null)
            {
                qA_RankScore.actionClose -= OpenMenu;
                qA_RankScore.actionCloseAll -= CloseQA;
            }

            if (qA_Awards != null)
            {
                qA_Awards.actionCloseAll -= CloseQA;
            }

            if (qA_MainLine != null)
            {
                qA_MainLine.actionClose -= OpenMenu;
                qA_MainLine.actionCloseDone -= CloseQA;
            }

            if (qA_CharacterLine != null)
            {
                qA_CharacterLine.actionClose -= OpenMenu;
                qA_CharacterLine.actionCloseDone -= CloseQA;
            }

            if (qA_LevelUp != null)
            {
                qA_LevelUp.actionClose -= OpenMenu;
                qA_LevelUp.actionCloseDone -= CloseQA;
            }

            if (qA_DemoSkill != null)
            {
                qA_DemoSkill.actionClose -= OpenMenu;
                qA_DemoSkill.actionCloseDone -= CloseQA;
            }

            if (qA_AppleSandbox != null)
            {
                qA_AppleSandbox.actionClose -= OpenMenu;
                qA_AppleSandbox.actionCloseAll -= CloseQA;
            }

            if (qA_PenddingOrder != null)
            {
                qA_PenddingOrder.actionClose -= OpenMenu;
                qA_PenddingOrder.actionCloseAll -= CloseQA;
            }

            if (qA_Robot != null)
            {
                qA_Robot.actionCloseAll -= CloseQA;
            }
        }

        #endregion

        #region Data

        /// <inheritdoc />
        protected override void InitializeData()
        {
            base.InitializeData();
            // Hides the canvas and all sub-panels once data is set up, so nothing is visible until
            // a ShowQA event arrives.
            CloseQA();
        }

        #endregion

        #region Method

        /// <summary>
        /// Hides the root canvas first, then each panel. The inspector-assigned panels are hidden
        /// without checks. The runtime panels are checked because their Ensure helpers may have
        /// skipped them, for example the dice map or monster test outside allowed environments.
        /// </summary>
        private void CloseQA()
        {
            HideCanvas();
            qA_Menu.HideCanvas();
            qA_Tutorial.HideCanvas();
            qA_GetCharacter.HideCanvas();
            qA_RankScore.HideCanvas();
            qA_MainLine.HideCanvas();
            qA_CharacterLine.HideCanvas();
            qA_LevelUp.HideCanvas();
            qA_DemoSkill.HideCanvas();
            qA_AppleSandbox.HideCanvas();
            qA_PenddingOrder.HideCanvas();
            if (_qaBackgroundTest != null)
            {
                _qaBackgroundTest.HideCanvas();
            }

            if (_qaThemeMiniGame != null)
            {
                _qaThemeMiniGame.HideCanvas();
            }

            if (_qaSeasonRelay != null)
            {
                _qaSeasonRelay.HideCanvas();
            }

            if (_qaSeasonTeamVs != null)
            {
                _qaSeasonTeamVs.HideCanvas();
            }

            if (_qaSeasonDiceMap != null)
            {
                _qaSeasonDiceMap.HideCanvas();
            }

            if (_qaBattleScene != null)
            {
                _qaBattleScene.HideCanvas();
            }

            if (_qaMonsterTest != null)
            {
                _qaMonsterTest.HideCanvas();
            }
        }

        /// <summary>
        /// Shows only the menu, not the root canvas, so a caller that hid the canvas calls
        /// ShowCanvas first, as ShowQA and the season-home callback do. The relabel steps make
        /// toggles changed elsewhere, such as a scene picked in the battle panel, show their
        /// current state.
        /// </summary>
        private void OpenMenu()
        {
            qA_Menu.ShowCanvas();
            RefreshBackgroundTestToggleText();
            RefreshBattleToolTexts();
        }

        private void ShowChatList()
        {
            // Closes the QA canvas, then asks LobbyCreate to clone the chat list. The canvas is
            // fetched from the service locator only inside the callback passed to CloneChatList.
            CloseQA();
            LobbyCreate.Inst.CloneChatList(() =>
            {
                MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasChatList>().ShowCanvas();
            });
        }

        private void ShowSocietiesInit()
        {
            CloseQA();
            // Societies opens through SocietiesEntry directly, with no clone-and-callback step.
            SocietiesEntry.Open();
        }

        private void ShowSocietiesNews()
        {
            CloseQA();
            LobbyCreate.Inst.CloneSocietiesNews(() =>
            {
                // Opens the news page on its Chat tab once the news UI has been cloned.
                SocietiesNewsEvent.Trigger(SocietiesNewsEventType.OpenNews, SocietiesNewsTab.Chat);
            });
        }

        private void ShowSocietiesInfo()
        {
            CloseQA();
            LobbyCreate.Inst.CloneSocietiesInfo(() =>
            {
                // Raises OpenInfo only after CloneSocietiesInfo has called back, so the info UI
                // exists to receive the event.
                SocietiesEvent.Trigger(SocietiesEventType.OpenInfo);
            });
        }

        private void OpenGuideFrame()
        {
            // Looks up the guide frame again in case it was not found when click events were set
            // up. The null-conditional call does nothing if the frame is still missing.
            EnsureGuideFrame();
            _qaGuideFrame?.ShowCanvas();
        }

        /// <summary>
        /// Unlike the other panels, the guide frame is an existing child named "GuideFrame" that is
        /// found, not created. The reference is cached after the first success, and until then each
        /// call repeats the lookup.
        /// </summary>
        private void EnsureGuideFrame()
        {
            if (_qaGuideFrame != null)
            {
                return;
            }

            var guideObject = Utilities.Select(RootTransformCache, transform, "GuideFrame");
            if (guideObject == null)
            {
                return;
            }

            _qaGuideFrame = guideObject.GetComponent<QA_GuideFrame>();
            if (_qaGuideFrame != null)
            {
                // Plain assignment replaces any other handler on actionCloseAll. The frame is then
                // hidden so it starts closed.
                _qaGuideFrame.actionCloseAll = CloseQA;
                _qaGuideFrame.HideCanvas();
            }
        }

        /// <summary>
        /// Builds the shader-transition panel as a new full-screen child frame, then adds a menu
        /// entry for it. The panel is created even when "MenuLayout" or the template is missing;
        /// only the entry is skipped in that case.
        /// </summary>
        private void EnsureShaderTransition()
        {
            if (_qaShaderTransition != null)
            {
                return;
            }

            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            // The new frame carries a CanvasGroup next to its RectTransform, and it is parented
            // with worldPositionStays false so it takes this canvas's local layout.
            var frame = new GameObject("ShaderTransitionFrame", typeof(RectTransform), typeof(CanvasGroup));
            frame.transform.SetParent(transform, false);
            var frameRect = frame.transform as RectTransform;
            // Anchors 0..1 with zero offsets stretch the frame over the whole parent rect at any
            // screen size.
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;
            // Being the last sibling, the frame draws above earlier children of this canvas.
            frame.transform.SetAsLastSibling();
            var menuClose = Utilities.Select(RootTransformCache, transform, "Button_MenuClose");
            _qaShaderTransition = frame.AddComponent<QA_ShaderTransition>();
            _qaShaderTransition.Initialize(template, menuClose);
            // Closing this panel returns to the QA menu rather than closing QA.
            _qaShaderTransition.actionClose = OpenMenu;

            if (layout == null || template == null)
            {
                return;
            }

            // Builds the entry inline the same way CreateMenuEntry does: clone the template,
            // rename it, activate it, strip the Button and attach a ClickEvent.
            var button = Instantiate(template, layout.transform);
            button.name = "Button_ShaderTransition";
            button.SetActive(true);
            var unityButton = button.GetComponent<Button>();
            if (unityButton != null)
            {
                // With the Button component removed, the clone keeps no Button of its own and
                // reacts to clicks only through ClickEvent.
                Destroy(unityButton);
            }

            // Searches inactive children too (argument true) and relabels the first Text found.
            var label = button.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.text = "轉場Shader";
            }

            var clickEvent = button.GetComponent<ClickEvent>();
            if (clickEvent == null)
            {
                clickEvent = button.AddComponent<ClickEvent>();
            }

            // Hides only the menu, leaving the root canvas visible, before the panel opens.
            clickEvent.OnClickCall = () =>
            {
                qA_Menu.HideCanvas();
                if (_qaShaderTransition != null)
                {
                    _qaShaderTransition.ShowCanvas();
                }
            };
        }

        /// <summary>
        /// Same frame-and-entry pattern as the shader panel, except that Initialize gets null as
        /// its second argument. actionHideQA and actionShowQA let the panel hide and restore the
        /// whole QA canvas by itself.
        /// </summary>
        private void EnsureThemeMiniGame()
        {
            if (_qaThemeMiniGame != null)
            {
                return;
            }

            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            var frame = new GameObject("ThemeMiniGameFrame", typeof(RectTransform), typeof(CanvasGroup));
            frame.transform.SetParent(transform, false);
            var frameRect = frame.transform as RectTransform;
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;
            frame.transform.SetAsLastSibling();
            _qaThemeMiniGame = frame.AddComponent<QA_ThemeMiniGame>();
            _qaThemeMiniGame.Initialize(template, null);
            _qaThemeMiniGame.actionClose = OpenMenu;
            _qaThemeMiniGame.actionHideQA = HideCanvas;
            _qaThemeMiniGame.actionShowQA = ShowCanvas;

            if (layout == null || template == null)
            {
                return;
            }

            CreateMenuEntry(layout.transform, template, "Button_ThemeMiniGame", "主題季小遊戲", () =>
            {
                qA_Menu.HideCanvas();
                if (_qaThemeMiniGame != null)
                {
                    _qaThemeMiniGame.ShowCanvas();
                }
            });
        }

        /// <summary>
        /// Same frame pattern as the theme mini-game: the panel gets the template, a back-to-menu
        /// callback and hide/show callbacks for the QA canvas.
        /// </summary>
        private void EnsureSeasonRelay()
        {
            if (_qaSeasonRelay != null)
            {
                return;
            }

            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            var frame = new GameObject("SeasonRelayFrame", typeof(RectTransform), typeof(CanvasGroup));
            frame.transform.SetParent(transform, false);
            var frameRect = frame.transform as RectTransform;
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;
            frame.transform.SetAsLastSibling();
            _qaSeasonRelay = frame.AddComponent<QA_SeasonRelay>();
            _qaSeasonRelay.Initialize(template);
            _qaSeasonRelay.actionClose = OpenMenu;
            _qaSeasonRelay.actionHideQA = HideCanvas;
            _qaSeasonRelay.actionShowQA = ShowCanvas;

            if (layout == null || template == null)
            {
                return;
            }

            CreateMenuEntry(layout.transform, template, "Button_SeasonRelay", "主題季-角色接力", () =>
            {
                qA_Menu.HideCanvas();
                if (_qaSeasonRelay != null)
                {
                    _qaSeasonRelay.ShowCanvas();
                }
            });
        }

        /// <summary>
        /// Same pattern as the season relay panel, with its own frame and entry names.
        /// </summary>
        private void EnsureSeasonTeamVs()
        {
            if (_qaSeasonTeamVs != null)
            {
                return;
            }

            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            var frame = new GameObject("SeasonTeamVsFrame", typeof(RectTransform), typeof(CanvasGroup));
            frame.transform.SetParent(transform, false);
            var frameRect = frame.transform as RectTransform;
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;
            frame.transform.SetAsLastSibling();
            _qaSeasonTeamVs = frame.AddComponent<QA_SeasonTeamVs>();
            _qaSeasonTeamVs.Initialize(template);
            _qaSeasonTeamVs.actionClose = OpenMenu;
            _qaSeasonTeamVs.actionHideQA = HideCanvas;
            _qaSeasonTeamVs.actionShowQA = ShowCanvas;

            if (layout == null || template == null)
            {
                return;
            }

            CreateMenuEntry(layout.transform, template, "Button_SeasonTeamVs", "主題季-紅白對抗", () =>
            {
                qA_Menu.HideCanvas();
                if (_qaSeasonTeamVs != null)
                {
                    _qaSeasonTeamVs.ShowCanvas();
                }
            });
        }

        /// <summary>
        /// Same pattern as the other season panels, but with an environment gate before anything is
        /// built.
        /// </summary>
        private void EnsureSeasonDiceMap()
        {
            if (_qaSeasonDiceMap != null)
            {
                return;
            }

            // 骰子環島是主題季全新功能（無舊 client 版本），
            // 開關依既有測試工具的環境規則（QA_MonsterTest.IsAllowedEnvironment）設定。
            if (!QA_MonsterTest.IsAllowedEnvironment())
            {
                // When the environment is not allowed, no frame or entry is created and
                // _qaSeasonDiceMap stays null, so CloseQA skips it.
                return;
            }

            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            var frame = new GameObject("SeasonDiceMapFrame", typeof(RectTransform), typeof(CanvasGroup));
            frame.transform.SetParent(transform, false);
            var frameRect = frame.transform as RectTransform;
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;
            frame.transform.SetAsLastSibling();
            _qaSeasonDiceMap = frame.AddComponent<QA_SeasonDiceMap>();
            _qaSeasonDiceMap.Initialize(template);
            _qaSeasonDiceMap.actionClose = OpenMenu;
            _qaSeasonDiceMap.actionHideQA = HideCanvas;
            _qaSeasonDiceMap.actionShowQA = ShowCanvas;

            if (layout == null || template == null)
            {
                return;
            }

            CreateMenuEntry(layout.transform, template, "Button_SeasonDiceMap", "主題季-骰子環島", () =>
            {
                qA_Menu.HideCanvas();
                if (_qaSeasonDiceMap != null)
                {
                    _qaSeasonDiceMap.ShowCanvas();
                }
            });
        }

        // 主題季新頁（季首頁/任務/戰士卡/招募）的測試入口。
        // 這顆按鈕在可注入時注入季表格（結束狀態）、啟用假伺服器後直接開首頁。
        private void EnsureSeasonHome()
        {
            // Keeps no guard field, so every call clones one more entry. It is called only from
            // InitializeUIClickEvent.
            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            if (layout == null || template == null)
            {
                return;
            }

            CreateMenuEntry(layout.transform, template, "Button_SeasonHome", "主題季-季首頁", () =>
            {
                // Injects the demo season table at most once: CanInject must allow it and
                // IsInjected must still be false. Later clicks skip this step.
                if (QA_ThemeSeasonDemoTable.CanInject
                    && !QA_ThemeSeasonDemoTable.IsInjected)
                {
                    QA_ThemeSeasonDemoTable.Inject(
                        QA_ThemeSeasonDemoTable.Day,
                        QA_ThemeSeasonDemoTable.Ended);
                }

                // The fake dice-map server is turned on only when a demo table is in place,
                // whether this click injected it or an earlier one did.
                if (QA_ThemeSeasonDemoTable.IsInjected)
                {
                    DiceMapFakeServer.Enabled = true;
                }

                qA_Menu.HideCanvas();
                // Hides the menu and the whole QA canvas while the season home is open.
                HideCanvas();
                // The callback given to Open restores the root canvas first and then the menu, the
                // order OpenMenu needs because it shows only the menu.
                CanvasThemeSeasonHome.Open(() =>
                {
                    ShowCanvas();
                    OpenMenu();
                });
            });
        }

        /// <summary>
        /// Clones an entry inline like CreateMenuEntry, but assigns OpenSupportCenter straight to
        /// OnClickCall without the null-safe wrapper. Like EnsureSeasonHome, it has no guard
        /// against adding a second entry.
        /// </summary>
        private void EnsureCustomerService()
        {
            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            if (layout == null || template == null)
            {
                return;
            }

            var button = Instantiate(template, layout.transform);
            button.name = "Button_SupportCenter";
            button.SetActive(true);
            var unityButton = button.GetComponent<Button>();
            if (unityButton != null)
            {
                Destroy(unityButton);
            }

            var label = button.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.text = "客服中心";
            }

            var clickEvent = button.GetComponent<ClickEvent>();
            if (clickEvent == null)
            {
                clickEvent = button.AddComponent<ClickEvent>();
            }

            clickEvent.OnClickCall = OpenSupportCenter;
        }

        private void OpenSupportCenter()
        {
            CloseQA();
            // Closes QA first. The support-centre canvas is shown by an event raised only after
            // CloneSupportCenter calls back.
            LobbyCreate.Inst.CloneSupportCenter(() =>
            {
                SupportCenterEvent.Trigger(SupportCenterEventType.ShowCanvas);
            });
        }

        /// <summary>
        /// Builds the background-test panel, which also gets the "Block" object, plus two entries:
        /// a toggle and an edit entry that opens the panel. The toggle state lives in
        /// QA_BackgroundTest's static SetTestOn and IsTestOn, not in this class.
        /// </summary>
        private void EnsureBackgroundTest()
        {
            if (_qaBackgroundTest != null)
            {
                return;
            }

            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            var menuClose = Utilities.Select(RootTransformCache, transform, "Button_MenuClose");
            var block = Utilities.Select(RootTransformCache, transform, "Block");
            var frame = new GameObject("BackgroundTestFrame", typeof(RectTransform), typeof(CanvasGroup));
            frame.transform.SetParent(transform, false);
            var frameRect = frame.transform as RectTransform;
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;
            frame.transform.SetAsLastSibling();
            _qaBackgroundTest = frame.AddComponent<QA_BackgroundTest>();
            _qaBackgroundTest.Initialize(template, menuClose, block);
            _qaBackgroundTest.actionClose = OpenMenu;

            if (layout == null || template == null)
            {
                return;
            }

            // Created with an empty label, which RefreshBackgroundTestToggleText fills at the end
            // of this method and again each time the menu opens.
            _backgroundTestToggleText = CreateMenuEntry(layout.transform, template, "Button_BackgroundTestToggle", "", () =>
            {
                // Flips the static test switch and relabels at once; the menu stays open.
                QA_BackgroundTest.SetTestOn(!QA_BackgroundTest.IsTestOn());
                RefreshBackgroundTestToggleText();
            });

            CreateMenuEntry(layout.transform, template, "Button_BackgroundTestEdit", "測試角色調整", () =>
            {
                qA_Menu.HideCanvas();
                if (_qaBackgroundTest != null)
                {
                    _qaBackgroundTest.ShowCanvas();
                }
            });
            RefreshBackgroundTestToggleText();
        }

        /// <summary>
        /// Builds the battle-scene panel and three entries, guarded by _qaBattleScene alone. All
        /// three start with empty labels that RefreshBattleToolTexts fills. actionChanged lets the
        /// panel relabel the scene entry after it changes the scene.
        /// </summary>
        private void EnsureBattleTools()
        {
            if (_qaBattleScene != null)
            {
                return;
            }

            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            var menuClose = Utilities.Select(RootTransformCache, transform, "Button_MenuClose");
            var frame = new GameObject("BattleSceneFrame", typeof(RectTransform), typeof(CanvasGroup));
            frame.transform.SetParent(transform, false);
            var frameRect = frame.transform as RectTransform;
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;
            frame.transform.SetAsLastSibling();
            _qaBattleScene = frame.AddComponent<QA_BattleScene>();
            _qaBattleScene.Initialize(template, menuClose);
            _qaBattleScene.actionClose = OpenMenu;
            _qaBattleScene.actionChanged = RefreshBattleToolTexts;

            if (layout == null || template == null)
            {
                return;
            }

            _battleSceneText = CreateMenuEntry(layout.transform, template, "Button_BattleScene", "", () =>
            {
                qA_Menu.HideCanvas();
                if (_qaBattleScene != null)
                {
                    _qaBattleScene.ShowCanvas();
                }
            });

            _fpsToggleText = CreateMenuEntry(layout.transform, template, "Button_FpsToggle", "", () =>
            {
                // Flips the FPS display through BaseService.FpsDisplay and relabels immediately,
                // without leaving the menu.
                BaseService.FpsDisplay.SetEnabled(!BaseService.FpsDisplay.IsEnabled);
                RefreshBattleToolTexts();
            });

            _battleTestToolText = CreateMenuEntry(layout.transform, template, "Button_BattleTestTool", "", () =>
            {
                // Flips QA_BattleTestTool's static switch the same way as the FPS toggle.
                QA_BattleTestTool.SetEnabled(!QA_BattleTestTool.IsEnabled);
                RefreshBattleToolTexts();
            });
            RefreshBattleToolTexts();
        }

        private void EnsureMonsterTest()
        {
            if (_qaMonsterTest != null)
            {
                return;
            }

            // Outside allowed environments the panel and its entry are not built, and
            // _qaMonsterTest stays null.
            if (!QA_MonsterTest.IsAllowedEnvironment())
            {
                return;
            }

            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            var menuClose = Utilities.Select(RootTransformCache, transform, "Button_MenuClose");
            var frame = new GameObject("MonsterTestFrame", typeof(RectTransform), typeof(CanvasGroup));
            frame.transform.SetParent(transform, false);
            var frameRect = frame.transform as RectTransform;
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;
            frame.transform.SetAsLastSibling();
            _qaMonsterTest = frame.AddComponent<QA_MonsterTest>();
            _qaMonsterTest.Initialize(template, menuClose);
            _qaMonsterTest.actionClose = OpenMenu;
            // Unlike most runtime panels, the monster test can also close the whole QA canvas.
            _qaMonsterTest.actionCloseAll = CloseQA;

            if (layout == null || template == null)
            {
                return;
            }

            CreateMenuEntry(layout.transform, template, "Button_MonsterTest", "怪物測試", () =>
            {
                qA_Menu.HideCanvas();
                if (_qaMonsterTest != null)
                {
                    _qaMonsterTest.ShowCanvas();
                }
            });
        }

        /// <summary>
        /// Crashlytics 試打入口：測試閃退（原生 crash）／測試例外（託管例外）。
        /// 僅測試環境顯示，手動按才觸發。
        /// </summary>
        private void EnsureCrashlyticsTest()
        {
            // Outside the test environment this returns before any entry is added.
            if (!FirebaseBootstrap.IsTestEnvironment())
            {
                return;
            }

            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            if (layout == null || template == null)
            {
                return;
            }

            // Both entries call FirebaseBootstrap directly on click, with no confirmation and
            // without closing the menu first.
            CreateMenuEntry(layout.transform, template, "Button_CrashlyticsCrash", "測試閃退", () => FirebaseBootstrap.ForceNativeCrash());
            CreateMenuEntry(layout.transform, template, "Button_CrashlyticsException", "測試例外", () => FirebaseBootstrap.ThrowTestException());
        }

        /// <summary>
        /// 埋點試打入口（測試環境才顯示）：送一筆 debug_test 事件，
        /// 快速切換「機器人」「內部帳號」兩個旗標，以及切換假後端屬性。
        /// </summary>
        private void EnsureAnalyticsTest()
        {
            // Same test-environment gate as the Crashlytics entries. The four entries share the
            // analytics service lookup done in each handler.
            if (!FirebaseBootstrap.IsTestEnvironment())
            {
                return;
            }

            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            if (layout == null || template == null)
            {
                return;
            }

            CreateMenuEntry(layout.transform, template, "Button_AnalyticsDebugTest", "埋點：送 debug_test", SendAnalyticsDebugTest);
            CreateMenuEntry(layout.transform, template, "Button_AnalyticsBotFlag", "埋點：切 Bot", () => ToggleAnalyticsFlag(true));
            CreateMenuEntry(layout.transform, template, "Button_AnalyticsInternalFlag", "埋點：切內部帳號", () => ToggleAnalyticsFlag(false));
            CreateMenuEntry(layout.transform, template, "Button_AnalyticsFakeProps", "埋點：假後端屬性", ToggleAnalyticsFakeBackendProps);
        }

        /// <summary>
        /// 模擬後端送來的帳號屬性：
        /// - is_internal = true
        /// - test_batch = ccb
        /// - first_app_version = 當前版號
        /// 再按一次 → 內部旗標設回 false，並清除 is_internal / test_batch / first_app_version。
        /// </summary>
        private void ToggleAnalyticsFakeBackendProps()
        {
            // If no AnalyticsService is registered, nothing happens and the on/off flag keeps its
            // value.
            if (!MonoSingleton<GeneralServiceLocator>.Inst.TryGetService<AnalyticsService>(out var analytics))
            {
                return;
            }

            // The flag flips before the service is called, so it always records the state last
            // requested.
            _analyticsFakePropsOn = !_analyticsFakePropsOn;
            if (_analyticsFakePropsOn)
            {
                // Sets the internal flag, the test batch value and the current app version as if
                // the backend had sent them.
                analytics.SetBackendAccountProps(
                    true,
                    AnalyticsFakeTestBatch,
                    Singleton<StaticData>.Inst.Version);
            }
            else
            {
                // Reads IsBotAccount back so only the internal flag changes. The three user
                // properties are then set to null.
                analytics.SetAccountFlags(analytics.IsBotAccount(), false);
                analytics.SetUserProperty("is_internal", null);
                analytics.SetUserProperty("test_batch", null);
                analytics.SetUserProperty("first_app_version", null);
            }

            // The message follows the new state: first press "set", second press "cleared".
            ShowAnalyticsState(analytics, _analyticsFakePropsOn ? "已設假後端屬性" : "已清除假後端屬性");
        }

        /// <summary>送一筆 debug_test 事件。</summary>
        private void SendAnalyticsDebugTest()
        {
            if (!MonoSingleton<GeneralServiceLocator>.Inst.TryGetService<AnalyticsService>(out var analytics))
            {
                return;
            }

            // ★ 全部事件一律 snake_case
            analytics.Log("debug_test", ("source", "qa_menu"));
            ShowAnalyticsState(analytics, "已送 debug_test");
        }

        /// <summary>
        /// Reads both current flags, flips only the one chosen, and writes both back, so the other
        /// flag is preserved. Example: Bot=false, Internal=true with isBotFlag true gives
        /// SetAccountFlags(true, true).
        /// </summary>
        private void ToggleAnalyticsFlag(bool isBotFlag)
        {
            if (!MonoSingleton<GeneralServiceLocator>.Inst.TryGetService<AnalyticsService>(out var analytics))
            {
                return;
            }

            var isBot = analytics.IsBotAccount();
            var isInternal = analytics.IsInternalAccount;
            if (isBotFlag)
            {
                isBot = !isBot;
            }
            else
            {
                isInternal = !isInternal;
            }

            analytics.SetAccountFlags(isBot, isInternal);
            ShowAnalyticsState(analytics, "旗標已切換");
        }

        private static void ShowAnalyticsState(AnalyticsService analytics, string action)
        {
            // Builds one line with the flags, readiness, queued event count, session sequence,
            // user, login method and the server environment derived from StaticData.
            var text = $"{action}｜Bot={analytics.IsBotAccount()} 內部={analytics.IsInternalAccount}"
                       + $" 就緒={analytics.IsReady} 佇列={analytics.PendingEventCount} session_seq={analytics.SessionSeq}"
                       + $" user_id={analytics.CurrentUserId} login_method={analytics.CurrentLoginMethod}"
                       + $" server_env={AnalyticsService.GetServerEnv(Singleton<StaticData>.Inst.Environment, Singleton<StaticData>.Inst.IsDemoBuild)}";
            Debug.Log($"[CanvasQA] {text}");
            // The same text goes to the Unity log and to an on-screen fade tip.
            TipEvent.Trigger(TipEventType.Fade, text);
        }

        /// <summary>
        /// Each label is checked separately because its entry exists only if EnsureBattleTools
        /// found both "MenuLayout" and the template.
        /// </summary>
        private void RefreshBattleToolTexts()
        {
            if (_battleSceneText != null)
            {
                _battleSceneText.text = "戰鬥場景：" + QA_BattleScene.CurrentLabel();
            }

            if (_fpsToggleText != null)
            {
                _fpsToggleText.text = BaseService.FpsDisplay.IsEnabled ? "FPS：開" : "FPS：關";
            }

            if (_battleTestToolText != null)
            {
                _battleTestToolText.text = QA_BattleTestTool.IsEnabled ? "戰鬥測試工具：開" : "戰鬥測試工具：關";
            }
        }

        /// <summary>
        /// Shared entry builder. It clones the template as the last child of parent, renames it and
        /// activates it, so an inactive template still yields a visible entry. It strips the
        /// Button, relabels the first Text found and attaches a ClickEvent.
        /// </summary>
        private Text CreateMenuEntry(Transform parent, GameObject template, string entryName, string label, Action onClick)
        {
            var button = Instantiate(template, parent);
            button.name = entryName;
            button.SetActive(true);
            var unityButton = button.GetComponent<Button>();
            if (unityButton != null)
            {
                // Destroy on a component takes effect at the end of the current frame, so the
                // Button is gone before the entry can be clicked.
                Destroy(unityButton);
            }

            var text = button.GetComponentInChildren<Text>(true);
            if (text != null)
            {
                // With an empty label the Text is blanked, so the caller can fill it later through
                // the returned reference.
                text.text = label;
            }

            var clickEvent = button.GetComponent<ClickEvent>();
            if (clickEvent == null)
            {
                clickEvent = button.AddComponent<ClickEvent>();
            }

            // Wrapped so that a null onClick makes the entry a no-op rather than throwing.
            clickEvent.OnClickCall = () => onClick?.Invoke();
            // May return null when the template has no Text; every caller that keeps the result
            // checks it before use.
            return text;
        }

        private void RefreshBackgroundTestToggleText()
        {
            if (_backgroundTestToggleText == null)
            {
                return;
            }

            // Reads the static state each time, so the label stays right even when the switch is
            // changed from the background-test panel.
            _backgroundTestToggleText.text = QA_BackgroundTest.IsTestOn() ? "測試角色：開" : "測試角色：關";
        }

        private void EnsureSocietiesWeekPrize()
        {
            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            if (layout == null || template == null)
            {
                return;
            }

            // Opens a locally built weekly prize preview; see ShowSocietiesWeekPrize.
            CreateMenuEntry(layout.transform, template, "Button_SocietiesWeekPrize", "週結算獎勵", ShowSocietiesWeekPrize);
        }

        private void ShowSocietiesWeekPrize()
        {
            // Closes QA first, then builds both award sections from cached data and opens the
            // prize canvas with them.
            CloseQA();

            // SSR 技能放第一區，SR 與其他技能放第二區
            var ssrAwards = new List<SocietiesAwardInfo>();
            var otherAwards = new List<SocietiesAwardInfo>();
            // Per-rarity counts for the second section, under the keys "SR" and "other".
            var otherCountByRarity = new Dictionary<string, int>();

            // 只用「已擁有的角色」對應的技能：持有清單 × SkillTable，
            // SSR 最多 10 支，其他類各最多 3 支
            var ownCharacters = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
            // A null character list skips the loop. The outer loop also stops as soon as the SSR
            // list reaches WeekPrizeTestSsrMax, even if SR or other slots remain.
            for (var i = 0; ownCharacters != null && i < ownCharacters.Count && ssrAwards.Count < WeekPrizeTestSsrMax; i++)
            {
                var characterID = ownCharacters[i].CharacterID;
                // The skill list is used without a null check, so FindDataByCharacter must return
                // a list, even an empty one, for every owned character ID.
                var skills = Singleton<SkillTable>.Inst.FindDataByCharacter(characterID);
                for (var j = 0; j < skills.Count && ssrAwards.Count < WeekPrizeTestSsrMax; j++)
                {
                    var award = new SocietiesAwardInfo
                    {
                        PrizeType = "SkillCurrency",
                        TargetID = $"{skills[j].SKILL_ID}-{characterID}",
                        Amount = 1L
                    };

                    switch (skills[j].RARITY)
                    {
                        case "SSR":
                            ssrAwards.Add(award);
                            break;
                        case "SR":
                            // A missing key leaves srCount at 0, so the first SR writes 1. The
                            // break inside the if leaves the switch, and the skill is skipped once
                            // 3 SR are already taken.
                            if (otherCountByRarity.TryGetValue("SR", out var srCount) && srCount >= WeekPrizeTestOtherMax)
                            {
                                break;
                            }
                            otherCountByRarity["SR"] = srCount + 1;
                            otherAwards.Add(award);
                            break;
                        default:
                            // Any rarity other than SSR or SR shares the single "other" count.
                            if (otherCountByRarity.TryGetValue("other", out var otherCount) && otherCount >= WeekPrizeTestOtherMax)
                            {
                                break;
                            }
                            otherCountByRarity["other"] = otherCount + 1;
                            otherAwards.Add(award);
                            break;
                    }
                }
            }

            // With no SSR found, the first section still opens, but with an empty award list.
            if (ssrAwards.Count == 0)
            {
                Debug.LogWarning("[QA] 已擁有角色查無 SSR 技能，週結算獎勵只顯示其他道具");
            }

            // 第二區其他道具
            otherAwards.Add(new SocietiesAwardInfo { PrizeType = "SkillCrystal", TargetID = "3", Amount = 5L });
            otherAwards.Add(new SocietiesAwardInfo { PrizeType = "ClubSkillExchangeVoucher", TargetID = "3", Amount = 1L });

            // Both sections cover the past week: StartMs = now − 7 × 86,400,000 = now −
            // 604,800,000 ms and EndMs = now.
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var sections = new List<SocietiesWeekPrizeSection>
            {
                new SocietiesWeekPrizeSection
                {
                    Kind = SocietiesWeekPrizeKind.Milestone,
                    StartMs = nowMs - 7L * 86400000L,
                    EndMs = nowMs,
                    Awards = ssrAwards
                },
                new SocietiesWeekPrizeSection
                {
                    Kind = SocietiesWeekPrizeKind.Plan,
                    StartMs = nowMs - 7L * 86400000L,
                    EndMs = nowMs,
                    Awards = otherAwards
                }
            };

            // Milestone gets the SSR list and Plan gets the other list.
            CanvasSocietiesWeekPrize.Open(sections);
        }

        /// <summary>
        /// 跑馬燈維護公告測試：「跑馬燈：長文字 / 短文字 / 取消」一顆按鈕依序循環送
        /// （第一次長文字 → 第二次短文字 → 第三次取消 → 再來一輪…）。
        /// 組好 payload 丟進 BaseService.MarqueeMaintainBroadcastComment 處理。
        /// </summary>
        private void EnsureMaintainMarquee()
        {
            var layout = Utilities.Select(RootTransformCache, transform, "MenuLayout");
            var template = Utilities.Select(RootTransformCache, transform, "Button_Societies");
            if (layout == null || template == null)
            {
                return;
            }

            // Created with an empty label, which RefreshMaintainMarqueeText fills from the current
            // step.
            _maintainMarqueeText = CreateMenuEntry(layout.transform, template, "Button_MaintainMarquee", "", SendTestMaintainMarquee);
            RefreshMaintainMarqueeText();
        }

        private void SendTestMaintainMarquee()
        {
            // Closes QA first, then feeds one fake maintenance payload into the game's own
            // broadcast handler.
            CloseQA();

            // 開始時間給「現在 + 1 天」、結束「開始 + 2 小時」：遠在未來 → 不會被當成現行公告覆蓋、影響遊戲流程。
            var serverNowMs = ServerSchedule.Inst.ServerNow;
            // Step 0 sends long text and steps 1 and 2 send short text. Only step 2 also sets
            // IsCancel.
            var isLong = _maintainMarqueeStep == 0;

            var payload = new BaseService.MarqueeMaintainBroadcastInfo
            {
                MarqueeID = MaintainMarqueeTestId,
                Messages = new List<BaseService.MaintainMessageLanguageInfo>
                {
                    new BaseService.MaintainMessageLanguageInfo
                    {
                        LanguageType = "zh-TW",
                        Title = "系統維護",
                        Content = isLong ? MaintainMarqueeLongTW : MaintainMarqueeShortTW
                    },
                    new BaseService.MaintainMessageLanguageInfo
                    {
                        LanguageType = "en-US",
                        Title = "Maintenance",
                        Content = isLong ? MaintainMarqueeLongEN : MaintainMarqueeShortEN
                    }
                },
                StartTime = serverNowMs + MaintainMarqueeTestStartMs,
                EndTime = serverNowMs + MaintainMarqueeTestStartMs + MaintainMarqueeTestDurationMs,
                ServerTime = serverNowMs,
                IsCancel = _maintainMarqueeStep == 2
            };

            var comment = new BaseService.MarqueeMaintainBroadcastComment();
            // The payload is turned into a JObject so Process receives it in the same form it
            // would get from the server.
            comment.Process(JObject.FromObject(payload));

            // Advances after sending. Example: step 2 sends a cancel, then (2 + 1) % 3 = 0 returns
            // to long text.
            _maintainMarqueeStep = (_maintainMarqueeStep + 1) % 3;
            RefreshMaintainMarqueeText();
        }

        /// <summary>
        /// Runs after the step advances, so the label names what the next click will send.
        /// </summary>
        private void RefreshMaintainMarqueeText()
        {
            if (_maintainMarqueeText == null)
            {
                return;
            }

            switch (_maintainMarqueeStep)
            {
                case 0:
                    _maintainMarqueeText.text = "跑馬燈：長文字";
                    break;
                case 1:
                    _maintainMarqueeText.text = "跑馬燈：短文字";
                    break;
                default:
                    _maintainMarqueeText.text = "跑馬燈：取消";
                    break;
            }
        }

        /// <summary>
        /// Opens the student-skill page for the first owned character. Closes QA first, even when
        /// it then stops for lack of a character.
        /// </summary>
        private void ShowStudentSkill()
        {
            CloseQA();

            // 取第一個已擁有的角色開啟學員技能頁
            var characterID = 0;
            var ownCharacters = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
            if (ownCharacters != null && ownCharacters.Count > 0)
            {
                characterID = ownCharacters[0].CharacterID;
            }

            // A CharacterID of 0 counts as no character, so a list whose first entry has ID 0 also
            // stops here with the warning.
            if (characterID == 0)
            {
                Debug.LogWarning("[QA] CacheData 沒有已擁有角色資料，無法開啟學員技能頁");
                return;
            }

            // characterID is captured by the callback and sent with the Open event once the page
            // has been cloned.
            LobbyCreate.Inst.CloneStudentSkill(() =>
            {
                StudentSkillEvent.Trigger(StudentSkillEventType.Open, characterID);
            });
        }

        /// <summary>
        /// 直接進 SP1 頁與兌換頁，並送出 SP1 活動的兌換清單請求
        /// </summary>
        private void ShowSP1()
        {
            // Closes QA, clones the SP1 page and then the exchange page, in that nested order,
            // before sending the request.
            CloseQA();
            LobbyCreate.Inst.CloneSP1(() =>
            {
                LobbyCreate.Inst.CloneSP1Exchange(() =>
                {
                    // ActivityListInfo and its List are used without null checks, so they must be
                    // loaded by the time the exchange clone calls back.
                    foreach (var activity in Singleton<CacheData>.Inst.ActivityListInfo.List)
                    {
                        // Only the first activity named exactly "SP1" gets a request. With no
                        // match, both pages open but no exchange list is requested.
                        if (activity.Name == "SP1")
                        {
                            Singleton<ClientSend>.Inst.ActivityExchangelist(activity.ActivityID, activity.Name);
                            break;
                        }
                    }
                });
            });
        }

        #endregion
    }
}
