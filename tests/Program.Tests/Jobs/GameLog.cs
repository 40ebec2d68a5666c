using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Program.Tests.Jobs
{
    /// <summary>The shared game's log lines (the engine stand-in's Debug) written while this is open.</summary>
    internal sealed class GameLog : IDisposable
    {
        private static readonly EventInfo Written = typeof(Debug).GetEvent("LogWritten", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
        private readonly Action<string, string, LogType> _handler;

        /// <param name="keep">Which lines to keep (all when null).</param>
        public GameLog(Func<string, bool> keep = null)
        {
            _handler = (message, _, _) => { if (keep == null || keep(message)) _lines.Enqueue(message); };
            Written.AddMethod.Invoke(null, new object[] { _handler });
        }

        public string[] Lines => _lines.ToArray();

        public bool Has(string part) => _lines.Any(l => l.Contains(part));

        public void Dispose() => Written.RemoveMethod.Invoke(null, new object[] { _handler });
    }
}
