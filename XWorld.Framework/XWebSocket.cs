using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// One WebSocket connection carrying binary messages. Connect calls back on the main thread;
/// a background loop queues each received message for recv, and sends go out in order.
/// </summary>
public sealed class XWebSocket
{
    readonly ConcurrentQueue<byte[]> _received = new ConcurrentQueue<byte[]>();
    readonly CancellationTokenSource _cts = new CancellationTokenSource();
    readonly object _sendLock = new object();
    Task _sendChain = Task.CompletedTask;
    ClientWebSocket _ws;

    /// <summary>Calls back with this socket once open, or with a null socket and the error.</summary>
    public void Connect(string url, Action<XWebSocket, string> callback)
    {
        Task connecting;
        try
        {
            _ws = new ClientWebSocket();
            connecting = _ws.ConnectAsync(new Uri(url), _cts.Token);
        }
        catch (Exception e)
        {
            connecting = Task.FromException(e);
        }
        XWCoroutine.StartCo(CoConnected(connecting, callback));
    }

    IEnumerator CoConnected(Task connecting, Action<XWebSocket, string> callback)
    {
        while (!connecting.IsCompleted) yield return null;
        if (connecting.Exception != null || connecting.IsCanceled)
        {
            callback(null, connecting.Exception?.GetBaseException().Message ?? "connect canceled");
            yield break;
        }
        Task.Run(ReceiveLoop);
        callback(this, null);
    }

    public bool IsConected() => _ws != null && _ws.State == WebSocketState.Open;

    /// <summary>Queues one binary message; onSent gets null or the error once it went out.</summary>
    public void send(byte[] data, Action<string> onSent, ref string error)
    {
        if (!IsConected())
        {
            error = "not connected";
            return;
        }
        ClientWebSocket ws = _ws;
        lock (_sendLock)
        {
            _sendChain = _sendChain.ContinueWith(async _ =>
            {
                string err = null;
                try { await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, _cts.Token); }
                catch (Exception e) { err = e.Message; }
                onSent?.Invoke(err);
            }).Unwrap();
        }
    }

    public bool isDataRecv() => !_received.IsEmpty;

    /// <summary>The next received message, or null when none is waiting.</summary>
    public byte[] recv(ref string error)
    {
        return _received.TryDequeue(out byte[] data) ? data : null;
    }

    public void close()
    {
        ClientWebSocket ws = _ws;
        if (ws == null) return;
        _ws = null;
        try
        {
            if (ws.State == WebSocketState.Open)
                ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "close", CancellationToken.None).Wait(1000);
        }
        catch (Exception) { }
        _cts.Cancel();
        ws.Dispose();
    }

    async Task ReceiveLoop()
    {
        ClientWebSocket ws = _ws;
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                _received.Enqueue(message.ToArray());
                message.SetLength(0);
            }
        }
        catch (Exception) { }
    }
}
