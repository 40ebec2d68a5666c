using System;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using NativeWebSocket;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

/// <summary>
/// The game socket: wss://{Domain}/ws?token={WsToken}, one JSON text frame a packet. Each
/// received packet is raised as a PacketHandlerEvent keyed "t|m". The heartbeat runs while the
/// socket is open.
/// </summary>
public class WebSocketService : MonoSingleton<WebSocketService>
{
    private const int ConnectTimeoutMs = 10000;

    public WebSocket websocket;

    private string _domain;
    private Action _timeOutCallBack;
    private Action _closeCallBack;
    // Bumped for every new socket, so callbacks of a replaced or aborted socket are ignored.
    private int _serial;
    private CancellationTokenSource _backgroundClose;
    private bool _closedInBackground;

    public bool IsConnectWs { get; private set; }

    public bool IsOpen => websocket != null && websocket.State == WebSocketState.Open;

    public WebSocketState GetWebSocketState()
    {
        return websocket == null ? WebSocketState.Closed : websocket.State;
    }

    public void SetDomain(string domain)
    {
        _domain = domain;
    }

    public void SetIsConnectWs(bool isConnect)
    {
        IsConnectWs = isConnect;
    }

    /// <summary>Called when a connection attempt does not open in time.</summary>
    public void SetTimeOutCallBack(Action callBack)
    {
        _timeOutCallBack = callBack;
    }

    /// <summary>Called when an open socket closes without CloseWebsocket.</summary>
    public void SetCloseCallBack(Action callBack)
    {
        _closeCallBack = callBack;
    }

    /// <summary>
    /// Replaces any current socket with a new one for this token. onOpen runs once it opens;
    /// onFail runs if it closes or errs before opening.
    /// </summary>
    public void ConnectWebsocket(string token, Action onOpen, Action onFail)
    {
        DropSocket();
        int serial = _serial;
        bool opened = false;
        var url = $"wss://{_domain}/ws?token={Uri.EscapeDataString(token ?? string.Empty)}";
        var socket = new WebSocket(url);
        websocket = socket;

        socket.OnOpen += () =>
        {
            if (serial != _serial) return;
            opened = true;
            IsConnectWs = true;
            Singleton<EditLog>.Inst.Log("[WebSocket] open");
            GeneralServiceLocator.Inst.GetService<SystemTimeManager>()?.StartSystemTime();
            onOpen?.Invoke();
        };
        socket.OnMessage += bytes =>
        {
            if (serial != _serial) return;
            Receive(Encoding.UTF8.GetString(bytes));
        };
        socket.OnError += message =>
        {
            if (serial != _serial) return;
            Singleton<EditLog>.Inst.Log($"[WebSocket] error: {message}");
        };
        socket.OnClose += code =>
        {
            if (serial != _serial) return;
            Singleton<EditLog>.Inst.Log($"[WebSocket] close: {code}");
            IsConnectWs = false;
            websocket = null;
            if (!opened)
                onFail?.Invoke();
            else
                _closeCallBack?.Invoke();
        };

        socket.Connect();
        WatchConnectTimeout(socket, serial).Forget();
    }

    /// <summary>Closes the socket on purpose: no close callback follows.</summary>
    public void CloseWebsocket()
    {
        DropSocket();
    }

    /// <summary>Drops a socket that is still connecting; none of its callbacks run.</summary>
    public void AbortConnecting()
    {
        DropSocket();
    }

    /// <summary>
    /// Drops a socket that no longer answers and hands over to the close callback, which
    /// reconnects.
    /// </summary>
    public void ReconnectDeadConnection(string reason)
    {
        Singleton<EditLog>.Inst.Log($"[WebSocket] dead connection: {reason}");
        DropSocket();
        _closeCallBack?.Invoke();
    }

    /// <summary>Closes the socket once the app has stayed in the background for seconds.</summary>
    public void ScheduleBackgroundClose(float seconds)
    {
        CancelBackgroundClose();
        _backgroundClose = new CancellationTokenSource();
        CloseLaterAsync(seconds, _backgroundClose.Token).Forget();
    }

    /// <summary>Back in the foreground: a socket closed in the background reconnects.</summary>
    public void OnAppResume()
    {
        CancelBackgroundClose();
        if (_closedInBackground)
        {
            _closedInBackground = false;
            ReconnectDeadConnection("Resume");
        }
    }

    public void SendText(string text)
    {
        websocket?.SendText(text);
    }

    private void Receive(string text)
    {
        JObject data;
        try
        {
            data = JObject.Parse(text);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[WebSocket] bad packet: {e.Message}");
            return;
        }
        var tm = $"{data.Value<string>("t")}|{data.Value<string>("m")}";
        Singleton<EditLog>.Inst.Log($"[S2C] {tm}");
        PacketHandlerEvent.Trigger(PacketHandlerType.Server, data, tm);
    }

    private void DropSocket()
    {
        _serial++;
        IsConnectWs = false;
        var socket = websocket;
        websocket = null;
        if (socket != null && socket.State != WebSocketState.Closed)
            socket.Close();
    }

    private async UniTaskVoid WatchConnectTimeout(WebSocket socket, int serial)
    {
        await UniTask.Delay(ConnectTimeoutMs, true);
        if (serial != _serial || socket.State == WebSocketState.Open) return;
        DropSocket();
        _timeOutCallBack?.Invoke();
    }

    private async UniTaskVoid CloseLaterAsync(float seconds, CancellationToken token)
    {
        if (await UniTask.Delay(TimeSpan.FromSeconds(seconds), true, cancellationToken: token).SuppressCancellationThrow())
            return;
        if (websocket == null) return;
        _closedInBackground = true;
        DropSocket();
    }

    private void CancelBackgroundClose()
    {
        _backgroundClose?.Cancel();
        _backgroundClose?.Dispose();
        _backgroundClose = null;
    }
}
