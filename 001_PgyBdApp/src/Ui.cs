using System.Drawing;

namespace PgyBd.App;

/// <summary>界面通用：标题、DPI 缩放、程序目录下的路径、常用颜色。</summary>
public static class Ui
{
    private static readonly float Scale = ReadScale();

    public static Color TextSub => UiKit.InkSub;
    public static Color Ok => UiKit.Ok;

    public static string TitleWithVersion()
    {
        var v = typeof(Ui).Assembly.GetName().Version;
        return $"{MainForm.AppTitle} v{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>按屏幕 DPI 缩放像素（96 DPI = 1 倍）。</summary>
    public static int Px(int n) => (int)Math.Round(n * Scale);

    /// <summary>程序所在目录下的路径。</summary>
    public static string LocalPath(params string[] parts) =>
        Path.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory }.Concat(parts).ToArray());

    /// <summary>固定大小的白底对话框，内容自上而下排列。</summary>
    public static FlowLayoutPanel Dialog(Form f, string title, FormStartPosition start, Size size, params Control[] items)
    {
        f.Text = title;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = f.MinimizeBox = false;
        f.StartPosition = start;
        f.BackColor = UiKit.Card;
        f.Font = UiKit.F(9.5f, FontStyle.Regular);
        f.ClientSize = new Size(Px(size.Width), Px(size.Height));
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(Px(32), Px(20), 0, 0) };
        panel.Controls.AddRange(items);
        f.Controls.Add(panel);
        return panel;
    }

    private static float ReadScale()
    {
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return g.DpiX / 96f; }
        catch { return 1f; }
    }
}

/// <summary>配色与字体。</summary>
public static class UiKit
{
    public static readonly Color Bg = Color.FromArgb(246, 247, 249);
    public static readonly Color Card = Color.White;
    public static readonly Color Ink = Color.FromArgb(31, 35, 41);
    public static readonly Color InkSub = Color.FromArgb(100, 106, 115);
    public static readonly Color InkFaint = Color.FromArgb(160, 165, 172);
    public static readonly Color Border = Color.FromArgb(229, 231, 235);
    public static readonly Color Brand = Color.FromArgb(255, 36, 66);
    public static readonly Color BrandSoft = Color.FromArgb(255, 232, 236);
    public static readonly Color Ok = Color.FromArgb(22, 163, 74);
    public static readonly Color Warn = Color.FromArgb(217, 119, 6);
    public static readonly Color Danger = Color.FromArgb(220, 38, 38);

    public static Font F(float size, FontStyle style) => new("Microsoft YaHei UI", size, style);
}

public enum BtnKind { Primary, Secondary, Ghost }

/// <summary>扁平按钮：主按钮品牌色，次按钮白底描边，幽灵按钮无边框。</summary>
public sealed class UiButton : Button
{
    public UiButton(string text, BtnKind kind)
    {
        Text = text;
        Font = UiKit.F(9.5f, FontStyle.Regular);
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        BackColor = kind == BtnKind.Primary ? UiKit.Brand : UiKit.Card;
        ForeColor = kind == BtnKind.Primary ? Color.White : kind == BtnKind.Ghost ? UiKit.Danger : UiKit.Ink;
        FlatAppearance.BorderColor = kind == BtnKind.Secondary ? UiKit.Border : BackColor;
        Size = new Size(TextRenderer.MeasureText(text, Font).Width + Ui.Px(28), Ui.Px(32));
    }
}

/// <summary>白色卡片面板。</summary>
public sealed class UiCard : Panel
{
    public UiCard() => BackColor = UiKit.Card;
}

/// <summary>顶部标签栏：画标签与选中标记，右侧（RightReserved 以左）画账号和授权文字；点标签切换。</summary>
public sealed class UiTabBar : Control
{
    private readonly List<string> _tabs = new();
    private int _selected;

    public event Action<int>? SelectedChanged;

    public int RightReserved { get; set; }
    public string Account { get; set; } = "";
    public string License { get; set; } = "";
    public Color LicenseColor { get; set; } = UiKit.InkSub;

    public UiTabBar()
    {
        DoubleBuffered = true;
        Height = Ui.Px(48);
        BackColor = UiKit.Card;
        Font = UiKit.F(10.5f, FontStyle.Regular);
    }

    /// <summary>选中的标签；代码里设置只重画，不触发 SelectedChanged。</summary>
    public int SelectedIndex
    {
        get => _selected;
        set { _selected = value; Invalidate(); }
    }

    public void AddTab(string text) { _tabs.Add(text); Invalidate(); }

    private IEnumerable<Rectangle> TabRects()
    {
        var x = Ui.Px(16);
        foreach (var t in _tabs)
        {
            var w = TextRenderer.MeasureText(t, Font).Width + Ui.Px(28);
            yield return new Rectangle(x, 0, w, Height);
            x += w;
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var i = TabRects().ToList().FindIndex(r => r.Contains(e.Location));
        if (i < 0 || i == _selected) return;
        SelectedIndex = i;
        SelectedChanged?.Invoke(i);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var i = 0;
        foreach (var r in TabRects())
        {
            var on = i == _selected;
            TextRenderer.DrawText(g, _tabs[i], Font, r, on ? UiKit.Brand : UiKit.InkSub,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (on) using (var b = new SolidBrush(UiKit.Brand)) g.FillRectangle(b, r.X + Ui.Px(12), r.Bottom - Ui.Px(3), r.Width - Ui.Px(24), Ui.Px(3));
            i++;
        }
        // 账号 · 授权，靠右画在按钮左边
        var right = new Rectangle(0, 0, Width - RightReserved, Height);
        using var small = UiKit.F(9, FontStyle.Regular);
        var licW = TextRenderer.MeasureText(License, small).Width;
        TextRenderer.DrawText(g, License, small, right, LicenseColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        right.Width -= licW + Ui.Px(12);
        TextRenderer.DrawText(g, Account, small, right, UiKit.InkSub, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        using (var p = new Pen(UiKit.Border)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
    }
}
