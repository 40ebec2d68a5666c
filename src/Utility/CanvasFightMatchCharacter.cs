/*
 * Runs the matchmaking and VS screen for several fight modes, mainly in response to
 * FightMatchCharacterEvent, NormalMatchEvent and LobbyEvent. An open request resets the per-round
 * flags, shows the canvas, starts the Spine VS animations and fills the self side. It then sends a
 * normal or robot match request after a cancellable two-second delay. When NormalMatchEvent
 * reports the match, the opponent is shown and a countdown of one step per second, driven by
 * Invoke("CountTime"), ends in a ready packet and a transition event. The cancel button either
 * asks the server to cancel and waits for OnMatchCancel, or returns to the lobby at once.
 */
using System.Collections.Generic;
using DG.Tweening;
using QUAMEDOR;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Utility.Localization;
using Utility.UI;
using Utility.Other;
using Utility.Event;
using Utility.Singleton;
using Cysharp.Threading.Tasks;
using System.Threading;

namespace Utility
{
    /// <summary>
    /// The BaseUIController hooks below build the references, wire the cancel button, subscribe to
    /// the three event channels and leave the canvas hidden until an open event arrives.
    /// </summary>
    public class CanvasFightMatchCharacter : BaseUIController,
        IEventListener<FightMatchCharacterEvent>, IEventListener<NormalMatchEvent>, IEventListener<LobbyEvent>
    {
        #region Parameter

        // Key Component
        // 背景
        private FightMatchCharacterBackgroundLayer characterBackgroundLayer;

        // 區塊
        private FightMatchCharacterLoopLayer characterLoopLayer;
        /// <summary>
        /// InitializeUI fetches this from the same CharacterLoopLayer object as characterLoopLayer.
        /// </summary>
        private FightMatchCharacterCharacterInformationLayer characterInformationLayer;
        private FightMatchCharacterCharacterIdleLayer characterIdleLayer;

        // 技能
        private FightMatchCharacterSkillGroupLayer skillGroupLayer;

        // 按鈕
        private FightMatchCharacterBottomLayer bottomLayer;
        /// <summary>
        /// OnClose shows this image as soon as cancel is accepted, and it stays up until Reset
        /// hides it.
        /// </summary>
        private GameObject img_Block;
        private GameObject img_RecordBlock;

        // Key Data
        private bool isSendPacket = false;
        /// <summary>
        /// True for a rematch. The open then raises OnFightMatchAgain instead of calling SendPacket
        /// directly, and leaving through ReturnToLobby, or through the HideCanvas event in
        /// GameNormal state, also quits the room.
        /// </summary>
        private bool isAgain = false;
        /// <summary>
        /// Set by a record-mode open, which skips Reset. While it is true, SetNormalMatchInfo is
        /// ignored. Reset clears it.
        /// </summary>
        private bool isRecord = false;
        /// <summary>
        /// Makes SendPacketAsync send RobotMatch instead of RoomNormalMatch.
        /// </summary>
        private bool isRobot = false;
        /// <summary>
        /// Only the FriendFight open path uses this. Reset does not clear it, so an open with
        /// MatchCharacterID 0 reuses the last nonzero id, which starts at 0.
        /// </summary>
        private int characterID = 0;
        /// <summary>
        /// Override from the open event. SendPacketAsync uses it only when _overrideSkillList is
        /// non-null and the id is nonzero.
        /// </summary>
        private int _overrideCharacterID = 0;
        /// <summary>
        /// When non-null, this replaces the remark skill lookup in SendPacketAsync; the FriendFight
        /// path sends it directly.
        /// </summary>
        private List<int> _overrideSkillList = null;
        /// <summary>
        /// Set when match info arrives. From then on OnClose ignores the cancel button.
        /// </summary>
        private bool isMatch = false;
        /// <summary>
        /// Set once a cancel packet has been sent. OnClose then ignores further presses, and the
        /// OnMatchCancel reply also runs ReturnToLobby.
        /// </summary>
        private bool isCancelPending = false;
        /// <summary>
        /// Set while this screen raises its own lobby GoTo from ShowCanvas.
        /// </summary>
        private bool isOpening = false;
        /// <summary>
        /// Cancels the two-second wait in SendPacketAsync. SendPacketAsync and the direct cancel
        /// path in OnClose each replace it with a new source, so only the latest pending call can
        /// send.
        /// </summary>
        private CancellationTokenSource cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Pulses scale to this factor over scale_time seconds and then back to 1 over the same
        /// time, so one pulse lasts 0.2 s.
        /// </summary>
        private float size_Big = 2f;
        private float scale_time = 0.1f;
        /// <summary>
        /// Countdown steps left. WaitAnimationAsync sets it to 3, and each CountTime call lowers it
        /// by one.
        /// </summary>
        private int timeOut = 3;

        // 元件
        private Text txt_Title;
        private Text txt_Fight;
        private Text txt_Title_back;
        private Text txt_Fight_back;
        /// <summary>
        /// Component on the txt_Title object that plays and stops the waiting text effect.
        /// </summary>
        private FightMatchWattingTextActor fightMatchWattingTextActor;
        /// <summary>
        /// Countdown image whose sprite is taken from numberSprites.
        /// </summary>
        private Image img_time;
        private Text txt_cancel;
        /// <summary>
        /// Countdown frames. Reset and WaitAnimationAsync read index 0, and CountTime indexes from
        /// the end of the list.
        /// </summary>
        public List<Sprite> numberSprites = new List<Sprite>();

        // VS 動畫元件
        private SkeletonGraphic spine_BG;
        private SkeletonGraphic spine_Light;
        /// <summary>
        /// Shown only after spine_Light finishes its start animation, and never in friend PK.
        /// AlignVsToLight places it on spine_Light's anchors and position.
        /// </summary>
        private SkeletonGraphic spine_Vs;

        #endregion Parameter

        #region Unity lifecycle

        /// <summary>
        /// 接收事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            // Record-mode opens bypass the game-type switch and Reset. They only store the flag,
            // and once the fight loading object is cloned they raise OnShowTransition carrying
            // isRecord.
            if(events.Record && events.Type == FightMatchCharacterEventType.OpenFightMatchCharacter)
            {
                isRecord = events.Record;
                BaseCreate.Inst.CloneFightLoading(()=>
                {
                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition, 0, false, isRecord);
                });
                return;
            }
            // Events are handled only for the card game types listed here; any other type ignores
            // them.
            switch(CacheData.Inst.GetCardGameType())
            {
                case CardGameType.RandomFight:
                case CardGameType.FriendFight:
                case CardGameType.FriendPK:
                case CardGameType.RankFight:
                case CardGameType.SocietiesFight:
                case CardGameType.ArenaFight:
                case CardGameType.FriendRoomFight:
                case CardGameType.Plot1P:
                case CardGameType.Plot2P:

                    switch (events.Type)
                    {
                        case FightMatchCharacterEventType.OpenFightMatchCharacter:
                            characterInformationLayer.SetMode();
                            skillGroupLayer.SetMode();
                            // Reset runs first because it clears isAgain, isRobot and the
                            // overrides, which the next lines read from the event.
                            Reset();
                            isAgain = events.Again;
                            isRobot = events.Robot;
                            _overrideSkillList = events.SelectSkillIDs;
                            _overrideCharacterID = events.MatchCharacterID;

                            // Every listed type except FriendFight takes this full VS presentation
                            // and leaves through the break inside the block. FriendFight falls
                            // through to the direct RoomNormalMatch call below.
                            if(CacheData.Inst.GetCardGameType() != CardGameType.FriendFight)
                            {
                                // Reset left txt_Title_back at scale 0. The pulse below grows it
                                // from 0 to size_Big (2) in 0.1 s, then settles it at 1 in another
                                // 0.1 s.
                                txt_Title.text = LocalizationMGR.Inst.GetLocalizedString("442");
                                txt_Title_back.text = LocalizationMGR.Inst.GetLocalizedString("442");
                                fightMatchWattingTextActor.PlayText();

                                // 放大或縮小動畫的動畫播放設置
                                txt_Title_back.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time)
                                    .OnComplete(() =>
                                    {
                                        txt_Title_back.GetComponent<RectTransform>().DOScale(Vector3.one, scale_time);
                                    });

                                // ShowCanvas raises a lobby GoTo of its own. isOpening keeps this
                                // screen's LobbyEvent handler from resetting and hiding it again.
                                ShowCanvas();

                                SoundEvent.Trigger(SoundEventType.ChangeBGM, SceneType.FightMatch, SoundStateType.None);
                                SoundEvent.Trigger(SoundEventType.PlaySE, SceneType.CharacterSelect, SoundStateType.TransitionSE, "VS_transition01");

                                // 播放 VS 背景閃電動畫
                                spine_BG.gameObject.SetActive(true);
                                spine_BG.Initialize(true);
                                // Each Spine layer plays a one-shot start animation. On Complete
                                // it reinitialises and switches to its looping variant.
                                spine_BG.AnimationState.SetAnimation(0, "vs_start2", false).Complete += v =>
                                {
                                    spine_BG.Initialize(true);
                                    spine_BG.AnimationState.SetAnimation(0, "vs_loop3", true);
                                };

                                // 播放 VS 光效框光動畫
                                spine_Light.gameObject.SetActive(true);
                                spine_Light.Initialize(true);
                                spine_Light.AnimationState.SetAnimation(0, "vs_start1", false).Complete += v =>
                                {
                                    spine_Light.Initialize(true);
                                    spine_Light.AnimationState.SetAnimation(0, "vs_loop2", true);
                                    if (!GameData.Inst.IsFriendPK)
                                    {
                                        // 主播放 VS 動畫
                                        spine_Vs.gameObject.SetActive(true);
                                        spine_Vs.Initialize(true);
                                        spine_Vs.AnimationState.SetAnimation(0, "vs_loop1", true);
                                    }
                                };

                                // In friend PK the room data already exists, so the self character
                                // and skin come from it. The other modes pass zeros to the layers
                                // here.
                                int selfCharacterID = 0;
                                int selfSkinID = 0;
                                if (GameData.Inst.IsFriendPK)
                                {
                                    GetFriendPKSelfCharacter(out selfCharacterID, out selfSkinID);
                                }
                                skillGroupLayer.SetData(selfCharacterID);
                                characterBackgroundLayer.MoveIn();
                                characterInformationLayer.SetSelfInfo(0, null, 0, null);
                                if (GameData.Inst.IsFriendPK)
                                {
                                    characterLoopLayer.SetSelfInfo(selfCharacterID, selfSkinID);
                                    characterIdleLayer.SetSelfInfo(isAgain, selfCharacterID, selfSkinID);
                                }
                                else
                                {
                                    characterLoopLayer.SetSelfInfo(0, 0);
                                    characterIdleLayer.SetSelfInfo(isAgain, 0, 0);
                                    // The bottom layer moves in only outside friend PK.
                                    bottomLayer.MoveIn();
                                }

                                // A rematch does not call SendPacket directly. It raises
                                // OnFightMatchAgain, which this handler also receives, and that
                                // case calls SendPacket.
                                if (isAgain == false)
                                {
                                    SendPacket();
                                }
                                else
                                {
                                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnFightMatchAgain);
                                }

                                break;
                            }

