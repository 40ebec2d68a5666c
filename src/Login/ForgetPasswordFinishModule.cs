/*
 * Runs a form for logging in with an email and a new password after a forgotten-password request.
 * Initialization finds the child widgets by node name, attaches the field and click listeners, and
 * then calls Reset. Reset clears both fields, hides every status icon and message, disables the
 * button and hides the panel. Open stores the verify data and shows the panel. While the user
 * types, the value-change handlers hide that field's icons. When editing ends, the end-edit
 * handlers run the checks and may enable the button, which raises a login request event.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Login
{
    /// <summary>
    /// NodeCache, used for every widget lookup, comes from the CharacterModule base, and each node
    /// constant below must match a child object's name.
    /// </summary>
    public class ForgetPasswordFinishModule : CharacterModule
    {
        #region 傳入參數

        private const string NodeInputFieldPassword = "inputField_Password";
        private const string NodeInputFieldEmail = "inputField_Email";
        private const string NodeTxtEmailError = "txt_EmailError";
        private const string NodeTxtPasswordError = "txt_PasswordError";
        private const string NodeImgEmailError = "img_EmailError";
        private const string NodeImgPasswordError = "img_PasswordError";
        private const string NodeImgEmailOk = "img_EmailOk";
        private const string NodeImgPasswordOk = "img_PasswordOk";
        private const string NodeBtnEnterAcademy = "btn_EnterAcademy";
        private const string NodeImgEnterAcademy = "img_EnterAcademy";
        private const string EmailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
        /// <summary>
        /// OnEndEditPassword applies this on top of the character rules, so "Ab_1" fails on length
        /// alone.
        /// </summary>
        private const int MinPasswordLength = 6;

        #endregion

        #region Private

        private EmailForgotPasswordVerifyRequestData _emailForgotPasswordVerifyRequestData;
        private Button _btnEnterAcademy;
        private Image _imgEnterAcademy;
        /// <summary>
        /// Grey tint for the button image while it is disabled. OpenBtnEnterAcademy sets it back to
        /// white.
        /// </summary>
        private static readonly Color DisabledButtonColor = new(0.5f, 0.5f, 0.5f, 1f);
        private InputField _inputFieldEmail;
        private InputField _inputFieldPassword;
        private Text _txtEmailError;
        private Text _txtPasswordError;
        private Image _imgEmailError;
        private Image _imgPasswordError;
        private Image _imgEmailOk;
        private Image _imgPasswordOk;

        #endregion

        #region Public

        /// <summary>
        /// The order matters: the widgets must be looked up before listeners attach to them, and
        /// Reset uses every one of them.
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();
            InitializeUI();
            InitializeUIClickEvent();
            Reset();
        }

        /// <summary>
        /// Leaves the panel hidden and the button disabled. Only this method turns the button off
        /// again, because typing clears the icons but not the button state.
        /// </summary>
        public void Reset()
        {
            _inputFieldPassword.text = "";
            _inputFieldEmail.text = "";
            _txtEmailError.gameObject.SetActive(false);
            _txtPasswordError.gameObject.SetActive(false);
            _imgEmailError.gameObject.SetActive(false);
            _imgPasswordError.gameObject.SetActive(false);
            _imgEmailOk.gameObject.SetActive(false);
            _imgPasswordOk.gameObject.SetActive(false);
            StopBtnEnterAcademy();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Open keeps whatever the fields already hold, so a caller that wants an empty form must
        /// call Reset first.
        /// </summary>
        public void Open(EmailForgotPasswordVerifyRequestData data)
        {
            _emailForgotPasswordVerifyRequestData = data;
            gameObject.SetActive(true);
        }

        #endregion

        #region Private API

        private void InitializeUI()
        {
            // Each widget is looked up by its node name under this transform.
            _inputFieldPassword = Utility.Other.Utilities.Select(NodeCache, transform, NodeInputFieldPassword).GetComponent<InputField>();
            _inputFieldEmail = Utility.Other.Utilities.Select(NodeCache, transform, NodeInputFieldEmail).GetComponent<InputField>();
            _txtEmailError = Utility.Other.Utilities.Select(NodeCache, transform, NodeTxtEmailError).GetComponent<Text>();
            _txtPasswordError = Utility.Other.Utilities.Select(NodeCache, transform, NodeTxtPasswordError).GetComponent<Text>();
            _imgEmailError = Utility.Other.Utilities.Select(NodeCache, transform, NodeImgEmailError).GetComponent<Image>();
            _imgPasswordError = Utility.Other.Utilities.Select(NodeCache, transform, NodeImgPasswordError).GetComponent<Image>();
            _imgEmailOk = Utility.Other.Utilities.Select(NodeCache, transform, NodeImgEmailOk).GetComponent<Image>();
            _imgPasswordOk = Utility.Other.Utilities.Select(NodeCache, transform, NodeImgPasswordOk).GetComponent<Image>();
            _btnEnterAcademy = Utility.Other.Utilities.Select(NodeCache, transform, NodeBtnEnterAcademy).GetComponent<Button>();
            _imgEnterAcademy = Utility.Other.Utilities.Select(NodeCache, transform, NodeImgEnterAcademy).GetComponent<Image>();
        }

        private void InitializeUIClickEvent()
        {
            // Clicks are handled by an added ClickEventWithSound component, not by Button.onClick.
            Utility.Other.Utilities.Select(NodeCache, transform, NodeBtnEnterAcademy).AddComponent<ClickEventWithSound>().OnClickCall = OnClickEnterAcademy;
            _inputFieldEmail.onValueChanged.AddListener(OnValueChangedEmail);
            _inputFieldEmail.onEndEdit.AddListener(OnEndEditEmail);
            _inputFieldPassword.onValueChanged.AddListener(OnValueChangedPassword);
            _inputFieldPassword.onEndEdit.AddListener(OnEndEditPassword);
        }

        private void OnClickEnterAcademy()
        {
            // Sends the raw field text, so validity is enforced only by whether the button is
            // enabled.
            var data = new EmailLoginRequestData
            {
                EmailAccount = _inputFieldEmail.text,
                Password = _inputFieldPassword.text,
                OsDevice = StaticData.Inst.OsDevice(),
                OsVersion = StaticData.Inst.OsVersion()
            };
            // This module subscribes to no response event, so the outcome of the login call is
            // handled outside it.
            EmailLoginRequestEvent.Trigger(EmailLoginRequestEventType.DoEmailLoginAPI, data);
        }

        private void StopBtnEnterAcademy()
        {
            _btnEnterAcademy.interactable = false;
            // Turning off raycastTarget also stops the image from catching pointer events.
            _imgEnterAcademy.raycastTarget = false;
            _imgEnterAcademy.color = DisabledButtonColor;
        }

        private void OpenBtnEnterAcademy()
        {
            // Checks only that both fields hold text; each caller has just validated its own
            // field.
            if (string.IsNullOrEmpty(_inputFieldEmail.text) || string.IsNullOrEmpty(_inputFieldPassword.text))
            {
                return;
            }

            _btnEnterAcademy.interactable = true;
            _imgEnterAcademy.raycastTarget = true;
            _imgEnterAcademy.color = Color.white;
        }

        private void OnValueChangedEmail(string value)
        {
            // Typing hides both email icons but keeps the error message and the button state until
            // editing ends.
            _imgEmailOk.gameObject.SetActive(false);
            _imgEmailError.gameObject.SetActive(false);
        }

        private void OnEndEditEmail(string email)
        {
            if (CheckEmailString(email))
            {
                _txtEmailError.gameObject.SetActive(false);
                _imgEmailOk.gameObject.SetActive(true);
                OpenBtnEnterAcademy();
            }
            else
            {
                _txtEmailError.gameObject.SetActive(true);
                _imgEmailError.gameObject.SetActive(true);
            }
        }

        private void OnValueChangedPassword(string password)
        {
            _imgPasswordOk.gameObject.SetActive(false);
            _imgPasswordError.gameObject.SetActive(false);
            _txtPasswordError.gameObject.SetActive(false);
        }

        private void OnEndEditPassword(string password)
        {
            // For example, "abc123" passes both tests, "abc12" fails on length, and "abcdef" fails
            // because it has no digit.
            if (CheckPasswordString(password) && password.Length >= MinPasswordLength)
            {
                _imgPasswordOk.gameObject.SetActive(true);
                OpenBtnEnterAcademy();
            }
            else
            {
                _imgPasswordError.gameObject.SetActive(true);
                _txtPasswordError.gameObject.SetActive(true);
            }
        }

        private bool CheckPasswordString(string str)
        {
            // At least one digit and at least one ASCII letter of either case are required.
            Regex numRegex = new(@"[0-9]+");
            Regex upperLetterRegex = new(@"[A-Z]+");
            Regex lowerLetterRegex = new(@"[a-z]+");
            var isLetterAndNumber = numRegex.IsMatch(str) && (upperLetterRegex.IsMatch(str) || lowerLetterRegex.IsMatch(str));
            // Removes every ASCII letter and digit, and whatever remains must come from + * / _ -.
            // "ab1_-" leaves "_-" and passes, while "ab1!" leaves "!" and fails, as does any space
            // or non-ASCII letter.
            var replacedStr = Regex.Replace(str, @"[a-zA-Z0-9]", "");
            Regex symbolRegex = new(@"^[+*/_-]+$");
            var isWhitelist = replacedStr == string.Empty || symbolRegex.IsMatch(replacedStr);
            return isLetterAndNumber && isWhitelist;
        }

        private bool CheckEmailString(string str)
        {
            return Regex.IsMatch(str, EmailPattern);
        }

        #endregion
    }
}
