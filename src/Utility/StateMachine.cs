using System;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Current-state holder for a character module; any state may follow any other.
    /// </summary>
    public class StateMachine<T> where T : struct, Enum
    {
        public T CurrentState { get; private set; }

        /// <param name="owner">The GameObject whose module owns this state.</param>
        public StateMachine(GameObject owner)
        {
        }

        public void ChangeState(T newState)
        {
            CurrentState = newState;
        }
    }
}
