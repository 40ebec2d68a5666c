/*
 * Handles account binding replies for Apple, Discord, email, Facebook and Google, plus the binding
 * list reply that follows them. A successful Apple, Discord, Facebook or Google bind, and a
 * successful email verification, each request the binding list with a tag naming the provider.
 * BindListComment stores that list in CacheData, raises the matching SettingEvent for the tag, and
 * closes the waiting indicator only for those tags. Failures close the waiting indicator at once
 * and show a fade tip. Apple, Discord, Facebook and Google binds also log the result to analytics,
 * with the error code on failure.
 */
using Utility.Analytics;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Newtonsoft.Json.Linq;
using System;
using Utility;
using Utility.Singleton;
using Lobby;
using UnityEngine;
using Utility.Localization;
using Firebase.Analytics;

namespace Utility
{
public class BindAppleComment : IPacketHandler
{
    private const string LOC_KEY_BIND_FAILED = "355";

    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<BindAppleInfo>(data.ToString());

        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
        {
            AnalyticsAccountTracker.LogBindResult("apple", true);
            // The tag passed here comes back in BindListInfo.s, where BindListComment maps it to
            // BindAppleFinish and closes the waiting indicator. The indicator is not closed on
            // this success path.
            Singleton<ClientSend>.Inst.BindingList("BindAppleFinish");
        }
        else
        {
            AnalyticsAccountTracker.LogBindResult("apple", false, info.e);
            Debug.LogWarning($"[BindAppleComment] 綁定失敗 e:{info.e} {info.ErrString}");
            // No binding list request follows a failure, so the waiting indicator has to be closed
            // here.
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            string msg = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_BIND_FAILED);
            TipEvent.Trigger(TipEventType.Fade, msg);
        }
    }
}

[Serializable]
public class BindAppleInfo
{
    public int e;
    public string s;
    public bool IsOK;
    public string ErrString = "";
}

public class BindDiscordComment : IPacketHandler
{
    private const string LOC_KEY_BIND_FAILED = "355";

    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<BindDiscordInfo>(data.ToString());

        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
        {
            AnalyticsAccountTracker.LogBindResult("discord", true);
            Singleton<ClientSend>.Inst.BindingList("BindDiscordFinish");
        }
        else
        {
            AnalyticsAccountTracker.LogBindResult("discord", false, info.e);
            Debug.LogWarning($"[BindDiscordComment] 伺服器綁定失敗 e:{info.e} {info.ErrString}");
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            // Unlike the other bind handlers, the tip text here depends on the error code.
            TipEvent.Trigger(TipEventType.Fade, ErrorMessage(info.e));
        }
    }

    /// <summary>
    /// The already-bound check runs before the canceled check, so a code accepted by both gets the
    /// already-bound text. Any other code falls back to the generic localized failure string.
    /// </summary>
    private static string ErrorMessage(int errorCode)
    {
        if (DiscordAuthText.IsAlreadyBound(errorCode))
            return DiscordAuthText.AlreadyBoundMessage;

        if (DiscordAuthText.IsAuthCanceled(errorCode))
            return DiscordAuthText.AuthCanceledMessage;

        return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_BIND_FAILED);
    }
}

[Serializable]
public class BindDiscordInfo
{
    public int e;
    public string s;
    public bool IsOK;
    public string ErrString = "";
}

public class BindEmailComment : IPacketHandler
{
    private const string LOC_KEY_BIND_FAILED = "355";

    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<BindEmailInfo>(data.ToString());
        
        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
        {
            // Email binding takes two replies: this one raises EmailVerity, and the binding list
            // is requested only after BindEmailVerifyComment receives a success reply.
            SettingEvent.Trigger(SettingEventType.EmailVerity);
        }
        else
        {
            Debug.LogWarning($"[BindEmailComment] 綁定失敗 e:{info.e} {info.ErrString}");
            WaitingEvent.Trigger(WaitingEventType.EndWaiting,false);
            string msg = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_BIND_FAILED);
            TipEvent.Trigger(TipEventType.Fade, msg);
        }
    }
}

[Serializable]
public class BindEmailInfo
{
    public int e;
    public string s;
    public bool IsOK;
    public string ErrString = "";
}

public class BindEmailPasswordComment : IPacketHandler
{
    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<BindEmailPasswordInfo>(data.ToString());
    }
}

[Serializable]
public class BindEmailPasswordInfo
{
    public int e;
    public string s;
    public bool IsOK;
    public string ErrString = "";
}

public class BindEmailVerifyComment : IPacketHandler
{
    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<BindEmailVerifyInfo>(data.ToString());

        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
        {
            Singleton<ClientSend>.Inst.BindingList("BindEmailFinish");
        }
        else
        {
            OnEmailVerifyFailed(info.e);
        }
    }

    private void OnEmailVerifyFailed(int e)
    {
        WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
        // Uses its own localization key, which differs from the failure key used by the bind
        // handlers.
        string msg = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("407");
        TipEvent.Trigger(TipEventType.Fade, msg);
    }
}

