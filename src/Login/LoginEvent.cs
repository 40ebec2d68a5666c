/*
 * Holds three separate login enums: canvas event codes, login flow event codes and login state
 * machine states. All take implicit values from 0 in declaration order.
 */
namespace Login
{
    /// <summary>
    /// 登入 Canvas 事件類型
    /// </summary>
    public enum CanvasLoginEventType
    {
        DoFacebookLogin,
        DoGoogleLogin,
        DoDiscordLogin,
        DoAppleLogin,
        DoGuestLogin,
        DoEmailLogin,
        DoForgetPassword,
        DoLoginSelect,
        DoAccountLogin,
        DoRegister,
        DoQuickly,
        DefaultLogin,
        DoGuestLoginTip,
        DoPrivacyPolicy,
        IsGoogleLogin,
        IsAppleLogin,
        IsDiscordLogin,
        WattingPacket,
        LoginPacketFail,
        LoginPacketCheck,
        OpenLogo,
        CloseLogo,
        CloseLogin,
        Agree,
        Remark,
        DoReset,
        DoCbtLogin,
        CbtActivated,
        CbtLoginFailed,
        LoginSocketClosed,
        LoginAborted,
        // Members its callers also use.
        Default,
        /// <summary>
        /// Default is 31, not 0, because DoFacebookLogin holds 0; DoAgreePp and DoAgreeTos follow
        /// as 32 and 33.
        /// </summary>
        DoAgreePp,
        DoAgreeTos
    }

    /// <summary>
    /// 登入流程事件類型
    /// </summary>
    public enum LoginEventType
    {
        /// <summary>
        /// Agree here is 0, while the canvas enum's Agree is 23. The two types are unrelated
        /// despite sharing member names.
        /// </summary>
        Agree,
        GoogleLogin,
        AppleLogin,
        GuestLogin,
        EmailLogin,
        FBLogin,
        Register,
    }

    /// <summary>
    /// 登入狀態機狀態
    /// </summary>
    public enum LoginState
    {
        Installed,
        Register,
        Addressable,
        Complate,
        Idle,
        Divice,
        Google,
        Apple,
        FB,
        Email,
        Quickly,
        Cbt,
        Discord,
        WebSocketConnect,
        Failed,
        Uninstall,
    }
}
