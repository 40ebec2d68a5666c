/*
 * Shows the tie result screen. A CanvasFriendPKTieEvent of type ShowCanvas carries the player's
 * result. HandleFriendPKOrStoryMode turns its awards and activity awards into the award list and
 * gives the current character skin to the fraction animation modules. PlaySpine then shows the
 * buttons and plays the "tie" animation, and OnFractionAnimComplete reveals the award and fraction
 * panels. Everything runs synchronously with no skin loading to await, and lobby, fight-match,
 * record and hide events all end in HideCanvas.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace QUAMEDOR
{
    /// <summary>
    /// CanvasFriendPKTie - 平局結算畫面
    /// </summary>

    public class CanvasFriendPKTie : BaseUIController, IEventListener<CanvasFriendPKTieEvent>
        , IEventListener<RecordEvent>
        , IEventListener<FightMatchCharacterEvent>
        , IEventListener<LobbyEvent>
    {
        [SerializeField] private SpriteAtlas _rankSprites;
        /// <summary>
        /// Atlas used by GetSpriteScore to turn a score into an icon.
        /// </summary>
        [SerializeField] private SpriteAtlas _scoreSprites;
        /// <summary>
        /// Character component whose award and fraction modules draw this screen; it is set up in
        /// InitializeUI.
        /// </summary>
        private Character _characterTie;
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject _btnBackLobby;
        private GameObject _btnAgain;
        private GameObject _btnResultData;
        private List<ResultAward> _resultAwardList = new List<ResultAward>();
        /// <summary>
        /// Set by the first leave click and cleared by ShowCanvas, so repeated taps on back or
        /// again act only once.
        /// </summary>
        private bool _isLeaving;

        /// <summary>
        /// Result key passed to both SetDataMain and PlayAnimation of the fraction modules.
        /// </summary>
        private const string ResultTypeStr = "tie";

        #region Events

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.SelectType:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OnMatchOutEffect:
                    HideCanvas();
                    break;
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _isLeaving = false;
        }

        /// <summary>
        /// Resets the award and fraction modules so that a later show starts blank.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            if (_resultAward != null) _resultAward.SetActive(false);
            _btnAgain.SetActive(false);
            _btnBackLobby.SetActive(false);
            _btnResultData.SetActive(false);
            _characterTie?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterTie?.FindModule<FriendPKResultFractionAnimationModule>()?.ResetModule();
        }

        public void OnEventTrigger(CanvasFriendPKTieEvent events)
        {
            switch (events.Type)
            {
                case CanvasFriendPKTieEventType.ShowCanvas:
                    ShowCanvas();
                    var transformNode = Utilities.Select(RootTransformCache, transform, "txt_Black");
                    if (transformNode != null)
                    {
                        var txt = transformNode.GetComponent<Text>();
                        if (txt != null)
                        {
                            // The label keeps its previous text when the localized string is
                            // empty.
                            string completeString = LocalizationMGR.Inst.GetLocalizedString("825");
                            if (!string.IsNullOrEmpty(completeString))
                            {
                                txt.text = completeString;
                            }
                        }    
                    }
                    // Awards and skin are set before PlaySpine so that the animation starts with
                    // its data in place.
                    HandleFriendPKOrStoryMode(events.PlayerResult);
                    PlaySpine();
                    break;

                case CanvasFriendPKTieEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            switch (events.Type)
            {
                case RecordEventType.CloseCanvasResultData:
                    HideCanvas();
                    break;
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Builds the Character with the ResultFraction and ResultAward objects in
        /// AdditionalModuleList before calling Initialization, then caches the panels and buttons
        /// used by HideCanvas and PlaySpine.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _characterTie = gameObject.GetOrAddComponent<Character>();

            var resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            var resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");
            _characterTie.AdditionalModuleList = new List<GameObject>();
            _characterTie.AdditionalModuleList.Add(resultFraction);
            _characterTie.AdditionalModuleList.Add(resultAward);
            _characterTie.Initialization();

            _resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            _resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");

            _btnBackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");
            CloseHintFlash.Attach(_btnBackLobby.transform.Find("txt_Black"));

            _btnAgain = Utilities.Select(RootTransformCache, transform, "btn_Again");
            _btnResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");
        }

        /// <summary>
        /// Each call adds another ClickEventWithSound to each button, so running it twice would
        /// give a button two handlers.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            var backLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");
            backLobby.AddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;

            var again = Utilities.Select(RootTransformCache, transform, "btn_Again");
            again.AddComponent<ClickEventWithSound>().OnClickCall = OnClickAgain;

            var resultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");
            resultData.AddComponent<ClickEventWithSound>().OnClickCall = OnClickResultData;
        }

        /// <summary>
        /// Each subscription here has a matching removal in UnregisterEvent.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasFriendPKTieEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasFriendPKTieEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            _btnBackLobby.SetActive(false);
            _btnAgain.SetActive(false);
            _btnResultData.SetActive(false);
            HideCanvas();
        }

        #endregion

        #region Handlers

        private void HandleFriendPKOrStoryMode(Player playerResult)
        {
            // hasAward starts from the regular awards and is forced true by any non-empty
            // Activitys, even one without awards. For example, no awards plus one activity with
            // null Awards gives hasAward true and an empty list passed to SetAward. PlaySpine
            // later decides from the list count instead.
            bool hasAward = playerResult.Awards != null && playerResult.Awards.Count > 0;
            _resultAwardList = hasAward
                ? new List<ResultAward>(playerResult.Awards)
                : new List<ResultAward>();

            if (playerResult.Activitys != null)
            {
                if (playerResult.Activitys.Count > 0)
                {
                    hasAward = true;
                }

                foreach (var ra in playerResult.Activitys)
                {
                    if (ra?.Awards != null)
                    {
                        foreach (var aw in ra.Awards)
                        {
                            // Activity awards are tagged in place with their ActivityID text and
                            // appended after the regular awards.
                            aw.TypeKey = $"{ra.ActivityID}";
                            _resultAwardList.Add(aw);
                        }
                    }
                }
            }

            if (hasAward)
            {
                _characterTie.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
            }

            // Only the currently cached character skin is used. When none is available the
            // fraction modules keep their previous data, although the awards were already set.
            var skinDataAsset = GameSkinCacheData.Inst.GetSkinInfo(true)?.Character_DataAsset;
            if (skinDataAsset == null) return;

            List<Spine.Unity.SkeletonDataAsset> skinDataList = new List<Spine.Unity.SkeletonDataAsset>() { skinDataAsset };
            var friendPKFractionAnimationModule = _characterTie.FindModules<FriendPKResultFractionAnimationModule>();

            foreach (var module in friendPKFractionAnimationModule)
            {
                module.SetDataMain(skinDataList, ResultTypeStr);
            }
        }

        /// <summary>
        /// Shows back and result-data at once and keeps again hidden. The animation is not awaited
        /// and calls OnFractionAnimComplete when it ends.
        /// </summary>
        private void PlaySpine()
        {
            _btnBackLobby.SetActive(true);
            SetButtonVisibility();

            SoundEvent.Trigger(SoundEventType.PlayUI, SceneType.CharacterRecord, SoundStateType.TheEnd, "result");
            bool hasAward = _resultAwardList.Count > 0;
            _characterTie.FindModule<FriendPKResultFractionAnimationModule>()
                .PlayAnimation(hasAward, ResultTypeStr, OnFractionAnimComplete).Forget();
        }

        private void SetButtonVisibility()
        {
            _btnAgain.SetActive(false);
            _btnResultData.SetActive(true);
        }

        /// <summary>
        /// The award panel opens with its animation only when there are awards; the fraction panel
        /// is always shown.
        /// </summary>
        private void OnFractionAnimComplete()
        {
            if (_resultAwardList.Count > 0)
            {
                _resultAward.SetActive(true);
                _characterTie.FindModule<ResultAwardModule>().ShowModule();
                _characterTie.FindModule<ResultAwardAnimationModule>().PlayAnimation();
            }
            else
            {
                _resultAward.SetActive(false);
            }
            _resultFraction.SetActive(true);
        }

        #endregion

        #region UI Events

        private void DoBackLobby()
        {
            if (_isLeaving) return;
            _isLeaving = true;

            // EnterRecord is always cleared before QuitRoom; this screen has no tutorial branch.
            GameData.Inst.QuitGame();
            CacheData.Inst.EnterRecord = false;
            GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
        }

        private void OnClickResultData()
        {
            // Opens the ShowCanvasTest variant of the result-data canvas.
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasTest);
        }

        /// <summary>
        /// After QuitGame, friend PK reopens the invite for the same opponent. Other modes chain
        /// the creation of the qualifying round match, the fight match character and the fight
        /// loading, and the last callback opens the fight match character.
        /// </summary>
        private void OnClickAgain()
        {
            if (_isLeaving) return;
            _isLeaving = true;

            GameData.Inst.QuitGame();

            if (GameData.Inst.IsFriendPK)
            {
                BaseCreate.Inst.CloneInviteFriendPK(() =>
                {
                    BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite, GameData.Inst.EnemyPlayerData.PlayerID);
                });
            }
            else
            {
                BaseCreate.Inst.CloneQualifyingRoundMatchCharacter(() =>
                {
                    BaseCreate.Inst.CloneFightMatchCharacter(() =>
                    {
                        BaseCreate.Inst.CloneFightLoading(() =>
                        {
                            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter, 0, true);
                        });
                    });
                });
            }
        }

        /// <summary>
        /// Returns a score icon only for card game type 0 with the atlas assigned. An unknown score
        /// gives null, and a row without SCORE_ICON is looked up under an empty name.
        /// </summary>
        private Sprite GetSpriteScore(int score)
        {
            int mode = CacheData.Inst.GetCardGameType();
            if (mode == 0 && _scoreSprites != null)
            {
                var scoreClass = ScoreTable.Inst.FindDataByScore(score);
                if (scoreClass == null) return null;
                return _scoreSprites.GetSprite(scoreClass.SCORE_ICON ?? "");
            }
            return null;
        }

        #endregion
    }
}
