/*
 * Drives the on-screen panel for the opponent's character. It listens for game, match, vibration
 * and time-scale events and picks out the player entry whose Account equals GameData's enemy
 * account. Server countdown data from that entry becomes start, stop, pause and restart calls on
 * the character's CharacterInfoAnimationModule. InitializeUI must run before any event arrives,
 * because it fetches the vibration component and the module the handlers use. It also caches the
 * base anchored positions that ShowCanvas shifts by a vertical offset.
 */
using System;
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Other;

using Utility.Event;

namespace GameCharacter
{
    public class CanvasPlayer : CanvasCharacter,
                                IEventListener<VibrationEvent>,
                                IEventListener<GameEvent>,
                                IEventListener<FightMatchCharacterEvent>,
                                IEventListener<TimeScaleEvent>
    {
        /// <summary>
        /// Found under the "ScaledContentWrapper" child in InitializeUI; vibration events are
        /// forwarded to it.
        /// </summary>
        private CanvasVibration               canvasVibration;
        /// <summary>
        /// Taken from CharacterPlayer in InitializeUI; it receives countdown, power and time-scale
        /// calls, and its TimeUpAction is pointed at TimeUp.
        /// </summary>
        private CharacterInfoAnimationModule  characterInfoAnimationModule;
        private RectTransform                 _characterPlayerRect;
        private RectTransform                 _floatingWordRect;
        /// <summary>
        /// Captured once in CacheLayoutBasePosition. The layout offset is always added to these
        /// saved values and never to the current position, so repeated ShowCanvas calls do not
        /// stack the offset.
        /// </summary>
        private Vector2                       _characterPlayerBasePos;
        private Vector2                       _floatingWordBasePos;

        /// <summary>
        /// Shows the panel through the base class, then re-applies the vertical offset. The offset
        /// is read again on every show, so a value that changed since the last show takes effect
        /// here.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            ApplyClubBossLayoutOffset();
        }


        /// <summary>
        /// OnMatchOutEffect clears the module with no result, while OnShowTransition only hides the
        /// panel and leaves module state as it is.
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OnMatchOutEffect:
                    ResetModule(null);
                    break;
                case FightMatchCharacterEventType.OnShowTransition:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(VibrationEvent events)
        {
            // With vibration turned off in the local config, every vibration event is dropped here
            // before its type is checked.
            if (!LocalConfig.Inst.GetData().Vibration) return;
            switch (events.Type)
            {
                case VibrationEventType.VibrationDo:
                    canvasVibration.DoVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.VibrationPop:
                    canvasVibration.PopVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.VibrationShort:
                    canvasVibration.ShortVibration();
                    break;
                case VibrationEventType.VibrationDoFinalHit:
                    canvasVibration.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                    break;
            }
        }

        /// <summary>
        /// Only the Player power cases are handled here. The User power cases are handled by
        /// CanvasUser, and any other type passes through with no action in this override.
        /// </summary>
        public override void OnEventTrigger(GameCharacterEvent events)
        {
            switch (events.Type)
            {
                case GameCharacterEventType.PlayerPowerUP:
                    characterInfoAnimationModule.OnSetPowerUp(events.PowerType);
                    break;
                case GameCharacterEventType.PlayerPowerDown:
                    characterInfoAnimationModule.OnSetPowerDown(events.PowerType);
                    break;
            }
        }

        /// <summary>
        /// Each branch looks for the enemy account in the payload's player list, and every matching
        /// entry is applied in list order. The base handler runs after the switch, so it sees the
        /// Account values set in TableInit and UserReset.
        /// </summary>
        public override void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                case GameEventType.TableCardInfoPause:
                    SetTableDropTimePause(events.TableCardInfoPause);
                    break;
                case GameEventType.TableFight:
                    if (events.TableFight.Players != null)
                    {
                        // A null player list skips the countdown step, but the panel is still
                        // shown below.
                        for (var i = 0; i < events.TableFight.Players.Count; i++)
                        {
                            if (events.TableFight.Players[i].Account ==
                                GameData.Inst.EnemyPlayerData.Account)
                            {
                                var player = events.TableFight.Players[i];
                                characterInfoAnimationModule.StartCountDown(player.DropCountdownTimeArgs[1]);
                            }
                        }
                    }

