/*
 * Hosts the main window of the outreach tool: a custom tab bar switches between the collection
 * panel, a filterable creator grid and an operation-log grid, while a status strip shows library
 * totals. Pages are built once in the constructor and reloaded from TalentStore and OpLogStore
 * each time their tab is selected. After the window loads, timers push data to the cloud, refresh
 * the licence label and watch for a probe trigger file, unless the form runs in offline self-test
 * mode. LoginGate opens the database and completes sign-in before the form is constructed.
 */
using System.Drawing;
using PgyBd.Core.Cloud;
using PgyBd.Core.Data;
using PgyBd.Core.Domain;
using PgyBd.Web;

namespace PgyBd.App;

/// <summary>主窗口：顶部定制标签栏 + 采集 / 达人库 / 操作日志。</summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Used as the caption of every message box; the window title comes from Ui.TitleWithVersion
    /// instead.
    /// </summary>
    internal const string AppTitle = "小红书蒲公英邀约助手";

    private readonly AppDatabase _db;
    private readonly TalentStore _talents;
    private readonly OpLogStore _logs;
    private readonly CloudService _cloud;

    private readonly UiTabBar _tabBar;
    private readonly Panel _body;
    /// <summary>
    /// Page order must match the tab order added in BuildUi (0 collect, 1 creator library, 2 log),
    /// because SwitchPageAsync shows pages by index.
    /// </summary>
    private readonly List<Control> _pages = new();
    /// <summary>
    /// Stays null until BuildCollectPage runs; the probe watcher and SwitchPageAsync check for null
    /// before using it.
    /// </summary>
    private CollectPanel? _collect;

    /// <summary>
    /// Grid binding generates one column per property, named after it, so these names are the
    /// column headers and the keys AttachCopyMenu looks up ("手机号", "微信号"). The width array in
    /// RefreshTalents follows this declaration order, so adding or reordering a property shifts the
    /// widths.
    /// </summary>
    private sealed class TalentRow
    {
        public string 昵称 { get; set; } = "";
        public string 小红书号 { get; set; } = "";
        public string 粉丝数 { get; set; } = "";
        public string 带货额 { get; set; } = "";
        public string 客单价 { get; set; } = "";
        public string 城市 { get; set; } = "";
        public string 合作类目 { get; set; } = "";
        public string 开播 { get; set; } = "";
        public string 场均观看 { get; set; } = "";
        public string 活跃粉丝 { get; set; } = "";
        public string 笔记阅读 { get; set; } = "";
        public string 等级 { get; set; } = "";
        public string 手机号 { get; set; } = "";
        public string 微信号 { get; set; } = "";
        public string 采集时间 { get; set; } = "";
    }

    private readonly DataGridView _grid;
    /// <summary>
    /// The search text filters both the grid refresh and the CSV export.
    /// </summary>
    private readonly TextBox _search;
    private readonly ComboBox _gridMinSale;

    private readonly DataGridView _logGrid;

    private readonly Label _lblAccount;
    private readonly Label _lblLicense;
    private readonly ToolStripStatusLabel _stTotal;
    private readonly ToolStripStatusLabel _stContact;
    private readonly StatusStrip _statusStrip;

    private readonly System.Windows.Forms.Timer _syncTimer;
    private readonly System.Windows.Forms.Timer _licTimer;
    /// <summary>
    /// When true, the form starts no browser, timers, probe watcher or licence call, and opens on
    /// the creator library.
    /// </summary>
    private readonly bool _offline;

    public MainForm(AppDatabase db, TalentStore talents, OpLogStore logs, CloudService cloud, bool offlineSelfTest = false)
    {
        _db = db;
        _talents = talents;
        _logs = logs;
        _cloud = cloud;
        _offline = offlineSelfTest;

        Text = Ui.TitleWithVersion();
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(Ui.Px(900), Ui.Px(600));
        // Falls back to a 1280x800 area when there is no primary screen. The window takes 66% by
        // 78% of the area, e.g. a 1920x1040 working area gives 1267x811.
        var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        Size = new Size((int)(wa.Width * 0.66), (int)(wa.Height * 0.78));
        // A missing or unreadable icon file is ignored, leaving the default icon.
        try { Icon = new Icon(Ui.LocalPath("app.ico")); } catch { }

        _tabBar = new UiTabBar();
        _body = new Panel { Dock = DockStyle.Fill, BackColor = UiKit.Bg };

        _grid = CreateGrid();
        _search = new TextBox();
        _gridMinSale = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _logGrid = CreateGrid();
        _lblAccount = new Label { AutoSize = true, ForeColor = Ui.TextSub };
        _lblLicense = new Label { AutoSize = true, ForeColor = Ui.Ok };
        _stTotal = new ToolStripStatusLabel { Text = "达人 0" };
        _stContact = new ToolStripStatusLabel { Text = "有联系方式 0" };
        _statusStrip = new StatusStrip { SizingGrip = false };

        _syncTimer = new System.Windows.Forms.Timer { Interval = 8000 };
        _licTimer = new System.Windows.Forms.Timer { Interval = 30 * 60 * 1000 };
        // Assigned here although declared further down, since a readonly field can only be set in
        // the constructor.
        _probeTimer = new System.Windows.Forms.Timer { Interval = 1500 };

        // Has to run after the controls above exist, because it configures and places them.
        BuildUi();

        // Data loading and timer start-up are deferred to Load so the constructor does no database
        // or network work.
        Load += async (_, _) => await OnLoadedAsync();
        FormClosing += (_, _) => { _syncTimer.Stop(); _licTimer.Stop(); };
    }

    private readonly System.Windows.Forms.Timer _probeTimer;

    // 应用内一键探测：采集员在活动页点“探查DOM”会写触发文件，这里监听到就执行
    private void StartProbeWatcher()
    {
        var trig = Ui.LocalPath("_probe_captures", "probe.trigger");
        _probeTimer.Tick += async (_, _) =>
        {
            try
            {
                if (!File.Exists(trig) || _collect == null) return;
                try { File.Delete(trig); } catch { }
                await _collect.ProbeDomAsync();
            }
            catch { }
        };
        _probeTimer.Start();
    }

    private void BuildUi()
    {
        BackColor = UiKit.Bg;

        // 顶栏右侧：用户中心按钮
        var btnAccount = new UiButton("用户中心", BtnKind.Secondary)
            { Height = Ui.Px(28) };
        btnAccount.Click += (_, _) => ShowAccount();
        _tabBar.Controls.Add(btnAccount);
        // Pins the account button to the right edge and vertically centres it. RightReserved keeps
        // the tabs from being drawn under the button.
        void LayoutAccountButton()
        {
            btnAccount.Left = _tabBar.Width - btnAccount.Width - Ui.Px(16);
            btnAccount.Top = (_tabBar.Height - btnAccount.Height) / 2;
            _tabBar.RightReserved = btnAccount.Width + Ui.Px(28);
            _tabBar.Invalidate();
        }
        _tabBar.Resize += (_, _) => LayoutAccountButton();
        _tabBar.Dock = DockStyle.Top;

        // 标签
        string[] tabs = new[] { "采集", "达人库", "操作日志" };
        foreach (var t in tabs) _tabBar.AddTab(t);
        _tabBar.SelectedChanged += async i => await SwitchPageAsync(i);
        // Called once now so the button is placed before the first Resize event.
        LayoutAccountButton();

        _pages.Add(BuildCollectPage());
        _pages.Add(BuildTalentsPage());
        _pages.Add(BuildLogsPage());
        // All pages share _body and start hidden; visibility alone decides which one is shown.
        foreach (var p in _pages) { p.Dock = DockStyle.Fill; p.Visible = false; _body.Controls.Add(p); }
        // Offline self-test opens on the creator library rather than the collect page, whose
        // browser is never started offline.
        _pages[_offline ? 1 : 0].Visible = true;              // 离线自检默认落到达人库
        if (_offline) _tabBar.SelectedIndex = 1;

        // 底部状态栏
        _statusStrip.BackColor = UiKit.Card;
        _statusStrip.Items.AddRange(new ToolStripItem[] { _stTotal, new ToolStripStatusLabel("·") { ForeColor = UiKit.InkFaint }, _stContact });
        foreach (ToolStripItem it in _statusStrip.Items) { it.ForeColor = UiKit.InkSub; it.Font = UiKit.F(9, FontStyle.Regular); }

        // Docking is laid out from the last-added control back to the first, so the status strip
        // and tab bar claim their edges before _body fills the remaining space.
        Controls.Add(_body);
        Controls.Add(_tabBar);
        Controls.Add(_statusStrip);
    }

    /// <summary>
    /// Shows only the page at index and reloads its data, so every switch re-queries the stores.
    /// Index 0 starts the collect panel's WebView the first time it is needed, never in offline
    /// mode.
    /// </summary>
    private async Task SwitchPageAsync(int index)
    {
        for (var i = 0; i < _pages.Count; i++) _pages[i].Visible = i == index;
        switch (index)
        {
            case 0: if (_collect != null && !_offline) await _collect.EnsureBrowserAsync(); break;  // 切到采集页才启后台 WebView
            case 1: RefreshTalents(); break;
            case 2: RefreshLogs(); break;
        }
    }

    // ---------------- 采集页 ----------------

    private Control BuildCollectPage()
    {
        _collect = new CollectPanel(_talents, _logs, _cloud);
        return _collect;
    }

    // ---------------- 达人库 ----------------

    private Control BuildTalentsPage()
    {
        var page = new Panel { BackColor = UiKit.Bg, Padding = new Padding(Ui.Px(14), Ui.Px(12), Ui.Px(14), Ui.Px(12)) };

        _search.Width = Ui.Px(230);
        _search.Font = UiKit.F(9.5f, FontStyle.Regular);
        _search.BorderStyle = BorderStyle.FixedSingle;
        _gridMinSale.Width = Ui.Px(140);
        _gridMinSale.Font = UiKit.F(9.5f, FontStyle.Regular);
        _gridMinSale.FlatStyle = FlatStyle.Flat;
        // The item positions map to the sales thresholds in the switch in RefreshTalents, so the
        // two lists must stay in the same order.
        _gridMinSale.Items.AddRange(new object[] { "全部体量", "≥ 1 万", "≥ 5 万", "≥ 10 万", "≥ 50 万", "≥ 100 万" });
        // Set before SelectedIndexChanged is attached, so building the page does not trigger a
        // refresh.
        _gridMinSale.SelectedIndex = 0;
        var btnQuery = new UiButton("查询", BtnKind.Primary);
        btnQuery.Click += (_, _) => RefreshTalents();
        // SuppressKeyPress stops Enter from reaching the text box, so the box does not beep and
        // the query runs once.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; RefreshTalents(); } };
        _gridMinSale.SelectedIndexChanged += (_, _) => RefreshTalents();
        var btnExport = new UiButton("导出 CSV", BtnKind.Secondary);
        btnExport.Click += (_, _) => ExportCsv();

        _search.Margin = new Padding(0, Ui.Px(4), Ui.Px(8), 0);
        _gridMinSale.Margin = new Padding(0, Ui.Px(4), Ui.Px(8), 0);
        var toolbar = ToolbarCard(_search, _gridMinSale, btnQuery, btnExport);

        var gridWrap = new UiCard { Dock = DockStyle.Fill, Padding = new Padding(Ui.Px(1)) };
        StyleGrid(_grid);
        AttachCopyMenu(_grid);
        gridWrap.Controls.Add(_grid);

        var gap = new Panel { Dock = DockStyle.Top, Height = Ui.Px(12), BackColor = UiKit.Bg };
        // Added before the toolbar so that it docks last and fills the space below the toolbar and
        // the 12-pixel gap.
        page.Controls.Add(gridWrap);
        page.Controls.Add(gap);
        page.Controls.Add(toolbar);
        return page;
    }

    // ---------------- 操作日志 ----------------

    private Control BuildLogsPage()
    {
        var page = new Panel { BackColor = UiKit.Bg, Padding = new Padding(Ui.Px(14), Ui.Px(12), Ui.Px(14), Ui.Px(12)) };
        var btnRefresh = new UiButton("刷新", BtnKind.Secondary);
        btnRefresh.Click += (_, _) => RefreshLogs();
        var btnClear = new UiButton("清空日志", BtnKind.Ghost);
        btnClear.Click += (_, _) =>
        {
            // The log is cleared only after the user confirms, and the grid is reloaded right away
            // to show the empty result.
            if (MessageBox.Show(this, "确定清空全部操作日志？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            { _logs.Clear(); RefreshLogs(); }
        };
        var toolbar = ToolbarCard(btnRefresh, btnClear);

        var gridWrap = new UiCard { Dock = DockStyle.Fill, Padding = new Padding(Ui.Px(1)) };
        StyleGrid(_logGrid);
        gridWrap.Controls.Add(_logGrid);
        var gap = new Panel { Dock = DockStyle.Top, Height = Ui.Px(12), BackColor = UiKit.Bg };
        page.Controls.Add(gridWrap);
        page.Controls.Add(gap);
        page.Controls.Add(toolbar);
        return page;
    }

    // ---------------- 样式 / 数据 ----------------

    internal static UiCard ToolbarCard(params Control[] items)
    {
        var card = new UiCard { Dock = DockStyle.Top, Height = Ui.Px(56), Padding = new Padding(Ui.Px(12), Ui.Px(11), Ui.Px(12), Ui.Px(11)) };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, WrapContents = false, AutoScroll = false };
        foreach (var it in items) { it.Margin = new Padding(0, 0, Ui.Px(8), 0); panel.Controls.Add(it); }
        card.Controls.Add(panel);
        return card;
    }

    /// <summary>
    /// Runs after CreateGrid on the same grid, so its colours and fonts replace the header and
    /// selection colours set there.
    /// </summary>
    private static void StyleGrid(DataGridView g)
    {
        g.BorderStyle = BorderStyle.None;
        g.BackgroundColor = UiKit.Card;
        g.GridColor = UiKit.Border;
        g.CellBorderStyle = DataGridViewCellBorderStyle.None;
        g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        g.ColumnHeadersHeight = Ui.Px(38);
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.RowTemplate.Height = Ui.Px(34);
        g.DefaultCellStyle.Font = UiKit.F(9.5f, FontStyle.Regular);
        g.DefaultCellStyle.ForeColor = UiKit.Ink;
        g.DefaultCellStyle.BackColor = UiKit.Card;
        g.DefaultCellStyle.SelectionBackColor = UiKit.BrandSoft;
        g.DefaultCellStyle.SelectionForeColor = UiKit.Ink;
        g.DefaultCellStyle.Padding = new Padding(Ui.Px(8), 0, Ui.Px(4), 0);
        g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(251, 252, 253);
        g.AlternatingRowsDefaultCellStyle.SelectionBackColor = UiKit.BrandSoft;
        g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 252);
        g.ColumnHeadersDefaultCellStyle.ForeColor = UiKit.InkSub;
        g.ColumnHeadersDefaultCellStyle.Font = UiKit.F(9.5f, FontStyle.Bold);
        g.ColumnHeadersDefaultCellStyle.Padding = new Padding(Ui.Px(8), 0, Ui.Px(4), 0);
        g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(250, 251, 252);
        g.EnableHeadersVisualStyles = false;
        g.RowHeadersVisible = false;
        g.AllowUserToResizeRows = false;
    }

    /// <summary>
    /// Creates a read-only grid with full-row, multi-row selection. Columns come from data binding,
    /// so none are defined here.
    /// </summary>
    private static DataGridView CreateGrid()
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            EnableHeadersVisualStyles = false,
        };
        g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(247, 248, 250);
        g.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
        g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 252);
        g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(255, 225, 231);
        g.DefaultCellStyle.SelectionForeColor = Color.Black;
        // DoubleBuffered is a protected property, so it is set through reflection. The
        // null-conditional call means nothing happens if the property cannot be found.
        typeof(DataGridView).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(g, true);
        return g;
    }

    /// <summary>为达人库表格附上右键复制菜单：复制手机号 / 微信号 / 单格 / 整行。</summary>
    private static void AttachCopyMenu(DataGridView g)
    {
        // Reads the named column of the current row. Returns null when there is no current row or
        // the column does not exist, for example before data is bound.
        string? Cell(string col)
        {
            if (g.CurrentRow == null || !g.Columns.Contains(col)) return null;
            return g.CurrentRow.Cells[col].Value?.ToString();
        }
        var menu = new ContextMenuStrip { Font = UiKit.F(9.5f, FontStyle.Regular) };
        var miCell = new ToolStripMenuItem("复制这一格", null, (_, _) => CopyText(g.CurrentCell?.Value?.ToString()));
        var miPhone = new ToolStripMenuItem("复制手机号", null, (_, _) => CopyText(Cell("手机号")));
        var miWx = new ToolStripMenuItem("复制微信号", null, (_, _) => CopyText(Cell("微信号")));
        // Keeps only the values that are present and are not the "—" placeholder, joined by two
        // spaces. A phone "A" with wechat "—" copies just "A".
        var miBoth = new ToolStripMenuItem("复制手机号+微信号", null, (_, _) => CopyText(string.Join("  ", new[] { Cell("手机号"), Cell("微信号") }.Where(x => !string.IsNullOrWhiteSpace(x) && x!.Trim() != "—"))));
        var miRow = new ToolStripMenuItem("复制整行（制表符分隔，可直接粘进表格）", null, (_, _) =>
        {
            if (g.CurrentRow == null) return;
            // Copies every cell of the current row in column order, with empty strings for null
            // values.
            CopyText(string.Join("\t", g.CurrentRow.Cells.Cast<DataGridViewCell>().Select(e => e.Value?.ToString() ?? "")));
        });
        menu.Items.AddRange(new ToolStripItem[] { miPhone, miWx, miBoth, new ToolStripSeparator(), miCell, miRow });
        g.CellMouseDown += (_, e) =>
        {
            // Right-clicks on the header row (RowIndex -1) are ignored. A right-click on a row
            // selects only that row so the menu acts on it. Column index -1 is clamped to 0 so
            // CurrentCell is always a real cell.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
            g.ClearSelection();
            g.Rows[e.RowIndex].Selected = true;
            g.CurrentCell = g.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
        };
        // 点右键时把菜单项的启用状态按当前行算好，避免无内容可复制
        menu.Opening += (_, _) =>
        {
            var hasP = !string.IsNullOrWhiteSpace(Cell("手机号")) && Cell("手机号") != "—";
            var hasW = !string.IsNullOrWhiteSpace(Cell("微信号")) && Cell("微信号") != "—";
            miPhone.Enabled = hasP;
            miWx.Enabled = hasW;
            // The combined item stays enabled when either contact is present; "copy cell" and
            // "copy row" are always enabled.
            miBoth.Enabled = hasP || hasW;
        };
        g.ContextMenuStrip = menu;
    }

    /// <summary>
    /// Maps the volume choice to a minimum sale amount, e.g. index 2 gives 50000, and passes null
    /// for "all". Loads up to 2000 matches from offset 0 and looks up each creator's contact
    /// separately. A blank contact field means no contact was ever recorded; "—" means ContactAt is
    /// set but no stored contact exists.
    /// </summary>
    private void RefreshTalents()
    {
        long minSale = _gridMinSale.SelectedIndex switch
        {
            1 => 10000, 2 => 50000, 3 => 100000, 4 => 500000, 5 => 1000000, _ => 0
        };
        var list = _talents.Query(_search.Text, minSale > 0 ? minSale : null, 2000, 0);
        var rows = list.Select(t =>
        {
            var c = _talents.GetContact(t.HostId);
            var phone = c?.Phone ?? (t.ContactAt != null ? "—" : "");
            var wechat = c?.Wechat ?? (t.ContactAt != null ? "—" : "");
            // Prefers the numeric average, formatted by FormatMoney; otherwise it falls back to
            // the stored tier text.
            var saleTxt = t.SaleAmountAvg != null ? FormatMoney(t.SaleAmountAvg.Value) : (t.SaleAmountTier ?? "");
            return new TalentRow
            {
                昵称 = t.Nickname,
                小红书号 = t.RedId ?? "",
                粉丝数 = t.Fans != null ? t.Fans.Value.ToString("N0") : "",
                带货额 = saleTxt,
                客单价 = t.CustomerUnitPrice ?? "",
                城市 = t.City ?? "",
                合作类目 = t.Categories ?? "",
                开播 = t.RecentLiveCount is > 0 ? $"{t.RecentLiveCount} 场" : "",
                场均观看 = t.AvgLiveViewer is > 0 ? t.AvgLiveViewer.Value.ToString("N0") : "",
                活跃粉丝 = t.ActiveFansRate is > 0 ? $"{(t.ActiveFansRate.Value * 100):0.#}%" : "",
                笔记阅读 = t.NoteReadMedian is > 0 ? t.NoteReadMedian.Value.ToString("N0") : "",
                等级 = t.Grade is > 0 ? $"V{t.Grade.Value}" : "",
                手机号 = phone,
                微信号 = wechat,
                采集时间 = t.CollectedAt.ToLocalTime().ToString("MM-dd HH:mm"),
            };
        }).ToList();
        // Rebinding regenerates the columns, so widths and alignment are reapplied on every
        // refresh. The widths follow TalentRow's order by position, one for each of its 15
        // properties.
        _grid.DataSource = rows;
        if (_grid.Columns.Count > 0)
        {
            int[] widths = { 160, 110, 85, 105, 95, 80, 180, 60, 85, 75, 85, 55, 115, 130, 100 };
            for (var i = 0; i < _grid.Columns.Count && i < widths.Length; i++) _grid.Columns[i].Width = Ui.Px(widths[i]);
            foreach (var name in new[] { "粉丝数", "带货额", "场均观看", "活跃粉丝", "笔记阅读" })
            {
                var col = _grid.Columns[name];
                if (col != null) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        }
        // The counts cover the whole library, not only the filtered rows shown in the grid.
        _stTotal.Text = $"达人 {_talents.Count()}";
        _stContact.Text = $"有联系方式 {_talents.CountWithContact()}";
    }

    /// <summary>
    /// Below 10000 it prints the whole amount with group separators, e.g. 9999 gives "9,999". From
    /// 10000 up it prints units of 万 with at most one decimal, e.g. 123456 gives "12.3万".
    /// </summary>
    private static string FormatMoney(long yuan)
    {
        if (yuan < 10000) return yuan.ToString("N0");
        return $"{yuan / 10000.0:0.#}万";
    }

    private void RefreshLogs()
    {
        // Shows the newest 1000 entries. The anonymous type's property names become the five
        // column headers, and normal-level entries show a blank level.
        var rows = _logs.Recent(1000).Select(l =>
        {
            var time = l.CreatedAt.ToLocalTime();
            var level = l.Level == OpLevel.Warn ? "提醒" : l.Level == OpLevel.Err ? "错误" : "";
            return new { 时间 = time.ToString("MM-dd HH:mm:ss"), 分类 = l.Category, 级别 = level, 对象 = l.Target ?? "", 内容 = l.Message };
        }).ToList();
        _logGrid.DataSource = rows;
        // Widths are applied only when all five columns exist, since the loop indexes columns 0 to
        // 4 directly.
        if (_logGrid.Columns.Count >= 5)
        {
            int[] widths = { 130, 90, 60, 160, 600 };
            for (var i = 0; i < 5; i++) _logGrid.Columns[i].Width = Ui.Px(widths[i]);
        }
    }

    /// <summary>
    /// Exports every creator matching the search text, up to 100000, regardless of the volume
    /// filter. It writes raw numbers rather than the grid's formatted text. Any failure, including
    /// file writes, is shown in an error box instead of being thrown.
    /// </summary>
    private void ExportCsv()
    {
        try
        {
            using var dlg = new SaveFileDialog { Filter = "CSV 文件|*.csv", FileName = $"蒲公英达人_{DateTime.Now:yyyyMMdd_HHmm}.csv" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var rows = _talents.Query(_search.Text, null, 100000, 0);
            var sb = new System.Text.StringBuilder();
            // The header names 22 columns, and the values appended below must keep the same order
            // and count.
            sb.AppendLine("昵称,小红书号,粉丝数,类目场均销售额(元),体量区间,客单价,城市,省份,合作类目,内容标签,开播场次,场均观看,最高在线,活跃粉丝率,笔记阅读中位数,笔记互动中位数,买手等级,最近直播计划,预约人数,手机号,微信号,采集时间");
            foreach (var t in rows)
            {
                var c = _talents.GetContact(t.HostId);
                sb.AppendLine(string.Join(",",
                    Csv(t.Nickname), Csv(t.RedId), Csv(t.Fans?.ToString()), Csv(t.SaleAmountAvg?.ToString()), Csv(t.SaleAmountTier),
                    Csv(t.CustomerUnitPrice), Csv(t.City), Csv(t.Province), Csv(t.Categories), Csv(t.ContentTags),
                    Csv(t.RecentLiveCount?.ToString()), Csv(t.AvgLiveViewer?.ToString()), Csv(t.MaxOnline?.ToString()),
                    Csv(t.ActiveFansRate != null ? (t.ActiveFansRate.Value * 100).ToString("0.##") + "%" : null),
                    Csv(t.NoteReadMedian?.ToString()), Csv(t.NoteEngageMedian?.ToString()), Csv(t.Grade?.ToString()),
                    Csv(t.LivePlanTitle), Csv(t.LivePlanReserve), Csv(c?.Phone), Csv(c?.Wechat), Csv(t.CollectedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))));
            }
            // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs open
            // the Chinese text as UTF-8.
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            // Records the export in the operation log, with only the file name rather than the
            // full path.
            _logs.Add("导出", $"导出 {rows.Count} 位达人到 {Path.GetFileName(dlg.FileName)}");
            MessageBox.Show(this, $"已导出 {rows.Count} 位达人。", AppTitle);
        }
        catch (Exception ex) { MessageBox.Show(this, "导出失败：" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Quotes a field when it contains a comma, a quote or a newline, and doubles inner quotes. For
    /// example, a"b becomes "a""b". Null or empty input becomes an empty field.
    /// </summary>
    private static string Csv(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var q = s.Contains(',') || s.Contains('"') || s.Contains('\n');
        s = s.Replace("\"", "\"\"");
        return q ? "\"" + s + "\"" : s;
    }

    /// <summary>
    /// Trims the value and does nothing for empty text or the "—" placeholder. Clipboard errors,
    /// such as the clipboard being held by another process, are ignored.
    /// </summary>
    private static void CopyText(string? v)
    {
        v = (v ?? "").Trim();
        if (v.Length == 0 || v == "—") return;
        try { Clipboard.SetText(v); } catch { }
    }

    // ---------------- 账号 / 授权 ----------------

    private void ShowAccount()
    {
        using var dlg = new AccountPanel(_cloud);
        // On a relogin request, the session is dropped and the login dialog is shown modally.
        // Cancelling it closes the main window.
        dlg.NeedRelogin += () =>
        {
            _cloud.Logout();
            MessageBox.Show(this, "请重新登录。", AppTitle);
            using var login = new LoginForm(_cloud);
            if (login.ShowDialog(this) != DialogResult.OK) { Close(); return; }
            RefreshLicenseUiAsync();
        };
        dlg.ShowDialog(this);
        // Started without awaiting, so the account dialog returns at once while the licence
        // request runs.
        RefreshLicenseUiAsync();
    }

    /// <summary>
    /// The grid is filled first so the library is visible without a network call. Offline mode sets
    /// a fixed licence label and returns before any timer handler is attached. Otherwise it pushes
    /// to the cloud every 8 seconds, refreshes the licence every 30 minutes, starts the probe
    /// watcher and finally refreshes the licence once. Tick handlers swallow exceptions so a failed
    /// request does not stop the timers.
    /// </summary>
    private async Task OnLoadedAsync()
    {
        RefreshTalents();
        _lblAccount.Text = _cloud.Account ?? "";
        if (_offline)
        {
            _tabBar.License = "离线自检";
            _tabBar.LicenseColor = UiKit.InkSub;
            return;
        }

        _syncTimer.Tick += async (_, _) => { try { await _cloud.PushOnceAsync(); } catch { } };
        _licTimer.Tick += async (_, _) => { try { await RefreshLicenseUiAsync(); } catch { } };
        _syncTimer.Start();
        _licTimer.Start();
        StartProbeWatcher();
        await RefreshLicenseUiAsync();
        // 启动时停在采集页：此时就启动它的浏览器
        if (_collect != null) await _collect.EnsureBrowserAsync();
    }

    private async Task RefreshLicenseUiAsync()
    {
        var lic = await _cloud.RefreshLicenseAsync();
        _tabBar.Account = _cloud.Account ?? "";
        // Three days or fewer use the warning colour, e.g. 3 days shows as a warning and 4 as OK.
        // A failed licence check shows "未授权" in the danger colour.
        if (lic.Ok) { _tabBar.License = $"授权剩 {lic.DaysLeft} 天"; _tabBar.LicenseColor = lic.DaysLeft <= 3 ? UiKit.Warn : UiKit.Ok; }
        else { _tabBar.License = "未授权"; _tabBar.LicenseColor = UiKit.Danger; }
        _tabBar.Invalidate();
    }

    // 登录可以在主窗口之前弹出来；否则会有一个背景窗口可被意外触发采集按钮
    public static bool LoginGate(out AppDatabase db, out TalentStore talents, out OpLogStore logs, out CloudService cloud)
    {
        db = null!;
        talents = null!;
        logs = null!;
        cloud = null!;
        // The database must exist before login because CloudService is built on it and on the
        // talent store.
        var database = new AppDatabase(Ui.LocalPath("data", "pgybd.db"));
        database.EnsureCreated();
        var talentStore = new TalentStore(database);
        var logStore = new OpLogStore(database);
        var cloudService = new CloudService(database, talentStore);
        if (!cloudService.HasSession)
        {
            using var login = new LoginForm(cloudService);
            if (login.ShowDialog() != DialogResult.OK) return false;
        }
        db = database;
        talents = talentStore;
        logs = logStore;
        cloud = cloudService;
        return true;
    }
}
