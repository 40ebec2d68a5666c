/*
 * Drives the normal game mode through a finite state machine over GameNormalState, keyed by
 * state-name strings. Initialize prepares the machine, registers one IState object per state,
 * subscribes to GameEvent, and then declares the allowed transitions. The entry states move
 * themselves forward from OnEnter: Installed, then Addressable, then Complate, then Idle. A
 * QuitRoom GameEvent pushes the machine toward Uninstall, either directly or through Failed, while
 * Unity's Start, Update and OnDestroy are passed on to the machine.
 */
using QUAMEDOR;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.ServiceLocator;
using Utility.Singleton;

namespace GameNormal
{
    /// <summary>
    /// 遊戲系統
    /// </summary>
    public class GameNormalSystem : MonoBehaviour, IGameService, IInitializable, IEventListener<GameEvent>
    {
        public FiniteStateMachine<GameNormalState> FSM = new FiniteStateMachine<GameNormalState>();

        /// <summary>
        /// 開始
        /// </summary>
        private void Start()
        {
            FSM.OnStart();
        }

        /// <summary>
        /// 更新
        /// </summary>
        private void Update()
        {
            FSM.OnUpdate();
        }

        /// <summary>
        /// Destroy
        /// </summary>
        private void OnDestroy()
        {
            // Ends the battle scope and shuts down the machine, then drops the GameEvent
            // subscription taken in Register, so a destroyed system receives no more events.
            BattleScope.End();

            FSM.OnDestroy();

            EventMGR.UnSubscribe<GameEvent>(this);
        }

        /// <summary>
        /// 初始化服務
        /// </summary>
        /// <param name="args">參數</param>
        public void Initialize(InitializeArgs args)
        {
            // The order matters: the machine is initialized, then the states are registered, and
            // only then does SetState wire transitions between those registered states.
            FSM.Initialize();

            Register();

            SetState();
        }

        /// <summary>
        /// 觸發狀態
        /// </summary>
        /// <param name="state">狀態類型</param>
        public void Trigger(GameNormalState state = GameNormalState.Uninstall)
        {
            // With no argument this asks for Uninstall; the request is followed only if the
            // current state declares that event in SetState.
            FSM.Trigger(state.ToString());
        }

        /// <summary>
        /// 監聽
        /// </summary>
        /// <param name="events">事件</param>
        public void OnEventTrigger(GameEvent events)
        {
            // Only QuitRoom is handled. If the machine is already in Uninstall or Failed, nothing
            // happens; otherwise the quit type is stored in CacheData before a transition is
            // chosen.
            if (events.Type == GameEventType.QuitRoom)
            {
                // 反安裝
                if (FSM.CurrentState.StateName != GameNormalState.Uninstall.ToString())
                {
                    // 正常結束
                    if (FSM.CurrentState.StateName != GameNormalState.Failed.ToString())
                    {
                        Singleton<CacheData>.Inst.QuitRoomType = events.QuitRoomType;

                        // Idle, TableFight and TableResult each declare an Uninstall transition,
                        // so they are sent there directly; any other state is triggered with
                        // Failed. Example: a quit during Addressable goes to Failed, whose OnEnter
                        // then triggers Uninstall.
                        if (FSM.CurrentState.StateName == GameNormalState.Idle.ToString() ||
                            FSM.CurrentState.StateName == GameNormalState.TableFight.ToString() ||
                            FSM.CurrentState.StateName == GameNormalState.TableResult.ToString())
                        {
                            FSM.Trigger(GameNormalState.Uninstall.ToString());
                        }
                        else
                        {
                            FSM.Trigger(GameNormalState.Failed.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 註冊
        /// </summary>
        private void Register()
        {
            // Creates one state object for each GameNormalState value, and each state's
            // constructor runs here; the subscription at the end of this method pairs with the
            // unsubscribe in OnDestroy.
            FSM.Register(GameNormalState.Installed, new InstalledState());
            FSM.Register(GameNormalState.Addressable, new AddressableState());
            FSM.Register(GameNormalState.Complate, new ComplateState());
            FSM.Register(GameNormalState.Failed, new FailedState());
            FSM.Register(GameNormalState.Idle, new IdleState());
            FSM.Register(GameNormalState.TableFight, new TableFightState());
            FSM.Register(GameNormalState.TableResult, new TableResultState());
            FSM.Register(GameNormalState.Uninstall, new UnInstallState());

            EventMGR.Subscribe<GameEvent>(this);
        }

        /// <summary>
        /// 設定狀態
        /// </summary>
        private void SetState()
        {
            // Each State(x).On(e).Enter(t) lets event e move the machine from x to t, and every
            // event string equals its target's name. Installed and Addressable can fall to Failed,
            // Failed can only go to Uninstall, and Uninstall declares no way out.
            FSM.State(GameNormalState.Installed).On(GameNormalState.Addressable.ToString()).Enter(GameNormalState.Addressable.ToString()).
                On(GameNormalState.Failed.ToString()).Enter(GameNormalState.Failed.ToString());

            FSM.State(GameNormalState.Addressable).On(GameNormalState.Complate.ToString()).Enter(GameNormalState.Complate.ToString()).
                On(GameNormalState.Failed.ToString()).Enter(GameNormalState.Failed.ToString());

            FSM.State(GameNormalState.Complate).On(GameNormalState.Idle.ToString()).Enter(GameNormalState.Idle.ToString()).
                On(GameNormalState.Uninstall.ToString()).Enter(GameNormalState.Uninstall.ToString());

            FSM.State(GameNormalState.Failed).On(GameNormalState.Uninstall.ToString()).Enter(GameNormalState.Uninstall.ToString());

            // Idle, TableFight and TableResult form the in-room loop, and each of them can leave
            // for Uninstall.
            FSM.State(GameNormalState.Idle).On(GameNormalState.TableFight.ToString()).Enter(GameNormalState.TableFight.ToString()).
                On(GameNormalState.TableResult.ToString()).Enter(GameNormalState.TableResult.ToString()).
                On(GameNormalState.Uninstall.ToString()).Enter(GameNormalState.Uninstall.ToString());

            FSM.State(GameNormalState.TableFight).On(GameNormalState.TableResult.ToString()).Enter(GameNormalState.TableResult.ToString()).
                On(GameNormalState.Idle.ToString()).Enter(GameNormalState.Idle.ToString()).
                On(GameNormalState.Uninstall.ToString()).Enter(GameNormalState.Uninstall.ToString());

            FSM.State(GameNormalState.TableResult).On(GameNormalState.Idle.ToString()).Enter(GameNormalState.Idle.ToString()).
                On(GameNormalState.Uninstall.ToString()).Enter(GameNormalState.Uninstall.ToString());
        }
    }
}