                    // During a tutorial, this event does not show the panel.
                    if (!TutorialData.Inst.IsTutorial)
                    {
                        ShowCanvas();
                    }

                    break;
                case GameEventType.TableCardInfo:
                    SetTableDropTime(events.TableCardInfo);
                    break;
                // Rebuilds the countdown after a reset. The running countdown is stopped first,
                // then restarted from slots 1 and 2 of DropCountdownTimeArgs together with the
                // reset's Now. Pause flags are applied after that, so a player paused at reset
                // time ends up with a rebuilt countdown that is then paused.
                case GameEventType.UserReset:
                    if (events.UserResetInfo.TableFight.Players != null)
                    {
                        for (var i = 0; i < events.UserResetInfo.TableFight.Players.Count; i++)
                        {
                            if (events.UserResetInfo.TableFight.Players[i].Account ==
                                GameData.Inst.EnemyPlayerData.Account)
                            {
                                var player = events.UserResetInfo.TableFight.Players[i];
                                characterInfoAnimationModule.StopCountDown();
                                // Example: with slot 1 equal to -1, only the StopCountDown above
                                // runs and the countdown stays stopped.
                                if (player.DropCountdownTimeArgs[1] > -1)
                                {
                                    characterInfoAnimationModule.ResetStartCountDown(
                                        player.DropCountdownTimeArgs[1], events.UserResetInfo.Now
                                      , player.DropCountdownTimeArgs[2]);
                                }
                            }
                        }
                    }

                    if (events.UserResetInfo.TableCardInfoPause.Players != null)
                    {
                        for (var i = 0; i < events.UserResetInfo.TableCardInfoPause.Players.Count; i++)
                        {
                            if (events.UserResetInfo.TableCardInfoPause.Players[i].Account ==
                                GameData.Inst.EnemyPlayerData.Account)
                            {
                                var player = events.UserResetInfo.TableCardInfoPause.Players[i];
                                // Either flag pauses the countdown just rebuilt above; with
                                // neither set, it keeps running.
                                if (player.IsBuffDropPause || player.IsFullPause)
                                {
                                    characterInfoAnimationModule.PauseCountDown();
                                }
                            }
                        }
                    }

                    // The panel tracks the enemy account, ReleaseAccountDamage is the user's
                    // account and ReleaseAccountIncrease is the enemy's. These are set on reset as
                    // well as on TableInit, so they hold even when a reset arrives without an
                    // earlier TableInit.
                    Account                   = GameData.Inst.EnemyPlayerData.Account;
                    ReleaseAccountDamage      = GameData.Inst.UserPlayerData.Account;
                    ReleaseAccountIncrease    = GameData.Inst.EnemyPlayerData.Account;
                    if (!TutorialData.Inst.IsTutorial)
                    {
                        ShowCanvas();
                    }