                            if (events.MatchCharacterID != 0)
                            {
                                characterID = events.MatchCharacterID;
                            }

                            // Without override skills, a list of eight zero entries is sent.
                            List<int> skills = _overrideSkillList ?? new List<int>() { 0, 0, 0, 0, 0, 0, 0, 0 };
                            ClientSend.Inst.RoomNormalMatch("normalMatch", characterID, skills, LocalConfig.Inst.GetData().BattleTip);

                            break;

                        case FightMatchCharacterEventType.CloseFightMatchCharacter:

                            // Closing only hides the canvas; the flags stay until the next Reset.
                            HideCanvas();

                            break;

                        case FightMatchCharacterEventType.ScreenLoadingFinish:

                            // MoveOut resets only after 500 ms, while ChangeState reads isAgain
                            // before its first await. ChangeState therefore still sees this
                            // round's value.
                            MoveOut();
                            ChangeState();

                            break;
                        case FightMatchCharacterEventType.OnFightMatchAgain:

                            if (CacheData.Inst.GetCardGameType() == CardGameType.NormalFight) return;

                            SendPacket();

                            break;

                        case FightMatchCharacterEventType.UpdateData:

                            characterLoopLayer.UpdateData();

                            break;

                        case FightMatchCharacterEventType.LoadingFail:

