/*
 * WebView2 替身（stand-in），不是微软的 WebView2 控件：页面在无头 Chromium 里跑，控件本身只画当前地址。
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2? CoreWebView2 { get; private set; }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 != null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        var ui = SynchronizationContext.Current;
        var core = new CoreWebView2(await environment.NewPageAsync(), ui, () => { if (IsHandleCreated) Invalidate(); });
        await core.InitAsync();
        CoreWebView2 = core;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.Clear(Color.White);
        TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, new Point(8, 8), Color.DimGray);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Close();
        base.Dispose(disposing);
    }
}
