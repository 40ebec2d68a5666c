/*
 * Broadcasts an account status change through EventMGR by filling one shared static event value
 * and sending it.
 */
using System;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Singleton;

namespace Utility
{
    public struct AccountStatusEvent
    {
        public AccountStatusEventType Type;
        /// <summary>
        /// Shared by every Trigger call, so each call overwrites Type just before the notification
        /// is sent.
        /// </summary>
        private static AccountStatusEvent _event;
        public static void Trigger(AccountStatusEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }
}
