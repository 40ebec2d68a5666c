using System;
using System.Collections.Generic;
using UnityEngine;

namespace Utility.FSM
{
    /// <summary>
    /// A registered state: its name, its IState and its transitions, declared as
    /// <c>On(eventName).Enter(targetState)</c> and chainable. Trigger follows a declared transition
    /// only while this is the machine's current state; any other trigger is ignored.
    /// </summary>
    public class FSState
    {
        private readonly Dictionary<string, string> _transitions = new Dictionary<string, string>();
        private readonly Action<FSState, string> _change;
        private string _pendingEvent;

        public string StateName { get; }

        public IState StateObject { get; }

        public FSState(string stateName, IState stateObject, Action<FSState, string> change)
        {
            StateName = stateName;
            StateObject = stateObject;
            _change = change;
        }

        /// <summary>Names the event of the transition that the next Enter completes.</summary>
        public FSState On(string eventName)
        {
            _pendingEvent = eventName;
            return this;
        }

        public FSState Enter(string targetState)
        {
            _transitions[_pendingEvent] = targetState;
            _pendingEvent = null;
            return this;
        }

        public void Trigger(string eventName)
        {
            if (eventName == null || !_transitions.TryGetValue(eventName, out var target))
            {
                Debug.LogWarning($"[FSM] {StateName}: no transition on '{eventName}'");
                return;
            }

            _change(this, target);
        }
    }
}
