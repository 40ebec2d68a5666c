/*
 * Unity component that owns the top-level state machine and forwards Unity's Start, Update and
 * OnDestroy callbacks to it. Initialize has to run before the machine is useful. It resets the
 * machine, registers one instance for each state, then declares the allowed transitions.
 * Registration comes first, so every state exists when transitions refer to it by name.
 */
using UnityEngine;
using Utility.FSM;

namespace BaseService
{
    public class BaseServiceSystem : MonoBehaviour, IGameService, IInitializable
    {
        /// <summary>
        /// Public, so other components can reach the machine through this service.
        /// </summary>
        public FiniteStateMachine<BaseServiceState> FSM = new FiniteStateMachine<BaseServiceState>();

        private void Start()
        {
            FSM.OnStart();
        }

        private void Update()
        {
            // Called once per frame by Unity, so states get OnUpdate only while this component is
            // active.
            FSM.OnUpdate();
        }

        private void OnDestroy()
        {
            FSM.OnDestroy();
        }

        public void Initialize(InitializeArgs args)
        {
            // Order matters: the machine is initialized, then states are registered, then
            // transitions are declared.
            FSM.Initialize();
            Register();
            SetState();
        }

        private void Register()
        {
            FSM.Register(BaseServiceState.Opening, new OpeningState(), true);
            FSM.Register(BaseServiceState.Launch, new LaunchState(), true);
            FSM.Register(BaseServiceState.Login, new LoginState(), true);
            FSM.Register(BaseServiceState.Lobby, new LobbyState(), true);
            FSM.Register(BaseServiceState.GameNormal, new GameNormalState(), true);
            FSM.Register(BaseServiceState.Failed, new FailedState(), true);
        }

        private void SetState()
        {
            // Each transition uses the target enum's ToString name both as the trigger and as the
            // state entered. Example: trigger "Launch" from Opening enters Launch. Every listed
            // state can go to Failed, and Failed itself gets no outgoing transitions here.
            FSM.State(BaseServiceState.Opening)
                .On(BaseServiceState.Launch.ToString()).Enter(BaseServiceState.Launch.ToString())
                .On(BaseServiceState.Failed.ToString()).Enter(BaseServiceState.Failed.ToString());

            FSM.State(BaseServiceState.Launch)
                .On(BaseServiceState.Login.ToString()).Enter(BaseServiceState.Login.ToString())
                .On(BaseServiceState.Failed.ToString()).Enter(BaseServiceState.Failed.ToString());

            // Login is the only gate out of the startup chain Opening to Launch to Login.
            FSM.State(BaseServiceState.Login)
                .On(BaseServiceState.Lobby.ToString()).Enter(BaseServiceState.Lobby.ToString())
                .On(BaseServiceState.GameNormal.ToString()).Enter(BaseServiceState.GameNormal.ToString())
                .On(BaseServiceState.Failed.ToString()).Enter(BaseServiceState.Failed.ToString());

            // Lobby and GameNormal can each go back to Login, for example after a logout.
            FSM.State(BaseServiceState.Lobby)
                .On(BaseServiceState.Login.ToString()).Enter(BaseServiceState.Login.ToString())
                .On(BaseServiceState.GameNormal.ToString()).Enter(BaseServiceState.GameNormal.ToString())
                .On(BaseServiceState.Failed.ToString()).Enter(BaseServiceState.Failed.ToString());

            FSM.State(BaseServiceState.GameNormal)
                .On(BaseServiceState.Lobby.ToString()).Enter(BaseServiceState.Lobby.ToString())
                .On(BaseServiceState.Login.ToString()).Enter(BaseServiceState.Login.ToString())
                .On(BaseServiceState.Failed.ToString()).Enter(BaseServiceState.Failed.ToString());
        }
    }
}
