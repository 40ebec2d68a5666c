using System.Threading;

namespace Utility
{
    /// <summary>Helpers for the cancellation sources that async UI work runs on.</summary>
    public static class UniTaskExtension
    {
        /// <summary>
        /// Cancels the work running on cts and puts a fresh source in its place. The old source
        /// is not disposed, since work handed it earlier may still read its token.
        /// </summary>
        public static void RefreshToken(ref CancellationTokenSource cts)
        {
            cts?.Cancel();
            cts = new CancellationTokenSource();
        }
    }
}
