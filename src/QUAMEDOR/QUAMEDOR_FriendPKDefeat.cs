/*
 * Shows the defeat result screen, opened and closed through CanvasFriendPKDefeatEvent. A
 * ShowCanvas notice makes HandleShowCanvas copy the player's awards and flatten per-activity
 * awards into one list. It hands that list and the current skin's Spine data to result modules on
 * a Character added to this object, then starts the fraction animation; when it completes,
 * OnFractionAnimationComplete opens the award panel if the list has entries. Lobby close, the
 * match-out effect, record close and the hide notice all call HideCanvas, which hides the buttons
 * and resets the modules. The back-to-lobby and play-again handlers share _isLeaving so only one
 * leave action runs per showing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using Spine.Unity;

using Cysharp.Threading.Tasks;
using Facebook.Unity;
using Utility;

using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace QUAMEDOR
{
    /// <summary>
    /// Listens for four event types; RegisterEvent and UnregisterEvent keep these subscriptions
    /// paired.
    /// </summary>
    public class CanvasFriendPKDefeat : BaseUIController,
        IEventListener<CanvasFriendPKDefeatEvent>,
        IEventListener<RecordEvent>,
		IEventListener<FightMatchCharacterEvent>,
        IEventListener<LobbyEvent>
    {
        private const string ResultTypeDefeat = "defeat";
        private const string NodeResultFraction = "ResultFraction";
        private const string NodeResultAward = "ResultAward";
        private const string NodeBtnBackLobby = "btn_BackLobby";
        private const string NodeBtnAgain = "btn_Again";
        private const string NodeBtnResultData = "btn_ResultData";

        [SerializeField] private UnityEngine.U2D.SpriteAtlas _rankSprites;
        [SerializeField] private UnityEngine.U2D.SpriteAtlas _scoreSprites;         

        private Character _characterDefeat;          
        private List<ResultAward> _resultAwardList = new List<ResultAward>();
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject _btnBackLobby;
        private GameObject _btnAgain;
        private GameObject _btnResultData;
        /// <summary>
        /// Set by whichever of DoBackLobby or OnClickAgain runs first and cleared only in
        /// ShowCanvas; while true both handlers return at once, so repeated clicks do not call
        /// QuitGame twice.
        /// </summary>
        private bool _isLeaving = false;


        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseLobbyEvent)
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

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // Cleared after the base show so the leave buttons work again on each new showing.
            _isLeaving = false;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            
            if (_resultAward != null)
            {
                _resultAward.SetActive(false);
            }
            _btnAgain.SetActive(false);
            _btnBackLobby.SetActive(false);
            _btnResultData.SetActive(false);
            // The module resets use null-conditional calls, so a Character lacking one of these
            // modules is skipped without error.
            _characterDefeat?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterDefeat?.FindModule<FriendPKResultFractionAnimationModule>()?.ResetModule();
        }


        public void OnEventTrigger(CanvasFriendPKDefeatEvent events)
        {
            switch (events.Type)
            {
                case CanvasFriendPKDefeatEventType.ShowCanvas:
                    HandleShowCanvas(events.PlayerResult);
                    break;
                case CanvasFriendPKDefeatEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            switch (events.Type)
            {
                case RecordEventType.CloseRecord:
                    HideCanvas();
                    break;
            }
        }
        protected override void InitializeUI()
        {
            base.InitializeUI();
            // The Character component carries the result modules; it is added here if the object
            // has none.
            _characterDefeat = gameObject.GetOrAddComponent<Character>();
            var resultFractionNode = Utilities.Select(RootTransformCache, transform, NodeResultFraction);
            var resultAwardNode    = Utilities.Select(RootTransformCache, transform, NodeResultAward);
            // AdditionalModuleList is set before Initialization() so the two result nodes are in
            // place when it runs; ResultAwardModule, ResultAwardAnimationModule and
            // FriendPKResultFractionAnimationModule are later looked up through this Character.
            _characterDefeat.AdditionalModuleList = new List<GameObject>
            {
                resultFractionNode,
                resultAwardNode,
            };
            _characterDefeat.Initialization();
            _resultFraction = resultFractionNode;
            _resultAward = resultAwardNode;
            _btnBackLobby = Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby);
            // txt_Black is found as a direct child of the back-lobby button; HandleShowCanvas
            // later sets its localized text through a search by name.
            CloseHintFlash.Attach(_btnBackLobby.transform.Find("txt_Black"));
            _btnAgain = Utilities.Select(RootTransformCache, transform, NodeBtnAgain);
            _btnResultData = Utilities.Select(RootTransformCache, transform, NodeBtnResultData);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The same nodes found in InitializeUI are looked up again here to attach the click
            // handlers.
            var btnClose = Utilities.Select(RootTransformCache, transform, NodeBtnBackLobby);
            btnClose.AddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;

            var btnAgain = Utilities.Select(RootTransformCache, transform, NodeBtnAgain);
            btnAgain.AddComponent<ClickEventWithSound>().OnClickCall = OnClickAgain;

            var btnResultData = Utilities.Select(RootTransformCache, transform, NodeBtnResultData);
            btnResultData.AddComponent<ClickEventWithSound>().OnClickCall = OnClickResultData;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasFriendPKDefeatEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasFriendPKDefeatEvent>(this);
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
            // Starts hidden; HideCanvas also resets the modules before anything has been shown.
            HideCanvas();
        }

        private void HandleShowCanvas(Player playerResult)
        {
            ShowCanvas();
            // The text stays as authored unless key 825 yields a non-empty string.
            var txtBlack = Utilities.Select(RootTransformCache, transform, "txt_Black")?.GetComponent<Text>();
            if (txtBlack != null)
            {
                var localizedStr = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("825");
                if (!string.IsNullOrEmpty(localizedStr))
                {
                    txtBlack.text = localizedStr;
                }
            }
            // Data setup must come before PlaySpine, which reads _resultAwardList to decide
            // whether the fraction animation reports awards.
            HandleFriendOrStoryResult(playerResult);
            PlaySpine();
        }

        private void HandleFriendOrStoryResult(Player playerResult)
        {
            // A null Awards list on the player counts as no awards here.
            bool hasAwards = playerResult.Awards != null && playerResult.Awards.Count > 0;
            // 先以玩家結算資料原有的獎勵初始化
            _resultAwardList = hasAwards ? new List<ResultAward>(playerResult.Awards) : new List<ResultAward>();

            // 將各活動的獎勵攤平至獎勵列表（TypeKey 設為 ActivityID 字串）
            if (playerResult.Activitys != null)
            {
                // Any activity entry sets hasAwards, even one whose Awards is null, so SetAward
                // can receive an empty list; PlaySpine instead decides by the list count.
                if (playerResult.Activitys.Count > 0)
                {
                    hasAwards = true;
                }
                foreach (ResultActivity activity in playerResult.Activitys)
                {
                    if (activity?.Awards == null)
                    {
                        continue;
                    }
                    foreach (ResultAward award in activity.Awards)
                    {
                        // ResultAward must be a reference type for this write inside foreach to
                        // compile, so TypeKey changes on the same objects the player's activity
                        // holds; an ActivityID of 12 becomes the string 12.
                        award.TypeKey = string.Format("{0}", activity.ActivityID);
                        _resultAwardList.Add(award);
                    }
                }
            }
            if (hasAwards)
            {
                _characterDefeat.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
            }

            // Without skin Spine data the fraction modules get no data and the method returns, but
            // HandleShowCanvas still goes on to PlaySpine.
            var characterSkillDataAsset = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true)?.Character_DataAsset;
            if (characterSkillDataAsset == null)
            {
                return;
            }
            
            // Only one asset is passed, and every FriendPKResultFractionAnimationModule on the
            // Character receives the same list with the defeat result key.
            var characterSkillInfos = new List<SkeletonDataAsset> { characterSkillDataAsset };
            foreach (var instan in _characterDefeat.FindModules<FriendPKResultFractionAnimationModule>())
            {
                instan.SetDataMain(characterSkillInfos, ResultTypeDefeat);
            }
        }

        private void DoBackLobby()
        {
            // The guard is checked and the flag set before QuitGame, so a second click in the same
            // showing does nothing.
            if (_isLeaving) return;
            _isLeaving = true;
            Singleton<GameData>.Inst.QuitGame();

            // The record-entry flag is cleared so the next result screen takes the normal button
            // path in PlaySpine instead of the record layout.
            if (Singleton<CacheData>.Inst.EnterRecord)
            {
                Singleton<CacheData>.Inst.EnterRecord = false;
            }

            GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
        }

        private void OnClickAgain()
        {
            if (_isLeaving) return;
            _isLeaving = true;
            Singleton<GameData>.Inst.QuitGame();
            // Read after QuitGame; friend matches reopen the invite flow for the stored enemy's
            // PlayerID, while others build three screens in order, each Clone call's callback
            // creating the next, and the match screen is opened only once the fight loading screen
            // exists.
            if(Singleton<GameData>.Inst.IsFriendPK)
			{
				Singleton<BaseCreate>.Inst.CloneInviteFriendPK(delegate(){
					BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite, Singleton<GameData>.Inst.EnemyPlayerData.PlayerID);		
				});
			}
			else
			{
				Singleton<BaseCreate>.Inst.CloneQualifyingRoundMatchCharacter(delegate(){
					Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(delegate() {
						Singleton<BaseCreate>.Inst.CloneFightLoading(delegate() {
							FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter);
						});
					});
				});
			}
        }
        
        private void OnClickResultData()
        {
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasTest);
        }

        private void PlaySpine()
        {
            // Back-to-lobby is always shown; in record mode (EnterRecord) the again and
            // result-data buttons stay hidden.
            _btnBackLobby.SetActive(true);
            if (!Singleton<CacheData>.Inst.EnterRecord)
            {
                SetButtonVisibilityByGameType();
            }
            else
            {
                _btnAgain.SetActive(false);
                _btnResultData.SetActive(false);
            }

            PlayResultSound();
            bool hasAwards = _resultAwardList.Count > 0;
            // Forget() starts the UniTask without awaiting it, so PlaySpine returns at once and
            // the flow continues in OnFractionAnimationComplete.
            _characterDefeat.FindModule<FriendPKResultFractionAnimationModule>().PlayAnimation(hasAwards, ResultTypeDefeat, OnFractionAnimationComplete).Forget();
        }

        private void SetButtonVisibilityByGameType()
        {
            // Play-again stays hidden here for every game type; only the result-data button is
            // shown.
            _btnAgain.SetActive(false);
            _btnResultData.SetActive(true);
        }        

        private void PlayResultSound()
        {
            SoundEvent.Trigger(SoundEventType.playMusic, SceneType.gameFight, SoundStateType.voice, "result");
        }

        private void OnFractionAnimationComplete()
        {
            // The award panel opens only after the fraction animation ends and only when the
            // flattened list has entries; the fraction node is shown in both cases.
            if (_resultAwardList.Count > 0)
            {
                _resultAward.SetActive(true);
                _characterDefeat.FindModule<ResultAwardModule>().ShowModule();
                _characterDefeat.FindModule<ResultAwardAnimationModule>().PlayAnimation();
            }
            else
            {
                _resultAward.SetActive(false);
            }
            _resultFraction.SetActive(true);           
        }
    }

    /// <summary>
    /// Notice that opens or closes this screen; Trigger reuses a static instance and never writes
    /// Awards, so the copy sent always carries null there.
    /// </summary>
    public struct CanvasFriendPKDefeatEvent
    {
        public CanvasFriendPKDefeatEventType Type;
        public Player PlayerResult;
        /// <summary>新獎勵結構（ResultAward 清單，依 AwardType 分類顯示）</summary>
        public List<ResultAward> Awards;

        private static CanvasFriendPKDefeatEvent _event;

        public static void Trigger(CanvasFriendPKDefeatEventType type, Player playerResult = null)
        {
            _event.Type = type;
            // PlayerResult is overwritten on every call; a HideCanvas notice sent without a player
            // carries null, which the hide path does not read.
            _event.PlayerResult = playerResult;
            EventMGR.SendNotify(_event);
        }
    }
}
