// Stand-in of UniTask's SuppressCancellationThrow for YieldAwaitable (not in 2.2.5), written from its callers.
namespace Cysharp.Threading.Tasks
{
    public static class YieldAwaitableExtensions
    {
        public static UniTask<bool> SuppressCancellationThrow(this YieldAwaitable awaitable)
        {
            return awaitable.ToUniTask().SuppressCancellationThrow();
        }
    }
}
