using System.Threading;
using Cysharp.Threading.Tasks;

namespace Utility
{
    /// <summary>
    /// App Tracking Transparency. It exists only on iOS; elsewhere tracking is not restricted, so
    /// the status is Authorized and no prompt is shown.
    /// </summary>
    public static class NativeAttBridge
    {
        public enum AttStatus
        {
            NotDetermined,
            Restricted,
            Denied,
            Authorized,
        }

        public static AttStatus GetStatus()
        {
            return AttStatus.Authorized;
        }

        public static UniTask<AttStatus> RequestAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            return UniTask.FromResult(GetStatus());
        }
    }
}
