/*
 * Keeps a heartbeat with the server. While started, it asks ServerTimeStamp to send the system
 * time about every 10 seconds. If the websocket is down, the loop stops. If the previous send is
 * still marked as in flight when the next one is due, it treats this as a timeout, stops, and asks
 * WebSocketService to reconnect. IsWorking guards starting and stopping, so repeated calls do
 * nothing, and stopping also cancels the loop and resets the timestamp service.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Public.Tools;
using Utility.ServiceLocator;
using Utility.Singleton;
using UnityEngine;

namespace Utility
{
    public class SystemTimeManager : IGameService, IInitializable, IDestroyable
    {
        private ServerTimeStamp _serverTimeStamp;

        private long _startPingTime;

        private int _refreshTimeMilliSeconds;

        private CancellationTokenSource _cts;

        public bool IsWorking { get; private set; }

        public void Initialize(InitializeArgs args)
        {
            _serverTimeStamp = MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>();
            // The interval between sends in milliseconds. The loop waits until more than this much
            // time has passed since the last send.
            _refreshTimeMilliSeconds = 10000;
        }

        public void StartSystemTime()
        {
            if (IsWorking)
            {
                return;
            }
            // ServerTimeStamp may not have been registered when Initialize ran, so the lookup is
            // retried here. If it is still missing, starting is abandoned with a log message.
            if (_serverTimeStamp == null)
            {
                _serverTimeStamp = MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>();
                if (_serverTimeStamp == null)
                {
                    Singleton<EditLog>.Inst.Log("SystemTimeManager: ServerTimeStamp not registered");
                    return;
                }
            }
            IsWorking = true;
            _cts = new CancellationTokenSource();
            SendSystemTime(_cts.Token).Forget();
        }

        public void StopSystemTime()
        {
            if (!IsWorking)
            {
                return;
            }
            IsWorking = false;
            if (_cts != null)
            {
                if (!_cts.IsCancellationRequested)
                {
                    _cts.Cancel();
                }
                _cts.Dispose();
                _cts = null;
            }
            _serverTimeStamp?.Reset();
        }

        public void OnDestroyEvent()
        {
            StopSystemTime();
        }

        /// <summary>
        /// Each pass checks the connection, then the pending flag, then sends and waits.
        /// Cancellation from StopSystemTime ends the wait with OperationCanceledException, which is
        /// caught so the loop exits quietly.
        /// </summary>
        private async UniTask SendSystemTime(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    if (!MonoSingleton<WebSocketService>.Inst.IsConnectWs)
                    {
                        Singleton<EditLog>.Inst.Log("Websocket Disconnected!!");
                        StopSystemTime();
                        return;
                    }
                    if (_serverTimeStamp.IsSending)
                    {
                        Singleton<EditLog>.Inst.Log("SystemTimeOut");
                        StopSystemTime();
                        MonoSingleton<WebSocketService>.Inst.ReconnectDeadConnection("HeartbeatTimeout");
                        return;
                    }
                    // Uses realtimeSinceStartup so the interval ignores Time.timeScale. The value
                    // is stored in milliseconds to compare against _refreshTimeMilliSeconds.
                    _startPingTime = (long)(Time.realtimeSinceStartup * 1000f);
                    _serverTimeStamp.SendSystemTime();
                    await UniTask.WaitUntil(() => (long)(Time.realtimeSinceStartup * 1000f) - _startPingTime > _refreshTimeMilliSeconds, PlayerLoopTiming.Update, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
