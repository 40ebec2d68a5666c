// Stand-in of Firebase Messaging: no push service here; topic changes go to the log.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase.Messaging
{
    public static class FirebaseMessaging
    {
        public static event EventHandler<TokenReceivedEventArgs> TokenReceived;
        public static event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public static Task SubscribeAsync(string topic)
        {
            Debug.Log($"[FirebaseMessaging] subscribe {topic}");
            return Task.CompletedTask;
        }

        public static Task UnsubscribeAsync(string topic)
        {
            Debug.Log($"[FirebaseMessaging] unsubscribe {topic}");
            return Task.CompletedTask;
        }
    }
}
