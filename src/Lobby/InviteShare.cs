/*
 * Builds the localized share text from an invite code and a link, then shares it. Outside the
 * editor, it finds the NativeShare type by assembly-qualified name through reflection and calls
 * SetText and Share. If the type or either method is missing, or the call throws, the text goes to
 * the clipboard and a copied tip shows instead.
 */
using System;
using System.Reflection;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using UnityEngine;

namespace Lobby
{
    public static class InviteShare
    {
        private const string NATIVE_SHARE_TYPE = "NativeShare, NativeShare.Runtime";

        private static string TxtShareFormat => LocalizationMGR.Inst.GetLocalizedString("9077");
        private static string TxtCopied => LocalizationMGR.Inst.GetLocalizedString("9067");

        /// <summary>
        /// The format receives code as argument 0 and url as argument 1. A null url becomes empty,
        /// and Trim removes whitespace left at either end.
        /// </summary>
        public static string BuildText(string code, string url)
        {
            return string.Format(TxtShareFormat, code, url ?? string.Empty).Trim();
        }

        public static void ShareText(string text)
        {
            if (TryNativeShare(text))
            {
                return;
            }

            GUIUtility.systemCopyBuffer = text;
            TipEvent.Trigger(TipEventType.Fade, TxtCopied);
        }

        private static bool TryNativeShare(string text)
        {
            if (Application.isEditor)
            {
                return false;
            }

            // Type.GetType returns null here instead of throwing when the type or its assembly
            // cannot be found.
            Type shareType = Type.GetType(NATIVE_SHARE_TYPE);
            if (shareType == null)
            {
                return false;
            }

            try
            {
                object instance = Activator.CreateInstance(shareType);
                MethodInfo setText = shareType.GetMethod("SetText", new[] { typeof(string) });
                MethodInfo share = shareType.GetMethod("Share", Type.EmptyTypes);
                if (setText == null || share == null)
                {
                    return false;
                }

                setText.Invoke(instance, new object[] { text });
                share.Invoke(instance, null);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Invite] NativeShare 呼叫失敗，改用複製：{ex}");
                return false;
            }
        }
    }
}
