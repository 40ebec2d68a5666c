/*
 * Drives a club race group 3v3 match screen through three stages: choosing characters, waiting for
 * a match, and ordering and confirming the lineup before the VS entrance. The work is split across
 * five sub-modules (slots, part groups, matching, animation, order) that are created in
 * InitializeUI and then driven from this class's show and hide paths, button handlers and event
 * callbacks. Lobby and match events from the event manager switch the page between the
 * MatchPrepare and MatchReady panels and start the countdown and table animations. Clicks send
 * requests through ClientSend, and the replies come back as ClubRaceGroupMatchEvent values. A few
 * flags (hasUserReady, isTableStarted, isCancelPending, cancelRequestID) keep late or repeated
 * replies from restoring buttons at the wrong stage.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using Utility.UI;
using Utility.Event;
using Utility.Singleton;
using Utility.Extensions;
using Utility.Other;
using Utility.Localization;
using Lobby;
using QUAMEDOR;

namespace Utility
{
    /// <summary>
    /// Club race group battle match page: character selection, matchmaking, ready order and VS entrance.
    /// </summary>
    public class CanvasClubRaceGroupFightMatch : BaseUIController,
        IEventListener<LobbyEvent>,
        IEventListener<BackEvent>,
        IEventListener<LobbyCharacterEvent>,
        IEventListener<ClubRaceGroupMatchEvent>,
        IEventListener<FightMatchCharacterEvent>
    {
        /// <summary>
        /// Character passed to the animation module as its first animated character and initialized
        /// at the end of InitializeUI.
        /// </summary>
        [Header("Character")]
        public Character character;

        /// <summary>
        /// Second character handed to the animation module alongside the one above; it is also
        /// initialized at the end of InitializeUI.
        /// </summary>
        [Header("Character")]
        public Character MatchReadyCharacter;

        #region Module

        /// <summary>
        /// Sub-modules are constructed in InitializeModules; every use of them after that assumes
        /// InitializeUI has already run.
        /// </summary>
        private ClubRaceGroupMatchingModule matchingModule;
        private ClubRaceGroupAnimationModule animationModule;
        private ClubRaceGroupOrderModule orderModule;
        private ClubRaceGroupCharacterSlotModule characterSlotModule;
        private ClubRaceGroupPartGroupModule partGroupModule;

        #endregion



        #region UI

        private Button btn_back;
        private Button btn_ready;
        private Button btn_match;
        private Button btn_cancel;

        private GameObject MatchPrepare;
        private GameObject MatchReady;
        private Text txt_PlayerName;
        private Image img_PlayerRankIcon;
        private Text txt_PlayerScore;

        private Text txt_OpponentName;
        private Image img_OpponentRankIcon;
        private Text txt_OpponentScore;

        private GameObject unknownRank;

        #endregion


        #region 

        private UnityEngine.UI.Text txt_PlayerTitle;
        private UnityEngine.UI.Text txt_OpponentTitle;
        /// <summary>
        /// Slot count for each side; it sizes the effect arrays and the change-label lookup and is
        /// the exact count required by OnClickReady and OnClickMatch.
        /// </summary>
        private const int MatchSlotCount = 3;   // 3v3 each side
        /// <summary>
        /// Spine template taken from the "spine_BG" node; it stays null if that node is missing,
        /// and is passed as the source for every slot match effect.
        /// </summary>
        private SkeletonGraphic matchEffectSource;
        private const string NodePlayerTitle = "txt_PlayerTitle";
        private const string NodeOpponentTitle = "txt_OpponentTitle";
        private const string NodePlayerMatchEffect = "spine_PlayerMatchEffect";
        private const string NodeOpponentMatchEffect = "spine_OpponentMatchEffect";

        /// <summary>
        /// Vertical offset of a runtime-created title above the name
        /// </summary>
        private const float TitleOverlap = 6f;
        /// <summary>
        /// Set when the user sends a ready order and cleared on show, on a new ready stage and when
        /// the ready is rejected; StartTableAnimation reads it to decide whether the server's
        /// character list should override the local selection.
        /// </summary>
        private bool hasUserReady = false;
        /// <summary>
        /// Becomes true once the table animation starts; a ReadyRejected arriving after that is
        /// ignored so the ready button does not reappear during the VS sequence.
        /// </summary>
        private bool isTableStarted = false;
        /// <summary>
        /// True between a cancel click and its reply or timeout; while it is set, further cancel
        /// clicks are ignored and cancel replies are acted on.
        /// </summary>
        private bool isCancelPending = false;
        /// <summary>
        /// Milliseconds WaitCancelReplyAsync waits for a cancel reply before restoring the match
        /// buttons by itself.
        /// </summary>
        private const int CancelReplyTimeoutMs = 5000;
        /// <summary>
        /// Generation counter for cancel timeouts: each cancel click and each ClearCancelPending
        /// bumps it, so a timeout started earlier sees a different value and does nothing.
        /// </summary>
        private int cancelRequestID = 0;


        #endregion

        #region  and Element Data

        /// <summary> Whether an opponent has been found </summary>
        private bool isMatchFound = false;

        /// <summary>
        /// Set by the SetRobot event and sent unchanged as a flag in the RoomClubRaceGroup request
        /// from OnClickMatch.
        /// </summary>
        private bool isRobot = false;

        #endregion


        private Text txt_ready;
        private Text txt_Match;
        private Text txt_SelectCharacter;
        private Text txt_ChangeGroup;
        private Text txt_SelectCharacter_2;
        private Text txt_ChangeGroup_2;
        private Text txt_group1;
        private Text txt_group2;
        private Text txt_group3;

        #region Change character labels

        /// <summary>
        /// Labels of the btn_1pChange to btn_3pChange buttons; any button or label that is not
        /// found is skipped, so this list can hold fewer than MatchSlotCount entries.
        /// </summary>
        private readonly List<Text> txt_ChangeCharacters=new ();

        /// <summary>Per-slot match effects of each side.</summary>
        private readonly SkeletonGraphic[] spine_PlayerMatchEffects = new SkeletonGraphic[MatchSlotCount];
        private readonly SkeletonGraphic[] spine_OpponentMatchEffects = new SkeletonGraphic[MatchSlotCount];

        #endregion
        

        #region InitializeUI

        /// <summary>
        /// Looks up every node by name under the root transform. A lookup that fails leaves its
        /// field null, and later unguarded uses of that field would throw.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            txt_ready = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_ready")?.GetComponent<Text>();
            txt_Match = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_Match")?.GetComponent<Text>();
            txt_SelectCharacter = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_SelectCharacter")?.GetComponent<Text>();
            txt_ChangeGroup = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_ChangeGroup")?.GetComponent<Text>();
            txt_SelectCharacter_2 = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_SelectCharacter_2")?.GetComponent<Text>();
            txt_ChangeGroup_2 = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_ChangeGroup_2")?.GetComponent<Text>();
            txt_group1 = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_group1")?.GetComponent<Text>();
            txt_group2 = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_group2")?.GetComponent<Text>();
            txt_group3 = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_group3")?.GetComponent<Text>();

            // Collect the labels of the change-character buttons
            for (int i = 1; i <= MatchSlotCount; i++)
            {
                var txt = Utility.Other.Utilities.Select(RootTransformCache, transform, $"btn_{i}pChange")
                    ?.transform.Find("txt_name")?.GetComponent<Text>();
                if (txt != null)
                {
                    txt_ChangeCharacters.Add(txt);
                }
            }

            txt_PlayerName = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_PlayerName")?.GetComponent<UnityEngine.UI.Text>();
            img_PlayerRankIcon = Utility.Other.Utilities.Select(RootTransformCache, transform, "img_PlayerRankIcon")?.GetComponent<Image>();
            txt_PlayerScore = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_PlayerScore")?.GetComponent<UnityEngine.UI.Text>();
            txt_OpponentName = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_OpponentName")?.GetComponent<UnityEngine.UI.Text>();
            img_OpponentRankIcon = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_OpponentIcon")?.GetComponent<Image>();
            txt_OpponentScore = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_OpponentScore")?.GetComponent<UnityEngine.UI.Text>();

            unknownRank = Utility.Other.Utilities.Select(RootTransformCache, transform, "img_ unknownRank")?.gameObject;

            // Has to come after the player and opponent name texts are looked up, because the
            // title labels are created or found relative to those texts.
            InitializeCosmetic();

            MatchPrepare = Utility.Other.Utilities.Select(RootTransformCache, transform, "MatchPrepare");
            MatchReady = Utility.Other.Utilities.Select(RootTransformCache, transform, "MatchReady");
            btn_back = Utility.Other.Utilities.Select(RootTransformCache, transform, "btn_CloseView")?.GetComponent<Button>();
            btn_ready = Utility.Other.Utilities.Select(RootTransformCache, transform, "btn_Ready")?.GetComponent<Button>();
            btn_match = Utility.Other.Utilities.Select(RootTransformCache, transform, "btn_Match")?.GetComponent<Button>();
            btn_cancel = Utility.Other.Utilities.Select(RootTransformCache, transform, "btn_Cancel")?.GetComponent<Button>();

            // Modules are created after this class's own nodes are resolved; the character
            // initialization below comes last, after the animation module has been handed both
            // characters.
            InitializeModules();

            character.Initialization();
            MatchReadyCharacter.Initialization();
        }

        /// <summary>
        /// Match sub-module initialization
        /// </summary>
        private void InitializeModules()
        {
            // Initialize character slot module
            characterSlotModule = new ClubRaceGroupCharacterSlotModule();
            // The slot module is created first because the part group module receives it in its
            // constructor.
            characterSlotModule.InitializeUI(RootTransformCache, transform);

            // Initialize part group module
            partGroupModule = new ClubRaceGroupPartGroupModule(characterSlotModule);
            partGroupModule.InitializeUI(RootTransformCache, transform);

            // Save the current part's characters whenever the selection changes
            characterSlotModule.OnSelectionChanged = () =>
            {
                partGroupModule.SaveCurrentPartCharacters();
            };

            // Initialize matching module
            matchingModule = new ClubRaceGroupMatchingModule();
            matchingModule.InitializeUI(RootTransformCache, transform);

            // Initialize the animation module
            animationModule = new ClubRaceGroupAnimationModule();
            animationModule.InitializeUI(RootTransformCache, transform, character, MatchReadyCharacter);

            // Initialize order module
            orderModule = new ClubRaceGroupOrderModule();
            orderModule.InitializeUI(RootTransformCache, transform);
        }

        #endregion

        #region Event Related: InitializeClick RegisterEvent 

        /// <summary>
        /// Relies on orderModule and partGroupModule from InitializeModules, so InitializeUI must
        /// have run before this.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // Clearing the listeners first means calling this again leaves only one OnClickMatch
            // handler instead of sending several match requests per click.
            btn_match.onClick.RemoveAllListeners();
            btn_match.onClick.AddListener(OnClickMatch);

            // The back, ready and cancel buttons go through ClickEventWithSound's OnClickCall, and
            // assigning that replaces any earlier handler; the match button uses onClick and plays
            // its own sound in OnClickMatch.
            btn_back.transform.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickBack;
            btn_ready.transform.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickReady;
            btn_cancel.transform.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickCancel;

            // Initialize various sub-module event handling
            orderModule.InitializeClickEvents();
            partGroupModule.InitializeClickEvents();
        }
        /// <summary>
        /// Subscribes to all five event types this class listens for; UnregisterEvent removes the
        /// same five.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyCharacterEvent>(this);
            EventMGR.Subscribe<ClubRaceGroupMatchEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);

        }

        /// <summary>
        /// The character selection UI is unregistered before the event unsubscriptions; the
        /// null-conditional covers the case where modules were never created.
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            
            // Unsubscribe the character selection UI
            characterSlotModule?.UnregisterSelectCharacterUI();
            
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyCharacterEvent>(this);
            EventMGR.UnSubscribe<ClubRaceGroupMatchEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);

            
        }


        /// <summary>
        /// Tweens are killed before base.OnDestroy and the matching module is cleaned up after it,
        /// with null checks in case initialization never ran.
        /// </summary>
        protected override void OnDestroy()
        {
            animationModule?.KillAllDOTweens();
            base.OnDestroy();
            matchingModule?.Cleanup();
        }

        #endregion

        /// <summary>
        /// Texts are localized on every show, before base.ShowCanvas, so they are filled in by the
        /// time the canvas is visible.
        /// </summary>
        public override void ShowCanvas()
        {
            // Set localized texts
            txt_ready.text = LocalizationMGR.Inst.GetLocalizedString("8217");
            txt_Match.text = LocalizationMGR.Inst.GetLocalizedString("8201");

            txt_SelectCharacter.text = LocalizationMGR.Inst.GetLocalizedString("8202");
            txt_ChangeGroup.text = LocalizationMGR.Inst.GetLocalizedString("8203");
            txt_SelectCharacter_2.text = LocalizationMGR.Inst.GetLocalizedString("8202");
            txt_ChangeGroup_2.text = LocalizationMGR.Inst.GetLocalizedString("8203");

            txt_group1.text = LocalizationMGR.Inst.GetLocalizedString("8205");
            txt_group2.text = LocalizationMGR.Inst.GetLocalizedString("8206");
            txt_group3.text = LocalizationMGR.Inst.GetLocalizedString("8207");

            foreach (var txt in txt_ChangeCharacters)
            {
                // Every change-character label gets the same message from
                // SocietiesRaceGroupDefine, with the literal as its fallback text.
                txt.text = SocietiesRaceGroupDefine.Msg(31871, "更換角色");
            }


            base.ShowCanvas();

            // Set entry movements

            animationModule.SetupShowCanvasMovements();

            // Reset entry and status
            hasUserReady = false;
            // Clears any ready, table or cancel state left over from a previous visit, and any
            // pending cancel timeout, before the prepare stage is shown.
            isTableStarted = false;
            ClearCancelPending();

            // Apply the last selections when available
            partGroupModule.ApplyLastSelects(ClubRaceGroupPaceDefine.LastEntryInfo?.LastSelects);

            // Load the characters of the current part
            partGroupModule.LoadCurrentPartCharacters();

            // Set entry status
            MatchPrepare.SetActive(true);
            // Each show starts in the prepare stage with the ready panel hidden, whatever stage
            // the page was in when it was last hidden.
            MatchReady.SetActive(false);
            // Show the character selection tab by default
            partGroupModule.ShowSelectCharacterTab();
            UpdatePlayerInfo();
            // Restore the selected characters
            characterSlotModule.RestoreSelectedCharacters();
            animationModule.ResetMatchLayersPosition();
            partGroupModule.UpdatePartButtonVisuals();

            characterSlotModule.OpenSelectCharacterUI();

            // Reset display
            orderModule.ResetPlayerOrderDisplay();
            orderModule.ResetCharacterOrderDisplay();

            // Reset opponent info to unknown
            UpdateOpponentInfo(false, "");

            // Clear titles and match effects
            ClearCosmetic();
        }

        /// <summary>
        /// Besides hiding, this puts the back and match buttons back and clears effects, tweens,
        /// masks and the matching state, so a later show never inherits a half-finished match.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            ClearCosmetic();
            ClearCancelPending();
            animationModule.KillAllDOTweens();
            animationModule.SetVsStartActive(false);
            btn_back.gameObject.SetActive(true);
            btn_match.gameObject.SetActive(true);
            characterSlotModule.HideAllSlotMasks();
            matchingModule.Cleanup();
            orderModule.HideAllPlayerHitLights();
            animationModule.ResetCharacterMovements();
        }

        #region UpdateInfo

        /// <summary>
        /// Does nothing when SelfInfo is null. The club name and badge come from
        /// SocietiesCache.MyInfo; if that is null the club text is set empty and the badge is left
        /// as it was.
        /// </summary>
        public void UpdatePlayerInfo()
        {
            if (CacheData.Inst.SelfInfo == null)
                return;

            LegacyTextSingleLine.Set(txt_PlayerName, CacheData.Inst.SelfInfo.NickName, 28);
            SocietiesMyInfo self = SocietiesCache.MyInfo;
            SetClubName(txt_PlayerScore, self != null ? self.Name : null);
            if (self != null)
                SetClubBadge(img_PlayerRankIcon, self.BadgeID);
        }

        /// <summary>
        /// With isMatched false, the opponent fields show placeholders; with true, the given values
        /// are applied. An empty opponentName leaves the name text as it was.
        /// </summary>
        public void UpdateOpponentInfo(bool isMatched, string opponentName = "", QUAMEDOR.Guild opponentClub = null)
        {
            isMatchFound = isMatched; // Record the match status

            if (!isMatched)
            {
                // The unknown-rank marker is always shown for an unmatched opponent, and the
                // matched branch below hides it only when a club badge sprite is actually set.
                unknownRank.SetActive(true);
                // Display unknown information
                if (txt_OpponentName != null)
                {
                    LegacyTextSingleLine.Set(txt_OpponentName, "???", 28);
                    // The score text is written inside the name null check, so it is skipped
                    // whenever the name text was not found.
                    txt_OpponentScore.text = "???";
                }
                if (img_OpponentRankIcon != null)
                {
                    var unknownIcon = ResourceService.Inst.GetRankIcon("rank_icon_question");
                    if (unknownIcon != null)
                    {
                        img_OpponentRankIcon.sprite = unknownIcon;
                        // preserveAspect is turned off for the question-mark icon; SetClubBadge
                        // turns it back on for real badges.
                        img_OpponentRankIcon.preserveAspect = false;
                    }
                }
            }
            else
            {
                if (txt_OpponentName != null && opponentName != "")
                    LegacyTextSingleLine.Set(txt_OpponentName, opponentName, 28);
                // Opponent club name in the score text, badge from the club flag sprites
                SetClubName(txt_OpponentScore, opponentClub != null ? opponentClub.ClubName : null);
                // Short-circuit: with no club, SetClubBadge is not called, badgeSet is false and
                // the unknown marker stays visible.
                bool badgeSet = opponentClub != null && SetClubBadge(img_OpponentRankIcon, opponentClub.BadgeID);
                unknownRank.SetActive(!badgeSet);
            }
        }

        // Sets the club name, ellipsized when the width is valid
        private static void SetClubName(Text text, string clubName)
        {
            if (text == null) return;
            // The rect width is 0 or less before layout has sized the text; in that case the full
            // name is written without ellipsizing, and a null name becomes an empty string.
            float width = text.rectTransform.rect.width;
            text.text = (!string.IsNullOrEmpty(clubName) && width > 0f)
                ? LegacyTextSingleLine.Ellipsize(text, clubName, width)
                : (clubName ?? string.Empty);
        }

        // Sets the club badge sprite: GetSprite(IndexOf(badgeID))
        private static bool SetClubBadge(Image image, long badgeId)
        {
            if (image == null) return false;
            var sprite = SocietiesFlagDefine.GetSprite(SocietiesFlagDefine.IndexOf(badgeId));
            if (sprite == null) return false;
            image.sprite = sprite;
            image.preserveAspect = true;
            return true;
        }



        #endregion


        #region 


        /// <summary>
        /// Ignored while the page is hidden; otherwise the character ID from the event is passed to
        /// the slot module to select it or remove it.
        /// </summary>
        public void OnEventTrigger(LobbyCharacterEvent events)
        {
            if (!IsShow) return;


            switch (events.Type)
            {
                case LobbyCharacterEventType.SelectCharacterForMatch:
                    characterSlotModule.OnCharacterSelected(events.CharacterID);
                    break;
                case LobbyCharacterEventType.DeleteCharactersForMatch:
                    characterSlotModule.OnCharactersDelete(events.CharacterID);
                    break;
            }
        }
        /// <summary>
        /// A Setting event hides the page even if it is not currently shown.
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            if (events.Type == FightMatchCharacterEventType.Setting)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            switch (events.Type)
            {
                case BackEventType.BackAction:

                    break;
            }
        }

        /// <summary>
        /// async void so the StartTableAnimation case can wait a few frames; the other cases
        /// complete synchronously.
        /// </summary>
        public async void OnEventTrigger(ClubRaceGroupMatchEvent events)
        {
            switch (events.Type)
            {
                // Entry into the ready stage: clears the flags and any pending cancel, swaps
                // MatchPrepare for MatchReady, and shows the ready button before the order state
                // is reset.
                case ClubRaceGroupMatchEventType.ShowReadyCanvas:
                    // Reset ready status
                    hasUserReady = false;
                    isTableStarted = false;
                    ClearCancelPending();
                    animationModule.SetVsStartActive(false);

                    // Close the matching panel
                    matchingModule.CloseMatchingPanel();

                    MatchReady.SetActive(true);
                    animationModule.StartTxtTipFadeLoop();


                    MatchPrepare.SetActive(false);

                    btn_ready.gameObject.SetActive(true);

                    // Reset order initial status
                    orderModule.SetReadyButtonInitialState();

                    if (events.RoomGroupMatch != null)
                    {
                        // isSetOrder false and isUpdateOpponentInfo true: the opponent's name,
                        // club and titles are filled in here, while the play order stays hidden
                        // until the table animation.
                        HandleSetMatchCharacterImages(events.RoomGroupMatch.Players, false, true);
                        orderModule.HideAllPlayerHitLights();
                        animationModule.PlayerSetMatchOrderAnimation();

                        orderModule.SetReadyMatchOrderBtnStatus(true);

                        // The countdown uses the ready deadline and duration from the room match;
                        // it is stopped by StartTableAnimation.
                        matchingModule.StartCountdown(events.RoomGroupMatch.ReadyTimeup, events.RoomGroupMatch.ReadyDuration);
                    }

                    break;
                // Once the ready is accepted, the tip and cancel button are hidden and the ready
                // panel plays its out movement.
                case ClubRaceGroupMatchEventType.OnReady:
                    animationModule.HideTip();

                    btn_cancel.gameObject.SetActive(false);

                    animationModule.DoOutMovementForMatchReady(8);
                    break;

                case ClubRaceGroupMatchEventType.StartTableAnimation:
                    isTableStarted = true;

                    animationModule.DoOutMovementForCharacter(6);
                    animationModule.DoOutMovementForMatchReady(8);

                    // Stop the countdown
                    matchingModule.StopCountdown();
                    matchingModule.ClearTimeText();

                    animationModule.HideTip();

                    // If the user never confirmed, take the selected characters from the table animation
                    if (!hasUserReady && events.TableAnimation != null && events.TableAnimation.Players != null)
                    {
                        characterSlotModule.UpdateSelectedCharacterIDsFromTableAnimation(events.TableAnimation.Players);
                    }

                    animationModule.PlayVsStartAnimation();
                    SoundEvent.Trigger(SoundEventType.PlaySoundEffect, SceneType.Launch, SoundStateType.SinglePlayer, "VS_transition01", false);

                    animationModule.SetMatchEntranceAnimation(orderModule.CharacterHitLightList, orderModule.PlayerHitLightList);
                    btn_ready.gameObject.SetActive(false);


                    orderModule.SetReadyMatchOrderBtnStatus(false);
                    // isSetOrder true shows both sides' play order; titles are not set again.
                    // onComplete runs only after both sides' images have finished loading.
                    HandleSetMatchCharacterImages(events.TableAnimation.Players, true, false, () =>
                    {
                        animationModule.DoMovementForMatchReadyExcept(8);

                    });

                    // Ten frames after the VS animation starts, the looping info animation is
                    // prepared and played.
                    await UniTask.DelayFrame(10);

                    animationModule.PrepareAndPlayLoopInfoAnimation();
                    break;
                case ClubRaceGroupMatchEventType.HideCanvas:
                    matchingModule.CloseMatchingPanel();
                    HideCanvas();
                    break;
                case ClubRaceGroupMatchEventType.SetRobot:
                    isRobot = events.Robot;
                    break;
                // A cancel reply only counts while a cancel is pending. Buttons come back only if
                // the page is visible and still in the prepare stage, since a match may have moved
                // it to MatchReady meanwhile.
                case ClubRaceGroupMatchEventType.OnMatchCancel:
                    if (isCancelPending)
                    {
                        ClearCancelPending();
                        if (IsShow && !MatchReady.activeSelf) RestoreMatchButtons();
                    }
                    break;
                // The server refused to cancel, so matching continues; the matching panel is shown
                // again with OnClickCancel as its cancel action so the user can retry.
                case ClubRaceGroupMatchEventType.MatchCancelRejected:
                    // Cancel rejected: show the matching panel again
                    if (isCancelPending)
                    {
                        ClearCancelPending();
                        if (IsShow && !MatchReady.activeSelf)
                            matchingModule.ShowMatchingPanel(OnClickCancel);
                    }
                    break;
                case ClubRaceGroupMatchEventType.ReadyRejected:
                    // Acts only when a ready was sent, the table has not started and the ready
                    // panel is visible; it lets the user choose and send an order again.
                    if (IsShow && hasUserReady && !isTableStarted && MatchReady.activeSelf)
                    {
                        hasUserReady = false;
                        btn_ready.gameObject.SetActive(true);
                        orderModule.SetReadyMatchOrderBtnStatus(true);
                    }
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                // A GoTo for this page shows it and records the position; any other GoTo target
                // hides it.
                case LobbyEventType.GoTo:
                    if (events.LobbyTarget == LobbyTarget.ClubRaceGroupFightMatch)
                    {
                        ShowCanvas();
                        CacheData.Inst.SetNowPosition(NowPosition.ClubRaceGroupFightMatch);
                    }
                    else
                    {
                        HideCanvas();
                    }
                    break;
                case LobbyEventType.Initial:
                    HideCanvas();
                    break;
            }
        }

        #endregion


        #region Event click event

        /// <summary> Returns to the league page when entered from there, otherwise quits the room and returns to the lobby </summary>
        private void OnClickBack()
        {
            HideCanvas();
            if (CacheData.Inst.RaceGroupMatchFromSocieties)
            {
                CacheData.Inst.RaceGroupMatchFromSocieties = false;
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.League);
                CacheData.Inst.SetNowPosition(NowPosition.Lobby);
                return;
            }
            GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
        }
        /// <summary>Sends the chosen play order once all three are ordered</summary>
        private void OnClickReady()
        {
            if (orderModule.ClickOrder.Count == MatchSlotCount)
            {
                btn_back.gameObject.SetActive(false);
                btn_ready.gameObject.SetActive(false);
                btn_match.gameObject.SetActive(false);

                var actualOrder = new List<int>();
                orderModule.SetReadyMatchOrderBtnStatus(false);
                for (int i = 0; i < orderModule.ClickOrder.Count; i++)
                {
                    int slotIndex = orderModule.ClickOrder[i];
                    // An index outside SelectedCharacterIDs is skipped without an error, so the
                    // list sent can be shorter than MatchSlotCount.
                    if (slotIndex >= 0 && slotIndex < characterSlotModule.SelectedCharacterIDs.Length)
                    {
                        int charID = characterSlotModule.SelectedCharacterIDs[slotIndex];
                        actualOrder.Add(charID);
                    }
                }

                // Set before the reply comes in, so a ReadyRejected can undo it and
                // StartTableAnimation keeps the user's own selection.
                hasUserReady = true;
                ClientSend.Inst.UserReadyGroup("readyGroup", actualOrder);

            }
        }

        /// <summary>Sends a match cancel request and waits for the reply with a timeout</summary>
        private void OnClickCancel()
        {
            // Ignore repeated clicks while a cancel is pending
            if (isCancelPending) return;

            isCancelPending = true;

            btn_back.gameObject.SetActive(false);
            btn_match.gameObject.SetActive(false);
            if (!MatchReady.activeSelf) btn_ready.gameObject.SetActive(false);

            ClientSend.Inst.UserGroupMatchCancel("groupMatchCancel");

            // Worked case: cancelRequestID goes from 0 to 1 and the timeout holds 1; if a reply
            // calls ClearCancelPending it becomes 2, and the timeout finishing after 5000 ms sees
            // 1 != 2 and does nothing.
            int id = ++cancelRequestID;
            WaitCancelReplyAsync(id).Forget();
        }

        /// <summary> Clears the pending cancel and invalidates any running timeout </summary>
        private void ClearCancelPending()
        {
            isCancelPending = false;
            cancelRequestID++;
        }

        /// <summary> Restores the match buttons when no cancel reply arrives in time </summary>
        private async UniTaskVoid WaitCancelReplyAsync(int requestID)
        {
            var canceled = await UniTask.Delay(CancelReplyTimeoutMs, cancellationToken: SafeGetDestroyToken()).SuppressCancellationThrow();
            if (canceled || requestID != cancelRequestID || !isCancelPending) return;

            isCancelPending = false;

            // The pending flag is cleared whatever the stage, but buttons are restored only when
            // the page is visible and still in the prepare stage.
            if (IsShow && !MatchReady.activeSelf) RestoreMatchButtons();
        }

        /// <summary>Sends the selected characters and opens the matching panel</summary>
        private void OnClickMatch()
        {
            btn_back.gameObject.SetActive(false);
            btn_match.gameObject.SetActive(false);
            btn_ready.gameObject.SetActive(false);
            btn_cancel.gameObject.SetActive(false);
            SoundEvent.Trigger(SoundEventType.PlaySoundEffect, SceneType.Launch, SoundStateType.SinglePlayer, "battle_button01", false);

            var ids = characterSlotModule.SelectedCharacterIDs;
            if (ids[0] != 0 && ids[1] != 0 && ids[2] != 0)
            {
                List<SelectsInfo> selects = new List<SelectsInfo>();
                for (int i = 0; i < ids.Length; i++)
                {
                    int cId = ids[i];
                    // Slots holding 0 are skipped, so selects.Count is the number of non-zero IDs;
                    // only a count equal to MatchSlotCount goes ahead.
                    if (cId != 0)
                    {
                        var skillIds = characterSlotModule.GetCharacterSkills(cId);
                        int skinId = characterSlotModule.GetCharacterSkin(cId);
                        var selectsInfo = new SelectsInfo
                        {
                            CharacterID = cId,
                            SkillIDs = skillIds,
                            SkinID = skinId
                        };
                        selects.Add(selectsInfo);
                    }
                }

                // Race closed and not forced to join
                if (selects.Count == MatchSlotCount && !ClubRaceGroupPaceDefine.ForceJoin && SocietiesRaceGroupDefine.BlockIfRaceClosed())
                {
                    RestoreMatchButtons();
                    return;
                }

                // Open match panel
                if (selects.Count == MatchSlotCount)
                {
                    // The matching panel is shown before the request is sent, and its cancel
                    // action is OnClickCancel.
                    matchingModule.ShowMatchingPanel(OnClickCancel);

                    // The room request also carries the local BattleTip setting, the robot flag,
                    // the selected pace and the ForceJoin flag.
                    ClientSend.Inst.RoomClubRaceGroup("cRG", selects, LocalConfig.Inst.GetData().BattleTip, isRobot, ClubRaceGroupPaceDefine.SelectedPace, ClubRaceGroupPaceDefine.ForceJoin);
                    return;
                }

                RestoreMatchButtons();
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString($"{530}"));
            }
            else
            {
                RestoreMatchButtons();
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString($"{530}"));
            }
        }

        /// <summary> Shows the back and match buttons again </summary>
        private void RestoreMatchButtons()
        {
            btn_back.gameObject.SetActive(true);
            btn_match.gameObject.SetActive(true);
            btn_ready.gameObject.SetActive(false);
        }
        #endregion

        #region Match character images

        /// <summary>
        /// Splits the players into self and opponent, sets titles and match effects,
        /// loads both sides' character images and optionally shows the play order.
        /// </summary>
        private void HandleSetMatchCharacterImages(List<RoomGroupPlayerInfo> players, bool isSetOrder = false, bool isUpdateOpponentInfo = false, Action onComplete = null)
        {
            // A null list leaves everything unchanged. Players are split by comparing Account with
            // the local account; if several players are not the local one, the last of them
            // becomes the opponent.
            if (players == null) return;

            string selfAccount = CacheData.Inst.SelfInfo.Account;
            RoomGroupPlayerInfo selfPlayerInfo = null;
            RoomGroupPlayerInfo opponentPlayerInfo = null;

            foreach (var player in players)
            {
                if (player.Account == selfAccount)
                {
                    selfPlayerInfo = player;
                }
                else
                {
                    opponentPlayerInfo = player;
                    // Opponent info is written for each non-self player in turn, so when there are
                    // several, the last one's values remain on screen.
                    if (isUpdateOpponentInfo)
                        UpdateOpponentInfo(true, opponentPlayerInfo.NickName, opponentPlayerInfo.Club);
                }
            }

            // If either side is missing, the titles, effects, images and order are all left unset
            // and onComplete never runs.
            if (selfPlayerInfo == null || opponentPlayerInfo == null) return;

            SetCosmetic(selfPlayerInfo, opponentPlayerInfo, isUpdateOpponentInfo);

            // The two loads are chained: the opponent's images load only after the self load calls
            // back, and onComplete is attached to the second load so it fires after both.
            characterSlotModule.LoadAndSetCharacterImages(selfPlayerInfo.CharacterID, selfPlayerInfo.SkinID, true, () =>
            {
                characterSlotModule.LoadAndSetCharacterImages(opponentPlayerInfo.CharacterID, opponentPlayerInfo.SkinID, false, onComplete);
            });

            // The order is displayed right away without waiting for the image loads above; the
            // self side is matched against the local selection and the opponent side gets null.
            if (isSetOrder)
            {
                orderModule.DisplayPlayerOrderFromCharacterIDs(selfPlayerInfo.CharacterID, true, characterSlotModule.SelectedCharacterIDs);
                orderModule.DisplayPlayerOrderFromCharacterIDs(opponentPlayerInfo.CharacterID, false, null);
            }
        }

        #endregion

        #region Cosmetic — title / match effect

        /// <summary>
        /// Creates or finds the title labels and grabs the spine template for match effects.
        /// </summary>
        private void InitializeCosmetic()
        {
            txt_PlayerTitle = MatchCosmeticView.EnsureTitle(txt_PlayerName, NodePlayerTitle, true, TitleOverlap);
            txt_OpponentTitle = MatchCosmeticView.EnsureTitle(txt_OpponentName, NodeOpponentTitle, true, TitleOverlap);

            var bgEffect = Utility.Other.Utilities.Select(RootTransformCache, transform, "spine_BG");
            if (bgEffect != null) matchEffectSource = bgEffect.GetComponent<SkeletonGraphic>();
        }

        /// <summary>
        /// Sets both sides' titles (optional) and per-slot match effects.
        /// </summary>
        private void SetCosmetic(RoomGroupPlayerInfo self, RoomGroupPlayerInfo opponent, bool isUpdateTitle)
        {
            try
            {
                if (isUpdateTitle)
                {
                    MatchCosmeticView.SetTitle(txt_PlayerTitle, SeasonCosmeticPlaceholder.ResolveTitleID(self.TitleID, self.Account));
                    MatchCosmeticView.SetTitle(txt_OpponentTitle, SeasonCosmeticPlaceholder.ResolveTitleID(opponent.TitleID, opponent.Account));
                }

                // Each side's per-slot effects are placed on its match-slot images, which are
                // fetched by index from the slot module, with matchEffectSource as the spine
                // template.
                MatchCosmeticView.ApplySlotMatchEffects(
                    spine_PlayerMatchEffects,
                    (i) => characterSlotModule.GetMatchSlotImage(true, i),
                    matchEffectSource,
                    self.CharacterID,
                    self.MatchEffectID,
                    self.Account,
                    NodePlayerMatchEffect);

                MatchCosmeticView.ApplySlotMatchEffects(
                    spine_OpponentMatchEffects,
                    (i) => characterSlotModule.GetMatchSlotImage(false, i),
                    matchEffectSource,
                    opponent.CharacterID,
                    opponent.MatchEffectID,
                    opponent.Account,
                    NodeOpponentMatchEffect);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[#4020] 社團戰準備頁稱號／配對特效設定失敗：{e}");
            }
        }

        /// <summary>
        /// Called on every show and hide so titles and match effects from an earlier match are not
        /// still on screen before the next ready stage sets them.
        /// </summary>
        private void ClearCosmetic()
        {
            MatchCosmeticView.SetTitle(txt_PlayerTitle, 0);
            MatchCosmeticView.SetTitle(txt_OpponentTitle, 0);
            MatchCosmeticView.HideMatchEffects(spine_PlayerMatchEffects);
            MatchCosmeticView.HideMatchEffects(spine_OpponentMatchEffects);
        }

        #endregion
    }
}
