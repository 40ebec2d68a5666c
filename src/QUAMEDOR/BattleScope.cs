using System.Threading;

namespace QUAMEDOR
{
    /// <summary>
    /// 對戰作用域：以 CancellationToken 表達「這場戰鬥仍在進行中」；
    /// 離開對戰時一次 Cancel 全部中斷。
    /// 尚未進入對戰時 Token 為已取消狀態。
    /// </summary>
    public static class BattleScope
    {
        private static CancellationTokenSource _cts;

        /// <summary>
        /// With no active scope this returns an already-canceled token, so waits started outside a
        /// battle stop at once.
        /// </summary>
        public static CancellationToken Token =>
            _cts != null
                ? _cts.Token
                : new CancellationToken(true);

        /// <summary> 進入對戰時建立新的 token。 </summary>
        public static void Begin()
        {
            // Ends any previous scope first, so its waits are canceled before the new source
            // replaces it.
            End();
            _cts = new CancellationTokenSource();
        }

        /// <summary> 離開對戰時取消所有等待作業。 </summary>
        public static void End()
        {
            if (_cts == null)
                return;

            // Cancel must come before Dispose. Canceling a disposed source throws.
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }
    }
}
