// Stand-in of NativeWebSocket's WebSocket: a ClientWebSocket whose events are raised on the thread
// (synchronization context) that called Connect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NativeWebSocket
{
    public class WebSocket : IWebSocket
    {
        private readonly Uri _uri;
        private readonly Dictionary<string, string> _headers;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private ClientWebSocket _socket;
        private SynchronizationContext _context;
        private bool _closeRequested;

        public event WebSocketOpenEventHandler OnOpen;
        public event WebSocketMessageEventHandler OnMessage;
        public event WebSocketErrorEventHandler OnError;
        public event WebSocketCloseEventHandler OnClose;

        public WebSocket(string url, Dictionary<string, string> headers = null)
        {
            _uri = new Uri(url);
            _headers = headers;
        }

        public WebSocketState State
        {
            get
            {
                if (_socket == null)
                {
                    return WebSocketState.Closed;
                }

                switch (_socket.State)
                {
                    case System.Net.WebSockets.WebSocketState.None:
                    case System.Net.WebSockets.WebSocketState.Connecting:
                        return WebSocketState.Connecting;
                    case System.Net.WebSockets.WebSocketState.Open:
                        return WebSocketState.Open;
                    case System.Net.WebSockets.WebSocketState.CloseSent:
                    case System.Net.WebSockets.WebSocketState.CloseReceived:
                        return WebSocketState.Closing;
                    default:
                        return WebSocketState.Closed;
                }
            }
        }

        /// <summary>Connects, then receives until the socket closes; the task ends with it.</summary>
        public async Task Connect()
        {
            _context = SynchronizationContext.Current;
            _socket = new ClientWebSocket();
            if (_headers != null)
            {
                foreach (var header in _headers)
                {
                    _socket.Options.SetRequestHeader(header.Key, header.Value);
                }
            }

            var closeCode = WebSocketCloseCode.Abnormal;
            try
            {
                await _socket.ConnectAsync(_uri, _cancel.Token).ConfigureAwait(false);
                Raise(() => OnOpen?.Invoke());
                closeCode = await ReceiveLoop().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (!_closeRequested)
                {
                    string message = e.Message;
                    Raise(() => OnError?.Invoke(message));
                }
                else
                {
                    closeCode = WebSocketCloseCode.Normal;
                }
            }
            finally
            {
                _socket.Dispose();
            }

            Raise(() => OnClose?.Invoke(closeCode));
        }

        public Task Send(byte[] bytes)
        {
            return SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary);
        }

        public Task SendText(string message)
        {
            return SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text);
        }

        /// <summary>Closes an open socket with a close handshake; aborts one that is still connecting.</summary>
        public async Task Close()
        {
            _closeRequested = true;
            if (_socket == null)
            {
                return;
            }

            if (_socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                try
                {
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None)
                        .ConfigureAwait(false);
                    return;
                }
                catch (Exception)
                {
                    // The receive loop reports the end of the socket either way.
                }
            }

            _cancel.Cancel();
        }

        private async Task SendAsync(ArraySegment<byte> data, WebSocketMessageType type)
        {
            if (State != WebSocketState.Open)
            {
                return;
            }

            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _socket.SendAsync(data, type, true, _cancel.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                string message = e.Message;
                Raise(() => OnError?.Invoke(message));
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task<WebSocketCloseCode> ReceiveLoop()
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cancel.Token)
                    .ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (_socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                    {
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty,
                            CancellationToken.None).ConfigureAwait(false);
                    }

                    return (WebSocketCloseCode)(int)(result.CloseStatus ?? WebSocketCloseStatus.Empty);
                }

                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    byte[] data = message.ToArray();
                    message.SetLength(0);
                    Raise(() => OnMessage?.Invoke(data));
                }
            }
        }

        /// <summary>
        /// Posting to the captured context delivers every event, received messages included, on
        /// that thread's next pump with nothing more to call; NativeWebSocket instead holds
        /// received messages until the game calls DispatchMessageQueue, which this class does not
        /// have.
        /// </summary>
        private void Raise(Action action)
        {
            if (_context != null)
            {
                _context.Post(_ => action(), null);
            }
            else
            {
                action();
            }
        }
    }
}