                    break;
                // The countdown is stopped before ResetModule receives the table result.
                case GameEventType.TableResult:
                    characterInfoAnimationModule.StopCountDown();
                    ResetModule(events.TableResult);
                    break;
                case GameEventType.TableInit:
                    Account                = GameData.Inst.EnemyPlayerData.Account;
                    ReleaseAccountDamage   = GameData.Inst.UserPlayerData.Account;
                    ReleaseAccountIncrease = GameData.Inst.EnemyPlayerData.Account;
                    break;
                case GameEventType.UserGiveup:
                    break;
            }

            base.OnEventTrigger(events);
        }

        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                // Global and character time-scale changes both reach the module as the same value.
                case TimeScaleEventType.GlobalTimeScale:
                case TimeScaleEventType.CharacterTimeScale:
                    characterInfoAnimationModule.TimeScale(events.TimeScale);
                    break;
            }
        }

        /// <summary>
        /// base.InitializeUI runs first, and the layout base positions are cached last, after the
        /// module has been fetched.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            canvasVibration    = Utilities.Select(RootTransformCache, transform, "ScaledContentWrapper").GetComponent<CanvasVibration>();
            canvasVibration.InitializeUI();
            characterInfoAnimationModule        = CharacterPlayer.FindModule<CharacterInfoAnimationModule>();
            // The module invokes this action; TimeUp only does anything in automatic tutorial
            // mode.
            characterInfoAnimationModule.TimeUpAction = TimeUp;
            CacheLayoutBasePosition();
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The panel starts hidden and is shown on TableFight and UserReset outside tutorials.
            HideCanvas();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<VibrationEvent>(this);
            EventMGR.Subscribe<GameEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<TimeScaleEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<VibrationEvent>(this);
            EventMGR.UnSubscribe<GameEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
        }

        /// <summary>
        /// Reads CharacterPlayer and CharacterFloatingWord. A missing object, or a transform that
        /// is not a RectTransform, leaves the field null, and ApplyClubBossLayoutOffset then skips
        /// it.
        /// </summary>
        private void CacheLayoutBasePosition()
        {
            _characterPlayerRect = CharacterPlayer == null ? null : CharacterPlayer.transform as RectTransform;
            _floatingWordRect    = CharacterFloatingWord == null ? null : CharacterFloatingWord.transform as RectTransform;
            if (_characterPlayerRect != null) _characterPlayerBasePos = _characterPlayerRect.anchoredPosition;
            if (_floatingWordRect != null) _floatingWordBasePos        = _floatingWordRect.anchoredPosition;
        }

        private void ApplyClubBossLayoutOffset()
        {
            // Example: a base y of 100 with an offset of 30 gives 130 on every show; an offset of
            // 0 restores the original positions.
            var offsetY = MonsterNameTool.GetLayoutOffsetY();
            if (_characterPlayerRect != null)
            {
                _characterPlayerRect.anchoredPosition = _characterPlayerBasePos + new Vector2(0, offsetY);
            }

            if (_floatingWordRect != null)
            {
                _floatingWordRect.anchoredPosition = _floatingWordBasePos + new Vector2(0, offsetY);
            }
        }

        /// <summary>
        /// async void, so nothing awaits it, and outside an automatic tutorial it returns at once.
        /// In that mode it waits 200 ms, then sends a CardInfoUpdate tutorial simulation event with
        /// false as the last argument, where CanvasUser sends true.
        /// </summary>
        private async void TimeUp()
        {
            if (TutorialData.Inst.IsTutorial && TutorialData.Inst.IsAuto)
            {
                await UniTask.Delay(200);
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.CardInfoUpdate,
                                                null, TargetMethod.TutorialStart, false);
            }
        }


        /// <summary>
        /// For the enemy's entry, "Add" starts the countdown from slot 1, or stops it when slot 1
        /// is -1 or less. "Delete" only starts it when slot 1 is above -1 and otherwise leaves the
        /// countdown as it is. Any other state is ignored.
        /// </summary>
        private void SetTableDropTime(TableCardInfo info)
        {
            for (var i = 0; i < info.Players.Count; i++)
            {
                if (info.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                {
                    var player = info.Players[i];
                    switch (player.ModeState)
                    {
                        case "Add":
                            if (player.DropCountdownTimeArgs[1] > -1)
                            {
                                characterInfoAnimationModule.StartCountDown(player.DropCountdownTimeArgs[1]);
                            }
                            else
                            {
                                characterInfoAnimationModule.StopCountDown();
                            }

                            break;
                        case "Delete":
                            if (player.DropCountdownTimeArgs[1] > -1)
                            {
                                characterInfoAnimationModule.StartCountDown(player.DropCountdownTimeArgs[1]);
                            }

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// There are three outcomes: a full pause stops and then pauses the countdown, a buff pause
        /// only pauses it, and with neither flag set RestartCountDown is called.
        /// </summary>
        private void SetTableDropTimePause(TableCardInfoPause info)
        {
            for (var i = 0; i < info.Players.Count; i++)
            {
                if (info.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                {
                    var player = info.Players[i];
                    if (player.IsBuffDropPause || player.IsFullPause)
                    {
                        if (player.IsFullPause)
                        {
                            characterInfoAnimationModule.StopCountDown();
                        }

                        characterInfoAnimationModule.PauseCountDown();
                    }
                    else if (!player.IsBuffDropPause && !player.IsFullPause)
                    {
                        characterInfoAnimationModule.RestartCountDown();
                    }
                }
            }
        }
    }
}
