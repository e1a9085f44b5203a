/*
 * The collect page: a toolbar and status line over the embedded browser. Every JSON reply the
 * page loads goes through both parsers; the creators found are stored, queued for the cloud and
 * logged. The toolbar turns the page safely, reveals or looks up the contacts of the creator whose
 * page is open, and imports an older tool's library off the UI thread.
 */
using System.Configuration;
using System.Drawing;
using System.Text.RegularExpressions;
using PgyBd.Core.Cloud;
using PgyBd.Core.Data;
using PgyBd.Core.Domain;
using PgyBd.Core.Text;
using PgyBd.Web;

namespace PgyBd.App;

/// <summary>采集页：工具栏 + 状态 + 内嵌浏览器。</summary>
public sealed class CollectPanel : Panel
{
    private readonly TalentStore _talents;
    private readonly OpLogStore _logs;
    private readonly CloudService _cloud;
    private readonly BrowserPanel _browser = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new() { AutoSize = true, ForeColor = UiKit.InkSub, Text = "切到本页后启动浏览器" };
    private bool _started;
    private int _collected;

    public CollectPanel(TalentStore talents, OpLogStore logs, CloudService cloud)
    {
        _talents = talents;
        _logs = logs;
        _cloud = cloud;
        BackColor = UiKit.Bg;
        Padding = new Padding(Ui.Px(14), Ui.Px(12), Ui.Px(14), Ui.Px(12));

        var btnNext = new UiButton("下一页", BtnKind.Secondary);
        btnNext.Click += async (_, _) => await Guarded(NextPageAsync);
        var btnReveal = new UiButton("揭示联系方式", BtnKind.Primary);
        btnReveal.Click += async (_, _) => await Guarded(RevealAsync);
        var btnApi = new UiButton("接口查联系方式", BtnKind.Secondary);
        btnApi.Click += async (_, _) => await Guarded(FetchContactAsync);
        var btnImport = new UiButton("导入历史库", BtnKind.Secondary);
        btnImport.Click += async (_, _) => await Guarded(ImportAsync);
        _status.Margin = new Padding(0, Ui.Px(8), 0, 0);
        _status.Font = UiKit.F(9, FontStyle.Regular);
        var toolbar = MainForm.ToolbarCard(btnNext, btnReveal, btnApi, btnImport, _status);

        var wrap = new UiCard { Dock = DockStyle.Fill, Padding = new Padding(Ui.Px(1)) };
        wrap.Controls.Add(_browser);
        Controls.Add(wrap);
        Controls.Add(new Panel { Dock = DockStyle.Top, Height = Ui.Px(12), BackColor = UiKit.Bg });
        Controls.Add(toolbar);
        _browser.JsonReceived += OnJson;
    }

    /// <summary>第一次调用时在 PlatformUrl 上启动浏览器；没有浏览器运行时就在状态和日志里说明。之后的调用什么也不做。</summary>
    public async Task EnsureBrowserAsync()
    {
        if (_started) return;
        _started = true;
        if (WebHost.RuntimeVersion() == null)
        {
            Report("未检测到 WebView2 运行时，无法打开平台页面", OpLevel.Err);
            return;
        }
        await Guarded(async () =>
        {
            await _browser.StartAsync(ConfigurationManager.AppSettings["PlatformUrl"] ?? "about:blank");
            SetStatus("浏览器已就绪，打开榜单或买手列表即自动采集");
        });
    }

    /// <summary>把当前页面的地址与 HTML 存到 _probe_captures 下带时间戳的文件。</summary>
    public async Task ProbeDomAsync()
    {
        var html = await _browser.ExecuteAsync("document.documentElement.outerHTML") ?? "";
        var dir = Ui.LocalPath("_probe_captures");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, $"probe_{DateTime.Now:yyyyMMdd_HHmmss_fff}.html");
        File.WriteAllText(file, "<!-- " + _browser.CurrentUrl + " -->\n" + html);
        Report("已保存页面结构：" + Path.GetFileName(file), OpLevel.Info, "探查");
    }

    // 页面的每个 JSON 回包都试两种解析；有达人就入库、入云队列、记日志
    private void OnJson(string url, string body)
    {
        var now = DateTime.UtcNow;
        var list = PgyListParser.ParseRankList(body, "match_auto", now).Items
            .Concat(ArkBuyerParser.Parse(body, "match_auto", now).Items).ToList();
        if (list.Count == 0) return;
        var (ins, upd) = _talents.UpsertMany(list);
        _cloud.EnqueueTalents(list);
        _collected += list.Count;
        Report($"采集 {list.Count} 位达人（新增 {ins}，更新 {upd}），本次共 {_collected} 位", OpLevel.Ok, target: url);
    }

    private async Task NextPageAsync()
    {
        if (!SafeClickGuard.IsExplicitlySafe("下一页")) return;
        var r = await _browser.ExecuteAsync(SafeClickGuard.SafeClickByTextJs("下一页")) ?? "";
        if (r.StartsWith("REFUSED:")) Report("翻页被拒：" + r, OpLevel.Warn);
        else SetStatus("已点击下一页");
    }

    // 当前页地址里的 24 位达人 ID
    private string? OpenHostId()
    {
        var m = Regex.Match(_browser.CurrentUrl, "[0-9a-fA-F]{24}");
        return m.Success ? m.Value : null;
    }

    private async Task RevealAsync()
    {
        var id = OpenHostId();
        if (id == null) { SetStatus("请先打开一位达人的详情页"); return; }
        SetStatus("揭示中…");
        var r = await _browser.RevealContactAsync();
        Record(id, r.Phone, r.Wechat, r.Note, r.Ok, "揭示");
    }

    private async Task FetchContactAsync()
    {
        var id = OpenHostId() ?? "";
        SetStatus("查询中…");
        var c = await ArkContactApi.FetchAsync(_browser, id);
        Record(id, c.Phone, c.Wechat, c.Note, c.Ok, "接口");
    }

    private void Record(string id, string? phone, string? wechat, string note, bool ok, string way)
    {
        _talents.SaveContact(id, phone, wechat, note);
        var got = !string.IsNullOrWhiteSpace(phone) || !string.IsNullOrWhiteSpace(wechat);
        if (got) _cloud.EnqueueWithContact(id);
        var text = got ? $"手机 {phone ?? "无"}，微信 {wechat ?? "无"}" : "未拿到联系方式";
        Report($"{way}：{text}{(note.Length > 0 ? "（" + note + "）" : "")}", ok ? OpLevel.Ok : OpLevel.Warn, "联系方式", id);
    }

    private async Task ImportAsync()
    {
        using var dlg = new OpenFileDialog { Filter = "SQLite 数据库|*.db;*.sqlite;*.sqlite3|所有文件|*.*", Title = "选择历史库" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var path = dlg.FileName;
        var stat = await Task.Run(() => LegacyImporter.Import(path, _talents, _cloud,
            (read, total, text) => BeginInvoke(new Action(() => SetStatus($"导入中 {read}/{total}：{text}")))));
        Report("历史导入完成：" + stat, OpLevel.Ok, "导入");
        MessageBox.Show(this, stat.ToString(), "历史导入");
    }

    // 按钮动作出错不让程序崩：显示并记日志
    private async Task Guarded(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { Report("操作失败：" + ex.Message, OpLevel.Err); }
    }

    private void Report(string message, OpLevel level, string category = "采集", string? target = null)
    {
        _logs.Add(category, message, level, target);
        SetStatus(message);
    }

    private void SetStatus(string text) => _status.Text = text;
}
