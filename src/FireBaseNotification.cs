/*
 * Firebase messaging handler that, on Start, hooks the token and message events and then
 * subscribes to or unsubscribes from the FusionPrix topic according to the locally stored
 * notification setting. The event handlers only log. OnDestroy removes the two handlers that
 * Initialize added. ApplySubscription is static, so a settings toggle can change the topic without
 * an instance. IosNotificationReceiced separately registers iOS handlers that show local
 * notifications in the foreground and repost remote ones as local notifications.
 */
using Utility.Singleton;
using UnityEngine;
using Firebase.Messaging;
using System;
using Unity.Notifications.iOS;
using Utility;

public class FireBaseNotification : MonoBehaviour
{
    private const string TOPIC_FUSION_PRIX = "/topics/FusionPrix";

    void Start()
    {
        Initialize();
    }
    public void Initialize()
    {
        // Handlers are added on every call, while OnDestroy removes one registration of each.
        FirebaseMessaging.TokenReceived += TokenReceived;
        FirebaseMessaging.MessageReceived += MessageReceived;
        subscribe();
    }

    private void subscribe()
    {
        var localConfig = Utility.Singleton.Singleton<LocalConfig>.Inst.GetData();
        // 未登入時本機 config 為 null，預設訂閱推播（使用者尚未關閉）
        ApplySubscription(localConfig == null || localConfig.Notification);
    }

    // 依使用者的推播開關訂閱或取消 FusionPrix topic
    public static void ApplySubscription(bool isOn)
    {
        // The returned tasks are not awaited, so completion or failure of the topic change is not
        // observed here.
        if (isOn)
            FirebaseMessaging.SubscribeAsync(TOPIC_FUSION_PRIX);
        else
            FirebaseMessaging.UnsubscribeAsync(TOPIC_FUSION_PRIX);
    }

    private string key = "QUAMEDOR";

    void OnDestroy()
    {
        FirebaseMessaging.TokenReceived -= TokenReceived;
        FirebaseMessaging.MessageReceived -= MessageReceived;

    }

    void TokenReceived(object sender, TokenReceivedEventArgs e)
    {
        Debug.LogError("TokenReceived");
    }

    void MessageReceived(object sender, MessageReceivedEventArgs e)
    {
        // 這是 FCM 標準的「前景」處理方式
        Debug.LogError("MessageReceived");
    }
    public void IosNotificationReceiced()
    {
        // Each call adds a new handler to both iOS events, and nothing in this class removes them.
        iOSNotificationCenter.OnNotificationReceived += notification =>
        {
            notification.ShowInForeground = true;
        };
        iOSNotificationCenter.OnRemoteNotificationReceived += remoteNotification =>
        {
            // A remote notification is reposted as a one-shot local notification that fires after
            // one second. Its title, body and subtitle get a "Remote: " prefix, and it shows with
            // alert and sound while the app is in the foreground.
            iOSNotificationTimeIntervalTrigger timeTrigger = new iOSNotificationTimeIntervalTrigger()
            {
                TimeInterval = new System.TimeSpan(0, 0, 1),
                Repeats = false
            };
            var notification = new iOSNotification()
            {
                Title = "Remote: " + remoteNotification.Title,
                Body = "Remote: " + remoteNotification.Body,
                Subtitle = "Remote: " + remoteNotification.Subtitle,
                ShowInForeground = true,
                ForegroundPresentationOption = (PresentationOption.Alert | PresentationOption.Sound),
                CategoryIdentifier = remoteNotification.CategoryIdentifier,
                ThreadIdentifier = remoteNotification.ThreadIdentifier,
                Trigger = timeTrigger,
            };
            iOSNotificationCenter.ScheduleNotification(notification);
        };
    }
}
