/*
 * Wires the three buttons of the account login panel to login-flow events. Once base
 * initialization has run, each button node is looked up by name and given a ClickEventWithSound
 * component. Its click goes to a handler that raises a CanvasLoginEvent of the matching type. The
 * module keeps no state and leaves the response to whichever state listens for those events.
 */
using Utility;
using Utility.UI;
using Utility.Other;
using Utility.Singleton;


namespace Login
{
    public class AccountLoginModule : CharacterModule
    {
        private const string NodeBtnLogin = "btn_Login";
        private const string NodeBtnRegister = "btn_Register";
        private const string NodeBtnForgotPassword = "btn_ForgotPassword";

        #region Implementation of CharacterModule

        public override void Initialization()
        {
            base.Initialization();
            InitializeUIClickEvent();
        }

        #endregion

        private void InitializeUIClickEvent()
        {
            // Select takes the module's NodeCache and transform plus the node name, and a new
            // component is added each time this method runs.
            ClickEventWithSound clickBtnLogin = Utilities.Select(NodeCache, transform, NodeBtnLogin).AddComponent<ClickEventWithSound>();
            clickBtnLogin.OnClickCall = OnClickLogin;

            ClickEventWithSound clickBtnRegister = Utilities.Select(NodeCache, transform, NodeBtnRegister).AddComponent<ClickEventWithSound>();
            clickBtnRegister.OnClickCall = OnClickRegister;

            ClickEventWithSound clickBtnForgotPassword = Utilities.Select(NodeCache, transform, NodeBtnForgotPassword).AddComponent<ClickEventWithSound>();
            clickBtnForgotPassword.OnClickCall = OnClickForgotPassword;
        }

        private void OnClickForgotPassword()
        {
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoForgetPassword);
        }

        private void OnClickRegister()
        {
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoRegister);
        }

        private void OnClickLogin()
        {
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoAccountLogin);
        }
    }
}
