using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The game as the start program runs it (Start.Program.Main), on a thread of its own that
    /// becomes the engine's main thread. Tests read its state on that thread and give it input as
    /// a player would (the console input device's click and type lines).
    /// </summary>
    public sealed class GameRun : IDisposable
    {
        private readonly Thread _thread;
        private Exception _crash;

        public GameRun()
        {
            _thread = new Thread(() =>
            {
                try { Start.Program.Main(); }
                catch (Exception e) { _crash = e; }
            }) { IsBackground = true, Name = "Game main thread" };
            _thread.Start();
        }

        /// <summary>Runs f on the game's main thread and returns its result.</summary>
        public T OnMain<T>(Func<T> f)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Engine.Post(() =>
            {
                try { done.SetResult(f()); }
                catch (Exception e) { done.SetException(e); }
            });
            if (!done.Task.Wait(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("the game's main thread did not answer");
            return done.Task.Result;
        }

        /// <summary>Waits until condition holds on the main thread; false after timeout.</summary>
        public bool WaitFor(Func<bool> condition, int timeoutSeconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < timeoutSeconds)
            {
                if (_crash != null) throw new InvalidOperationException("the game stopped", _crash);
                if (OnMain(condition)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>A line of the console input device: "click path" or "type path text".</summary>
        public void Input(string line)
        {
            ConsoleInput.Enqueue(line);
        }

        public void Dispose()
        {
            Engine.Post(Application.Quit);
            _thread.Join(TimeSpan.FromSeconds(10));
        }
    }
}
