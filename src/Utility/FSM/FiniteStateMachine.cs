using System;
using System.Collections.Generic;
using UnityEngine;

namespace Utility.FSM
{
    /// <summary>
    /// State machine over the names of TEnum. Register the states, wire their transitions through
    /// State(x).On(..).Enter(..), then OnStart enters the default state: the first one registered
    /// with isDefault, else the first one registered. A transition exits the current state, makes
    /// the target current and then enters it, so a state may trigger again from its OnEnter.
    /// OnDestroy drops the states without calling OnExit.
    /// </summary>
    public class FiniteStateMachine<TEnum> where TEnum : struct, Enum
    {
        private readonly Dictionary<string, FSState> _states = new Dictionary<string, FSState>();
        private FSState _defaultState;
        private bool _defaultChosen;

        public FSState CurrentState { get; private set; }

        public void Initialize()
        {
            _states.Clear();
            _defaultState = null;
            _defaultChosen = false;
            CurrentState = null;
        }

        public void Register(TEnum state, IState stateObject, bool isDefault = false)
        {
            var fsState = new FSState(state.ToString(), stateObject, Change);
            _states[fsState.StateName] = fsState;
            stateObject.State = fsState;

            if (_defaultState == null || (isDefault && !_defaultChosen))
            {
                _defaultState = fsState;
                _defaultChosen = isDefault;
            }
        }

        public FSState State(TEnum state)
        {
            return _states.TryGetValue(state.ToString(), out var fsState) ? fsState : null;
        }

        public void OnStart()
        {
            if (CurrentState != null || _defaultState == null)
                return;

            CurrentState = _defaultState;
            CurrentState.StateObject.OnEnter(string.Empty);
        }

        public void OnUpdate()
        {
            CurrentState?.StateObject.OnUpdate();
        }

        public void OnDestroy()
        {
            CurrentState = null;
            _states.Clear();
            _defaultState = null;
        }

        /// <summary>Triggers the event on the current state.</summary>
        public void Trigger(string eventName)
        {
            CurrentState?.Trigger(eventName);
        }

        private void Change(FSState from, string targetName)
        {
            if (from != CurrentState)
            {
                Debug.LogWarning($"[FSM] {from.StateName} is not the current state; trigger to {targetName} ignored");
                return;
            }

            if (!_states.TryGetValue(targetName, out var target))
            {
                Debug.LogWarning($"[FSM] {targetName} is not registered");
                return;
            }

            from.StateObject.OnExit(target.StateName);
            CurrentState = target;
            target.StateObject.OnEnter(from.StateName);
        }
    }
}
