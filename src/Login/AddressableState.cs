/*
 * Does no work of its own: on entry it immediately triggers the move to Complate, continuing the
 * startup chain.
 */
using Utility.FSM;
using Utility.Event;

namespace Login
{
    public class AddressableState : IState
    {
        public FSState State { get; set; }

        public void OnEnter(string prevState)
        {
            this.State.Trigger(LoginState.Complate.ToString());
        }

        public void OnExit(string nextState)
        {

        }

        public void OnUpdate()
        {

        }
    }
}
