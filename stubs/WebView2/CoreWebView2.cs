/*
 * WebView2 替身（stand-in），不是微软的 WebView2：Microsoft.Web.WebView2.Core 里本项目调用到的成员，
 * 由 Debian 的 Chromium（无头）经 DevTools 协议完成真正的活。
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

/// <summary>浏览器环境 = 一个 Chromium 进程（按用户数据目录）。</summary>
public sealed class CoreWebView2Environment
{
    private static readonly HttpClient Http = new();
    private readonly int _port;

    private CoreWebView2Environment(int port) => _port = port;

    private static string Exe(string? folder) => folder == null ? "chromium" : Path.Combine(folder, "chromium");

    /// <summary>Chromium 的版本号；没装 Chromium 时抛异常（与真 WebView2 没装运行时一样）。</summary>
    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null)
    {
        var psi = new ProcessStartInfo(Exe(browserExecutableFolder), "--version")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var m = Regex.Match(p.StandardOutput.ReadToEnd(), @"\d+(\.\d+){3}");
        p.WaitForExit();
        return m.Success ? m.Value : throw new InvalidOperationException("找不到浏览器运行时");
    }

    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        var dir = Path.Combine(userDataFolder ?? Path.GetTempPath(), "chromium");
        Directory.CreateDirectory(dir);
        // 同一用户数据目录已有浏览器在跑（上次没退干净，或另一个进程）就共用它，与真 WebView2 一样
        var portFile = Path.Combine(dir, "DevToolsActivePort");
        if (File.Exists(portFile) && int.TryParse(File.ReadAllLines(portFile).FirstOrDefault(), out var running))
        {
            try
            {
                using var r = await Http.GetAsync($"http://127.0.0.1:{running}/json/version");
                if (r.IsSuccessStatusCode) return new CoreWebView2Environment(running);
            }
            catch { }
        }
        var psi = new ProcessStartInfo(Exe(browserExecutableFolder),
            "--headless --no-sandbox --disable-gpu --remote-debugging-port=0 --user-data-dir=\"" + dir + "\" " +
            "--disable-background-networking --disable-component-update --disable-sync --no-first-run about:blank")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        var proc = Process.Start(psi)!;
        var ws = new TaskCompletionSource<string>();
        // 一直读 stderr（读到 DevTools 地址为止，之后也要读，免得管道塞满卡住浏览器）
        proc.ErrorDataReceived += (_, e) =>
        {
            var m = Regex.Match(e.Data ?? "", @"DevTools listening on (ws://\S+)");
            if (m.Success) ws.TrySetResult(m.Groups[1].Value);
        };
        proc.OutputDataReceived += (_, _) => { };
        proc.BeginErrorReadLine();
        proc.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { proc.Kill(); } catch { } };
        if (await Task.WhenAny(ws.Task, Task.Delay(30000)) != ws.Task)
        {
            try { proc.Kill(); } catch { }
            throw new InvalidOperationException("浏览器启动超时");
        }
        return new CoreWebView2Environment(new Uri(ws.Task.Result).Port);
    }

    /// <summary>新开一个页面，返回它的 DevTools 连接。</summary>
    internal async Task<Cdp> NewPageAsync()
    {
        using var resp = await Http.PutAsync($"http://127.0.0.1:{_port}/json/new?about:blank", null);
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        return await Cdp.ConnectAsync(doc.RootElement.GetProperty("webSocketDebuggerUrl").GetString()!);
    }
}

/// <summary>一个页面。事件回到创建它的线程（有同步上下文时），与真 WebView2 一样在界面线程上触发。</summary>
public sealed class CoreWebView2
{
    private const string Binding = "__pgyWebviewPost";
    // window.chrome.webview.postMessage → CDP 绑定
    private const string BridgeJs = "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){" + Binding + "(typeof m==='string'?m:JSON.stringify(m));}};";

    private readonly Cdp _cdp;
    private readonly SynchronizationContext? _ui;
    private readonly Action _changed;

    internal CoreWebView2(Cdp cdp, SynchronizationContext? ui, Action changed)
    {
        _cdp = cdp;
        _ui = ui;
        _changed = changed;
        _cdp.Event += OnEvent;
    }

    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    internal async Task InitAsync()
    {
        await _cdp.SendAsync("Page.enable");
        await _cdp.SendAsync("Runtime.enable");
        await _cdp.SendAsync("Runtime.addBinding", new { name = Binding });
        await AddScriptToExecuteOnDocumentCreatedAsync(BridgeJs);
    }

    public void Navigate(string uri) => _ = _cdp.SendAsync("Page.navigate", new { url = uri });

    /// <summary>返回脚本结果的 JSON 文本；undefined 或出错为 "null"。</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var r = await _cdp.SendAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
        if (r.TryGetProperty("exceptionDetails", out _)) return "null";
        return r.GetProperty("result").TryGetProperty("value", out var v) ? v.GetRawText() : "null";
    }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        => (await _cdp.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript })).GetProperty("identifier").GetString()!;

    private void OnEvent(string method, JsonElement p)
    {
        switch (method)
        {
            case "Runtime.bindingCalled" when p.GetProperty("name").GetString() == Binding:
                var msg = p.GetProperty("payload").GetString() ?? "";
                Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(msg)));
                break;
            case "Page.frameNavigated" when !p.GetProperty("frame").TryGetProperty("parentId", out _):
                var url = p.GetProperty("frame").GetProperty("url").GetString() ?? "";
                Raise(() => { Source = url; _changed(); });
                break;
            case "Page.loadEventFired":
                Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true)));
                break;
        }
    }

    private void Raise(Action a)
    {
        if (_ui != null) _ui.Post(_ => a(), null);
        else a();
    }

    internal void Close() => _cdp.Dispose();
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string _message;
    internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;
    public string TryGetWebMessageAsString() => _message;
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
    public bool IsSuccess { get; }
}
