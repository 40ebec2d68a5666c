/*
 * Removes duplicate candidate domains, then probes all the rest at the same time with one GET
 * each. The result is the first domain whose request succeeds. Once a domain has won, the other
 * probes are cancelled through a shared linked token. If every probe fails, the result is null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Utility
{
    /// <summary>
    /// Probes every candidate domain at once and returns the first that answers.
    /// </summary>
    public static class DomainSelector
    {
        /// <summary>
        /// Returns the first domain whose probe answers with a 2xx status within timeoutMs, or
        /// null when none does.
        /// </summary>
        public static async UniTask<string> PickFastestAsync(string[] candidateDomains, string protocol, string probePath, int timeoutMs, CancellationToken cancellationToken)
        {
            // Empty and repeated entries are dropped, so each domain is probed once and the
            // pending count matches the real number of probes. If no entries are left, the method
            // returns null without sending any request.
            var domains = new List<string>();
            foreach (var domain in candidateDomains)
            {
                if (!string.IsNullOrEmpty(domain) && !domains.Contains(domain))
                    domains.Add(domain);
            }
            if (domains.Count == 0)
                return null;

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var winner = new UniTaskCompletionSource<string>();
            // Counts the probes that have not failed yet. The probe whose decrement reaches zero
            // reports null, so a null result means every probe failed.
            int pending = domains.Count;
            foreach (var domain in domains)
            {
                ProbeAsync(domain).Forget();
            }

            async UniTaskVoid ProbeAsync(string domain)
            {
                bool ok = await ProbeOneAsync(protocol + domain + probePath, timeoutMs, cts.Token);
                // TrySetResult lets only the first success set the winner, and later successes are
                // ignored.
                if (ok)
                    winner.TrySetResult(domain);
                else if (Interlocked.Decrement(ref pending) == 0)
                    winner.TrySetResult(null);
            }

            var result = await winner.Task;
            // Cancels the probes still running once a winner is known.
            cts.Cancel();
            return result;
        }

        private static async UniTask<bool> ProbeOneAsync(string url, int timeoutMs, CancellationToken token)
        {
            using var request = UnityWebRequest.Get(url);
            // UnityWebRequest.timeout is in whole seconds, so the milliseconds are rounded up with
            // a minimum of one: 3000 gives 3, 1500 gives 2, and 0 gives 1.
            request.timeout = Math.Max(1, (timeoutMs + 999) / 1000);
            try
            {
                await request.SendWebRequest().WithCancellation(token);
            }
            catch (OperationCanceledException)
            {
                // Being cancelled after another domain has won counts as a failure and logs no
                // warning.
                return false;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[DomainSelector] {url} failed: {e.Message}");
                return false;
            }
            return request.result == UnityWebRequest.Result.Success;
        }
    }
}
