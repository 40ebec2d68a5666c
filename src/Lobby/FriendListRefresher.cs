/*
 * Debounces friend-list refresh requests. Each Request bumps a version counter and starts a 0.25 s
 * wait that ignores time scale. Only the wait still holding the latest version sends the list
 * call, so three calls inside one window send once, and nothing is sent if the ClientSend
 * singleton is null.
 */
using System;
using Cysharp.Threading.Tasks;
using Utility.Singleton;

namespace Lobby
{
    // 刪除 / 黑名單寫入要 client 隨後重送一次過濾後名單(110001)。
    // Cache 可能晚於 write-through、舊值蓋掉剛清的 row；sequence 讓密集操作可取消過期請求。
    public static class FriendListRefresher
    {
        const string CacheSource = "CacheData";
        const float DebounceSeconds = 0.25f;

        static int _requestVersion;

        public static void Request()
        {
            SendAfterDebounceAsync(++_requestVersion).Forget();
        }

        static async UniTaskVoid SendAfterDebounceAsync(int version)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(DebounceSeconds), true);
            if (version != _requestVersion) return;
            Singleton<Utility.ClientSend>.Inst?.FriendList(CacheSource);
        }
    }
}
