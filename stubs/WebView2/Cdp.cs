/*
 * WebView2 替身的一部分：DevTools 协议（CDP）的最小客户端，一个 WebSocket 连一个页面。
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

internal sealed class Cdp : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private int _nextId;

    /// <summary>协议事件：(method, params)。在接收线程上触发。</summary>
    public event Action<string, JsonElement>? Event;

    public static async Task<Cdp> ConnectAsync(string wsUrl)
    {
        var c = new Cdp();
        await c._ws.ConnectAsync(new Uri(wsUrl), CancellationToken.None);
        _ = Task.Run(c.ReceiveLoopAsync);
        return c;
    }

    public async Task<JsonElement> SendAsync(string method, object? @params = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { id, method, @params = @params ?? new { } }));
        await _sendLock.WaitAsync();
        try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sendLock.Release(); }
        return await tcs.Task;
    }

    private async Task ReceiveLoopAsync()
    {
        var buf = new byte[64 * 1024];
        var ms = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                using (var doc = JsonDocument.Parse(ms.ToArray()))
                {
                    var root = doc.RootElement;
                    if (root.TryGetProperty("id", out var idEl) && _pending.TryRemove(idEl.GetInt32(), out var tcs))
                    {
                        if (root.TryGetProperty("error", out var err)) tcs.TrySetException(new InvalidOperationException(err.GetRawText()));
                        else tcs.TrySetResult(root.GetProperty("result").Clone());
                    }
                    else if (root.TryGetProperty("method", out var m))
                        Event?.Invoke(m.GetString()!, root.TryGetProperty("params", out var p) ? p.Clone() : default);
                }
                ms.SetLength(0);
            }
        }
        catch { }
        // 连接断了：还在等的调用全部失败，不让调用方永远挂着
        foreach (var kv in _pending) kv.Value.TrySetException(new InvalidOperationException("浏览器连接已断开"));
    }

    public void Dispose()
    {
        try { _ws.Abort(); } catch { }
        _ws.Dispose();
    }
}
