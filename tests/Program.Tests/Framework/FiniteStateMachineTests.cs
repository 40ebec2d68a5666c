/*
 * Drives FiniteStateMachine<Step> with recording states that write every enter, exit and update
 * into one shared log, so tests check both the current state and the exact order of callbacks. The
 * constructor registers the four states in enum order and wires the trigger edges Installed to
 * Loading, Installed to Failed and Loading to Idle, with each trigger named like its target. xUnit
 * builds a new instance, and so a new machine, for each test. Triggers are sent either through the
 * machine or through a state's own FSState handle.
 */
using System.Collections.Generic;
using Utility.FSM;
using Xunit;

namespace Program.Tests.Framework
{
    public class FiniteStateMachineTests
    {
        private enum Step
        {
            Installed,
            Loading,
            Idle,
            Failed,
        }

        /// <summary>
        /// Logs its callbacks under its name. When TriggerOnEnter is set, it fires that trigger
        /// through its State handle from inside OnEnter.
        /// </summary>
        private class RecordingState : IState
        {
            private readonly string _name;
            private readonly List<string> _log;
            public string TriggerOnEnter;

            public RecordingState(string name, List<string> log)
            {
                _name = name;
                _log = log;
            }

            public FSState State { get; set; }

            public void OnEnter(string prevState)
            {
                _log.Add($"enter {_name} from '{prevState}'");
                // This tests a re-entrant move: the machine has to accept a trigger while it is
                // still entering this state.
                if (TriggerOnEnter != null)
                    State.Trigger(TriggerOnEnter);
            }

            public void OnExit(string nextState) => _log.Add($"exit {_name} to {nextState}");

            public void OnUpdate() => _log.Add($"update {_name}");
        }

        private readonly List<string> _log = new List<string>();
        private readonly FiniteStateMachine<Step> _fsm = new FiniteStateMachine<Step>();
        private readonly Dictionary<Step, RecordingState> _states = new Dictionary<Step, RecordingState>();

        public FiniteStateMachineTests()
        {
            _fsm.Initialize();
            foreach (Step step in new[] { Step.Installed, Step.Loading, Step.Idle, Step.Failed })
            {
                _states[step] = new RecordingState(step.ToString(), _log);
                _fsm.Register(step, _states[step]);
            }

            // Each On(name).Enter(target) pair adds one edge. A trigger with no edge from the
            // current state is expected to change nothing.
            _fsm.State(Step.Installed)
                .On(Step.Loading.ToString()).Enter(Step.Loading.ToString())
                .On(Step.Failed.ToString()).Enter(Step.Failed.ToString());
            _fsm.State(Step.Loading)
                .On(Step.Idle.ToString()).Enter(Step.Idle.ToString());
        }

        [Fact]
        public void Start_enters_the_first_registered_state_and_wired_triggers_move_on()
        {
            // OnStart enters the first registered state with an empty previous name, which the log
            // shows as ''.
            _fsm.OnStart();
            _fsm.OnUpdate();
            _states[Step.Installed].State.Trigger(Step.Loading.ToString());

            Assert.Equal(Step.Loading.ToString(), _fsm.CurrentState.StateName);
            Assert.Same(_states[Step.Loading], _fsm.CurrentState.StateObject);
            // The old state's exit is logged before the new state's enter, and each call receives
            // the other state's name.
            Assert.Equal(new[]
            {
                "enter Installed from ''",
                "update Installed",
                "exit Installed to Loading",
                "enter Loading from 'Installed'",
            }, _log);
        }

        [Fact]
        public void Unwired_triggers_and_triggers_of_a_left_state_are_ignored()
        {
            _fsm.OnStart();
            _fsm.Trigger(Step.Idle.ToString());                             // Installed has no Idle edge
            _fsm.Trigger(Step.Loading.ToString());
            // Installed does have a Failed edge, but its handle must be ignored once it is no
            // longer current.
            _states[Step.Installed].State.Trigger(Step.Failed.ToString());  // Installed is no longer current
            _fsm.Trigger(Step.Failed.ToString());                           // Loading has no Failed edge

            Assert.Equal(Step.Loading.ToString(), _fsm.CurrentState.StateName);
        }

        [Fact]
        public void A_state_may_move_on_from_its_own_OnEnter()
        {
            // Loading fires Idle as soon as it is entered, so the single trigger below ends in
            // Idle.
            _states[Step.Loading].TriggerOnEnter = Step.Idle.ToString();
            _fsm.OnStart();
            _fsm.Trigger(Step.Loading.ToString());

            Assert.Equal(Step.Idle.ToString(), _fsm.CurrentState.StateName);
            Assert.Equal("enter Idle from 'Loading'", _log[_log.Count - 1]);
        }

        [Fact]
        public void The_first_state_registered_as_default_is_entered_first()
        {
            // A separate machine keeps the constructor's registrations out of this test.
            var fsm = new FiniteStateMachine<Step>();
            fsm.Initialize();
            fsm.Register(Step.Installed, new RecordingState("Installed", _log));
            // Installed comes first but has no default flag. Idle is the first state flagged
            // default, and Failed's later flag must not replace it.
            fsm.Register(Step.Idle, new RecordingState("Idle", _log), true);
            fsm.Register(Step.Failed, new RecordingState("Failed", _log), true);

            fsm.OnStart();

            Assert.Equal(Step.Idle.ToString(), fsm.CurrentState.StateName);
        }
    }
}
