/*
 * Defines the top-level service states and one IState class for each of the first five. Every
 * class logs its enter and exit through EditLog with a "[BigFSM]" prefix and its class name.
 * LoginState is the only one with extra entry logic: it opens its view and loads data unless it is
 * re-entered from itself.
 */
using Utility;
using Utility.FSM;
using Utility.Singleton;

namespace BaseService
{
    public enum BaseServiceState
    {
        /// <summary>
        /// 初始化
        /// </summary>
        Opening,

        /// <summary>
        /// 启动器
        /// </summary>
        Launch,

        /// <summary>
        /// 登录
        /// </summary>
        Login,

        /// <summary>
        /// 主场景
        /// </summary>
        Lobby,

        /// <summary>
        /// 普通游戏模式地图场景
        /// </summary>
        GameNormal,

        /// <summary>
        /// 异常
        /// </summary>
        Failed,
    }

    #region 初始化

    /// <summary>
    /// Startup state; the state machine in BaseServiceSystem allows it to move only to Launch or
    /// Failed.
    /// </summary>
    public class OpeningState : IState
    {
        /// <summary>
        /// Filled in from outside; none of these classes reads or writes it.
        /// </summary>
        public FSState State { get; set; }

        public OpeningState()
        {
            // Each state class calls its own Register from the constructor, so it runs once when
            // BaseServiceSystem creates the instance.
            Register();
        }

        public void OnEnter(string prevState)
        {
            // GetType().Name gives the concrete class, e.g. "OpeningState", so the same log line
            // identifies each state.
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onEnter]");
        }

        public void OnExit(string nextState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onExit]");
        }

        public void OnUpdate()
        {
        }

        private void Register()
        {
        }
    }

    #endregion

    #region 启动器

    /// <summary>
    /// Follows Opening and leads to Login or Failed.
    /// </summary>
    public class LaunchState : IState
    {
        public FSState State { get; set; }

        public LaunchState()
        {
            Register();
        }

        public void OnEnter(string prevState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onEnter]");
        }

        public void OnExit(string nextState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onExit]");
        }

        public void OnUpdate()
        {
        }

        private void Register()
        {
        }
    }

    #endregion

    #region 登录大厅

    /// <summary>
    /// Reached from Launch, Lobby or GameNormal, and can move on to Lobby, GameNormal or Failed.
    /// </summary>
    public class LoginState : IState
    {
        public FSState State { get; set; }

        public LoginState()
        {
            Register();
        }

        public void OnEnter(string prevState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onEnter]");
            
            // The previous-state string is compared with the enum name "Login", which matches the
            // ToString names used for transitions. Example: entering from "Lobby" runs OpenView
            // then LoadData, while a Login-to-Login re-entry only logs.
            if (prevState == nameof(BaseServiceState.Login))
            {
                return;
            }

            // The view is opened before data is loaded.
            OpenView();
            LoadData();
        }

        public void OnExit(string nextState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onExit]");
        }

        public void OnUpdate()
        {
        }

        private void LoadData()
        {
        }

        private void OpenView()
        {
        }

        private void Register()
        {
        }
    }

    #endregion

    #region 游戏流程Lobby

    /// <summary>
    /// Can return to Login, start a game in GameNormal, or move to Failed.
    /// </summary>
    public class LobbyState : IState
    {
        public FSState State { get; set; }

        public LobbyState()
        {
            Register();
        }

        public void OnEnter(string prevState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onEnter]");
        }

        public void OnExit(string nextState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onExit]");
        }

        public void OnUpdate()
        {
        }

        private void Register()
        {
        }
    }

    #endregion

    #region 游戏流程normal

    /// <summary>
    /// Can leave for Lobby, Login or Failed.
    /// </summary>
    public class GameNormalState : IState
    {
        public FSState State { get; set; }

        public GameNormalState()
        {
            Register();
        }

        public void OnEnter(string prevState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onEnter]");
        }

        public void OnExit(string nextState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onExit]");
        }

        public void OnUpdate()
        {
        }

        private void Register()
        {
        }
    }

    #endregion

    #region 木偶流程中有一个步骤失败

    #endregion
}
