/*
 * Provides one shared WebView2 environment per process, stored in a folder under the user's local
 * application data, and reports the installed runtime version.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PgyBd.Web;

/// <summary>
/// 自建的网页宿主（WinForms + WebView2），使用独立的 UserDataFolder。
/// </summary>
public static class WebHost
{
    public const string AppFolderName = "PgyBd";

    public static string UserDataFolder
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        AppFolderName, "WebView2");

    // 进程级共享（静态）——按 UserDataFolder 只创建一次 CoreWebView2Environment，之后全局共用。
    private static Task<CoreWebView2Environment> _envTask;
    private static readonly object _lock = new();

    public static Task<CoreWebView2Environment> EnvAsync()
    {
        // The lock together with ??= means that concurrent first callers all receive the same
        // creation task, so the environment is created only once.
        lock (_lock)
            return _envTask ??= CreateAsync();
    }

    private static async Task<CoreWebView2Environment> CreateAsync()
    {
        Directory.CreateDirectory(UserDataFolder);
        // Passing null as the browser folder makes WebView2 use the installed runtime.
        return await CoreWebView2Environment.CreateAsync(null, UserDataFolder);
    }

    /// <summary>返回当前机器已装的 WebView2 运行时版本；未安装返回 null。</summary>
    public static string? RuntimeVersion()
    {
        // The version query throws when no runtime is installed, and the catch turns that case
        // into null.
        try { var v = CoreWebView2Environment.GetAvailableBrowserVersionString(); return string.IsNullOrEmpty(v) ? null : v; }
        catch { return null; }
    }
}
