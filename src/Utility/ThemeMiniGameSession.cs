/*
 * One round's parameters, plus the callbacks a mini-game uses to end it. Finish, Retry and Quit
 * share a one-shot close flag, so only the first of them to be called invokes its callback and
 * later calls are ignored. The host also reads IsClosed to cancel a load whose session has already
 * ended.
 */
using System;

namespace Utility
{
    /// <summary>
    /// 主題活動傳給小遊戲 Prefab 的一局資料。
    /// BestStars／FirstClearCoin 只供玩家理解。
    /// </summary>
    public class ThemeMiniGameSession
    {
        public ThemeMiniGameType Type { get; set; }
        public int Level { get; set; }
        public int BestStars { get; set; }
        public int FirstClearCoin { get; set; }
        /// <summary>每局的識別編號。</summary>
        public string StartId { get; set; } = string.Empty;
        /// <summary>觸發來源給的次數；首局為 1。</summary>
        public int Attempt { get; set; } = 1;

        public Action<ThemeMiniGameResult> OnFinish { get; set; }
        public Action OnRetry { get; set; }
        public Action OnQuit { get; set; }

        /// <summary>
        /// Set only by TryClose and never reset, so a session object cannot end twice.
        /// </summary>
        public bool IsClosed { get; private set; }

        public void Finish(ThemeMiniGameResult result)
        {
            // Second and later ending calls return here without invoking any callback.
            if (!TryClose())
            {
                return;
            }

            // The flag is already set while the callback runs, so a nested Finish, Retry or Quit
            // from inside it is ignored.
            OnFinish?.Invoke(result);
        }

        public void Retry()
        {
            if (!TryClose())
            {
                return;
            }

            OnRetry?.Invoke();
        }

        public void Quit()
        {
            if (!TryClose())
            {
                return;
            }

            OnQuit?.Invoke();
        }

        private bool TryClose()
        {
            if (IsClosed)
            {
                return false;
            }

            IsClosed = true;
            return true;
        }
    }
}
