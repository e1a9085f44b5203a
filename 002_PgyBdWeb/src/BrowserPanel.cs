/*
 * Hosts one WebView2 on the shared WebHost environment. Besides showing the page it runs scripts in
 * it: a fetch inside the logged-in page and the contact-reveal script, both answering with a
 * FETCH:<id>:<json> web message routed to the waiting call by id, and a hook added on document
 * creation that posts every JSON reply the page itself loads through XMLHttpRequest.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace PgyBd.Web;

/// <summary>内嵌浏览器面板：页内 fetch、揭示脚本、执行脚本，以及页面 JSON 回包通知。</summary>
public sealed class BrowserPanel : UserControl
{
    // 页面自己的 XHR 回包：正文像 JSON 就连同地址发回宿主
    private const string HookJs = @"(function(){
  var P=XMLHttpRequest.prototype, open=P.open, send=P.send;
  P.open=function(m,u){ this.__pgyUrl=u; return open.apply(this, arguments); };
  P.send=function(){
    var x=this;
    x.addEventListener('load', function(){
      try {
        var t=x.responseText||'';
        if (/^\s*[\[{]/.test(t)) window.chrome.webview.postMessage('JSON:'+JSON.stringify({url:String(x.responseURL||x.__pgyUrl), body:t}));
      } catch(e){}
    });
    return send.apply(this, arguments);
  };
})();";

    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _waits = new();

    /// <summary>页面加载到一个 JSON 回包：(地址, 正文)。</summary>
    public event Action<string, string>? JsonReceived;

    public BrowserPanel() => Controls.Add(_web);

    /// <summary>当前页面地址；还没启动时为空。</summary>
    public string CurrentUrl => _web.CoreWebView2?.Source ?? "";

    /// <summary>在共享环境上建好浏览器、装上钩子，打开 url 并等它加载完（最多 30 秒）。</summary>
    public async Task StartAsync(string url)
    {
        await _web.EnsureCoreWebView2Async(await WebHost.EnvAsync());
        var core = _web.CoreWebView2!;
        var loaded = new TaskCompletionSource<bool>();
        core.NavigationCompleted += (_, _) => loaded.TrySetResult(true);
        core.WebMessageReceived += (_, e) => OnMessage(e.TryGetWebMessageAsString());
        await core.AddScriptToExecuteOnDocumentCreatedAsync(HookJs);
        core.Navigate(url);
        await Task.WhenAny(loaded.Task, Task.Delay(30000));
    }

    private void OnMessage(string msg)
    {
        if (msg.StartsWith("FETCH:"))
        {
            var rest = msg.Substring(6);
            var i = rest.IndexOf(':');
            if (i > 0 && _waits.TryRemove(rest.Substring(0, i), out var tcs)) tcs.TrySetResult(rest.Substring(i + 1));
            return;
        }
        if (!msg.StartsWith("JSON:")) return;
        string url, body;
        try
        {
            using var doc = JsonDocument.Parse(msg.Substring(5));
            url = doc.RootElement.GetProperty("url").GetString() ?? "";
            body = doc.RootElement.GetProperty("body").GetString() ?? "";
        }
        catch { return; }
        JsonReceived?.Invoke(url, body);
    }

    /// <summary>在页面里执行脚本；字符串结果去掉 JSON 引号，undefined / null 为 null，其余为 JSON 文本。</summary>
    public async Task<string?> ExecuteAsync(string js)
    {
        var core = _web.CoreWebView2 ?? throw new InvalidOperationException("浏览器还没启动");
        var raw = await core.ExecuteScriptAsync(js);
        using var doc = JsonDocument.Parse(raw);
        return doc.RootElement.ValueKind switch
        {
            JsonValueKind.String => doc.RootElement.GetString(),
            JsonValueKind.Null => null,
            _ => raw,
        };
    }

    /// <summary>在已登录的页面里发 fetch（带 cookie）；超时或请求失败为 Fail，有回复为 Success(正文)。</summary>
    public async Task<PageFetchResult> PageFetchAsync(string url, string method, string? body,
        IDictionary<string, string>? headers, int timeoutMs)
    {
        var h = new Dictionary<string, string> { ["Content-Type"] = "application/json" };
        if (headers != null) foreach (var kv in headers) h[kv.Key] = kv.Value;
        string? json;
        try
        {
            json = await RunForMessageAsync(id => "fetch(" + Js(url) + ",{method:" + Js(method) + ",credentials:'include',headers:"
                + JsonSerializer.Serialize(h) + ",body:" + (body == null ? "undefined" : Js(body)) + "})"
                + ".then(function(r){return r.text().then(function(t){return {ok:r.ok,status:r.status,body:t};});},function(e){return {ok:false,error:String(e)};})"
                + ".then(function(o){window.chrome.webview.postMessage('FETCH:" + id + ":'+JSON.stringify(o));});", timeoutMs);
        }
        catch (Exception e) { return PageFetchResult.Fail(e.Message); }
        if (json == null) return PageFetchResult.Fail("页面请求超时");
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        if (r.GetProperty("ok").GetBoolean()) return PageFetchResult.Success(r.GetProperty("body").GetString() ?? "");
        return PageFetchResult.Fail(r.TryGetProperty("error", out var err) ? err.GetString() ?? "" : "HTTP " + r.GetProperty("status").GetInt32());
    }

    /// <summary>在当前达人详情页跑揭示脚本（设好全局 __id），等它的 FETCH 消息并解析。</summary>
    public async Task<RevealResult> RevealContactAsync(int timeoutMs = 60000)
    {
        var json = await RunForMessageAsync(id => "var __id=" + Js(id) + ";\n" + PgyContactRevealer.BuildRevealJs(), timeoutMs);
        return json == null ? new RevealResult(false, null, null, "揭示超时", "") : PgyContactRevealer.Parse(json);
    }

    // 跑一段会回发 FETCH:<id>:<json> 的脚本，等对应 id 的消息；超时返回 null
    private async Task<string?> RunForMessageAsync(Func<string, string> script, int timeoutMs)
    {
        var id = Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waits[id] = tcs;
        try
        {
            await ExecuteAsync(script(id));
            return await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) == tcs.Task ? tcs.Task.Result : null;
        }
        finally { _waits.TryRemove(id, out _); }
    }

    private static string Js(string s) => JsonSerializer.Serialize(s);
}
