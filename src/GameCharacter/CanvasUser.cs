/*
 * The same event-driven panel as CanvasPlayer, but for the local user. Every payload is filtered
 * by GameData's user account, power changes react to the User power event types, and there is no
 * layout offset on show. Countdown data from TableFight, TableCardInfo, TableCardInfoPause and
 * UserReset becomes calls on the CharacterInfoAnimationModule found in InitializeUI. That method
 * must therefore run before any subscribed event arrives. Subscriptions are added after the base
 * class's own and removed in the same pairs.
 */
using System;
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Spine;
using Utility;
using Utility.Event;
using Utility.Other;
using Vector2 = UnityEngine.Vector2;

namespace GameCharacter
{
    public class CanvasUser : CanvasCharacter
                            , IEventListener<VibrationEvent>
                            , IEventListener<GameEvent>
                            , IEventListener<FightMatchCharacterEvent>
                            , IEventListener<TimeScaleEvent>
    {
        /// <summary>
        /// Taken from CharacterPlayer in InitializeUI; it holds the drop countdown and power
        /// display, and its TimeUpAction calls TimeUp.
        /// </summary>
        private CharacterInfoAnimationModule characterInfoAnimationModule;
        private CanvasVibration              canvasVibration;  // 震動Canvas



        #region **************************************** EventTrigger

        /// <summary>
        /// Match-out clears module state with no result; the transition only hides the panel.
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
            // All vibration events are ignored while vibration is off in the local config.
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
        /// Only UserPowerUP and UserPowerDown are acted on; the Player variants are handled by
        /// CanvasPlayer.
        /// </summary>
        public override void OnEventTrigger(GameCharacterEvent events)
        {
            switch (events.Type)
            {
                case GameCharacterEventType.UserPowerUP:
                    characterInfoAnimationModule.OnSetPowerUp(events.PowerType);
                    break;
                case GameCharacterEventType.UserPowerDown:
                    characterInfoAnimationModule.OnSetPowerDown(events.PowerType);
                    break;
            }
        }

        /// <summary>
        /// Entries are matched on the user's account. The base handler runs after this switch, once
        /// Account and the release accounts are set.
        /// </summary>
        public override void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                case GameEventType.TableCardInfoPause:

                    SetTableDropTimePause(events.TableCardInfoPause);
                    break;
                case GameEventType.TableFight:
                    // Without a player list no countdown starts, though the panel is still shown
                    // outside tutorials.
                    if (events.TableFight.Players != null)
                    {
                        for (var i = 0; i < events.TableFight.Players.Count; i++)
                        {
                            //玩家自己的倒數條
                            if (events.TableFight.Players[i].Account ==
                                GameData.Inst.UserPlayerData.Account)
                            {
                                var player = events.TableFight.Players[i];
                                characterInfoAnimationModule.StartCountDown(player.DropCountdownTimeArgs[1]);
                            }
                        }
                    }

                    if (!TutorialData.Inst.IsTutorial) ShowCanvas();
                    break;
                case GameEventType.TableCardInfo:
                    SetTableDropTime(events.TableCardInfo);
                    break;
                // Stops the current countdown, then restarts it from slots 1 and 2 of
                // DropCountdownTimeArgs with the reset's Now when slot 1 is above -1. It then
                // pauses the countdown if either pause flag is set, so the pause state from the
                // reset wins over the restart.
                case GameEventType.UserReset:
                    if (events.UserResetInfo.TableFight.Players != null)
                    {
                        for (var i = 0; i < events.UserResetInfo.TableFight.Players.Count; i++)
                        {
                            if (events.UserResetInfo.TableFight.Players[i].Account ==
                                GameData.Inst.UserPlayerData.Account)
                            {
                                var player = events.UserResetInfo.TableFight.Players[i];
                                characterInfoAnimationModule.StopCountDown();
                                // Example: a slot 1 of -1 leaves only the StopCountDown above in
                                // effect.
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
                                GameData.Inst.UserPlayerData.Account)
                            {
                                var player = events.UserResetInfo.TableCardInfoPause.Players[i];
                                if (player.IsBuffDropPause || player.IsFullPause)
                                {
                                    characterInfoAnimationModule.PauseCountDown();
                                }
                            }
                        }
                    }

                    // The roles mirror CanvasPlayer: Account and ReleaseAccountIncrease are the
                    // user's account, and ReleaseAccountDamage is the enemy's.
                    Account                = GameData.Inst.UserPlayerData.Account;
                    ReleaseAccountDamage   = GameData.Inst.EnemyPlayerData.Account;
                    ReleaseAccountIncrease = GameData.Inst.UserPlayerData.Account;
                    if (!TutorialData.Inst.IsTutorial) ShowCanvas();
                    break;
                // The countdown stops before the table result reaches ResetModule.
                case GameEventType.TableResult:
                    characterInfoAnimationModule.StopCountDown();
                    ResetModule(events.TableResult);
                    break;
                // Sets the same three accounts as UserReset, without showing the panel.
                case GameEventType.TableInit:
                    Account                = GameData.Inst.UserPlayerData.Account;
                    ReleaseAccountDamage   = GameData.Inst.EnemyPlayerData.Account;
                    ReleaseAccountIncrease = GameData.Inst.UserPlayerData.Account;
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
                case TimeScaleEventType.GlobalTimeScale:
                case TimeScaleEventType.CharacterTimeScale:
                    // Global and character time-scale changes reach the module as one value.
                    characterInfoAnimationModule.TimeScale(events.TimeScale);
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Fetches the vibration component and the module after base.InitializeUI; the event
        /// handlers rely on both.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            canvasVibration    = Utilities.Select(RootTransformCache, transform, "ScaledContentWrapper").GetComponent<CanvasVibration>();
            canvasVibration.InitializeUI();
            characterInfoAnimationModule        = CharacterPlayer.FindModule<CharacterInfoAnimationModule>();
            characterInfoAnimationModule.TimeUpAction = TimeUp;
        }
        protected override void InitializeData()
        {
            base.InitializeData();
            // The panel stays hidden until a TableFight or UserReset event shows it outside a
            // tutorial.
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
        /// Fire-and-forget. Only in automatic tutorial mode does it wait 200 ms and send a
        /// CardInfoUpdate simulation event, passing true as the last argument where CanvasPlayer
        /// passes false.
        /// </summary>
        private async void TimeUp()
        {
            if (TutorialData.Inst.IsTutorial && TutorialData.Inst.IsAuto)
            {
                await UniTask.Delay(200);
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.CardInfoUpdate,
                                                null, TargetMethod.TutorialStart, true);
            }
        }

        /// <summary>
        /// For the user's entry, "Add" starts the countdown from slot 1, or stops it when slot 1 is
        /// -1 or less. "Delete" only starts it when slot 1 is above -1, and other states are
        /// ignored.
        /// </summary>
        private void SetTableDropTime(TableCardInfo info)
        {
            for (var i = 0; i < info.Players.Count; i++)
            {
                if (info.Players[i].Account == GameData.Inst.UserPlayerData.Account)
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
        /// A full pause stops and then pauses the countdown, a buff-only pause just pauses it, and
        /// with neither flag set the countdown restarts.
        /// </summary>
        private void SetTableDropTimePause(TableCardInfoPause info)
        {
            for (var i = 0; i < info.Players.Count; i++)
            {
                if (info.Players[i].Account == GameData.Inst.UserPlayerData.Account)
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
