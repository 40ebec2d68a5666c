/*
 * Shows the player's own result screen for a tied qualifying match. It listens on the event bus.
 * On a show request it loads the player's skin assets and lights one round icon per game from the
 * table results. It then fills the score module with before and after scores plus rank or score
 * icons, gathers awards, and plays the tie branch of the settlement animation before revealing the
 * award and score panels. A sequence counter, incremented on every hide, lets the async show path
 * notice that the canvas was hidden while skins were loading and stop there. A leaving flag keeps
 * the lobby and play-again buttons from acting twice.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace QUAMEDOR
{
    /// <summary>
    /// 3v3 資格戰平手結算。顯示自己的積分 + 自己的回合標記。
    /// 與 CanvasQualifying 幾乎相同，差異：
    ///   1. 依自己在 TableResults 的 ResultType 決定回合標記
    ///   2. 結算動畫固定走 tie 分支
    /// </summary>
    public class CanvasQualifyingTie : BaseUIController,
        IEventListener<CanvasTieEvent>,
        IEventListener<RecordEvent>,
        IEventListener<FightMatchCharacterEvent>,
        IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Atlases read by GetSpriteScore; a null atlas makes that card game type's lookup return
        /// no sprite.
        /// </summary>
        public UnityEngine.U2D.SpriteAtlas RankSprites;
        public UnityEngine.U2D.SpriteAtlas ScoreSprites;

        // 回合結果對應的圖片
        [SerializeField] private Sprite[] _spriteRound;

        // ============================= private =============================
        private Character _characterTie;
        private GameObject _resultFraction;
        private GameObject _resultAward;
        private GameObject btn_BackLobby;
        private GameObject btn_Again;
        private GameObject btn_ResultData;
        private List<ResultAward> _resultAwardList = new List<ResultAward>();
        /// <summary>
        /// Set by the first click on back-to-lobby or play-again and cleared by ShowCanvas, so both
        /// buttons share one guard per showing.
        /// </summary>
        private bool _isLeaving;
        /// <summary>
        /// Show generation counter; HideCanvas increments it and the show handler compares a
        /// captured copy after its await.
        /// </summary>
        private int _showSeq;

        // 3 個回合圖標
        private UnityEngine.UI.Image[] _rounds;
        private UnityEngine.UI.Image _imgRound1;
        private UnityEngine.UI.Image _imgRound2;
        private UnityEngine.UI.Image _imgRound3;

        private Text _txtAgainTitle;
        private Text _txtResultTitle;
        private Text _txtRoundTitle;

        // ============================= Event =============================

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.SwitchToHome)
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
            // Re-arms the buttons after a previous showing set the leaving flag.
            _isLeaving = false;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Invalidates any show handler still waiting on skin loading, so it returns instead of
            // filling a hidden canvas.
            _showSeq++;
            if (_resultAward != null)
            {
                _resultAward.SetActive(false);
            }

            btn_Again.SetActive(false);
            btn_BackLobby.SetActive(false);
            btn_ResultData.SetActive(false);

            // Modules are reset so the next showing starts from a blank score and award state; the
            // null-conditionals skip any module that is not found.
            _characterTie?.FindModule<ResultAwardModule>()?.ResetModule();
            _characterTie?.FindModule<QualifyingResultFractionAnimationModule>()?.ResetModule();
            _characterTie?.FindModule<QualifyingResultFractionModule>()?.ResetModule();
        }

        /// <summary>
        /// This is async void because it is an event-bus callback; only the show branch awaits, on
        /// skin loading.
        /// </summary>
        public async void OnEventTrigger(CanvasTieEvent events)
        {
            switch (events.Type)
            {
                case CanvasTieEventType.HideCanvas:
                    HideCanvas();
                    break;
                case CanvasTieEventType.ShowQualifyingCanvas:
                    ShowCanvas();
                    ApplyTitleLocalization();

                    Sprite scoreIcon = null;
                    // Reset up front so awards from an earlier showing never carry into this one,
                    // even if no self player is found.
                    _resultAwardList = new List<ResultAward>();
                    float scoreBonus = events.PlayerResult.ScoreAddStateValue;
                    // Missing exp-up data counts as a zero bonus.
                    float expBonus = events.PlayerResult.ResultCharacterExpUp?.ExpUpStateValue ?? 0f;

                    // Captured before the await so the check after it can tell whether a hide
                    // happened meanwhile.
                    int showSeq = _showSeq;
                    List<SkeletonDataAsset> listSkeletonData;
                    try
                    {
                        listSkeletonData = await LoadSkin();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                        listSkeletonData = new List<SkeletonDataAsset>();
                    }
                    // HideCanvas ran during the load and moved the counter on, so this stale
                    // showing stops here.
                    if (showSeq != _showSeq)
                    {
                        return;
                    }

                    // 找出自己（Account 相符）在各局的結果，作為回合標記。
                    List<TableResultInfo> tableResults = Singleton<GameData>.Inst.TableFinishInfo?.TableResults
                                                          ?? new List<TableResultInfo>();
                    // One entry per game in which the self account appears, in table order. For
                    // example, results 2, 0, 1 light round 1 with _spriteRound[2], round 2 with
                    // _spriteRound[0] and round 3 with _spriteRound[1].
                    List<int> rankIndices = new List<int>();
                    foreach (TableResultInfo tr in tableResults)
                    {
                        if (tr?.Players == null)
                        {
                            continue;
                        }
                        foreach (Player p in tr.Players)
                        {
                            if (p.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
                            {
                                rankIndices.Add(p.ResultType);
                            }
                        }
                    }

                    // 先全部隱藏，再依序顯示自己的各局結果。
                    foreach (UnityEngine.UI.Image img in _rounds)
                    {
                        img.gameObject.SetActive(false);
                    }
                    // Bounded by both lists: with two games the third icon stays hidden, and a
                    // fourth entry would be ignored.
                    for (int i = 0; i < rankIndices.Count && i < _rounds.Length; i++)
                    {
                        int idx = rankIndices[i];
                        if (_spriteRound != null && idx >= 0 && idx < _spriteRound.Length)
                        {
                            _rounds[i].sprite = _spriteRound[idx];
                            _rounds[i].gameObject.SetActive(true);
                        }
                    }

                    // If several entries match the GameData user account, the last one wins.
                    Player selfPlayer = null;
                    List<Player> list = Singleton<GameData>.Inst.TableFinishInfo?.Players ?? new List<Player>();
                    foreach (Player p in list)
                    {
                        if (p.Account == Singleton<GameData>.Inst.UserPlayerData.Account)
                        {
                            selfPlayer = p;
                        }
                    }
                    // Without a self entry only the back-to-lobby button is offered, and no
                    // animation plays.
                    if (selfPlayer == null)
                    {
                        Debug.LogWarning($"[CanvasQualifyingTie] TableFinishInfo.Players 查無 Account={Singleton<GameData>.Inst.UserPlayerData.Account}");
                        btn_BackLobby.SetActive(true);
                        return;
                    }

                    int seasonID = Singleton<GameData>.Inst.TableFinishInfo.SeasonID;
                    // Copied so that appending activity awards does not grow the player's own
                    // Awards list.
                    _resultAwardList = selfPlayer.Awards != null ? new List<ResultAward>(selfPlayer.Awards) : new List<ResultAward>();
                    if (selfPlayer.Activitys != null && selfPlayer.Activitys.Count > 0)
                    {
                        foreach (ResultActivity resultActivity in selfPlayer.Activitys)
                        {
                            if (resultActivity?.Awards != null)
                            {
                                foreach (ResultAward resultAward in resultActivity.Awards)
                                {
                                    // Tags each activity award with its activity ID as text, so
                                    // ActivityID 7 gives "7". This changes the award object
                                    // itself.
                                    resultAward.TypeKey = $"{resultActivity.ActivityID}";
                                    _resultAwardList.Add(resultAward);
                                }
                            }
                        }
                    }

                    bool hasAward = false;
                    if (_resultAwardList.Count > 0)
                    {
                        hasAward = true;
                    }

                    // Several score modules may exist; only the one with module ID 1 is filled,
                    // and the others keep their reset state.
                    var listFractionModule = _characterTie.FindModules<QualifyingResultFractionModule>();
                    foreach (QualifyingResultFractionModule item in listFractionModule)
                    {
                        if (item.CharacterModuleID == 1) // 只顯示自己的分數
                        {
                            // scoreIcon is still null here. The "tie" argument selects the tie
                            // display, and hasAward tells the module whether awards follow.
                            item.SetData(selfPlayer.NickName, GetSpriteScore(selfPlayer.BeforeScore, seasonID), GetSpriteScore(selfPlayer.AfterScore, seasonID), scoreIcon,
selfPlayer.BeforeScore, selfPlayer.AfterScore,
                                true,
                                listSkeletonData,
                                GetCharacterName(events.PlayerResult.CharacterID),
                                events.PlayerResult.CharacterID,
                                "tie", expBonus, selfPlayer.ScoreAddState, scoreBonus, hasAward);

                            if (hasAward)
                            {
                                // Awards are handed to the award module before the score module
                                // refreshes.
                                _characterTie.FindModule<ResultAwardModule>().SetAward(_resultAwardList);
                            }

                            item.Refresh();
                        }
                    }

                    // Runs without awaiting; it decides button visibility and starts the
                    // settlement animation.
                    PlaySpineAsync();
                    break;
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            if (events.Type == RecordEventType.HideCanvas)
            {
                HideCanvas();
            }
        }

        // ============================= InitializeUI =============================
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Reuses an existing Character component if one is already on this object.
            _characterTie = gameObject.GetOrAddComponent<Character>();
            GameObject resultFractionPanel = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            GameObject resultAwardPanel = Utilities.Select(RootTransformCache, transform, "ResultAward");
            // Both panels are registered as extra module sources before Initialization, so their
            // modules can be found through _characterTie.
            _characterTie.AdditionalModuleList = new List<GameObject>();
            _characterTie.AdditionalModuleList.Add(resultFractionPanel);
            _characterTie.AdditionalModuleList.Add(resultAwardPanel);
            _characterTie.Initialization();
            // The same panels are looked up again and kept for toggling their visibility.
            _resultFraction = Utilities.Select(RootTransformCache, transform, "ResultFraction");
            _resultAward = Utilities.Select(RootTransformCache, transform, "ResultAward");
            btn_BackLobby = Utilities.Select(RootTransformCache, transform, "btn_BackLobby");
            // Attaches the hint flash to the back button's txt_Black child.
            CloseHintFlash.Attach(btn_BackLobby.transform.Find("txt_Black"));
            btn_Again = Utilities.Select(RootTransformCache, transform, "btn_Again");
            btn_ResultData = Utilities.Select(RootTransformCache, transform, "btn_ResultData");

            _imgRound1 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round1/img_RoundActive")
                .GetComponent<UnityEngine.UI.Image>();
            _imgRound2 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round2/img_RoundActive")
                .GetComponent<UnityEngine.UI.Image>();
            _imgRound3 = Utilities.Select(RootTransformCache, transform, "RoundProgressBar/Round3/img_RoundActive")
                .GetComponent<UnityEngine.UI.Image>();
            _rounds = new[] { _imgRound1, _imgRound2, _imgRound3 };

            // 標題文字物件
            _txtAgainTitle  = Utilities.Select(RootTransformCache, transform, "txt_AgainTitle")?.GetOrAddComponent<Text>();
            _txtResultTitle = Utilities.Select(RootTransformCache, transform, "txt_ResultTitle")?.GetOrAddComponent<Text>();
            _txtRoundTitle  = Utilities.Select(RootTransformCache, transform, "txt_Round")?.GetOrAddComponent<Text>();
        }

        private void ApplyTitleLocalization()
        {
            // Titles are set on every show, so a language change between showings is picked up.
            if (_txtAgainTitle != null)
            {
                _txtAgainTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8209");
            }
            if (_txtResultTitle != null)
            {
                _txtResultTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8210");
            }
            if (_txtRoundTitle != null)
            {
                _txtRoundTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8208");
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, "btn_BackLobby")
                .AddComponent<ClickEventWithSound>()
                .OnClickCall = DoBackLobby;
            Utilities.Select(RootTransformCache, transform, "btn_Again")
                .AddComponent<ClickEventWithSound>()
                .OnClickCall = OnClickAgain;
            Utilities.Select(RootTransformCache, transform, "btn_ResultData")
                .AddComponent<ClickEventWithSound>()
                .OnClickCall = OnClickResultData;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Each subscription here is matched by an unsubscribe in UnregisterEvent.
            EventMGR.Subscribe<CanvasTieEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasTieEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Every button starts hidden; HideCanvas also increments the show counter and resets
            // the modules.
            btn_BackLobby.SetActive(false);
            btn_Again.SetActive(false);
            btn_ResultData.SetActive(false);
            HideCanvas();
        }

        private void DoBackLobby()
        {
            // The guard stops repeated clicks from quitting the game more than once.
            if (_isLeaving) return;
            _isLeaving = true;
            Singleton<GameData>.Inst.QuitGame();

            // The record-entry flag is cleared before leaving; the same QuitRoom event follows in
            // either branch.
            if (Singleton<CacheData>.Inst.EnterRecord)
            {
                Singleton<CacheData>.Inst.EnterRecord = false;
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
            }
            else
            {
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
            }
        }

        private void OnClickResultData()
        {
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasQualifying);
        }

        private void OnClickAgain()
        {
            if (_isLeaving) return;
            _isLeaving = true;
            // Clears the stored table results so the next match starts with none.
            Singleton<GameData>.Inst.QuitGame();
            Singleton<GameData>.Inst.TableResultList.Clear();

            // A friend PK rematch re-invites the same opponent by PlayerID once the invite is
            // cloned, and skips the matchmaking path below.
            if (Singleton<GameData>.Inst.IsFriendPK)
            {
                Singleton<BaseCreate>.Inst.CloneInviteFriendPK(() =>
                {
                    BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite,
                        Singleton<GameData>.Inst.EnemyPlayerData.PlayerID);
                });
                return;
            }

            // Otherwise opens qualifying matchmaking, then ends the waiting overlay and moves the
            // lobby there.
            Singleton<UICreationService>.Inst.OpenQualifyingFightMatch(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.QualifyingFightMatch);
            });
        }

        /// <summary>
        /// Refreshes the first score module and award module found.
        /// </summary>
        private void Refresh()
        {
            _characterTie.FindModule<QualifyingResultFractionModule>().Refresh();
            _characterTie.FindModule<ResultAwardModule>().Refresh();
        }

        private void PlaySpineAsync()
        {
            // Back-to-lobby is offered whenever results are shown.
            btn_BackLobby.SetActive(true);

            // Outside record mode, card game types 0, 1 and 5 allow play-again except in friend
            // PK, and every type gets the result-data button. In record mode only back-to-lobby
            // remains.
            if (!Singleton<CacheData>.Inst.EnterRecord)
            {
                int cardGameType = Singleton<CacheData>.Inst.GetCardGameType();
                bool valid = cardGameType == 0 || cardGameType == 1 || cardGameType == 5;

                if (valid)
                {
                    if (Singleton<GameData>.Inst.IsFriendPK)
                    {
                        btn_Again.SetActive(false);
                    }
                    else
                    {
                        btn_Again.SetActive(true);
                    }

                    btn_ResultData.SetActive(true);
                }
                else
                {
                    btn_Again.SetActive(false);
                    btn_ResultData.SetActive(true);
                }
            }
            else
            {
                btn_Again.SetActive(false);
                btn_ResultData.SetActive(false);
            }

            SoundEvent.Trigger(SoundEventType.PlaySceneSettlementEnding, SceneType.Battle, SoundStateType.Result, "result");

            // Recomputed from the list filled by the show handler, matching the flag passed to the
            // score module.
            bool hasAward = false;
            if (_resultAwardList.Count > 0)
            {
                hasAward = true;
            }

            // Plays the tie branch of the settlement animation; the callback runs after it and
            // reveals the panels.
            _characterTie.FindModule<QualifyingResultFractionAnimationModule>().PlayAnimation(hasAward, "tie", () =>
            {
                int cardGameType = Singleton<CacheData>.Inst.GetCardGameType();
                bool valid = cardGameType == 0 || cardGameType == 1 || cardGameType == 5;

                // The award panel appears only for types 0, 1 or 5 with at least one award; the
                // score panel is shown in every case.
                if (valid)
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
                }
                else
                {
                    _resultAward.SetActive(false);
                }

                _resultFraction.SetActive(true);
            });
        }

        /// <summary>
        /// 依客戶端目前的卡組類型選擇圖表：
        ///   0 → 積分表（ScoreSprites + ScoreTable），seasonID 忽略。
        ///   1 / 5 → 季表（RankSprites + RankTable）。
        /// </summary>
        private Sprite GetSpriteScore(int score, int seasonID)
        {
            // Any card game type other than 0, 1 or 5, or a missing atlas, falls through to null.
            // For example, type 5 with score 1200 looks up RankTable by seasonID and 1200.
            int cardGameType = Singleton<CacheData>.Inst.GetCardGameType();
            switch (cardGameType)
            {
                case 0: // 積分表
                    if (ScoreSprites != null)
                    {
                        ScoreClass scoreClass = Singleton<ScoreTable>.Inst.FindDataByScore(score);
                        // A null icon name becomes an empty string for the atlas lookup.
                        return scoreClass == null ? null : ScoreSprites.GetSprite(scoreClass.SCORE_ICON ?? "");
                    }
                    break;
                case 1: // 季表
                case 5:
                    if (RankSprites != null)
                    {
                        RankClass rankClass = Singleton<RankTable>.Inst.FindDataByScore(seasonID, score);
                        return rankClass == null ? null : RankSprites.GetSprite(rankClass.RANK_ICON ?? "");
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// 依 CharacterID 從 CharacterTable（CharacterClass）取得角色名稱，並透過 LocalizationMGR 轉成當前本地化字串。
        /// 找不到對應角色時 fallback 空字串。
        /// </summary>
        private string GetCharacterName(int characterID)
        {
            CharacterClass charClass = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
            if (charClass == null)
            {
                Debug.LogWarning($"[CanvasQualifyingTie] CharacterTable 查無 CharacterID={characterID}");
                return string.Empty;
            }

            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{charClass.CHARACTERS_NAME_ID}");
        }

        private async UniTask<List<SkeletonDataAsset>> LoadSkin()
        {
            // Only the entry whose account matches the self account contributes skins.
            List<RoomGroupPlayerInfo> players = Singleton<CacheData>.Inst.TableAnimation.Players;
            var tasks = new List<UniTask<SkeletonDataAsset>>();
            foreach (var item in players)
            {
                if (item.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
                {
                    item.SkinID.ForEach(id =>
                    {
                        // Skin IDs map to asset keys by suffix, so ID 12 becomes "12_character".
                        string skinId = $"{id}_character";
                        tasks.Add(LoadSkinAsync(skinId));
                    });
                }
            }
            // WhenAll returns results in task order, so the list follows SkinID order; with no
            // skins it is empty.
            return new List<SkeletonDataAsset>(await UniTask.WhenAll(tasks));
        }

        private UniTask<SkeletonDataAsset> LoadSkinAsync(string skinId)
        {
            // Wraps the callback-style loader in a task; TrySetResult ignores any second callback.
            var tcs = new UniTaskCompletionSource<SkeletonDataAsset>();
            Singleton<GameSkinCacheData>.Inst.LoadDataAsset(skinId, true, (SkeletonDataAsset v) => tcs.TrySetResult(v));
            return tcs.Task;
        }
    }
}