[Serializable]
public class BindEmailVerifyInfo
{
    public int e;
    public string s;
    public bool IsOK;
    public string ErrString = "";
}

public class BindFacebookComment : IPacketHandler
{
    private const string LOC_KEY_BIND_FAILED = "355";

    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<BindFacebookInfo>(data.ToString());
        
        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
        {
            AnalyticsAccountTracker.LogBindResult("facebook", true);
            Singleton<ClientSend>.Inst.BindingList("BindFacebookFinish");
        }
        else
        {
            AnalyticsAccountTracker.LogBindResult("facebook", false, info.e);
            Debug.LogWarning($"[BindFacebookComment] 綁定失敗 e:{info.e} {info.ErrString}");
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            string msg = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_BIND_FAILED);
            TipEvent.Trigger(TipEventType.Fade, msg);
        }
    }
}

[Serializable]
public class BindFacebookInfo
{
    public int e;
    public string s;
    public bool IsOK;
    public string ErrString = "";
}

public class BindGmailComment : IPacketHandler
{
    private const string LOC_KEY_BIND_FAILED = "355";

    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<BindGmailInfo>(data.ToString());
        
        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
        {
            AnalyticsAccountTracker.LogBindResult("google", true);
            // The tag is BindGoogleFinish, and BindListComment matches this exact string.
            Singleton<ClientSend>.Inst.BindingList("BindGoogleFinish");
        }
        else
        {
            AnalyticsAccountTracker.LogBindResult("google", false, info.e);
            Debug.LogWarning($"[BindDiag][BindGmailComment] 伺服器綁定失敗 → 提示 355 e:{info.e} {info.ErrString}");
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            string msg = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_BIND_FAILED);
            TipEvent.Trigger(TipEventType.Fade, msg);
        }
    }
}

[Serializable]
public class BindGmailInfo
{
    public int e;
    public string s;
    public bool IsOK;
    public string ErrString="";
}

public class BindListComment : IPacketHandler
{
    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<BindListInfo>(data.ToString());
        // Computed before the error check so that the failure branch can also close the waiting
        // indicator for replies that answer a bind.
        bool isBindFinish = IsBindFinishKey(info.s);

        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
        {
            // Every successful reply replaces the cached list, including all five BindStateInfo
            // entries, whatever its tag.
            Singleton<CacheData>.Inst.BindListInfo = info;

            // Any other tag only updates the cache; it raises no SettingEvent and leaves the
            // waiting indicator open.
            switch (info.s)
            {
                case "BindFacebookFinish":
                    SettingEvent.Trigger(SettingEventType.BindFacebookFinish);
                    break;
                case "BindEmailFinish":
                    SettingEvent.Trigger(SettingEventType.BindEmailFinish);
                    break;
                case "BindAppleFinish":
                    SettingEvent.Trigger(SettingEventType.BindAppleFinish);
                    break;
                case "BindGoogleFinish":
                    SettingEvent.Trigger(SettingEventType.BindGoogleFinish);
                    break;
                case "BindDiscordFinish":
                    SettingEvent.Trigger(SettingEventType.BindDiscordFinish);
                    break;
            }
            if (isBindFinish)
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            }
        }
        else
        {
            // On error, the cache keeps its previous list and no SettingEvent fires; only replies
            // with a bind tag still close the waiting indicator.
            if (isBindFinish)
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            }

            Debug.LogWarning($"[BindList] 回錯 e:{info.e} ErrString:{info.ErrString} s:{info.s}");
        }
    }

    /// <summary>
    /// This list must match both the switch cases above and the tags sent by the bind handlers, or
    /// a bind would leave the waiting indicator open.
    /// </summary>
    private static bool IsBindFinishKey(string key)
    {
        return key == "BindFacebookFinish" ||
               key == "BindEmailFinish" ||
               key == "BindAppleFinish" ||
               key == "BindGoogleFinish" ||
               key == "BindDiscordFinish";
    }
}

/// <summary>
/// s carries back the tag sent with the list request, and each BindStateInfo field is the entry for
/// one provider.
/// </summary>
[Serializable]
public class BindListInfo
{
    public int e;
    public string s;
    public bool IsOK;
    public BindStateInfo AppleBinding;
    public BindStateInfo EmailBinding;
    public BindStateInfo FbBinding;
    public BindStateInfo GmailBinding;
    public BindStateInfo DiscordBinding;
    public string ErrString="";
}

[Serializable]
public class BindStateInfo
{
    public bool IsBinding;
    public string BindingID="";
}
}
