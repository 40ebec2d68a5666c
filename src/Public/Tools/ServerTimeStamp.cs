using System;
using Utility;
using Utility.Singleton;

namespace Public.Tools
{
    /// <summary>
    /// The server's clock, kept as an offset from the device's UTC clock, calibrated by each
    /// system|time reply and by battle start times.
    /// </summary>
    public class ServerTimeStamp : IGameService
    {
        private long _differMs;

        /// <summary>True from SendSystemTime until its reply arrives.</summary>
        public bool IsSending { get; private set; }

        /// <summary>Server time (ms) of the last calibration; 0 before the first.</summary>
        public long LastCalibratedAt { get; private set; }

        public void Initialize(InitializeArgs args)
        {
        }

        /// <summary>Server now, in Unix milliseconds.</summary>
        public long GetTimeStamp()
        {
            return LocalNowMs() + _differMs;
        }

        public void SetTimeDiffer(long serverNowMs)
        {
            _differMs = serverNowMs - LocalNowMs();
            LastCalibratedAt = serverNowMs;
        }

        public void SendSystemTime()
        {
            IsSending = true;
            Singleton<ClientSend>.Inst.SystemTime();
        }

        public void SystemTime(SystemTimeInfo info)
        {
            IsSending = false;
            SetTimeDiffer(info.c);
        }

        public void Reset()
        {
            IsSending = false;
        }

        private static long LocalNowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
