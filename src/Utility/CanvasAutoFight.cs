/*
 * Controls the auto-fight and robot-auto buttons on the battle canvas, and keeps a static auto
 * flag that is readable through IsAutoRunning. UserReset and TableFight decide button visibility
 * in order: tutorial, card game type, environment, guide completion, then room type. Only the type
 * switch can show a button; every later check can only hide one. UserReset also resyncs the auto
 * flag from the server and sends auto off when the client blocks it. TableResult and QuitRoom hide
 * everything and clear both flags, but TableResult can arm a carry-over so that the next
 * TableFight with a higher round count turns auto back on.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 自動戰鬥 Canvas 控制器。
    /// 負責顯示與管理自動戰鬥按鈕、自動攻擊切換等功能。
    /// </summary>
    public class CanvasAutoFight : global::BaseUIController,
        Utility.Event.IEventListener<QUAMEDOR.GameEvent>,
        Utility.Event.IEventBase
    {
        /// <summary>
        /// 場景物件查找用的名稱
        /// </summary>
        private const string IMG_AUTO = "img_Auto";
        private const string IMG_ROBOT_AUTO = "img_RobotAuto";
        private const string IMG_BLOCK = "img_block";
        private const string BTN_AUTO = "btn_Auto";
        private const string BTN_ROBOT_AUTO = "btn_RobotAuto";

        /// <summary>
        /// The backing field is static, so the value is shared by all instances and outlives this
        /// canvas. InitializeData, TableResult and QuitRoom reset it.
        /// </summary>
        public static bool IsAutoRunning => _isAuto;

        /// <summary>
        /// 連線內是否目前開啟自動出招
        /// </summary>
        private static bool _isAuto;

        /// <summary>
        /// 是否啟用機器人自動戰鬥功能
        /// </summary>
        private bool _isRobotAuto = false;

        /// <summary>
        /// 實體 hp=0 觸發結算時，RESULT 顯示後自動補一局的賽況保留旗標
        /// </summary>
        private bool _keepAutoNextRound;

        /// <summary>
        /// 觸發結算時的局數，下一次 TableFight 且局數增加時才補 AUTO
        /// </summary>
        private int _keepAutoRoundCount;

        /// <summary>
        /// 自動攻擊按鈕圖示 GameObject
        /// </summary>
        GameObject _imgAuto;

        /// <summary>
        /// 機器人自動攻擊按鈕圖示 GameObject
        /// </summary>
        GameObject _imgRobotAuto;

        /// <summary>
        /// 按鈕遮罩 GameObject
        /// </summary>
        GameObject _imgBlock;

        /// <summary>
        /// 自動戰鬥按鈕 GameObject
        /// </summary>
        GameObject _btnAuto;

        /// <summary>
        /// 機器人自動戰鬥按鈕 GameObject
        /// </summary>
        GameObject _btnRobotAuto;

        /// <summary>
        /// 監聽遊戲事件，根據 UserReset/TableFight/TableResult/QuitRoom 事件類型控制按鈕顯示與自動戰鬥狀態。
        /// </summary>
        /// <param name="events">遊戲事件資料，包含事件類型及用戶重置信息</param>
        public void OnEventTrigger(QUAMEDOR.GameEvent events)
        {
            switch (events.Type)
            {
                case QUAMEDOR.GameEventType.UserReset:
                case QUAMEDOR.GameEventType.TableFight:
                    // 新手引導中不露出 AUTO 按鈕
                    if (Singleton.Singleton<TutorialData>.Inst.IsTutorial)
                    {
                        _btnAuto.SetActive(false);
                        _btnRobotAuto.SetActive(false);
                    }
                    else
                    {
                        // Type 2 shows both buttons. Types 0, 1 and 5 show only the auto button,
                        // and only when TutorialPart2Status is 0 and EnterRecord is false. Type 3
                        // hides both. Any other type leaves the buttons as they were.
                        switch (Singleton.Singleton<CacheData>.Inst.GetCardGameType())
                        {
                            case 2:
                                _btnAuto.SetActive(true);
                                _btnRobotAuto.SetActive(true);
                                break;
                            case 0:
                            case 1:
                            case 5:
                                if (Singleton.Singleton<CacheData>.Inst.TutorialPart2Status == 0 && !Singleton.Singleton<CacheData>.Inst.EnterRecord)
                                {
                                    _btnAuto.SetActive(true);
                                }
                                break;
                            case 3:
                                _btnAuto.SetActive(false);
                                _btnRobotAuto.SetActive(false);
                                break;
                        }
                    }

                    // Outside PROD, both buttons are hidden unless QA_BattleTestTool is enabled.
                    if (Singleton.Singleton<StaticData>.Inst.Environment != Environment.PROD && !QA_BattleTestTool.IsEnabled)
                    {
                        _btnAuto.SetActive(false);
                        _btnRobotAuto.SetActive(false);
                    }

                    // PROD 新手引導未完成不可開啟 auto：後端 AuthenticateAutoFightByDB 以 DB 為準（StageId==0 直接禁止）
                    // DEV/payment 沙盒環境不限制入口
                    bool guideBlockAuto = Singleton.Singleton<StaticData>.Inst.Environment == Environment.PROD && CanvasGuide.IsGuideIncomplete;
                    // In PROD, an incomplete guide hides both buttons regardless of the result of
                    // the type switch.
                    if (guideBlockAuto)
                    {
                        _btnAuto.SetActive(false);
                        _btnRobotAuto.SetActive(false);
                    }

                    // PROD 部分房型不可開啟 auto，統一沿用 CacheData.GetCardGameType() 判定
                    bool modeBlockAuto = Singleton.Singleton<StaticData>.Inst.Environment == Environment.PROD && IsProdNoAutoRoom(Singleton.Singleton<CacheData>.Inst.GetCardGameType());
                    // In PROD, types 0, 1 and 5 are hidden here. So the auto button shown for them
                    // by the switch survives only outside PROD, with the QA tool enabled.
                    if (modeBlockAuto)
                    {
                        _btnAuto.SetActive(false);
                        _btnRobotAuto.SetActive(false);
                    }

                    if (events.Type == QUAMEDOR.GameEventType.UserReset && events.UserResetInfo != null)
                    {
                        int gameType = Singleton.Singleton<CacheData>.Inst.GetCardGameType();
                        // Types 6 and 7 block auto only for the server resync below; they do not
                        // hide the buttons.
                        bool guildBlockAuto = gameType == 6 || gameType == 7;

                        // 保險絲：連線阻擋時若伺服器回 AutoFight=true（視為後端托管未清乾淨），客戶端主動關閉以免重連後暗中恢復自動出牌
                        if ((guildBlockAuto || guideBlockAuto || modeBlockAuto) && events.UserResetInfo.AutoFight)
                        {
                            // If any block applies and the server still reports auto on, the
                            // client logs an error and sends auto off.
                            UnityEngine.Debug.LogError(guildBlockAuto
                                ? "[CanvasAutoFight] 社團王重連仍回 AutoFight=true，後端託管未清乾淨，主動關閉"
                                : "[CanvasAutoFight] PROD 已隱藏 AUTO 鈕（新手引導未完成／積分排位）重連仍回 AutoFight=true，主動關閉");
                            Singleton.Singleton<ClientSend>.Inst.UserAutoFight(false);
                        }

                        // The local flag is true only when no block applies and the server reports
                        // auto. For example, PROD type 5 with AutoFight true sets modeBlockAuto,
                        // so _isAuto becomes false.
                        _isAuto = !(guildBlockAuto || guideBlockAuto || modeBlockAuto) && events.UserResetInfo.AutoFight;
                        _imgAuto.SetActive(_isAuto);
                        _imgBlock.SetActive(_isAuto);
                        // A reconnect drops any carry-over that the previous result had armed.
                        _keepAutoNextRound = false;
                    }

                    if (events.Type == QUAMEDOR.GameEventType.TableFight && _keepAutoNextRound)
                    {
                        _keepAutoNextRound = false;
                        // The flag was cleared just above, so the carry-over fires at most once.
                        // Auto turns on only if TableInitInfo exists, its round count exceeds the
                        // count stored at TableResult, the auto button is visible after the checks
                        // above, and auto is not already on. For example, a result at round 3
                        // followed by a fight at round 4 turns auto on; a fight still at round 3
                        // does not.
                        QUAMEDOR.TableInit tableInit = Singleton.Singleton<GameData>.Inst.TableInitInfo;
                        // 僅在 auto 按鈕存在且局數增加時繼承 AUTO
                        if (tableInit != null && tableInit.CurRoundCount > _keepAutoRoundCount && _btnAuto.activeSelf && !_isAuto)
                        {
                            _isAuto = true;
                            _imgAuto.SetActive(true);
                            _imgBlock.SetActive(true);
                            // Sends auto on to the server and resets fight tips, as a manual click
                            // does.
                            Singleton.Singleton<ClientSend>.Inst.UserAutoFight(true);
                            FightTipEvent.Trigger(FightTipEventType.Reset);
                        }
                    }
                    break;
                case QUAMEDOR.GameEventType.QuitRoom:
                    _keepAutoNextRound = false;
                    _btnAuto.SetActive(false);
                    _btnRobotAuto.SetActive(false);
                    _imgBlock.SetActive(false);
                    _imgAuto.SetActive(false);
                    _imgRobotAuto.SetActive(false);
                    _isAuto = false;
                    _isRobotAuto = false;
                    break;
                case QUAMEDOR.GameEventType.TableResult:
                    // The carry-over is armed only when auto was on, a result is present, the card
                    // game type is 5 and ResultMode is not 2. It must be computed before _isAuto
                    // is cleared below.
                    _keepAutoNextRound = _isAuto
                        && events.TableResult != null
                        && Singleton.Singleton<CacheData>.Inst.GetCardGameType() == 5
                        && events.TableResult.ResultMode != 2;
                    // With no result, the stored round count is 0, and the carry-over above is
                    // already false.
                    _keepAutoRoundCount = events.TableResult != null ? events.TableResult.CurRoundCount : 0;
                    _btnAuto.SetActive(false);
                    _btnRobotAuto.SetActive(false);
                    _imgBlock.SetActive(false);
                    _imgAuto.SetActive(false);
                    _imgRobotAuto.SetActive(false);
                    _isAuto = false;
                    _isRobotAuto = false;
                    break;
            }
        }

        /// <summary>
        /// 初始化 UI 元件引用，從場景物件中取得自動戰鬥按鈕與相關圖示。
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _imgAuto = Utilities.Select(RootTransformCache, base.transform, IMG_AUTO);
            _imgRobotAuto = Utilities.Select(RootTransformCache, base.transform, IMG_ROBOT_AUTO);
            _imgBlock = Utilities.Select(RootTransformCache, base.transform, IMG_BLOCK);
            _btnAuto = Utilities.Select(RootTransformCache, base.transform, BTN_AUTO);
            _btnRobotAuto = Utilities.Select(RootTransformCache, base.transform, BTN_ROBOT_AUTO);
        }

        /// <summary>
        /// 初始化按鈕點擊事件註冊，將自動戰鬥按鈕與機器人自動按鈕的點擊事件綁定至對應方法。
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // Each call adds a new component, so this wiring must run once per button.
            _btnAuto.AddComponent<ClickEventWithSound>().OnClickCall = OnAutoSwitch;
            _btnRobotAuto.AddComponent<ClickEventWithSound>().OnClickCall = OnAutoRobotAttack;
        }

        /// <summary>
        /// 註冊事件監聽器，訂閱 QUAMEDOR.GameEvent 事件以接收遊戲狀態更新通知。
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            Utility.Event.EventMGR.Subscribe<QUAMEDOR.GameEvent>(this);
        }

        /// <summary>
        /// 取消註冊事件監聽器，解除 QUAMEDOR.GameEvent 事件的訂閱。
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Utility.Event.EventMGR.UnSubscribe<QUAMEDOR.GameEvent>(this);
        }

        /// <summary>
        /// 初始化資料，將按鈕顯示狀態與自動戰鬥標誌重置為預設值（隱藏按鈕、關閉自動攻擊）。
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            _btnAuto.SetActive(false);
            _btnRobotAuto.SetActive(false);
            _isAuto = false;
            _isRobotAuto = false;
            _keepAutoNextRound = false;
            _keepAutoRoundCount = 0;
        }

        /// <summary>
        /// PROD 中不可開啟 AUTO 的房型（類型 0、1、5）；其餘房型維持原本可用。
        /// </summary>
        private static bool IsProdNoAutoRoom(int gameType)
        {
            // For example, type 2 returns false, so its buttons are not hidden by the room-type
            // check.
            return gameType == 0 || gameType == 1 || gameType == 5;
        }

        /// <summary>
        /// 切換自動戰鬥狀態（開啟/關閉），並同步 UI 顯示、發送網路訊息及廣播提示事件。
        /// </summary>
        void OnAutoSwitch()
        {
            // Toggles from the local value without checking visibility, then sends the new state
            // to the server and resets the fight tips.
            _isAuto = !_isAuto;
            _imgAuto.SetActive(_isAuto);
            _imgBlock.SetActive(_isAuto);
            Singleton.Singleton<ClientSend>.Inst.UserAutoFight(_isAuto);
            FightTipEvent.Trigger(FightTipEventType.Reset);
        }

        /// <summary>
        /// 切換自動攻擊機器人狀態（開啟/關閉），並同步 UI 顯示及發送對應網路訊息。
        /// </summary>
        void OnAutoRobotAttack()
        {
            _isRobotAuto = !_isRobotAuto;
            _imgRobotAuto.SetActive(_isRobotAuto);
            // The same call is sent whether the flag turned on or off; only the icon shows the new
            // value.
            Singleton.Singleton<ClientSend>.Inst.UserFakeAttack();
        }
    }
}