                            // Cancelling the pending countdown step means CountTime cannot later
                            // send UserReady. The flags are not reset here.
                            if (IsInvoking("CountTime")) { CancelInvoke("CountTime"); }
                            DOTween.Kill(txt_Title_back);
                            HideCanvas();

                            break;
                    }
                break;
            }
        }

        private void BumpCallback()
    {
    }

    /// <summary>將 VS 動畫置中對齊到 Light 動畫容器。</summary>
    private void AlignVsToLight()
    {
        // Copies anchors, pivot and anchored position from the light animation so both share one
        // reference point. Sizes are left unchanged.
        var vsRT = spine_Vs.rectTransform;
        var lightRT = spine_Light.rectTransform;

        // 同步錨點、軸心與位置
        vsRT.anchorMin = lightRT.anchorMin;
        vsRT.anchorMax = lightRT.anchorMax;
        vsRT.pivot = lightRT.pivot;
        vsRT.anchoredPosition = lightRT.anchoredPosition;
    }

    /// <summary>
        /// 接收事件
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(NormalMatchEvent events)
        {
            // Only RandomFight, FriendFight and FriendPK are handled here. The other types
            // accepted by the open path get nothing from this event.
            switch (CacheData.Inst.GetCardGameType())
            {
                case CardGameType.RandomFight:
                case CardGameType.FriendFight:
                case CardGameType.FriendPK:

                    switch (events.Type)
                    {
                        case NormalMatchEventType.SetNormalMatchInfo:
                            // Ignored in record mode.
                            if (isRecord) return;
                            if(CacheData.Inst.GetCardGameType() != CardGameType.FriendFight)
                            {
                                // isMatch is set first, so OnClose ignores cancel presses for the
                                // rest of the round.
                                isMatch = true;
                                fightMatchWattingTextActor.StopText();

                                txt_Title.text = LocalizationMGR.Inst.GetLocalizedString("443");
                                txt_Title_back.text = LocalizationMGR.Inst.GetLocalizedString("443");
                                txt_Fight.text = LocalizationMGR.Inst.GetLocalizedString("445");
                                txt_Fight_back.text = LocalizationMGR.Inst.GetLocalizedString("445");

                                SoundEvent.Trigger(SoundEventType.PlaySE, SceneType.CharacterSelect, SoundStateType.TransitionSE, "match_complete");
                                // Two chained pulses of 0.1 s each. WaitAnimation starts only when
                                // the second one finishes, about 0.2 s after the sound.
                                txt_Title_back.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time)
                                    .OnComplete(() =>
                                    {
                                        txt_Title_back.GetComponent<RectTransform>().DOScale(Vector3.one, scale_time)
                                            .OnComplete(() =>
                                            {
                                                WaitAnimation(events.RoomNormalMatch);
                                            });
                                    });
                            }
                            else
                            {
                                // Friend fights skip the countdown. Once the loading object is
                                // cloned, a rematch raises OnGameLoadFinish and a first match
                                // raises OnShowTransition.
                                BaseCreate.Inst.CloneFightLoading(() =>
                                {
                                    if (isAgain)
                                    {
                                        FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnGameLoadFinish);
                                    }
                                    else
                                    {
                                        FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition);
                                    }
                                });
                            }
                            break;

                        case NormalMatchEventType.OnMatchCancel:

                            // isCancelPending is true only when this client pressed cancel after
                            // the request was sent, so only then does the screen also go back to
                            // the lobby. A cancel without it just moves the screen out.
                            if (isCancelPending)
                            {
                                
                                ReturnToLobby();

                            }
                            MoveOut();

                            break;
                        case NormalMatchEventType.HideCanvas:

                            // The music follows the state: game music in GameNormal, and lobby
                            // music in Lobby unless the previous type was FriendPK or
                            // FriendRoomFight, which keep the current track.
                            if (CacheData.Inst.NowState == BaseService.BaseServiceState.GameNormal)
                            {
                                SoundEvent.Trigger(SoundEventType.ChangeBGM, SceneType.ActionGame, SoundStateType.None);
                            }
                            else if (CacheData.Inst.NowState == BaseService.BaseServiceState.Lobby)
                            {
                                switch (CacheData.Inst.PrevCardGameType)
                                {
                                    case CardGameType.FriendPK:
                                    case CardGameType.FriendRoomFight:
                                        break;
                                    default:
                                        SoundEvent.Trigger(SoundEventType.ChangeBGM, SceneType.Lobby, SoundStateType.None);
                                        break;
                                }
                            }

                            // Computed before Reset, because Reset clears isAgain.
                            bool shouldQuitRoom = isAgain && CacheData.Inst.NowState == BaseService.BaseServiceState.GameNormal;
                            Reset();
                            HideCanvas();
                            if (shouldQuitRoom)
                            {
                                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
                            }

                            break;
                        default:

                            break;
                    }
                break;
            }

        }

        /// <summary>
        /// Any lobby navigation resets and hides this screen, including the GoTo from
        /// ReturnToLobby. The exception is the GoTo that ShowCanvas raises while isOpening is set.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.GoTo:
                    if (isOpening) break;
                    Reset();
                    HideCanvas();

                    break;
            }
        }

        public override void ShowCanvas()
        {
            txt_cancel.text = LocalizationMGR.Inst.GetLocalizedString("14");
            base.ShowCanvas();
            // isOpening is true only for the duration of the Trigger call. It therefore suppresses
            // the handler only when the event is delivered during that call.
            isOpening = true;
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.MatchFight);
            isOpening = false;
            CacheData.Inst.SetNowPosition(NowPosition.MatchFight);
            BaseServiceLocator.Inst.GetService<CanvasGuide>()?.HideForMatch();

            
            // The cancel button is hidden while the guide is running. The null check tolerates a
            // layout without the button.
            GameObject goCancelBtn = Utilities.Select(RootTransformCache, transform, "btn_Cancel");
            if (goCancelBtn != null)
                goCancelBtn.SetActive(!CacheData.Inst.IsGuideRunning);
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Null-conditional, so a hide before the layer is assigned does not throw.
            characterLoopLayer?.Reset();
        }

        #endregion Unity lifecycle

        #region Initialization

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Each lookup below finds a child by name through Utilities.Select on
            // RootTransformCache.
            txt_cancel = Utilities.Select(RootTransformCache, transform, "txt_cancel").GetComponent<Text>();

            // The txt_Title object carries both the waiting text effect and the Text that
            // txt_Title refers to.
            fightMatchWattingTextActor = Utilities.Select(RootTransformCache, transform, "txt_Title").GetComponent<FightMatchWattingTextActor>();
            fightMatchWattingTextActor.InitializeUI();
            txt_Title = Utilities.Select(RootTransformCache, transform, "txt_Title").GetComponent<Text>();
            txt_Fight = Utilities.Select(RootTransformCache, transform, "txt_Fight").GetComponent<Text>();
            txt_Title_back = Utilities.Select(RootTransformCache, transform, "txt_Title_back").GetComponent<Text>();
            txt_Fight_back = Utilities.Select(RootTransformCache, transform, "txt_Fight_back").GetComponent<Text>();
            img_time = Utilities.Select(RootTransformCache, transform, "img_time").GetComponent<Image>();

            characterBackgroundLayer = Utilities.Select(RootTransformCache, transform, "CharacterBackgroundLayer").GetComponent<FightMatchCharacterBackgroundLayer>();
            characterLoopLayer = Utilities.Select(RootTransformCache, transform, "CharacterLoopLayer").GetComponent<FightMatchCharacterLoopLayer>();
            characterInformationLayer = Utilities.Select(RootTransformCache, transform, "CharacterLoopLayer")
                .GetComponent<FightMatchCharacterCharacterInformationLayer>();
            characterIdleLayer = Utilities.Select(RootTransformCache, transform, "CharacterIdleLayer").GetComponent<FightMatchCharacterCharacterIdleLayer>();
            skillGroupLayer = Utilities.Select(RootTransformCache, transform, "SkillGroupLayer").GetComponent<FightMatchCharacterSkillGroupLayer>();
            bottomLayer = Utilities.Select(RootTransformCache, transform, "BottomLayer").GetComponent<FightMatchCharacterBottomLayer>();

            img_Block = Utilities.Select(RootTransformCache, transform, "img_Block");
            img_RecordBlock = Utilities.Select(RootTransformCache, transform, "img_RecordBlock");
            // Both blocking images start hidden.
            img_RecordBlock.SetActive(false);
            img_Block.SetActive(false);

            characterBackgroundLayer.InitializeUI();
            characterLoopLayer.InitializeUI();
            characterInformationLayer.InitializeUI();
            characterIdleLayer.InitializeUI();
            skillGroupLayer.InitializeUI();
            bottomLayer.InitializeUI();

            // 取得 VS 動畫元件
            spine_BG = Utilities.Select(RootTransformCache, transform, "spine_BG").GetComponent<SkeletonGraphic>();
            spine_Light = Utilities.Select(RootTransformCache, transform, "spine_Light").GetComponent<SkeletonGraphic>();
            // The information layer receives spine_Light before spine_Vs is fetched.
            // AlignVsToLight needs both references, so it runs after these lookups.
            characterInformationLayer.SetMatchEffectSource(spine_Light);
            spine_Vs = Utilities.Select(RootTransformCache, transform, "spine_Vs").GetComponent<SkeletonGraphic>();

            // 將 Vs 對齊到 Light 容器
            AlignVsToLight();

            characterLoopLayer.Callback += BumpCallback;
        }
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // Cancel clicks go to OnClose.
            Utilities.Select(RootTransformCache, transform, "btn_Cancel")
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClose;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<NormalMatchEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            characterIdleLayer.RegisterEvent();
            bottomLayer.RegisterEvent();
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<NormalMatchEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            characterIdleLayer.UnregisterEvent();
            bottomLayer.UnregisterEvent();
            characterLoopLayer.UnregisterEvent();
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas starts hidden until an open event arrives.
            HideCanvas();
        }

        #endregion Initialization

        /// <summary>
        /// Called by the open path, the HideCanvas event, the LobbyEvent GoTo handler and the end
        /// of MoveOut. It does not touch characterID, timeOut or isOpening.
        /// </summary>
        void Reset()
        {
            // 中断尚未执行的倒计时，避免下一场倒数速度叠加
            if (IsInvoking("CountTime")) { CancelInvoke("CountTime"); }
            fightMatchWattingTextActor.StopText();
            img_RecordBlock.SetActive(false);
            img_Block.SetActive(false);
            isRobot = false;
            isAgain = false;
            _overrideCharacterID = 0;
            _overrideSkillList = null;
            isRecord = false;
            isSendPacket = false;
            isMatch = false;
            isCancelPending = false;
            img_Block.SetActive(false);
            skillGroupLayer.Reset();
            bottomLayer.Reset();
            characterLoopLayer.Reset();
            characterInformationLayer.Reset();
            characterIdleLayer.Reset();
            
            txt_Title.text = "";
            txt_Title_back.text = "";
            // numberSprites must hold at least one sprite here. The countdown image goes back to
            // its first frame and is hidden.
            img_time.sprite = numberSprites[0];
            img_time.gameObject.SetActive(false);
            
            spine_BG.gameObject.SetActive(false);
            spine_Light.gameObject.SetActive(false);
            spine_Vs.gameObject.SetActive(false);

            // 將文字縮放歸零，以免動畫期間殘影
            txt_Title_back.GetComponent<RectTransform>().localScale = new Vector3(0, 0, 0);
            txt_Fight_back.GetComponent<RectTransform>().localScale = new Vector3(0, 0, 0);
        }

        /// <summary>
        /// Ignored once the match is found or a cancel is already pending.
        /// </summary>
        private void OnClose()
        {
            if (isMatch || isCancelPending)
                return;

            img_Block.SetActive(true);

            // Once the request has gone out, only the server can cancel it. The client marks the
            // cancel as pending and waits for OnMatchCancel, which returns to the lobby and moves
            // the screen out.
            if (isSendPacket)
            {
                isCancelPending = true;
                ClientSend.Inst.UserNormalMatchCancel("normalMatchCancel");
                return;
            }
            else
            {
                ReturnToLobby();
            }
            // Before the request goes out, SendPacketAsync may still be in its two-second wait.
            // Cancelling the token makes that wait throw OperationCanceledException, so no request
            // is sent, and a fresh source is left for the next round.
            if (cancelToken != null)
            {
                cancelToken.Cancel();
                cancelToken.Dispose();
                cancelToken = null;
            }
            cancelToken = new CancellationTokenSource();
            MoveOut();
        }

        private void ReturnToLobby()
        {
            // A rematch leaves its room before going to the lobby.
            if (isAgain)
            {
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
                isAgain = false;
            }
            // This screen also receives that GoTo. Since isOpening is false, its own handler
            // resets and hides it.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            if (CacheData.Inst.NowState == BaseService.BaseServiceState.Lobby)
            {
                CacheData.Inst.SetNowPosition(NowPosition.Lobby);
                Lobby.SocietiesRoom.ResumeAfterMatchAbort();
            }

            txt_Title.text = "";
            txt_Title_back.text = "";
            characterIdleLayer.Reset();
            spine_BG.gameObject.SetActive(false);
            spine_Light.gameObject.SetActive(false);
            spine_Vs.gameObject.SetActive(false);

            // The music is chosen by the state reached after the GoTo: game music in GameNormal,
            // lobby music in Lobby.
            if (CacheData.Inst.NowState == BaseService.BaseServiceState.GameNormal)
            {
                SoundEvent.Trigger(SoundEventType.ChangeBGM, SceneType.ActionGame, SoundStateType.None);
            }
            else if (CacheData.Inst.NowState == BaseService.BaseServiceState.Lobby)
            {
                SoundEvent.Trigger(SoundEventType.ChangeBGM, SceneType.Lobby, SoundStateType.None);
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper. The async body runs synchronously up to its first await.
        /// </summary>
        private void ChangeState() { ChangeStateAsync().Forget(); }
        /// <summary>
        /// Does nothing if the game is already in GameNormal or if this is a rematch. Otherwise,
        /// after 1 s (cancellable through SafeGetDestroyToken), it sets GoGameNormal and raises
        /// LoadingFinish.
        /// </summary>
        private async UniTaskVoid ChangeStateAsync()
        {
            if (CacheData.Inst.NowState == BaseService.BaseServiceState.GameNormal) return;
            if (!isAgain)
            {
                await UniTask.Delay(1000, cancellationToken: SafeGetDestroyToken());
                CacheData.Inst.GoGameNormal = true;
                CavLoadingEvent.Trigger(CavLoadingEventType.LoadingFinish);
            }
        }

        private void SendPacket() { SendPacketAsync().Forget(); }
        /// <summary>
        /// Waits two seconds, then sends at most one match request per round, unless the wait is
        /// cancelled.
        /// </summary>
        private async UniTaskVoid SendPacketAsync()
        {
            // 好友切磋比賽不需要匹配
            if (CacheData.Inst.IsFriendFight)
                return;

            // Replacing the token cancels any earlier call that is still waiting. Two opens within
            // two seconds therefore send only once, from the later call.
            if (cancelToken != null)
            {
                cancelToken.Cancel();
                cancelToken.Dispose();
                cancelToken = null;
            }
            cancelToken = new CancellationTokenSource();

            try
            {
                await UniTask.Delay(2000, cancellationToken: cancelToken.Token);
                // isSendPacket limits each round to one request, and Reset clears it. OnClose
                // reads it to choose between the server cancel and the direct return.
                if (isSendPacket) return;
                isSendPacket = true;

                // This local characterID shadows the field of the same name.
                int characterID = 0;
                List<int> skill = new List<int>();
                // Priority: the open event's override skills, with its character id if nonzero or
                // else the fight character. Next comes the fight character with the first remark
                // skill set marked isUsing, or an empty list if none is marked. Otherwise
                // character 0 is sent with an empty list.
                if (_overrideSkillList != null)
                {
                    characterID = _overrideCharacterID != 0 ? _overrideCharacterID : UserEditorHandler.Inst.FightCharacterID;
                    skill = _overrideSkillList;
                }
                else if (UserEditorHandler.Inst.GetUserRemark() != null)
                {
                    characterID = UserEditorHandler.Inst.FightCharacterID;
                    if (CharacterRemarkTool.Inst.GetCharacterRemarkData().Count > 0)
                    {
                        var remarkData = CharacterRemarkTool.Inst.GetCharacterRemarkData(characterID);
                        if (remarkData != null)
                        {
                            foreach (var useRemark in remarkData.SkillDatas)
                            {
                                if (useRemark.isUsing)
                                {
                                    skill = useRemark.SkillList;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Robot opens send RobotMatch with the same arguments.
                if (isRobot == false)
                {
                    ClientSend.Inst.RoomNormalMatch("normalMatch", characterID, skill, LocalConfig.Inst.GetData().BattleTip);
                }
                else
                {
                    ClientSend.Inst.RobotMatch("normalMatch", characterID, skill, LocalConfig.Inst.GetData().BattleTip);
                }
            }
            catch (System.OperationCanceledException)
            {
                // 取消下一輪匹配：靜默返回即可
            }
        }

        /// <summary>
        /// Looks up this account's entry in the cached room match. An empty account, a missing
        /// player list or no matching player leaves both outputs at 0.
        /// </summary>
        private void GetFriendPKSelfCharacter(out int characterID, out int skinID)
        {
            characterID = 0;
            skinID = 0;

            string selfAccount = CacheData.Inst.SelfInfo?.Account;
            if (string.IsNullOrEmpty(selfAccount) || CacheData.Inst.RoomNormalMatch?.Players == null) return;

            RoomNormalPlayerInfo selfPlayer = CacheData.Inst.RoomNormalMatch.Players.Find(p => p.Account == selfAccount);
            if (selfPlayer == null) return;

            characterID = selfPlayer.CharacterID;
            skinID = selfPlayer.SkinID;
        }

        /// <summary>
        /// Example: WaitAnimationAsync sets timeOut to 3 and shows numberSprites[0]. With three
        /// sprites, the first call shows index 3-2=1 and the second shows 3-1=2. The third call
        /// reaches 0, sends ready and raises OnShowTransition, three seconds after the countdown
        /// appeared.
        /// </summary>
        private void CountTime()
        {
            timeOut--;
            if (timeOut > 0)
            {
                // Count - timeOut rises as timeOut falls, so the frames advance toward the end of
                // the list.
                img_time.sprite = numberSprites[numberSprites.Count - timeOut];
                img_time.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time)
                    .OnComplete(() =>
                    {
                        img_time.GetComponent<RectTransform>().DOScale(Vector3.one, scale_time);
                    });
                // Each step schedules the next one. Reset and LoadingFail cancel the pending call.
                Invoke("CountTime", 1.0f);
            }
            else
            {
                UserReady();
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnShowTransition);
            }
        }

        private void WaitAnimation(RoomNormalMatch RoomNormalMatch) { WaitAnimationAsync(RoomNormalMatch).Forget(); }
        /// <summary>
        /// After a 500 ms wait cancellable through SafeGetDestroyToken, this swaps the VS visuals
        /// for the countdown. It fills the opponent from the match data, and the first CountTime
        /// follows one second later.
        /// </summary>
        private async UniTaskVoid WaitAnimationAsync(RoomNormalMatch RoomNormalMatch)
        {
            await UniTask.Delay(500, cancellationToken: SafeGetDestroyToken());
            SoundEvent.Trigger(SoundEventType.PlaySE, SceneType.Lobby, SoundStateType.TransitionSE, "match_random_loop");
            timeOut = 3;
            if (GameData.Inst.IsFriendPK)
            {
                // friend PK 下僅重置左側 spine_Light 的播放時間，確保動畫可重新從起點開始
                spine_Light.AnimationState.ClearTrack(0);
                spine_Light.Initialize(true);
                spine_Light.AnimationState.SetAnimation(0, "vs_loop2", true);
            }
            spine_Vs.gameObject.SetActive(false);
            img_time.sprite = numberSprites[0];
            img_time.gameObject.SetActive(true);
            // The title disappears at scale 0 while the fight text and the countdown image pulse
            // in.
            txt_Title_back.GetComponent<RectTransform>().localScale = new Vector3(0, 0, 0);
            txt_Fight_back.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time)
                 .OnComplete(() =>
                 {
                     txt_Fight_back.GetComponent<RectTransform>().DOScale(Vector3.one, scale_time);
                 });
            img_time.GetComponent<RectTransform>().DOScale(new Vector3(size_Big, size_Big, size_Big), scale_time)
                 .OnComplete(() =>
                 {
                     img_time.GetComponent<RectTransform>().DOScale(Vector3.one, scale_time);
                 });


            // Each player whose account differs from this one fills the opponent side. Every
            // player, self included, gets cosmetics. In record mode the self entry also fills the
            // self side, with skin 0.
            RoomNormalMatch.Players.ForEach(player =>
            {
                if (player.Account != CacheData.Inst.SelfInfo.Account)
                {
                    characterIdleLayer.SetPlayerInfo(player.CharacterID, player.SkinID);
                    characterLoopLayer.MatchID(player.CharacterID, player.SkinID);
                    characterInformationLayer.SetPlayerInfo(player.CharacterID, player.NickName, player.Score);
                }
                characterInformationLayer.SetCosmetic(player, player.Account == CacheData.Inst.SelfInfo.Account);
                if (isRecord && player.Account == CacheData.Inst.SelfInfo.Account)
                {
                    characterLoopLayer.SetSelfInfo(player.CharacterID, 0);
                    characterInformationLayer.SetSelfInfo(player.CharacterID, player.NickName, player.Score);
                    characterIdleLayer.SetSelfInfo(isAgain, player.CharacterID, 0);
                }
            });

            // First countdown step after 1 s.
            Invoke("CountTime", 1.0f);
        }

        private void MoveOut() { MoveOutAsync().Forget();  }
        private async UniTaskVoid MoveOutAsync()
        {
            // The layers start moving out at once. The canvas is hidden and Reset only after a 500
            // ms wait cancellable through SafeGetDestroyToken.
            characterBackgroundLayer.MoveOut();
            characterLoopLayer.MoveOut();
            characterIdleLayer.MoveOut();
            skillGroupLayer.MoveOut();
            bottomLayer.MoveOut();
            await UniTask.Delay(500, cancellationToken: SafeGetDestroyToken());
            HideCanvas();
            Reset();
        }

        private void UserReady()
        {
            // No ready packet is sent during the tutorial or when entering a record.
            if (TutorialData.Inst.IsTutorial == true) return;
            if (CacheData.Inst.EnterRecord) return;
            List<int> list = skillGroupLayer.GetSelectedSkillList();
            // The selected skills are sent unless the list is null or the mode is FriendFight; in
            // those cases a bare ready is sent.
            if (list != null && CacheData.Inst.GetCardGameType() != CardGameType.FriendFight)
            {
                ClientSend.Inst.UserReady("user", list);
            }
            else
            {
                ClientSend.Inst.UserReady("user");
            }
        }
    }
}
