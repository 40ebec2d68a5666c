/*
 * Handles the server reply to adding a friend and the server's friend-info update pushes. On a
 * failed add, the error text picks one of three localized messages. The message box is shown
 * without blocking the handler. A successful add requests a friend-list refresh and raises
 * AddComplete. The update handler queues "Add:" update strings in a static list for other code to
 * drain.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 加入朋友協議
    /// </summary>
    public class FriendAddComment : IPacketHandler
    {
        /// <summary>
        /// 開始協議
        /// </summary>
        /// <param name="data">data</param>
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<FriendAddInfo>(data.ToString());
            // 失敗處理
            if (info.e != 0 || info.ErrString != "")
            {
                if (info.ErrString.Contains("MaxSelfFriendList"))
                {
                    // 超過自身朋友列表的上限
                    ShowOKWindowAsync().Forget();
                    // Each branch returns, so a failure never requests a refresh or raises
                    // AddComplete.
                    return;
                }
                else if (info.ErrString.Contains("MaxOtherFriendList"))
                {
                    // 超過被加人朋友列表的上限
                    ShowOKWindowAsync(1).Forget();
                    return;
                }

                ShowOKWindowAsync(2).Forget();
                return;
            }

            FriendListRefresher.Request();
            FriendListEvent.Trigger(FriendListEventType.AddComplete);
        }

        /// <summary>
        /// Looks up the body text by type: 0, 1, or any other value for the generic case. It awaits
        /// the player's reply and then closes that same box through the service locator.
        /// </summary>
        private async UniTask ShowOKWindowAsync(int type = 0)
        {
            string content = "";
            if (type == 0)
            {
                content = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst
                              .GetLocalizedString("8261");
            }
            else if (type == 1)
            {
                content = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst
                              .GetLocalizedString("8125");
            }
            else
            {
                content = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst
                              .GetLocalizedString("8126");
            }

            string title = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst
                               .GetLocalizedString("8319");
            var messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindow(
                title,
                content,
                false,
                true,
                "",
                true);
            await messageBox.GetReplyAsync();
            MonoSingleton<BaseServiceLocator>
                .Inst
                .GetService<CanvasMessageBox>()
                .Close(messageBox);
        }
    }

    public class FriendInfoUpdateComment : IPacketHandler
    {
        /// <summary>
        /// Static, so queued tips are shared across handler instances and stay queued until taken
        /// or cleared.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> _pendingAddTips =
            new System.Collections.Generic.List<string>();

        public static bool HasPendingAddTip
        {
            get { return _pendingAddTips.Count > 0; }
        }

        /// <summary>
        /// Returns a snapshot and then empties the queue, so each queued tip is handed out once;
        /// the caller may change the returned list freely.
        /// </summary>
        public static System.Collections.Generic.List<string> TakePendingAddTips()
        {
            var copy = new System.Collections.Generic.List<string>(_pendingAddTips);
            _pendingAddTips.Clear();
            return copy;
        }

        public static void ClearPendingAddTip()
        {
            _pendingAddTips.Clear();
        }

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<FriendInfoUpdate>(data.ToString());
            if (info.e != 0 || info.ErrString != "")
            {
                Debug.LogError($"e:{info.e} ErrString:{info.ErrString}");
                return;
            }

            // Split always yields at least one element, so [0] is safe once s is non-null. For
            // example, "Add:xyz" gives "Add", while "Added" does not match.
            string[] splitStr = info.s?.Split(':');
            bool isAddTip = splitStr != null && splitStr[0] == "Add";

            if (isAddTip)
            {
                _pendingAddTips.Add(info.s);
            }

            // Runs for every successful update, queued or not.
            FriendListRefresher.Request();
        }
    }
}
